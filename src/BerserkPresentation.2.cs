/*
 * Draws local-only berserk visuals: red aura overlays on nearby characters, glowing eye markers
 * with red trails, and short-lived apparitions (floating rune quads and a spectral boar that runs
 * across the player's view). Tick handles spawning: it lazily builds the shared materials through
 * Ensure, rescans nearby characters every 0.8 s, and spawns boars and runes under a cap. LateTick
 * then refills a camera command buffer with aura draws and advances every apparition. The Auras
 * dictionary, Events list, shared materials, timers and the single MaterialPropertyBlock are
 * static state used by every method. Clear tears all of it down, and LateTick calls it when an
 * update throws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.Rendering;

namespace VikingMushrooms.Systems;

internal static class BerserkPresentation
{
    /// <summary>
    /// Per-character record: the character, a root object that holds only its eye glows and trails,
    /// and up to 8 of the character's own renderers to redraw with aura material.
    /// </summary>
    sealed class Aura
    {
        internal Character Source;
        internal GameObject Root;
        internal readonly List<EyeBinding> Eyes = new();
        internal readonly List<Part> Parts = new();
    }
    /// <summary>
    /// A glow object that follows Anchor when it is set, otherwise the Native renderer's bounds
    /// center; UpdateEyes hides it when neither exists.
    /// </summary>
    sealed class EyeBinding
    {
        internal Transform Anchor;
        internal Transform Glow;
        internal Renderer Native;
    }
    /// <summary>
    /// EyeSubmeshes is filled all-or-none in MakeAura: either every submesh of an eye-like
    /// renderer, or none.
    /// </summary>
    sealed class Part
    {
        internal Renderer Source;
        internal Mesh Mesh;
        internal readonly List<int> EyeSubmeshes = new();
    }
    /// <summary>
    /// One rune or boar apparition; its position is Origin + Velocity * age, and Bones maps each
    /// boar prefab transform to its clone under Root.
    /// </summary>
    sealed class Event
    {
        internal GameObject Root;
        internal GameObject Rig;
        internal Material Material;
        internal AnimationClip Run;
        internal Vector3 Origin;
        internal Vector3 Velocity;
        internal float Start, Duration, Spin;
        internal bool Boar;
        internal PlayableGraph Animation;
        /// <summary>
        /// Set once the boar's path passes the player, so one boar triggers the crossing check at
        /// most once.
        /// </summary>
        internal bool Crossed;
        internal readonly List<EyeBinding> Eyes = new();
        internal readonly List<Renderer> Renderers = new();
        internal readonly Dictionary<Transform, Transform> Bones = new();
    }
    private static readonly Dictionary<Character, Aura> Auras = new();
    private static readonly List<Event> Events = new();
    /// <summary>
    /// Shared by every SetPropertyBlock call; each use clears it and sets _Color first so values
    /// from the previous target do not carry over.
    /// </summary>
    private static readonly MaterialPropertyBlock Block = new();
    private static Material AuraMaterial, PlayerAuraMaterial, EyeMaterial, EyeSurfaceMaterial, TrailMaterial;
    private static Mesh Quad;
    /// <summary>
    /// StressStarted starts at -100 so CrossingStress reads 0 until the first crossing; the Next*
    /// fields are Time.time deadlines.
    /// </summary>
    private static float StressStarted = -100f, NextStress, NextScan, NextRune, NextBoar;
    private static int RuneIndex;
    private static CommandBuffer AuraCommands;
    private static Camera AuraCamera;
    private static readonly HashSet<string> LoggedEyeModels = new();
    private static bool LoggedRun;
    /// <summary>
    /// Rises over 0.07 s and decays to 0 by 0.8 s after StressStarted. At age 0.035 the rise is
    /// SmoothStep(0,1,0.5)=0.5 and the decay factor is still 1, so the value is 0.5.
    /// </summary>
    internal static float CrossingStress
    {
        get
        {
            float age = Time.time - StressStarted;
            if (age < 0f || age >= .8f) return 0f;
            return Mathf.SmoothStep(0f, 1f, age / .07f) * (1f - Mathf.SmoothStep(.07f, .8f, age));
        }
    }
    internal static bool Active => Events.Count > 0;

    /// <summary>
    /// Deactivating first hides the object this frame, since Object.Destroy only takes effect at
    /// the end of the frame; the truth test skips null and already-destroyed objects.
    /// </summary>
    private static void Destroy(UnityEngine.Object value)
    {
        if (value is GameObject game) game.SetActive(false);
        if (value) UnityEngine.Object.Destroy(value);
    }
    /// <summary>
    /// Destroying Root also removes the cloned rig, renderers, eye glows and trails parented under
    /// it; the per-event Material is not a child, so it is destroyed separately.
    /// </summary>
    private static void Dispose(Event e)
    {
        if (e.Animation.IsValid()) e.Animation.Destroy();
        Destroy(e.Root);
        Destroy(e.Material);
    }
    /// <summary>
    /// Only the aura's own root is destroyed; the character's renderers listed in Parts are left
    /// untouched.
    /// </summary>
    private static void Dispose(Aura aura) => Destroy(aura.Root);
    /// <summary>
    /// Nulling AuraMaterial makes the next Ensure rebuild everything, and zeroed timers let scan,
    /// boar and rune fire on the next Tick. RuneIndex and the log-once flags persist.
    /// </summary>
    internal static void Clear()
    {
        ReleaseCommands();
        foreach (Aura aura in Auras.Values) Dispose(aura);
        Auras.Clear();
        foreach (Event e in Events) Dispose(e);
        Events.Clear();
        Destroy(AuraMaterial);
        Destroy(EyeMaterial);
        Destroy(EyeSurfaceMaterial);
        Destroy(TrailMaterial);
        Destroy(Quad);
        Destroy(PlayerAuraMaterial);
        PlayerAuraMaterial = null;
        StressStarted = -100f; NextStress = 0f;
        TrailMaterial = null; EyeSurfaceMaterial = null; EyeMaterial = null; AuraMaterial = null; Quad = null;
        NextBoar = 0f; NextRune = 0f; NextScan = 0f;
    }
    /// <summary>
    /// The buffer is detached from the camera before release; the camera truth test skips detaching
    /// when the camera is already destroyed.
    /// </summary>
    private static void ReleaseCommands()
    {
        if (AuraCamera && AuraCommands != null)
            AuraCamera.RemoveCommandBuffer(CameraEvent.AfterForwardOpaque, AuraCommands);
        AuraCommands?.Release();
        AuraCommands = null;
        AuraCamera = null;
    }
    /// <summary>
    /// AuraMaterial doubles as the built flag. Returns false when the shader is missing or
    /// unsupported, which makes Tick and LateTick do nothing. Each copy of AuraMaterial inherits
    /// its floats and overrides one.
    /// </summary>
    private static bool Ensure()
    {
        if (AuraMaterial) return true;
        var shader = FxBundle.Load<Shader>("Assets/BerserkSpectral.shader");
        if (!shader || !shader.isSupported) return false;
        AuraMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        AuraMaterial.SetFloat("_Shell", 0f);
        AuraMaterial.SetFloat("_Body", 0.015f);
        AuraMaterial.SetFloat("_VM_AuraOnly", 1f);
        PlayerAuraMaterial = new Material(AuraMaterial);
        PlayerAuraMaterial.SetFloat("_VM_PlayerContour", 1f);
        EyeSurfaceMaterial = new Material(AuraMaterial); EyeSurfaceMaterial.SetFloat("_VM_AuraOnly", 2f);
        EyeMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        EyeMaterial.SetFloat("_Glow", 1f);
        TrailMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        TrailMaterial.SetFloat("_Body", 1f); TrailMaterial.SetFloat("_UseVertexColor", 1f);
        // Unit quad centered on the origin in the XY plane, shared by rune and eye billboards that
        // size it through their transform scale.
        Quad = new Mesh { name = "VM.BerserkQuad", vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) }, uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up }, triangles = new[] { 0, 2, 1, 0, 3, 2 } };
        Quad.RecalculateNormals(); Quad.RecalculateBounds();
        return true;
    }
    /// <summary>
    /// A missing player, zero intensity or a disabled option wipes all state. The cap (0 to 3)
    /// counts boars and runes together, and only one boar may exist at a time. The boar delay
    /// multiplier is 1.15 - 0.45 * intensity, so at intensity 1 the 7–15 s range becomes 4.9–10.5
    /// s.
    /// </summary>
    internal static void Tick(Player player, float intensity)
    {
        if (!player || intensity <= 0f || !ModConfig.B("Visual.EnablePhantomSilhouettes")) { Clear(); return; }
        if (!Ensure() || !Camera.main) return;
        if (Time.time >= NextScan) { NextScan = Time.time + .8f; Scan(player); }
        int cap = Mathf.Clamp((int)ModConfig.F("Visual.MaxLocalPhantoms"), 0, 3);
        if (!Events.Exists(e => e.Boar) && Events.Count < cap && Time.time >= NextBoar && intensity >= .18f)
        { NextBoar = Time.time + UnityEngine.Random.Range(7f, 15f) * Mathf.Lerp(1.15f, .7f, intensity); SpawnBoar(player); }
        if (Events.Count < cap && Time.time >= NextRune)
        { NextRune = Time.time + UnityEngine.Random.Range(2.5f, 4.2f); SpawnRune(player); }
    }
    /// <summary>
    /// Reads intensity from VisualFxLab rather than from Tick's argument. At zero intensity only
    /// the draw buffer is emptied, so apparitions freeze in place while their Time.time-based age
    /// keeps running.
    /// </summary>
    internal static void LateTick()
    {
        if (!Player.m_localPlayer || !AuraMaterial || !Camera.main) return;
        float intensity = VisualFxLab.Intensity;
        if (intensity <= 0f) { AuraCommands?.Clear(); return; }
        try { UpdateAuras(Player.m_localPlayer, intensity); UpdateEvents(intensity); }
        catch (Exception exception) { Clear(); Plugin.Log.LogWarning("Berserk late presentation stopped: " + exception); }
    }
    /// <summary>
    /// Keeps auras for the living characters within 24 m, with the player first and the rest
    /// nearest-first, capped at 8. Destroyed or dropped entries are collected before removal
    /// because the dictionary cannot change while it is being enumerated.
    /// </summary>
    private static void Scan(Player player)
    {
        var candidates = new List<Character>();
        foreach (Character character in Character.GetAllCharacters())
            if (character && !character.IsDead() && ((character.transform.position - player.transform.position).sqrMagnitude < 24f * 24f))
                candidates.Add(character);
        // Returning 0 for a == b keeps the comparer consistent for List.Sort.
        candidates.Sort((a, b) => a == b ? 0 : a == player ? -1 : b == player ? 1 : (a.transform.position - player.transform.position).sqrMagnitude.CompareTo((b.transform.position - player.transform.position).sqrMagnitude));
        if (candidates.Count > 8) candidates.RemoveRange(8, candidates.Count - 8);
        var remove = new List<Character>();
        foreach (var pair in Auras) if (!pair.Key || !candidates.Contains(pair.Key)) { Dispose(pair.Value); remove.Add(pair.Key); }
        foreach (Character character in remove) Auras.Remove(character);
        foreach (Character character in candidates) if (!Auras.ContainsKey(character)) Auras.Add(character, MakeAura(character));
    }
    /// <summary>
    /// Fills count material slots (at least one) with the same material and turns off shadows and
    /// probes.
    /// </summary>
    private static void Setup(Renderer renderer, Material material, int count = 1)
    {
        var mats = new Material[Mathf.Max(1, count)];
        for (int i = 0; i < mats.Length; i++) mats[i] = material;
        renderer.sharedMaterials = mats;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = LightProbeUsage.Off;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
    }
    /// <summary>
    /// Takes up to 8 renderers that have a usable mesh: a skinned mesh under 100000 vertices, or a
    /// MeshRenderer's filter mesh. A renderer counts as an eye when it is small, sits high on the
    /// body and has an eye-like name. Example: with the center point 0.9 m above the feet, height
    /// is 1.8, so an eye needs a bounds diagonal under min(.25, .324) = .25 and a center above 0.99
    /// m.
    /// </summary>
    private static Aura MakeAura(Character character)
    {
        var aura = new Aura { Source = character, Root = new GameObject("VM.Local.CrimsonAura") };
        foreach (Renderer renderer in character.GetComponentsInChildren<Renderer>(true))
        {
            if (aura.Parts.Count >= 8) break;
            Mesh mesh = renderer is SkinnedMeshRenderer skin && skin.sharedMesh && skin.sharedMesh.vertexCount < 100000 ? skin.sharedMesh : renderer is MeshRenderer ? renderer.GetComponent<MeshFilter>() is { } filter && filter.sharedMesh ? filter.sharedMesh : null : null;
            if (!mesh) continue;
            var part = new Part { Source = renderer, Mesh = mesh };
            var materials = renderer.sharedMaterials;
            Bounds bounds = renderer.bounds;
            float height = Mathf.Max(.2f, character.GetCenterPoint().y - character.transform.position.y) * 2f;
            if (bounds.size.magnitude < Mathf.Min(.25f, height * .18f) && bounds.center.y > character.transform.position.y + height * .55f && IsEyeName(renderer.name)) for (int i = 0; i < mesh.subMeshCount; i++) part.EyeSubmeshes.Add(i);
            aura.Parts.Add(part);
            // Passes only when every submesh was flagged, which, given the all-or-none flagging
            // above, selects eye renderers. Each of these gets a trail glow at its bounds center.
            if (part.EyeSubmeshes.Count != mesh.subMeshCount) continue;
            var trail = new GameObject("VM.NativeEyeTrail").transform;
            trail.SetParent(aura.Root.transform, false); trail.position = renderer.bounds.center;
            AddTrail(trail.gameObject, .42f, .045f);
            aura.Eyes.Add(new EyeBinding { Native = renderer, Glow = trail });
        }
        // Models without native eye undersides need measured face anchors;
        // placing eyes on the outside of an occluding helm is worse than absent.
        if (!aura.Parts.Exists(p => p.EyeSubmeshes.Count > 0))
            foreach (Transform candidate in character.GetComponentsInChildren<Transform>(true))
                if (candidate != character.m_eye && IsEyeSocket(candidate.name))
                {
                    aura.Eyes.Add(MakeEye(candidate, aura.Root.transform));
                    if (aura.Eyes.Count >= 2) break;
                }
        // Logs once per model name, since HashSet.Add returns false for repeats.
        if (LoggedEyeModels.Add(character.gameObject.name)) Plugin.Log.LogInfo("Berserk anatomical eyes: " + character.gameObject.name + "; eye renderers=" + aura.Parts.FindAll(p => p.EyeSubmeshes.Count > 0).Count + "; anchors/trails=" + aura.Eyes.Count + "; unresolved eye placements are suppressed");
        return aura;
    }
    private static bool IsEyeName(string name)
    {
        name = name.ToLowerInvariant();
        // Rejects brow, lash and lid meshes, which also contain "eye".
        return name.Contains("eye") && !name.Contains("brow") && !name.Contains("lash") && !name.Contains("lid");
    }
    /// <summary>
    /// Requires an exact match after lowercasing and removing spaces: "Eye.L" matches, "Eye_Left"
    /// does not.
    /// </summary>
    private static bool IsEyeSocket(string name) => (name = name.ToLowerInvariant().Replace(" ", "")) is "eye.l" or "eye.r" or "eye_l" or "eye_r" or "lefteye" or "righteye" or "eyeleft" or "eyeright" or "eyeball_l" or "eyeball_r";
    /// <summary>
    /// Recreates the command buffer whenever Camera.main changes. Every frame it clears the buffer
    /// and redraws each visible part once per submesh, using the player's own material for the
    /// player's aura, then draws eye submeshes again with the eye-surface material.
    /// </summary>
    private static void UpdateAuras(Player player, float intensity)
    {
        if (AuraCamera != Camera.main || AuraCommands == null)
        {
            ReleaseCommands();
            AuraCamera = Camera.main;
            AuraCommands = new CommandBuffer { name = "VikingMushrooms.NativeRendererAura" };
            AuraCamera.AddCommandBuffer(CameraEvent.AfterForwardOpaque, AuraCommands);
        }
        AuraCommands.Clear();
        AuraMaterial.SetColor("_VM_AuraTint", new Color(2.8f, .035f, .008f, intensity * .64f * (.8f + .2f * TranceAudio.BerserkPulse)));
        PlayerAuraMaterial.SetColor("_VM_AuraTint", new Color(1.05f, .012f, .06f, intensity * .38f));
        EyeSurfaceMaterial.SetColor("_VM_AuraTint", new Color(4f, .025f, .004f, intensity * .75f));
        foreach (Aura aura in Auras.Values)
        {
            // A dead or destroyed source only hides its root; the entry stays until the next Scan
            // removes it.
            if (!aura.Source || aura.Source.IsDead()) { aura.Root.SetActive(false); continue; }
            // Near is 1 at the player and falls linearly to 0 at 26 m; a character 13 m away gets
            // 0.5.
            float near = 1f - Mathf.Clamp01(Vector3.Distance(player.transform.position, aura.Source.transform.position) / 26f);
            Block.Clear(); Block.SetColor("_Color", new Color(2.8f, .035f, .008f, intensity * (.36f + .4f * near) * (.8f + .2f * TranceAudio.BerserkPulse)));
            bool drawn = false;
            foreach (Part part in aura.Parts)
            {
                if (!part.Source || !part.Source.enabled || !part.Source.gameObject.activeInHierarchy || !part.Source.isVisible) continue;
                drawn = true;
                for (int i = 0; i < part.Mesh.subMeshCount; i++)
                    AuraCommands.DrawRenderer(part.Source, aura.Source == player ? PlayerAuraMaterial : AuraMaterial, i);
                foreach (int submesh in part.EyeSubmeshes) AuraCommands.DrawRenderer(part.Source, EyeSurfaceMaterial, submesh);
            }
            // Eye glows are hidden when no part was drawn, so the eyes vanish together with the
            // body.
            UpdateEyes(aura.Eyes, intensity, drawn);
        }
    }
    /// <summary>
    /// Builds a 4.5 cm billboard quad at the socket, with a trail, parented under the aura or event
    /// root; UpdateEyes moves it to the socket every frame.
    /// </summary>
    private static EyeBinding MakeEye(Transform socket, Transform parent)
    {
        var go = new GameObject("VM.AnatomicalEye", typeof(MeshFilter), typeof(MeshRenderer));
        go.transform.SetParent(parent, false); go.transform.localScale = Vector3.one * .045f; go.transform.position = socket.position;
        go.GetComponent<MeshFilter>().sharedMesh = Quad; Setup(go.GetComponent<MeshRenderer>(), EyeMaterial);
        AddTrail(go, .42f, .04f);
        return new EyeBinding { Anchor = socket, Glow = go.transform };
    }
    /// <summary>
    /// The trail sits on a child so it is separate from the glow's own renderer. Width tapers to 0
    /// and alpha fades to 0 over the lifetime; Clear drops any points collected while the object
    /// was being placed.
    /// </summary>
    private static TrailRenderer AddTrail(GameObject root, float lifetime, float width)
    {
        var go = new GameObject("RedMotionTrail"); go.transform.SetParent(root.transform, false);
        var trail = go.AddComponent<TrailRenderer>(); trail.sharedMaterial = TrailMaterial;
        trail.time = lifetime; trail.startWidth = width; trail.endWidth = 0f;
        trail.startColor = new Color(1.35f, .15f, .12f, .9f); trail.endColor = new Color(1f, .02f, .04f, 0f);
        trail.minVertexDistance = .01f; trail.generateLightingData = true; trail.shadowCastingMode = ShadowCastingMode.Off; trail.receiveShadows = false;
        trail.Clear();
        return trail;
    }
    /// <summary>
    /// A jump of more than 2 m (squared distance 4) clears the trail so no streak is drawn across
    /// the gap. The glow copies the camera rotation, and the block tints every child renderer,
    /// including the trail.
    /// </summary>
    private static void UpdateEyes(List<EyeBinding> eyes, float intensity, bool visible = true)
    {
        Block.Clear(); Block.SetColor("_Color", new Color(4f, .025f, .004f, intensity * (.85f + .15f * TranceAudio.BerserkPulse)));
        foreach (EyeBinding eye in eyes)
        {
            bool activate = visible && (eye.Anchor || eye.Native);
            eye.Glow.gameObject.SetActive(activate);
            if (!activate) continue;
            Vector3 next = eye.Anchor ? eye.Anchor.position : eye.Native.bounds.center;
            TrailRenderer trail = eye.Glow.GetComponentInChildren<TrailRenderer>();
            if ((next - eye.Glow.position).sqrMagnitude > 4f) trail.Clear();
            eye.Glow.position = next; eye.Glow.rotation = Camera.main.transform.rotation;
            foreach (Renderer r in eye.Glow.GetComponentsInChildren<Renderer>()) r.SetPropertyBlock(Block);
        }
    }
    /// <summary>
    /// A boar lasts a fixed 3.2 s and a rune 3.3–4.7 s. The event is registered immediately, so
    /// callers that abort must dispose it and remove it.
    /// </summary>
    private static Event NewEvent(bool boar)
    {
        var e = new Event { Root = new GameObject(boar ? "VM.Local.SpectralBoar" : "VM.Local.WarRune"), Boar = boar, Start = Time.time, Duration = boar ? 3.2f : UnityEngine.Random.Range(3.3f, 4.7f), Spin = UnityEngine.Random.Range(-24f, 24f), Material = new Material(AuraMaterial) };
        e.Material.SetFloat("_Shell", 0f); e.Material.SetFloat("_VM_AuraOnly", 0f); e.Material.SetFloat("_VM_BoarGlow", boar ? 1f : 0f);
        Events.Add(e); return e;
    }
    /// <summary>
    /// Alternates between two rune textures; a missing texture returns before any event exists. The
    /// rune appears 4–8 m ahead of the camera and up to 4 m to either side, and drifts up at 0.12
    /// m/s.
    /// </summary>
    private static void SpawnRune(Player player)
    {
        Texture2D rune = VisualAssetCatalog.Texture(RuneIndex++ % 2 == 0 ? "VM_Berserk_RuneStrength" : "VM_Berserk_RuneWar");
        if (!rune) return;
        Event e = NewEvent(false); e.Material.SetTexture("_MainTex", rune); e.Material.SetFloat("_UseTexture", 1f);
        e.Origin = player.GetCenterPoint() + Camera.main.transform.forward * UnityEngine.Random.Range(4f, 8f) + Camera.main.transform.right * UnityEngine.Random.Range(-4f, 4f) + Vector3.up * UnityEngine.Random.Range(-.2f, 1.5f);
        e.Velocity = Camera.main.transform.forward * UnityEngine.Random.Range(-.3f, .3f) + Vector3.up * .12f;
        var quad = new GameObject("Rune", typeof(MeshFilter), typeof(MeshRenderer)); quad.transform.SetParent(e.Root.transform, false); quad.transform.localScale = Vector3.one * UnityEngine.Random.Range(.9f, 1.6f);
        quad.GetComponent<MeshFilter>().sharedMesh = Quad; var renderer = quad.GetComponent<MeshRenderer>(); Setup(renderer, e.Material); e.Renderers.Add(renderer);
    }
    /// <summary>
    /// Recursively clones only the transform hierarchy, recording each source-to-clone pair so that
    /// skinned bones and the animator can be remapped.
    /// </summary>
    private static Transform CopyRig(Transform source, Transform parent, Dictionary<Transform, Transform> map)
    {
        var clone = new GameObject(source.name).transform; clone.SetParent(parent, false); clone.localPosition = source.localPosition; clone.localRotation = source.localRotation; clone.localScale = source.localScale; map.Add(source, clone);
        foreach (Transform child in source) CopyRig(child, clone, map);
        return clone;
    }
    /// <summary>
    /// Casts down from 12 m above over 30 m, so it finds ground between 12 m above and 18 m below;
    /// on a miss it returns the input position.
    /// </summary>
    private static bool Ground(Vector3 position, out Vector3 grounded)
    {
        bool hit = Physics.Raycast(position + Vector3.up * 12f, Vector3.down, out RaycastHit ray, 30f, LayerMask.GetMask("terrain", "static_solid", "piece"));
        grounded = hit ? ray.point : position;
        return hit;
    }
    /// <summary>
    /// Starts the boar 11 m to a random side of the camera, either about level with the player (30%
    /// of spawns) or 6–12 m ahead, and runs it across at 7 m/s. Over 3.2 s it covers 22.4 m,
    /// passing the 22 m point whose ground is checked.
    /// </summary>
    private static void SpawnBoar(Player player)
    {
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Boar") : null;
        if (!prefab) return;
        float side = UnityEngine.Random.value < .5f ? -1f : 1f;
        Vector3 right = Vector3.ProjectOnPlane(Camera.main.transform.right, Vector3.up).normalized, forward = Vector3.ProjectOnPlane(Camera.main.transform.forward, Vector3.up).normalized;
        float distance = UnityEngine.Random.value < .3f ? UnityEngine.Random.Range(-.3f, .3f) : UnityEngine.Random.Range(6f, 12f);
        Vector3 position = player.transform.position + forward * distance + right * side * 11f;
        if (!Ground(position, out position) || !Ground(position - right * side * 22f, out _)) return;
        Event e = NewEvent(true);
        e.Origin = position; e.Velocity = -right * side * 7f;
        e.Root.transform.rotation = Quaternion.LookRotation(e.Velocity);
        e.Material.SetFloat("_Body", .24f);
        Transform rig = CopyRig(prefab.transform, e.Root.transform, e.Bones); rig.localPosition = Vector3.zero; rig.localRotation = Quaternion.identity; rig.localScale = prefab.transform.localScale * 1.75f; e.Rig = rig.gameObject;
        foreach (var renderer in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (!renderer.sharedMesh) continue;
            // Each ghost renderer sits on the clone of its prefab renderer's transform and shares
            // the prefab mesh.
            var ghost = e.Bones[renderer.transform].gameObject.AddComponent<SkinnedMeshRenderer>();
            ghost.sharedMesh = renderer.sharedMesh;
            Transform[] bones = renderer.bones;
            // Bones missing from the clone map become null; the root bone falls back to the rig.
            for (int i = 0; i < bones.Length; i++) bones[i] = bones[i] && e.Bones.TryGetValue(bones[i], out Transform b) ? b : null;
            ghost.bones = bones; ghost.rootBone = renderer.rootBone && e.Bones.TryGetValue(renderer.rootBone, out Transform root) ? root : rig;
            ghost.localBounds = renderer.localBounds; ghost.updateWhenOffscreen = true; Setup(ghost, e.Material, renderer.sharedMesh.subMeshCount); e.Renderers.Add(ghost);
        }
        var animator = prefab.GetComponentInChildren<Animator>(true);
        if (animator && animator.runtimeAnimatorController)
            foreach (AnimationClip clip in animator.runtimeAnimatorController.animationClips)
                if (clip && clip.name.IndexOf("run", StringComparison.OrdinalIgnoreCase) >= 0) { e.Run = clip; e.Rig = e.Bones[animator.transform].gameObject; break; }
        if (!e.Run || !animator)
        {
            Plugin.Log.LogWarning("Boar apparition skipped: no native run clip. Available=" + (animator && animator.runtimeAnimatorController ? string.Join(", ", Array.ConvertAll(animator.runtimeAnimatorController.animationClips, c => c ? c.name : "null")) : "no controller"));
            Dispose(e); Events.Remove(e); return;
        }
        Animator performer = e.Rig.AddComponent<Animator>();
        performer.avatar = animator.avatar;
        performer.applyRootMotion = false;
        performer.fireEvents = false;
        performer.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        e.Animation = PlayableGraph.Create("VM.BoarRun.Local");
        // In manual mode the graph advances only through the Evaluate calls in UpdateEvents.
        e.Animation.SetTimeUpdateMode(DirectorUpdateMode.Manual);
        var output = AnimationPlayableOutput.Create(e.Animation, "Run", performer);
        var runPlayable = AnimationClipPlayable.Create(e.Animation, e.Run);
        runPlayable.SetApplyFootIK(false);
        runPlayable.SetApplyPlayableIK(false);
        output.SetSourcePlayable(runPlayable);
        e.Animation.Play();
        // Poses the rig on the clip's first frame before the first render.
        e.Animation.Evaluate(0f);
        if (!LoggedRun)
        { LoggedRun = true; Plugin.Log.LogInfo("Boar visual animation: clip=" + e.Run.name + "; duration=" + e.Run.length + "; avatar=" + (performer.avatar ? performer.avatar.name : "none") + "; local PlayableGraph, events disabled"); }
        Character source = prefab.GetComponent<Character>();
        foreach (KeyValuePair<Transform, Transform> pair in e.Bones)
            if ((!source || pair.Key != source.m_eye) && IsEyeSocket(pair.Key.name)) { e.Eyes.Add(MakeEye(pair.Value, e.Root.transform)); if (e.Eyes.Count >= 2) break; }
        if (e.Renderers.Count == 0) { Dispose(e); Events.Remove(e); return; }
        // Placed only after building, because the rig and renderers were set up in local space.
        e.Root.transform.position = position;
        var trail = new GameObject("VM.BoarTrail").transform;
        trail.SetParent(e.Root.transform, false); trail.position = e.Renderers[0].bounds.center;
        // The trail is added to Renderers so it receives the event's colour block each frame.
        e.Renderers.Add(AddTrail(trail.gameObject, .4f, .24f));
    }
    /// <summary>
    /// Iterates backwards so RemoveAt does not skip entries. Alpha fades in over 0.35 s and out
    /// over 0.65 s. Example: with duration 3.2 and age 3.0, min(8.57, 0.31) = 0.31, and SmoothStep
    /// gives about 0.23.
    /// </summary>
    private static void UpdateEvents(float intensity)
    {
        for (int i = Events.Count - 1; i >= 0; i--)
        {
            Event e = Events[i];
            float age = Time.time - e.Start;
            if (age >= e.Duration) { Dispose(e); Events.RemoveAt(i); continue; }
            float alpha = Mathf.SmoothStep(0f, 1f, Mathf.Min(age / .35f, (e.Duration - age) / .65f));
            Vector3 position = e.Origin + e.Velocity * age;
            if (e.Boar)
            {
                // The boar is snapped to the ground every frame and removed once no ground is
                // found.
                if (!Ground(position, out position)) { Dispose(e); Events.RemoveAt(i); continue; }
                if (e.Animation.IsValid()) e.Animation.Evaluate(Time.deltaTime);
                position += Vector3.up * .03f;
            }
            else e.Root.transform.rotation = Camera.main.transform.rotation * Quaternion.Euler(0f, 0f, e.Spin * age);
            if (e.Boar && !e.Crossed && Player.m_localPlayer)
            {
                // The segment runs from last frame's root position to this frame's position; the
                // root has not been moved yet at this point.
                Vector3 start = e.Root.transform.position, delta = position - start;
                Vector3 playerPosition = Player.m_localPlayer.transform.position;
                float along = delta.sqrMagnitude > .0001f ? Mathf.Clamp01(Vector3.Dot(playerPosition - start, delta) / delta.sqrMagnitude) : 0f;
                // A closest approach under 0.85 m (0.7225 squared) counts as a crossing. The 2 s
                // stress cooldown is shared by all boars.
                if ((start + delta * along - playerPosition).sqrMagnitude < .7225f)
                {
                    e.Crossed = true;
                    if (Time.time >= NextStress)
                    {
                        StressStarted = Time.time;
                        NextStress = Time.time + 2f;
                        TranceAudio.OneShot("VM_Berserk_Debt_Threshold", .35f, false);
                    }
                }
            }
            e.Root.transform.position = position;
            Block.Clear(); Block.SetColor("_Color", e.Boar ? new Color(1.7f, .008f, .11f, alpha * Mathf.Lerp(0.45f, 0.85f, intensity))
                : new Color(3.2f, .055f, .008f, alpha * Mathf.Lerp(0.25f, 0.9f, intensity)));
            foreach (Renderer renderer in e.Renderers) if (renderer) renderer.SetPropertyBlock(Block);
            // Boar eye glows take the event alpha, so they fade in and out with the body.
            UpdateEyes(e.Eyes, alpha * intensity);
        }
    }
}
