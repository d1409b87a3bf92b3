/*
 * Hooks game methods with Harmony so that trance state held by MushroomEffectManager reshapes
 * combat, healing, movement, carry weight and regeneration. Each patch first looks up the
 * character's state with TryGet and leaves values unchanged when there is none. Damage handling
 * spans two hooks: ApplyDamage pushes a thread-static frame and SetHealth reads it, so health loss
 * is only reshaped inside ApplyDamage for that same character. Death, destruction and network
 * shutdown patches clear the trance state, and shutdown also clears PrefabRegistry.
 */
using System;
using HarmonyLib;
using UnityEngine;
using VikingMushrooms.Model;
using VikingMushrooms.Systems;
namespace VikingMushrooms.Patches;
/// <summary>
/// The prefix records whether the owning player had not yet been hit while dodging. The postfix
/// restores density only when that flag turned true during this call, so further hits in one dodge
/// restore nothing. Example: density 40, restore 15 and maximum 50 give 50.
/// </summary>
[HarmonyPatch(typeof(Player),nameof(Player.RPC_HitWhileDodging))] internal static class DodgePatch{static void Prefix(Player __instance,bool ___m_beenHitWhileDodging,out bool __state)=>__state=!___m_beenHitWhileDodging&&__instance.IsOwner();static void Postfix(Player __instance,bool ___m_beenHitWhileDodging,bool __state){if(__state&&___m_beenHitWhileDodging&&ModConfig.B("AshBody.EnableDodgeRestore")&&MushroomEffectManager.TryGet(__instance,out var s)&&s.ActiveTrance==TranceType.AshBody)s.Density=Mathf.Min(ModConfig.F("AshBody.DensityMax"),s.Density+ModConfig.F("AshBody.DodgeRestore"));}}
[HarmonyPatch(typeof(ObjectDB),nameof(ObjectDB.UpdateRegisters))] internal static class DatabasePatch{static void Postfix(ObjectDB __instance)=>PrefabRegistry.Resolve(__instance,true);}
/// <summary>
/// Activation is only tried when the original consume returned true.
/// </summary>
[HarmonyPatch(typeof(Player),nameof(Player.ConsumeItem))] internal static class ConsumePatch{static void Postfix(Player __instance,ItemDrop.ItemData item,bool __result){if(__result)MushroomEffectManager.TryActivateFromConsumedItem(__instance,item);}}
[HarmonyPatch(typeof(Character),"ApplyDamage")]
internal static class DamageContextPatch
{
    /// <summary>
    /// This is the top of a per-thread stack. Each ApplyDamage call pushes a frame, and Previous
    /// links to the outer call, so nested damage restores the outer frame afterwards.
    /// </summary>
    [ThreadStatic]internal static DamageFrame Current;
    static void Prefix(Character __instance,out DamageFrame __state)
    {
        __state=new DamageFrame{Target=__instance,Previous=Current};
        Current=__state;
    }
    /// <summary>
    /// This runs even when ApplyDamage throws, so the frame is always popped. It returns the
    /// exception unchanged so that it still propagates.
    /// </summary>
    static Exception Finalizer(Exception __exception,DamageFrame __state){if(__state!=null)Current=__state.Previous;return __exception;}
}
internal sealed class DamageFrame
{
    internal Character Target;
    /// <summary>
    /// HealthPatch sets this before changing health, so later SetHealth calls in the same
    /// ApplyDamage pass through unchanged.
    /// </summary>
    internal bool Applied;
    internal DamageFrame Previous;
}
/// <summary>
/// With last priority, this prefix runs after other prefixes and measures the health value they
/// leave.
/// </summary>
[HarmonyPatch(typeof(Character),"SetHealth")][HarmonyPriority(Priority.Last)]
internal static class HealthPatch{static void Prefix(Character __instance,ref float health){
 var frame=DamageContextPatch.Current;
 if(frame==null||frame.Target!=__instance||frame.Applied||!MushroomEffectManager.TryGet(__instance,out var p))return;
 float before=__instance.GetHealth(),loss=before-health;
 // Healing, unchanged health and non-finite results pass through untouched.
 if(loss<=0||float.IsNaN(loss)||float.IsInfinity(loss))return;
 frame.Applied=true;
 // Example: before 100 and requested 70 give a loss of 30. An OpenWounds drawback of 0.25 raises
 // it to 37.5, and outside Ash Body or Berserksgangr health becomes 62.5, clamped at zero.
 loss*=1+DeliriumSystem.Drawback(p,DeliriumDrawback.OpenWounds,.25f);
 if(p.ActiveTrance==TranceType.AshBody)loss=AshBodySystem.Damage(p,loss);
 // For Berserksgangr, BerserkerSystem returns the new health itself.
 health=p.ActiveTrance==TranceType.Berserksgangr?BerserkerSystem.Damage((Player)__instance,p,loss):Mathf.Max(0,before-loss);
}}
[HarmonyPatch(typeof(Character),"RPC_Heal")][HarmonyPriority(Priority.Last)]
internal static class HealPatch{static void Prefix(Character __instance,ref float hp){if(!MushroomEffectManager.TryGet(__instance,out var p))return;
 hp*=1+DeliriumSystem.Benefit(p,DeliriumBenefit.ThickBlood,.25f);
 // TranceMath.Heal pays down BloodDebt at the configured efficiency and returns the healing left
 // over. Once the debt reaches zero, LastBreathRemaining is reset.
 hp=TranceMath.Heal(hp,ModConfig.F("Berserker.HealingDebtEfficiency"),ref p.BloodDebt);
 if(p.BloodDebt<=0)p.LastBreathRemaining=0;
}
}
/// <summary>
/// Only the player whose state is tracked clears it; other players dying leave it alone.
/// </summary>
[HarmonyPatch(typeof(Player),nameof(Player.OnDeath))] internal static class DeathPatch{static void Prefix(Player __instance){if(__instance==MushroomEffectManager.Owner)MushroomEffectManager.Clear();}}
[HarmonyPatch(typeof(Player),"OnDestroy")] internal static class DestroyPatch {static void Prefix(Player __instance){if(__instance==MushroomEffectManager.Owner)MushroomEffectManager.Clear();}}
/// <summary>
/// Leaving a session wipes both trance state and resolved prefabs. DatabasePatch resolves the
/// prefabs again on ObjectDB.UpdateRegisters.
/// </summary>
[HarmonyPatch(typeof(ZNet),nameof(ZNet.Shutdown))] internal static class ShutdownPatch{static void Prefix(){MushroomEffectManager.Clear();PrefabRegistry.Clear();}}
[HarmonyPatch(typeof(ZNet),nameof(ZNet.ShutdownWithoutSave))] internal static class SuspendPatch{static void Prefix(){MushroomEffectManager.Clear();PrefabRegistry.Clear();}}
[HarmonyPatch(typeof(SEMan),"ApplyStatusEffectSpeedMods")] internal static class MovementPatch{static void Postfix(Character ___m_character,ref float speed){if(!MushroomEffectManager.TryGet(___m_character,out var p))return;float m=1;
 if(p.ActiveTrance==TranceType.Berserksgangr)m+=ModConfig.F("Berserker.MaxMoveSpeedBonus")*BerserkerSystem.Ratio(p);
 if(p.ActiveTrance==TranceType.JotunnBlood&&!___m_character.IsRunning())m-=ModConfig.F("Jotunn.BaseMoveSpeedPenalty");
 // Example: walking in Jotunn Blood with a penalty of 0.3 gives 0.7, and LeadFeet 0.2 then gives
 // 0.56. The multiplier never drops below 0.05.
 m*=1-DeliriumSystem.Drawback(p,DeliriumDrawback.LeadFeet,.2f);speed*=Mathf.Max(.05f,m);}}
[HarmonyPatch(typeof(Character),nameof(Character.AddStaggerDamage))] internal static class StaggerPatch{static void Prefix(Character __instance,ref float damage){if(!MushroomEffectManager.TryGet(__instance,out var p))return;
 // ActiveTrance holds a single value, so at most one of these two reductions applies.
 if(p.ActiveTrance==TranceType.Berserksgangr) damage*=1-ModConfig.F("Berserker.MaxStaggerResistanceBonus")*BerserkerSystem.Ratio(p);if(p.ActiveTrance==TranceType.JotunnBlood) damage*=1-ModConfig.F("Jotunn.StaggerResistance");}}
[HarmonyPatch(typeof(Character),nameof(Character.ApplyPushback),new[]{typeof(Vector3),typeof(float)})] internal static class PushPatch{static void Prefix(Character __instance,ref float pushForce){if(MushroomEffectManager.TryGet(__instance,out var p)&&p.ActiveTrance==TranceType.JotunnBlood)pushForce*=1-ModConfig.F("Jotunn.KnockbackResistance");}}
[HarmonyPatch(typeof(Player),nameof(Player.GetMaxCarryWeight))] internal static class CarryPatch{static void Postfix(Player __instance,ref float __result){if(MushroomEffectManager.TryGet(__instance,out var p)&&p.ActiveTrance==TranceType.JotunnBlood)__result+=ModConfig.F("Jotunn.CarryWeightBonus");}}
[HarmonyPatch(typeof(SEMan),nameof(SEMan.ModifyAttack))] internal static class AttackDamagePatch{static void Postfix(Character ___m_character,Skills.SkillType skill,ref HitData hitData){
 if(hitData==null||!MushroomEffectManager.TryGet(___m_character,out var p))return;
 // The skill decides whether an attack is magic or ranged. Predator never boosts magic.
 bool magic=EitrOverloadSystem.IsMagic(skill),ranged=skill==Skills.SkillType.Bows||skill==Skills.SkillType.Crossbows;float bonus=magic?0:DeliriumSystem.Benefit(p,DeliriumBenefit.Predator,.2f);
 if(!magic&&!ranged&&p.ActiveTrance==TranceType.Berserksgangr)bonus+=ModConfig.F("Berserker.MaxMeleeDamageBonus")*BerserkerSystem.Ratio(p);
 // Only the five elemental channels get the charge bonus, and the next line scales them again by
 // the shared multiplier.
 if(magic&&p.ActiveTrance==TranceType.EitrOverload){float magicBonus=1+TranceMath.EitrDamageBonus(EitrOverloadSystem.Ratio(p),ModConfig.F("EitrOverload.MagicBonusPerQuarter"),ModConfig.F("EitrOverload.FullChargeMagicBonus"));hitData.m_damage.m_fire*=magicBonus;hitData.m_damage.m_frost*=magicBonus;hitData.m_damage.m_lightning*=magicBonus;hitData.m_damage.m_poison*=magicBonus;hitData.m_damage.m_spirit*=magicBonus;}
 hitData.m_damage.Modify(1+bonus);
 // The Hel spirit bonus is added after scaling, so the multiplier does not touch it. It is derived
 // from blockable damage minus the non-player part plus generic damage, and it needs a held weapon
 // and a skill other than unarmed.
 if(p.ActiveTrance==TranceType.VisionOfHel&&p.EndsAt>Time.time&&ModConfig.B("General.Enabled")&&skill!=Skills.SkillType.Unarmed&&((Player)___m_character).GetCurrentWeapon()!=null)
  hitData.m_damage.m_spirit+=TranceMath.HelSpiritBonus(hitData.m_damage.GetTotalBlockableDamage()-hitData.m_damage.m_nonPlayer+hitData.m_damage.m_damage);
 }}
[HarmonyPatch(typeof(CharacterAnimEvent),nameof(CharacterAnimEvent.Speed))] internal static class AttackSpeedPatch{static void Prefix(Character ___m_character,ref float speedScale){if(!MushroomEffectManager.TryGet(___m_character,out var p)||!___m_character.InAttack())return;
 // With no weapon, the attack counts as neither magic nor ranged, so the Berserksgangr melee bonus
 // applies.
 var weapon=((Player)___m_character).GetCurrentWeapon();bool magic=weapon!=null&&EitrOverloadSystem.IsMagic(weapon.m_shared.m_skillType),ranged=weapon!=null&&(weapon.m_shared.m_skillType==Skills.SkillType.Bows||weapon.m_shared.m_skillType==Skills.SkillType.Crossbows);float b=DeliriumSystem.Benefit(p,DeliriumBenefit.Frenzy,.25f);
 if(!magic&&!ranged&&p.ActiveTrance==TranceType.Berserksgangr)b+=ModConfig.F("Berserker.MaxAttackSpeedBonus")*BerserkerSystem.Ratio(p);
 if(magic&&p.ActiveTrance==TranceType.EitrOverload)b+=ModConfig.F("EitrOverload.MaxCastSpeedBonus")*EitrOverloadSystem.Ratio(p);
 speedScale*=1+b;}}
[HarmonyPatch(typeof(SEMan),nameof(SEMan.ModifyStaminaRegen))] internal static class StaminaPatch{static void Postfix(Character ___m_character,ref float staminaMultiplier){if(MushroomEffectManager.TryGet(___m_character,out var p)){
 // Benefit and drawback cancel linearly and the result is floored at zero. For example, a 0.35
 // drawback alone gives a factor of 0.65.
 staminaMultiplier*=Mathf.Max(0,1+DeliriumSystem.Benefit(p,DeliriumBenefit.IronLungs,.35f)-DeliriumSystem.Drawback(p,DeliriumDrawback.DryVeins,.35f));}}}
[HarmonyPatch(typeof(SEMan),nameof(SEMan.ModifyEitrRegen))] internal static class EitrRegenPatch{static void Postfix(Character ___m_character,ref float eitrMultiplier){if(!MushroomEffectManager.TryGet(___m_character,out var p))return;
 eitrMultiplier*=Mathf.Max(0,1+(p.ActiveTrance==TranceType.EitrOverload?ModConfig.F("EitrOverload.MaxEitrRegenBonus")*EitrOverloadSystem.Ratio(p):0)+DeliriumSystem.Benefit(p,DeliriumBenefit.ArcaneBloom,.35f)-DeliriumSystem.Drawback(p,DeliriumDrawback.ArcaneDrought,.35f));}}
