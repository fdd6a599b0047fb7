/*
 * Sets the mod up once when BepInEx loads it: it binds the settings, loads the haze shader,
 * applies every Harmony patch in this assembly, hooks the console commands onto the terminal, and
 * leaves the status effects and the ring until Jotunn reports the game's prefabs or items ready.
 * After that, a prefix on Player.Update hands the local player to Wearing.Tick every frame.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RingOfInvisibility
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class InvisibilityPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.lanbevio.valheim.ringofinvisibility";
        public const string PluginName = "Ring of Invisibility";
        public const string PluginVersion = "1.0.0";

        internal static ManualLogSource Log;

        // Player.Update, on which the ring and the toggle key are watched for the local player.
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_Patch
        {
            /// <summary>
            /// Set after the first failure is logged, so an error that repeats every frame is
            /// written only once while the update keeps being tried.
            /// </summary>
            private static bool s_failed;

            private static void Prefix(Player __instance)
            {
                // Update also runs for other players' characters; only the local one drives the
                // ring.
                if (__instance != Player.m_localPlayer) return;
                try { Wearing.Tick(__instance); }
                catch (Exception ex)
                {
                    if (!s_failed) Log.LogError("Ring of Invisibility failed in its update: " + ex);
                    s_failed = true;
                }
            }
        }

        private void Awake()
        {
            Log = Logger;

            Settings.Bind(Config);

            Step("haze shader", Haze.Load);

            Harmony harmony = new Harmony(PluginGuid);
            harmony.PatchAll(typeof(InvisibilityPlugin).Assembly);

            // The console commands are added once the terminal has been set up.
            MethodInfo init = AccessTools.Method(typeof(Terminal), "InitTerminal");
            // Where InitTerminal cannot be found, the commands are simply not added and loading
            // goes on.
            if (init != null)
                harmony.Patch(init, postfix: new HarmonyMethod(typeof(Commands), nameof(Commands.Add)));

            PrefabManager.OnVanillaPrefabsAvailable += AddPrefabs;
            ItemManager.OnItemsRegistered += RingItem.Place;

            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        private static void AddPrefabs()
        {
            // Unsubscribed first, so the prefabs are added only once even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPrefabs;

            // Each piece runs in its own Step, so a failure here still lets the ring be added.
            Step("status effects", Statuses.Register);
            Step("ring", RingItem.Add);
        }

        /// <summary>A failure in one piece must not take down the rest.</summary>
        private static void Step(string what, Action action)
        {
            try { action(); }
            catch (Exception ex) { Log.LogError($"Adding the {what} failed: {ex}"); }
        }

        /// <summary>Message, shown in the middle of the screen.</summary>
        public static void Say(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text);
        }
    }
}
