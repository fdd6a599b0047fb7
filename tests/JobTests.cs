/*
 * Runs one end-to-end check for each plug-in job against the stub game. Each test starts a world
 * with GameTest's Start or StartWearing; from how the tests go on, StartWearing leaves the ring
 * already worn. Do runs script lines such as press, spawn, wait, attack and look, and the test
 * checks the text they return. Tests also inspect the shared Output log, the wearer's ZDO flags
 * through Flag, the names in Effects and the Unity objects built on the wearer. Several checks
 * lean on the stubs' rules, such as attach_ children being copied to bones.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// One short test for each job in JOBS.md.
public class JobTests : GameTest
{
    [Fact]
    public void Loading_binds_the_settings_loads_the_haze_and_patches_the_game()
    {
        Start();

        string config = File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", "com.lanbevio.valheim.ringofinvisibility.cfg"));
        // BepInEx writes a setting's description as a "## " line and its type and default as
        // further "#" lines above the key. So a key bound without a description, or not written at
        // all, fails this match.
        foreach (string key in new[] { "Key", "RevealSeconds", "Bosses", "Effects", "ShowAura", "AuraBrightness", "AuraDensity", "HazeStrength" })
            Assert.Matches($"## .+\n(#.*\n)*{key} = ", config);
        Assert.Contains("drawn as a heat haze (RingOfInvisibility/Haze", Output);
        Assert.Contains("Ring of Invisibility 1.0.0 loaded.", Output);
        // Exactly one transpiler sits on MonsterAI.UpdateSleep, the plug-in's, since nothing else
        // patches it in this test.
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(MonsterAI), "UpdateSleep")).Transpilers);
        Assert.Contains(Wearer.GetComponents<MonoBehaviour>(), c => c.GetType().Name == "Cloak");
        Assert.Contains("You carry no Ring of Invisibility", Do("/invisibility"));
    }

    [Fact]
    public void The_ring_is_made_from_the_crown_when_the_prefabs_are_available()
    {
        Start();

        GameObject ring = Game.Prefabs["SkaRingOfInvisibility"];
        ItemDrop.ItemData.SharedData shared = ring.GetComponent<ItemDrop>().m_itemData.m_shared;
        // The ring is a utility item with no armour, no set or equip effect of its own and a
        // single icon.
        Assert.Equal(("Ring of Invisibility", ItemDrop.ItemData.ItemType.Utility, 0f), (shared.m_name, shared.m_itemType, shared.m_armor));
        Assert.Null(shared.m_setStatusEffect);
        Assert.Null(shared.m_equipStatusEffect);
        Assert.Single(shared.m_icons);
        // The ground model under attach/visual holds two mesh renderers, band then stone in
        // hierarchy order; passing true includes inactive ones.
        Assert.Equal(new[] { "band", "stone" }, ring.transform.Find("attach/visual").GetComponentsInChildren<MeshRenderer>(true).Select(r => r.name));
        // VisEquipment.SetUtilityItem copies attach_LeftHandRing1 onto the LeftHandRing1 bone. It
        // carries one shape for each body model, and "body 1" later shows model_female.
        Assert.Equal(new[] { "model", "model_female" }, Children(ring.transform.Find("attach_LeftHandRing1/visual")));
        // attach_Armature goes to the Armature bone and brings the aura's two particle systems.
        Assert.Equal(2, ring.transform.Find("attach_Armature").GetComponentsInChildren<ParticleSystem>(true).Length);
        // The log must first report the ring not yet set against the bone and, later, set against
        // it. (.|\n)* lets the match cross lines, since . alone stops at a newline.
        Assert.Matches("not set against LeftHandRing1 yet(.|\n)*The ring is set against LeftHandRing1", Output);
    }

    [Fact]
    public void The_console_command_says_where_you_stand_and_gives_the_ring()
    {
        Start();

        // give is refused until /devcommands turns Terminal.m_cheat on. The subcommand is matched
        // without regard to case, as GIVE shows.
        Assert.Contains("Needs devcommands.", Do("/invisibility give"));
        Do("/devcommands");
        Assert.Contains("Given: Ring of Invisibility", Do("/invisibility GIVE"));
        // The status answer follows the player's progress: ring carried but not worn, worn with
        // the key named, invisible, and revealed by an attack. An unknown subcommand is quoted
        // back.
        Assert.Contains("do not wear it", Do("/invisibility"));
        Do("equip");
        Assert.Contains("Press I to turn invisible", Do("/invisibility"));
        Do("press I");
        Assert.Contains("You are invisible: no creature", Do("/invisibility"));
        Do("spawn Greyling 2", "attack");
        Assert.Contains("an attack has just given you away", Do("/invisibility"));
        Assert.Contains("Unknown: 'take'", Do("/invisibility take"));
    }

    [Fact]
    public void The_key_turns_the_wearer_invisible_and_back()
    {
        StartWearing();

        Assert.Contains("You slip into the unseen realm", Do("press I"));
        // Turning invisible sets both ZDO flags and a single Invisible effect, and plays
        // vfx_odin_despawn at the wearer's place, the origin.
        Assert.Equal(new[] { "Invisible" }, Effects);
        Assert.True(Flag(Wearer, "RoI_Invisible") && Flag(Wearer, "RoI_Unseen"));
        Assert.Contains("Effect: vfx_odin_despawn(Clone) at (0, 0, 0)", Do("look"));

        Assert.Contains("You can be seen again", Do("press I"));
        Assert.Empty(Effects);
        // Turning visible again clears both flags and every effect.
        Assert.False(Flag(Wearer, "RoI_Invisible") || Flag(Wearer, "RoI_Unseen"));
    }

    [Fact]
    public void Creatures_neither_see_hear_wake_for_nor_keep_an_unseen_wearer()
    {
        StartWearing();
        // A Greyling 8 m off, spawned while the wearer is visible, takes him as its target within
        // a second.
        Do("spawn Greyling 8", "wait 1");
        Assert.Equal(Wearer, Creature("Greyling").GetTargetCreature());

        // Eikthyr keeps the wearer, because bosses still see him by default; Bosses = true later
        // changes that. Both Greylings, the first one and one spawned asleep 3 m off, end with no
        // target, and the sleeper stays asleep.
        Do("spawn Eikthyr 8", "press I", "spawn Greyling 3 asleep", "wait 2");
        Assert.Equal(Wearer, Creature("Eikthyr").GetTargetCreature());
        Assert.Equal(2, Do("look").Split('\n').Count(line => line.StartsWith("Creature: Greyling") && line.EndsWith("target none")));
        Assert.Contains("Greyling, 3.0 m, asleep", Output);
    }

    [Fact]
    public void An_attack_gives_the_wearer_away_for_RevealSeconds()
    {
        StartWearing();
        Do("press I", "spawn Greyling 2");

        // An attack clears RoI_Unseen and adds a Seen effect at once. By 3 s later the default
        // reveal window has run out and both are undone.
        Do("attack");
        Assert.False(Flag(Wearer, "RoI_Unseen"));
        Assert.Contains("Seen", Effects);
        Do("wait 3");
        Assert.True(Flag(Wearer, "RoI_Unseen"));
        Assert.DoesNotContain("Seen", Effects);
    }

    [Fact]
    public void Taking_the_ring_off_dying_and_a_new_character_end_invisibility()
    {
        StartWearing();

        Do("press I");
        // Taking the ring off ends invisibility with the usual message; dying ends it without one.
        Assert.Contains("You can be seen again", Do("unequip"));
        Assert.False(Flag(Wearer, "RoI_Invisible"));

        Do("equip", "press I");
        Assert.DoesNotContain("You can be seen again", Do("die"));
        Assert.False(Flag(Wearer, "RoI_Invisible"));

        // A respawn makes a new character. Invisibility ends without a message, and the new
        // character, given a ring and wearing it, starts visible.
        Do("respawn", "/invisibility give", "equip", "press I");
        Assert.DoesNotContain("You can be seen again", Do("respawn"));
        Do("/invisibility give", "equip");
        Assert.Contains("Press I to turn invisible", Do("/invisibility"));
    }

    [Fact]
    public void An_invisible_player_is_drawn_as_haze_and_put_back_when_visible()
    {
        StartWearing();

        Do("press I", "wait 1");
        Transform visual = Wearer.transform.Find("Visual");
        // After a second of invisibility the Visual holds six haze copies, each with the RoI_Haze
        // material. Every original renderer is kept from drawing, and the light is off.
        Renderer[] copies = visual.GetComponentsInChildren<Renderer>(true).Where(r => r.name == "RoI_Haze").ToArray();
        Assert.Equal(6, copies.Length);
        Assert.All(copies, copy => Assert.Equal("RoI_Haze", copy.sharedMaterial.name));
        Assert.All(visual.GetComponentsInChildren<Renderer>(true).Except(copies), r => Assert.True(r.forceRenderingOff));
        Assert.False(visual.GetComponentInChildren<Light>().enabled);

        Do("press I", "wait 1");
        // Turning visible removes every copy and lets every original renderer draw and the light
        // shine again.
        Assert.DoesNotContain(visual.GetComponentsInChildren<Renderer>(true), r => r.name == "RoI_Haze" || r.forceRenderingOff);
        Assert.True(visual.GetComponentInChildren<Light>().enabled);
    }

    [Fact]
    public void The_worn_ring_fits_the_body_and_the_dropped_ring_lies_at_its_ground_size()
    {
        StartWearing();

        // The wearer is moved to (5, 0, 2) and turned 90 degrees about the vertical. The ring
        // still sits exactly at LeftHandRing1, and the aura is found at his new position while
        // look reports it turned 0 degrees.
        Wearer.transform.SetPositionAndRotation(new Vector3(5f, 0f, 2f), Quaternion.Euler(0f, 90f, 0f));
        string worn = Do("wait 0.1", "look");
        Assert.Contains("Worn ring: shape model, 0.000 m from LeftHandRing1", worn);
        Assert.Contains("Aura: 2 particle systems at (5, 0, 2), turned 0 degrees", worn);
        // body 1 sets the model index to 1, and the worn shape becomes model_female, still at the
        // bone.
        Assert.Contains("Worn ring: shape model_female, 0.000 m", Do("body 1", "look"));

        // Once dropped, the ring lies at its ground size, 0.180 m across.
        Assert.Contains("On the ground: Ring of Invisibility, 0.180 m across", Do("drop", "look"));
    }

    [Fact]
    public void A_dedicated_server_has_no_haze_aura_icon_or_cloak_and_all_else_works()
    {
        // On a dedicated server the ZDO flags and the ring's placement still work, but nothing is
        // drawn: no icon, no renderer hidden, no aura and no Cloak component.
        StartWearing(server: true);

        string look = Do("press I", "wait 1", "look");
        Assert.Contains("Inventory: Ring of Invisibility (worn, no icon)", look);
        Assert.Contains("ZDO: RoI_Invisible True, RoI_Unseen True", look);
        Assert.Contains("Haze: 0 renderers hidden", look);
        Assert.Contains("Aura: none", look);
        Assert.Contains("Worn ring: shape model, 0.000 m", look);
        Assert.DoesNotContain(Wearer.GetComponents<MonoBehaviour>(), c => c.GetType().Name == "Cloak");
    }

    [Fact]
    public void Each_setting_changes_what_it_governs()
    {
        StartWearing(false, "Key = LeftControl + F8", "RevealSeconds = 0", "Bosses = true", "Effects = vfx_odin_despawn, nosuch",
            "ShowAura = false", "HazeStrength = 2");
        Assert.DoesNotContain("slip", Do("press I"));
        string look = Do("press LeftControl + F8", "look");
        Assert.Contains("Effect: vfx_odin_despawn", look);
        Assert.DoesNotContain("Effect: sfx_odin_despawn", look);
        Assert.Contains("The game has no effect 'nosuch'", Output);
        Assert.Contains("Aura: none", look);
        // With RevealSeconds 0 an attack leaves the wearer unseen and adds no Seen effect. Bosses
        // true hides him from Eikthyr as well.
        Do("spawn Eikthyr 2", "attack", "wait 2");
        Assert.True(Flag(Wearer, "RoI_Unseen"));
        Assert.DoesNotContain("Seen", Effects);
        Assert.Null(Creature("Eikthyr").GetTargetCreature());
        // HazeStrength 2 reaches the haze material as a _Strength of 0.06, checked to three
        // places.
        Assert.Equal(0.06f, Wearer.GetComponentsInChildren<Renderer>().First(r => r.name == "RoI_Haze").sharedMaterial.GetFloat("_Strength"), 3);

        // A second start checks that AuraBrightness 2 gives the glow a start colour with a red of
        // 0.314, and AuraDensity 0.5 gives an emission of 3 particles a second.
        StartWearing(false, "AuraBrightness = 2", "AuraDensity = 0.5");
        ParticleSystem glow = Wearer.GetComponentInChildren<ParticleSystem>();
        Assert.Equal(0.314f, glow.main.startColor.r, 3);
        Assert.Equal(3f, glow.emission.rateOverTime, 3);
    }

    /// <summary>
    /// Returns the names of the direct children in sibling order.
    /// </summary>
    private static string[] Children(Transform parent) => Enumerable.Range(0, parent.childCount).Select(i => parent.GetChild(i).name).ToArray();
}
