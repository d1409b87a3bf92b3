/*
 * Adds a second, slightly turned copy of a fireball, ice shard or lightning staff projectile when
 * the player held by the current cast context fires it and the overload gate allows it, and gives
 * that copy a tinted trail. The Harmony postfix runs after every Projectile.Setup and reads the
 * cast context from EitrOverloadSystem. It calls Setup again for the copy, and a thread-static
 * flag stops that copy from spawning another. EitrRefraction keeps a slowly cycling pair of
 * refraction maps and their transforms in static state, and writes them into a screen material on
 * each Apply call.
 */
using System;
using HarmonyLib;
using UnityEngine;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems
{
    /// <summary>
    /// One projectile fan-out path, gated behind the player + cast context.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    static class EitrProjectilePatch
    {
        /// <summary>
        /// Set only while the copy is being set up, so the nested Setup call's postfix returns at
        /// once instead of spawning copies without end. It is thread-static, so a Setup running on
        /// another thread is not blocked by it.
        /// </summary>
        [ThreadStatic] private static bool SpawningEcho;

        private static void Postfix(Projectile __instance, Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            var context = EitrOverloadSystem.Current;
            // Bails out unless a cast context exists, its player is the projectile's owner, hit
            // data is present and the owner has trance state.
            if (SpawningEcho || context == null || !context.Player || context.Player != owner || hitData == null || !MushroomEffectManager.TryGet(owner, out var state)) return;
            var prefab = context.Attack.m_attackProjectile;
            // Only the three staff projectile prefabs qualify. The gate is asked last, with
            // whether the Eitr ratio has reached 1; a refusal, like any earlier mismatch, leaves
            // the original projectile alone with no pulse or rupture roll.
            if (!prefab || (prefab.name != "staff_fireball_projectile" && prefab.name != "staff_iceshard_projectile" && prefab.name != "staff_lightning_projectile") || !prefab.GetComponent<Projectile>() || !context.Gate.TryConsume(EitrOverloadSystem.Ratio(state) >= 1f)) return;
            // The rupture roll comes before the extra-projectile setting is checked, so it still
            // happens when the copy is turned off.
            context.Gate.RupturePending = TranceMath.RollRupture(true, UnityEngine.Random.value, ModConfig.F("EitrOverload.RuptureChance"));
            EitrPresentation.CastPulse();
            if (!ModConfig.B("EitrOverload.EnableExtraProjectile")) return;
            GameObject echo = null;
            try
            {
                SpawningEcho = true;
                // Turns the velocity 3 degrees about world up while keeping its length, so the
                // copy's path drifts away from the original's.
                var direction = Quaternion.AngleAxis(3f, Vector3.up) * velocity;
                echo = UnityEngine.Object.Instantiate(prefab, __instance.transform.position, Quaternion.LookRotation(direction));
                // The hit data is cloned so the copy gets its own instance rather than the
                // original's.
                echo.GetComponent<Projectile>().Setup(owner, direction, hitNoise, hitData.Clone(), item, ammo);
                echo.AddComponent<EitrEchoVisual>();
            }
            catch (Exception exception)
            {
                // A half-built copy is removed through ZNetScene when a scene exists and destroyed
                // directly otherwise; the finally block resets the flag either way.
                if (echo) { if (ZNetScene.instance) ZNetScene.instance.Destroy(echo); else UnityEngine.Object.Destroy(echo); }
                Plugin.Log.LogWarning("Eitr projectile echo skipped: " + exception.Message);
            }
            finally { SpawningEcho = false; }
        }
    }

    public sealed class EitrEchoVisual : MonoBehaviour
    {
        private Material TrailMaterial;
        private void Awake()
        {
            // Without the bundle shader the component does nothing, and the copy flies with no
            // trail.
            var shader = FxBundle.Load<Shader>("Assets/EitrArcane.shader"); if (!shader) return;
            TrailMaterial = new Material(shader); TrailMaterial.SetFloat("_EitrMode", 2); TrailMaterial.SetColor("_EitrColor", EitrPresentation.Tint(0.65f));
            var trail = gameObject.AddComponent<TrailRenderer>(); trail.sharedMaterial = TrailMaterial; trail.time = 0.45f; trail.startWidth = 0.22f; trail.endWidth = 0f;
            trail.minVertexDistance = 0.08f; trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        /// <summary>
        /// Reapplies the tint every frame, so the trail follows whatever EitrPresentation.Tint
        /// returns at that moment.
        /// </summary>
        private void Update() { if (TrailMaterial) TrailMaterial.SetColor("_EitrColor", EitrPresentation.Tint(0.65f)); }
        /// <summary>
        /// The material was created here with new Material, so it is destroyed here; Unity does not
        /// free it along with the GameObject.
        /// </summary>
        private void OnDestroy() { if (TrailMaterial) UnityEngine.Object.Destroy(TrailMaterial); }
    }

    /// <summary>Refraction map cycle applied to a screen material.</summary>
    internal static class EitrRefraction
    {
        private static readonly string[] Maps = { "VM_Eitr_RefractionMap_01_Faceted", "VM_Eitr_RefractionMap_02_LargePrisms", "VM_Eitr_RefractionMap_04_SoftCrystal" };
        private static int A = -1;
        private static int B;
        private static float Started;
        private static Vector4 TransformA;
        private static Vector4 TransformB;
        private static Vector4 TransformDetail;

        private static Vector4 RandomTransform()
        {
            var angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            var scale = UnityEngine.Random.Range(0.7f, 0.95f);
            // The xy pair is a rotation by a random angle scaled to between 0.7 and 0.95; zw is a
            // small random offset within ±0.035.
            return new Vector4(Mathf.Cos(angle) * scale, Mathf.Sin(angle) * scale, UnityEngine.Random.Range(-0.035f, 0.035f), UnityEngine.Random.Range(-0.035f, 0.035f));
        }
        internal static void Clear() { A = -1; }
        internal static void Apply(Material material, Camera camera)
        {
            // The first call after Clear picks map A at random and B as A plus 1 or 2 modulo 3, so
            // B never equals A. It also sets all three transforms and the start time.
            if (A < 0) { A = UnityEngine.Random.Range(0, Maps.Length); B = (A + UnityEngine.Random.Range(1, Maps.Length)) % Maps.Length; TransformA = RandomTransform(); TransformB = RandomTransform(); TransformDetail = RandomTransform(); Started = Time.time; }
            var age = Time.time - Started;
            // Every 32 seconds B becomes A and keeps its transform, and a new B is chosen. Because
            // the blend has reached 1 by age 32, the image does not jump. The detail transform
            // stays fixed until Clear.
            if (age >= 32f) { A = B; TransformA = TransformB; B = (A + UnityEngine.Random.Range(1, Maps.Length)) % Maps.Length; TransformB = RandomTransform(); Started = Time.time; age = 0f; }
            material.SetTexture("_EitrMapA", VisualAssetCatalog.Texture(Maps[A]));
            material.SetTexture("_EitrMapB", VisualAssetCatalog.Texture(Maps[B]));
            material.SetTexture("_EitrMapDetail", VisualAssetCatalog.Texture("VM_Eitr_RefractionMap_03_FractalPrisms"));
            material.SetVector("_EitrMapTransformA", TransformA); material.SetVector("_EitrMapTransformB", TransformB); material.SetVector("_EitrMapTransformDetail", TransformDetail);
            // The blend stays 0 for the first 18 seconds, then eases to 1 over 14 seconds. At age
            // 25 the clamp gives 0.5, and SmoothStep gives 0.5.
            material.SetFloat("_EitrMapBlend", Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 18f) / 14f))); material.SetFloat("_EitrScreenAspect", camera.aspect);
            // A slow drift of ±0.012 with a period of about 140 seconds.
            material.SetFloat("_EitrMapDrift", Mathf.Sin(Time.time * .045f) * .012f);
        }
    }
}
