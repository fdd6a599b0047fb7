using System;
using Jotunn.Managers;
using UnityEngine;

namespace RingOfInvisibility
{
    /// <summary>The game's effects, played by name where the wearer turns invisible.</summary>
    internal static class Effects
    {
        public static void Play(string names, Vector3 position, Quaternion rotation)
        {
            foreach (string name in names.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                // A misspelt name costs only its own effect.
                if (!prefab)
                {
                    InvisibilityPlugin.Log.LogWarning($"The game has no effect '{name}'; it is skipped.");
                    continue;
                }
                UnityEngine.Object.Instantiate(prefab, position, rotation);
            }
        }
    }
}
