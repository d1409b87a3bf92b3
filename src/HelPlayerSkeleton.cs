using System.Collections.Generic;
using UnityEngine;
using VikingMushrooms.Systems;

namespace VikingMushrooms.Systems;

// A complete inner skeleton parented to, and posed by, ordinary Player bones.
// The native Skeleton mesh is reused with every triangle that leans on the Jaw
// bone removed. Normal locomotion stays on Player; the skeleton has no
// animation of its own.
internal static class HelPlayerSkeleton
{
    private static GameObject Visual;
    /// <summary>
    /// Player the visual was built for; Update calls Clear when it is given a different player.
    /// </summary>
    private static Player Owner;
    private static SkinnedMeshRenderer Renderer;
    private static Material Material;
    /// <summary>
    /// Only the owned copy is kept here; when WithoutJaw returns the shared original this stays
    /// null, so Clear never destroys the shared asset.
    /// </summary>
    private static Mesh JawlessMesh;
    /// <summary>
    /// Set before the build is tried, so a failed build is not retried every frame; only Clear
    /// resets it.
    /// </summary>
    private static bool Attempted;
    // The skeleton is proportionally fitted to the Player skull and leaves every
    // ordinary animator bone under Player's control.
    private static Transform HeadFit;
    /// <summary>
    /// HeadSource and JawSource are the real animated player bones that JawFit is re-posed from on
    /// every Update.
    /// </summary>
    private static Transform HeadSource;
    private static Transform JawFit;
    private static Transform JawSource;

    internal static void Clear()
    {
        // HeadFit hangs under the player's Head bone, not under Visual, so it needs its own
        // Destroy; JawFit goes with it as its child.
        if (HeadFit) Object.Destroy(HeadFit.gameObject);
        JawSource = JawFit = HeadSource = HeadFit = null;
        // Destroy takes effect at frame end, so deactivating first hides the skeleton at once.
        if (Visual) { Visual.SetActive(false); Object.Destroy(Visual); }
        if (Material) Object.Destroy(Material);
        if (JawlessMesh) Object.Destroy(JawlessMesh);
        JawlessMesh = null;
        Visual = null; Renderer = null; Material = null; Owner = null; Attempted = false;
    }

    // Copy the mesh and drop every triangle with a vertex weighted more than
    // 5% to the Jaw bone. Unreadable meshes or a missing Jaw keep the original.
    private static Mesh WithoutJaw(SkinnedMeshRenderer source)
    {
        Mesh original = source.sharedMesh;
        if (!original.isReadable) return original;
        int jaw = -1; Transform[] bones = source.bones;
        // The loop has no break, so if several bones are named Jaw the last one wins.
        for (int i = 0; i < bones.Length; i++) if (bones[i] && bones[i].name == "Jaw") jaw = i;
        if (jaw < 0) return original;
        var weights = original.boneWeights;
        var masked = new bool[weights.Length];
        for (int i = 0; i < weights.Length; i++)
        {
            BoneWeight w = weights[i];
            // Example: a vertex with 0.7 Head and 0.3 Jaw gives influence 0.3, above 0.05, so it
            // is masked.
            float influence = (w.boneIndex0 == jaw ? w.weight0 : 0f) + (w.boneIndex1 == jaw ? w.weight1 : 0f)
                            + (w.boneIndex2 == jaw ? w.weight2 : 0f) + (w.boneIndex3 == jaw ? w.weight3 : 0f);
            masked[i] = influence > .05f;
        }
        // The copy keeps vertices, weights and bind poses in the original bone order; only the
        // index lists change.
        JawlessMesh = Object.Instantiate(original); JawlessMesh.name = "VM.Hel.JawlessSkeleton";
        for (int sub = 0; sub < original.subMeshCount; sub++)
        {
            int[] triangles = original.GetTriangles(sub); var kept = new List<int>();
            for (int i = 0; i < triangles.Length; i += 3)
                if (!masked[triangles[i]] && !masked[triangles[i + 1]] && !masked[triangles[i + 2]])
                { kept.Add(triangles[i]); kept.Add(triangles[i + 1]); kept.Add(triangles[i + 2]); }
            JawlessMesh.SetTriangles(kept, sub, false);
        }
        return JawlessMesh;
    }

    // Fit the native skull mesh into Player's Head bone. Scaling by the ratio of
    // the two bind-space head bounds keeps the skull's proportions together.
    private static void FitSkull(SkinnedMeshRenderer source, SkinnedMeshRenderer body)
    {
        try
        {
            // On failure HeadFit keeps the 0.82 scale and zero offset that Update gave it.
            if (!HeadBounds(source, out Bounds s) || !HeadBounds(body, out Bounds b))
            {
                Plugin.Log.LogWarning("Hel skull: mesh head bounds unavailable; using centred 82% fallback");
                return;
            }
            Vector3 ratio = new(b.size.x / s.size.x, b.size.y / s.size.y, b.size.z / s.size.z);
            // Example: ratio (0.8, 1.0, 0.9) gives min 0.8, times 0.9 is 0.72, inside the 0.35 to
            // 1.25 clamp. One uniform factor keeps the skull from stretching per axis.
            float scale = Mathf.Clamp(Mathf.Min(ratio.x, Mathf.Min(ratio.y, ratio.z)) * .9f, .35f, 1.25f);
            HeadFit.localScale = Vector3.one * scale;
            // Both centres are in Head bind space, so the scaled skull centre lands on the body's
            // head centre. Example: b.center y 0.1, s.center y 0.12 and scale 0.72 give an offset
            // y of 0.0136.
            HeadFit.localPosition = b.center - s.center * scale;
            Plugin.Log.LogInfo("Hel skull: bind-pose bounds fitted; scale=" + scale + "; offset=" + HeadFit.localPosition);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Hel skull: centred fallback; " + e.Message); }
    }

    // Vertices with at least 70% Head bone influence define the head bounds.
    // Bind poses keep it independent of the current animation.
    private static bool HeadBounds(SkinnedMeshRenderer renderer, out Bounds bounds)
    {
        bounds = default;
        Mesh mesh = renderer.sharedMesh;
        if (!mesh || !mesh.isReadable) return false;
        Transform[] bones = renderer.bones;
        int head = -1;
        // Unlike the jaw search, this takes the first bone named Head.
        for (int i = 0; i < bones.Length; i++) if (bones[i] && bones[i].name == "Head") { head = i; break; }
        if (head < 0) return false;
        Vector3[] vertices = mesh.vertices;
        BoneWeight[] weights = mesh.boneWeights;
        Matrix4x4[] binds = mesh.bindposes;
        // Mismatched weight and vertex arrays or a missing bind pose would index out of range
        // below.
        if (weights.Length != vertices.Length || head >= binds.Length) return false;
        int count = 0;
        for (int i = 0; i < vertices.Length; i++)
        {
            BoneWeight w = weights[i];
            float attached = (w.boneIndex0 == head ? w.weight0 : 0f) + (w.boneIndex1 == head ? w.weight1 : 0f)
                           + (w.boneIndex2 == head ? w.weight2 : 0f) + (w.boneIndex3 == head ? w.weight3 : 0f);
            if (attached < .7f) continue;
            // The bind pose maps mesh space into the Head bone's frame, the same frame HeadFit is
            // placed in.
            Vector3 local = binds[head].MultiplyPoint3x4(vertices[i]);
            // The first accepted vertex seeds a zero-size box and Encapsulate grows it.
            if (count++ == 0) bounds = new Bounds(local, Vector3.zero);
            else bounds.Encapsulate(local);
        }
        // Needs at least 8 vertices and a real extent on every axis, which also keeps FitSkull's
        // divisions away from zero.
        return count >= 8 && bounds.size.x > 1e-5f && bounds.size.y > 1e-5f && bounds.size.z > 1e-5f;
    }

    internal static void Update(Player player, float intensity)
    {
        if (Attempted && Owner != player) Clear();
        if (!Visual && !Attempted)
        {
            Attempted = true; Owner = player;
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Skeleton") : null;
            // Both lookups use fixed hierarchy paths; any missing step leaves source or body null.
            SkinnedMeshRenderer source = prefab ? prefab.transform.Find("Visual/_skeleton_base/Skeleton")?.GetComponent<SkinnedMeshRenderer>() : null;
            SkinnedMeshRenderer body = player.transform.Find("Visual/body")?.GetComponent<SkinnedMeshRenderer>();
            Shader spectral = FxBundle.Load<Shader>("Assets/HelSpectral.shader");
            // Attempted is already true, so after this warning nothing is retried until Clear.
            if (!source || !source.sharedMesh || !body || !spectral)
            {
                Plugin.Log.LogWarning("Hel inner skeleton unavailable: native Skeleton or Player/body missing");
                return;
            }
            var playerBones = new Dictionary<string, Transform>();
            // If two body bones share a name, the later one wins.
            foreach (Transform transform in body.bones) if (transform) playerBones[transform.name] = transform;
            Transform[] bones = source.bones;
            for (int i = 0; i < bones.Length; i++)
            {
                // Every prefab bone must have a same-named player bone; the build aborts here,
                // before any object is created.
                if (!bones[i] || !playerBones.TryGetValue(bones[i].name, out Transform match)) { Plugin.Log.LogWarning("Hel inner skeleton skipped: unmatched anatomical bone"); return; }
                bones[i] = match;
            }
            Material = new Material(spectral) { hideFlags = HideFlags.HideAndDontSave };
            Material.SetFloat("_VMHMode", 4f); Material.SetFloat("_VMHDepth", 8f);
            Visual = new GameObject("VM.Hel.InnerSkeleton");
            Visual.transform.SetParent(player.transform, false);
            // Rebuilds the renderer's pose relative to the prefab root, so the mesh sits under the
            // player as it sat under the Skeleton root; scale is divided per axis.
            Visual.transform.localPosition = prefab.transform.InverseTransformPoint(source.transform.position);
            Visual.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * source.transform.rotation;
            Vector3 s = source.transform.lossyScale, p = prefab.transform.lossyScale;
            Visual.transform.localScale = new Vector3(s.x / p.x, s.y / p.y, s.z / p.z);
            if (playerBones.TryGetValue("Head", out Transform playerHead))
            {
                HeadFit = new GameObject("VM.Hel.SkullFit").transform;
                // The 0.82 scale is the default if FitSkull cannot compute bounds.
                HeadFit.SetParent(playerHead, false); HeadFit.localPosition = Vector3.zero; HeadFit.localScale = Vector3.one * .82f;
                HeadSource = playerHead; FitSkull(source, body);
                for (int i = 0; i < bones.Length; i++)
                {
                    // Skull vertices follow HeadFit, so they pick up its scale and offset while
                    // the player's own Head stays animated.
                    if (bones[i] == playerHead) bones[i] = HeadFit;
                    else if (bones[i].name == "Jaw")
                    {
                        JawSource = bones[i];
                        JawFit = new GameObject("VM.Hel.JawFit").transform;
                        JawFit.SetParent(HeadFit, false); bones[i] = JawFit;
                    }
                }
            }
            Renderer = Visual.AddComponent<SkinnedMeshRenderer>();
            // WithoutJaw reads the prefab renderer's bones, so the Jaw index matches the mesh's
            // bone weights.
            Renderer.sharedMesh = WithoutJaw(source);
            Renderer.bones = bones;
            // The root bone is matched by name; if there is none, the body's root is used.
            Renderer.rootBone = source.rootBone && playerBones.TryGetValue(source.rootBone.name, out Transform root) ? root : body.rootBone;
            // Bounds are recomputed from the borrowed bones every frame, so culling follows the
            // moving player.
            Renderer.localBounds = source.localBounds; Renderer.updateWhenOffscreen = true;
            HelNativeVisual.Setup(Renderer, Material, source.sharedMesh.subMeshCount);
            Plugin.Log.LogInfo("Hel inner skeleton: " + bones.Length + " native bones following Player; private skull/jaw fitting; no independent animation");
        }
        if (JawFit && JawSource && HeadSource)
        {
            // The jaw's pose is taken in the real head's frame and applied under HeadFit.
            JawFit.localPosition = HeadSource.InverseTransformPoint(JawSource.position);
            JawFit.localRotation = Quaternion.Inverse(HeadSource.rotation) * JawSource.rotation;
            // Zero scale pulls the jaw bone's share of each vertex to the jaw pivot, flattening
            // any lightly jaw-weighted vertices that WithoutJaw kept.
            JawFit.localScale = Vector3.zero;
        }
        if (Material)
            Material.SetColor("_VMHColor", new Color(.22f, .72f, .34f,
                intensity * (.25f + .025f * Mathf.Sin(Time.time * .75f))));
        // Hidden while the player is missing or dead, or the intensity is zero.
        if (Visual) Visual.SetActive(player && !player.IsDead() && intensity > 0f);
    }
}

// A brief discrete ghost of the actual previous frame. Unlike the inner
// skeleton, a capture owns a mesh/bone pose and does not follow Player.
internal sealed class HelPoseEcho
{
    /// <summary>
    /// Parent of both renderers and all frozen bone copies; active only while an echo lives.
    /// </summary>
    private readonly GameObject Root;
    private SkinnedMeshRenderer Skin;
    private readonly MeshRenderer Static;
    private readonly MeshFilter Filter;
    private Transform[] Binding;
    /// <summary>
    /// A pool of bone copies that grows as needed and never shrinks, reused by every Capture.
    /// </summary>
    private readonly List<Transform> Bones = new();
    internal Renderer Renderer { get; private set; }
    /// <summary>
    /// Time at which Update hides the echo.
    /// </summary>
    internal float End;
    /// <summary>
    /// Kept so distance fading can measure how far the live renderer has moved.
    /// </summary>
    private Renderer Source;
    private Vector3 CapturedCenter;
    private float Born, Duration;
    private bool DistanceFade;
    private Color Tint;

    /// <summary>
    /// Builds one skinned and one rigid renderer; Capture enables whichever matches the source.
    /// </summary>
    internal HelPoseEcho(Transform parent, Material material)
    {
        Root = new GameObject("VM.Hel.FrozenPose");
        Root.transform.SetParent(parent, false);
        var skinObject = new GameObject("Skin"); skinObject.transform.SetParent(Root.transform, false);
        Skin = skinObject.AddComponent<SkinnedMeshRenderer>();
        var staticObject = new GameObject("Rigid"); staticObject.transform.SetParent(Root.transform, false);
        Filter = staticObject.AddComponent<MeshFilter>(); Static = staticObject.AddComponent<MeshRenderer>();
        HelNativeVisual.Setup(Skin, material, 1); HelNativeVisual.Setup(Static, material, 1);
        Root.SetActive(false);
    }
    /// <summary>
    /// Copies world position and rotation; the source's world scale is written as the local scale.
    /// </summary>
    private static void Pose(Transform target, Transform source) { target.SetPositionAndRotation(source.position, source.rotation); target.localScale = source.lossyScale; }
    internal bool Capture(Renderer source, float lifetime, Material material, bool distanceFade = false)
    {
        // Meshes above 20000 vertices fall through to the rigid branch and, as skinned renderers,
        // are rejected there.
        if (source is SkinnedMeshRenderer s && s.sharedMesh && s.sharedMesh.vertexCount <= 20000)
        {
            // A different mesh gets a fresh Skin object rather than a reassignment on the old one.
            if (Skin.sharedMesh && Skin.sharedMesh != s.sharedMesh)
            {
                Skin.gameObject.SetActive(false); Object.Destroy(Skin.gameObject);
                var replacement = new GameObject("Skin"); replacement.transform.SetParent(Root.transform, false);
                Skin = replacement.AddComponent<SkinnedMeshRenderer>();
            }
            Transform[] bones = s.bones;
            if (bones.Length > 80) return false;
            while (Bones.Count < bones.Length)
            {
                Transform bone = new GameObject("FrozenBone").transform; bone.SetParent(Root.transform, false); Bones.Add(bone);
            }
            if (Binding == null || Binding.Length != bones.Length) Binding = new Transform[bones.Length];
            Transform rootBone = null;
            for (int i = 0; i < bones.Length; i++)
            {
                // Null source bones stay null, so binding indices still line up with the mesh's
                // bone weights.
                Binding[i] = bones[i] ? Bones[i] : null;
                if (!bones[i]) continue;
                Pose(Bones[i], bones[i]);
                // The root bone maps to its pooled frozen copy.
                if (bones[i] == s.rootBone) rootBone = Bones[i];
            }
            Pose(Skin.transform, s.transform);
            Skin.sharedMesh = s.sharedMesh; Skin.bones = Binding; Skin.rootBone = rootBone;
            // Bones never move after capture, so the copied local bounds stay valid and no
            // per-frame recompute is needed.
            Skin.localBounds = s.localBounds; Skin.updateWhenOffscreen = false;
            HelNativeVisual.Setup(Skin, material, s.sharedMesh.subMeshCount);
            Skin.enabled = true; Static.enabled = false; Renderer = Skin;
        }
        else if (source is MeshRenderer && source.GetComponent<MeshFilter>() is MeshFilter f && f.sharedMesh)
        {
            Pose(Static.transform, source.transform); Filter.sharedMesh = f.sharedMesh;
            HelNativeVisual.Setup(Static, material, f.sharedMesh.subMeshCount);
            Skin.enabled = false; Static.enabled = true; Renderer = Static;
        }
        else return false;
        // CapturedCenter is the world bounds centre at capture time, the baseline for distance
        // fading.
        Source = source; CapturedCenter = source.bounds.center;
        Born = Time.time; Duration = lifetime; DistanceFade = distanceFade;
        // Only distance-fade echoes read a tint; otherwise Update leaves the colour in the
        // caller's block untouched.
        Tint = distanceFade ? material.GetColor("_VMHColor") : Color.white;
        End = Time.time + lifetime; Root.SetActive(true); return true;
    }
    internal void Update(MaterialPropertyBlock block)
    {
        // Expiry only hides the echo; the instance stays ready for the next Capture.
        if (Time.time >= End) { Root.SetActive(false); return; }
        if (Renderer)
        {
            if (DistanceFade)
            {
                Color c = Tint;
                // A destroyed source counts as moved 3 units, past the 2.5 limit, so the echo
                // vanishes.
                float moved = Source ? Vector3.Distance(Source.bounds.center, CapturedCenter) : 3f;
                // Example: tint alpha 1, half the lifetime gone, moved 1.25 gives 1 × 0.4 × 0.5 ×
                // 0.5 = 0.1.
                c.a *= .4f * Mathf.Clamp01(1f - (Time.time - Born) / Duration) * Mathf.Clamp01(1f - moved / 2.5f);
                block.SetColor("_VMHColor", c);
            }
            // The block is applied even without distance fading, carrying whatever the caller set.
            Renderer.SetPropertyBlock(block);
        }
    }
    internal void Dispose() { if (Root) { Root.SetActive(false); Object.Destroy(Root); } }
}
