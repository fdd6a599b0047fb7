// Stand-in for the game's network objects, input, messages, menu and console: as much as lets the plug-in's jobs
// run and show their result.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
    public bool GetBool(int hash, bool defaultValue = false) => m_bools.TryGetValue(hash, out bool value) ? value : defaultValue;
    public void Set(int hash, bool value) => m_bools[hash] = value;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    // An object in a world gets a ZDO, owned here.
    private void Awake() { if (ZNetScene.instance) m_zdo = new ZDO(); }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    /// <summary>
    /// Any object with a ZDO counts as owned in this stub, unlike the game, where only the peer
    /// that owns the ZDO is its owner.
    /// </summary>
    public bool IsOwner() => m_zdo != null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => Game.Prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public static class ZInput
{
    // The keys held down this frame; the example and the tests hold them.
    public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
    public static bool GetKey(KeyCode key, bool logWarning = true) => Held.Contains(key);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    internal static void Show(MessageType type, string text) => Console.WriteLine($"[{type}] {text}");
}

public class Menu : MonoBehaviour
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    private float m_timer;

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer >= m_timeout) Destroy(gameObject);
    }
}

public class Terminal : MonoBehaviour
{
    public static bool m_cheat;
    private static readonly Dictionary<string, ConsoleCommand> s_commands = new Dictionary<string, ConsoleCommand>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public readonly ConsoleEvent Action;

        // Registered by its name; the description and options would serve the game's help and completion.
        public ConsoleCommand(string command, string description, ConsoleEvent action, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Action = action;
            s_commands[command.ToLowerInvariant()] = this;
        }
    }

    protected virtual void Awake() => InitTerminal();

    private void InitTerminal()
    {
        new ConsoleCommand("devcommands", "Toggles the cheats.", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Devcommands: " + m_cheat);
        });
    }

    internal static void ResetAll()
    {
        m_cheat = false;
        s_commands.Clear();
    }

    public void AddString(string text) => Console.WriteLine("[Console] " + text);

    // A line typed into the console.
    public void TryRunCommand(string text)
    {
        string[] args = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (s_commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
            command.Action(new ConsoleEventArgs { Args = args, Context = this });
        else
            AddString("Unknown command: " + args[0]);
    }
}
