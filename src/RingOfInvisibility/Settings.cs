/*
 * Holds the plug-in's settings as config entries, all in the General section, each with a default
 * and a description that is written beside it in the config file. The fields stay null until Bind
 * has run, so code should read an entry's Value only after the plug-in has loaded.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RingOfInvisibility
{
    /// <summary>The plug-in's settings, bound to its config file when it loads.</summary>
    internal static class Settings
    {
        private const string Section = "General";

        public static ConfigEntry<KeyboardShortcut> Key;
        public static ConfigEntry<float> RevealSeconds;
        public static ConfigEntry<bool> Bosses;
        public static ConfigEntry<string> Effects;
        public static ConfigEntry<bool> ShowAura;
        public static ConfigEntry<float> AuraBrightness;
        public static ConfigEntry<float> AuraDensity;
        public static ConfigEntry<float> HazeStrength;

        /// <summary>
        /// Runs once, when the plug-in loads. Each entry comes back holding the file's value where
        /// the file has a readable one, and its default otherwise.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // I is a key the game leaves free.
            Key = config.Bind(Section, "Key", new KeyboardShortcut(KeyCode.I),
                "The key that turns the wearer of the ring invisible, and visible again. Modifiers may be added, e.g. LeftShift + I.");
            RevealSeconds = config.Bind(Section, "RevealSeconds", 3f,
                "How many seconds an attack gives the wearer away for. 0 or less: attacks never give him away.");
            Bosses = config.Bind(Section, "Bosses", false,
                "Whether bosses are fooled too. Off: bosses still see and hear an invisible wearer.");
            Effects = config.Bind(Section, "Effects", "vfx_odin_despawn,sfx_odin_despawn",
                "The game's effect prefabs played where the wearer turns invisible, by name, separated by commas. Empty: none.");
            ShowAura = config.Bind(Section, "ShowAura", true,
                "Whether the ring gives off a turquoise aura while it is worn.");
            AuraBrightness = config.Bind(Section, "AuraBrightness", 1f,
                "How bright the aura is: its colour is multiplied by this.");
            AuraDensity = config.Bind(Section, "AuraDensity", 1f,
                "How dense the aura is: the particles it gives off are multiplied by this.");
            HazeStrength = config.Bind(Section, "HazeStrength", 1f,
                "How strongly an invisible player's heat haze bends what is behind him. Read at start-up.");
        }
    }
}
