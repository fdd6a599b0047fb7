using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace RingOfInvisibility
{
    /// <summary>The two status effects the wearer is shown: invisible, and seen after an attack.</summary>
    internal static class Statuses
    {
        public static StatusEffect InvisibleOn { get; private set; }
        public static StatusEffect Seen { get; private set; }

        /// <summary>
        /// A dedicated server has no graphics device. Read before Register has run, so it asks the device itself.
        /// </summary>
        public static bool Headless => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        public static void Register()
        {
            InvisibleOn = Make("SE_RoI_Invisible", "Invisible", "Creatures can neither see nor hear you.");
            // Reveal sets the time to live before each use.
            Seen = Make("SE_RoI_Seen", "Seen", "An attack has given you away for a moment.");
        }

        private static StatusEffect Make(string id, string name, string tooltip)
        {
            StatusEffect effect = ScriptableObject.CreateInstance<StatusEffect>();
            effect.name = id;
            effect.m_name = name;
            effect.m_tooltip = tooltip;
            // A refusal means the name is taken; the effect still works on the wearer.
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false)))
                InvisibilityPlugin.Log.LogWarning($"Jotunn refused the status effect {id}.");
            return effect;
        }
    }
}
