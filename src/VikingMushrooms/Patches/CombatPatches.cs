/*
 * Harmony patches that rescale the game's combat, movement, regeneration, attack and camera values
 * whenever the affected character has a trance state in MushroomEffectManager. Damage works in two
 * steps: ApplyDamage pushes a thread-static frame naming the target, and SetHealth rewrites the
 * health loss once for that frame. Jotunn melee and area attacks push their own frame that widens
 * reach for the duration of the attack. Character.Damage reads that frame to add pushback and
 * stagger, and a finalizer then restores the attack fields. Trance state is cleared on the owner's
 * death or destroy and on either network shutdown, and prefabs are resolved again whenever
 * ObjectDB rebuilds its registers.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using VikingMushrooms.Model;
using VikingMushrooms.Systems;

namespace VikingMushrooms.Patches
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class AshAttackPatch
    {
        /// <summary>
        /// Priority.Last makes this prefix run after the other prefixes on RPC_Damage. Returning
        /// false skips the original method, so a successful Ash Body avoidance cancels the whole
        /// hit, including its damage and status effect.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(Character __instance, HitData hit)
        {
            PlayerTranceState state;
            // Returning true lets the hit through untouched when the target has no Ash Body trance
            // or the feature is disabled.
            if (hit == null || !MushroomEffectManager.TryGet(__instance, out state) || state.ActiveTrance != TranceType.AshBody || !ModConfig.B("AshBody.Enabled"))
                return true;
            if (__instance.IsDebugFlying() || __instance.IsTeleporting() || __instance.InCutscene()) return true;
            Character attacker = hit.GetAttacker();
            // Because && binds tighter than ||, the last clause means a player attacker against a
            // target with PVP off, unless the hit ignores PVP. A missing attacker or a self-hit is
            // also passed through.
            if (!attacker || attacker == __instance || attacker.IsPlayer() && !__instance.IsPVPEnabled() && !hit.m_ignorePVP) return true;
            // Hits with no damage and no status effect go through, so only harmful hits reach
            // AvoidAttack.
            if (hit.GetTotalDamage() <= 0f && hit.m_statusEffectHash == 0) return true;
            // AvoidAttack returning true becomes false here, which suppresses the original
            // RPC_Damage.
            return !AshBodySystem.AvoidAttack(state);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "UpdateRegisters")]
    internal static class DatabasePatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            // Runs after the game's own register update, so the mod's prefabs are resolved against
            // the rebuilt database each time.
            PrefabRegistry.Resolve(__instance, true);
        }
    }

    [HarmonyPatch(typeof(Player), "EatFood")]
    internal static class ConsumePatch
    {
        private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            // Only a successful eat, where __result is true, can start a trance, so refused food
            // has no effect.
            if (__result) MushroomEffectManager.TryActivateFromConsumedItem(__instance, item);
        }
    }

    /// <summary>
    /// One frame per ApplyDamage call; Previous links to the enclosing call, so nested calls form a
    /// stack.
    /// </summary>
    internal sealed class DamageFrame
    {
        internal Character Target;
        /// <summary>
        /// Set on the first qualifying SetHealth, so any further SetHealth within the same
        /// ApplyDamage passes through unscaled.
        /// </summary>
        internal bool Applied;
        internal DamageFrame Previous;
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class DamageContextPatch
    {
        /// <summary>
        /// ThreadStatic gives every thread its own stack top, so damage on one thread never sees
        /// another thread's frame.
        /// </summary>
        [ThreadStatic]
        internal static DamageFrame Current;

        private static void Prefix(Character __instance, out DamageFrame __state)
        {
            __state = new DamageFrame { Target = __instance, Previous = Current };
            Current = __state;
        }

        /// <summary>
        /// A finalizer runs even when ApplyDamage throws, so the stack is always popped; returning
        /// __exception rethrows it unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception, DamageFrame __state)
        {
            if (__state != null) Current = __state.Previous;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Character), "SetHealth")]
    internal static class HealthPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Character __instance, ref float health)
        {
            DamageFrame frame = DamageContextPatch.Current;
            PlayerTranceState state;
            if (frame == null || frame.Target != __instance || frame.Applied || !MushroomEffectManager.TryGet(__instance, out state))
                return;
            float current = __instance.GetHealth();
            // The loss is derived from the requested health: current 100 and requested 70 give 30.
            // A rise, no change, NaN or infinity returns early without marking the frame.
            float loss = current - health;
            if (loss <= 0f || float.IsNaN(loss) || float.IsInfinity(loss))
                return;
            // The frame is marked before any scaling, so the loss is rescaled once per
            // ApplyDamage.
            frame.Applied = true;

            // An astral block keeps 10% of the loss: 30 becomes 3.
            if (DeliriumAstral.Blocks(__instance))
                loss *= 0.10f;

            // Open Wounds raises the loss: if Drawback returns 0.25, a loss of 30 becomes 37.5.
            loss *= 1f + DeliriumSystem.Drawback(state, DeliriumDrawback.OpenWounds, 0.25f);
            // Berserksgangr hands the final health to BerserkerSystem.Damage. Other trances
            // subtract the loss, floored at zero: 100 minus 37.5 leaves 62.5.
            health = state.ActiveTrance == TranceType.Berserksgangr ?
                BerserkerSystem.Damage((Player)__instance, state, loss) :
                Mathf.Max(0f, current - loss);
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Heal")]
    internal static class HealPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Character __instance, ref float hp)
        {
            PlayerTranceState state;
            if (!MushroomEffectManager.TryGet(__instance, out state)) return;
            hp *= 1f + DeliriumSystem.Benefit(state, DeliriumBenefit.ThickBlood, 0.25f);
            float efficiency = FoodPotency.PenaltyEfficiency(ModConfig.F("Berserker.HealingDebtEfficiency"), state.DebtPotency);
            hp = TranceMath.Heal(hp, efficiency, ref state.BloodDebt);
            if (state.BloodDebt <= 0f) state.LastBreathRemaining = 0f;
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class DeathPatch
    {
        private static void Prefix(Player __instance)
        {
            // Only the trance owner's death clears the state; other players dying leave it intact.
            if (__instance == MushroomEffectManager.Owner) MushroomEffectManager.Clear();
        }
    }

    [HarmonyPatch(typeof(Player), "OnDestroy")]
    internal static class DestroyPatch
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == MushroomEffectManager.Owner) MushroomEffectManager.Clear();
        }
    }

    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    internal static class ShutdownPatch
    {
        private static void Prefix()
        {
            // Both shutdown paths clear trance state and the prefab registry, so nothing carries
            // over into the next session.
            MushroomEffectManager.Clear();
            PrefabRegistry.Clear();
        }
    }

    [HarmonyPatch(typeof(ZNet), "ShutdownWithoutSave")]
    internal static class SuspendPatch
    {
        private static void Prefix()
        {
            MushroomEffectManager.Clear();
            PrefabRegistry.Clear();
        }
    }

    [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
    internal static class MovementPatch
    {
        private static void Postfix(Character ___m_character, ref float speed)
        {
            PlayerTranceState state;
            if (!MushroomEffectManager.TryGet(___m_character, out state)) return;
            // Berserksgangr adds to the modifier, while Jotunn Blood and Lead Feet multiply it.
            // For example, a +0.3 berserker bonus under a 0.20 Lead Feet drawback gives 1.3 × 0.8
            // = 1.04.
            float modifier = 1f;
            if (state.ActiveTrance == TranceType.Berserksgangr)
                modifier += ModConfig.F("Berserker.MaxMoveSpeedBonus") * state.Potency * BerserkerSystem.Ratio(state);
            if (state.ActiveTrance == TranceType.JotunnBlood)
                modifier *= FoodPotency.Multiplier(ModConfig.F("Jotunn.MovementSpeedMultiplier"), state.Potency);
            // Lead Feet remains a global weighted-limb penalty.
            modifier *= 1f - DeliriumSystem.Drawback(state, DeliriumDrawback.LeadFeet, 0.20f);
            // The 0.05 floor keeps speed positive whatever the drawbacks add up to.
            speed *= Mathf.Max(0.05f, modifier);
        }
    }

    [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
    internal static class StaggerPatch
    {
        /// <summary>
        /// Stagger damage shrinks by the configured resistance times potency: a resistance of 0.5
        /// at potency 1 halves it. The berserker resistance also scales with BerserkerSystem.Ratio.
        /// </summary>
        private static void Prefix(Character __instance, ref float damage)
        {
            PlayerTranceState state;
            if (!MushroomEffectManager.TryGet(__instance, out state)) return;
            if (state.ActiveTrance == TranceType.Berserksgangr)
                damage *= 1f - ModConfig.F("Berserker.MaxStaggerResistanceBonus") * state.Potency * BerserkerSystem.Ratio(state);
            if (state.ActiveTrance == TranceType.JotunnBlood)
                damage *= 1f - ModConfig.F("Jotunn.StaggerResistance") * state.Potency;
        }
    }

    /// <summary>
    /// The type array selects the ApplyPushback overload that takes a Vector3 and a float.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyPushback", new Type[] { typeof(Vector3), typeof(float) })]
    internal static class PushPatch
    {
        private static void Prefix(Character __instance, ref float pushForce)
        {
            PlayerTranceState state;
            if (MushroomEffectManager.TryGet(__instance, out state) && state.ActiveTrance == TranceType.JotunnBlood)
                pushForce *= 1f - ModConfig.F("Jotunn.KnockbackResistance") * state.Potency;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyAttack")]
    internal static class AttackDamagePatch
    {
        private static void Postfix(Character ___m_character, Skills.SkillType skill, ref HitData hitData)
        {
            PlayerTranceState state;
            if (hitData == null || !MushroomEffectManager.TryGet(___m_character, out state)) return;
            // Magic and bow or crossbow skills are told apart because each bonus below applies to
            // only one weapon class.
            bool magic = EitrOverloadSystem.IsMagic(skill);
            bool ranged = skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows;
            float bonus = 0f;
            if (!magic && !ranged && state.ActiveTrance == TranceType.Berserksgangr)
                bonus += ModConfig.F("Berserker.MaxMeleeDamageBonus") * state.Potency * BerserkerSystem.Ratio(state);
            if (magic && state.ActiveTrance == TranceType.EitrOverload)
            {
                // The Eitr multiplier is built from the overload ratio and two configured bonuses,
                // then scaled by potency.
                float multiplier = 1f + TranceMath.EitrDamageBonus(EitrOverloadSystem.Ratio(state), ModConfig.F("EitrOverload.MagicBonusPerQuarter"), ModConfig.F("EitrOverload.FullChargeMagicBonus")) * state.Potency;
                // Prefers the weapon recorded on EitrOverloadSystem.Current and falls back to the
                // weapon in hand.
                ItemDrop.ItemData overloadedWeapon = EitrOverloadSystem.Current?.Weapon
                    ?? ((Player)___m_character).GetCurrentWeapon();
                // Staffs listed by EitrCompatibility get their whole damage scaled. Any other
                // weapon scales only fire, frost, lightning, poison and spirit, which leaves
                // physical damage unchanged.
                if (overloadedWeapon != null && overloadedWeapon.m_dropPrefab && EitrCompatibility.FullStaffDamage(overloadedWeapon.m_dropPrefab.name))
                    hitData.m_damage.Modify(multiplier);
                else
                {
                    hitData.m_damage.m_fire *= multiplier;
                    hitData.m_damage.m_frost *= multiplier;
                    hitData.m_damage.m_lightning *= multiplier;
                    hitData.m_damage.m_poison *= multiplier;
                    hitData.m_damage.m_spirit *= multiplier;
                }
            }
            if (!magic) bonus += DeliriumSystem.Benefit(state, DeliriumBenefit.Predator, 0.20f);
            // The melee berserker bonus and Predator are summed and applied once: 0.3 plus 0.2
            // scales every damage type by 1.5.
            hitData.m_damage.Modify(1f + bonus);
            // Berserk Spirit multiplies separately, on top of the summed bonus, and raises stagger
            // by the same factor.
            if (state.ActiveTrance == TranceType.Berserksgangr && BerserkSpirit.Bonus > 0f)
            {
                hitData.m_damage.Modify(1f + BerserkSpirit.Bonus);
                hitData.m_staggerMultiplier *= 1f + BerserkSpirit.Bonus;
            }
            // Vision of Hel needs an unexpired trance, the general switch on and a held weapon
            // used with a skill other than Unarmed. The spirit it adds is based on the blockable
            // total minus m_nonPlayer plus m_damage. That total is read after every earlier
            // multiplier, but the added spirit is not multiplied again.
            if (state.ActiveTrance == TranceType.VisionOfHel && state.EndsAt > Time.time && ModConfig.B("General.Enabled") && skill != Skills.SkillType.Unarmed && ((Player)___m_character).GetCurrentWeapon() != null)
                hitData.m_damage.m_spirit += TranceMath.HelSpiritBonus(hitData.m_damage.GetTotalBlockableDamage() - hitData.m_damage.m_nonPlayer + hitData.m_damage.m_damage) * state.Potency;
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
    internal static class AttackSpeedPatch
    {
        private static void Prefix(Character ___m_character, ref float speedScale)
        {
            PlayerTranceState state;
            // Speed is changed only while the character is mid-attack, so other animations keep
            // their normal pace.
            if (!MushroomEffectManager.TryGet(___m_character, out state) || !___m_character.InAttack()) return;
            ItemDrop.ItemData weapon = ((Player)___m_character).GetCurrentWeapon();
            bool magic = weapon != null && EitrOverloadSystem.IsMagic(weapon.m_shared.m_skillType);
            bool ranged = weapon != null && (weapon.m_shared.m_skillType == Skills.SkillType.Bows || weapon.m_shared.m_skillType == Skills.SkillType.Crossbows);
            // Frenzy applies to every weapon, the berserker bonus only to melee and the Eitr bonus
            // only to magic. They add: 0.25 plus 0.3 gives ×1.55.
            float bonus = DeliriumSystem.Benefit(state, DeliriumBenefit.Frenzy, 0.25f);
            if (!magic && !ranged && state.ActiveTrance == TranceType.Berserksgangr)
                bonus += ModConfig.F("Berserker.MaxAttackSpeedBonus") * state.Potency * BerserkerSystem.Ratio(state);
            if (magic && state.ActiveTrance == TranceType.EitrOverload)
                bonus += ModConfig.F("EitrOverload.MaxCastSpeedBonus") * state.Potency * EitrOverloadSystem.Ratio(state);
            speedScale *= 1f + bonus;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
    internal static class StaminaPatch
    {
        private static void Postfix(Character ___m_character, ref float staminaMultiplier)
        {
            PlayerTranceState state;
            if (!MushroomEffectManager.TryGet(___m_character, out state)) return;
            // Iron Lungs and Dry Veins offset each other before multiplying; equal values of 0.35
            // leave regeneration at ×1. The clamp stops the multiplier from going negative.
            staminaMultiplier *= Mathf.Max(0f, 1f + DeliriumSystem.Benefit(state, DeliriumBenefit.IronLungs, 0.35f) - DeliriumSystem.Drawback(state, DeliriumDrawback.DryVeins, 0.35f));
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyEitrRegen")]
    internal static class EitrRegenPatch
    {
        private static void Postfix(Character ___m_character, ref float eitrMultiplier)
        {
            PlayerTranceState state;
            if (!MushroomEffectManager.TryGet(___m_character, out state)) return;
            float bonus = state.ActiveTrance == TranceType.EitrOverload
                ? ModConfig.F("EitrOverload.MaxEitrRegenBonus") * state.Potency * EitrOverloadSystem.Ratio(state)
                : 0f;
            bonus += DeliriumSystem.Benefit(state, DeliriumBenefit.ArcaneBloom, 0.35f);
            bonus -= DeliriumSystem.Drawback(state, DeliriumDrawback.ArcaneDrought, 0.35f);
            // Overload regeneration and Arcane Bloom add, Arcane Drought subtracts, and the result
            // is floored at zero so regeneration never reverses.
            eitrMultiplier *= Mathf.Max(0f, 1f + bonus);
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateStats", new Type[] { typeof(float) })]
    internal static class RuptureRegenPatch
    {
        private static void Prefix(Player __instance, float dt, ref float ___m_eitrRegenTimer)
        {
            PlayerTranceState state;
            if (MushroomEffectManager.TryGet(__instance, out state) && state.RuptureUntil > Time.time)
                ___m_eitrRegenTimer = Mathf.Max(___m_eitrRegenTimer, state.RuptureUntil - Time.time + dt);
        }
    }

    /// <summary>
    /// Holds the attack's original range and width so they can be restored, plus the ratio and
    /// heavy flag that hit processing reads.
    /// </summary>
    internal sealed class JotunnAttackFrame
    {
        internal Attack Attack;
        internal float Range;
        internal float Width;
        internal float Ratio;
        internal bool Heavy;
        internal JotunnAttackFrame Previous;
    }

    internal static class JotunnAttackScope
    {
        [ThreadStatic] internal static JotunnAttackFrame Current;

        /// <summary>
        /// Reflection reads the character's private m_currentAttackIsSecondary, which is stored as
        /// Heavy.
        /// </summary>
        private static readonly FieldInfo Secondary = AccessTools.Field(typeof(Humanoid), "m_currentAttackIsSecondary");

        internal static JotunnAttackFrame Begin(Attack attack, Humanoid player, bool area)
        {
            PlayerTranceState state;
            // Returns null, leaving the attack unchanged, without an active Jotunn Blood trance,
            // without a weapon, or for magic, bow and crossbow weapons.
            if (!JotunnBloodSystem.Active(player, out state)) return null;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon == null || EitrOverloadSystem.IsMagic(weapon.m_shared.m_skillType)
                || weapon.m_shared.m_skillType == Skills.SkillType.Bows
                || weapon.m_shared.m_skillType == Skills.SkillType.Crossbows)
                return null;
            // The originals are captured before any scaling, so End puts back exact values.
            JotunnAttackFrame frame = new JotunnAttackFrame
            {
                Attack = attack,
                Range = attack.m_attackRange,
                Width = attack.m_attackRayWidth,
                Ratio = JotunnBloodSystem.Ratio(state),
                Heavy = (bool)Secondary.GetValue(player),
                Previous = Current
            };
            Current = frame;
            // With AuraExtraHeads at 4 and potency 1, reach becomes 1 + 4/8 = ×1.5.
            float lengthMultiplier = 1f + ModConfig.F("Jotunn.AuraExtraHeads") / 8f * state.Potency;
            attack.m_attackRange *= lengthMultiplier;
            // Only area attacks use the cone width. Rectangular melee rays remain spatially unchanged.
            if (area) attack.m_attackRayWidth *= lengthMultiplier;
            return frame;
        }

        /// <summary>
        /// A null frame is accepted, so finalizers can call End unconditionally.
        /// </summary>
        internal static void End(JotunnAttackFrame frame)
        {
            if (frame == null) return;
            frame.Attack.m_attackRange = frame.Range;
            frame.Attack.m_attackRayWidth = frame.Width;
            // Popping to Previous assumes frames end in the reverse order they began, which the
            // paired prefix and finalizer give.
            Current = frame.Previous;
        }
    }

    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class JotunnMeleePatch
    {
        private static void Prefix(Attack __instance, Humanoid ___m_character, out JotunnAttackFrame __state)
        {
            // Passing false keeps the melee ray width unchanged; only range grows.
            __state = JotunnAttackScope.Begin(__instance, ___m_character, false);
        }

        private static Exception Finalizer(Exception __exception, JotunnAttackFrame __state)
        {
            // Runs even when the attack throws, so range and width never stay inflated.
            JotunnAttackScope.End(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
    internal static class JotunnAreaPatch
    {
        private static void Prefix(Attack __instance, Humanoid ___m_character, out JotunnAttackFrame __state)
        {
            __state = JotunnAttackScope.Begin(__instance, ___m_character, true);
        }

        private static Exception Finalizer(Exception __exception, JotunnAttackFrame __state)
        {
            JotunnAttackScope.End(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectJumpMods")]
    internal static class JotunnJumpPatch
    {
        private static void Postfix(Character ___m_character, ref Vector3 jump)
        {
            PlayerTranceState state;
            if (!JotunnBloodSystem.Active(___m_character, out state)) return;
            jump.y *= FoodPotency.Multiplier(ModConfig.F("Jotunn.JumpVelocityMultiplier"), state.Potency);
            // Vertical jump uses the configured multiplier adjusted by potency. Horizontal jump
            // gains 5% per unit of potency, so ×1.05 at potency 1.
            jump.x *= 1f + 0.05f * state.Potency;
            jump.z *= 1f + 0.05f * state.Potency;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyFallDamage")]
    internal static class JotunnFallPatch
    {
        private static void Postfix(Character ___m_character, ref float damage)
        {
            PlayerTranceState state;
            if (JotunnBloodSystem.Active(___m_character, out state))
                damage *= 1f - ModConfig.F("Jotunn.FallDamageReduction") * state.Potency;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class MomentumHitPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            JotunnAttackFrame frame = JotunnAttackScope.Current;
            PlayerTranceState state;
            // Only applies inside a Jotunn attack scope and when the hit's attacker has Jotunn
            // Blood active.
            if (frame == null || hit == null || !JotunnBloodSystem.Active(hit.GetAttacker(), out state)) return;
            if (__instance.IsDead() || __instance.IsTeleporting() || __instance.InCutscene()
                || hit.m_dodgeable && __instance.IsDodgeInvincible()) return;
            if (__instance.IsPlayer() && !__instance.IsPVPEnabled() && !hit.m_ignorePVP) return;

            float previousPush = hit.m_pushForce;
            hit.m_pushForce = JotunnMath.Push(
                hit.m_pushForce, __instance.GetMass(), frame.Ratio, frame.Heavy, __instance.IsBoss(),
                ModConfig.F("Jotunn.MaxBonusPush"), ModConfig.F("Jotunn.HeavyPushMultiplier"), ModConfig.F("Jotunn.MaxPushSpeed"), ModConfig.F("Jotunn.BossMaxPushSpeed"));
            // AddedPush recombines the original and boosted push according to potency.
            hit.m_pushForce = FoodPotency.AddedPush(previousPush, hit.m_pushForce, state.Potency);
            // Heavy attacks get 1.5× the stagger bonus: 0.4 × potency 1 × ratio 0.5 × 1.5 gives
            // ×1.3.
            hit.m_staggerMultiplier *= 1f + ModConfig.F("Jotunn.MaxBonusStagger") * state.Potency * frame.Ratio * (frame.Heavy ? 1.5f : 1f);
            JotunnPresentation.Impact(hit.m_point, frame.Ratio, frame.Heavy);
        }
    }

    /// <summary>
    /// Saves the projectile accuracy values; Applied tells the finalizer whether to restore them.
    /// </summary>
    internal sealed class SpreadState
    {
        internal float Accuracy;
        internal float Minimum;
        internal bool Applied;
    }

    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    internal static class TremorPatch
    {
        private static void Prefix(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, out SpreadState __state)
        {
            // Created before any early return, so the finalizer always receives a state.
            __state = new SpreadState();
            PlayerTranceState state;
            if (___m_weapon == null || !MushroomEffectManager.TryGet(___m_character, out state)) return;
            switch (___m_weapon.m_shared.m_skillType)
            {
                case Skills.SkillType.Bows:
                case Skills.SkillType.Crossbows:
                    // Only bows and crossbows are affected, and only while the Tremor drawback is
                    // positive.
                    float drawback = DeliriumSystem.Drawback(state, DeliriumDrawback.Tremor, 0.15f);
                    if (drawback <= 0f) return;
                    __state.Applied = true;
                    __state.Accuracy = __instance.m_projectileAccuracy;
                    __state.Minimum = __instance.m_projectileAccuracyMin;
                    // Spread grows by at least the drawback itself: accuracy 0.5 with a drawback
                    // of 0.15 uses max(1, 0.5), giving 0.65, while 10 becomes 11.5.
                    __instance.m_projectileAccuracy += Mathf.Max(1f, __instance.m_projectileAccuracy) * drawback;
                    __instance.m_projectileAccuracyMin += Mathf.Max(1f, __instance.m_projectileAccuracyMin) * drawback;
                    break;
            }
        }

        /// <summary>
        /// Restores the saved accuracy after the burst, including when it throws.
        /// </summary>
        private static Exception Finalizer(Attack __instance, SpreadState __state, Exception __exception)
        {
            if (__state != null && __state.Applied)
            {
                __instance.m_projectileAccuracy = __state.Accuracy;
                __instance.m_projectileAccuracyMin = __state.Minimum;
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class CameraPatch
    {
        /// <summary>
        /// Every camera update is bracketed: both Restore calls run before the game's update, and
        /// both Apply calls run after it on the main camera (the psychedelic one also gets the sky
        /// camera). The Ash Body and Delirium render scopes are then put on the same cameras.
        /// </summary>
        private static void Prefix()
        {
            JotunnCamera.Restore();
            PsychedelicCameraController.Restore();
        }

        private static void Postfix(Camera ___m_camera, Camera ___m_skyCamera)
        {
            JotunnCamera.Apply(___m_camera);
            PsychedelicCameraController.Apply(___m_camera, ___m_skyCamera);
            AshRenderScope.Attach(___m_camera, ___m_skyCamera);
            DeliriumBodyScope.Attach(___m_camera);
        }
    }
}
