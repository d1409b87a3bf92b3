/*
 * Harmony patches on Attack.Start, Attack.Update and FireProjectileBurst each push a CastContext
 * into the thread-static Current and pop it in their finalizers. Player.HaveEitr and RPC_UseEitr
 * are changed only while that context names the casting player, which happens only for a
 * magic-skill weapon used during the EitrOverload trance. HaveEitr is answered by Allowed, and
 * spent eitr is turned into charge by Spend. A per-attack EitrCastGate, kept in a weak table,
 * carries state from one patched call to the next. After a burst, a full charge may roll a
 * rupture.
 */
#nullable enable
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems
{
    internal static class EitrOverloadSystem
    {
        /// <summary>
        /// Built once from the private GetAttackEitr, so the cost can be read without passing
        /// arguments.
        /// </summary>
        internal static readonly Func<Attack, float> ActualCost = AccessTools.MethodDelegate<Func<Attack, float>>(AccessTools.Method(typeof(Attack), "GetAttackEitr", Type.EmptyTypes), null);
        /// <summary>
        /// A weak table holds gates keyed by attack, so a gate lives only as long as its Attack and
        /// is shared across that attack's patched calls.
        /// </summary>
        internal static readonly ConditionalWeakTable<Attack, EitrCastGate> Casts = new ConditionalWeakTable<Attack, EitrCastGate>();
        [ThreadStatic] internal static CastContext? Current;
        internal static bool IsMagic(Skills.SkillType skill) => skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic;
        /// <summary>
        /// Returns 0 when the maximum is zero or less. For example, an overload of 30 with a
        /// maximum of 60 gives 0.5.
        /// </summary>
        internal static float Ratio(PlayerTranceState s) => s.OverloadMax <= 0f ? 0f : Mathf.Clamp01(s.Overload / s.OverloadMax);

        internal static CastContext Enter(Attack attack, Humanoid character, ItemDrop.ItemData? weapon)
        {
            // Previous links contexts, so a nested Enter can be undone by restoring the outer one.
            var c = new CastContext { Previous = Current, Attack = attack, Weapon = weapon, Gate = Casts.GetValue(attack, _ => new EitrCastGate()) };
            if (character is Player p && weapon != null && IsMagic(weapon.m_shared.m_skillType) && MushroomEffectManager.TryGet(p, out var s) && s.ActiveTrance == TranceType.EitrOverload) c.Player = p;
            Current = c;
            return c;
        }
        /// <summary>
        /// The free charge room, scaled by potency, is passed along with current eitr and cost. For
        /// example, a maximum of 100, an overload of 60 and potency 0.5 give 20.
        /// </summary>
        internal static bool Allowed(Player player, PlayerTranceState s, float cost) => TranceMath.CanBorrow(player.GetEitr(), cost, 0f, Mathf.Max(0f, s.OverloadMax - s.Overload) * s.Potency);
        internal static void Spend(Player player, PlayerTranceState s, float cost)
        {
            // A cost of 20 with ChargePerEitr 2 adds 40, capped at OverloadMax.
            s.Overload = Mathf.Min(s.OverloadMax, s.Overload + cost * ModConfig.F("EitrOverload.ChargePerEitr"));
            EitrPresentation.CastPulse();
        }
        internal static void Rupture(Player player, PlayerTranceState state)
        {
            state.Overload = 0f;
            // Leaves eitr multiplied by 1 minus Potency, so 40 eitr at potency 0.75 drops to 10.
            AccessTools.Field(typeof(Player), "m_eitr").SetValue(player, player.GetEitr() * (1f - state.Potency));
            // Ten lock seconds at potency 0.5 give a 5-second regen pause.
            float delay = ModConfig.F("EitrOverload.RuptureRegenLockSeconds") * state.Potency;
            state.RuptureUntil = Time.time + delay;
            AccessTools.Field(typeof(Player), "m_eitrRegenTimer").SetValue(player, delay);
            EitrPresentation.Rupture();
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    internal static class CastStartPatch
    {
        /// <summary>
        /// Dropping the old gate gives every new attack start a fresh one.
        /// </summary>
        private static void Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon, out CastContext? __state) { EitrOverloadSystem.Casts.Remove(__instance); __state = EitrOverloadSystem.Enter(__instance, character, weapon); }
        /// <summary>
        /// Restores the outer context even when the original throws, and passes the exception on
        /// unchanged.
        /// </summary>
        private static Exception? Finalizer(Exception? __exception, CastContext? __state) { if (__state != null) EitrOverloadSystem.Current = __state.Previous; return __exception; }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.Update))]
    internal static class CastUpdatePatch
    {
        private static bool Prefix(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, bool ___m_wasInAttack, out CastContext? __state)
        {
            __state = EitrOverloadSystem.Enter(__instance, ___m_character, ___m_weapon);
            // The check runs only on the frame the player enters the attack. Projectile attacks
            // with per-burst usage are left to the burst patch.
            if (__state.Player is Player p && p && !___m_wasInAttack && p.InAttack() && !(__instance.m_attackType == Attack.AttackType.Projectile && __instance.m_perBurstResourceUsage) && MushroomEffectManager.TryGet(p, out var s))
            {
                float cost = Mathf.Max(0f, EitrOverloadSystem.ActualCost(__instance) * Game.m_eitrRate);
                // Aborting and returning false skips the original Update, so the cast never
                // proceeds.
                if (!EitrOverloadSystem.Allowed(p, s, cost)) { __instance.Abort(); return false; }
            }
            return true;
        }
        private static Exception? Finalizer(Exception? __exception, CastContext? __state) { if (__state != null) EitrOverloadSystem.Current = __state.Previous; return __exception; }
    }

    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    internal static class CastBurstPatch
    {
        /// <summary>
        /// With per-burst usage, each burst gets a fresh gate.
        /// </summary>
        private static void Prefix(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, out CastContext? __state) { if (__instance.m_perBurstResourceUsage) EitrOverloadSystem.Casts.Remove(__instance); __state = EitrOverloadSystem.Enter(__instance, ___m_character, ___m_weapon); }
        private static void Postfix(CastContext? __state)
        {
            if (__state?.Player is Player p && p && MushroomEffectManager.TryGet(p, out var s))
            {
                // The roll uses RuptureChance scaled by potency.
                if (__state.Gate.Emitted && __state.Gate.TryConsume(EitrOverloadSystem.Ratio(s) >= 1f)) __state.Gate.RupturePending = TranceMath.RollRupture(true, UnityEngine.Random.value, ModConfig.F("EitrOverload.RuptureChance") * s.Potency);
                // A pending rupture is cleared before it is applied, so it fires once.
                if (__state.Gate.RupturePending) { __state.Gate.RupturePending = false; EitrOverloadSystem.Rupture(__state.Player, s); }
            }
        }
        private static Exception? Finalizer(Exception? __exception, CastContext? __state) { if (__state != null) EitrOverloadSystem.Current = __state.Previous; return __exception; }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveEitr))]
    internal static class HaveEitrPatch
    {
        /// <summary>
        /// The result is replaced only inside a patched cast for this same player.
        /// </summary>
        private static void Postfix(Player __instance, float amount, ref bool __result)
        { if (EitrOverloadSystem.Current?.Player == __instance && MushroomEffectManager.TryGet(__instance, out var s)) __result = EitrOverloadSystem.Allowed(__instance, s, Mathf.Max(0f, amount * Game.m_eitrRate)); }
    }

    [HarmonyPatch(typeof(Player), "RPC_UseEitr")]
    internal static class SpendEitrPatch
    {
        /// <summary>
        /// Runs before the original RPC, and only for positive amounts.
        /// </summary>
        private static void Prefix(Player __instance, float v) { if (EitrOverloadSystem.Current?.Player == __instance && v > 0f && MushroomEffectManager.TryGet(__instance, out var s)) EitrOverloadSystem.Spend(__instance, s, v); }
    }
}
