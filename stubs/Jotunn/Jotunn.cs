// Stand-in for Jotunn, the modding library: its prefab, item and render managers, custom items and asset loading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        // A copy of the base prefab under exactly that name, kept out of the world and inactive.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            GameObject basePrefab = Managers.PrefabManager.Instance.GetPrefab(basePrefabName);
            if (!basePrefab)
            {
                Console.WriteLine($"[Error  :    Jotunn] No prefab {basePrefabName} to clone {name} from.");
                return;
            }
            ItemPrefab = Object.Instantiate(basePrefab, Managers.PrefabManager.Container);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
            ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
    }

    public class CustomStatusEffect
    {
        /// <summary>
        /// The fixReference argument is ignored here. In Jotunn it makes the manager resolve mock
        /// references in the status effect.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; }
        public StatusEffect StatusEffect { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static GameObject s_container;
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        // Where cloned prefabs are kept: inactive, so nothing in them wakes.
        internal static Transform Container
        {
            get
            {
                if (!s_container) { s_container = new GameObject("Jotunn prefabs"); s_container.SetActive(false); }
                return s_container.transform;
            }
        }

        // The added items first, then the game's prefabs.
        public GameObject GetPrefab(string name)
        {
            CustomItem item = ItemManager.Instance.Items.FirstOrDefault(i => i.ItemPrefab.name == name);
            if (item != null) return item.ItemPrefab;
            return Game.Prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
        }

        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        internal static void Reset() => OnVanillaPrefabsAvailable = null;
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; private set; } = new ItemManager();
        public static event Action OnItemsRegistered;
        internal readonly List<CustomItem> Items = new List<CustomItem>();
        internal readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();

        public bool AddItem(CustomItem item)
        {
            if (item.ItemPrefab == null || PrefabManager.Instance.GetPrefab(item.ItemPrefab.name) != null) return false;
            Items.Add(item);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect statusEffect)
        {
            if (StatusEffects.Any(e => e.StatusEffect.name == statusEffect.StatusEffect.name)) return false;
            StatusEffects.Add(statusEffect);
            return true;
        }

        // The added items become the game's prefabs, so ZNetScene.GetPrefab finds them.
        internal static void RegisterItems()
        {
            foreach (CustomItem item in Instance.Items) Game.Prefabs[item.ItemPrefab.name] = item.ItemPrefab;
            OnItemsRegistered?.Invoke();
        }

        internal static void Reset()
        {
            Instance = new ItemManager();
            OnItemsRegistered = null;
        }
    }

    // A renderer isn't rebuilt here: the icon is a blank sprite, given where the target has something to draw.
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public Sprite Render(RenderRequest request) =>
            request.Target.GetComponentsInChildren<Renderer>().Length > 0 ? new Sprite { name = request.Target.name } : null;

        public class RenderRequest
        {
            public RenderRequest(GameObject target) { Target = target; }
            public GameObject Target { get; }
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            /// <summary>
            /// Rotation and DistanceMultiplier are never read by this stub's Render, whereas Jotunn
            /// uses them when it renders the target.
            /// </summary>
            public float DistanceMultiplier { get; set; } = 1f;
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped, so nothing here compares versions when peers connect, which
        /// Jotunn does.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }

    public static class AssetUtils
    {
        // The assembly's embedded resource whose name ends with the bundle's name; null where there is none.
        public static AssetBundle LoadAssetBundleFromResources(string bundleName, Assembly resourceAssembly)
        {
            string resource = resourceAssembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(bundleName));
            if (resource == null) return null;
            using Stream stream = resourceAssembly.GetManifestResourceStream(resource);
            return AssetBundle.LoadFromStream(stream);
        }
    }
}
