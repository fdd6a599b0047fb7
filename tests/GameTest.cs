using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The plug-in's state is static and Harmony's patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// Starts the game stand-in with the plug-in as the example does, in a folder of its own, and reads what it prints.
public abstract class GameTest : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _output = new StringWriter();
    protected readonly string Folder = Directory.CreateTempSubdirectory("roi").FullName;

    protected GameTest() => Console.SetOut(_output);

    public void Dispose()
    {
        Console.SetOut(_console);
        Directory.Delete(Folder, true);
    }

    protected string Output => _output.ToString();
    protected static Player Wearer => Player.m_localPlayer;

    /// Settings given as "Key = value" lines are written to the config file first.
    protected void Start(bool server = false, params string[] settings)
    {
        string config = Path.Combine(Folder, "BepInEx", "config");
        Directory.CreateDirectory(config);
        File.WriteAllLines(Path.Combine(config, "com.lanbevio.valheim.ringofinvisibility.cfg"), settings.Prepend("[General]"));
        Actions.Start(Folder, server);
    }

    /// Started, with the ring given and put on.
    protected void StartWearing(bool server = false, params string[] settings)
    {
        Start(server, settings);
        Do("/devcommands", "/invisibility give", "equip");
    }

    /// What the actions printed.
    protected string Do(params string[] lines)
    {
        int from = _output.GetStringBuilder().Length;
        foreach (string line in lines) Actions.Do(line);
        return _output.ToString().Substring(from);
    }

    protected static bool Flag(Player player, string name) => player.GetComponent<ZNetView>().GetZDO().GetBool(name.GetStableHashCode());
    protected static string[] Effects => Wearer.GetSEMan().GetStatusEffects().Select(e => e.m_name).ToArray();
    protected static MonsterAI Creature(string name) => Resources.FindObjectsOfTypeAll<MonsterAI>().Single(a => a.gameObject.activeInHierarchy && a.GetComponent<Character>().m_name == name);
}
