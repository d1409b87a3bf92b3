/*
 * Drives the local-only visuals of the Eitr overload trance: screen-shader uniforms, rupture and
 * cast flashes, particle systems that follow the player, and pooled phantom props (rune and
 * fracture quads, mushroom clusters, deer, root illusions). Tick is the per-frame entry point: it
 * builds everything lazily through Ensure, spawns props on timers scaled by the overload ratio,
 * then fades, animates and retires every active slot. Rupture and CastPulse only stamp times and
 * flags that the next Tick and Screen read. All state is static and shared; Clear tears it down
 * and runs whenever the trance ends, the player is gone, or an exception is caught.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingMushrooms;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems
{
    internal static class EitrPresentation
    {
        /// <summary>
        /// Parent of every created object, so destroying it in Clear also destroys the copied
        /// particle systems, arcs and slot objects under it.
        /// </summary>
        private static GameObject Root;
        private static Mesh Quad;
        private static Material Body;
        /// <summary>
        /// Order matters: index 0 is the body material, 1–8 the rune materials, 9–13 the fracture
        /// materials and 14 the arc material, matching the fixed offsets in Rune and Fracture.
        /// </summary>
        private static readonly List<Material> Materials = new List<Material>();
        /// <summary>
        /// Pool of every prop ever activated; inactive entries are reused by Free instead of being
        /// destroyed.
        /// </summary>
        private static readonly List<Slot> Slots = new List<Slot>();
        private static readonly Dictionary<string, GameObject> Sources = new Dictionary<string, GameObject>();
        /// <summary>
        /// One shared property block, cleared and refilled before each SetPropertyBlock call.
        /// </summary>
        private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
        private static ParticleSystem Leak;
        private static readonly List<ParticleSystem> Ambient = new List<ParticleSystem>();
        private static readonly List<ParticleSystem> Discharge = new List<ParticleSystem>();
        private static readonly List<LineRenderer> Arcs = new List<LineRenderer>();
        private static bool PendingDischarge;
        private static Vector3 RupturePoint;
        /// <summary>
        /// Starting at -100 keeps Burst and Pulse at zero until Rupture or CastPulse sets a real
        /// time.
        /// </summary>
        private static float RuptureAt = -100f;
        private static float CastAt = -100f;
        private static bool Faulted;
        private static float NextMark, NextWorld, NextRoot;
        /// <summary>
        /// Blend from 0 (night) to 1 (day); eased toward DayTarget in Tick and read by Tint and
        /// Screen.
        /// </summary>
        internal static float Day;
        /// <summary>
        /// ClusterBudget is rolled once per Ensure; the two Primed counters track the up-front
        /// spawns Tick makes before the timed spawning takes over.
        /// </summary>
        private static int ClusterBudget, PrimedClusters, PrimedFractures;
        /// <summary>
        /// Index 0 is the default species for clusters; the others are picked only for every third
        /// cluster in Manifest.
        /// </summary>
        private static readonly string[] Fungi = new[]
        {
            "Pickable_Mushroom_Magecap","Pickable_Mushroom_JotunPuffs","Pickable_Mushroom_yellow","Pickable_Mushroom_blue","MushroomBzerker"
        };

        /// <summary>
        /// Lerps between two HDR colors by Day, so the whole trance shifts hue through the day;
        /// alpha is clamped to 0–1 while the RGB stays above 1.
        /// </summary>
        internal static Color Tint(float alpha = 1f)
        {
            Color color = Color.Lerp(new Color(1.6f, 0.35f, 3f), new Color(0.22f, 1.1f, 3f), Day);
            color.a = Mathf.Clamp01(alpha);
            return color;
        }
        /// <summary>
        /// Uses the preview slider while the effects lab preview is on, otherwise the overload
        /// ratio of the current effect state, or 0 when there is none.
        /// </summary>
        internal static float Ratio => VisualFxLab.Preview ? PreviewOverload : MushroomEffectManager.State == null ? 0 : EitrOverloadSystem.Ratio(MushroomEffectManager.State);
        /// <summary>
        /// Falls linearly from 1 at the rupture to 0 after 1.5 seconds; 0.75 s after Rupture it
        /// reads 0.5.
        /// </summary>
        internal static float Burst => Mathf.Clamp01(1f - (Time.time - RuptureAt) / 1.5f);
        /// <summary>
        /// Same shape as Burst over 0.55 seconds, used to spike the leak emission after a cast.
        /// </summary>
        internal static float Pulse => Mathf.Clamp01(1f - (Time.time - CastAt) / .55f);
        internal static void CastPulse() { CastAt = Time.time; }

        /// <summary>
        /// Only records the rupture; the discharge particles are replayed on the next Tick through
        /// PendingDischarge.
        /// </summary>
        internal static void Rupture()
        {
            PendingDischarge = true;
            RuptureAt = Time.time;
            // Captured once so the discharge and expanding arcs stay centered where the rupture
            // happened even as the player moves.
            RupturePoint = Player.m_localPlayer ? Player.m_localPlayer.GetCenterPoint() : Vector3.zero;
            if (Leak) Leak.Emit(24);
            // Burst marks need the pooled quad and materials, so they are placed only when Ensure
            // has already built Root; each call can fill one of the four kind-4 slots.
            if (Root && Player.m_localPlayer) for (int i = 0; i < 4; i++) PlaceMark(Player.m_localPlayer, 1, true);
            TranceAudio.EitrRupture();
        }

        /// <summary>
        /// Releases everything Ensure and the spawners built and resets timers, so the next Tick
        /// rebuilds from scratch with a fresh cluster budget.
        /// </summary>
        internal static void Clear()
        {
            foreach (Slot slot in Slots)
            {
                if (slot.Native != null) slot.Native.Dispose();
                foreach (HelNativeVisual member in slot.Cluster) member.Dispose();
            }
            Slots.Clear();
            // Deactivated first because Destroy takes effect only at the end of the frame; the
            // lists below just drop references to children destroyed with Root.
            if (Root) { Root.SetActive(false); UnityEngine.Object.Destroy(Root); }
            if (Quad) UnityEngine.Object.Destroy(Quad);
            foreach (Material material in Materials) if (material) UnityEngine.Object.Destroy(material);
            Materials.Clear(); Sources.Clear(); Arcs.Clear(); Ambient.Clear(); Discharge.Clear();
            PendingDischarge = false;
            EitrRootVariants.Clear(); EitrAuras.Clear();
            EitrEcho.Clear(); EitrRefraction.Clear();
            Root = null; Quad = null; Body = null; Leak = null;
            // Resetting Faulted here is what lets a faulted trance try again once Tick sees the
            // trance end.
            Faulted = false; NextRoot = NextWorld = NextMark = 0; RuptureAt = CastAt = -100f;
        }

        /// <summary>
        /// Every material is registered in Materials so Clear can destroy it; a missing shader
        /// throws, which Tick's catch turns into a faulted state.
        /// </summary>
        private static Material Make(string texture = null, bool body = false)
        {
            Shader shader = FxBundle.Load<Shader>("Assets/EitrArcane.shader");
            if (!shader) throw new InvalidOperationException("Eitr shader missing");
            Material material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            material.SetFloat("_EitrMode", body ? 1 : 0);
            if (texture != null) material.SetTexture("_EitrTex", VisualAssetCatalog.Texture(texture));
            Materials.Add(material);
            return material;
        }
        /// <summary>
        /// Wraps any index onto the eight rune materials at slots 1–8; for example index 10 maps to
        /// Materials[3].
        /// </summary>
        private static Material Rune(int index) { return Materials[1 + index % 8]; }
        private static Material Fracture(int index) { return Materials[9 + index % 5]; }

        /// <summary>
        /// Returns false while faulted, true once Root exists, otherwise builds all shared
        /// resources in one pass; the Make calls must keep this order to match the Materials
        /// indices.
        /// </summary>
        private static bool Ensure()
        {
            if (Faulted) return false;
            if (Root) return true;
            Root = new GameObject("VM.Eitr.LocalArcanum");
            Body = Make(null, true);
            int first = Mathf.RoundToInt(ModConfig.F("EitrVisual.MinClusters")), last = Mathf.RoundToInt(ModConfig.F("EitrVisual.MaxClusters"));
            // Integer Random.Range excludes its upper bound, hence the +1; bounds are swapped if
            // configured backwards, so min 2, max 4 yields 2, 3 or 4 clusters.
            ClusterBudget = UnityEngine.Random.Range(Mathf.Min(first, last), Mathf.Max(first, last) + 1);
            PrimedClusters = PrimedFractures = 0;
            Day = DayTarget();
            for (int i = 1; i <= 8; i++) Make($"VM_Eitr_Rune_{i:00}");
            for (int i = 1; i <= 5; i++) Make($"VM_Eitr_Fracture_{i:00}");
            Mesh quad = new Mesh();
            quad.name = "VM.Eitr.Quad";
            // A unit quad centered on the origin in the XY plane, so its face points along local Z
            // and LookRotation(normal) lays it flat against a surface.
            quad.vertices = new[] { new Vector3(-.5f,-.5f,0), new Vector3(.5f,-.5f,0), new Vector3(.5f,.5f,0), new Vector3(-.5f,.5f,0) };
            quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            Quad = quad;
            Quad.RecalculateNormals(); Quad.RecalculateBounds();

            foreach (string prefabName in new[] { "Greydwarf_Root", "MushroomMagecap", "MushroomBzerker", "piece_magetable", "piece_magetable_ext2", "Deer", "Pickable_Mushroom_Magecap", "Pickable_Mushroom_JotunPuffs", "Pickable_Mushroom_yellow", "Pickable_Mushroom_blue", "vfx_lightningstaff_fire", "fx_lightningweapon_hit", "vfx_Potion_eitr_minor" })
            {
                // Looks the name up as a scene prefab first, then as an item prefab; names found
                // in neither are simply absent from Sources and their effects are skipped.
                GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
                if (!prefab && ObjectDB.instance) prefab = ObjectDB.instance.GetItemPrefab(prefabName);
                if (prefab) Sources[prefabName] = prefab;
            }
            if (Sources.TryGetValue("piece_magetable", out GameObject magetable))
            {
                ParticleSystem drips = magetable.transform.Find("Effects/drips")?.GetComponent<ParticleSystem>();
                if (drips)
                {
                    // Copies the table's drip particles as the leak around the player, resized and
                    // capped at 48 particles.
                    Leak = HelNativeVisual.CopyParticles(drips, Root.transform, false);
                    ParticleSystem.MainModule main = Leak.main;
                    main.maxParticles = 48; main.startSize = .16f; main.startLifetime = 1.3f;
                    ParticleSystem.ShapeModule shape = Leak.shape; shape.scale = new Vector3(.6f, 1.4f, .6f);
                }
            }
            if (Sources.TryGetValue("piece_magetable_ext2", out GameObject extension))
            {
                ParticleSystem flame = extension.transform.Find("new/flames/flare")?.GetComponent<ParticleSystem>();
                if (flame)
                {
                    // Three copies of the flame flare become slow ambient motes spread over a
                    // 14×5×14 box.
                    for (int i = 0; i < 3; i++)
                    {
                        ParticleSystem motes = HelNativeVisual.CopyParticles(flame, Root.transform, false);
                        ParticleSystem.MainModule main = motes.main;
                        main.maxParticles = 40; main.startLifetime = new ParticleSystem.MinMaxCurve(2f, 4f);
                        main.startSize = new ParticleSystem.MinMaxCurve(.07f, .2f);
                        ParticleSystem.ShapeModule shape = motes.shape; shape.scale = new Vector3(14, 5, 14);
                        Ambient.Add(motes);
                    }
                }
            }
            if (Sources.TryGetValue("vfx_Potion_eitr_minor", out GameObject potion))
                foreach (string branch in new[] { "trails", "flakes" })
                {
                    ParticleSystem source = potion.transform.Find(branch)?.GetComponent<ParticleSystem>();
                    if (!source) continue;
                    ParticleSystem mist = HelNativeVisual.CopyParticles(source, Root.transform, false);
                    ParticleSystem.MainModule main = mist.main;
                    main.maxParticles = 32; main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4); main.startSize = new ParticleSystem.MinMaxCurve(.08f, .25f);
                    ParticleSystem.ShapeModule shape = mist.shape; shape.scale = new Vector3(18, 6, 18);
                    Ambient.Add(mist);
                }

            // The shockwave becomes a non-moving expanding ring and the hit sparks a fast
            // shrinking spray; both stay silent until a rupture.
            AddDischarge("vfx_lightningstaff_fire", "shockwave", true);
            AddDischarge("fx_lightningweapon_hit", "Sparks", false);
            // A separate material in mode 2 shared by all three arcs, so the SetColor in Tick
            // tints them together.
            Material arcMaterial = Make();
            arcMaterial.SetFloat("_EitrMode", 2);
            arcMaterial.SetColor("_EitrColor", new Color(.4f, 1.5f, 2f, .75f));
            for (int i = 0; i < 3; i++)
            {
                GameObject arc = new GameObject("VM.Eitr.RuptureArc");
                arc.transform.SetParent(Root.transform, false);
                LineRenderer line = arc.AddComponent<LineRenderer>();
                line.sharedMaterial = arcMaterial; line.positionCount = 9; line.useWorldSpace = true;
                line.startWidth = .075f; line.endWidth = .015f; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.enabled = false;
                Arcs.Add(line);
            }
            // Delays the first world prop by 1 s and the first root illusion by 2 s; NextMark
            // stays 0, so a mark is placed on the first Tick.
            NextWorld = Time.time + 1f; NextRoot = Time.time + 2f;
            Plugin.Log.LogInfo($"Eitr Arcanum initialized: native sources {Sources.Count}; bounded local visuals");
            return true;
        }

        /// <summary>
        /// Emission rate is zeroed and looping disabled, so these systems emit only through the
        /// explicit Emit in Tick. Ring: 8 particles, speed 0, size 3–6 growing from 0.15× to 2×;
        /// sparks: 56 particles at 5–11 speed shrinking from 1× to 0.
        /// </summary>
        private static void AddDischarge(string prefabName, string branch, bool ring)
        {
            if (!Sources.TryGetValue(prefabName, out GameObject prefab)) return;
            ParticleSystem source = prefab.transform.Find(branch)?.GetComponent<ParticleSystem>();
            if (!source) return;
            ParticleSystem particles = HelNativeVisual.CopyParticles(source, Root.transform, false);
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.loop = false;
            main.maxParticles = ring ? 8 : 56;
            main.startLifetime = new ParticleSystem.MinMaxCurve(.45f, 1.2f);
            main.startSpeed = ring ? new ParticleSystem.MinMaxCurve(0) : new ParticleSystem.MinMaxCurve(5, 11);
            main.startSize = ring ? new ParticleSystem.MinMaxCurve(3, 6) : new ParticleSystem.MinMaxCurve(.12f, .3f);
            main.startColor = new Color(.5f, 1.6f, 3f, .85f);
            ParticleSystem.ShapeModule shape = particles.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = .4f;
            ParticleSystem.EmissionModule emission = particles.emission; emission.rateOverTime = 0;
            ParticleSystem.SizeOverLifetimeModule size = particles.sizeOverLifetime; size.enabled = true; size.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, ring ? .15f : 1, 1, ring ? 2 : 0));
            Discharge.Add(particles);
        }

        /// <summary>
        /// Counts active slots of the kind and refuses when the count reaches the cap; otherwise
        /// returns the last inactive slot of that kind or a new Slot, which enters Slots only when
        /// Activate runs.
        /// </summary>
        private static Slot Free(int kind, int cap)
        {
            int count = 0; Slot reusable = null;
            foreach (Slot slot in Slots)
                if (slot.Kind == kind)
                {
                    if (slot.Root.activeSelf) count++;
                    else reusable = slot;
                }
            if (count >= cap) return null;
            return reusable ?? new Slot { Kind = kind };
        }

        /// <summary>
        /// Stores the rest pose and timing used by Tick, and clears the color and reveal before
        /// activation so a reused slot never shows its previous look.
        /// </summary>
        private static void Activate(Slot s, Vector3 point, Quaternion rotation, float scale, float duration)
        {
            s.Root.transform.SetPositionAndRotation(point, rotation);
            s.Root.transform.localScale = Vector3.one * scale;
            s.Position = point; s.Rotation = rotation; s.Scale = scale;
            s.Born = Time.time; s.Life = duration;
            Block.Clear(); Block.SetColor("_EitrColor", Color.clear); Block.SetFloat("_EitrReveal", 0);
            foreach (Renderer r in s.Parts) if (r) r.SetPropertyBlock(Block);
            s.Root.SetActive(true);
            if (!Slots.Contains(s)) Slots.Add(s);
        }

        /// <summary>
        /// Casts from 20 units above the point straight down for 50 units, so it finds surfaces
        /// from 20 above to 30 below; on a miss the output is unusable and callers must check the
        /// result.
        /// </summary>
        private static bool Ground(Vector3 point, out Vector3 ground)
        {
            bool hit = Physics.Raycast(point + Vector3.up * 20, Vector3.down, out RaycastHit result, 50, LayerMask.GetMask("terrain", "static_solid", "piece"));
            ground = result.point;
            return hit;
        }

        /// <summary>
        /// kind 0 places a rune, kind 1 a fracture; burst places one of up to four kind-4 flashes
        /// at the feet. Runes are capped by MaxRunes, fractures by MaxFractures.
        /// </summary>
        private static void PlaceMark(Player player, int kind, bool burst = false)
        {
            Slot s = Free(burst ? 4 : kind, burst ? 4 : kind == 0 ? Mathf.RoundToInt(ModConfig.F("EitrVisual.MaxRunes")) : Mathf.RoundToInt(ModConfig.F("EitrVisual.MaxFractures")));
            if (s == null) return;
            Camera cam = Camera.main;
            if (!cam) return;
            Vector3 point, normal; bool floating = false;
            // The camera's forward direction with up to 0.8 of random jitter, so marks appear
            // roughly where the player looks.
            Vector3 direction = (cam.transform.forward + UnityEngine.Random.insideUnitSphere * .8f).normalized;
            // Hits on characters are rejected; a surface hit is lifted 0.035 along its normal so
            // the quad sits just off the surface.
            if (burst) { point = player.transform.position + Vector3.up * .2f; normal = Vector3.up; }
            else if (Physics.Raycast(player.GetCenterPoint(), direction, out RaycastHit hit, 22, LayerMask.GetMask("terrain", "static_solid", "piece", "Default")) && !hit.collider.GetComponentInParent<Character>()) { point = hit.point + hit.normal * .035f; normal = hit.normal; }
            else if (kind == 0 || UnityEngine.Random.value < .1f) { floating = true; point = player.GetCenterPoint() + direction * UnityEngine.Random.Range(5, 13); normal = Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0) * Vector3.forward; }
            else { if (!Ground(player.transform.position + Vector3.ProjectOnPlane(direction, Vector3.up) * UnityEngine.Random.Range(4, 12), out point)) return; point += Vector3.up * .04f; normal = Vector3.up; }

            // A slot's quad object is built once and kept; only its material, pose and timing
            // change when it is reused.
            if (!s.Root)
            {
                s.Root = new GameObject("VM.Eitr." + (kind == 0 ? "Rune" : "Fracture"), typeof(MeshFilter), typeof(MeshRenderer));
                s.Root.transform.SetParent(Root.transform, false);
                s.Root.GetComponent<MeshFilter>().sharedMesh = Quad;
                s.Parts = new[] { s.Root.GetComponent<MeshRenderer>() };
            }
            // Only runes bob in Tick; a fracture placed in the air stays still.
            s.Floating = floating && kind == 0;
            Material material = kind == 0 ? Rune(UnityEngine.Random.Range(0, 8)) : Fracture(UnityEngine.Random.Range(0, 5));
            HelNativeVisual.Setup(s.Parts[0], material, 1);
            // Burst flashes start at scale 0.5 for 1.5 s; runes use 0.7–1.7 and fractures 1.5–3.8,
            // living 18–33 s (integer range).
            Activate(s, point, Quaternion.LookRotation(normal) * Quaternion.AngleAxis(UnityEngine.Random.Range(0, 360), Vector3.forward), burst ? .5f : kind == 0 ? UnityEngine.Random.Range(.7f, 1.7f) : UnityEngine.Random.Range(1.5f, 3.8f), burst ? 1.5f : UnityEngine.Random.Range(18, 34));
            // The kind is overwritten after Free because the shape and material came from the
            // fracture path.
            if (burst) { s.Kind = 4; return; }
            Texture texture = material.GetTexture("_EitrTex");
            // Widens X by the texture aspect; a 512×256 texture at scale 2 gives (4, 2, 2).
            if (texture) s.Root.transform.localScale = new Vector3(s.Scale * texture.width / texture.height, s.Scale, s.Scale);
        }

        /// <summary>
        /// kind 2 spawns a fungal cluster, 3 a deer, 5 a copy of the magetable extension, all
        /// sharing the MaxLocalPhantoms limit, which is itself capped at 8.
        /// </summary>
        private static void Manifest(Player player, int kind)
        {
            int phantoms = 0;
            foreach (Slot slot in Slots) if (slot.Root.activeSelf && slot.Kind is 2 or 3 or 5) phantoms++;
            if (phantoms >= Mathf.Min(8, Mathf.Max(0, Mathf.FloorToInt(ModConfig.F("Visual.MaxLocalPhantoms"))))) return;
            // Separate per-kind caps: deer by MaxAnimals, clusters by the rolled ClusterBudget,
            // kind 5 by two.
            int cap = kind == 3 ? Mathf.RoundToInt(ModConfig.F("EitrVisual.MaxAnimals")) : kind == 2 ? ClusterBudget : 2;
            Slot s = Free(kind, cap);
            if (s == null) return;
            string name = kind == 2 ? (UnityEngine.Random.value < .7f ? "MushroomMagecap" : "MushroomBzerker") : kind == 3 ? "Deer" : "piece_magetable_ext2";
            if (!Sources.TryGetValue(name, out GameObject prefab)) return;
            Vector3 direction = Vector3.ProjectOnPlane(Camera.main.transform.forward, Vector3.up).normalized;
            // Places the prop 9–18 units ahead along the flattened camera forward and up to 8
            // units to either side.
            Vector3 point = player.transform.position + direction * UnityEngine.Random.Range(9, 19) + Camera.main.transform.right * UnityEngine.Random.Range(-8, 8);
            if (!Ground(point, out point)) return;
            // Built only the first time a slot is used; a reused cluster keeps its members and
            // species and is just moved and re-timed.
            if (!s.Root)
            {
                if (kind == 2)
                {
                    s.Root = new GameObject("VM.Eitr.FungalCluster");
                    s.Root.transform.SetParent(Root.transform, false);
                    List<Renderer> ownedRenderers = new List<Renderer>();
                    // Counts clusters already pooled, which excludes this new slot; when that
                    // count mod 3 is 2 (the third, sixth, …) a random non-default species is
                    // chosen, otherwise index 0.
                    int speciesIndex = Slots.FindAll(entry => entry.Kind == 2).Count % 3 == 2 ? UnityEngine.Random.Range(1, Fungi.Length) : 0;
                    int minMembers = Mathf.RoundToInt(ModConfig.F("EitrVisual.MinMembers")), maxMembers = Mathf.RoundToInt(ModConfig.F("EitrVisual.MaxMembers"));
                    int membersToSpawn = UnityEngine.Random.Range(Mathf.Min(minMembers, maxMembers), Mathf.Max(minMembers, maxMembers) + 1);
                    for (int member = 0; member < membersToSpawn; member++)
                    {
                        string source = Fungi[speciesIndex];
                        if (!Sources.TryGetValue(source, out GameObject fungus)) continue;
                        HelNativeVisual native = HelNativeVisual.Create(fungus, source == "MushroomBzerker" ? "attach" : "visual", null, Body);
                        // Only the default species gets a second try using the MushroomMagecap
                        // prefab when the first copy is missing or has no renderers.
                        if ((native == null || native.Renderers.Count == 0) && speciesIndex == 0 && Sources.TryGetValue("MushroomMagecap", out GameObject magecap))
                        { native?.Dispose(); native = HelNativeVisual.Create(magecap, "attach", null, Body); }
                        if (native == null) continue;
                        native.Root.transform.SetParent(s.Root.transform, false);
                        Vector2 offset = UnityEngine.Random.insideUnitCircle * UnityEngine.Random.Range(.5f, 2.6f);
                        native.Root.transform.localPosition = new Vector3(offset.x, 0, offset.y);
                        native.Root.transform.localRotation = Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0);
                        float roll = UnityEngine.Random.value;
                        // 30% of members are small (0.4–0.85), 50% medium (0.9–1.8) and 20% large
                        // (2.8–5.5), scattered up to 2.6 units from the cluster center.
                        native.Root.transform.localScale = Vector3.one * (roll < .3f ? UnityEngine.Random.Range(.4f, .85f) : roll < .8f ? UnityEngine.Random.Range(.9f, 1.8f) : UnityEngine.Random.Range(2.8f, 5.5f));
                        s.Cluster.Add(native); ownedRenderers.AddRange(native.Renderers);
                    }
                    s.Parts = ownedRenderers.ToArray();
                    Plugin.Log.LogInfo($"Eitr cluster: {Fungi[speciesIndex]}; members={s.Cluster.Count}; renderers={s.Parts.Length}");
                }
                else
                {
                    // A failed copy leaves the slot without a Root; a new slot is simply dropped
                    // because Activate never runs.
                    s.Native = HelNativeVisual.Create(prefab, kind == 3 ? "Visual" : "new/high", kind == 3 ? "DIdle 1" : null, Body);
                    if (s.Native == null) return;
                    s.Root = s.Native.Root;
                    s.Root.transform.SetParent(Root.transform, false);
                    s.Parts = s.Native.Renderers.ToArray();
                    if (kind == 3) s.Gaze = new EitrDeerGaze(s.Root.transform);
                    // Every antler renderer except the one named "Antlers 01" is hidden on the
                    // deer copy.
                    if (kind == 3) foreach (Renderer renderer in s.Parts) if (renderer.name.Contains("Antlers") && renderer.name != "Antlers 01") renderer.enabled = false;
                }
            }
            Vector3 toPlayer = Vector3.ProjectOnPlane(player.transform.position - point, Vector3.up);
            // Deer turn to face the player unless within 0.1 units horizontally; lifetimes are
            // 18–29 s for deer, 45–74 s for clusters and 26 s otherwise.
            Activate(s, point, kind == 3 && toPlayer.sqrMagnitude > .01f ? Quaternion.LookRotation(toPlayer) : Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0), 1, kind == 3 ? UnityEngine.Random.Range(18, 30) : kind == 2 ? UnityEngine.Random.Range(45, 75) : 26);
            foreach (HelNativeVisual fungus in s.Cluster)
                if (Ground(fungus.Root.transform.position, out Vector3 fungusGround)) fungus.Root.transform.position = fungusGround;
        }

        /// <summary>
        /// Places one root illusion within ±65° of the camera direction at 17–28 units, using the
        /// next variant from EitrRootVariants when one is given.
        /// </summary>
        private static void ManifestRoot(Player player)
        {
            int visible = 0;
            foreach (Slot existing in Slots) if (existing.Kind >= 6 && existing.Root.activeSelf) visible++;
            if (visible >= Mathf.RoundToInt(ModConfig.F("EitrVisual.MaxRootIllusions"))) return;

            string root = "Greydwarf_Root";
            if (!Sources.TryGetValue(root, out GameObject rootPrefab)) return;
            Slot slot = Free(6, Mathf.RoundToInt(ModConfig.F("EitrVisual.MaxRootIllusions")));
            if (slot == null) return;
            Camera cam = Camera.main;
            if (!cam) return;
            Vector3 forward = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
            Vector3 point = player.transform.position + Quaternion.Euler(0, UnityEngine.Random.Range(-65f, 65f), 0) * forward * UnityEngine.Random.Range(17f, 28f);
            if (!Ground(point, out point)) return;
            EitrRootVariants.Variant variant = EitrRootVariants.Next();
            // Unlike clusters, a reused root slot disposes its old copy so every activation builds
            // a fresh object from the current variant.
            if (slot.Native != null) { slot.Native.Dispose(); slot.Native = null; slot.Root = null; }
            slot.Native = HelNativeVisual.Create(variant != null ? variant.Source : rootPrefab, "default", null, Body);
            // A slot that cannot produce renderers is removed from the pool so it is not counted
            // or reused.
            if (slot.Native == null || slot.Native.Renderers.Count == 0) { slot.Native?.Dispose(); Slots.Remove(slot); return; }
            slot.Root = slot.Native.Root;
            slot.Root.name = "VM.Eitr." + root;
            slot.Root.transform.SetParent(Root.transform, false);
            slot.Parts = slot.Native.Renderers.ToArray();
            Activate(slot, point, Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0) * (variant != null ? variant.Rotation : Quaternion.identity), variant != null ? 1 : UnityEngine.Random.Range(1.1f, 2), UnityEngine.Random.Range(32f, 48f));
            // A variant's own scale replaces the random 1.1–2 scale applied by Activate.
            if (variant != null) slot.Root.transform.localScale = variant.Scale;
            // Bounds are read after the final scale so the measured bottom is accurate.
            Bounds bounds = slot.Parts[0].bounds; foreach (Renderer renderer in slot.Parts) bounds.Encapsulate(renderer.bounds);
            // Shifts the object so its lowest renderer bound sits 0.15 below the ground point; if
            // the bottom is 3 units above the point, it moves down 3.15.
            slot.Root.transform.position += Vector3.up * (point.y - bounds.min.y - .15f);
        }

        /// <summary>
        /// Called each frame with the trance intensity; any failure is caught, clears everything
        /// and blocks rebuilding until the trance ends.
        /// </summary>
        internal static void Tick(Player player, float intensity)
        {
            // Every exit condition runs Clear, which is also what resets Faulted for the next
            // trance.
            if (!player || player.IsDead() || intensity <= 0 || TranceScreenProfile.Current != TranceType.EitrOverload) { Clear(); return; }
            try
            {
                if (!Camera.main || !Ensure()) return;
                float ratio = Ratio;
                Day = Mathf.MoveTowards(Day, DayTarget(), Time.deltaTime * .3f);
                EitrEcho.Tick(intensity);
                bool visuals = ModConfig.B("Visual.EnablePhantomSilhouettes") && ModConfig.F("Visual.MaxLocalPhantoms") > 0;
                // Priming spends one spawn per Tick: clusters first until the budget is used, then
                // three fractures; the counters advance even when the spawn places nothing.
                if (visuals && PrimedClusters < ClusterBudget && (!VisualFxLab.Preview || PreviewMushrooms)) { Manifest(player, 2); PrimedClusters++; }
                else if (visuals && PrimedFractures < 3 && (!VisualFxLab.Preview || PreviewMarks)) { PlaceMark(player, 1, false); PrimedFractures++; }
                // A rupture is consumed exactly once; stopping and clearing first means repeated
                // ruptures restart the effect instead of stacking.
                if (PendingDischarge)
                {
                    PendingDischarge = false;
                    if (visuals)
                        foreach (ParticleSystem discharge in Discharge)
                        {
                            discharge.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                            discharge.transform.position = RupturePoint;
                            ParticleSystem.MainModule main = discharge.main;
                            main.startColor = Tint(.85f);
                            // Fires each system's whole capacity at once: 8 ring particles and 56
                            // sparks.
                            discharge.Play(); discharge.Emit(discharge.main.maxParticles);
                        }
                }
                if (!visuals) foreach (ParticleSystem discharge in Discharge) discharge.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                // The interval shrinks from 3 s at ratio 0 to 0.55 s at ratio 1 (1.775 s at 0.5);
                // the chance of a fracture instead of a rune is ratio × 0.5.
                if (visuals && (!VisualFxLab.Preview || PreviewMarks) && Time.time >= NextMark) { NextMark = Time.time + Mathf.Lerp(3, .55f, ratio) / (VisualFxLab.Preview ? Mathf.Max(.1f, PreviewRuneDensity) : 1); PlaceMark(player, UnityEngine.Random.value < ratio * .5f ? 1 : 0); }
                if (visuals && Time.time >= NextWorld)
                {
                    NextWorld = Time.time + Mathf.Lerp(4f, 1.5f, ratio);
                    // Kind 5 is tried first, then deer; at ratio 0.8 the odds are 30% kind 5, 21%
                    // deer and 49% cluster, while below 0.5 only clusters are spawned.
                    int kind = ratio >= .75f && UnityEngine.Random.value < .3f ? 5 : ratio >= .5f && UnityEngine.Random.value < .3f ? 3 : 2;
                    if ((kind == 2 && (!VisualFxLab.Preview || PreviewMushrooms)) || kind == 3 && (!VisualFxLab.Preview || PreviewAnimals) || kind == 5) Manifest(player, kind);
                }
                if (visuals && Time.time >= NextRoot) { NextRoot = Time.time + 5; ManifestRoot(player); }

                // Lifecycle pass over every active slot: bob, expire, fade, tint and animate.
                foreach (Slot s in Slots)
                {
                    if (!s.Root.activeSelf) continue;
                    float age = Time.time - s.Born;
                    if (s.Floating)
                    {
                        // Offsetting the phase by the birth time keeps runes created at different
                        // moments out of step.
                        float phase = age + s.Born * .37f;
                        s.Root.transform.position = s.Position + Vector3.up * (Mathf.Sin(phase * .8f) * .32f) + s.Rotation * Vector3.right * (Mathf.Sin(phase * .47f) * .16f);
                        s.Root.transform.rotation = s.Rotation * Quaternion.Euler(Mathf.Sin(phase * .6f) * 7, Mathf.Sin(phase * .43f) * 9, Mathf.Sin(phase * .35f) * 6);
                    }
                    if (age >= s.Life || !visuals) { s.Root.SetActive(false); continue; }
                    // Smoothstepped fade-in over 3.2 s and fade-out over the last 3.5 s, using the
                    // smaller of the two; at age 1.6 of a 20 s life the ramp value is 0.5.
                    float alpha = Mathf.SmoothStep(0, 1, Mathf.Clamp01(Mathf.Min(age / 3.2f, (s.Life - age) / 3.5f)));
                    float distance = Vector3.Distance(player.transform.position, s.Position);
                    float range = ModConfig.F("EitrVisual.ViewDistance");
                    alpha *= TranceMath.EitrDistanceFade(distance, range);
                    // Burst flashes ignore the fades: alpha falls linearly to 0 while scale grows
                    // from 0.5 to 18.5 over 1.5 s.
                    if (s.Kind == 4) { alpha = 1 - age / s.Life; s.Root.transform.localScale = Vector3.one * (.5f + age * 12); }
                    Block.Clear(); Block.SetColor("_EitrColor", Tint(alpha * intensity * (.4f + ratio * .5f)));
                    Block.SetFloat("_EitrReveal", s.Kind == 4 ? 1 : Mathf.Clamp01(age / 3.2f)); Block.SetFloat("_EitrFloating", s.Floating ? 1 : 0);
                    bool visible = false;
                    // Beyond ViewDistance renderers are forced off but still receive the block;
                    // visibility counts only enabled renderers the camera reports as visible.
                    foreach (Renderer r in s.Parts) if (r) { r.SetPropertyBlock(Block); if (r.enabled && r.isVisible) visible = true; r.forceRenderingOff = distance >= range; }
                    // Animation and gaze run only for slots on screen and in range; Restore runs
                    // before Animate and Apply after it.
                    if (visible && distance < range) { s.Gaze?.Restore(); s.Native?.Animate(); s.Gaze?.Apply(player.GetCenterPoint()); }
                }
                for (int i = 0; i < Arcs.Count; i++)
                {
                    LineRenderer line = Arcs[i]; line.enabled = visuals && Burst > 0;
                    if (!line.enabled) continue;
                    // Radius grows from 0.5 at the rupture to 9.5 as Burst reaches 0.
                    float radius = (1 - Burst) * 9 + .5f;
                    for (int j = 0; j < 9; j++)
                    {
                        // Each arc spans 0.9 radians, and the three arcs are offset by 2.0944
                        // radians (120°) so they ring the rupture point evenly.
                        float angle = j / 8f * .9f + i * 2.0944f;
                        float wobble = radius * (1 + .08f * Mathf.Sin(j * 7 + i));
                        line.SetPosition(j, RupturePoint + new Vector3(Mathf.Cos(angle) * wobble, Mathf.Sin(j * 3 + i) * .4f, Mathf.Sin(angle) * wobble));
                    }
                    line.sharedMaterial.SetColor("_EitrColor", Tint(.75f));
                    line.startColor = line.endColor = new Color(1, 1, 1, Burst * intensity);
                }
                for (int i = 0; i < Ambient.Count; i++)
                {
                    ParticleSystem particles = Ambient[i]; particles.gameObject.SetActive(visuals);
                    // Spreads the ambient systems around the player at 2.4 radian steps, 3 units
                    // out, each 0.55 higher than the last.
                    particles.transform.position = player.transform.position + new Vector3(Mathf.Cos(i * 2.4f) * 3, 1 + i * .55f, Mathf.Sin(i * 2.4f) * 3);
                    ParticleSystem.MainModule main = particles.main; main.startColor = Tint(.55f);
                    ParticleSystem.EmissionModule emission = particles.emission; emission.rateOverTime = (4 + ratio * 8) * intensity;
                }
                if (Leak)
                {
                    Leak.gameObject.SetActive(visuals); Leak.transform.position = player.GetCenterPoint();
                    ParticleSystem.MainModule main = Leak.main; main.startColor = Tint((.3f + ratio * .55f) * intensity);
                    // A cast adds up to 20 particles per second for 0.55 s; right after a cast at
                    // ratio 0.5 the rate is 2 + 7 + 20 = 29.
                    ParticleSystem.EmissionModule emission = Leak.emission; emission.rateOverTime = 2 + ratio * 14 + Pulse * 20;
                }
            }
            catch (Exception exception) { Clear(); Faulted = true; Plugin.Log.LogWarning("Eitr presentation stopped until next trance: " + exception); }
        }

        /// <summary>
        /// Maps the day fraction to a 0–1 day weight: full day between 0.30 and 0.70, night at or
        /// beyond 0.24 and 0.76, smoothstepped between; with no EnvMan it assumes midday.
        /// </summary>
        private static float DayTarget()
        {
            float fraction = EnvMan.instance ? EnvMan.instance.GetDayFraction() : .5f;
            return Mathf.SmoothStep(0, 1, Mathf.Clamp01((.26f - Mathf.Abs(fraction - .5f)) / .06f));
        }

        /// <summary>
        /// Pushes the screen-effect uniforms every call; when the trance is inactive the effect
        /// uniforms are zeroed before returning, so the material stays neutral.
        /// </summary>
        internal static void Screen(Material material, Camera camera)
        {
            bool active = TranceScreenProfile.Current == TranceType.EitrOverload;
            // Strength is 0.65 + Ratio × 0.85 + Burst × 2, so Ratio 0.5 with no burst gives 1.075,
            // scaled by the preview refraction slider in preview mode.
            material.SetFloat("_EitrCrystal", active && ModConfig.B("Visual.EnableScreenDistortion") ? (.65f + Ratio * .85f + Burst * 2f) * (VisualFxLab.Preview ? PreviewRefraction : 1) : 0);
            material.SetFloat("_EitrSky", 0);
            material.SetFloat("_EitrAtmosphere", active && ModConfig.B("Visual.EnableColorGrading") ? 1 : 0);
            material.SetFloat("_EitrCharge", active ? Ratio : 0); material.SetFloat("_EitrBurst", active ? Burst : 0);
            if (!active) return;
            EitrRefraction.Apply(material, camera);
            material.SetFloat("_EitrDay", Day);
            material.SetVector("_EitrCelestial", EnvMan.instance ? -EnvMan.instance.GetSunDirection() : Vector3.up);
            // The aspect is taken from the solar texture and falls back to 0.5 when it is not
            // loaded.
            Texture2D skyDay = VisualAssetCatalog.Texture("VM_Eitr_SkyCircle_Day_Solar"); material.SetFloat("_EitrSkyAspect", skyDay ? (float)skyDay.width / skyDay.height : .5f);
            material.SetTexture("_EitrSolar", VisualAssetCatalog.Texture("VM_Eitr_SkyCircle_Day_Solar")); material.SetTexture("_EitrLunar", VisualAssetCatalog.Texture("VM_Eitr_SkyCircle_Night_Lunar"));
            // The camera matrices are set every frame because they change as the camera moves.
            material.SetMatrix("_EitrViewToWorld", camera.cameraToWorldMatrix);
            material.SetMatrix("_EitrInvProjection", camera.projectionMatrix.inverse);
        }
        internal static float PreviewOverload = .5f;
        internal static float PreviewRefraction = 1f, PreviewSkyOpacity = 1f, PreviewRuneDensity = 1f;
        internal static bool PreviewSky = true, PreviewMarks = true, PreviewMushrooms = true, PreviewAnimals = true;
        /// <summary>
        /// One pooled prop. Kind: 0 rune, 1 fracture, 2 fungal cluster, 3 deer, 4 burst flash, 5
        /// magetable extension copy, 6 root illusion. Clusters own their Cluster members; kinds 3,
        /// 5 and 6 own one Native. Position and Rotation keep the rest pose that bobbing offsets
        /// from.
        /// </summary>
        private sealed class Slot
        {
            internal GameObject Root; internal Renderer[] Parts; internal EitrDeerGaze Gaze; internal HelNativeVisual Native; internal bool Floating;
            internal Quaternion Rotation; internal int Kind; internal float Born, Life; internal Vector3 Position; internal float Scale;
            internal readonly List<HelNativeVisual> Cluster = new List<HelNativeVisual>();
        }
    }
}
