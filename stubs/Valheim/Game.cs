// Stand-in for the game's start and its content, built in code: loads the plug-ins as BepInEx does, makes the
// prefabs known and fires Jotunn's events in the game's order, opens the console, enters a world and spawns the local
// player. The example and the tests start it, then drive its frames through UnityEngine.Engine.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

public static class Game
{
    // The game's prefabs by name; the registered items join them once a world is entered.
    public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
    public static Terminal Console { get; private set; }

    // A new start of the game, as a new process: what an earlier start left, patches included, is gone.
    public static void Start(string pluginPath, string folder, bool server = false)
    {
        new Harmony("game").UnpatchAll();
        Engine.Reset();
        Character.ResetAll();
        Terminal.ResetAll();
        PrefabManager.Reset();
        ItemManager.Reset();
        Prefabs.Clear();
        Player.m_localPlayer = null;
        ZNetScene.instance = null;
        ZInput.Held.Clear();
        Menu.Visible = false;
        // A dedicated server shows here only as the Null device, which makes Shader.isSupported
        // false; nothing else changes with server.
        SystemInfo.graphicsDeviceType = server ? GraphicsDeviceType.Null : GraphicsDeviceType.Direct3D11;
        Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");

        // The game loads its prefabs from its asset files; these are built in code from boxes, a
        // few renderers and bones.
        BuildContent();
        Chainloader.LoadPlugins(pluginPath);
        PrefabManager.VanillaPrefabsAvailable();
        Console = new GameObject("Console").AddComponent<Terminal>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        ItemManager.RegisterItems();
        SpawnPlayer();
    }

    // A new character in place of the old one.
    public static Player SpawnPlayer()
    {
        if (Player.m_localPlayer) Object.DestroyImmediate(Player.m_localPlayer.gameObject);
        Player.m_localPlayer = Object.Instantiate(Prefabs["Player"], Vector3.zero, Quaternion.identity).GetComponent<Player>();
        return Player.m_localPlayer;
    }

    // A creature that far in front of the player, facing him.
    public static MonsterAI Spawn(string prefab, float metres, bool asleep)
    {
        Transform player = Player.m_localPlayer.transform;
        GameObject creature = Object.Instantiate(Prefabs[prefab], player.position + player.rotation * Vector3.forward * metres,
            player.rotation * Quaternion.Euler(0f, 180f, 0f));
        MonsterAI ai = creature.GetComponent<MonsterAI>();
        ai.m_sleeping = asleep;
        return ai;
    }

    private static void BuildContent()
    {
        // Prefabs are kept under an inactive root, so nothing in them wakes.
        var root = new GameObject("_prefabs");
        root.SetActive(false);
        var standard = new Shader("Standard");

        GameObject player = Prefab(root, "Player");
        Transform visual = Child(player.transform, "Visual", Vector3.zero);
        // Box meshes stand in for the game's body models, and their blend shape count is set by
        // hand rather than taken from shape data.
        Mesh male = Box("body_male", new Vector3(0.5f, 1.8f, 0.3f)), female = Box("body_female", new Vector3(0.45f, 1.7f, 0.28f));
        male.blendShapeCount = female.blendShapeCount = 2;
        var body = Child(visual, "body", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = male;
        body.localBounds = male.bounds;
        body.sharedMaterial = new Material(standard);
        body.SetBlendShapeWeight(1, 40f);
        GameObject beard = Child(visual, "beard", new Vector3(0f, 1.6f, 0.12f)).gameObject;
        beard.AddComponent<MeshFilter>().sharedMesh = Box("beard", Vector3.one * 0.1f);
        beard.AddComponent<MeshRenderer>().sharedMaterial = new Material(standard);
        Child(visual, "light", new Vector3(0f, 1.2f, 0.3f)).gameObject.AddComponent<Light>();
        Transform armature = Child(visual, "Armature", new Vector3(0f, 0.95f, 0f));
        Transform finger = Child(armature, "LeftHandRing1", new Vector3(-0.62f, 0.1f, 0.1f));
        finger.localRotation = Quaternion.Euler(0f, 0f, 90f);
        body.bones = new[] { armature, finger };
        body.rootBone = armature;
        player.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.1f, visual.GetComponentsInChildren<Renderer>(true)) });
        player.AddComponent<ZNetView>();
        VisEquipment equipment = player.AddComponent<VisEquipment>();
        equipment.m_models = new[] { male, female };
        equipment.m_bodyModel = body;
        player.AddComponent<Player>();

        GameObject crown = Prefab(root, "HelmetRootCrown");
        crown.AddComponent<ZNetView>();
        ItemDrop.ItemData.SharedData shared = crown.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "Root crown";
        shared.m_itemType = ItemDrop.ItemData.ItemType.Helmet;
        shared.m_armor = 12f;
        shared.m_armorPerLevel = 2f;
        shared.m_maxQuality = 4;
        shared.m_setName = "root";
        shared.m_setStatusEffect = ScriptableObject.CreateInstance<StatusEffect>();
        shared.m_equipStatusEffect = ScriptableObject.CreateInstance<StatusEffect>();
        GameObject crownMesh = Child(Child(crown.transform, "attach", new Vector3(0f, 0.1f, 0f)), "crown", Vector3.zero).gameObject;
        crownMesh.AddComponent<MeshFilter>().sharedMesh = Box("crown", new Vector3(0.3f, 0.15f, 0.3f));
        crownMesh.AddComponent<MeshRenderer>().sharedMaterial = new Material(standard);

        Prefab(root, "vfx_Potion_health_medium").AddComponent<ParticleSystem>()
            .GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(new Shader("Particles/Standard Unlit2")) { name = "potion_sparkles" };
        foreach (string effect in new[] { "vfx_odin_despawn", "sfx_odin_despawn" })
            Prefab(root, effect).AddComponent<TimedDestruction>().m_timeout = 2f;

        foreach ((string name, bool boss) in new[] { ("Greyling", false), ("Eikthyr", true) })
        {
            GameObject creature = Prefab(root, name);
            creature.AddComponent<ZNetView>();
            Child(creature.transform, "Visual", Vector3.zero);
            Humanoid character = creature.AddComponent<Humanoid>();
            character.m_name = name;
            character.m_boss = boss;
            creature.AddComponent<MonsterAI>();
        }
    }

    private static GameObject Prefab(GameObject root, string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(root.transform, false);
        Prefabs[name] = prefab;
        return prefab;
    }

    private static Transform Child(Transform parent, string name, Vector3 position)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = position;
        return child;
    }

    private static Mesh Box(string name, Vector3 size)
    {
        var mesh = new Mesh { name = name };
        var vertices = new Vector3[8];
        for (int i = 0; i < 8; i++)
            vertices[i] = new Vector3(((i & 1) - 0.5f) * size.x, ((i >> 1 & 1) - 0.5f) * size.y + size.y / 2f, ((i >> 2 & 1) - 0.5f) * size.z);
        mesh.vertices = vertices;
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateBounds();
        return mesh;
    }
}
