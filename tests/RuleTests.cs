/*
 * Checks the edge cases beneath the jobs, in the same scripted way as JobTests. It covers how the
 * plug-in's UpdateSleep transpiler copes with another mod's, how the key combination is counted
 * frame by frame, and how attacks and damage start and extend the reveal window. It also checks
 * how a hurt creature keeps its target, how another player's haze follows his ZDO flag and his
 * life, and how the console command answers a full inventory or no character. OtherMod plays the
 * second mod by rewriting UpdateSleep's calls to Character.InGhostMode.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// The rules, branches and error paths that the jobs rest on.
public class RuleTests : GameTest
{
    /// <summary>
    /// Both the plug-in and OtherMod patch this one method.
    /// </summary>
    private static readonly MethodInfo s_updateSleep = AccessTools.Method(typeof(MonsterAI), "UpdateSleep");

    [Fact]
    public void Another_mods_GhostOrUnseen_in_UpdateSleep_is_wrapped_so_both_checks_apply()
    {
        StartWearing();
        // The other mod's transpiler swaps InGhostMode for its GhostOrUnseen. The plug-in must
        // keep that call and still add its own unseen check.
        new Harmony("other.mod").Patch(s_updateSleep, transpiler: new HarmonyMethod(typeof(OtherMod), nameof(OtherMod.PutOwnCheck)));

        // With Ghosts true the other mod's check alone keeps the sleeper asleep. With Ghosts false
        // only invisibility keeps it asleep, and once the wearer is visible it wakes.
        OtherMod.Ghosts = true;
        Do("spawn Greyling 2 asleep", "wait 1");
        Assert.True(Creature("Greyling").m_sleeping);
        OtherMod.Ghosts = false;
        Do("press I", "wait 1");
        Assert.True(Creature("Greyling").m_sleeping);
        Do("press I", "wait 1");
        Assert.False(Creature("Greyling").m_sleeping);
    }

    [Fact]
    public void The_transpiler_warns_when_it_finds_nothing_to_replace()
    {
        Start();
        // DropCheck puts IsDead where InGhostMode stood, so the plug-in's transpiler finds no call
        // to rewrite and must log that sleepers will wake.
        new Harmony("other.mod").Patch(s_updateSleep, transpiler: new HarmonyMethod(typeof(OtherMod), nameof(OtherMod.DropCheck)));

        Assert.Contains("Sleeping creatures will still wake for an invisible player", Output);
    }

    [Fact]
    public void The_shortcut_counts_once_as_it_goes_down_with_its_modifiers_for_a_living_wearer_out_of_the_menu()
    {
        Start(false, "Key = LeftShift + I");
        Do("/devcommands", "/invisibility give");
        // Before the ring is worn, the shortcut does nothing.
        Assert.DoesNotContain("slip", Do("press LeftShift + I"));
        Do("equip");

        Hold(KeyCode.I);
        Hold(KeyCode.I, KeyCode.LeftShift);
        Assert.False(Flag(Wearer, "RoI_Invisible"));
        Hold();
        Hold(KeyCode.LeftShift, KeyCode.I);
        Hold(KeyCode.LeftShift, KeyCode.I);
        Assert.True(Flag(Wearer, "RoI_Invisible"));
        Hold();
        // After a release, the same shortcut turns him visible again.
        Assert.Contains("seen again", Do("press LeftShift + I"));

        // With the menu open, or once he is dead, the shortcut does nothing.
        Assert.DoesNotContain("slip", Do("menu", "press LeftShift + I", "menu", "die", "press LeftShift + I"));
    }

    [Fact]
    public void A_second_attack_within_the_reveal_window_pushes_it_out()
    {
        StartWearing();
        // Attacks come at 0 s and 2 s. At 4 s he is still seen, because the second attack
        // restarted the window, and at 5.1 s he is unseen again.
        Do("press I", "spawn Greyling 2", "attack", "wait 2", "attack", "wait 2");
        Assert.False(Flag(Wearer, "RoI_Unseen"));
        Do("wait 1.1");
        Assert.True(Flag(Wearer, "RoI_Unseen"));
    }

    [Fact]
    public void Only_damage_the_wearer_deals_reveals_him()
    {
        StartWearing();
        Do("press I", "spawn Greyling 6");
        Character greyling = Creature("Greyling").GetComponent<Character>();

        // Hurt by his own hand, as by his own fire.
        Wearer.Damage(new HitData { m_damage = 1f, m_attacker = Wearer });
        Do("wait 0.1");
        // Damage the wearer deals to himself leaves him unseen; the same damage dealt to a
        // Greyling reveals him.
        Assert.True(Flag(Wearer, "RoI_Unseen"));
        greyling.Damage(new HitData { m_damage = 1f, m_attacker = Wearer });
        Do("wait 0.1");
        Assert.False(Flag(Wearer, "RoI_Unseen"));
    }

    [Fact]
    public void A_creature_hurt_within_the_last_second_keeps_an_unseen_target()
    {
        StartWearing(false, "RevealSeconds = 0");
        // With no reveal window, the Greyling he hit still targets him 0.5 s later. By 1.5 s, more
        // than a second after the hit, it has dropped him.
        Do("press I", "spawn Greyling 2", "attack", "wait 0.5");
        Assert.Equal(Wearer, Creature("Greyling").GetTargetCreature());
        Do("wait 1");
        Assert.Null(Creature("Greyling").GetTargetCreature());
    }

    [Fact]
    public void The_haze_follows_any_players_flag_and_is_put_back_when_he_dies_or_the_cloak_goes()
    {
        Start();
        // This second player is made invisible only by setting RoI_Invisible on his ZDO, with no
        // ring and no key, so the haze must read the flag itself.
        Player other = Object.Instantiate(Game.Prefabs["Player"]).GetComponent<Player>();
        other.GetComponent<ZNetView>().GetZDO().Set("RoI_Invisible".GetStableHashCode(), true);
        SkinnedMeshRenderer body = other.GetComponentInChildren<SkinnedMeshRenderer>();

        // Within 0.2 s his body stops drawing. At zero health it draws again, and back at 100 it
        // is hidden once more.
        Do("wait 0.2");
        Assert.True(body.forceRenderingOff);
        other.m_health = 0f;
        Do("wait 0.2");
        Assert.False(body.forceRenderingOff);
        other.m_health = 100f;
        Do("wait 0.2");
        Assert.True(body.forceRenderingOff);
        // Removing his Cloak component puts the body back and takes away the haze copies within
        // one frame.
        Object.DestroyImmediate(other.GetComponents<MonoBehaviour>().Single(c => c.GetType().Name == "Cloak"));
        Engine.Frame();
        Assert.False(body.forceRenderingOff);
        Assert.DoesNotContain(other.GetComponentsInChildren<Renderer>(), r => r.name == "RoI_Haze");
    }

    [Fact]
    public void The_console_command_answers_a_full_inventory_and_no_character()
    {
        Start();
        Do("/devcommands");
        // 32 gives fill the stub inventory's 8 by 4 entries, so AddItem returns false for the
        // 33rd.
        for (int i = 0; i < 32; i++) Do("/invisibility give");
        Assert.Contains("No room in your inventory.", Do("/invisibility give"));

        // With the character gone, the command is run straight on the console, and its answer must
        // end the output.
        Object.DestroyImmediate(Wearer.gameObject);
        Game.Console.TryRunCommand("invisibility");
        Assert.EndsWith("Enter a world with a character first.\n", Output);
    }

    private static void Hold(params KeyCode[] keys)
    {
        // The held set is replaced, not added to, and exactly one frame runs. So each call is one
        // frame of held keys, and Hold() with no keys releases them all.
        ZInput.Held.Clear();
        ZInput.Held.UnionWith(keys);
        Engine.Frame();
    }
}

/// Another mod that has put its own GhostOrUnseen, or something else, in place of UpdateSleep's InGhostMode.
public static class OtherMod
{
    /// <summary>
    /// Read by GhostOrUnseen, so a test can switch the other mod's check on and off.
    /// </summary>
    public static bool Ghosts;
    private static readonly MethodInfo s_inGhostMode = AccessTools.Method(typeof(Character), nameof(Character.InGhostMode));

    public static bool GhostOrUnseen(Character character) => Ghosts || character.InGhostMode();

    public static IEnumerable<CodeInstruction> PutOwnCheck(IEnumerable<CodeInstruction> code) =>
        Replace(code, AccessTools.Method(typeof(OtherMod), nameof(GhostOrUnseen)));

    public static IEnumerable<CodeInstruction> DropCheck(IEnumerable<CodeInstruction> code) =>
        Replace(code, AccessTools.Method(typeof(Character), nameof(Character.IsDead)));

    private static IEnumerable<CodeInstruction> Replace(IEnumerable<CodeInstruction> code, MethodInfo with) =>
        code.Select(i => i.Calls(s_inGhostMode) ? new CodeInstruction(with.IsStatic ? OpCodes.Call : OpCodes.Callvirt, with) { labels = i.labels } : i);
}
