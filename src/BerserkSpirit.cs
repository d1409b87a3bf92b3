/*
 * Spawns a translucent, glowing copy of the Bjorn model that replays one of its native attack
 * clips next to the local player. It also keeps a blood-red mist around the player and draws
 * spiralling line strands around a weapon. The Harmony postfix on Attack.Start calls Prepare,
 * which runs TryAttack once per swing and stores the bonus against that Attack instance. The
 * OnAttackTrigger prefix then swaps that stored value into Bonus for the duration of the hit, and
 * the finalizer puts the old value back. Tick must run every frame to animate, fade and dispose
 * the spirit and to keep the mist grounded under the player.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems
{
    internal static class BerserkSpirit
    {
        private static HelNativeVisual Spirit;
        private static Material Material;
        private static readonly MaterialPropertyBlock Block = new();
        private static GameObject Fog;
        private static Material FogMaterial;
        /// <summary>
        /// Time.time at which the cooldown ends; zero means an attack can trigger the spirit at
        /// once.
        /// </summary>
        private static float Next;
        private static float Started;
        /// <summary>
        /// Grows by one per light spirit so light attacks cycle through the four clip names in
        /// order.
        /// </summary>
        private static int LightIndex;
        /// <summary>
        /// Makes each warning about a missing source or clip log only once per session, not on
        /// every swing.
        /// </summary>
        private static bool ReportedMissing;
        private static bool ReportedReady;
        private static Transform MotionRoot;
        private static Transform MotionBody;
        private static Vector3 RootOrigin;
        private static Vector3 BodyOrigin;
        /// <summary>
        /// Offset of the spirit in the player's local space, recomputed in Show and reapplied every
        /// Tick so the bear follows the player's position and facing.
        /// </summary>
        private static Vector3 SpiritOffset;
        /// <summary>
        /// Stays zero except while a prepared attack is inside OnAttackTrigger, where the Harmony
        /// prefix sets it and the finalizer restores it.
        /// </summary>
        internal static float Bonus;
        private static Attack PreparedAttack;
        private static float PreparedBonus;
        internal static bool PreviewFog = true;
        internal static float Cooldown => Mathf.Max(0f, Next - Time.time);
        internal static void ResetCooldown() => Next = 0f;
        /// <summary>
        /// Runs TryAttack during Attack.Start, so the cooldown and the visual happen then. The
        /// resulting bonus is stored against this exact Attack object and Bonus is rolled back,
        /// which keeps it from leaking into other damage before the trigger. Any earlier
        /// preparation is dropped first, so at most one attack holds a bonus.
        /// </summary>
        internal static void Prepare(Player player, Attack attack)
        {
            if (player != Player.m_localPlayer) return;
            PreparedAttack = null; PreparedBonus = 0f;
            float previous = Bonus;
            try { if (TryAttack(player, attack)) { PreparedAttack = attack; PreparedBonus = Bonus; } }
            finally { Bonus = previous; }
        }
        /// <summary>
        /// Hands out the stored bonus once, only to the same Attack instance that was prepared; any
        /// other attack, or a second call, gets zero.
        /// </summary>
        internal static float Consume(Attack attack)
        {
            if (PreparedAttack != attack) return 0f;
            float value = PreparedBonus; PreparedAttack = null; PreparedBonus = 0f;
            return value;
        }
        /// <summary>
        /// Clears all state and destroys the spirit, its material and the mist, and resets the
        /// cooldown. The Start postfix calls this after an exception so no half-built visual stays
        /// behind.
        /// </summary>
        internal static void Clear()
        {
            PreparedAttack = null; PreparedBonus = 0f;
            BerserkBloodWeapons.Clear();
            Spirit?.Dispose(); Spirit = null;
            if (Material) Object.Destroy(Material); Material = null;
            if (Fog) Object.Destroy(Fog);
            if (FogMaterial) Object.Destroy(FogMaterial);
            Fog = null; FogMaterial = null; Next = 0f; Bonus = 0f;
        }
        /// <summary>
        /// Fails unless the player is local, the cooldown has expired, the Berserksgangr trance is
        /// active and blood debt is strictly above current health. For example, 80 debt against 80
        /// health does not trigger.
        /// </summary>
        internal static bool TryAttack(Player player, Attack attack)
        {
            if (!player || player != Player.m_localPlayer || Time.time < Next ||
                !MushroomEffectManager.TryGet(player, out PlayerTranceState state) ||
                state.ActiveTrance != TranceType.Berserksgangr ||
                state.BloodDebt <= player.GetHealth())
                return false;
            // Only melee swing types qualify; any other attack type is rejected before a weapon is
            // looked at.
            if (attack.m_attackType != Attack.AttackType.Horizontal && attack.m_attackType != Attack.AttackType.Vertical && attack.m_attackType != Attack.AttackType.Area) return false;
            ItemDrop.ItemData weapon = attack.GetWeapon();
            if (weapon == null || EitrOverloadSystem.IsMagic(weapon.m_shared.m_skillType)) return false;
            // A swing counts as heavy when its animation matches the weapon's secondary attack
            // animation; heavy swings use the slam clip.
            bool heavy = weapon.m_shared.m_secondaryAttack != null && attack.m_attackAnimation == weapon.m_shared.m_secondaryAttack.m_attackAnimation;
            // The cooldown and bonus apply only if the spirit actually appeared, so a missing
            // prefab or shader does not use up the cooldown.
            if (!Show(player, heavy, attack)) return false;
            Next = Time.time + 6.3f;
            Bonus = TranceMath.BerserkSpiritBonus(player.GetHealth(), state.BloodDebt, heavy, state.Potency);
            return true;
        }
        /// <summary>
        /// Chooses a Bjorn attack, builds a spectral copy of Bjorn playing that clip, and measures
        /// how far the clip's paws or snout reach. It then places the copy so that reach lands at
        /// the player's hit range. It returns false without changing the cooldown whenever a
        /// prefab, shader or clip is missing.
        /// </summary>
        internal static bool Show(Player player, bool heavy, Attack selectedAttack = null)
        {
            if (!player || !ZNetScene.instance) return false;
            GameObject host = ZNetScene.instance.GetPrefab("Bjorn");
            string[] names = { "bjorn_swipe_l", "bjorn_swipe_r", "bjorn_bite", "bjorn_claws" };
            // Light picks rotate by modulo; for example, a LightIndex of 5 gives 5 % 4 = 1, which
            // is bjorn_swipe_r.
            string source = heavy ? "bjorn_slam" : names[LightIndex++ % names.Length];
            GameObject template = null;
            Humanoid bjorn = host ? host.GetComponent<Humanoid>() : null;
            // The item is searched first among Bjorn's default items, then as a scene prefab, then
            // in ObjectDB. Its ItemDrop is needed only for the start effects played at the end.
            if (bjorn && bjorn.m_defaultItems != null)
                foreach (GameObject item in bjorn.m_defaultItems)
                    if (item && item.name == source) { template = item; break; }
            if (!template) template = ZNetScene.instance.GetPrefab(source);
            if (!template && ObjectDB.instance) template = ObjectDB.instance.GetItemPrefab(source);
            ItemDrop sourceItem = template ? template.GetComponent<ItemDrop>() : null;
            if (!host || !sourceItem)
            {
                if (!ReportedMissing) { Plugin.Log.LogWarning("Berserk spirit source unavailable: Bjorn=" + (bool)host + "; attack=" + source); ReportedMissing = true; }
                return false;
            }
            // Only one spirit exists at a time; a new swing disposes the previous copy and its
            // material before building another.
            Spirit?.Dispose(); Spirit = null;
            if (Material) Object.Destroy(Material);
            Shader shader = FxBundle.Load<Shader>("Assets/BerserkSpectral.shader");
            if (!shader || !shader.isSupported) return false;
            Material = new Material(shader);
            Material.SetFloat("_Shell", 0f);
            Material.SetFloat("_Body", 0.16f);
            // Vanilla Bjorn is not translucent. Keep the native swing and make
            // only a NEW copy of that same animation emit spectral blood light.
            Material.SetColor("_Color", new Color(2.4f, 0.015f, 0.08f, 0.65f));
            // The factory ignores its argument and clones the configured material, so each
            // renderer receives its own copy of the spectral settings.
            Spirit = HelNativeVisual.Create(host, null, null, Material, _ => new Material(Material));
            // Maps each attack item name to the Bjorn animation clip name; any other name falls
            // through to Attack Claws.
            string clipName = source == "bjorn_slam" ? "Attack Slam" : source == "bjorn_swipe_l" ? "Attack Swipe L" : source == "bjorn_swipe_r" ? "Attack Swipe R" : source == "bjorn_bite" ? "Attack Bite" : "Attack Claws";
            if (Spirit == null || Spirit.Renderers.Count == 0 || !Spirit.PlayClip(clipName, once: false))
            {
                if (!ReportedMissing) { Plugin.Log.LogWarning("Berserk spirit could not play native clip: " + clipName + "; renderers=" + (Spirit?.Renderers.Count ?? 0)); ReportedMissing = true; }
                Spirit?.Dispose(); Spirit = null; return false;
            }
            if (!ReportedReady) { Plugin.Log.LogInfo("Berserk spirit ready: clip=" + clipName + "; renderers=" + Spirit.Renderers.Count + "; duration=" + Spirit.ClipLength); ReportedReady = true; }
            // Looks up the Root and CoG bones, whose horizontal motion is pinned, and the toe and
            // nose bones, which are sampled for reach.
            MotionBody = null; MotionRoot = null; Transform leftFoot = null, rightFoot = null, snout = null;
            foreach (Transform bone in Spirit.Root.GetComponentsInChildren<Transform>())
                if (bone.name == "Root") MotionRoot = bone; else if (bone.name == "CoG") MotionBody = bone; else if (bone.name == "Front_Toe.L") leftFoot = bone; else if (bone.name == "Front_Toe.R") rightFoot = bone; else if (bone.name == "Nose") snout = bone;
            RootOrigin = MotionRoot ? MotionRoot.localPosition : Vector3.zero;
            BodyOrigin = MotionBody ? MotionBody.localPosition : Vector3.zero;
            // Bjorn starts from a different/deep root position in real clips.
            // Sample the whole clip and place its extremity reach at the actual
            // hit point; positioning the Bjorn root merely to resemble range is wrong.
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // An explicit attack wins; otherwise the current weapon's secondary or primary attack
            // is used.
            Attack action = selectedAttack ?? (heavy ? weapon?.m_shared.m_secondaryAttack : weapon?.m_shared.m_attack);
            // The operator ?? binds looser than +, so a null action yields 1.5, and the result is
            // floored at 0.5. For example, range 2.2 plus offset 0.3 gives a reach of 2.5.
            float reach = Mathf.Max(0.5f, action?.m_attackRange + action?.m_attackOffset ?? 1.5f);
            float extent = 0f;
            // Samples 13 evenly spaced poses from the start to the end of the clip, pinning root
            // motion at each one, and keeps the furthest forward z of the tracked bones in the
            // spirit root's space.
            for (int step = 0; step <= 12; step++)
            {
                Spirit.PoseTime(Spirit.ClipLength * step / 12f); LockMotion();
                // Claws are the spectral interpretation of the raw Bjorn bite:
                // reach the actual snout, not clipping-prone paw tips that expand
                // the entire Bjorn bounds and hide the source bite pose.
                if (source == "bjorn_bite" && snout)
                    extent = Mathf.Max(extent, Spirit.Root.transform.InverseTransformPoint(snout.position).z);
                else
                {
                    if (leftFoot) extent = Mathf.Max(extent, Spirit.Root.transform.InverseTransformPoint(leftFoot.position).z);
                    if (rightFoot) extent = Mathf.Max(extent, Spirit.Root.transform.InverseTransformPoint(rightFoot.position).z);
                }
            }
            // Returns to the first pose so the clip starts from its beginning after the measuring
            // pass.
            Spirit.PoseTime(0f); LockMotion();
            // Shifts the spirit along the player's forward axis so its furthest point meets the
            // reach. For example, reach 2.5 and extent 1.8 give 0.7 forward. If nothing was
            // measured, the bear sits 0.65 behind the player.
            SpiritOffset = Vector3.forward * (extent > 0.05f ? reach - extent : -0.65f);
            Spirit.Root.transform.SetPositionAndRotation(player.transform.position + player.transform.rotation * SpiritOffset, player.transform.rotation); Started = Time.time;
            DeliriumEchoPresentation.Weapon(player.transform.position, sourceItem.m_itemData.m_shared.m_startEffect, sourceItem.m_itemData.m_shared.m_attack.m_startEffect);
            return true;
        }
        /// <summary>
        /// Advances the spirit's animation and fades it, then keeps the mist alive and grounded. It
        /// must be called every frame while the trance effect runs.
        /// </summary>
        internal static void Tick(Player player, float intensity)
        {
            BerserkBloodWeapons.Tick(player);
            if (Spirit != null)
            {
                // The pose is pinned after every Animate call as well, or the clip's horizontal
                // root motion would drift the bear away from SpiritOffset.
                Spirit.Animate(); LockMotion();
                Spirit.Root.transform.SetPositionAndRotation(
                    player.transform.position + player.transform.rotation * SpiritOffset, player.transform.rotation);
                float age = Time.time - Started;
                // Fades in over 0.15 s and out over 0.35 s past the clip end. For example, with a
                // 1.2 s clip, alpha is 0.5 at age 0.075 and again at age 1.375, and the spirit is
                // disposed after 1.55 s.
                float alpha = Mathf.Clamp01(age / .15f) * Mathf.Clamp01((Spirit.ClipLength + .35f - age) / .35f);
                Block.SetColor("_Color", new Color(2.4f, 0.015f, 0.08f, 0.65f * alpha));
                foreach (Renderer renderer in Spirit.Renderers) if (renderer) renderer.SetPropertyBlock(Block);
                if (age > Spirit.ClipLength + .35f)
                { Spirit.Dispose(); Spirit = null; if (Material) Object.Destroy(Material); Material = null; }
            }
            // In preview mode with the fog toggle off, the mist is hidden and the rest of Tick is
            // skipped; the spirit above still updates.
            if (VisualFxLab.Preview && !PreviewFog)
            {
                if (Fog) Fog.SetActive(false);
                return;
            }
            // The mist is built once and reused; if neither particle material nor fallback shader
            // is available, Fog stays null and creation is retried next frame.
            if (!Fog)
            {
                FogMaterial = DeliriumParticleMaterial.Create(null, false);
                if (!FogMaterial)
                {
                    Shader fallback = FxBundle.Load<Shader>("Assets/BerserkSpectral.shader");
                    if (!fallback || !fallback.isSupported) return;
                    FogMaterial = new Material(fallback);
                    FogMaterial.SetFloat("_Glow", 1);
                    FogMaterial.SetFloat("_UseVertexColor", 1);
                    FogMaterial.SetColor("_Color", Color.white);
                }
                Fog = new GameObject("VM.Berserk.BloodMist");
                Fog.transform.position = player.transform.position;
                ParticleSystem fog = Fog.AddComponent<ParticleSystem>();
                fog.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = fog.main; main.loop = true; main.startLifetime = 7; main.startSpeed = .04f;
                main.startSize = new ParticleSystem.MinMaxCurve(2.5f, 4); main.startColor = new Color(1.5f, .018f, .045f, .36f);
                main.maxParticles = 64; main.simulationSpace = ParticleSystemSimulationSpace.World;
                // A flat 17 by 17 box emits eight slow, long-lived particles per second; the
                // gradient fades each particle in over the first fifth of its life and back out at
                // the end.
                var shape = fog.shape; shape.shapeType = ParticleSystemShapeType.Box; shape.scale = new Vector3(17f, .15f, 17f);
                var emission = fog.emission; emission.rateOverTime = 8f;
                var colour = fog.colorOverLifetime; colour.enabled = true;
                Gradient gradient = new Gradient();
                gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                    new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, .2f), new GradientAlphaKey(0, 1) });
                colour.color = gradient;
                ParticleSystemRenderer render = fog.GetComponent<ParticleSystemRenderer>();
                render.sharedMaterial = FogMaterial; render.renderMode = ParticleSystemRenderMode.Billboard; render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                Fog.transform.position = player.transform.position + Vector3.up * .65f;
                // Pre-simulating 3.5 seconds makes the mist appear already spread out instead of
                // building up from nothing.
                fog.Simulate(3.5f, true, true); fog.Play();
            }
            Fog.SetActive(true);
            Vector3 pos = player.transform.position;
            // Casts from 3 m above the player down 20 m against terrain and built pieces to find
            // the ground, so the mist stays 0.65 m above the floor even while the player jumps or
            // falls.
            if (Physics.Raycast(pos + Vector3.up * 3, Vector3.down, out RaycastHit hit, 20, LayerMask.GetMask("terrain", "static_solid", "piece"), QueryTriggerInteraction.Ignore))
                pos = hit.point;
            Fog.transform.position = pos + Vector3.up * .65f;
        }
        /// <summary>
        /// Pins the x and z local positions of the Root and CoG bones to their values captured in
        /// Show while keeping their vertical motion, so clips that travel forward play in place.
        /// </summary>
        private static void LockMotion()
        {
            if (MotionRoot)
            {
                Vector3 p = MotionRoot.localPosition; p.x = RootOrigin.x; p.z = RootOrigin.z; MotionRoot.localPosition = p;
            }
            if (MotionBody)
            {
                Vector3 p = MotionBody.localPosition; p.x = BodyOrigin.x; p.z = BodyOrigin.z; MotionBody.localPosition = p;
            }
        }
    }

    /// <summary>
    /// After a successful Attack.Start, prepares the spirit bonus for the local player. A failure
    /// clears all spirit state and is logged, and the native attack continues unchanged.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "Start")]
    internal static class BerserkSpiritStart
    {
        private static void Postfix(Attack __instance, Humanoid character, bool __result)
        {
            if (!__result) return;
            try { BerserkSpirit.Prepare(character as Player, __instance); }
            catch (System.Exception e) { BerserkSpirit.Clear(); Plugin.Log.LogWarning("Berserk spirit start failed; native attack preserved: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class BerserkSpiritAttack
    {
        /// <summary>
        /// Saves the current Bonus in __state and replaces it with this attack's prepared bonus, or
        /// zero, while the native hit logic runs.
        /// </summary>
        private static void Prefix(Attack __instance, Humanoid ___m_character, out float __state)
        { __state = BerserkSpirit.Bonus; BerserkSpirit.Bonus = BerserkSpirit.Consume(__instance); }
        /// <summary>
        /// Restores Bonus even if the trigger threw, and returns the exception unchanged so it
        /// still propagates.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception, float __state)
        { BerserkSpirit.Bonus = __state; return __exception; }
    }

    /// <summary>
    /// Runs LateUpdate after scripts with the default execution order, so strands are built from
    /// the weapon's final pose for that frame. Four base strands come from Initialize, two per
    /// geometry region with opposite phases, and the editor can clone more at runtime.
    /// </summary>
    [DefaultExecutionOrder(100)]
    internal sealed class BerserkWeaponSpiral : MonoBehaviour
    {
        private string Weapon;
        private WeaponEmissionGeometry Geometry;
        private Renderer Surface;
        private Material Material;
        private readonly List<Strand> Strands = new();
        private readonly Vector3[] Spine = new Vector3[12];
        /// <summary>
        /// Holds one fitted spine per region in the weapon's local space, so between refits the
        /// strands still follow the moving weapon.
        /// </summary>
        private readonly Vector3[][] CachedSpines = { new Vector3[12], new Vector3[12] };
        private readonly Vector3[] Points = new Vector3[56];
        private int Seen = -1; private float NextSpine;
        /// <summary>
        /// Without a particle material the component disables itself and creates no strands.
        /// </summary>
        internal void Initialize(WeaponEmissionGeometry geometry, Renderer surface, Material native, ItemDrop.ItemData item)
        {
            Weapon = item.m_dropPrefab ? item.m_dropPrefab.name : surface.name;
            Geometry = geometry; Surface = surface; Material = DeliriumParticleMaterial.Create(native, true);
            if (!Material) { enabled = false; return; }
            string surfaceId = WeaponFxEditor.SurfaceId(surface.transform);
            for (int i = 0; i < 4; i++) Add(surfaceId + " / Remolino " + (i + 1), i);
        }
        private void Add(string id, int source)
        {
            GameObject host = new GameObject("VM.Berserk.CoherentSpiral"); host.transform.SetParent(transform, false);
            LineRenderer line = host.AddComponent<LineRenderer>(); line.sharedMaterial = Material; line.useWorldSpace = true;
            line.positionCount = Points.Length; line.textureMode = LineTextureMode.Stretch; line.alignment = LineAlignment.View;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
            // Source is the base strand index: source / 2 picks the region, and odd sources start
            // half a turn, PI radians, out of phase.
            Strands.Add(new Strand { id = id, source = source, line = line, phase = (source % 2) * Mathf.PI }); WeaponFxEditor.Part(Weapon, "Berserk", id);
        }
        private void LateUpdate()
        {
            if (!Geometry || !Surface) return; Transform t = Geometry.transform;
            // When the editor revision changes, parts that name a template strand and have no
            // strand yet are cloned from it, up to 64 strands. The spine refit is then forced by
            // resetting NextSpine.
            if (Seen != WeaponFxEditor.Revision)
            {
                Seen = WeaponFxEditor.Revision;
                foreach (WeaponFxPart part in WeaponFxEditor.Get(Weapon, "Berserk").parts)
                    if (!part.deleted && !string.IsNullOrEmpty(part.template) && !Strands.Exists(s => s.id == part.id))
                    {
                        Strand s = Strands.Find(x => x.id == part.template);
                        if (s != null && Strands.Count < 64) Add(part.id, s.source);
                    }
                NextSpine = 0f;
            }
            if (Time.time >= NextSpine)
            {
                // Skinned meshes deform every frame, so they are refit every frame; rigid meshes
                // are refit every 0.2 s.
                NextSpine = Time.time + (Surface is SkinnedMeshRenderer ? 0f : .2f);
                for (int region = 0; region < Geometry.RegionCount; region++)
                {
                    Geometry.FitSpine(region, CachedSpines[region]);
                    for (int i = 0; i < Spine.Length; i++) CachedSpines[region][i] = t.InverseTransformPoint(CachedSpines[region][i]);
                }
            }
            foreach (Strand fx in Strands)
            {
                // Settings and the colour gradient are rebuilt only when the editor revision
                // changes; the -1 starting values in Strand force both on the first frame.
                if (fx.settingsRevision != WeaponFxEditor.Revision) { fx.settings = WeaponFxEditor.Effective(Weapon, "Berserk", fx.id); fx.settingsRevision = WeaponFxEditor.Revision; }
                WeaponFxSettings settings = fx.settings; LineRenderer line = fx.line; int region = fx.source / 2;
                line.enabled = settings.enabled && region < Geometry.RegionCount && Surface.enabled && Surface.gameObject.activeInHierarchy;
                if (!line.enabled) continue;
                if (fx.tint != WeaponFxEditor.Revision) { fx.tint = WeaponFxEditor.Revision;
                    Gradient g = new Gradient(); g.SetKeys(new[] {
                        new GradientColorKey(new Color(1.8f, .025f, .07f) * settings.brightness, 0),
                        new GradientColorKey(new Color(1.1f, .005f, .02f) * settings.brightness, 1)
                    }, new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(.85f * settings.opacity, .15f), new GradientAlphaKey(.85f * settings.opacity, .8f), new GradientAlphaKey(0, 1) });
                    line.colorGradient = g; }
                // Project the long axis of the same weapon-root ownership region.
                Bounds bounds = Geometry.Regions[region]; Vector3 scale = bounds.size;
                Vector3 alongX = t.TransformVector(Vector3.right * scale.x); Vector3 alongY = t.TransformVector(Vector3.up * scale.y); Vector3 alongZ = t.TransformVector(Vector3.forward * scale.z);
                // Takes the longest of the region's three world-scaled axes as the spiral axis; a
                // near-zero axis falls back to the weapon's up vector.
                Vector3 along = alongX.sqrMagnitude >= alongY.sqrMagnitude && alongX.sqrMagnitude >= alongZ.sqrMagnitude ? alongX : alongY.sqrMagnitude >= alongZ.sqrMagnitude ? alongY : alongZ;
                // Length is clamped to 0.16–1.4 m, and the radius below is 0.6 times the shortest
                // axis, clamped to 0.045–0.14. For example, sizes of 0.1, 1.2 and 0.05 give length
                // 1.2 and radius 0.045.
                float length = Mathf.Clamp(along.magnitude, .16f, 1.4f); along = along.sqrMagnitude > 1e-5f ? along.normalized : t.up;
                // The reference normal is carried from the previous frame's frame so the helix
                // does not flip or spin as the weapon turns.
                Vector3 normal = WeaponFxOrientation.Transport(fx.frame, along, t.up); fx.frame = normal;
                Vector3 binormal = Vector3.Cross(along, normal);
                float radius = Mathf.Clamp(Mathf.Min(alongX.magnitude, Mathf.Min(alongY.magnitude, alongZ.magnitude)) * .6f, .045f, .14f);
                // Phase advances at 2.4 rad/s times speed and wraps at 2π, making the strand
                // appear to travel along the blade.
                Vector3 center = t.TransformPoint(bounds.center); fx.phase = Mathf.Repeat(fx.phase + Time.deltaTime * 2.4f * settings.speed, Mathf.PI * 2);
                for (int i = 0; i < Points.Length; i++)
                {
                    // The angle covers 4π·turns over the 56 points, which is two full turns when
                    // turns is 1.
                    float u = i / (float)(Points.Length - 1); float angle = u * Mathf.PI * 4f * settings.turns + fx.phase;
                    Points[i] = center + along * ((u - .5f) * length * settings.length) + (normal * Mathf.Cos(angle) + binormal * Mathf.Sin(angle)) * (radius * settings.radius + settings.surfaceOffset);
                }
                // A negative curvature means automatic: fully spine-following when the geometry
                // requests refinement, otherwise a straight helix. Values in between blend the
                // two.
                float effectiveClosure = settings.curvature >= 0 ? settings.curvature : (Geometry.RefineSpiral ? 1 : 0);
                if (effectiveClosure > 0f)
                {
                    for (int i = 0; i < Spine.Length; i++) Spine[i] = t.TransformPoint(CachedSpines[region][i]);
                    Vector3 frame = fx.frame;
                    for (int i = 0; i < Points.Length; i++)
                    {
                        // A spine of 12 points has 11 segments; clamping to segment 10 lets u = 1
                        // land exactly on the last spine point.
                        float u = i / (float)(Points.Length - 1); float scaled = u * (Spine.Length - 1); int segment = Mathf.Min((int)scaled, Spine.Length - 2);
                        // The frame is transported from segment to segment along the spine, and
                        // the first point's frame is stored back for the next frame.
                        Vector3 axis = (Spine[segment + 1] - Spine[segment]).normalized; Vector3 transported = WeaponFxOrientation.Transport(frame, axis, t.up); frame = transported; if (i == 0) fx.frame = transported;
                        Vector3 binormalAxis = Vector3.Cross(axis, transported); float angle = u * Mathf.PI * 4f * settings.turns + fx.phase;
                        Vector3 wrapped = center + (Vector3.Lerp(Spine[segment], Spine[segment + 1], scaled - segment) - center) * settings.length + (transported * Mathf.Cos(angle) + binormalAxis * Mathf.Sin(angle)) * (Mathf.Min(radius, .075f) * settings.radius + settings.surfaceOffset);
                        Points[i] = Vector3.Lerp(Points[i], wrapped, effectiveClosure);
                    }
                }
                // Edit only its centroid, never a shared source spine.
                Quaternion rotation = t.rotation * Quaternion.Euler(settings.rotation) * Quaternion.Inverse(t.rotation);
                Vector3 shifted = t.rotation * settings.position;
                for (int i = 0; i < Points.Length; i++) Points[i] = center + shifted + rotation * ((Points[i] - center) * settings.scale);
                // Base width is 0.014 m times the width setting.
                line.widthMultiplier = .014f * settings.width; line.SetPositions(Points);
            }
        }
        /// <summary>
        /// Only the created material needs explicit destruction; the strand objects are children
        /// and are destroyed with this object.
        /// </summary>
        private void OnDestroy() { if (Material) Destroy(Material); }
        /// <summary>
        /// Holds each strand's cached settings, phase, transported frame and line renderer, plus
        /// the revisions at which its settings and tint were last read.
        /// </summary>
        private sealed class Strand { internal WeaponFxSettings settings; internal string id; internal int source; internal float phase; internal Vector3 frame; internal LineRenderer line; internal int settingsRevision = -1, tint = -1; }
    }
}
