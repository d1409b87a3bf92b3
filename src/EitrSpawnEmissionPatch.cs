/*
 * Marks the current cast gate as Emitted when an Aoe or SpawnAbility set up for the casting player
 * is the attack's projectile prefab. Casts that produce these objects then count as emitted, just
 * as real projectiles do.
 */
using HarmonyLib;
using UnityEngine;
namespace VikingMushrooms.Systems
{
    internal static class EitrSpellEmission
    {
        internal static void Mark(Component spell, Character owner, bool ran)
        {
            // __runOriginal is false when a prefix skipped the original Setup, and such a Setup is
            // not counted.
            CastContext c = EitrOverloadSystem.Current; if (!ran || !spell || c == null || c.Player != owner || !c.Player || !c.Attack.m_attackProjectile) return;
            // Compares by prefab name, not instance name, so a spawned copy of the projectile
            // prefab matches.
            if (Utils.GetPrefabName(spell.gameObject) == c.Attack.m_attackProjectile.name) c.Gate.Emitted = true;
        }
    }
    [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
    internal static class EitrAoeEmissionPatch
    {
        private static void Postfix(Aoe __instance, Character owner, bool __runOriginal) { EitrSpellEmission.Mark(__instance, owner, __runOriginal); }
    }
    [HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Setup))]
    internal static class EitrSpawnEmissionPatch
    {
        private static void Postfix(SpawnAbility __instance, Character owner, bool __runOriginal) { EitrSpellEmission.Mark(__instance, owner, __runOriginal); }
    }
}
