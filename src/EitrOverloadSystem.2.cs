/*
 * An Eitr-overload player can cast magic beyond their eitr by charging an overload meter instead.
 * Harmony prefixes on Attack.Start, Update and FireProjectileBurst push a thread-static
 * CastContext, and their finalizers pop it through Previous. While a context names a player,
 * HaveEitr is answered by TranceMath.CanBorrow, and RPC_UseEitr adds the spent amount to the
 * meter. Gates are stored per Attack instance. The burst postfix applies a pending rupture, which
 * empties the meter and eitr and locks regeneration.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
namespace VikingMushrooms.Systems;
internal sealed class CastContext { internal Player Player; internal float Cost; internal Attack Attack; internal EitrCastGate Gate; internal CastContext Previous; }
internal static class EitrOverloadSystem
{
    /// <summary>
    /// A ConditionalWeakTable does not keep Attack objects alive; their gates disappear with them.
    /// </summary>
    internal static readonly ConditionalWeakTable<Attack,EitrCastGate> Casts = new ConditionalWeakTable<Attack,EitrCastGate>();
    /// <summary>
    /// Each thread has its own stack of contexts, and nested patched calls chain through Previous.
    /// </summary>
    [ThreadStatic] internal static CastContext Current;
    internal static bool IsMagic(Skills.SkillType skill) { return skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic; }
    /// <summary>
    /// The ratio returns 0 when the maximum is not positive, which avoids dividing by zero; e.g. 30
    /// of 120 gives 0.25.
    /// </summary>
    internal static float Ratio(PlayerTranceState s) { return s.OverloadMax > 0f ? Mathf.Clamp01(s.Overload / s.OverloadMax) : 0f; }
    internal static CastContext Enter(Attack attack, Humanoid character, ItemDrop.ItemData weapon)
    {
        // A context is pushed even for non-magic attacks so finalizers can always pop. Player
        // stays null unless every condition holds, which leaves the HaveEitr and RPC patches
        // inert.
        var context = new CastContext { Previous = Current, Attack = attack, Gate = Casts.GetValue(attack, _ => new EitrCastGate()) };
        if (character is Player player && weapon != null && IsMagic(weapon.m_shared.m_skillType) && MushroomEffectManager.TryGet(player, out var state) && state.ActiveTrance == Model.TranceType.EitrOverload)
        { context.Player = player;context.Cost = Mathf.Max(0f,attack.GetAttackEitr(player,weapon)*Game.m_eitrRate); }
        Current = context;return context;
    }
    internal static bool Allowed(Player player, PlayerTranceState s, float cost) { return TranceMath.CanBorrow(player.GetEitr(),cost,s.Overload,s.OverloadMax); }
    internal static void Spend(Player player, PlayerTranceState s, float cost)
    {
        // For example, cost 10 with ChargePerEitr 2 adds 20 to the meter, capped at OverloadMax.
        s.Overload = Mathf.Min(s.OverloadMax,s.Overload+cost*ModConfig.F("EitrOverload.ChargePerEitr"));
        EitrPresentation.CastPulse();
    }
    internal static void Rupture(Player player, PlayerTranceState state)
    {
        state.Overload = 0f;AccessTools.Field(typeof(Player),"m_eitr").SetValue(player,0f);
        float seconds = ModConfig.F("EitrOverload.RuptureRegenLockSeconds");
        // Both private Player fields are set by name through reflection; the regen timer is set to
        // the configured lock length.
        state.RuptureUntil = Time.time + seconds;AccessTools.Field(typeof(Player),"m_eitrRegenTimer").SetValue(player,seconds);
        EitrPresentation.Rupture();
    }
}
[HarmonyPatch(typeof(Attack),"Start")] internal static class CastStartPatch
{
 /// <summary>
 /// Removing the old gate gives each new attack start a fresh gate.
 /// </summary>
 private static void Prefix(Attack __instance,Humanoid character,ItemDrop.ItemData weapon,out CastContext __state){ EitrOverloadSystem.Casts.Remove(__instance); __state=EitrOverloadSystem.Enter(__instance,character,weapon); }
 /// <summary>
 /// The finalizer restores the previous context even if the original throws, then returns the
 /// exception so it still propagates.
 /// </summary>
 private static Exception Finalizer(Exception __exception,CastContext __state){ if(__state!=null) EitrOverloadSystem.Current=__state.Previous; return __exception; }
}
[HarmonyPatch(typeof(Attack),"Update")] internal static class CastUpdatePatch
{
 private static bool Prefix(Attack __instance,Humanoid ___m_character,ItemDrop.ItemData ___m_weapon,bool ___m_wasInAttack,out CastContext __state)
 { __state=EitrOverloadSystem.Enter(__instance,___m_character,___m_weapon); Player p=__state.Player; if(p&&!___m_wasInAttack&&p.InAttack()&&(__instance.m_attackType!=Attack.AttackType.Projectile || !__instance.m_perBurstResourceUsage)&&MushroomEffectManager.TryGet(p,out var s)&&!EitrOverloadSystem.Allowed(p,s,__state.Cost)) { __instance.Abort(); return false; } return true; }
 private static Exception Finalizer(Exception __exception,CastContext __state){ if(__state!=null) EitrOverloadSystem.Current=__state.Previous; return __exception; }
}
[HarmonyPatch(typeof(Attack),"FireProjectileBurst")] internal static class CastBurstPatch
{
 /// <summary>
 /// Per-burst attacks get a fresh gate for every burst.
 /// </summary>
 private static void Prefix(Attack __instance,Humanoid ___m_character,ItemDrop.ItemData ___m_weapon,out CastContext __state){ if(__instance.m_perBurstResourceUsage) EitrOverloadSystem.Casts.Remove(__instance);__state=EitrOverloadSystem.Enter(__instance,___m_character,___m_weapon); }
 /// <summary>
 /// The flag is cleared before Rupture runs, so a pending rupture is applied once.
 /// </summary>
 private static void Postfix(CastContext __state){ if(__state?.Player&&__state.Gate.RupturePending&&MushroomEffectManager.TryGet(__state.Player,out var s)){__state.Gate.RupturePending=false;EitrOverloadSystem.Rupture(__state.Player,s);} }
 private static Exception Finalizer(Exception __exception,CastContext __state){ if(__state!=null) EitrOverloadSystem.Current=__state.Previous; return __exception; }
}
[HarmonyPatch(typeof(Player),"HaveEitr")] internal static class HaveEitrPatch
{
 /// <summary>
 /// The result is overridden only while the current context belongs to this same player.
 /// </summary>
 private static void Postfix(Player __instance,ref bool __result){ CastContext c=EitrOverloadSystem.Current; if(c?.Player!=__instance||!MushroomEffectManager.TryGet(__instance,out var s))return; __result=EitrOverloadSystem.Allowed(__instance,s,c.Cost);}
}
[HarmonyPatch(typeof(Player),"RPC_UseEitr")] internal static class SpendEitrPatch
{
 /// <summary>
 /// The meter is charged before the original RPC runs, and only for positive amounts.
 /// </summary>
 private static void Prefix(Player __instance,float v){ if(EitrOverloadSystem.Current?.Player==__instance&&v>0f&&MushroomEffectManager.TryGet(__instance,out var s))EitrOverloadSystem.Spend(__instance,s,v);}
}
