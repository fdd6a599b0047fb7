/*
 * Adds one console command for the ring. Add registers it at most once, and Run handles each call:
 * with no argument it shows Status for the local player, and with "give" it puts one ring in the
 * inventory. Status checks four things in order (carried, worn, switched on, unseen) and answers
 * at the first that fails.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RingOfInvisibility
{
    /// <summary>
    /// The console command: reports whether you carry and wear the ring and are invisible, and with devcommands
    /// gives you one.
    /// </summary>
    internal static class Commands
    {
        private const string Name = "invisibility";
        private static bool s_added;

        /// <summary>Adds the debug commands, once.</summary>
        public static void Add()
        {
            if (s_added) return;
            // Set before the try, so a registration that throws is not tried again on a later
            // call.
            s_added = true;

            try
            {
                new Terminal.ConsoleCommand(Name,
                    "Ring of Invisibility: whether you wear it. 'invisibility give' gives you the ring (devcommands).",
                    args => Run(args.Context, args.Args),
                    optionsFetcher: () => new List<string> { "give" });
            }
            catch (Exception e)
            {
                InvisibilityPlugin.Log.LogWarning("The '" + Name + "' console command could not be added: " + e.Message);
            }
        }

        private static void Run(Terminal terminal, string[] args)
        {
            if (terminal == null) return;
            // args[0] is the command name, so the subcommand is args[1]. It is lowercased, so
            // "GIVE" also works.
            string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "";

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                terminal.AddString("Enter a world with a character first.");
                return;
            }

            if (sub == "")
            {
                terminal.AddString(Status(player));
                return;
            }
            if (sub != "give")
            {
                terminal.AddString("Unknown: '" + sub + "'. Try 'invisibility' or 'invisibility give'.");
                return;
            }

            // Only "give" needs devcommands; the plain status report does not.
            if (!Terminal.m_cheat)
            {
                terminal.AddString("Needs devcommands.");
                return;
            }

            GameObject prefab = RingItem.Prefab;
            if (prefab == null)
            {
                terminal.AddString("The ring was not made at start-up; see the log.");
                return;
            }

            // AddItem returns false when the inventory is full, so the reply tells success and no
            // room apart.
            terminal.AddString(player.GetInventory().AddItem(prefab, 1) ? "Given: Ring of Invisibility" : "No room in your inventory.");
        }

        private static string Status(Player player)
        {
            bool carried = false;
            // An item counts as the ring when its drop prefab's name equals RingItem.ItemId. Items
            // with no drop prefab are skipped, and one match is enough.
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == RingItem.ItemId)
                    carried = true;

            if (!carried)
                return "You carry no Ring of Invisibility. With devcommands, 'invisibility give' gives you one.";
            // Each check assumes the ones above it passed. For example, a worn ring with
            // Invisibility.On false gives the key hint.
            if (!Wearing.Worn)
                return "You carry the Ring of Invisibility but do not wear it: put it on in the Utility slot.";
            if (!Invisibility.On)
                return "You wear the Ring of Invisibility. Press " + Settings.Key.Value + " to turn invisible.";
            if (!Invisibility.IsUnseen(player))
                return "You are invisible, but an attack has just given you away.";
            return "You are invisible: no creature can see or hear you.";
        }
    }
}
