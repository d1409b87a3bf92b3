/*
 * Draws the hallucination layer for one trance type on the local client only. Tick runs the
 * simulation side: it builds shared assets on first use, rescans enemies on a timer and spawns
 * pooled events. LateTick runs the render side: it rebuilds a camera command buffer each frame,
 * draws outlines and watcher eyes for marked enemies, fades live events, feeds the afterimage pool
 * and tints the held weapon. All state is static and shared by both paths. Clear tears it all down
 * whenever the trance ends, the player dies or a render failure occurs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems
{
    internal static class HelPresentation
    {
        /// <summary>
        /// Reflection handle for the character's head transform, read once per new mark.
        /// </summary>
        static readonly FieldInfo HeadField = HarmonyLib.AccessTools.Field(typeof(Character), "m_head");
        /// <summary>
        /// Owns every material created here, including per-texture rune copies, so Clear can
        /// destroy them all in one pass.
        /// </summary>
        static readonly List<Material> Materials = new();
        static readonly List<Mark> Marks = new();
        static readonly List<Event> Events = new();
        static readonly List<HelPoseEcho> Echoes = new();
        /// <summary>
        /// Reusable overlap buffer; OverlapSphereNonAlloc stops at 128 hits, so colliders beyond
        /// that are silently ignored.
        /// </summary>
        static readonly Collider[] Nearby = new Collider[128];
        static readonly MaterialPropertyBlock Block = new();
        /// <summary>
        /// Game prefabs looked up by name in Ensure; spawners read from it and skip their effect
        /// when a name is absent.
        /// </summary>
        static readonly Dictionary<string, GameObject> Sources = new();
        static readonly Dictionary<string, Material> RuneMaterials = new();
        static Renderer[] WeaponParts = Array.Empty<Renderer>();
        static GameObject Root; static bool Faulted;
        static Material Outline, Eye, Spirit, Bird, Rune, Chain, WeaponAura;
        static Mesh Quad; static CommandBuffer Commands; static Camera View; static ParticleSystem Fog, WeaponMist;
        /// <summary>
        /// Overall effect strength: the trance potency scaled by the configured intensity, which is
        /// clamped to 0..1.
        /// </summary>
        static float Radiance => VisualFxLab.Potency * Mathf.Clamp01(ModConfig.F("Visual.HallucinationIntensity"));
        /// <summary>
        /// Falls linearly from 1 to 0 over the two seconds after any event starts; for example, one
        /// second after Start it reads 0.5.
        /// </summary>
        internal static float Pressure => Mathf.Clamp01((PressureUntil - Time.time) / 2);
        static float NextScan, NextEvent, NextBird, NextRune, NextChain, NextEcho;
        static float PressureUntil;
        static int RuneIndex, EchoIndex;
        static int EchoBudget;
        static float NextWeapon; static ItemDrop.ItemData Weapon;

        /// <summary>
        /// Deactivates a GameObject before destroying it, because Object.Destroy only takes effect
        /// at the end of the frame and the object would otherwise render once more.
        /// </summary>
        static void Destroy(UnityEngine.Object o) { if (o is GameObject g && g) g.SetActive(false); if (o) UnityEngine.Object.Destroy(o); }
        internal static void Clear()
        {
            // Resetting Faulted here means a failed presentation can retry after the next Clear
            // from Tick, which runs as soon as the trance is no longer active.
            Faulted = false;
            HelPlayerSkeleton.Clear();
            HelNativeFire.Clear();
            // The buffer must be detached from the camera before Release, or the camera keeps a
            // reference to a released buffer.
            if (View && Commands != null) View.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, Commands);
            Commands?.Release(); Commands = null; View = null;
            foreach (var e in Events) e.Native?.Dispose(); Events.Clear();
            foreach (var e in Echoes) e.Dispose(); Echoes.Clear();
            foreach (var m in Materials) Destroy(m); Materials.Clear(); RuneMaterials.Clear();
            Destroy(Root); Destroy(Quad); Root = null; Quad = null; WeaponMist = Fog = null; Marks.Clear(); Sources.Clear(); Weapon = null; WeaponParts = Array.Empty<Renderer>();
            // Zeroing every timer makes the first Tick after a restart scan and spawn immediately,
            // except chains, which Ensure delays again.
            NextWeapon = PressureUntil = NextEcho = NextChain = NextRune = NextBird = NextEvent = NextScan = 0; EchoIndex = 0;
        }
        /// <summary>
        /// Each material gets its mode, depth and colour up front and is registered in Materials so
        /// Clear destroys it.
        /// </summary>
        static Material Make(Shader shader, int mode, int depth, Color color)
        {
            var mat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            mat.SetFloat("_VMHMode", mode); mat.SetFloat("_VMHDepth", depth); mat.SetColor("_VMHColor", color); Materials.Add(mat); return mat;
        }
        /// <summary>
        /// Builds the shared assets once per session, and again after the root was destroyed from
        /// outside. It returns false without building while faulted or when the shader is missing
        /// or unsupported, so Tick simply does nothing that frame.
        /// </summary>
        static bool Ensure()
        {
            if (Faulted) return false;
            if (Root) return true;
            // A root destroyed from outside (a scene unload) leaves stale events, echoes and marks.
            if (!ReferenceEquals(Root, null)) Clear();
            var shader = FxBundle.Load<Shader>("Assets/HelSpectral.shader");
            if (!shader || !shader.isSupported) return false;
            Root = new GameObject("VM.Hel.LocalPresentation");
            Outline = Make(shader, 0, 8, new Color(1.5f, 1.1f, .25f, .25f)); Eye = Make(shader, 1, 8, Color.white);
            Spirit = Make(shader, 2, 4, new Color(.8f, 1, .45f, .2f)); Bird = Make(shader, 3, 4, new Color(.08f, .1f, .05f, .8f));
            Rune = Make(shader, 1, 4, new Color(1.2f, 1.15f, .45f, .4f)); Chain = Make(shader, 3, 4, new Color(.12f, .14f, .08f, .7f));
            WeaponAura = Make(shader, 2, 4, new Color(.3f, 1.1f, .45f, .18f)); Bird.SetFloat("_VMHDstBlend", (float)BlendMode.OneMinusSrcAlpha);
            Chain.SetFloat("_VMHDstBlend", (float)BlendMode.OneMinusSrcAlpha);
            Eye.SetTexture("_VMHTexture", FxAssets.Texture("VM_Hel_RevealEye_Concept_01") ?? VisualAssetCatalog.Texture("VM_Hel_RevealEye_Concept_01"));
            // Unit quad in the XY plane centred on the origin, shared by the watcher eyes and rune
            // inscriptions; transform scale sets their real size.
            Quad = new Mesh { name = "VM.Hel.Quad", vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) }, uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up }, triangles = new[] { 0, 2, 1, 0, 3, 2 } };
            Quad.RecalculateNormals(); Quad.RecalculateBounds();
            foreach (string n in new[] { "Ghost", "Crow", "Chain", "vfx_ground_fog" })
            {
                var p = ZNetScene.instance ? ZNetScene.instance.GetPrefab(n) : null; if (p) Sources[n] = p;
            }
            // The fallback only runs when a name was missing from the scene registry. Objects
            // whose scene is not valid belong to no loaded scene, so only asset copies are taken,
            // never live instances.
            if (Sources.Count < 4)
                foreach (var g in Resources.FindObjectsOfTypeAll<GameObject>())
                    if (!g.scene.IsValid() && (g.name == "Ghost" || g.name == "Crow" || g.name == "Chain" || g.name == "vfx_ground_fog") && !Sources.ContainsKey(g.name)) Sources[g.name] = g;
            foreach (var name in new[] { "Ghost", "Crow", "Chain", "vfx_ground_fog" }) Plugin.Log.LogInfo("Hel native source " + name + ": " + Sources.ContainsKey(name));
            if (Sources.TryGetValue("vfx_ground_fog", out var fog) && fog.GetComponentInChildren<ParticleSystem>(true) is ParticleSystem fogs)
                Fog = HelNativeVisual.CopyParticles(fogs, Root.transform, true);
            // Six pooled afterimages, reused round-robin by Capture.
            for (int i = 0; i < 6; i++) Echoes.Add(new HelPoseEcho(Root.transform, Spirit));
            // The first distant chain appears no sooner than six seconds after the assets are
            // built.
            NextChain = Time.time + 6;
            return true;
        }
        /// <summary>
        /// Creates a quad child under parent that renders with the given material.
        /// </summary>
        static GameObject Sprite(string name, Material material, Transform parent)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer)); go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = Quad; HelNativeVisual.Setup(go.GetComponent<MeshRenderer>(), material, 1); return go;
        }

        /// <summary>
        /// Called each frame with the current trance intensity. Clear runs whenever the trance is
        /// not active, so leaving the trance always frees everything.
        /// </summary>
        internal static void Tick(Player player, float intensity)
        {
            if (!player || player.IsDead() || intensity <= 0 || TranceScreenProfile.Current != TranceType.VisionOfHel) { Clear(); return; }
            if (!Camera.main || !Ensure()) return;
            HelNativeFire.Tick(player, intensity);
            // Rescans at most every 0.3 s, even if the configured pulse interval is shorter.
            if (Time.time >= NextScan) { NextScan = Time.time + Mathf.Max(.3f, ModConfig.F("HelVision.PulseInterval")); Scan(player); }
            if (Fog)
            {
                // Keeps the fog emitter on the ground six metres ahead of where the camera faces
                // horizontally. If no ground is found, it stays where it was.
                if (Ground(player.transform.position + Vector3.ProjectOnPlane(Camera.main.transform.forward, Vector3.up).normalized * 6, out var p)) Fog.transform.position = p + Vector3.up * .25f;
                var main = Fog.main; main.startColor = new Color(.62f, .7f, .4f, .16f * intensity);
            }
            // With phantoms disabled, every pooled event, including runes and chains, is hidden
            // and nothing new spawns this frame.
            if (!ModConfig.B("Visual.EnablePhantomSilhouettes") || ModConfig.F("Visual.MaxLocalPhantoms") < 1)
            { foreach (var e in Events) { e.Live = false; e.Root.SetActive(false); } return; }
            float rate = ModConfig.F("HelVision.PhantomRatePerMinute");
            // The int overload of Random.Range excludes its maximum, so the delay is 14..19
            // seconds divided by the rate; at 3 per minute a ghost is attempted every 4.7 to 6.3
            // s. A rate of zero still advances the timer but spawns nothing.
            if (Time.time >= NextEvent && intensity > 0) { NextEvent = Time.time + UnityEngine.Random.Range(14, 20) / Mathf.Max(1, rate); if (rate > 0) SpawnNative(player, false); }
            if (Time.time >= NextBird && intensity > 0) { NextBird = Time.time + UnityEngine.Random.Range(3.5f, 5.5f); if (rate > 0) SpawnNative(player, true); }
            // Rune attempts run roughly once a second. Room and the surface search decide whether
            // one actually appears.
            if (Time.time >= NextRune) { NextRune = Time.time + UnityEngine.Random.Range(.65f, 1.15f); SpawnRune(player); }
            // A failed chain spawn retries in three seconds. A successful one waits 32..39 s,
            // since the int range excludes 40.
            if (Time.time >= NextChain && intensity > 0) NextChain = Time.time + (SpawnChain(player) ? UnityEngine.Random.Range(32, 40) : 3);
        }

        /// <summary>
        /// Rebuilds the marked set. It keeps living enemies of the player within range scaled by
        /// potency, or at any distance when the loaded-aura option is set. When line of sight is
        /// required, it also drops any enemy hidden behind terrain or buildings. It keeps the
        /// nearest MaxMarkedEnemies, destroys marks that fell out of the set, and creates marks
        /// only for newcomers, so existing marks keep their smoothed state.
        /// </summary>
        static void Scan(Player player)
        {
            var found = new List<Character>();
            foreach (var c in Character.GetAllCharacters())
                if (c && c != player && !c.IsDead() && BaseAI.IsEnemy(player, c) && (ModConfig.B("HelVision.LoadedEnemyAuras") || Vector3.Distance(c.transform.position, player.transform.position) <= ModConfig.F("HelVision.Range") * VisualFxLab.Potency) && !(ModConfig.B("HelVision.RequireLineOfSight") && Physics.Linecast(player.GetCenterPoint(), c.GetCenterPoint(), LayerMask.GetMask("terrain", "static_solid", "piece"))))
                    found.Add(c);
            // Sorting by squared distance gives the same order as true distance without a square
            // root per comparison.
            found.Sort((a, b) => (a.transform.position - player.transform.position).sqrMagnitude.CompareTo((b.transform.position - player.transform.position).sqrMagnitude));
            int max = (int)ModConfig.F("HelVision.MaxMarkedEnemies");
            if (found.Count > max) found.RemoveRange(max, found.Count - max);
            for (int i = Marks.Count - 1; i >= 0; i--) if (!Marks[i].Target || !found.Contains(Marks[i].Target)) { Marks[i].Eye.SetActive(false); Destroy(Marks[i].Eye); Marks.RemoveAt(i); }
            foreach (var c in found)
                if (!Marks.Exists(m => m.Target == c))
                {
                    var eye = Sprite("VM.Hel.WatcherEye", Eye, Root.transform);
                    // The anchor starts already at head height so the eye does not slide in from
                    // the feet on its first frame.
                    Marks.Add(new Mark { Target = c, Head = HeadField?.GetValue(c) as Transform, Parts = BodyParts(c), Eye = eye, EyeRenderer = eye.GetComponent<Renderer>(), Previous = c.transform.position, Height = MarkerHeight(c), Anchor = c.transform.position + Vector3.up * MarkerHeight(c) });
                }
        }
        /// <summary>
        /// Picks at most the two largest skinned meshes, by vertex count, to outline. Meshes above
        /// 30000 vertices or with more than four submeshes are skipped to bound draw cost.
        /// </summary>
        static Renderer[] BodyParts(Character character)
        {
            var parts = new List<Renderer>();
            foreach (var r in character.GetComponentsInChildren<SkinnedMeshRenderer>())
                if (r.sharedMesh && r.sharedMesh.vertexCount <= 30000 && r.sharedMesh.subMeshCount <= 4) parts.Add(r);
            parts.Sort((a, b) => ((SkinnedMeshRenderer)b).sharedMesh.vertexCount.CompareTo(((SkinnedMeshRenderer)a).sharedMesh.vertexCount));
            if (parts.Count > 2) parts.RemoveRange(2, parts.Count - 2);
            return parts.ToArray();
        }
        /// <summary>
        /// Returns a pooled event of this kind that is not currently playing, or null when all of
        /// them are busy.
        /// </summary>
        static Event Available(int kind) { foreach (var e in Events) if (e.Kind == kind && !e.Live) return e; return null; }
        /// <summary>
        /// Admission check per kind: 0 ghost, 1 bird, 2 rune, 3 chain. Only one chain may be live.
        /// Runes are capped at seven live. Ghosts and birds together must stay under
        /// MaxLocalPhantoms clamped to 0..6, and there can be at most four ghosts and two birds.
        /// </summary>
        static bool Room(int kind)
        {
            int live = 0, same = 0; foreach (var e in Events) if (e.Live) { if (e.Kind == kind) same++; if (e.Kind != 3 && (e.Kind == 2) == (kind == 2)) live++; }
            return kind == 3 ? same == 0 : kind == 2 ? live < 7 : live < Mathf.Clamp((int)ModConfig.F("Visual.MaxLocalPhantoms"), 0, 6) && same < (kind == 0 ? 4 : 2);
        }
        /// <summary>
        /// Particles are stopped and cleared before Play so a reused event does not resume the
        /// previous run's particles.
        /// </summary>
        static void Start(Event e, Vector3 origin, float duration) { e.Live = true; e.Origin = origin; e.Start = Time.time; e.Duration = duration; e.Root.transform.position = origin; e.Root.SetActive(true); if (e.Native != null) foreach (var particle in e.Native.Particles) { particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); particle.Play(); } PressureUntil = Time.time + 2; }
        /// <summary>
        /// Casts from 25 m above pos down 70 m, so ground up to 45 m below is found. On a miss the
        /// output is the default hit point and must not be used.
        /// </summary>
        static bool Ground(Vector3 pos, out Vector3 ground) { bool ok = Physics.Raycast(pos + Vector3.up * 25, Vector3.down, out var hit, 70, LayerMask.GetMask("terrain", "static_solid", "piece")); ground = hit.point; return ok; }
        /// <summary>
        /// Spawns a ghost standing 20..33 m ahead and 4..9 m to one side, facing the player. A bird
        /// instead appears 14..23 m ahead and 15 m to one side, 5..8 m above ground. A bird flies
        /// at 6 m/s toward the other side, so over its 5.5 s it covers 33 m, crossing the view from
        /// 15 m on one side to 18 m on the other.
        /// </summary>
        static void SpawnNative(Player player, bool bird)
        {
            if (!Room(bird ? 1 : 0) || !Sources.TryGetValue(bird ? "Crow" : "Ghost", out var source)) return;
            int kind = bird ? 1 : 0; var e = Available(kind);
            // A new visual is made only when the pool has no idle event of this kind. It starts
            // inactive so it stays hidden until Start places it.
            if (e == null)
            {
                var visual = HelNativeVisual.Create(source, bird ? "crow_anim" : "Visual", bird ? "flying" : "Idle", bird ? Bird : Spirit, null);
                if (visual == null) return;
                visual.Root.transform.SetParent(Root.transform, false); visual.Root.SetActive(false);
                e = new Event { Root = visual.Root, Native = visual, Parts = visual.Renderers.ToArray(), Kind = kind }; Events.Add(e);
            }
            var forward = Vector3.ProjectOnPlane(Camera.main.transform.forward, Vector3.up).normalized;
            var side = Vector3.Cross(Vector3.up, forward); float direction = UnityEngine.Random.value < .5f ? -1 : 1;
            var p = player.transform.position + forward * UnityEngine.Random.Range(bird ? 14 : 20, bird ? 24 : 34) + side * direction * (bird ? 15 : UnityEngine.Random.Range(4, 10));
            // Spawning is abandoned if there is no ground under the point, so the pooled event
            // stays idle.
            if (!Ground(p, out var g)) return; p = g + Vector3.up * (bird ? UnityEngine.Random.Range(5, 9) : .1f);
            e.Velocity = bird ? -side * direction * 6 : Vector3.zero;
            e.Root.transform.rotation = Quaternion.LookRotation(bird ? -e.Velocity : Vector3.ProjectOnPlane(player.transform.position - p, Vector3.up));
            Start(e, p, bird ? 5.5f : 8); TranceAudio.OneShot(bird ? "VM_Hel_Crow" : "VM_Hel_GhostStep", .22f, true);
        }
        /// <summary>
        /// Looks for a steep face of a tree, or of an object whose root name mentions rock, stone
        /// or ruin, within 15 m. Character colliders are skipped. It starts at a random collider
        /// and examines at most 64, placing one inscription on the first surface that passes every
        /// check.
        /// </summary>
        static void SpawnRune(Player player)
        {
            if (!Room(2)) return; int n = Physics.OverlapSphereNonAlloc(player.transform.position, 15, Nearby, LayerMask.GetMask("Default", "static_solid", "piece"));
            // The random start rotates the choice among nearby surfaces. Max(1, n) keeps the
            // modulo defined when nothing was found, although the loop then never runs.
            int start = UnityEngine.Random.Range(0, Mathf.Max(1, n));
            for (int k = 0; k < Mathf.Min(n, 64); k++)
            {
                var col = Nearby[(k + start) % Mathf.Max(1, n)]; if (!col || col.GetComponentInParent<Character>()) continue;
                bool tree = col.GetComponentInParent<TreeBase>() != null; string root = col.transform.root.name.ToLowerInvariant();
                if (!tree && !root.Contains("rock") && !root.Contains("stone") && !root.Contains("ruin")) continue;
                // Aims at the player's chest height, clamped inside the collider's vertical
                // extent, so inscriptions appear at eye level on tall objects.
                var center = player.GetCenterPoint(); var target = col.bounds.center; target.y = Mathf.Clamp(center.y, col.bounds.min.y + .5f, col.bounds.max.y - .1f);
                // The hit face must be steep (|normal.y| at most 0.45), and no live rune may sit
                // within about 1.41 m, since the squared-distance limit is 2.
                if (!col.Raycast(new Ray(center, (target - center).normalized), out var hit, 20) || Mathf.Abs(hit.normal.y) > .45f || Events.Exists(other => other.Live && other.Kind == 2 && (other.Origin - hit.point).sqrMagnitude < 2)) continue;
                // The desired height is 85 percent of the object's height, clamped to 0.5..14 m.
                // FitRune shrinks it until the face can hold it.
                float height = FitRune(col, hit, Mathf.Clamp(col.bounds.size.y * .85f, .5f, 14)); if (height <= 0) continue;
                // Textures cycle through 01..04. One counter serves both tree and rock names, so
                // consecutive tree runes can skip numbers.
                string columnName = (tree ? "VM_Hel_TreeRuneColumn_" : "VM_Hel_RockRuneColumn_") + ((RuneIndex++ % 4) + 1).ToString("00");
                if (!RuneMaterials.TryGetValue(columnName, out var material))
                {
                    material = new Material(Rune); material.SetTexture("_VMHTexture", VisualAssetCatalog.Texture(columnName));
                    Materials.Add(material); RuneMaterials.Add(columnName, material);
                }
                var e = Available(2);
                if (e == null)
                {
                    var go = Sprite("VM.Hel.Inscription", material, Root.transform);
                    e = new Event { Root = go, Parts = new[] { go.GetComponent<Renderer>() }, Kind = 2 }; Events.Add(e);
                }
                e.Parts[0].sharedMaterial = material;
                // LookRotation aligns the quad's forward with the surface normal. The inscription
                // is a third as wide as it is tall.
                e.Root.transform.rotation = Quaternion.LookRotation(hit.normal, Vector3.up); e.Root.transform.localScale = new Vector3(height / 3, height, 1); e.Velocity = Vector3.zero;
                // The small push along the normal keeps the quad just in front of the surface
                // rather than depth-fighting with it.
                Start(e, hit.point + hit.normal * .045f, 10); return;
            }
        }
        /// <summary>
        /// Builds, once, two columns of 26 chain links from the game's chain model and places them
        /// 48 m ahead, sunk 2 m below the ground, for 28 s. It returns false when the slot is taken
        /// or the model is missing, which makes Tick retry sooner.
        /// </summary>
        static bool SpawnChain(Player player)
        {
            if (!Room(3) || !Sources.TryGetValue("Chain", out var source) || source.transform.Find("model")?.GetComponent<MeshFilter>() is not MeshFilter modelFilter || !modelFilter.sharedMesh) return false;
            var e = Available(3);
            if (e == null)
            {
                var go = new GameObject("VM.Hel.DistantChain"); go.transform.SetParent(Root.transform, false);
                var parts = new List<Renderer>();
                var size = modelFilter.sharedMesh.bounds.size;
                float longest = Mathf.Max(.01f, Mathf.Max(size.x, Mathf.Max(size.y, size.z)));
                // Whichever mesh axis is longest is turned to point up, so the links stack
                // lengthwise.
                var axis = size.y >= size.x && size.y >= size.z ? Vector3.up : size.x >= size.z ? Vector3.right : Vector3.forward;
                var orientation = Quaternion.FromToRotation(axis, Vector3.up);
                // Scales every link so its longest side is 5 m; links are then stepped 3.5 m apart
                // so neighbours overlap.
                float scale = 5f / longest;
                for (int side = 0; side < 2; side++) for (int i = 0; i < 26; i++)
                {
                    var part = new GameObject("Iron", typeof(MeshFilter), typeof(MeshRenderer)); part.transform.SetParent(go.transform, false);
                    // Every second link is turned 90 degrees about the vertical, so adjacent links
                    // interlock.
                    var rotation = Quaternion.AngleAxis(i % 2 * 90, Vector3.up) * orientation;
                    // Columns sit at x = -16 and +16, the second pushed 14 m deeper. Subtracting
                    // the rotated, scaled bounds centre puts each link's mesh centre on its slot
                    // even when the model's pivot is off-centre.
                    part.transform.localPosition = new Vector3(side == 0 ? -16 : 16, i * 3.5f, side == 0 ? 0 : 14) - rotation * (modelFilter.sharedMesh.bounds.center * scale);
                    part.transform.localScale = Vector3.one * scale; part.transform.localRotation = rotation;
                    part.GetComponent<MeshFilter>().sharedMesh = modelFilter.sharedMesh; var r = part.GetComponent<MeshRenderer>();
                    HelNativeVisual.Setup(r, Chain, modelFilter.sharedMesh.subMeshCount); parts.Add(r);
                }
                e = new Event { Root = go, Parts = parts.ToArray(), Kind = 3 }; Events.Add(e);
            }
            var forward = Vector3.ProjectOnPlane(Camera.main.transform.forward, Vector3.up).normalized;
            var p = player.transform.position + forward * 48; if (Ground(p, out var g)) p.y = g.y;
            e.Root.transform.rotation = Quaternion.LookRotation(forward); e.Velocity = Vector3.zero; Start(e, p + Vector3.down * 2, 28);
            Plugin.Log.LogInfo("Hel distant chains: 2 vertical columns, ~90 m tall, 48 m ahead, 28 s; reserved event slot"); return true;
        }
        /// <summary>
        /// Render-side entry point. Any exception tears the presentation down and sets Faulted
        /// after Clear, because Clear resets that flag. Ensure then refuses to rebuild until a
        /// later Clear from Tick.
        /// </summary>
        internal static void LateTick()
        {
            try { LateUpdateVisuals(); }
            catch (Exception e) { Clear(); Faulted = true; Plugin.Log.LogWarning("Hel presentation stopped after failure; reset on next trance: " + e); }
        }
        /// <summary>
        /// Runs after gameplay updates so marks and events follow this frame's positions. If Root
        /// was never built it does nothing.
        /// </summary>
        static void LateUpdateVisuals()
        {
            if (!Root) return;
            if (!Player.m_localPlayer || TranceScreenProfile.Current != TranceType.VisionOfHel || VisualFxLab.Intensity <= 0) { Clear(); return; }
            if (!Camera.main) return;
            // The command buffer belongs to one camera. When the main camera changes, it is moved
            // to the new one before drawing.
            if (View != Camera.main || Commands == null)
            {
                if (View && Commands != null) View.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, Commands);
                Commands?.Release(); View = Camera.main; Commands = new CommandBuffer { name = "VM.Hel.Revelation" };
                View.AddCommandBuffer(CameraEvent.AfterForwardAlpha, Commands);
            }
            // The buffer is refilled from scratch every frame, so only this frame's marks and
            // weapon are drawn.
            Commands.Clear();
            float radiance = Radiance;
            Outline.SetColor("_VMHColor", new Color(.95f, 3.1f, .75f, radiance * .6f)); Spirit.SetColor("_VMHColor", new Color(.65f, 2.5f, .85f, radiance * .38f));
            HelPlayerSkeleton.Update(Player.m_localPlayer, radiance);
            // Afterimages are captured at most every 0.4 s, with two echoes allowed per capture
            // frame across marks, events and the weapon.
            bool capture = Time.time >= NextEcho && ModConfig.B("Visual.EnableAfterimages");
            EchoBudget = capture ? 2 : 0; if (capture) NextEcho = Time.time + .4f;
            // Eye and outline draws below are recorded with fog switched off.
            Commands.DisableShaderKeyword("FOG_LINEAR");
            Commands.DisableShaderKeyword("FOG_EXP");
            Commands.DisableShaderKeyword("FOG_EXP2");

            foreach (var m in Marks)
            {
                if (!m.Target || m.Target.IsDead()) { m.Eye.SetActive(false); continue; }
                float distance = Vector3.Distance(Player.m_localPlayer.transform.position, m.Target.transform.position);
                // Frame-rate independent smoothing toward head height. At 60 fps it closes about
                // 15 percent of the gap each frame.
                m.Anchor = Vector3.Lerp(m.Anchor, m.Target.transform.position + Vector3.up * m.Height, 1 - Mathf.Exp(-10 * Time.deltaTime));
                var viewportPoint = View.WorldToViewportPoint(m.Anchor);
                bool onScreen = viewportPoint.z > 0 && viewportPoint.x >= 0 && viewportPoint.x <= 1 && viewportPoint.y >= 0 && viewportPoint.y <= 1;
                // Occlusion is retested only every 0.3 s per mark to limit linecasts.
                if (Time.time >= m.NextVisibility) { m.NextVisibility = Time.time + .3f; m.DirectlyVisible = !Physics.Linecast(View.transform.position, m.Target.GetCenterPoint(), LayerMask.GetMask("terrain", "static_solid", "piece", "Default"), QueryTriggerInteraction.Ignore); }
                // The eye fades out within a third of a second when the enemy is on screen and
                // unobstructed, and fades back in when it is hidden or off screen.
                m.Visibility = Mathf.MoveTowards(m.Visibility, onScreen && m.DirectlyVisible ? 0 : 1, Time.deltaTime * 3);
                // The eye's own renderer stays off, and the eye is drawn only through the command
                // buffer with this mark's property block.
                m.EyeRenderer.enabled = false;
                // The eye grows with distance; at 50 m it is 1.1 units, limited to 0.65..2.4.
                m.Eye.transform.position = m.Anchor; m.Eye.transform.rotation = View.transform.rotation; m.Eye.transform.localScale = Vector3.one * Mathf.Clamp(distance * .022f, .65f, 2.4f);
                Block.Clear(); Block.SetFloat("_VMHBlink", 1); Block.SetColor("_VMHColor", new Color(4.5f, 4.2f, 2.2f, radiance * m.Visibility * .9f));
                if (m.Visibility > 0) Commands.DrawMesh(Quad, m.Eye.transform.localToWorldMatrix, Eye, 0, 0, Block);
                foreach (var r in m.Parts) DrawNative(r, Outline);
                // An enemy between 3 and 18 m leaves an afterimage only after moving about 0.11 m,
                // since the squared threshold is 0.012, since its last one.
                if (capture && distance > 3 && distance < 18 && (m.Target.transform.position - m.Previous).sqrMagnitude > .012f) { Capture(m.Parts, 1.1f); m.Previous = m.Target.transform.position; }
            }
            // Draws recorded after this point, namely the weapon aura, use the scene's own fog
            // mode.
            if (RenderSettings.fog) Commands.EnableShaderKeyword(RenderSettings.fogMode == FogMode.Linear ? "FOG_LINEAR" : RenderSettings.fogMode == FogMode.Exponential ? "FOG_EXP" : "FOG_EXP2");
            foreach (var e in Events)
            {
                if (!e.Live) continue; float age = Time.time - e.Start;
                if (age >= e.Duration) { e.Live = false; e.Root.SetActive(false); continue; }
                // Fades in over the first 1.2 s and out over the last 1.4 s. For example, an 8 s
                // ghost at age 7 gives 0.71, which smooth-steps to about 0.8.
                float fade = Mathf.SmoothStep(0, 1, Mathf.Min(age / 1.2f, (e.Duration - age) / 1.4f));
                e.Root.transform.position = e.Origin + e.Velocity * age; e.Native?.Animate();
                // Ghosts keep turning to face the player horizontally while they live.
                if (e.Kind == 0) e.Root.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(Player.m_localPlayer.transform.position - e.Root.transform.position, Vector3.up));
                var tint = e.Kind == 1 ? new Color(.3f, .65f, .24f, fade * radiance * .85f) : e.Kind == 3 ? new Color(.65f, 1.5f, .48f, fade * VisualFxLab.Saturated(radiance * 2.2f)) : e.Kind == 0 ? new Color(.7f, 2.4f, 1.1f, fade * radiance * .8f) : new Color(5, 4.7f, 2.1f, fade * radiance * .85f);
                Block.Clear(); Block.SetColor("_VMHColor", tint); foreach (var r in e.Parts) if (r) r.SetPropertyBlock(Block);
                if (e.Native != null) foreach (var particle in e.Native.Particles) { var main = particle.main; main.startColor = new Color(.65f, 2f, .9f, .5f * fade * radiance); }
                // Birds leave afterimages throughout their flight. Ghosts only leave them in their
                // first and last two seconds.
                if (capture && (e.Kind == 1 || e.Kind == 0 && (age < 2 || e.Duration - age < 2))) Capture(e.Parts, e.Kind == 1 ? .7f : 1.7f);
            }
            UpdateWeapon(capture);
            // Each echo fades over its final 1.2 seconds.
            foreach (var e in Echoes) { Block.Clear(); Block.SetColor("_VMHColor", new Color(.4f, 1.65f, .55f, Mathf.Clamp01((e.End - Time.time) / 1.2f) * radiance * .3f)); e.Update(Block); }
        }
        /// <summary>
        /// Height above the feet for the watcher eye: the top of the outlined meshes, at least 0.9,
        /// plus 0.65.
        /// </summary>
        static float MarkerHeight(Character target)
        {
            float height = .9f;
            foreach (var r in BodyParts(target)) if (r && r.enabled) height = Mathf.Max(height, r.bounds.max.y - target.transform.position.y);
            return height + .65f;
        }
        /// <summary>
        /// Tries heights from desired downward by 20 percent steps until below 0.35; for example, 5
        /// m tries 5, 4, 3.2 and so on down to about 0.43. For each height it probes a
        /// three-by-three grid spanning the inscription, height/6 sideways and height/2 up and
        /// down. Every probe must hit the same collider within 0.6 m of the plane and be nearly
        /// parallel to it. The size must also not overlap another live rune. It returns 0 when
        /// nothing fits.
        /// </summary>
        static float FitRune(Collider surface, RaycastHit hit, float desired)
        {
            var right = Vector3.Cross(Vector3.up, hit.normal).normalized; var up = Vector3.Cross(hit.normal, right).normalized;
            for (float height = desired; height >= .35f; height *= .8f)
            {
                bool fits = true;
                for (int row = -1; row <= 1 && fits; row++) for (int column = -1; column <= 1; column++)
                {
                    var origin = hit.point + right * (column * height / 6) + up * (row * height / 2);
                    if (!surface.Raycast(new Ray(origin + hit.normal * .6f, -hit.normal), out var sample, 1.2f) || Vector3.Dot(sample.normal, hit.normal) < .85f || Mathf.Abs(Vector3.Dot(sample.point - origin, hit.normal)) > .1f) { fits = false; break; }
                }
                if (fits && !Events.Exists(other => other.Live && other.Kind == 2 && Vector3.Distance(other.Origin, hit.point) < (height + other.Root.transform.localScale.y) * .5f)) return height;
            }
            return 0;
        }
        static void DrawNative(Renderer r, Material material)
        {
            if (!r || !r.enabled || r.forceRenderingOff || !r.gameObject.activeInHierarchy) return;
            Mesh mesh = r is SkinnedMeshRenderer s ? s.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh; if (!mesh) return;
            // Submeshes are separate draw calls, so each one gets its own outline draw.
            for (int i = 0; i < mesh.subMeshCount; i++) Commands.DrawRenderer(r, material, i, 0);
        }
        /// <summary>
        /// Adds at most one echo per call, taking from the shared per-frame budget and overwriting
        /// the oldest slot in the ring of six. A part counts only if it actually rendered this
        /// frame.
        /// </summary>
        static void Capture(Renderer[] parts, float lifetime)
        {
            int created = 0;
            foreach (var part in parts)
            {
                if (created >= 1 || EchoBudget <= 0) break;
                if (part && part.enabled && part.gameObject.activeInHierarchy && part.isVisible && Echoes[EchoIndex % Echoes.Count].Capture(part, lifetime, Spirit, false)) { EchoIndex++; created++; EchoBudget--; }
            }
        }
        /// <summary>
        /// True when the transform or any ancestor is one of this mod's own objects, so they are
        /// not tinted as part of the weapon.
        /// </summary>
        static bool IsLocalEffect(Transform transform)
        {
            for (var current = transform; current; current = current.parent) if (current.name.StartsWith("VM.") || current.name == "Attack surface emitter") return true;
            return false;
        }
        /// <summary>
        /// Refreshes the held-weapon renderer list every 0.5 s, but rebuilds it only when the
        /// weapon changes or the list is empty. It keeps a small smoke emitter on the first part,
        /// draws the aura over every part, and leaves afterimages while attacking on capture
        /// frames.
        /// </summary>
        static void UpdateWeapon(bool snapshot)
        {
            var player = Player.m_localPlayer;
            if (Time.time >= NextWeapon)
            {
                NextWeapon = Time.time + .5f; var weapon = player.GetCurrentWeapon();
                if (weapon != Weapon || WeaponParts.Length == 0)
                {
                    Weapon = weapon; var list = new List<Renderer>();
                    var equipment = player.GetComponent<VisEquipment>();
                    if (equipment)
                    {
                        if (equipment.m_rightHand) list.AddRange(equipment.m_rightHand.GetComponentsInChildren<Renderer>());
                        if (equipment.m_leftHand) list.AddRange(equipment.m_leftHand.GetComponentsInChildren<Renderer>());
                    }
                    // Only mesh and skinned renderers are kept, since DrawNative can only find a
                    // mesh on those.
                    list.RemoveAll(r => !r || r.forceRenderingOff || (r is not MeshRenderer && r is not SkinnedMeshRenderer) || IsLocalEffect(r.transform));
                    WeaponParts = list.ToArray();
                }
            }
            if (WeaponParts.Length > 0 && Weapon != null)
            {
                // The mist is copied once from the ghost prefab's smoke and scaled down to a faint
                // wisp of at most 12 particles.
                if (!WeaponMist && Sources.TryGetValue("Ghost", out var source) && source.transform.Find("Visual/black_smoke")?.GetComponent<ParticleSystem>() is ParticleSystem mist)
                {
                    WeaponMist = HelNativeVisual.CopyParticles(mist, Root.transform, false);
                    var main = WeaponMist.main; main.startSize = .16f; main.startLifetime = .65f; main.startSpeed = .03f; main.maxParticles = 12; var emission = WeaponMist.emission; emission.rateOverTime = 4; var shape = WeaponMist.shape; shape.scale = Vector3.one * .12f;
                }
                if (WeaponMist && WeaponParts[0]) { WeaponMist.gameObject.SetActive(true); WeaponMist.transform.position = WeaponParts[0].bounds.center; var main = WeaponMist.main; main.startColor = new Color(.8f, .9f, .45f, Radiance * .16f); }
            } else if (WeaponMist) WeaponMist.gameObject.SetActive(false);
            WeaponAura.SetColor("_VMHColor", new Color(.3f, 1.1f, .45f, .18f * VisualFxLab.Potency)); foreach (var r in WeaponParts) DrawNative(r, WeaponAura);
            if (snapshot && player.InAttack()) Capture(WeaponParts, .45f);
        }
        /// <summary>
        /// Per-enemy state. Previous is where the last afterimage was taken, Anchor is the smoothed
        /// eye position, and Visibility is the eye's fade from 0 to 1.
        /// </summary>
        private sealed class Mark { internal Character Target; internal Transform Head; internal Renderer[] Parts; internal GameObject Eye; internal Renderer EyeRenderer; internal Vector3 Previous; internal float NextVisibility, Height, Visibility; internal bool DirectlyVisible; internal Vector3 Anchor; }
        /// <summary>
        /// A pooled spawned effect. Kind uses the same numbering as Room, and Origin plus Velocity
        /// times age gives its position while Live.
        /// </summary>
        private sealed class Event { internal GameObject Root; internal HelNativeVisual Native; internal Renderer[] Parts; internal Vector3 Origin, Velocity; internal float Start, Duration; internal int Kind; internal bool Live; }
    }
}
