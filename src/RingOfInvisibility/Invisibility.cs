using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RingOfInvisibility
{
    /// <summary>
    /// Local state of the owning client only; other clients learn it from the ZDO flags written in
    /// Write.
    /// </summary>
    internal static class Invisibility
    {
        public static bool On { get; private set; }

        /// <summary>The time up to which an attack has given the wearer away.</summary>
        private static float s_seenUntil;

        /// <summary>
        /// Another mod's GhostOrUnseen, found where it was put into UpdateSleep
        /// and wrapped so that both checks apply. Null if there is none.
        /// </summary>
        private static System.Func<Character, bool> s_other;

        /// <summary>The character's ZNetView.</summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> s_view =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        /// <summary>Read everywhere, so computed once.</summary>
        internal static readonly int s_onKey = "RoI_Invisible".GetStableHashCode();
        /// <summary>
        /// Both keys are written only by the ZDO's owner and read for any player through
        /// IsInvisible and IsUnseen.
        /// </summary>
        internal static readonly int s_unseenKey = "RoI_Unseen".GetStableHashCode();

        public static void Toggle(Player player)
        {
            if (On) TurnOff(player, "You can be seen again");
            else TurnOn(player);
        }

        private static void TurnOn(Player player)
        {
            On = true;
            // A fresh start is never still inside an old reveal window.
            s_seenUntil = 0f;
            Write(player);

            player.GetSEMan().AddStatusEffect(Statuses.InvisibleOn, true, 0, 0f, -1);

            Effects.Play(Settings.Effects.Value, player.transform.position, player.transform.rotation);
            InvisibilityPlugin.Say(player, "You slip into the unseen realm");
            InvisibilityPlugin.Log.LogInfo($"Invisibility on: creatures cannot see or hear you; " +
                $"an attack shows you for {Settings.RevealSeconds.Value:0.#} s" +
                $"{(Settings.Bosses.Value ? "" : "; bosses still see you")}.");
        }

        public static void TurnOff(Player player, string message)
        {
            // Repeated calls do nothing, so status effects are not removed and logged twice.
            if (!On) return;
            On = false;
            s_seenUntil = 0f;
            Write(player);

            player.GetSEMan().RemoveStatusEffect(Statuses.InvisibleOn.NameHash(), true);
            player.GetSEMan().RemoveStatusEffect(Statuses.Seen.NameHash(), true);

            if (message != null) InvisibilityPlugin.Say(player, message);
            InvisibilityPlugin.Log.LogInfo("Invisibility off.");
        }

        /// <summary>
        /// Clears only the local state, with no status effects removed. The next Tick's Write
        /// brings the ZDO flags in line.
        /// </summary>
        public static void Reset()
        {
            On = false;
            s_seenUntil = 0f;
        }

        /// <summary>Turns invisibility off if the ring is no longer worn, and keeps the ZDO flags right.</summary>
        public static void Tick(Player player, bool worn)
        {
            // Death or taking the ring off ends invisibility. On death no centre message is shown.
            if (On && (!worn || player.IsDead()))
                TurnOff(player, player.IsDead() ? null : "You can be seen again");

            // Runs every update because the reveal window ends only by time passing; nothing else
            // would set the unseen flag back once s_seenUntil is reached.
            Write(player);
        }

        /// <summary>The wearer attacked, so he is seen for the next moment.</summary>
        public static void Reveal(Player player)
        {
            if (!On) return;

            float duration = Settings.RevealSeconds.Value;
            // A zero or negative RevealSeconds means attacks never give the wearer away.
            if (duration <= 0f) return;

            // Logs only when a reveal begins. A second attack inside the window just pushes
            // s_seenUntil further out, with no new log line.
            bool wasOut = Time.time >= s_seenUntil;
            s_seenUntil = Time.time + duration;

            Write(player);

            // The shared status effect's time is set to the reveal window before it is added, so
            // the two end together.
            Statuses.Seen.m_ttl = duration;
            player.GetSEMan().AddStatusEffect(Statuses.Seen, true, 0, 0f, -1);

            if (wasOut)
                InvisibilityPlugin.Log.LogDebug($"Invisibility: seen for {duration:0.#} s after an attack.");
        }

        /// <summary>
        /// Writes the wearer's state to his ZDO. Only the owner of the ZDO writes.
        /// </summary>
        private static void Write(Player player)
        {
            ZNetView view = s_view(player);
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Only the owner writes; with no valid view or ZDO, nothing is written and the flags
            // keep their last values.
            if (zdo == null || !view.IsOwner()) return;

            // Unseen needs the ring on and the reveal window over. With RevealSeconds 3 and an
            // attack at time 10, s_seenUntil is 13, and the flag turns back on at the first update
            // at or after 13.
            bool unseen = On && Time.time >= s_seenUntil;

            // Set only on a change, so an unchanged value is not written again on every update.
            if (zdo.GetBool(s_onKey, false) != On) zdo.Set(s_onKey, On);
            if (zdo.GetBool(s_unseenKey, false) != unseen) zdo.Set(s_unseenKey, unseen);
        }

        /// <summary>
        /// The character's state as last written to his ZDO, so it is read the
        /// same way for every player.
        /// </summary>
        public static bool IsInvisible(Character character) => ZdoOf(character)?.GetBool(s_onKey, false) == true;

        public static bool IsUnseen(Character character) => ZdoOf(character)?.GetBool(s_unseenKey, false) == true;

        /// <summary>Whether the observer is a boss that still sees the wearer, when bosses are not covered.</summary>
        private static bool SeesThrough(Transform observer)
        {
            // With Bosses on, bosses are covered like any other creature.
            if (Settings.Bosses.Value) return false;

            Character character = observer != null ? observer.GetComponent<Character>() : null;
            return character != null && character.IsBoss();
        }

        private static ZDO ZdoOf(Character character)
        {
            // The pattern test misses a destroyed Unity object, which the == null check catches.
            // Non-players have no flags, so they always read as not invisible.
            if (!(character is Player player) || player == null) return null;

            ZNetView view = s_view(player);
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        /// <summary>A ghost, or one who is unseen right now.</summary>
        public static bool GhostOrUnseen(Character character) => character.InGhostMode() || IsUnseen(character);

        /// <summary>
        /// The other mod's check (or InGhostMode where there is none), or one who
        /// is unseen right now.
        /// </summary>
        public static bool OtherOrUnseen(Character character) =>
            (s_other != null ? s_other(character) : character.InGhostMode()) || IsUnseen(character);

        // ------------------------------------------------------------
        //  Sight and hearing
        // ------------------------------------------------------------

        [HarmonyPatch(typeof(BaseAI), "CanSeeTarget",
            new[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character) })]
        private static class BaseAI_CanSeeTarget_Patch
        {
            private static bool Prefix(Transform me, Character target, ref bool __result)
            {
                // Returning true runs the game's check; returning false skips it, so __result
                // stays false.
                if (!Invisibility.IsUnseen(target) || Invisibility.SeesThrough(me))
                    return true;

                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(BaseAI), "CanHearTarget", new[] { typeof(Transform), typeof(float), typeof(Character) })]
        private static class BaseAI_CanHearTarget_Patch
        {
            private static bool Prefix(Transform me, Character target, ref bool __result)
            {
                if (!Invisibility.IsUnseen(target) || Invisibility.SeesThrough(me))
                    return true;

                __result = false;
                return false;
            }
        }

        /// <summary>An enemy that FindEnemy picks is dropped if it is unseen.</summary>
        [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
        private static class BaseAI_FindEnemy_Patch
        {
            private static void Postfix(BaseAI __instance, ref Character __result)
            {
                // The chosen enemy is dropped, not replaced, so the creature finds no enemy on
                // this call.
                if (__result != null && Invisibility.IsUnseen(__result) && !Invisibility.SeesThrough(__instance.transform))
                    __result = null;
            }
        }

        // ------------------------------------------------------------
        //  Creatures already committed to
        // ------------------------------------------------------------

        /// <summary>
        /// A creature already targeting the wearer forgets him once he is unseen,
        /// unless it was hurt within the last second.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static class MonsterAI_UpdateTarget_Patch
        {
            private static readonly AccessTools.FieldRef<BaseAI, float> s_timeSinceHurt =
                AccessTools.FieldRefAccess<BaseAI, float>("m_timeSinceHurt");

            private static void Prefix(MonsterAI __instance, ref Character ___m_targetCreature)
            {
                // A creature hurt within the last second keeps its target even when the target is
                // unseen.
                if (___m_targetCreature == null || s_timeSinceHurt(__instance) < 1f) return;

                if (Invisibility.IsUnseen(___m_targetCreature) && !Invisibility.SeesThrough(__instance.transform))
                    ___m_targetCreature = null;
            }
        }

        /// <summary>
        /// Sleeping creatures treat an unseen wearer as they treat a ghost. This
        /// runs last; where another mod has already put its own GhostOrUnseen
        /// there, that one is wrapped.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateSleep")]
        private static class MonsterAI_UpdateSleep_Patch
        {
            /// <summary>
            /// Runs after other transpilers, so a GhostOrUnseen another mod has already put in
            /// place of InGhostMode can be found and wrapped here.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                MethodInfo ours = AccessTools.Method(typeof(Invisibility), nameof(Invisibility.GhostOrUnseen));
                MethodInfo wrapped = AccessTools.Method(typeof(Invisibility), nameof(Invisibility.OtherOrUnseen));

                int replaced = 0;
                foreach (CodeInstruction instruction in code)
                {
                    if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call)
                        && instruction.operand is MethodInfo called)
                    {
                        // Matched by name only, whatever type declares it. The Character is
                        // already on the stack and becomes the static call's argument.
                        if (called.Name == nameof(Character.InGhostMode))
                        {
                            replaced++;
                            // Labels and blocks move to the new instruction, so branches and
                            // exception blocks that pointed at the old call still land on it.
                            yield return new CodeInstruction(OpCodes.Call, ours)
                            {
                                labels = instruction.labels, blocks = instruction.blocks
                            };
                            continue;
                        }

                        // The other mod's method is recognised by name, being static, living
                        // outside this class, and taking one Character to return bool.
                        if (called.Name == nameof(Invisibility.GhostOrUnseen) && called.IsStatic
                            && called.DeclaringType != typeof(Invisibility) && TakesOneCharacter(called))
                        {
                            // If several such calls are found, the last one found is the one
                            // wrapped everywhere.
                            Invisibility.s_other = (System.Func<Character, bool>)
                                System.Delegate.CreateDelegate(typeof(System.Func<Character, bool>), called);

                            replaced++;
                            yield return new CodeInstruction(OpCodes.Call, wrapped)
                            {
                                labels = instruction.labels, blocks = instruction.blocks
                            };
                            continue;
                        }
                    }

                    yield return instruction;
                }

                // With nothing replaced, everything else still works, but sleeping creatures wake
                // as before.
                if (replaced == 0)
                    InvisibilityPlugin.Log.LogWarning("Sleeping creatures will still wake for an invisible player " +
                        "(the game's code has changed).");
            }

            private static bool TakesOneCharacter(MethodInfo method)
            {
                ParameterInfo[] parameters = method.GetParameters();
                return method.ReturnType == typeof(bool) && parameters.Length == 1
                    && parameters[0].ParameterType == typeof(Character);
            }
        }

        // ------------------------------------------------------------
        //  Going in and out of the unseen
        // ------------------------------------------------------------

        /// <summary>An attack that starts reveals the wearer.</summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class Humanoid_StartAttack_Patch
        {
            private static void Postfix(Humanoid __instance, bool __result)
            {
                // A false __result means the attack did not start, and that does not reveal. Only
                // the local player's attacks count.
                if (__result && Invisibility.On && __instance == Player.m_localPlayer)
                    Invisibility.Reveal((Player)__instance);
            }
        }

        /// <summary>Damage the wearer deals to another reveals him too.</summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class Character_Damage_Patch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (!Invisibility.On || hit == null) return;

                Player wearer = Player.m_localPlayer;
                // Damage the wearer takes, or damage dealt while no local player exists, reveals
                // nothing.
                if (wearer == null || __instance == wearer) return;

                if (hit.GetAttacker() == wearer)
                    Invisibility.Reveal(wearer);
            }
        }
    }
}
