using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RingOfInvisibility
{
    /// <summary>
    /// Where the wearer stands each update: whether the ring is on him, whether
    /// he is a new character, and whether the toggle key has been pressed.
    /// </summary>
    internal static class Wearing
    {
        private static Player s_player;

        /// <summary>Player.TakeInput, called by reflection.</summary>
        private static readonly MethodInfo s_takeInput = AccessTools.Method(typeof(Player), "TakeInput");

        /// <summary>
        /// Whether each key was down at the last check, which is how a press is
        /// read: it counts once, on the update the key goes down.
        /// </summary>
        private static readonly Dictionary<KeyCode, bool> s_wasDown = new Dictionary<KeyCode, bool>();

        /// <summary>Whether the ring is on the wearer this update.</summary>
        public static bool Worn { get; private set; }

        public static void Tick(Player player)
        {
            // ReferenceEquals compares identity, not Unity's destroyed-object equality, so any
            // other Player object counts as a new character.
            if (!ReferenceEquals(s_player, player))
            {
                // A different character: nothing carried over from the last one.
                s_player = player;
                Invisibility.Reset();
            }

            Worn = RingItem.IsWorn(player);
            Invisibility.Tick(player, Worn);

            // WentDown comes first so the key's last state is recorded on every update. If it were
            // short-circuited while the ring was off, a key already held would count as a press
            // once the ring went on.
            if (WentDown(Settings.Key.Value) && Worn && !player.IsDead() && TakesInput(player))
                Invisibility.Toggle(player);
        }

        /// <summary>Not while the wearer is in a menu or the map, as with any other input.</summary>
        private static bool TakesInput(Player player)
        {
            // If TakeInput cannot be found, input is always accepted.
            return s_takeInput == null || (bool)s_takeInput.Invoke(player, null);
        }

        /// <summary>
        /// Whether the shortcut's main key went down on this update with all of
        /// its modifier keys held.
        /// </summary>
        private static bool WentDown(BepInEx.Configuration.KeyboardShortcut key)
        {
            // No key bound means the ring can never be toggled.
            if (key.MainKey == KeyCode.None) return false;

            bool down = ZInput.GetKey(key.MainKey, false);

            s_wasDown.TryGetValue(key.MainKey, out bool wasDown);
            // The state is recorded before the modifiers are checked. Pressing the main key first
            // and a modifier afterwards never counts.
            s_wasDown[key.MainKey] = down;
            // Holding the key counts only on the first update: down true and wasDown false.
            if (!down || wasDown) return false;

            foreach (KeyCode modifier in key.Modifiers)
                if (!ZInput.GetKey(modifier, false)) return false;

            return true;
        }
    }
}
