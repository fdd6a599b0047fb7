// The game's part: starts the game stand-in with the plug-in, as BepInEx loads it, then feeds it a player's actions
// from standard input, one a line, and runs a frame after each.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// Runs until standard input ends, where ReadLine gives null. Each line is echoed with "&gt; "
    /// before it runs, so the output reads as a transcript of commands followed by their results.
    /// </summary>
    public static void Main(string[] args)
    {
        // Any argument equal to "--server" turns on server mode. The working directory is the
        // folder whose BepInEx/config holds the settings file.
        Actions.Start(Directory.GetCurrentDirectory(), args.Contains("--server"));
        for (string line; (line = Console.ReadLine()) != null;)
        {
            Console.WriteLine("> " + line);
            Actions.Do(line);
        }
    }
}

/// <summary>
/// Turns one line of text into calls on the local player, the console or the engine. It then runs
/// at least one frame, so the game has reacted before the next line is read.
/// </summary>
public static class Actions
{
    /// <summary>
    /// Compared with the name of each carried item's drop prefab, not with its display name, which
    /// Look prints instead.
    /// </summary>
    private const string Ring = "SkaRingOfInvisibility";
    private const string Help = "Commands: /<console line>, equip, unequip, press <shortcut>, menu, attack, " +
        "spawn <prefab> <metres> [asleep], wait <seconds>, body <index>, drop, die, respawn, look";

    /// The game with the plug-in beside this program; its config file under BepInEx/config in the folder.
    public static void Start(string folder, bool server = false)
    {
        // The plug-in DLL is taken from the program's own directory, while the config folder may
        // be somewhere else.
        Game.Start(Path.Combine(AppContext.BaseDirectory, "RingOfInvisibility.dll"), folder, server);
        // Runs one frame right after start, so behaviours get an Update before the first command
        // arrives.
        Engine.Frame();
    }

    public static void Do(string line)
    {
        // Empty entries are dropped, so words may be separated by several spaces. A blank line
        // gives no words and returns before any frame runs.
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        Player player = Player.m_localPlayer;
        // Null when no carried item comes from the ring prefab.
        ItemDrop.ItemData ring = player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == Ring);
        // Everything after the first word. For example, "press LeftShift + I" leaves "LeftShift +
        // I", which press parses as one shortcut.
        string rest = line.Trim().Substring(words[0].Length).Trim();
        // Only wait sets this. For every other command the closing loop works out round(0 × 50) =
        // 0 and raises it to 1 frame.
        float seconds = 0f;

        // Order matters. Equip and unequip match first only when the ring is carried, and the next
        // test catches them, and drop, when it is not, so the drop branch always has a ring. A
        // line starting with / goes to the console without its slash. Spawn needs a known prefab
        // that has a MonsterAI, plus a distance in invariant form such as 2.5. Any word after the
        // distance other than asleep is ignored.
        if (words[0].StartsWith("/")) Game.Console.TryRunCommand(line.Trim().Substring(1));
        else if (words[0] == "equip" && ring != null) player.EquipItem(ring);
        else if (words[0] == "unequip" && ring != null) player.UnequipItem(ring);
        else if ((words[0] == "equip" || words[0] == "unequip" || words[0] == "drop") && ring == null) Console.WriteLine("You carry no Ring of Invisibility.");
        else if (words[0] == "drop") player.DropItem(player.GetInventory(), ring, 1);
        else if (words[0] == "press" && KeyboardShortcut.TryParse(rest, out KeyboardShortcut key))
        {
            // Held for one frame, then let go in the frame after, so the next press counts again.
            ZInput.Held.UnionWith(key.Modifiers.Append(key.MainKey));
            // The closing loop adds a second frame with nothing held, so a press spans two frames:
            // held, then released.
            Engine.Frame();
            ZInput.Held.Clear();
        }
        else if (words[0] == "menu") Console.WriteLine((Menu.Visible = !Menu.Visible) ? "The menu is open." : "The menu is closed.");
        else if (words[0] == "attack") player.StartAttack(null, false);
        else if (words[0] == "spawn" && words.Length > 2 && Game.Prefabs.ContainsKey(words[1]) && Game.Prefabs[words[1]].GetComponent<MonsterAI>()
            && float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float metres))
            Game.Spawn(words[1], metres, words.Length > 3 && words[3] == "asleep");
        else if (words[0] == "wait" && words.Length > 1 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) { }
        else if (words[0] == "body" && words.Length > 1 && int.TryParse(words[1], out int body)) player.GetComponent<VisEquipment>().SetModel(body);
        else if (words[0] == "die") player.Damage(new HitData { m_damage = player.m_health });
        else if (words[0] == "respawn") Game.SpawnPlayer();
        else if (words[0] == "look") Look(player);
        else
        {
            // Also reached by a known command with bad arguments, such as wait with no number.
            Console.WriteLine($"Unknown: '{line.Trim()}'. {Help}");
            // Returning skips the frames below, so a rejected line leaves game time where it was.
            return;
        }

        // Runs 50 frames to a second, matching the 0.02 s default of Engine.Frame. For example,
        // wait 1.5 runs 75 frames, while wait 0.005 rounds 0.25 down to 0 and still runs 1. A
        // negative wait also runs 1.
        for (int frame = 0; frame < Math.Max(1, Mathf.RoundToInt(seconds * 50f)); frame++) Engine.Frame();
    }

    /// What a player would see.
    private static void Look(Player player)
    {
        VisEquipment equipment = player.GetComponent<VisEquipment>();
        Console.WriteLine($"Character: {(player.IsDead() ? "dead" : "alive")}, body model {equipment.GetModelIndex()}, at {player.transform.position}");
        // An empty inventory prints "empty" through DefaultIfEmpty.
        Console.WriteLine("Inventory: " + string.Join(", ", player.GetInventory().GetAllItems().Select(i =>
            $"{i.m_shared.m_name} ({(i.m_equipped ? "worn" : "carried")}, {(i.m_shared.m_icons.Length > 0 ? "an icon" : "no icon")})").DefaultIfEmpty("empty")));
        // Time left is the lifetime minus the time already elapsed. Effects without a positive
        // lifetime print only their name.
        Console.WriteLine("Status effects: " + string.Join(", ", player.GetSEMan().GetStatusEffects().Select(e =>
            e.m_ttl > 0f ? $"{e.m_name} ({e.m_ttl - e.m_time:0.0} s left)" : e.m_name).DefaultIfEmpty("none")));
        ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
        // Both flags are looked up in the player's ZDO by the stable hash of their key names.
        Console.WriteLine($"ZDO: RoI_Invisible {zdo.GetBool("RoI_Invisible".GetStableHashCode())}, RoI_Unseen {zdo.GetBool("RoI_Unseen".GetStableHashCode())}");

        Transform visual = player.transform.Find("Visual");
        // Inactive children are included, so renderers and lights under switched-off objects are
        // counted too.
        Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
        Light[] lights = visual.GetComponentsInChildren<Light>(true);
        Console.WriteLine($"Haze: {renderers.Count(r => r.forceRenderingOff)} renderers hidden, " +
            $"{renderers.Count(r => r.name == "RoI_Haze")} haze copies, {lights.Count(l => !l.enabled)} of {lights.Length} lights off");

        Transform finger = visual.Find("Armature/LeftHandRing1");
        Transform worn = finger.Find("attach_LeftHandRing1(Clone)/visual");
        // The shape is the first active child of the worn ring's visual. With nothing attached to
        // the finger, worn is null and the line prints none.
        Transform shape = worn ? Enumerable.Range(0, worn.childCount).Select(worn.GetChild).FirstOrDefault(s => s.gameObject.activeSelf) : null;
        Console.WriteLine(shape ? $"Worn ring: shape {shape.name}, {Vector3.Distance(shape.Find("ring").position, finger.position):0.000} m from LeftHandRing1" : "Worn ring: none");

        ParticleSystem[] systems = player.GetComponentsInChildren<ParticleSystem>();
        // Only active particle systems are found. The aura is taken to be the parent of the first
        // one, and its angle is measured from no rotation.
        Transform aura = systems.Length > 0 ? systems[0].transform.parent : null;
        Console.WriteLine(aura ? $"Aura: {systems.Length} particle systems at {aura.position}, turned {Quaternion.Angle(aura.rotation, Quaternion.identity):0} degrees" : "Aura: none");

        // FindObjectsOfTypeAll also returns objects under inactive parents, such as prefab copies
        // kept in an inactive container. Checking activeInHierarchy leaves only objects that are
        // live in the scene.
        foreach (MonsterAI ai in Resources.FindObjectsOfTypeAll<MonsterAI>().Where(a => a.gameObject.activeInHierarchy))
            Console.WriteLine($"Creature: {ai.GetComponent<Character>().m_name}, {Vector3.Distance(ai.transform.position, player.transform.position):0.0} m, " +
                $"{(ai.m_sleeping ? "asleep" : "awake")}, target {(ai.GetTargetCreature() is Player p ? p.GetPlayerName() : "none")}");
        foreach (ItemDrop drop in Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => d.gameObject.activeInHierarchy))
        {
            MeshRenderer[] parts = drop.GetComponentsInChildren<MeshRenderer>();
            // Starts from the first part's bounds and grows them to take in each further part. The
            // printed size is the longest side of the result.
            Bounds size = parts[0].bounds;
            foreach (MeshRenderer part in parts.Skip(1)) size.Encapsulate(part.bounds);
            Console.WriteLine($"On the ground: {drop.m_itemData.m_shared.m_name}, {Mathf.Max(size.size.x, size.size.y, size.size.z):0.000} m across");
        }
        foreach (TimedDestruction effect in Resources.FindObjectsOfTypeAll<TimedDestruction>().Where(e => e.gameObject.activeInHierarchy))
            Console.WriteLine($"Effect: {effect.name} at {effect.transform.position}");
    }
}
