/*
 * Adds a Harmony postfix to Projectile.Setup that can fire one extra echo projectile during a
 * player's spell cast. The echo needs an active cast context owned by that player, an active
 * trance, a weapon and projectile pair that EitrCompatibility accepts, and a gate charge. It then
 * rolls a rupture and pulses the cast presentation. If the config allows it, it clones the attack
 * projectile, turns it 3 degrees and scales its damage, push and stagger by trance potency.
 */
using HarmonyLib;
using UnityEngine;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems
{
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    internal static class EitrProjectilePatch
    {
        /// <summary>
        /// Set while the echo's own Setup runs, because that call enters this postfix again.
        /// Without the flag each echo would spawn another echo.
        /// </summary>
        [System.ThreadStatic] private static bool SpawningEcho;

        [HarmonyAfter("caldebex.Vikings_Magic", "caldebex.Vikings_Summoner")]
        private static void Postfix(Projectile __instance, Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            CastContext context = EitrOverloadSystem.Current;
            // Only the context's own player may trigger an echo, so projectiles from other
            // characters during the same cast are ignored.
            if (SpawningEcho || context == null || !context.Player || context.Player != owner || hitData == null
                || !MushroomEffectManager.TryGet(owner, out PlayerTranceState state))
            {
                return;
            }

            GameObject projectile = context.Attack.m_attackProjectile;
            if (!projectile || !EitrCompatibility.CanEcho(context.Weapon?.m_dropPrefab ? context.Weapon.m_dropPrefab.name : null, projectile.name)) return;
            // The gate is consumed only once the prefab is known to carry a Projectile component.
            // The argument tells it whether Ratio(state) has reached 1.
            if (!projectile.GetComponent<Projectile>() || !context.Gate.TryConsume(EitrOverloadSystem.Ratio(state) >= 1f)) return;
            // The rupture chance is the configured chance times potency, for example 0.1 × 1.5 =
            // 0.15, compared against Random.value.
            context.Gate.RupturePending = TranceMath.RollRupture(true, Random.value, ModConfig.F("EitrOverload.RuptureChance") * state.Potency);
            EitrPresentation.CastPulse();
            if (!ModConfig.B("EitrOverload.EnableExtraProjectile")) return;
            GameObject instance = null;
            try
            {
                SpawningEcho = true;
                // Turns the velocity 3 degrees about world up, so the echo flies beside the
                // original shot instead of inside it.
                Vector3 direction = Quaternion.AngleAxis(3f, Vector3.up) * velocity;
                instance = Object.Instantiate(projectile, __instance.transform.position, Quaternion.LookRotation(direction));
                HitData hit = hitData.Clone();
                hit.m_damage.Modify(state.Potency);
                hit.m_pushForce *= state.Potency;
                hit.m_staggerMultiplier *= state.Potency;
                instance.GetComponent<Projectile>().Setup(owner, direction, hitNoise, hit, item, ammo);
                instance.AddComponent<EitrEchoVisual>();
            }
            catch (System.Exception exception)
            {
                // A partly built echo is removed through ZNetScene when a scene exists, otherwise
                // destroyed directly. The flag is still reset in finally.
                if (instance)
                {
                    if (ZNetScene.instance) ZNetScene.instance.Destroy(instance);
                    else Object.Destroy(instance);
                }
                Plugin.Log.LogWarning($"Eitr projectile echo skipped: {exception.Message}");
            }
            finally { SpawningEcho = false; }
        }
    }
}
