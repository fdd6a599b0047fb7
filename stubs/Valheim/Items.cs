// Stand-in for the game's items, inventory and the equipment shown on a character: as much as lets the plug-in's
// jobs run and show their result.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item;
        item.m_stack = amount;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public bool m_equipped;
        public int m_stack = 1;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType { None, Material, Helmet, Chest, Legs, Utility, Misc }

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "", m_setName = "";
            public ItemType m_itemType;
            public float m_armor, m_armorPerLevel, m_weight = 1f;
            public int m_maxQuality = 1, m_maxStackSize = 1, m_value;
            public bool m_useDurability = true, m_teleportable = true;
            public StatusEffect m_setStatusEffect, m_equipStatusEffect;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width = 8, m_height = 4;

    // False when the inventory is full.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        // Fullness here is only a count of entries against 8 by 4. Each call adds a new entry
        // without merging into a stack already held or checking m_maxStackSize, unlike the game's
        // inventory, which tops up matching stacks before it takes a free slot.
        if (!drop || m_inventory.Count >= m_width * m_height) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_equipped = false;
        m_inventory.Add(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class VisEquipment : MonoBehaviour
{
    public Mesh[] m_models = new Mesh[0];
    public SkinnedMeshRenderer m_bodyModel;
    private int m_modelIndex;
    private readonly List<GameObject> m_utilityItemInstances = new List<GameObject>();

    public int GetModelIndex() => m_modelIndex;

    public void SetModel(int index)
    {
        m_modelIndex = index;
        if (m_bodyModel && index >= 0 && index < m_models.Length) m_bodyModel.sharedMesh = m_models[index];
    }

    // Each attach_<bone> child of the item's prefab is copied, switched on and set at that bone.
    public void SetUtilityItem(GameObject prefab)
    {
        foreach (GameObject old in m_utilityItemInstances) Destroy(old);
        m_utilityItemInstances.Clear();
        if (!prefab) return;
        for (int i = 0; i < prefab.transform.childCount; i++)
        {
            Transform child = prefab.transform.GetChild(i);
            Transform bone = child.name.StartsWith("attach_") ? Bone(transform, child.name.Substring(7)) : null;
            if (!bone) continue;
            GameObject copy = Instantiate(child.gameObject, bone);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.SetActive(true);
            m_utilityItemInstances.Add(copy);
        }
    }

    private static Transform Bone(Transform at, string name)
    {
        if (at.name == name) return at;
        for (int i = 0; i < at.childCount; i++)
        {
            Transform found = Bone(at.GetChild(i), name);
            if (found) return found;
        }
        return null;
    }
}
