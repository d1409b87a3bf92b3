/*
 * Runs a local-only visual layer while the VisionOfHel trance is active. It outlines nearby
 * hostile characters and hangs a blinking eye over each one. It spawns timed effects (ghosts,
 * crows, rune inscriptions on rocks and trees, distant chains) and records short afterimages. Tick
 * runs the scan and spawn timers and builds the shared static state through Ensure. LateTick then
 * positions, fades and draws everything once per frame, recording outline draws into a camera
 * command buffer. Effect objects are pooled in Events by kind and reused once they are no longer
 * Live; Clear tears all of it down whenever the trance, player or intensity conditions fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VikingMushrooms.Model;
using UnityEngine; using UnityEngine.Rendering;
using HarmonyLib;
namespace VikingMushrooms.Systems;
internal static class HelPresentation
{
    /// <summary>
    /// Per-enemy state kept by Scan. Previous is the target position at its last afterimage, so a
    /// standing target is not captured again.
    /// </summary>
    private sealed class Mark { internal Character Target; internal Transform Head; internal Renderer[] Parts; internal GameObject Eye; internal Vector3 Previous; }
    /// <summary>
    /// A pooled effect. Kind is 0 for ghost, 1 for crow, 2 for rune inscription and 3 for chain.
    /// Position is Origin + Velocity × time since Start. Native is null for inscriptions and
    /// chains.
    /// </summary>
    private sealed class Event { internal GameObject Root; internal HelNativeVisual Native; internal Renderer[] Parts; internal Vector3 Origin, Velocity; internal float Start, Duration; internal int Kind; internal bool Live; }
    /// <summary>
    /// Reflection lookup of Character's m_head. It may be null, which is why Scan reads it with ?.
    /// and MarkerPoint falls back to renderer bounds.
    /// </summary>
    private static readonly FieldInfo HeadField = AccessTools.Field(typeof(Character), "m_head");
    /// <summary>
    /// Every material created here, including per-texture rune copies. Clear destroys all of them.
    /// </summary>
    private static readonly List<Material> Materials = [];
    private static readonly List<Mark> Marks = [];
    private static readonly List<Event> Events = [];
    private static readonly List<HelPoseEcho> Echoes = [];
    /// <summary>
    /// Reused result buffer for OverlapSphereNonAlloc in SpawnRune. Hits beyond 128 are not
    /// returned.
    /// </summary>
    private static readonly Collider[] Nearby = new Collider[128];
    /// <summary>
    /// Shared property block. It is cleared before each use so a colour or blink value set for one
    /// renderer does not carry over to the next.
    /// </summary>
    private static readonly MaterialPropertyBlock Block = new();
    /// <summary>
    /// Prefab templates keyed by name ("Ghost", "Crow", "Chain", "vfx_ground_fog"), filled once per
    /// Ensure.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Sources = [];
    private static readonly Dictionary<string, Material> RuneMaterials = [];
    /// <summary>
    /// Goes from 1 down to 0 over the two seconds before PressureUntil. Start sets PressureUntil to
    /// now + 2, so Pressure is 1 right after a spawn and 0.5 one second later.
    /// </summary>
    internal static float Pressure => Mathf.Clamp01((PressureUntil - Time.time) / 2f);
    private static GameObject Root; private static bool Faulted; private static Material Outline, Eye, Spirit, Bird, Rune, Chain;
    private static Mesh Quad; private static CommandBuffer Commands; private static Camera View; private static ParticleSystem Fog;
    /// <summary>
    /// Timers compared with Time.time. Zero makes each one fire on the first Tick after Clear.
    /// </summary>
    private static float NextScan, NextEvent, NextBird, NextRune, NextChain, NextEcho, PressureUntil;
    /// <summary>
    /// EchoIndex walks the Echoes ring. EchoBudget is the number of captures still allowed this
    /// frame.
    /// </summary>
    private static int RuneIndex, EchoIndex, EchoBudget;
    private static float NextWeapon; private static ItemDrop.ItemData Weapon; private static Renderer[] WeaponParts = [];
    private static ParticleSystem WeaponMist;

    /// <summary>
    /// Object.Destroy takes effect only at the end of the frame, so a GameObject is deactivated
    /// first to vanish at once. Unity's null check skips objects that are missing or already
    /// destroyed.
    /// </summary>
    private static void Destroy(UnityEngine.Object o)
    {
        if (o is GameObject g && g) g.SetActive(false);
        if (o) UnityEngine.Object.Destroy(o);
    }
    /// <summary>
    /// Also resets Faulted, so a fault lasts only until the next teardown caused by Tick or
    /// LateUpdateVisuals.
    /// </summary>
    internal static void Clear()
    {
        Faulted = false;
        HelPlayerSkeleton.Clear();
        // The buffer is detached from the camera before it is released, so the camera never keeps
        // a released buffer.
        if (View && Commands != null) View.RemoveCommandBuffer(CameraEvent.AfterForwardOpaque, Commands);
        Commands?.Release(); Commands = null; View = null;
        foreach (Event e in Events) e.Native?.Dispose();
        Events.Clear(); foreach (HelPoseEcho e in Echoes) e.Dispose(); Echoes.Clear();
        // RuneMaterials only indexes materials already in Materials, so clearing the dictionary is
        // enough.
        foreach (Material m in Materials) Destroy(m); Materials.Clear(); RuneMaterials.Clear();
        // Destroying Root also removes what is parented to it: mark eyes, pooled event objects,
        // fog and weapon mist.
        Destroy(Root); Destroy(Quad); Root = null; Quad = null; WeaponMist = null; Fog = null;
        // Zeroing the timers makes scan, spawns and weapon refresh run immediately after the next
        // Ensure. NextChain is the exception, because Ensure pushes it back.
        Marks.Clear(); Sources.Clear(); Weapon = null; WeaponParts = []; NextWeapon = PressureUntil = NextEcho = NextChain = NextRune = NextBird = NextEvent = NextScan = 0f;
        EchoIndex = 0;
    }
    /// <summary>
    /// One material per effect style. Every style uses the same shader and differs only in the
    /// mode, depth and colour properties. Each material is registered for teardown.
    /// </summary>
    private static Material Make(Shader shader, int mode, int depth, Color color)
    {
        Material m = new(shader) { hideFlags = HideFlags.HideAndDontSave };
        m.SetFloat("_VMHMode", mode); m.SetFloat("_VMHDepth", depth); m.SetColor("_VMHColor", color);
        Materials.Add(m); return m;
    }
    /// <summary>
    /// Builds the shared state once. It returns false while Faulted, or when the shader is missing
    /// or unsupported; in that case Root stays null and the build is retried on every Tick.
    /// </summary>
    private static bool Ensure()
    {
        if (Faulted) return false;
        // Unity's bool on Root is false both when Root was never built and when it was destroyed.
        // The next check uses ReferenceEquals to tell those two cases apart.
        if (Root) return true;
        // A root destroyed from outside (a scene unload) leaves stale events, echoes and marks.
        if (!ReferenceEquals(Root, null)) Clear();
        Shader shader = FxBundle.Load<Shader>("Assets/HelSpectral.shader");
        if (!shader || !shader.isSupported) return false;
        Root = new("VM.Hel.LocalPresentation");
        Outline = Make(shader, 0, 8, new(1.5f, 1.1f, .25f, .25f)); Eye = Make(shader, 1, 8, Color.white);
        Spirit = Make(shader, 2, 4, new(0.8f, 1f, .45f, .2f)); Bird = Make(shader, 3, 4, new(.08f, .1f, .05f, .8f));
        Rune = Make(shader, 1, 4, new(1.2f, 1.15f, .45f, .4f)); Chain = Make(shader, 3, 4, new(.12f, .14f, .08f, .7f));
        // Only Bird and Chain get OneMinusSrcAlpha as destination blend; the other materials keep
        // the shader's own blending.
        Bird.SetFloat("_VMHDstBlend", (float)BlendMode.OneMinusSrcAlpha); Chain.SetFloat("_VMHDstBlend", (float)BlendMode.OneMinusSrcAlpha);
        Eye.SetTexture("_VMHTexture", VisualAssetCatalog.Texture("VM_Hel_RevealEye_Concept_01"));
        // A 1×1 quad centred on its origin, so localScale gives its world size directly (SpawnRune
        // relies on this).
        Quad = new() { name = "VM.Hel.Quad", vertices = [new(-.5f, -.5f, 0f), new(.5f, -.5f, 0f), new(.5f, .5f, 0f), new(-.5f, .5f, 0f)],
            uv = [Vector2.zero, Vector2.right, Vector2.one, Vector2.up], triangles = [0, 2, 1, 0, 3, 2] };
        Quad.RecalculateNormals(); Quad.RecalculateBounds();
        // Prefabs registered with ZNetScene are preferred when it exists.
        foreach (string name in (string[])["Ghost", "Crow", "Chain", "vfx_ground_fog"])
        {
            GameObject asset = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (asset) Sources[name] = asset;
        }
        // Fallback for names not found above. It searches every loaded GameObject and keeps only
        // those with no valid scene, that is prefabs and assets rather than placed instances.
        // Entries that already exist are never overwritten.
        if (Sources.Count < 4)
            foreach (var asset in Resources.FindObjectsOfTypeAll<GameObject>())
                if (!asset.scene.IsValid() && (asset.name == "Ghost" || asset.name == "Crow" || asset.name == "Chain" || asset.name == "vfx_ground_fog")
                    && !Sources.ContainsKey(asset.name)) Sources[asset.name] = asset;
        foreach (string name in (string[])["Ghost", "Crow", "Chain", "vfx_ground_fog"])
            Plugin.Log.LogInfo("Hel native source " + name + ": " + Sources.ContainsKey(name));
        // Fog is a copy of the ground-fog particles, parented to Root, so Clear removes it.
        if (Sources.TryGetValue("vfx_ground_fog", out GameObject fog))
        {
            ParticleSystem source = fog.GetComponentInChildren<ParticleSystem>(true);
            if (source) Fog = HelNativeVisual.CopyParticles(source, Root.transform, true);
        }
        // Six echoes form a ring that Capture fills in turn through EchoIndex.
        for (int i = 0; i < 6; i++) Echoes.Add(new(Root.transform, Spirit));
        // The first chain comes no sooner than six seconds after the build.
        NextChain = Time.time + 6f; return true;
    }
    /// <summary>
    /// Creates a quad billboard with the given material, parented to parent in local space.
    /// </summary>
    private static GameObject Sprite(string name, Material material, Transform parent)
    {
        GameObject g = new(name, typeof(MeshFilter), typeof(MeshRenderer)); g.transform.SetParent(parent, false);
        g.GetComponent<MeshFilter>().sharedMesh = Quad; HelNativeVisual.Setup(g.GetComponent<MeshRenderer>(), material, 1); return g;
    }
    /// <summary>
    /// Per-frame driver. A failed player, trance or intensity check tears everything down. A
    /// missing camera or a failed Ensure only skips this frame.
    /// </summary>
    internal static void Tick(Player player, float intensity)
    {
        if (!player || player.IsDead() || intensity <= 0f || TranceScreenProfile.Current != TranceType.VisionOfHel) { Clear(); return; }
        if (!Camera.main || !Ensure()) return;
        // The scan interval never drops below 0.3 s, whatever the config says.
        if (Time.time >= NextScan) { NextScan = Time.time + Mathf.Max(.3f, ModConfig.F("HelVision.PulseInterval")); Scan(player); }
        if (Fog)
        {
            // The fog is placed 6 m ahead along the camera's horizontal forward, 0.25 m above the
            // ground. When the camera looks straight up or down the projected direction is zero,
            // so the point lands on the player.
            if (Ground(player.transform.position + Vector3.ProjectOnPlane(Camera.main.transform.forward, Vector3.up).normalized * 6f, out Vector3 fogGround))
                Fog.transform.position = fogGround + Vector3.up * 0.25f;
            var fogMain = Fog.main; fogMain.startColor = new Color(.62f, .7f, .4f, .16f * intensity);
        }
        // With phantoms disabled or a maximum below 1, every event is hidden. The return also
        // skips rune and chain spawning.
        if (!ModConfig.B("Visual.EnablePhantomSilhouettes") || ModConfig.F("Visual.MaxLocalPhantoms") < 1f)
        {
            foreach (var e in Events) { e.Live = false; e.Root.SetActive(false); } return;
        }
        float rate = ModConfig.F("HelVision.PhantomRatePerMinute");
        if (Time.time >= NextEvent && intensity > .12f)
        {
            // Random.Range(int, int) gives 14 to 19, and the result is divided by a rate of at
            // least 1. For example, a rate of 2 per minute gives 7 to 9.5 s.
            NextEvent = Time.time + UnityEngine.Random.Range(14, 20) / Mathf.Max(1f, rate);
            // The timer still advances when the rate is zero; only the spawn is skipped.
            if (rate > 0) SpawnNative(player, false);
        }
        if (Time.time >= NextBird && intensity > .12f)
        {
            // The crow interval does not depend on the rate; the rate only decides whether a crow
            // spawns.
            NextBird = Time.time + UnityEngine.Random.Range(3.5f, 5.5f);
            if (rate > 0) SpawnNative(player, true);
        }
        // Runes have no intensity threshold; Room(2) alone caps them.
        if (Time.time >= NextRune) { NextRune = Time.time + UnityEngine.Random.Range(.65f, 1.15f); SpawnRune(player); }
        // A placed chain waits 32 to 39 s before the next one. A refused or failed chain is
        // retried after 3 s.
        if (Time.time >= NextChain && intensity > .35f) NextChain = Time.time + (SpawnChain(player) ? UnityEngine.Random.Range(32, 40) : 3f);
    }
    /// <summary>
    /// Keeps Marks matched to the nearest hostile, living characters within range (at most 12),
    /// optionally requiring a clear line through terrain and buildings. It drops marks whose target
    /// vanished or fell out of that set, and adds a mark and eye sprite for each new one.
    /// </summary>
    private static void Scan(Player player)
    {
        List<Character> found = [];
        foreach (Character c in Character.GetAllCharacters())
            if (c && c != player && !c.IsDead() && BaseAI.IsEnemy(player, c) && !(Vector3.Distance(c.transform.position, player.transform.position) > ModConfig.F("HelVision.Range"))
                && (!ModConfig.B("HelVision.RequireLineOfSight") || !Physics.Linecast(player.GetCenterPoint(), c.GetCenterPoint(), LayerMask.GetMask("terrain", "static_solid", "piece")))) found.Add(c);
        // Sorted by squared distance, so the cut below keeps the 12 closest.
        found.Sort((a, b) => (a.transform.position - player.transform.position).sqrMagnitude.CompareTo((b.transform.position - player.transform.position).sqrMagnitude));
        if (found.Count > 12) found.RemoveRange(12, found.Count - 12);
        // Iterates backwards so RemoveAt does not shift entries that have not been visited yet.
        for (int i = Marks.Count - 1; i >= 0; i--) if (!Marks[i].Target || !found.Contains(Marks[i].Target)) { Marks[i].Eye.SetActive(false); Destroy(Marks[i].Eye); Marks.RemoveAt(i); }
        foreach (Character c in found) if (!Marks.Exists(m => m.Target == c))
            Marks.Add(new()
            {
                Target = c, Head = HeadField?.GetValue(c) as Transform, Parts = BodyParts(c),
                Eye = Sprite("VM.Hel.WatcherEye", Eye, Root.transform), Previous = c.transform.position
            });
    }
    /// <summary>
    /// Chooses up to two skinned meshes, largest vertex count first, among those with at most 30000
    /// vertices and 4 submeshes. These are the renderers that get outlined and captured.
    /// </summary>
    private static Renderer[] BodyParts(Character character)
    {
        List<Renderer> renderers = [];
        foreach (var r in character.GetComponentsInChildren<SkinnedMeshRenderer>())
            if (r.sharedMesh && r.sharedMesh.vertexCount <= 30000 && r.sharedMesh.subMeshCount <= 4) renderers.Add(r);
        renderers.Sort((a, b) => ((SkinnedMeshRenderer)b).sharedMesh.vertexCount.CompareTo(((SkinnedMeshRenderer)a).sharedMesh.vertexCount));
        if (renderers.Count > 2) renderers.RemoveRange(2, renderers.Count - 2);
        return renderers.ToArray();
    }
    /// <summary>
    /// Returns the first idle pooled event of that kind. Null tells the caller to build a new one.
    /// </summary>
    private static Event Available(int kind)
    {
        foreach (Event e in Events) if (e.Kind == kind && !e.Live) return e;
        return null;
    }
    /// <summary>
    /// Caps live events. Chains allow only one at a time. Runes allow fewer than 7 live runes.
    /// Ghosts and crows share a total below MaxLocalPhantoms (clamped 0–6) with at most 4 ghosts or
    /// 2 crows. Example: a maximum of 3 with 2 ghosts, 1 crow and 5 runes live gives a ghost total
    /// of 3, so the spawn is refused.
    /// </summary>
    private static bool Room(int kind)
    {
        int total = 0, sameSpirit = 0;
        foreach (Event e in Events)
        {
            if (!e.Live) continue;
            if (e.Kind == kind) sameSpirit++;
            // Chains never count toward a total. Runes count only against runes, and ghosts and
            // crows only against each other.
            if (e.Kind != 3 && e.Kind == 2 == (kind == 2)) total++;
        }
        if (kind == 3) return sameSpirit == 0;
        if (kind == 2) return total < 7;
        return total < Mathf.Clamp((int)ModConfig.F("Visual.MaxLocalPhantoms"), 0, 6) && sameSpirit < (kind == 0 ? 4 : 2);
    }
    /// <summary>
    /// Particles are stopped, cleared and replayed so a reused pooled phantom does not show
    /// leftovers from its last run.
    /// </summary>
    private static void Start(Event e, Vector3 origin, float duration)
    {
        e.Live = true; e.Origin = origin; e.Start = Time.time; e.Duration = duration; e.Root.transform.position = origin; e.Root.SetActive(true);
        if (e.Native != null) foreach (var particle in e.Native.Particles) { particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); particle.Play(); }
        PressureUntil = Time.time + 2f;
    }
    /// <summary>
    /// Casts down from 25 m above pos for 70 m, so it finds surfaces from 25 m above to 45 m below.
    /// On a miss it returns false and ground holds the empty hit's point.
    /// </summary>
    private static bool Ground(Vector3 pos, out Vector3 ground)
    {
        bool ok = Physics.Raycast(pos + Vector3.up * 25f, Vector3.down, out RaycastHit hit, 70f, LayerMask.GetMask("terrain", "static_solid", "piece"));
        ground = hit.point; return ok;
    }
    /// <summary>
    /// Ghosts appear 20–33 m ahead and 4–9 m to one side, on the ground. Crows appear 14–23 m
    /// ahead, 15 m to one side and 5–8 m up, then fly at 6 m/s back across the view. The integer
    /// Range calls exclude their upper bound.
    /// </summary>
    private static void SpawnNative(Player player, bool bird)
    {
        if (!Room(bird ? 1 : 0) || !Sources.TryGetValue(bird ? "Crow" : "Ghost", out GameObject source)) return;
        int kind = bird ? 1 : 0; Event phantom = Available(kind);
        if (phantom == null)
        {
            // A new pooled phantom is created inactive under Root. If Create returns null, nothing
            // spawns.
            HelNativeVisual native = HelNativeVisual.Create(source, bird ? "crow_anim" : "Visual", bird ? "flying" : "Idle", bird ? Bird : Spirit);
            if (native == null) return;
            native.Root.transform.SetParent(Root.transform, false); native.Root.SetActive(false);
            phantom = new()
            {
                Root = native.Root, Native = native, Parts = native.Renderers.ToArray(), Kind = kind
            };
            Events.Add(phantom);
        }
        Vector3 forward = Vector3.ProjectOnPlane(Camera.main.transform.forward, Vector3.up).normalized, right = Vector3.Cross(Vector3.up, forward);
        float side = UnityEngine.Random.value < .5f ? -1f : 1f;
        Vector3 pos = player.transform.position + forward * UnityEngine.Random.Range(bird ? 14 : 20, bird ? 24 : 34) + right * side * (bird ? 15 : UnityEngine.Random.Range(4, 10));
        // With no ground, the spawn is abandoned; an event created above stays idle in the pool
        // for later reuse.
        if (!Ground(pos, out Vector3 ground)) return;
        pos = ground + Vector3.up * (bird ? UnityEngine.Random.Range(5, 9) : .1f);
        phantom.Velocity = bird ? -right * side * 6f : Vector3.zero; phantom.Root.transform.rotation = Quaternion.LookRotation(bird ? -phantom.Velocity : Vector3.ProjectOnPlane(player.transform.position - pos, Vector3.up));
        Start(phantom, pos, bird ? 5.5f : 8f);
        TranceAudio.OneShot(bird ? "VM_Hel_Crow" : "VM_Hel_GhostStep", .22f, true);
    }
    /// <summary>
    /// Takes colliders within 15 m and, starting at a random one, tries at most 64 of them. It
    /// accepts trees or objects whose root name contains rock, stone or ruin, and skips characters.
    /// It needs a near-vertical face (|normal.y| ≤ 0.45) within 20 m of the eye, and no live rune
    /// within √2 ≈ 1.41 m. The first candidate that passes gets an inscription.
    /// </summary>
    private static void SpawnRune(Player player)
    {
        if (!Room(2)) return;
        int count = Physics.OverlapSphereNonAlloc(player.transform.position, 15f, Nearby, LayerMask.GetMask("Default", "static_solid", "piece"));
        // Max(1, count) keeps the modulo below from dividing by zero. With no hits the loop runs
        // zero times anyway.
        int start = UnityEngine.Random.Range(0, Mathf.Max(1, count));
        for (int step = 0; step < Mathf.Min(count, 64); step++)
        {
            // Wraps around the hits. With count 10 and start 7 the order is 7, 8, 9, 0, …, 6.
            Collider collider = Nearby[(step + start) % Mathf.Max(1, count)];
            if (!collider || collider.GetComponentInParent<Character>()) continue;
            bool tree = collider.GetComponentInParent<TreeBase>() != null;
            string root = collider.transform.root.name.ToLowerInvariant();
            if (!tree && !(root.Contains("rock") || root.Contains("stone") || root.Contains("ruin"))) continue;
            Vector3 eye = player.GetCenterPoint(), point = collider.bounds.center;
            // Aims at eye height but stays inside the collider's vertical extent. Example: eye at
            // 31, bounds 30–31.2, clamp range 30.5–31.1, so the aim point stays at 31.
            point.y = Mathf.Clamp(eye.y, collider.bounds.min.y + .5f, collider.bounds.max.y - .1f);
            if (!collider.Raycast(new Ray(eye, (point - eye).normalized), out RaycastHit hit, 20f) || Mathf.Abs(hit.normal.y) > .45f
                || Events.Exists(other => other.Live && other.Kind == 2 && (other.Origin - hit.point).sqrMagnitude < 2f)) continue;
            // Cycles through four numbered textures: RuneIndex 5 gives 5 % 4 + 1 = 2, so "_02".
            // The index advances only for candidates that passed every check.
            string name = (tree ? "VM_Hel_TreeRuneColumn_" : "VM_Hel_RockRuneColumn_") + (RuneIndex++ % 4 + 1).ToString("00");
            // Each texture gets one cached copy of the Rune material.
            if (!RuneMaterials.TryGetValue(name, out Material material))
            {
                material = new(Rune); material.SetTexture("_VMHTexture", VisualAssetCatalog.Texture(name));
                Materials.Add(material); RuneMaterials.Add(name, material);
            }
            Event inscription = Available(2);
            if (inscription == null)
            {
                GameObject g = Sprite("VM.Hel.Inscription", material, Root.transform);
                inscription = new() { Root = g, Parts = [g.GetComponent<Renderer>()], Kind = 2 };
                Events.Add(inscription);
            }
            // A reused sprite may still carry another texture, so the chosen material is always
            // assigned.
            inscription.Parts[0].sharedMaterial = material;
            inscription.Root.transform.rotation = Quaternion.LookRotation(hit.normal, Vector3.up);
            // The height is 55% of the collider's height, held between 0.8 and 2.4 m, and the
            // width is a third of it. A 3 m rock gives 1.65 × 0.55 m.
            float height = Mathf.Clamp(collider.bounds.size.y * .55f, .8f, 2.4f);
            inscription.Root.transform.localScale = new(height / 3f, height, 1f);
            // A 0.045 m push along the normal keeps the quad in front of the surface it sits on.
            inscription.Velocity = Vector3.zero; Start(inscription, hit.point + hit.normal * .045f, 10f); break;
        }
    }
    /// <summary>
    /// On first use it builds two columns of 26 links each, 3.5 m apart, so the top link sits 87.5
    /// m up. The columns stand at x = ±16, with the second one 14 m farther back. The chain is then
    /// placed 48 m ahead, 2 m below ground, for 28 s. It returns false when a chain is already live
    /// or the prefab or its mesh is missing.
    /// </summary>
    private static bool SpawnChain(Player player)
    {
        if (!Room(3) || !Sources.TryGetValue("Chain", out GameObject source)) return false;
        MeshFilter src = source.transform.Find("model")?.GetComponent<MeshFilter>();
        if (!src || !src.sharedMesh) return false;
        Event e = Available(3);
        if (e == null)
        {
            GameObject g = new("VM.Hel.DistantChain"); g.transform.SetParent(Root.transform, false);
            List<Renderer> r = [];
            Vector3 s = src.sharedMesh.bounds.size; float longest = Mathf.Max(.01f, Mathf.Max(s.x, Mathf.Max(s.y, s.z)));
            // Picks the mesh's longest axis (y on ties with the others, then x over z) and rotates
            // it onto up. Every link is also scaled so that axis is 5 m long.
            Quaternion alignChainAxis = Quaternion.FromToRotation(s.y >= s.x && s.y >= s.z ? Vector3.up : s.x >= s.z ? Vector3.right : Vector3.forward, Vector3.up);
            float desiredChainLength = 5f, scale = desiredChainLength / longest;
            for (int side = 0; side < 2; side++)
                for (int span = 0; span < 26; span++)
                {
                    GameObject link = new("Iron", typeof(MeshFilter), typeof(MeshRenderer)); link.transform.SetParent(g.transform, false);
                    // Alternate links turn 90° about up, like interlocked chain links.
                    Quaternion rotation = Quaternion.AngleAxis(span % 2 * 90f, Vector3.up) * alignChainAxis;
                    // The rotated, scaled mesh centre is subtracted so each link's bounds centre
                    // lands exactly on its column point.
                    link.transform.localPosition = new Vector3(side == 0 ? -16f : 16f, span * 3.5f, side == 0 ? 0f : 14f)
                        - rotation * (src.sharedMesh.bounds.center * scale);
                    link.transform.localScale = Vector3.one * scale; link.transform.localRotation = rotation;
                    link.GetComponent<MeshFilter>().sharedMesh = src.sharedMesh;
                    MeshRenderer renderer = link.GetComponent<MeshRenderer>(); HelNativeVisual.Setup(renderer, Chain, src.sharedMesh.subMeshCount); r.Add(renderer);
                }
            e = new() { Root = g, Parts = r.ToArray(), Kind = 3 }; Events.Add(e);
        }
        Vector3 forward = Vector3.ProjectOnPlane(Camera.main.transform.forward, Vector3.up).normalized, pos = player.transform.position + forward * 48f;
        // When no ground is found, the chain keeps the player's height.
        if (Ground(pos, out Vector3 ground)) pos.y = ground.y;
        e.Root.transform.rotation = Quaternion.LookRotation(forward); e.Velocity = Vector3.zero; Start(e, pos + Vector3.down * 2f, 28f);
        Plugin.Log.LogInfo("Hel distant chains: 2 vertical columns, ~90 m tall, 48 m ahead, 28 s; reserved event slot");
        return true;
    }
    /// <summary>
    /// A thrown exception tears everything down. Faulted is set after Clear because Clear resets
    /// it; Ensure then refuses to rebuild until a later teardown clears it again.
    /// </summary>
    internal static void LateTick()
    {
        try { LateUpdateVisuals(); }
        catch (Exception exception) { Clear(); Faulted = true; Plugin.Log.LogWarning("Hel presentation stopped after failure; reset on next trance: " + exception); }
    }
    /// <summary>
    /// Per-frame rendering. It refills the command buffer with outline draws, positions and fades
    /// eyes, events, echoes and weapon mist, and spends the afterimage budget.
    /// </summary>
    private static void LateUpdateVisuals()
    {
        if (!Root) return;
        if (!Player.m_localPlayer || TranceScreenProfile.Current != TranceType.VisionOfHel || VisualFxLab.Intensity <= 0f) { Clear(); return; }
        if (!Camera.main) return;
        // The command buffer is moved to the new camera whenever Camera.main changes.
        if (View != Camera.main || Commands == null)
        {
            if (View && Commands != null) View.RemoveCommandBuffer(CameraEvent.AfterForwardOpaque, Commands);
            Commands?.Release(); View = Camera.main;
            Commands = new() { name = "VM.Hel.Revelation" };
            View.AddCommandBuffer(CameraEvent.AfterForwardOpaque, Commands);
        }
        // Outline draws are recorded again every frame, so the buffer is emptied first.
        Commands.Clear();
        float intensity = VisualFxLab.Intensity;
        Outline.SetColor("_VMHColor", new Color(.65f, 2.1f, .5f, intensity * .55f));
        Spirit.SetColor("_VMHColor", new Color(.4f, 1.65f, .55f, intensity * .32f));
        HelPlayerSkeleton.Update(Player.m_localPlayer, intensity);
        // Afterimages are taken at most every 0.4 s, with up to two per capture frame.
        bool capture = Time.time >= NextEcho && ModConfig.B("Visual.EnableAfterimages");
        EchoBudget = capture ? 2 : 0; if (capture) NextEcho = Time.time + .4f;
        foreach (Mark mark in Marks)
        {
            // A dead target's eye is only hidden; the next Scan removes the mark.
            if (!mark.Target || mark.Target.IsDead()) { mark.Eye.SetActive(false); continue; }
            mark.Eye.SetActive(true);
            float distance = Vector3.Distance(Player.m_localPlayer.transform.position, mark.Target.transform.position);
            // Gaze is 1 at the player and 0 at full range. With a 40 m range and 10 m distance it
            // is 0.75.
            float gaze = 1f - Mathf.Clamp01(distance / ModConfig.F("HelVision.Range"));
            Vector3 marker = MarkerPoint(mark);
            mark.Eye.transform.position = marker; mark.Eye.transform.rotation = View.transform.rotation;
            // 0.018 × distance, held to 0.28–0.65: 20 m gives 0.36, 40 m is capped at 0.65.
            mark.Eye.transform.localScale = Vector3.one * Mathf.Clamp(distance * .018f, .28f, .65f);
            // The blink period shrinks from 8 s (far) to 4 s (near); a gaze of 0.75 gives 5 s. The
            // instance-ID offset keeps eyes from blinking together.
            float cycle = Mathf.Repeat(Time.time / Mathf.Lerp(8f, 4f, gaze) + mark.Target.GetInstanceID() % 1000 * .013f, 1f);
            // Alpha falls to 0.025 at mid-cycle and returns to 1 once the cycle is blink away from
            // 0.5. At a gaze of 0.75, blink is 0.13, so the eye is dimmed for about 26% of each
            // cycle.
            float blink = Mathf.Lerp(.28f, .08f, gaze), alpha = Mathf.SmoothStep(.025f, 1f, Mathf.Clamp01(Mathf.Abs(cycle - .5f) / blink));
            Block.Clear(); Block.SetFloat("_VMHBlink", alpha); Block.SetColor("_VMHColor", new Color(1.25f, 1.2f, .7f, intensity * Mathf.Lerp(.5f, .85f, gaze)));
            mark.Eye.GetComponent<Renderer>().SetPropertyBlock(Block);
            foreach (var part in mark.Parts) DrawNative(part, Outline);
            // Requires 3–18 m of distance and more than about 0.11 m of movement since the last
            // capture.
            if (capture && distance > 3f && distance < 18f && (mark.Target.transform.position - mark.Previous).sqrMagnitude > .012f)
            {
                Capture(mark.Parts, 1.1f); mark.Previous = mark.Target.transform.position;
            }
        }
        foreach (Event e in Events)
        {
            if (!e.Live) continue;
            float t = Time.time - e.Start;
            if (t >= e.Duration) { e.Live = false; e.Root.SetActive(false); continue; }
            // Fades in over 1.2 s and out over the last 1.4 s. For an 8 s ghost, alpha is 0.5 both
            // at 0.6 s and at 7.3 s.
            float alpha = Mathf.SmoothStep(0f, 1f, Mathf.Min(t / 1.2f, (e.Duration - t) / 1.4f));
            e.Root.transform.position = e.Origin + e.Velocity * t; e.Native?.Animate();
            // Ghosts keep turning to face the player horizontally.
            if (e.Kind == 0) e.Root.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(Player.m_localPlayer.transform.position - e.Root.transform.position, Vector3.up));
            Color color = e.Kind == 1 ? new(.045f, .065f, .035f, alpha * Mathf.Lerp(.45f, .85f, intensity))
                : e.Kind == 3 ? new Color(.32f, .7f, .24f, alpha * Mathf.Clamp01(intensity * 2.2f)) : e.Kind == 0 ? new Color(.4f, 1.2f, .58f, alpha * intensity * .8f) : new Color(1.15f, 1.1f, .48f, alpha * intensity * .65f);
            Block.Clear(); Block.SetColor("_VMHColor", color);
            foreach (var r in e.Parts) if (r) r.SetPropertyBlock(Block);
            if (e.Native != null) foreach (var p in e.Native.Particles) { var m = p.main; m.startColor = new Color(.4f, 1f, .55f, .38f * alpha * intensity); }
            // Crows are captured on every capture frame, ghosts only in their first or last two
            // seconds.
            if (capture && (e.Kind == 1 || ((e.Kind == 0) && (t < 2f || e.Duration - t < 2f))))
                Capture(e.Parts, e.Kind == 1 ? .7f : 1.7f);
        }
        UpdateWeapon(capture);
        // Each echo fades over the last 1.2 s before its End.
        foreach (HelPoseEcho e in Echoes) { Block.Clear(); Block.SetColor("_VMHColor", new Color(.4f, 1.65f, .55f, Mathf.Clamp01((e.End - Time.time) / 1.2f) * intensity * .3f)); e.Update(Block); }
    }
    /// <summary>
    /// Uses the head bone if it exists, else the top of the first visible body renderer, else 1.5 m
    /// above the character's origin, with 0.18 m added for the first two.
    /// </summary>
    private static Vector3 MarkerPoint(Mark mark)
    {
        if (mark.Head) return mark.Head.position + Vector3.up * .18f;
        foreach (Renderer r in mark.Parts) if (r && r.enabled && r.gameObject.activeInHierarchy) { Bounds b = r.bounds; return new(b.center.x, b.max.y + .18f, b.center.z); }
        return mark.Target.transform.position + Vector3.up * 1.5f;
    }
    /// <summary>
    /// Queues one draw per submesh of a visible renderer with the given material into this frame's
    /// command buffer. Hidden renderers and those with no mesh are skipped.
    /// </summary>
    private static void DrawNative(Renderer r, Material material)
    {
        if (!r || !r.enabled || !r.gameObject.activeInHierarchy) return;
        Mesh mesh = r is SkinnedMeshRenderer skin ? skin.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
        if (!mesh) return;
        for (int i = 0; i < mesh.subMeshCount; i++) Commands.DrawRenderer(r, material, i);
    }
    /// <summary>
    /// Fills at most one echo per call and stops when the frame budget is spent. The slot EchoIndex
    /// % 6 overwrites the oldest echo, and the index advances only when a capture succeeds.
    /// </summary>
    private static void Capture(Renderer[] parts, float lifetime)
    {
        int taken = 0;
        foreach (var part in parts)
        {
            if (taken >= 1 || EchoBudget <= 0) break;
            if (part && part.enabled && part.gameObject.activeInHierarchy && part.isVisible && Echoes[EchoIndex % Echoes.Count].Capture(part, lifetime, Spirit))
            { EchoIndex++; taken++; EchoBudget--; }
        }
    }
    /// <summary>
    /// Every 0.5 s the hand renderers are reread if the weapon reference changed or none were
    /// found. A small mist copied from the ghost's smoke follows the first renderer. Hand renderers
    /// are drawn with Spirit, and an attack on a capture frame leaves an afterimage.
    /// </summary>
    private static void UpdateWeapon(bool snapshot)
    {
        Player player = Player.m_localPlayer;
        if (Time.time >= NextWeapon)
        {
            NextWeapon = Time.time + .5f; ItemDrop.ItemData current = player.GetCurrentWeapon();
            if (current != Weapon || WeaponParts.Length == 0)
            {
                Weapon = current; List<Renderer> parts = [];
                VisEquipment visuals = player.GetComponent<VisEquipment>();
                if (visuals)
                {
                    if (visuals.m_rightHand) parts.AddRange(visuals.m_rightHand.GetComponentsInChildren<Renderer>());
                    if (visuals.m_leftHand) parts.AddRange(visuals.m_leftHand.GetComponentsInChildren<Renderer>());
                }
                WeaponParts = parts.ToArray();
            }
        }
        if (WeaponParts.Length > 0 && Weapon != null)
        {
            if (!WeaponMist && Sources.TryGetValue("Ghost", out GameObject ghost))
            {
                Transform smoke = ghost.transform.Find("Visual/black_smoke");
                ParticleSystem source = smoke ? smoke.GetComponent<ParticleSystem>() : null;
                if (source)
                {
                    WeaponMist = HelNativeVisual.CopyParticles(source, Root.transform, false);
                    // Shrinks the copied smoke to a faint wisp of at most 12 particles.
                    var main = WeaponMist.main; main.startSize = .16f; main.startLifetime = .65f; main.startSpeed = .03f; main.maxParticles = 12;
                    var emission = WeaponMist.emission; emission.rateOverTime = 4f; var shape = WeaponMist.shape; shape.scale = Vector3.one * .12f;
                }
            }
            if (WeaponMist && WeaponParts[0])
            {
                // The mist follows the centre of the first hand renderer's bounds and is tinted by
                // the current intensity.
                WeaponMist.gameObject.SetActive(true); WeaponMist.transform.position = WeaponParts[0].bounds.center;
                var main = WeaponMist.main; main.startColor = new Color(.8f, .9f, .45f, VisualFxLab.Intensity * .1f);
            }
        }
        else if (WeaponMist) WeaponMist.gameObject.SetActive(false);
        foreach (var r in WeaponParts) DrawNative(r, Spirit);
        if (snapshot && player.InAttack()) Capture(WeaponParts, .45f);
    }
}
