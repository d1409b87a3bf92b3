namespace VikingMushrooms.Systems;

using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

/// <summary>
/// Owns one rebuilt hierarchy under Root together with the renderers, particle systems and optional
/// graph made for it. Dispose releases the graph and the objects together.
/// </summary>
internal sealed class HelNativeVisual
{
    internal GameObject Root; internal readonly List<Renderer> Renderers = new();
    internal readonly List<ParticleSystem> Particles = new();
    /// <summary>
    /// A default PlayableGraph is invalid until Create assigns it, so IsValid guards Animate and
    /// Dispose when no clip was requested.
    /// </summary>
    private UnityEngine.Playables.PlayableGraph Graph;
    /// <summary>
    /// The graph uses Manual update mode, so the clip advances only through this call; if it is not
    /// called each frame the pose stays where Create left it.
    /// </summary>
    internal void Animate() { if (Graph.IsValid()) Graph.Evaluate(Time.deltaTime); }
    internal void Dispose()
    {
        if (Graph.IsValid()) Graph.Destroy();
        // Destroy takes effect at the end of the frame, so deactivating first hides the copy
        // immediately.
        if (Root) { Root.SetActive(false); UnityEngine.Object.Destroy(Root); }
    }
    /// <summary>
    /// Copies only names and local position, rotation and scale, recursing depth-first. Each
    /// source→clone pair goes into map, so later bone, renderer and animator lookups can find the
    /// clone of any copied transform.
    /// </summary>
    private static Transform Copy(Transform source, Transform parent, Dictionary<Transform, Transform> map)
    {
        var target = new GameObject(source.name).transform;
        target.SetParent(parent, false);
        target.localPosition = source.localPosition; target.localRotation = source.localRotation; target.localScale = source.localScale;
        map.Add(source, target);
        foreach (Transform child in source) Copy(child, target, map);
        return target;
    }
    /// <summary>
    /// Returns null when the prefab is missing or the branch path is not found; a null or empty
    /// branch copies the whole prefab. Any exception during the build disposes the partial copy,
    /// logs a warning and returns null.
    /// </summary>
    internal static HelNativeVisual Create(GameObject prefab, string branch, string clipName, Material material)
    {
        if (!prefab) return null;
        var source = string.IsNullOrEmpty(branch) ? prefab.transform : prefab.transform.Find(branch);
        if (!source) return null;
        var result = new HelNativeVisual { Root = new("VM.Hel." + prefab.name) };
        try
        {
            var map = new Dictionary<Transform, Transform>();
            var root = Copy(source, result.Root.transform, map);
            // Copy reproduced the branch's local pose inside the prefab. Zeroing position and
            // rotation puts the branch at Root's origin while keeping its scale.
            root.localPosition = Vector3.zero; root.localRotation = Quaternion.identity;
            foreach (var skin in source.GetComponentsInChildren<SkinnedMeshRenderer>(true)) if (skin.sharedMesh)
            {
                var target = map[skin.transform].gameObject.AddComponent<SkinnedMeshRenderer>();
                target.sharedMesh = skin.sharedMesh;
                var bones = skin.bones;
                // Each source bone is remapped to its clone. Null bones and bones outside the
                // copied branch become null slots, so the bone count still matches the mesh
                // bindposes.
                for (int i = 0; i < bones.Length; i++) bones[i] = bones[i] && map.TryGetValue(bones[i], out var mapped) ? mapped : null;
                target.bones = bones;
                // Falls back to the copied branch root when the source has no root bone or its
                // root bone lies outside the branch.
                target.rootBone = skin.rootBone && map.TryGetValue(skin.rootBone, out var rootBone) ? rootBone : root;
                target.localBounds = skin.localBounds;
                target.updateWhenOffscreen = true;
                Setup(target, material, skin.sharedMesh.subMeshCount);
                result.Renderers.Add(target);
            }
            // Static parts get a fresh MeshFilter and MeshRenderer on their cloned transform. Only
            // the mesh is taken from the source; the materials come from the supplied material.
            foreach (var filter in source.GetComponentsInChildren<MeshFilter>(true)) if (filter.sharedMesh)
            {
                var target = map[filter.transform].gameObject;
                target.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                var renderer = target.AddComponent<MeshRenderer>();
                Setup(renderer, material, filter.sharedMesh.subMeshCount);
                result.Renderers.Add(renderer);
            }
            // A null clipName skips animation. A name that cannot be found throws, even when no
            // Animator exists, so the catch below discards the whole visual rather than returning
            // an unanimated copy.
            if (clipName != null)
            {
                var sourceAnimator = source.GetComponentInChildren<Animator>(true);
                AnimationClip clip = null;
                if (sourceAnimator && sourceAnimator.runtimeAnimatorController)
                    foreach (var candidate in sourceAnimator.runtimeAnimatorController.animationClips) if (candidate && candidate.name == clipName) { clip = candidate; break; }
                if (!clip) throw new InvalidOperationException("Verified clip unavailable: " + prefab.name + "/" + clipName);
                // The Animator sits on the clone of the transform that held the source Animator,
                // so the clip's relative binding paths resolve the same way. Event firing is
                // disabled so clip events are not sent to the copy.
                var animator = map[sourceAnimator.transform].gameObject.AddComponent<Animator>();
                animator.avatar = sourceAnimator.avatar; animator.fireEvents = false; animator.applyRootMotion = false; animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                result.Graph = UnityEngine.Playables.PlayableGraph.Create("VM.Hel." + clipName);
                result.Graph.SetTimeUpdateMode(UnityEngine.Playables.DirectorUpdateMode.Manual);
                var playable = UnityEngine.Animations.AnimationClipPlayable.Create(result.Graph, clip);
                playable.SetApplyFootIK(false); playable.SetApplyPlayableIK(false);
                UnityEngine.Animations.AnimationPlayableOutput.Create(result.Graph, "Visual", animator).SetSourcePlayable(playable);
                // Evaluate(0) poses the rig at the start of the clip at once, so the first
                // rendered frame is not the bind pose.
                result.Graph.Play(); result.Graph.Evaluate(0f);
                Plugin.Log.LogInfo("Hel native visual: " + prefab.name + "; clip=" + clip.name + "; render-only");
            }
            // Only a prefab named "Ghost" gets particles: each of the three named systems is
            // replaced by a synthetic system parented to its clone.
            if (prefab.name == "Ghost") foreach (var particle in source.GetComponentsInChildren<ParticleSystem>(true))
                if (particle.name == "black_smoke" || particle.name == "SmallerSmoke" || particle.name == "trails")
                    result.Particles.Add(CopyParticles(particle, map[particle.transform], false));
            return result;
        }
        catch (Exception ex) { result.Dispose(); Plugin.Log.LogWarning("Hel visual skipped: " + ex.Message); return null; }
    }
    /// <summary>
    /// Repeats one material across every submesh slot. For example, a subMeshCount of 3 gives three
    /// references to the same material, and a count of 0 still gives one slot through Max. Shadows
    /// and light and reflection probes are turned off for every renderer set up here.
    /// </summary>
    internal static void Setup(Renderer renderer, Material material, int count = 1)
    {
        var materials = new Material[Mathf.Max(1, count)];
        for (int i = 0; i < materials.Length; i++) materials[i] = material;
        renderer.sharedMaterials = materials;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
    }
    /// <summary>
    /// Builds a new particle system instead of cloning the original. Only grid texture-sheet
    /// animation and the renderer's material, mode, mesh, length scale and velocity scale come from
    /// the original; lifetime, size, colour, emission and shape are fixed values chosen by fog.
    /// </summary>
    internal static ParticleSystem CopyParticles(ParticleSystem original, Transform parent, bool fog)
    {
        var go = new GameObject("VM.Hel.NativeParticles"); go.transform.SetParent(parent, false);
        // Stops and clears the newly added system so it is configured from a stopped state and
        // starts only at the Play call at the end.
        var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        // Invert the parent scale so local bounds and swarm radius remain absolute, not twice-scaled.
        var scale = parent.lossyScale;
        // Example: a parent lossy scale of (2, 2, 0.5) gives a local scale of (0.5, 0.5, 2), so
        // the object ends up at roughly unit world scale. The 0.001 floor prevents division by
        // zero, and Abs keeps any parent mirroring.
        go.transform.localScale = new(1f / Mathf.Max(0.001f, Mathf.Abs(scale.x)), 1f / Mathf.Max(0.001f, Mathf.Abs(scale.y)),
            1f / Mathf.Max(0.001f, Mathf.Abs(scale.z)));
        // World simulation space leaves particles where they were emitted when the parent moves.
        var m = ps.main; m.loop = true; m.playOnAwake = false; m.simulationSpace = ParticleSystemSimulationSpace.World;
        // Non-fog gives small wisps: at most 35 particles, 10 per second, living 1.4–3.2 s. Fog
        // gives at most 60 broad puffs, 4 per second, living 8–14 s.
        m.maxParticles = fog ? 60 : 35; m.startLifetime = fog ? new(8f, 14f) : new(1.4f, 3.2f); m.startSpeed = new(0.05f, 0.15f);
        m.startSize = fog ? new(5f, 9f) : new(0.22f, 0.65f); m.startColor = new Color(0.4f, 1f, 0.55f, fog ? 0.13f : 0.38f);
        var emission = ps.emission; emission.enabled = true; emission.rateOverTime = fog ? 4f : 10f;
        var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = fog ? new(18f, 0.2f, 18f) : new(0.4f, 1f, 0.4f);
        // Only non-fog particles get a constant upward drift of 0.11 per second in world space.
        if (!fog) { var velocity = ps.velocityOverLifetime; velocity.enabled = false; velocity.space = ParticleSystemSimulationSpace.World; velocity.x = new(0f); velocity.y = new(0.11f); velocity.z = new(0f); velocity.enabled = true; }
        var color = ps.colorOverLifetime; color.enabled = true;
        var gradient = new Gradient();
        // The colour keys are white, so the start tint is kept, while alpha fades in from 0 to
        // full by 20% of the lifetime and back to 0 at the end.
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, fog ? 0.2f : 0.2f), new GradientAlphaKey(0f, 1f) });
        color.color = gradient;
        var animation = ps.textureSheetAnimation; var sourceAnimation = original.textureSheetAnimation;
        // Sheet animation is copied only when the original has it enabled in Grid mode; otherwise
        // the new system shows the whole texture.
        if (sourceAnimation.enabled && sourceAnimation.mode == ParticleSystemAnimationMode.Grid)
        {
            animation.enabled = true; animation.mode = sourceAnimation.mode; animation.numTilesX = sourceAnimation.numTilesX; animation.numTilesY = sourceAnimation.numTilesY;
            animation.animation = sourceAnimation.animation; animation.frameOverTime = sourceAnimation.frameOverTime; animation.startFrame = sourceAnimation.startFrame; animation.cycleCount = sourceAnimation.cycleCount;
        }
        var renderer = ps.GetComponent<ParticleSystemRenderer>(); var originalRenderer = original.GetComponent<ParticleSystemRenderer>();
        // Without an original renderer, the new renderer keeps its default material and mode; only
        // the shadow settings below still apply.
        if (originalRenderer)
        {
            renderer.sharedMaterial = originalRenderer.sharedMaterial; renderer.renderMode = originalRenderer.renderMode;
            if (originalRenderer.renderMode == ParticleSystemRenderMode.Mesh) renderer.mesh = originalRenderer.mesh;
            renderer.lengthScale = originalRenderer.lengthScale; renderer.velocityScale = originalRenderer.velocityScale;
        }
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        ps.Play(); return ps;
    }
}
/// <summary>
/// Holds a single static visual tied to Owner. Attempted blocks a failed build from being retried
/// every frame until Clear runs or a different player is passed.
/// </summary>
internal static class HelPlayerSkeleton
{
    private static GameObject Visual; private static Player Owner; private static SkinnedMeshRenderer Renderer; private static Material Material; private static bool Attempted;
    /// <summary>
    /// HeadFit is a child of the player's Head bone and takes Head's slot in the borrowed bone
    /// list. JawFit is a child of HeadFit and copies the player's Jaw every frame.
    /// </summary>
    private static Transform HeadFit, HeadSource, JawFit, JawSource;
    internal static void Clear()
    {
        // HeadFit lives under the player's bone rather than under Visual, so it has to be
        // destroyed on its own. JawFit goes with it as its child.
        if (HeadFit) UnityEngine.Object.Destroy(HeadFit.gameObject);
        JawSource = null; JawFit = null; HeadSource = null; HeadFit = null;
        if (Visual) { Visual.SetActive(false); UnityEngine.Object.Destroy(Visual); }
        if (Material) UnityEngine.Object.Destroy(Material);
        Visual = null; Renderer = null; Material = null; Owner = null; Attempted = false;
    }
    /// <summary>
    /// Scales and offsets HeadFit so the donor's head box fits inside the player's head box.
    /// Example: donor size (0.2, 0.25, 0.2) and target size (0.18, 0.24, 0.2) give ratios 0.9, 0.96
    /// and 1.0; the minimum 0.9 × 0.90 = 0.81, which lies within the 0.35–1.25 clamp. The offset
    /// target.center − donor.center × 0.81 then aligns the centres. If this fails, HeadFit keeps
    /// the 0.82 scale and zero offset set by the caller.
    /// </summary>
    private static void FitSkull(SkinnedMeshRenderer source, SkinnedMeshRenderer body)
    {
        try
        {
            if (!HeadBounds(source, out var donor) || !HeadBounds(body, out var target))
            {
                Plugin.Log.LogWarning("Hel skull: mesh head bounds unavailable; using centred 82% fallback"); return;
            }
            // No division by zero can occur here, because HeadBounds succeeds only when every axis
            // exceeds 0.00001.
            var ratio = new Vector3(target.size.x / donor.size.x, target.size.y / donor.size.y, target.size.z / donor.size.z);
            var scale = Mathf.Clamp(Mathf.Min(ratio.x, Mathf.Min(ratio.y, ratio.z)) * 0.90f, 0.35f, 1.25f);
            HeadFit.localScale = Vector3.one * scale;
            HeadFit.localPosition = target.center - donor.center * scale;
            Plugin.Log.LogInfo("Hel skull: bind-pose bounds fitted; scale=" + scale + "; offset=" + HeadFit.localPosition);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Hel skull: centred fallback; " + ex.Message); }
    }
    /// <summary>
    /// Boxes the vertices that carry at least 0.7 total weight on the first bone named "Head",
    /// mapped into that bone's bind space. The resulting bounds are in Head-local space, which
    /// matches HeadFit's local space. It fails on an unreadable mesh, mismatched weight data, no
    /// Head bone, fewer than 8 qualifying vertices or a flat box.
    /// </summary>
    private static bool HeadBounds(SkinnedMeshRenderer renderer, out Bounds bounds)
    {
        bounds = default; var mesh = renderer.sharedMesh; if (!mesh || !mesh.isReadable) return false;
        var bones = renderer.bones; int head = -1;
        for (int i = 0; i < bones.Length; i++) if (bones[i] && bones[i].name == "Head") { head = i; break; }
        if (head < 0) return false;
        var vertices = mesh.vertices; var weights = mesh.boneWeights; var bind = mesh.bindposes;
        if (weights.Length != vertices.Length || head >= bind.Length) return false;
        int count = 0;
        for (int v = 0; v < vertices.Length; v++)
        {
            var w = weights[v];
            var influence = (w.boneIndex0 == head ? w.weight0 : 0f) + (w.boneIndex1 == head ? w.weight1 : 0f) +
                (w.boneIndex2 == head ? w.weight2 : 0f) + (w.boneIndex3 == head ? w.weight3 : 0f);
            if (influence < 0.7f) continue;
            var point = bind[head].MultiplyPoint3x4(vertices[v]);
            // The first qualifying point seeds a zero-size box, and each later point enlarges it.
            if (count++ == 0) bounds = new(point, Vector3.zero); else bounds.Encapsulate(point);
        }
        return count >= 8 && bounds.size.x > 0.00001f && bounds.size.y > 0.00001f && bounds.size.z > 0.00001f;
    }
    internal static void Update(Player player, float intensity)
    {
        // A different player discards the existing visual and allows a fresh attempt.
        if (Attempted && Owner != player) Clear();
        if (!Visual && !Attempted)
        {
            Attempted = true; Owner = player;
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Skeleton") : null;
            var source = prefab ? prefab.transform.Find("Visual/_skeleton_base/Skeleton")?.GetComponent<SkinnedMeshRenderer>() : null;
            var body = player.transform.Find("Visual/body")?.GetComponent<SkinnedMeshRenderer>();
            var shader = FxBundle.Load<Shader>("Assets/HelSpectral.shader");
            // The early return leaves Attempted set, so a missing part is reported once rather
            // than every frame.
            if (!source || !source.sharedMesh || !body || !shader)
            { Plugin.Log.LogWarning("Hel inner skeleton unavailable: native Skeleton or Player/body missing"); return; }
            // Player bones are looked up by name; if two bones share a name, the later one wins.
            var playerBones = new Dictionary<string, Transform>(); foreach (var bone in body.bones) if (bone) playerBones[bone.name] = bone;
            var borrowed = source.bones;
            // TryGetValue writes the player's bone with the same name straight into borrowed[i]. A
            // single unmatched name aborts the build before any material or object is created.
            for (int i = 0; i < borrowed.Length; i++) if (!borrowed[i] || !playerBones.TryGetValue(borrowed[i].name, out borrowed[i]))
            { Plugin.Log.LogWarning("Hel inner skeleton skipped: unmatched anatomical bone"); return; }
            Material = new(shader) { hideFlags = HideFlags.HideAndDontSave };
            Material.SetFloat("_VMHMode", 4f); Material.SetFloat("_VMHDepth", 8f);
            Visual = new("VM.Hel.InnerSkeleton"); Visual.transform.SetParent(player.transform, false);
            // Gives Visual the same offset, rotation and per-axis scale ratio relative to the
            // player that the donor renderer had relative to its prefab root.
            Visual.transform.localPosition = prefab.transform.InverseTransformPoint(source.transform.position);
            Visual.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * source.transform.rotation;
            var sourceScale = source.transform.lossyScale; var parentScale = prefab.transform.lossyScale;
            Visual.transform.localScale = new(sourceScale.x / parentScale.x, sourceScale.y / parentScale.y, sourceScale.z / parentScale.z);
            // Without a Head bone, the Head slot keeps the player's own bone and no skull fitting
            // happens.
            if (playerBones.TryGetValue("Head", out var headBone))
            {
                HeadFit = new GameObject("VM.Hel.SkullFit").transform;
                HeadFit.SetParent(headBone, false); HeadFit.localPosition = Vector3.zero; HeadFit.localScale = Vector3.one * 0.82f;
                HeadSource = headBone; FitSkull(source, body);
                for (int i = 0; i < borrowed.Length; i++)
                {
                    // Head vertices follow HeadFit and so take on the fitted scale and offset.
                    // Rebinding the jaw to JawFit under HeadFit makes the jaw share that fit.
                    if (borrowed[i] == headBone) borrowed[i] = HeadFit;
                    else if (borrowed[i].name == "Jaw")
                    {
                        JawSource = borrowed[i]; JawFit = new GameObject("VM.Hel.JawFit").transform; JawFit.SetParent(HeadFit, false);
                        borrowed[i] = JawFit;
                    }
                }
            }
            Renderer = Visual.AddComponent<SkinnedMeshRenderer>(); Renderer.sharedMesh = source.sharedMesh; Renderer.bones = borrowed;
            // The root bone is matched by name and falls back to the body's root bone.
            Renderer.rootBone = source.rootBone && playerBones.TryGetValue(source.rootBone.name, out var rootBone) ? rootBone : body.rootBone;
            Renderer.localBounds = source.localBounds; Renderer.updateWhenOffscreen = true;
            HelNativeVisual.Setup(Renderer, Material, source.sharedMesh.subMeshCount);
            Plugin.Log.LogInfo("Hel inner skeleton: " + borrowed.Length + " native bones following Player; private skull/jaw fitting; no independent animation");
        }
        // Re-expresses the player's Jaw pose relative to Head every frame. Under the scaled
        // HeadFit, the jaw then moves with the player's jaw while staying fitted to the skull.
        if (JawFit && JawSource && HeadSource)
        {
            JawFit.localPosition = HeadSource.InverseTransformPoint(JawSource.position);
            JawFit.localRotation = Quaternion.Inverse(HeadSource.rotation) * JawSource.rotation;
            var jawScale = JawSource.lossyScale; var headScale = HeadSource.lossyScale;
            JawFit.localScale = new(jawScale.x / headScale.x, jawScale.y / headScale.y, jawScale.z / headScale.z);
        }
        // Alpha is intensity × (0.38 ± 0.06), oscillating with a period of about 8.4 s; at
        // intensity 1 it ranges over 0.32–0.44.
        if (Material) Material.SetColor("_VMHColor", new Color(0.42f, 1.15f, 0.62f, intensity * (0.38f + 0.06f * Mathf.Sin(Time.time * 0.75f))));
        // The visual is hidden when the player is null or dead or intensity is at most 0. It still
        // exists and reappears without a rebuild.
        if (Visual) Visual.SetActive(player && !player.IsDead() && intensity > 0f);
    }
}
/// <summary>
/// A reusable frozen copy with one skinned and one rigid renderer; each capture enables exactly one
/// of them.
/// </summary>
internal sealed class HelPoseEcho
{
    private readonly GameObject Root; private readonly SkinnedMeshRenderer Skin; private readonly MeshRenderer Static; private readonly MeshFilter Filter;
    private Transform[] Binding;
    private readonly List<Transform> Bones = new();
    internal float End; internal Renderer Renderer { get; private set; }
    internal HelPoseEcho(Transform parent, Material material)
    {
        Root = new("VM.Hel.FrozenPose"); Root.transform.SetParent(parent, false);
        var skinObject = new GameObject("Skin"); skinObject.transform.SetParent(Root.transform, false); Skin = skinObject.AddComponent<SkinnedMeshRenderer>();
        var rigidObject = new GameObject("Rigid"); rigidObject.transform.SetParent(Root.transform, false); Filter = rigidObject.AddComponent<MeshFilter>(); Static = rigidObject.AddComponent<MeshRenderer>();
        // Root stays inactive until a Capture succeeds.
        HelNativeVisual.Setup(Skin, material); HelNativeVisual.Setup(Static, material); Root.SetActive(false);
    }
    /// <summary>
    /// Copies the world pose but writes lossyScale into localScale. That matches the source's world
    /// scale only while Root's own world scale is one.
    /// </summary>
    private static void Pose(Transform target, Transform source) { target.SetPositionAndRotation(source.position, source.rotation); target.localScale = source.lossyScale; }
    internal bool Capture(Renderer source, float lifetime, Material material)
    {
        // Skinned sources are accepted only up to 20000 vertices and 80 bones. A skinned renderer
        // over either limit returns false, because it does not qualify for the MeshRenderer
        // branch.
        if (source is SkinnedMeshRenderer skin && skin.sharedMesh && skin.sharedMesh.vertexCount <= 20000)
        {
            var bones = skin.bones; if (bones.Length > 80) return false;
            // Proxy bones form a pool that only grows and is reused across captures; any extra
            // ones stay idle.
            while (Bones.Count < bones.Length) { var bone = new GameObject("FrozenBone").transform; bone.SetParent(Root.transform, false); Bones.Add(bone); }
            if (Binding == null || Binding.Length != bones.Length) Binding = new Transform[bones.Length];
            Transform rootBone = null;
            for (int i = 0; i < bones.Length; i++)
            {
                // Null source bones keep null slots, so the binding length still matches the
                // mesh's bindposes.
                Binding[i] = bones[i] ? Bones[i] : null;
                if (bones[i])
                {
                    Pose(Bones[i], bones[i]);
                    // rootBone stays null when the source's root bone is not in its bone list.
                    if (bones[i] == skin.rootBone) rootBone = Bones[i];
                }
            }
            Pose(Skin.transform, skin.transform);
            Skin.sharedMesh = skin.sharedMesh; Skin.bones = Binding; Skin.rootBone = rootBone; Skin.localBounds = skin.localBounds; Skin.updateWhenOffscreen = false;
            HelNativeVisual.Setup(Skin, material, skin.sharedMesh.subMeshCount); Skin.enabled = true; Static.enabled = false; Renderer = Skin;
        }
        else if (source is MeshRenderer && source.GetComponent<MeshFilter>() is { } filter && filter.sharedMesh)
        {
            Pose(Static.transform, source.transform); Filter.sharedMesh = filter.sharedMesh; HelNativeVisual.Setup(Static, material, filter.sharedMesh.subMeshCount);
            Skin.enabled = false; Static.enabled = true; Renderer = Static;
        }
        else return false;
        // A failed capture returns before this point, leaving the previous echo, its End and its
        // visibility unchanged.
        End = Time.time + lifetime; Root.SetActive(true); return true;
    }
    /// <summary>
    /// Once End has passed, Root is hidden and only a new Capture shows it again. Before that, each
    /// call applies the caller's property block to whichever renderer is active.
    /// </summary>
    internal void Update(MaterialPropertyBlock block) { if (Time.time >= End) { Root.SetActive(false); return; } if (Renderer) Renderer.SetPropertyBlock(block); }
    internal void Dispose() { if (Root) { Root.SetActive(false); UnityEngine.Object.Destroy(Root); } }
}
