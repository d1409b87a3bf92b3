/*
 * Keeps up to three glowing ground-fire patches around the player and adds looping flame particles
 * to held weapons, all through static state driven by Tick. Tick removes expired patches and fades
 * each remaining patch's copied materials and lights by horizontal distance and remaining
 * lifetime. It calls Spawn whenever the shared NextFire timer allows. Spawn clones a fire source
 * onto ground found by downward raycasts and stores the recoloured materials in a Patch record. On
 * a 0.4 second timer, Tick also rebuilds weapon emitters through Attach and Copy when the hand
 * instances change. Clear tears everything down, including the Palette texture that Recolor builds
 * on first use.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace VikingMushrooms.Systems
{
    /// <summary>
    /// All state is static, so one set of patches and weapon emitters is tracked at a time, and
    /// Clear must run to release the objects, materials and texture created here.
    /// </summary>
    internal static class HelNativeFire
    {
        /// <summary>
        /// Active fire patches; Spawn refuses to add a fourth, and Tick removes entries whose Root
        /// is gone or whose End has passed.
        /// </summary>
        private static readonly List<Patch> Patches = new List<Patch>();
        /// <summary>
        /// Materials, Colors and Emission are parallel arrays; Colors and Emission hold each
        /// material's values at spawn, so Tick scales a fixed baseline instead of compounding the
        /// fade frame after frame.
        /// </summary>
        private sealed class Patch
        {
            internal GameObject Root;
            /// <summary>
            /// Time at which Tick destroys the patch; it starts 60 s after spawn and is pulled in
            /// to 3 s from now once the player comes within 26 m.
            /// </summary>
            internal float End;
            /// <summary>
            /// Set once particle emission has been stopped for the final 3 s, so the stop runs only
            /// once and the 26 m rule stops adjusting End.
            /// </summary>
            internal bool Stopping;
            /// <summary>
            /// Spawn time, used to ramp light intensity up over the first 1.2 s.
            /// </summary>
            internal float Born;
            internal Light[] Lights;
            internal Material[] Materials;
            internal Color[] Colors;
            internal Color[] Emission;
            /// <summary>
            /// Current fade factor from 0 to 1, applied to material alpha, emission and light
            /// intensity.
            /// </summary>
            internal float Opacity = 1;
        }
        /// <summary>
        /// Hand instances seen at the last weapon rebuild; Tick compares against them to skip
        /// rebuilding when nothing changed.
        /// </summary>
        private static GameObject LastRight;
        private static GameObject LastLeft;
        /// <summary>
        /// Earliest time for the next Spawn attempt; 0 after Clear, so the first eligible Tick
        /// tries at once.
        /// </summary>
        private static float NextFire;
        /// <summary>
        /// Next time the weapon check may run, which limits the reflection reads to once every 0.4
        /// s.
        /// </summary>
        private static float NextWeapon;
        /// <summary>
        /// A 64x1 ramp texture built on first use by Recolor and shared by every recoloured
        /// material until Clear destroys it.
        /// </summary>
        private static Texture2D Palette;
        /// <summary>
        /// Emitter roots attached to weapon renderers; ClearWeapons destroys them all before each
        /// rebuild.
        /// </summary>
        private static readonly List<GameObject> Weapons = new List<GameObject>();
        /// <summary>
        /// Private fields read through reflection to get the current hand item instances and the
        /// left-hand item data.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Right = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
        private static readonly System.Reflection.FieldInfo Left = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
        private static readonly System.Reflection.FieldInfo LeftItem = AccessTools.Field(typeof(Humanoid), "m_leftItem");

        internal static void Clear()
        {
            // Roots may already be destroyed along with their scene, hence the Unity null check
            // before Destroy.
            foreach (Patch p in Patches) { if (p.Root) UnityEngine.Object.Destroy(p.Root); }
            Patches.Clear(); HelFireSource.Clear(); ClearWeapons();
            if (Palette) UnityEngine.Object.Destroy(Palette);
            // Resetting both timers lets the next Tick spawn a patch and rebuild weapons
            // immediately.
            Palette = null; NextFire = NextWeapon = 0;
        }
        private static void ClearWeapons()
        {
            foreach (GameObject w in Weapons) if (w) UnityEngine.Object.Destroy(w);
            // Forgetting LastLeft and LastRight forces the next weapon check to rebuild instead of
            // treating the old instances as current.
            Weapons.Clear(); LastLeft = null; LastRight = null;
        }
        /// <summary>
        /// Even indices get the first colour and odd ones the second, so consecutive materials
        /// alternate; some components exceed 1, which Color allows.
        /// </summary>
        private static Color Tint(int index)
        {
            return index % 2 == 0
                ? new Color(0.25f, 1.4f, 0.35f, 0.65f)
                : new Color(1.25f, 1.15f, 0.28f, 0.6f);
        }
        /// <summary>
        /// Works on a new copy, so the original material asset is never changed, and records the
        /// copy in cleanup.Materials; a null or destroyed input yields null.
        /// </summary>
        private static Material Recolor(Material original, int index, DeliriumBurstCleanup cleanup)
        {
            if (!original) return null;
            Material coloured = new Material(original);
            cleanup.Materials.Add(coloured);
            if (coloured.HasProperty("_Color"))
                coloured.SetColor("_Color", Tint(index));
            if (coloured.HasProperty("_EmissionColor"))
                coloured.SetColor("_EmissionColor", Tint(index));
            // The palette runs from near-black transparent at x=0 to bright opaque at x=63;
            // dividing by 63 rather than 64 makes both end pixels hit the exact endpoint colours,
            // and Clamp wrapping holds those ends outside 0..1.
            if (!Palette)
            {
                Palette = new Texture2D(64, 1, TextureFormat.RGBA32, false)
                {wrapMode = TextureWrapMode.Clamp};
                for (int x = 0; x < 64; x++)
                    Palette.SetPixel(x, 0, Color.Lerp(new Color(0.01f, 0.07f, 0.025f, 0), new Color(0.9f, 1f, 0.35f, 1), x / 63f));
                Palette.Apply();
            }
            // Any texture property whose name contains gradient or ramp, in any letter case, gets
            // the palette, so shaders that colour through a lookup texture follow the new tint
            // too.
            for (int p = 0; p < coloured.shader.GetPropertyCount(); p++)
            {
                string property = coloured.shader.GetPropertyName(p);
                string lower = property.ToLowerInvariant();
                if (coloured.shader.GetPropertyType(p) == UnityEngine.Rendering.ShaderPropertyType.Texture &&
                    (lower.Contains("gradient") || lower.Contains("ramp")))
                    coloured.SetTexture(property, Palette);
            }
            return coloured;
        }

        /// <summary>
        /// Clones a particle effect under parent, strips everything but particle systems and their
        /// renderers, and makes every system in the clone loop with tinted, recoloured materials;
        /// index sets the first tint and advances per system.
        /// </summary>
        private static void Copy(ParticleSystem original, Transform parent, Vector3 position, Quaternion rotation,
            Renderer surface, int index, bool groundFire = false)
        {
            ParticleSystem system = UnityEngine.Object.Instantiate(original, parent, false);
            // DestroyImmediate rather than Destroy, so the stripped components are gone before the
            // systems below are reconfigured in the same frame.
            foreach (Component c in system.GetComponentsInChildren<Component>(true))
                if (c && !(c is Transform) && !(c is ParticleSystem) && !(c is ParticleSystemRenderer))
                    UnityEngine.Object.DestroyImmediate(c);
            system.transform.localPosition = position;
            system.transform.localRotation = rotation;
            if (groundFire) system.transform.localScale = Vector3.one;
            // Collects every material that Recolor copies for this clone.
            DeliriumBurstCleanup cleanup = system.gameObject.AddComponent<DeliriumBurstCleanup>();
            foreach (ParticleSystem ps in system.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Systems start stopped and cleared; they only play when a caller starts them, as
                // Attach does after activating its root.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.playOnAwake = false; main.loop = true;
                // Caps each system at 80 particles while keeping any smaller limit from the
                // source.
                main.maxParticles = Mathf.Min(80, main.maxParticles);
                main.startColor = Tint(index);
                // Ground-fire mode emits from a flat box at a steady 5 per second, with slow,
                // unaccelerated particles that live 1.8 to 2.8 s.
                if (groundFire)
                {
                    // Fill the free source AABB continuously; do not carry RBFire's
                    // directional torch speeds across what should read as nearby ground flame.
                    main.startDelay = 0f; main.startSize3D = false; main.maxParticles = 80;
                    main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                    main.gravityModifier = 0f;
                    // Hel's fire is passive ground flame.  RBFire's torch lifetimes/speeds
                    // push sparks and flames out of the walls/cone, which the player correctly
                    // reads as damage particles.  Keep a dense loop, but make it local and
                    // stationary instead of chasing the player.
                    main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 2.8f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.12f, 0.30f);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.65f, 1.05f);
                    main.prewarm = false;
                    var emission = ps.emission;
                    // Clearing the bursts leaves rateOverTime as the only emission source.
                    emission.enabled = true; emission.SetBursts(Array.Empty<ParticleSystem.Burst>()); emission.rateOverTime = 5f;
                    var velocity = ps.velocityOverLifetime; velocity.enabled = false;
                    var noise = ps.noise; noise.enabled = false;
                    var size = ps.sizeOverLifetime; size.enabled = false;
                    var force = ps.forceOverLifetime; force.enabled = false;
                    var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Box;
                    shape.position = Vector3.zero; shape.rotation = Vector3.zero;
                    shape.scale = new Vector3(0.7f, 0.06f, 0.65f);
                }
                // These modules are off in both modes; Attach later re-enables colour over
                // lifetime with its own fade gradient.
                var colour = ps.colorOverLifetime; colour.enabled = false;
                var speedColour = ps.colorBySpeed; speedColour.enabled = false;
                var collision = ps.collision; collision.enabled = false;
                var trigger = ps.trigger; trigger.enabled = false;
                var subEmitters = ps.subEmitters; subEmitters.enabled = false;
                var externalForces = ps.externalForces; externalForces.enabled = false;
                var shape2 = ps.shape;
                // Mesh-based shapes would still point at the source's geometry, so they are
                // retargeted to the given surface; a surface of neither mesh kind falls back to a
                // circle of radius 2.
                if (shape2.enabled && (shape2.shapeType == ParticleSystemShapeType.MeshRenderer
                    || shape2.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer))
                {
                    if (surface is MeshRenderer mesh) { shape2.shapeType = ParticleSystemShapeType.MeshRenderer; shape2.meshRenderer = mesh; }
                    else if (surface is SkinnedMeshRenderer skinned) { shape2.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer; shape2.skinnedMeshRenderer = skinned; }
                    else { shape2.shapeType = ParticleSystemShapeType.Circle; shape2.radius = 2f; }
                }
                ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
                // index++ gives each system its own tint, and the trail takes the incremented
                // value; with index 0, the first material gets tint 0, its trail tint 1, and the
                // next system's material tint 1.
                r.sharedMaterial = Recolor(r.sharedMaterial, index++, cleanup);
                if (r.trailMaterial) r.trailMaterial = Recolor(r.trailMaterial, index, cleanup);
                r.enabled = true; if (groundFire) {
                    r.renderMode = ParticleSystemRenderMode.Billboard;
                    r.alignment = ParticleSystemRenderSpace.View;
                }
                // A null property block clears per-renderer overrides, so the recoloured material
                // values show; the glow particles cast no shadows.
                r.SetPropertyBlock(null); r.shadowCastingMode = ShadowCastingMode.Off;
            }
            // The clone is active from here on, but it stays hidden while its parent root is
            // inactive.
            system.gameObject.SetActive(true);
        }

        /// <summary>
        /// Places one patch: it probes for ground ahead of the camera, lays out 3 to 5 fire clones
        /// about 40 m from the player, and registers them for fading; a missed probe leaves
        /// NextFire to Tick's one-second retry.
        /// </summary>
        internal static void Spawn(Player player)
        {
            if (!player || !ZNetScene.instance || Patches.Count >= 3) return;
            GameObject source = HelFireSource.Get();
            // With no fire source available yet, the next attempt comes one second later.
            if (!source) { NextFire = Time.time + 1f; return; }

            // Camera forward flattened onto the horizontal plane, with the player's facing used
            // when there is no main camera.
            Vector3 direction = Vector3.ProjectOnPlane(Camera.main ? Camera.main.transform.forward : player.transform.forward, Vector3.up).normalized;
            // The probe point lies 40 m along that direction, turned by a random integer yaw from
            // -65 to 64 degrees, and is cast down from 15 m up for 40 m against three layers,
            // ignoring triggers.
            if (!Physics.Raycast(player.transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(-65, 65), 0f)
                    * direction * 40f + Vector3.up * 15f, Vector3.down, out RaycastHit ground, 40,
                    LayerMask.GetMask("terrain", "static_solid", "piece"), QueryTriggerInteraction.Ignore)) return;
            GameObject root = new GameObject("VM.Hel.FaderGroundFire");
            // Kept inactive while children are added, so nothing plays or shows until the layout
            // is done.
            root.SetActive(false);
            // Raise the whole displaying fire just above its own ground triangle.
            root.transform.position = ground.point + Vector3.up * 0.06f;
            // Layout 0 is a 10 m line with a sine wobble of up to 2 m, 1 is a 270 degree arc of
            // radius 4 m, and 2 is a 9 m line with random depth jitter.
            int shape = UnityEngine.Random.Range(0, 3);
            int placed = 0;
            List<Light> lights = new List<Light>();
            List<Material> materials = new List<Material>();
            // 3 to 5 parts, since the integer upper bound is exclusive.
            int parts = UnityEngine.Random.Range(3, 6);
            for (int i = 0; i < parts; i++)
            {
                // t runs from 0 to 1 across the parts, and the Max guard avoids a zero divisor for
                // a single part; with 4 parts, t is 0, 1/3, 2/3 and 1.
                float t = i / (float)Mathf.Max(1, parts - 1);
                Vector3 layout = shape == 0 ? new Vector3((t - 0.5f) * 10f, 0, Mathf.Sin(t * Mathf.PI * 2f) * 2f)
                    : shape == 1 ? new Vector3(Mathf.Cos(t * Mathf.PI * 1.5f) * 4f, 0, Mathf.Sin(t * Mathf.PI * 1.5f) * 4f)
                    : new Vector3((t - 0.5f) * 9f, 0, UnityEngine.Random.Range(-2.5f, 2.5f));
                // The rotated layout point only supplies a bearing from the player; each fire is
                // then placed by its own ray.
                Vector3 orbit = Vector3.ProjectOnPlane(ground.point + Quaternion.LookRotation(direction) * layout - player.transform.position, Vector3.up).normalized;
                // Each fire sits 38 to 43 m from the player on that bearing, found by a ray cast
                // down from 8 m up for 18 m; misses and slopes with normal.y under 0.5 (steeper
                // than 60 degrees) are skipped, so fewer fires than parts may appear.
                if (!Physics.Raycast(player.transform.position + orbit * UnityEngine.Random.Range(38, 44) + Vector3.up * 8f,
                        Vector3.down, out RaycastHit hit, 18, LayerMask.GetMask("terrain", "static_solid", "piece"), QueryTriggerInteraction.Ignore) || hit.normal.y < 0.5f) continue;
                GameObject fire = UnityEngine.Object.Instantiate(source, root.transform, false);
                // Scale grows from 0.75x for the first part to 1.4x for the last, with a jitter of
                // up to 5 percent, multiplied onto the source's own scale.
                fire.name = "VM.Hel.NativeWallOfFire"; fire.transform.localScale *= Mathf.Lerp(0.75f, 1.4f, i / (float)Mathf.Max(1, parts - 1)) * UnityEngine.Random.Range(0.95f, 1.05f);
                // Only visual components survive; every other component is removed at once, so it
                // never runs on the clone.
                foreach (Component c in fire.GetComponentsInChildren<Component>(true))
                    if (c && !(c is Transform) && !(c is ParticleSystem) && !(c is Renderer) && !(c is MeshFilter) && !(c is Light))
                        UnityEngine.Object.DestroyImmediate(c);
                // Lifted 6 cm along the surface normal and tilted to match it, with a random spin
                // about that normal.
                fire.transform.position = hit.point + hit.normal * 0.06f;
                fire.transform.rotation = Quaternion.FromToRotation(Vector3.up, hit.normal) * Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0f);
                DeliriumBurstCleanup cleanup = fire.AddComponent<DeliriumBurstCleanup>();
                int colour = 0;
                // The colour index runs across all renderers of this fire, so successive materials
                // alternate between the two tints.
                foreach (Renderer renderer in fire.GetComponentsInChildren<Renderer>(true))
                { Material[] shared = renderer.sharedMaterials; for (int m = 0; m < shared.Length; m++) shared[m] = Recolor(shared[m], colour++, cleanup); renderer.sharedMaterials = shared; }
                foreach (ParticleSystem ps in fire.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Playback waits until the root is activated below; no stop action keeps the
                    // object in place when emission later stops, and half simulation speed slows
                    // the flames.
                    ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    var main = ps.main; main.playOnAwake = false; main.stopAction = ParticleSystemStopAction.None;
                    main.simulationSpeed = 0.5f;
                    // Only systems named Burning are forced to loop.
                    if (ps.name == "Burning") main.loop = true;
                }
                // Every copied material is gathered so Tick can fade the whole patch together.
                materials.AddRange(cleanup.Materials);
                foreach (Light light in fire.GetComponentsInChildren<Light>(true))
                { light.color = new Color(0.5f, 1f, 0.24f); light.shadows = LightShadows.None; lights.Add(light); }
                fire.SetActive(true); placed++;
            }
            // A patch with no placed fire is discarded without touching NextFire.
            if (placed == 0) { UnityEngine.Object.Destroy(root); return; }
            root.SetActive(true);
            // Play(false) starts each system alone; the loop already reaches every active system
            // in the hierarchy.
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>()) ps.Play(false);
            // Stores the tinted colours as fade baselines; a material lacking a property gets a
            // white or black placeholder, which Tick never writes back because it checks
            // HasProperty again.
            Color[] colours = new Color[materials.Count];
            Color[] emissions = new Color[materials.Count];
            for (int i = 0; i < materials.Count; i++)
            {
                colours[i] = materials[i] && materials[i].HasProperty("_Color") ? materials[i].GetColor("_Color") : Color.white;
                emissions[i] = materials[i] && materials[i].HasProperty("_EmissionColor") ? materials[i].GetColor("_EmissionColor") : Color.black;
            }
            // Each patch lives at most 60 s, and a successful spawn holds off the next one for 20
            // s unless Tick pulls the timer in.
            Patches.Add(new Patch { Root = root, End = Time.time + 60f, Born = Time.time,
                Lights = lights.ToArray(), Materials = materials.ToArray(), Colors = colours, Emission = emissions });
            NextFire = Time.time + 20f;
        }

        /// <summary>
        /// Expects a live player, because its transform is used for every distance and the weapon
        /// check.
        /// </summary>
        internal static void Tick(Player player, float intensity)
        {
            // Iterating backwards keeps RemoveAt from shifting entries that have not been visited
            // yet.
            for (int i = Patches.Count - 1; i >= 0; i--)
                if (!Patches[i].Root || Time.time >= Patches[i].End) { if (Patches[i].Root) UnityEngine.Object.Destroy(Patches[i].Root); Patches.RemoveAt(i); }
            bool warming = false;
            foreach (Patch p in Patches)
            {
                float nearest = float.MaxValue;
                // Distance is measured horizontally to the nearest direct child fire of the root.
                foreach (Transform child in p.Root.transform) nearest = Mathf.Min(nearest, Vector3.ProjectOnPlane(player.transform.position - child.position, Vector3.up).magnitude);
                // Coming within 26 m starts a 3 s fade-out; Min keeps the earliest end, so
                // repeated frames cannot extend it.
                if (nearest < 26f && !p.Stopping) p.End = Mathf.Min(p.End, Time.time + 3f);
                // The target fades from 0 at 22 m to 1 at 30 m, and from 1 to 0 over the last 3 s
                // of life; at 26 m with 3 s left it is min(0.5, 1) = 0.5.
                float target = Mathf.Min(Mathf.Clamp01((nearest - 22f) / 8f), Mathf.Clamp01((p.End - Time.time) / 3f));
                // Opacity eases toward the target at 0.9 per second but is capped by the distance
                // term every frame, so approaching dims the patch at once while recovery is
                // gradual.
                p.Opacity = Mathf.Min(Mathf.MoveTowards(p.Opacity, target, Time.deltaTime * 0.9f), Mathf.Clamp01((nearest - 22f) / 8f));
                // At 22 m or less the patch is hidden and marked expired, so the next Tick
                // destroys it.
                if (nearest <= 22f) { p.Root.SetActive(false); p.End = Time.time; }
                for (int i = 0; i < p.Materials.Length; i++)
                    if (p.Materials[i])
                    {
                        // Scaling the saved baseline rather than the current colour keeps the fade
                        // from compounding.
                        Material m = p.Materials[i]; Color c = p.Colors[i]; c.a *= p.Opacity;
                        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
                        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", p.Emission[i] * p.Opacity);
                    }
                // Lights ramp to 1.6 over 1.2 s after spawn and follow Opacity; they flicker by up
                // to 8 percent, with a phase taken from each light's instance id so they do not
                // pulse together.
                foreach (Light light in p.Lights) if (light) light.intensity = 1.6f * Mathf.Clamp01((Time.time - p.Born) / 1.2f) * p.Opacity * (1 + 0.08f * Mathf.Sin(Time.time * 2 + light.GetInstanceID()));
                // Emission stops 3 s before End, so live particles can die out before the root is
                // destroyed.
                if (!p.Stopping && Time.time >= p.End - 3f)
                {
                    p.Stopping = true;
                    foreach (ParticleSystem ps in p.Root.GetComponentsInChildren<ParticleSystem>()) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
                // A patch counts as warming only while it still emits and the player is 30 m or
                // more from it.
                if (!p.Stopping && nearest >= 30f) warming = true;
            }
            // With no warming patch, the spawn timer is pulled in to at most one second from now,
            // cutting the 20 s wait short.
            if (!warming) NextFire = Mathf.Min(NextFire, Time.time + 1f);
            // Spawning also requires both ModConfig calls to pass; NextFire is set one second
            // ahead first, so a failed Spawn retries soon, while a successful one replaces it with
            // 20 s.
            if (Time.time >= NextFire && ModConfig.B("Visual.EnablePhantomSilhouettes") && ModConfig.F("Visual.MaxLocalPhantoms") > 0)
            {
                NextFire = Time.time + 1f;
                Spawn(player);
            }
            if (Time.time < NextWeapon) return;
            NextWeapon = Time.time + 0.4f;
            VisEquipment vis = player.GetComponent<VisEquipment>();
            if (!vis) return;

            GameObject right = Right.GetValue(vis) as GameObject;
            GameObject left = Left.GetValue(vis) as GameObject;
            // Skips the rebuild while both hand instances are unchanged and every emitter root is
            // alive and active; a single destroyed or hidden root forces a full rebuild.
            if (right == LastRight && left == LastLeft && Weapons.Count > 0 &&
                Weapons.TrueForAll(root => root && root.activeInHierarchy)) return;

            // Old emitters are always destroyed first; with no current weapon nothing is attached,
            // and because Weapons is then empty, the next check rebuilds again.
            ClearWeapons();
            LastRight = right; LastLeft = left;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon == null) return;
            // The right-hand instance gets the current weapon's data; the left one only gets
            // emitters for an item that is neither a shield nor a torch.
            if (right) Attach(right, weapon);

            ItemDrop.ItemData off = LeftItem.GetValue(player)as ItemDrop.ItemData;
            if (left && off != null && off.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield &&
                off.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
                Attach(left, off);
        }

        /// <summary>
        /// Clones the flames system of an item prefab looked up by name onto up to 8 visible mesh
        /// renderers of the held item, with one emitter root per renderer.
        /// </summary>
        private static void Attach(GameObject item, ItemDrop.ItemData data)
        {
            GameObject asset = ObjectDB.instance? ObjectDB.instance.GetItemPrefab("SwordGold_FrostFire"):null;
            if (!asset) return;
            ParticleSystem source = null;
            // Takes the first particle system named flames, including inactive ones.
            foreach (ParticleSystem ps in asset.GetComponentsInChildren<ParticleSystem>(true)) if (ps.name == "flames") { source = ps; break; }
            if (!source) return;
            List<Renderer> targets = new List<Renderer>();
            foreach (Renderer r in item.GetComponentsInChildren<Renderer>())
            {
                // Only enabled renderers on active objects with a mesh assigned qualify.
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (r is SkinnedMeshRenderer s ? s.sharedMesh :
                    r is MeshRenderer && r.GetComponent<MeshFilter>() &&
                    r.GetComponent<MeshFilter>().sharedMesh)
                {
                    targets.Add(r);
                }
                if (targets.Count == 8) break;
            }
            // Maintain the requested 150-particle aggregate coverage by dividing
            // it across geometry-local emitters.
            foreach (Renderer item_renderer in targets)
            {
                GameObject root = new GameObject("VM.Hel.FrostFireSurface");
                root.SetActive(false);
                root.transform.SetParent(item_renderer.transform, false);
                // Registered before geometry creation and removed again if that fails, so Weapons
                // keeps only roots that got emitters.
                Weapons.Add(root);
                WeaponEmissionGeometry geometry = WeaponEmissionGeometry.Create(root, item_renderer, data);
                if (!geometry) { Weapons.Remove(root); UnityEngine.Object.Destroy(root); continue; }
                // Tint index 0, with ground mode off.
                Copy(source, root.transform, Vector3.zero, Quaternion.identity, item_renderer, 0, false);
                foreach (ParticleSystem system in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // The copied object's default trigger layout is in its own
                    // bounds.  Reset it into the local weapon frame.
                    system.transform.localPosition = Vector3.zero;
                    system.transform.localRotation = Quaternion.identity;
                    system.transform.localScale = Vector3.one;
                    var shared = system.main;
                    // Local simulation keeps particles travelling with the weapon, and Shape
                    // scaling follows the renderer's scale.
                    shared.simulationSpace = ParticleSystemSimulationSpace.Local;
                    shared.scalingMode = ParticleSystemScalingMode.Shape;
                    shared.startDelay = 0f;
                    shared.startLifetime = new ParticleSystem.MinMaxCurve(0.75f, 1.1f);
                    shared.startSpeed = new ParticleSystem.MinMaxCurve(0.025f, 0.07f);
                    shared.gravityModifier = 0f; shared.startSize3D = false;
                    shared.startSize = new ParticleSystem.MinMaxCurve(0.20f, 0.38f);
                    shared.maxParticles = 120; shared.prewarm = false;
                    var velocity = system.velocityOverLifetime; velocity.enabled = false;
                    var force = system.forceOverLifetime; force.enabled = false;
                    var inherit = system.inheritVelocity; inherit.enabled = false;
                    var noise = system.noise; noise.enabled = false;
                    var emission = system.emission; emission.enabled = true;
                    // The total is split across renderers with a floor of 20 per second; 3
                    // renderers give 50 each, while 8 give 150/8 = 18.75, which is raised to 20.
                    emission.SetBursts(Array.Empty<ParticleSystem.Burst>()); emission.rateOverTime = Mathf.Max(20f, 150f / Mathf.Max(1, targets.Count)); emission.rateOverDistance = 0f;
                    var shape = system.shape; shape.enabled = true;
                    shape.position = Vector3.zero; shape.rotation = Vector3.zero;
                    shape.scale = Vector3.one;
                    shape.normalOffset = shape.randomPositionAmount = shape.randomDirectionAmount =
                        shape.sphericalDirectionAmount = 0f;
                    // Triangle sampling with random spawn spreads particles over the mesh surface
                    // that geometry.Bind supplies once the shape is reset.
                    shape.alignToDirection = false; shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
                    shape.useMeshColors = false; shape.useMeshMaterialIndex = false;
                    shape.meshSpawnMode = ParticleSystemShapeMultiModeValue.Random;
                    shape.texture = null;
                    geometry.Bind(system);
                    // Alpha rises from 0 to full over the first 15 percent of each particle's life
                    // and falls back to 0 by its end, while white keys let the start colour tint
                    // show through.
                    var colour = system.colorOverLifetime; colour.enabled = true;
                    colour.color = new Gradient
                    {
                        colorKeys = new[]
                        {
                            new GradientColorKey(Color.white, 0f),
                            new GradientColorKey(Color.white, 1f)
                        },
                        alphaKeys = new[]
                        {
                            new GradientAlphaKey(0f, 0f),
                            new GradientAlphaKey(1f, 0.15f),
                            new GradientAlphaKey(0f, 1f)
                        }
                    };
                }
                // The root is activated only after all setup, then every emitter is started with
                // its final settings.
                WeaponFxAdjustment.Attach(root, data, "Hel");
                root.SetActive(true);
                foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>()) ps.Play();
            }
        }
    }
}
