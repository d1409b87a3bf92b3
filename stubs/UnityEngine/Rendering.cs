/*
 * Stand-in for Unity's rendering types (not Unity): cameras with real projection maths and command buffers per
 * camera event, renderers with materials, property blocks and world bounds (isVisible tests them against the
 * frustums of the enabled cameras), materials and shaders as property bags with a global store, textures holding
 * pixels, render textures, sprites, lights, LOD groups, gradients, render settings, frustum maths, and the
 * placeholder asset bundle. CommandBuffer and Graphics.Blit only record what they were asked to draw; nothing is
 * rendered. Meshes are in Mesh.cs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum RenderTextureFormat { Default = 7 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1 }
    public enum LightShadows { None }
    public enum LineAlignment { View }
    public enum LineTextureMode { Stretch }

    /// <summary>Named shader properties as Unity keeps them on materials, property blocks and the global store.</summary>
    internal sealed class PropertyBag
    {
        internal Dictionary<int, float> floats = new Dictionary<int, float>();
        internal Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>(); // colours and vectors share a slot, as in Unity
        internal Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        internal Dictionary<int, Vector4> scaleOffsets = new Dictionary<int, Vector4>(); // texture scale (xy) and offset (zw)
        internal Dictionary<int, Matrix4x4> matrices = new Dictionary<int, Matrix4x4>();
        internal Dictionary<int, Vector4[]> vectorArrays = new Dictionary<int, Vector4[]>();
        internal bool isEmpty => floats.Count + vectors.Count + textures.Count + scaleOffsets.Count + matrices.Count + vectorArrays.Count == 0;
        internal bool Has(int id) => floats.ContainsKey(id) || vectors.ContainsKey(id) || textures.ContainsKey(id) || scaleOffsets.ContainsKey(id) || matrices.ContainsKey(id) || vectorArrays.ContainsKey(id);
        internal void Clear() { floats.Clear(); vectors.Clear(); textures.Clear(); scaleOffsets.Clear(); matrices.Clear(); vectorArrays.Clear(); }
        internal PropertyBag Copy() => new PropertyBag
        {
            floats = new Dictionary<int, float>(floats), vectors = new Dictionary<int, Vector4>(vectors), textures = new Dictionary<int, Texture>(textures),
            scaleOffsets = new Dictionary<int, Vector4>(scaleOffsets), matrices = new Dictionary<int, Matrix4x4>(matrices),
            vectorArrays = vectorArrays.ToDictionary(p => p.Key, p => (Vector4[])p.Value.Clone()),
        };
        internal void CopyFrom(PropertyBag o) { PropertyBag c = o.Copy(); floats = c.floats; vectors = c.vectors; textures = c.textures; scaleOffsets = c.scaleOffsets; matrices = c.matrices; vectorArrays = c.vectorArrays; }
        internal float Float(int id) => floats.TryGetValue(id, out float f) ? f : 0f;
        internal Vector4 Vector(int id) => vectors.TryGetValue(id, out Vector4 v) ? v : Vector4.zero;
        internal Texture Tex(int id) => textures.TryGetValue(id, out Texture t) ? t : null;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> names = new List<string>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal static readonly PropertyBag globals = new PropertyBag();
        // Properties some of the game's built-in shaders declare (name, type); other shaders declare none unless a stand-in adds them.
        static readonly Dictionary<string, (string, ShaderPropertyType)[]> builtIn = new Dictionary<string, (string, ShaderPropertyType)[]>
        {
            ["Particles/Standard Unlit"] = new[] { ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color), ("_EmissionColor", ShaderPropertyType.Color),
                ("_Mode", ShaderPropertyType.Float), ("_SrcBlend", ShaderPropertyType.Float), ("_DstBlend", ShaderPropertyType.Float), ("_ZWrite", ShaderPropertyType.Float), ("_Cull", ShaderPropertyType.Float) },
        };
        internal readonly List<(int id, ShaderPropertyType type)> declared = new List<(int, ShaderPropertyType)>();
        internal readonly PropertyBag defaults = new PropertyBag();
        internal readonly Dictionary<string, string> tags = new Dictionary<string, string>();

        internal Shader(string name) { this.name = name; }
        /// <summary>
        /// Always true unless the host changes it, unlike Unity, which reports whether the shader
        /// can run on the current graphics hardware.
        /// </summary>
        public bool isSupported { get; internal set; } = true;
        /// <summary>
        /// Fixed at 2000 unless the host sets it, whereas Unity reads a shader's queue from its
        /// Queue tag.
        /// </summary>
        public int renderQueue { get; internal set; } = 2000;
        /// <summary>Adds a property the shader declares, with its default value (for the stand-in world).</summary>
        internal void Declare(string property, ShaderPropertyType type, object defaultValue = null)
        {
            int id = PropertyToID(property);
            if (!declared.Any(d => d.id == id)) declared.Add((id, type));
            if (defaultValue is float f) defaults.floats[id] = f;
            else if (defaultValue is Color c) defaults.vectors[id] = c;
            else if (defaultValue is Vector4 v) defaults.vectors[id] = v;
            else if (defaultValue is Texture t) defaults.textures[id] = t;
        }
        internal bool Declares(int id) => declared.Any(d => d.id == id);

        /// <summary>The game ships its shaders, so any non-empty name finds one (the same object each time).</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (found.TryGetValue(name, out Shader s) && s) return s;
            // Unity's Shader.Find returns null when no shader of that name is in the build; here
            // any unknown non-empty name creates a new shader and caches it.
            s = new Shader(name);
            if (builtIn.TryGetValue(name, out var props)) foreach (var (p, t) in props) s.Declare(p, t, t == ShaderPropertyType.Color ? Color.white : null);
            return found[name] = s;
        }
        public static int PropertyToID(string name)
        {
            name ??= "";
            if (ids.TryGetValue(name, out int id)) return id;
            names.Add(name); return ids[name] = names.Count;
        }
        internal static string IDToName(int id) => id >= 1 && id <= names.Count ? names[id - 1] : "";
        public int GetPropertyCount() => declared.Count;
        public string GetPropertyName(int index) => IDToName(declared[index].id);
        public ShaderPropertyType GetPropertyType(int index) => declared[index].type;
        public static void SetGlobalFloat(string name, float value) => globals.floats[PropertyToID(name)] = value;
        public static float GetGlobalFloat(string name) => globals.Float(PropertyToID(name));
        public static void SetGlobalColor(string name, Color value) => globals.vectors[PropertyToID(name)] = value;
        public static void SetGlobalColor(int id, Color value) => globals.vectors[id] = value;
        public static Color GetGlobalColor(string name) => globals.Vector(PropertyToID(name));
        public static Color GetGlobalColor(int id) => globals.Vector(id);
    }

    public class Material : Object
    {
        Shader shaderRef;
        internal PropertyBag bag = new PropertyBag();
        internal HashSet<string> keywords = new HashSet<string>();
        int queue = -1;

        public Material(Shader shader) { shaderRef = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            shaderRef = source.shaderRef; bag = source.bag.Copy(); keywords = new HashSet<string>(source.keywords); queue = source.queue; name = source.name;
        }
        internal override Object CloneObject()
        {
            var m = (Material)base.CloneObject(); m.bag = bag.Copy(); m.keywords = new HashSet<string>(keywords); return m;
        }
        public Shader shader { get => shaderRef; set => shaderRef = value; }
        /// <summary>-1 means the shader's own queue.</summary>
        public int renderQueue { get => queue >= 0 ? queue : shaderRef ? shaderRef.renderQueue : 2000; set => queue = value; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        static int Id(string name) => Shader.PropertyToID(name);
        /// <summary>True when the shader declares the property or a value was set on the material.</summary>
        public bool HasProperty(string name) { int id = Id(name); return bag.Has(id) || (shaderRef && shaderRef.Declares(id)); }
        /// <summary>
        /// searchFallbacks is ignored and only this shader's own tags are looked up; Unity also
        /// searches the fallback shaders when it is true.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) => shaderRef && shaderRef.tags.TryGetValue(tag, out string v) ? v : "";

        public void SetFloat(string name, float value) => bag.floats[Id(name)] = value;
        public void SetInt(string name, int value) => bag.floats[Id(name)] = value;
        public float GetFloat(string name) { int id = Id(name); return bag.floats.TryGetValue(id, out float f) ? f : shaderRef ? shaderRef.defaults.Float(id) : 0f; }
        public void SetColor(string name, Color value) => bag.vectors[Id(name)] = value;
        public Color GetColor(string name) => Vector(Id(name));
        public void SetVector(string name, Vector4 value) => bag.vectors[Id(name)] = value;
        Vector4 Vector(int id) => bag.vectors.TryGetValue(id, out Vector4 v) ? v : shaderRef ? shaderRef.defaults.Vector(id) : Vector4.zero;
        public void SetTexture(string name, Texture value) => bag.textures[Id(name)] = value;
        public Texture GetTexture(string name) { int id = Id(name); return bag.textures.TryGetValue(id, out Texture t) ? t : shaderRef ? shaderRef.defaults.Tex(id) : null; }
        Vector4 ScaleOffset(string name) => bag.scaleOffsets.TryGetValue(Id(name), out Vector4 v) ? v : new Vector4(1, 1, 0, 0);
        public void SetTextureOffset(string name, Vector2 value) { Vector4 v = ScaleOffset(name); v.z = value.x; v.w = value.y; bag.scaleOffsets[Id(name)] = v; }
        public void SetTextureScale(string name, Vector2 value) { Vector4 v = ScaleOffset(name); v.x = value.x; v.y = value.y; bag.scaleOffsets[Id(name)] = v; }
        public Vector2 GetTextureOffset(string name) { Vector4 v = ScaleOffset(name); return new Vector2(v.z, v.w); }
        public Vector2 GetTextureScale(string name) { Vector4 v = ScaleOffset(name); return new Vector2(v.x, v.y); }
        public void SetMatrix(string name, Matrix4x4 value) => bag.matrices[Id(name)] = value;
        public void SetVectorArray(string name, Vector4[] values) => bag.vectorArrays[Id(name)] = (Vector4[])values.Clone();
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyBag bag = new PropertyBag();
        public void Clear() => bag.Clear();
        public void SetFloat(string name, float value) => bag.floats[Shader.PropertyToID(name)] = value;
        public void SetColor(string name, Color value) => bag.vectors[Shader.PropertyToID(name)] = value;
    }

    public class Camera : Behaviour
    {
        Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => Engine.FindAll<Camera>(false).FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
        /// <summary>The camera rendering right now (set by the frame loop), else null.</summary>
        public static Camera current { get; internal set; }
        internal static IEnumerable<Camera> Enabled => Engine.FindAll<Camera>(false).Where(c => c.isActiveAndEnabled);

        public float depth { get; set; }
        /// <summary>
        /// The size stays 1920 by 1080 unless the host sets it, while Unity reports the pixel size
        /// of the screen or target texture the camera renders into.
        /// </summary>
        public int pixelWidth { get; internal set; } = 1920;
        public int pixelHeight { get; internal set; } = 1080;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect => (float)pixelWidth / pixelHeight;
        public DepthTextureMode depthTextureMode { get; set; }
        /// <summary>The perspective projection (OpenGL clip space, as Unity reports it).</summary>
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        /// <summary>The view matrix: camera space looks down -Z, as in OpenGL.</summary>
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = clip.w == 0 ? 1e-6f : clip.w;
            return new Vector3(clip.x / w * .5f + .5f, clip.y / w * .5f + .5f, -view.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) { Vector3 v = WorldToViewportPoint(position); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        /// <summary>The ray from the near plane through a pixel.</summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            Matrix4x4 inv = (projectionMatrix * worldToCameraMatrix).inverse;
            float x = position.x / pixelWidth * 2f - 1f, y = position.y / pixelHeight * 2f - 1f;
            Vector3 near = inv.MultiplyPoint(new Vector3(x, y, -1f)), far = inv.MultiplyPoint(new Vector3(x, y, 1f));
            return new Ray(near, far - near);
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out var list)) buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { if (buffers.TryGetValue(evt, out var list)) list.Remove(buffer); }
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => buffers.TryGetValue(evt, out var list) ? list.ToArray() : new CommandBuffer[0];
        /// <summary>Command buffers are not copied with the camera, as in Unity.</summary>
        protected internal override void OnCopied() { buffers = new Dictionary<CameraEvent, List<CommandBuffer>>(); }
    }

    public class Renderer : Component
    {
        internal Material[] mats = new Material[0];
        internal PropertyBag block;
        Bounds? customLocalBounds;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        public void GetSharedMaterials(List<Material> into) { into.Clear(); into.AddRange(mats); }
        public void SetSharedMaterials(List<Material> materials) => mats = materials.ToArray();

        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.bag.Clear(); if (block != null) properties.bag.CopyFrom(block); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties == null || properties.bag.isEmpty ? null : properties.bag.Copy();
        protected internal override void OnCopied() { block = block?.Copy(); }

        /// <summary>Bounds in the renderer's own space: the mesh bounds unless set.</summary>
        public virtual Bounds localBounds { get => customLocalBounds ?? MeshBounds(); set => customLocalBounds = value; }
        internal virtual Bounds MeshBounds() { Mesh m = GetComponent<MeshFilter>()?.sharedMesh; return m ? m.bounds : new Bounds(Vector3.zero, Vector3.zero); }
        /// <summary>World-space box around the renderer.</summary>
        public virtual Bounds bounds => GeometryUtility.TransformBounds(localToWorldMatrix, localBounds);
        /// <summary>True while the renderer is switched on and its bounds are inside an enabled camera's view.</summary>
        public bool isVisible
        {
            get
            {
                // Unity reports whether the renderer was drawn in the last rendered frame, shadow
                // passes included. This stub tests the current bounds against every enabled
                // camera's frustum on each read, with no culling mask or occlusion.
                if (destroyed || !enabled || forceRenderingOff || go == null || !go.activeInHierarchy) return false;
                Bounds b = bounds;
                foreach (Camera cam in Camera.Enabled) if (GeometryUtility.TestPlanesAABB(GeometryUtility.CalculateFrustumPlanes(cam), b)) return true;
                return false;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        internal List<float> blendWeights = new List<float>();
        public Mesh sharedMesh { get; set; }
        Transform[] boneList = new Transform[0];
        /// <summary>As in Unity, reading hands back a copy and writing keeps one, so changing the array changes nothing here.</summary>
        public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds MeshBounds() => sharedMesh ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        /// <summary>
        /// localBounds live in the root bone's space; with updateWhenOffscreen the box is fitted to the skinned
        /// vertices of the current pose instead.
        /// </summary>
        public override Bounds bounds
        {
            get
            {
                if (!updateWhenOffscreen || !sharedMesh || sharedMesh.vertexCount == 0) return GeometryUtility.TransformBounds((rootBone ? rootBone : transform).localToWorldMatrix, localBounds);
                var world = new Vector3[sharedMesh.vertexCount]; Skin(Matrix4x4.identity, world, new Vector3[0], new Vector4[0]);
                var b = new Bounds(world[0], Vector3.zero); foreach (Vector3 p in world) b.Encapsulate(p); return b;
            }
        }
        public float GetBlendShapeWeight(int index) => index >= 0 && index < blendWeights.Count ? blendWeights[index] : 0f;
        public void SetBlendShapeWeight(int index, float value) { if (index < 0) return; while (blendWeights.Count <= index) blendWeights.Add(0f); blendWeights[index] = value; }
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>
        /// The shared mesh skinned to the bones' current poses, relative to this renderer's transform: with its scale
        /// when useScale, else from its position and rotation only (so the result keeps world size).
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            // Unity's BakeMesh also applies the current blend shape weights; here blendWeights are
            // never read, so only bone skinning reaches the baked mesh.
            Mesh src = sharedMesh;
            if (!src) { mesh.Clear(); return; }
            int n = src.verts.Count;
            var outV = new Vector3[n]; var outN = new Vector3[src.norms.Count == n ? n : 0]; var outT = new Vector4[src.tans.Count == n ? n : 0];
            Skin(useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse, outV, outN, outT);
            mesh.CopyTopologyFrom(src);
            mesh.verts = outV.ToList(); mesh.norms = outN.ToList(); mesh.tans = outT.ToList();
            mesh.RecalculateBounds();
        }
        /// <summary>
        /// Linear blend skinning: each vertex is moved by its bones' current world matrices times their bind poses,
        /// weighted, then taken into toSpace. Without usable bones the mesh follows this renderer's transform.
        /// </summary>
        void Skin(Matrix4x4 toSpace, Vector3[] outV, Vector3[] outN, Vector4[] outT)
        {
            Mesh src = sharedMesh; List<Vector3> verts = src.verts, norms = src.norms; List<Vector4> tans = src.tans;
            List<BoneWeight> weights = src.weights; Matrix4x4[] binds = src.binds; Transform[] b = bones ?? new Transform[0];
            bool skinned = b.Length > 0 && binds.Length > 0 && weights.Count == verts.Count;
            Matrix4x4 rigid = toSpace * transform.localToWorldMatrix;
            var skin = new Matrix4x4?[b.Length];
            for (int i = 0; i < b.Length; i++) if (b[i] && i < binds.Length) skin[i] = toSpace * b[i].localToWorldMatrix * binds[i];
            for (int v = 0; v < verts.Count; v++)
            {
                Vector3 p = Vector3.zero, n = Vector3.zero, t = Vector3.zero; float total = 0f;
                if (skinned)
                {
                    BoneWeight w = weights[v];
                    Accumulate(skin, w.boneIndex0, w.weight0, src, v, ref p, ref n, ref t, ref total);
                    Accumulate(skin, w.boneIndex1, w.weight1, src, v, ref p, ref n, ref t, ref total);
                    Accumulate(skin, w.boneIndex2, w.weight2, src, v, ref p, ref n, ref t, ref total);
                    Accumulate(skin, w.boneIndex3, w.weight3, src, v, ref p, ref n, ref t, ref total);
                }
                if (total > 1e-6f) { p /= total; n /= total; t /= total; }
                else
                {
                    p = rigid.MultiplyPoint3x4(verts[v]);
                    if (outN.Length > 0) n = rigid.MultiplyVector(norms[v]);
                    if (outT.Length > 0) t = rigid.MultiplyVector(tans[v]);
                }
                outV[v] = p;
                if (outN.Length > 0) outN[v] = n.normalized;
                if (outT.Length > 0) { Vector3 tn = t.normalized; outT[v] = new Vector4(tn.x, tn.y, tn.z, tans[v].w); }
            }
        }
        static void Accumulate(Matrix4x4?[] skin, int bone, float weight, Mesh src, int v, ref Vector3 p, ref Vector3 n, ref Vector3 t, ref float total)
        {
            if (weight <= 0f || bone < 0 || bone >= skin.Length || skin[bone] == null) return;
            Matrix4x4 m = skin[bone].Value;
            p += m.MultiplyPoint3x4(src.verts[v]) * weight;
            if (src.norms.Count == src.verts.Count) n += m.MultiplyVector(src.norms[v]) * weight;
            if (src.tans.Count == src.verts.Count) t += m.MultiplyVector(src.tans[v]) * weight;
            total += weight;
        }
    }

    public class LineRenderer : Renderer
    {
        internal Vector3[] points = new Vector3[0];
        Gradient gradient = new Gradient();
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public void SetPositions(Vector3[] positions) { int n = Math.Min(points.Length, positions.Length); Array.Copy(positions, points, n); }
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get => gradient.Evaluate(0); set => SetEnd(value, true); }
        public Color endColor { get => gradient.Evaluate(1); set => SetEnd(value, false); }
        /// <summary>Returns and takes copies, as in Unity.</summary>
        public Gradient colorGradient { get => gradient.Copy(); set => gradient = value == null ? new Gradient() : value.Copy(); }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        void SetEnd(Color c, bool start)
        {
            Color other = gradient.Evaluate(start ? 1 : 0);
            Color a = start ? c : other, b = start ? other : c;
            gradient.SetKeys(new[] { new GradientColorKey(a, 0), new GradientColorKey(b, 1) }, new[] { new GradientAlphaKey(a.a, 0), new GradientAlphaKey(b.a, 1) });
        }
        protected internal override void OnCopied() { base.OnCopied(); gradient = gradient.Copy(); }
        /// <summary>The box around the line's points, widened by half its widest width.</summary>
        public override Bounds bounds
        {
            get
            {
                if (points.Length == 0) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 m = localToWorldMatrix;
                Vector3 first = useWorldSpace ? points[0] : m.MultiplyPoint3x4(points[0]);
                var b = new Bounds(first, Vector3.zero);
                foreach (Vector3 p in points) b.Encapsulate(useWorldSpace ? p : m.MultiplyPoint3x4(p));
                b.Expand(Math.Max(startWidth, endWidth) * widthMultiplier);
                return b;
            }
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float minVertexDistance { get; set; } = .1f;
        public bool generateLightingData { get; set; }
        /// <summary>
        /// Unity's trail bounds enclose every point of the trail behind the head. Here nothing is
        /// recorded as the transform moves, so bounds only cover the head.
        /// </summary>
        public void Clear() { } // no trail points are kept
        /// <summary>A small box at the trail's head, as wide as the trail.</summary>
        public override Bounds bounds => new Bounds(transform.position, Vector3.one * Math.Max(.1f, Math.Max(startWidth, endWidth)));
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        GradientColorKey[] colors = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        GradientAlphaKey[] alphas = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])colors.Clone(); set => colors = (value ?? new GradientColorKey[0]).OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphas.Clone(); set => alphas = (value ?? new GradientAlphaKey[0]).OrderBy(k => k.time).ToArray(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        internal Gradient Copy() => new Gradient { colors = (GradientColorKey[])colors.Clone(), alphas = (GradientAlphaKey[])alphas.Clone() };
        /// <summary>Blends linearly between the keys around time, holding the end keys outside them.</summary>
        public Color Evaluate(float time)
        {
            Color c = Color.white; float a = 1f;
            if (colors.Length > 0)
            {
                int i = 0; while (i < colors.Length && colors[i].time < time) i++;
                if (i == 0) c = colors[0].color; else if (i == colors.Length) c = colors[i - 1].color;
                else { var k0 = colors[i - 1]; var k1 = colors[i]; c = Color.Lerp(k0.color, k1.color, k1.time > k0.time ? (time - k0.time) / (k1.time - k0.time) : 1f); }
            }
            if (alphas.Length > 0)
            {
                int i = 0; while (i < alphas.Length && alphas[i].time < time) i++;
                if (i == 0) a = alphas[0].alpha; else if (i == alphas.Length) a = alphas[i - 1].alpha;
                else { var k0 = alphas[i - 1]; var k1 = alphas[i]; a = Mathf.Lerp(k0.alpha, k1.alpha, k1.time > k0.time ? (time - k0.time) / (k1.time - k0.time) : 1f); }
            }
            c.a = a; return c;
        }
    }

    public struct Plane
    {
        Vector3 n; float d;
        public Vector3 normal { get => n; set => n = value; }
        public float distance { get => d; set => d = value; }
    }

    public static class GeometryUtility
    {
        /// <summary>The six planes (left, right, bottom, top, near, far) of a camera's view, normals pointing inwards.</summary>
        public static Plane[] CalculateFrustumPlanes(Camera camera) => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix);
        public static Plane[] CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix)
        {
            Matrix4x4 m = worldToProjectionMatrix; Vector4 r0 = m.GetRow(0), r1 = m.GetRow(1), r2 = m.GetRow(2), r3 = m.GetRow(3);
            Vector4[] rows = { r3 + r0, r3 + r0 * -1f, r3 + r1, r3 + r1 * -1f, r3 + r2, r3 + r2 * -1f }; // clip space: -w <= x, y, z <= w
            var planes = new Plane[6];
            for (int i = 0; i < 6; i++)
            {
                Vector3 n = new Vector3(rows[i].x, rows[i].y, rows[i].z); float len = n.magnitude;
                planes[i] = new Plane { normal = len > 0 ? n / len : n, distance = len > 0 ? rows[i].w / len : rows[i].w };
            }
            return planes;
        }
        /// <summary>False when the box lies wholly behind any plane.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (Plane p in planes)
            {
                Vector3 n = p.normal, e = bounds.extents;
                float reach = Math.Abs(n.x) * e.x + Math.Abs(n.y) * e.y + Math.Abs(n.z) * e.z;
                if (Vector3.Dot(n, bounds.center) + p.distance + reach < 0f) return false;
            }
            return true;
        }
        /// <summary>The axis-aligned box around a box moved through a matrix.</summary>
        internal static Bounds TransformBounds(Matrix4x4 m, Bounds b)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents;
            var ext = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, ext * 2f);
        }
    }

    public class Texture : Object
    {
        internal int w, h;
        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        internal Color[] pixels;
        static Texture2D white;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            // textureFormat, mipChain and linear are ignored. Pixels are always held as one Color
            // per texel with no mip levels, whatever format Unity would have used.
            Resize(width, height);
        }
        internal override Object CloneObject() { var t = (Texture2D)base.CloneObject(); t.pixels = (Color[])pixels.Clone(); return t; }
        internal void Resize(int width, int height) { w = Math.Max(1, width); h = Math.Max(1, height); pixels = new Color[w * h]; }
        public bool isReadable { get; internal set; } = true;
        /// <summary>A 4x4 white texture.</summary>
        public static Texture2D whiteTexture { get { if (!white) { white = Solid(Color.white); white.name = "UnityWhite"; } return white; } }
        static Texture2D Solid(Color c) { var t = new Texture2D(4, 4, TextureFormat.RGBA32, false); Array.Fill(t.pixels, c); t.isReadable = false; return t; }
        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            else { x = Math.Clamp(x, 0, w - 1); y = Math.Clamp(y, 0, h - 1); }
            return y * w + x;
        }
        void Readable() { if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable."); }
        public void SetPixel(int x, int y, Color color) { Readable(); pixels[Index(x, y)] = color; }
        public void SetPixels(Color[] colors) { Readable(); if (colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(colors, pixels, pixels.Length); }
        public void Apply() => Apply(true, false);
        /// <summary>
        /// Only makeNoLongerReadable has an effect here. updateMipmaps is ignored and nothing is
        /// uploaded, whereas Unity copies the pixels to the GPU and can rebuild the mip levels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
    }

    public static class ImageConversion
    {
        /// <summary>Reads the size from a PNG header and resizes the texture to it (pixels are left blank); false for anything else.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Unity decodes both PNG and JPG data into pixels. Here JPG data gives false, and PNG
            // data only supplies the size from its header.
            if (tex == null || data == null || data.Length < 24 || !data.Take(8).SequenceEqual(sig) || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19], height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (width <= 0 || height <= 0) return false;
            tex.Resize(width, height); tex.isReadable = !markNonReadable;
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { w = width; h = height; this.format = format; }
        public RenderTextureFormat format { get; set; }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Always reports success and allocates nothing, unlike Unity, where Create makes the GPU
        /// surface and can fail.
        /// </summary>
        public bool Create() => true;
        /// <summary>
        /// Does nothing, while Unity frees the texture's GPU memory here.
        /// </summary>
        public void Release() { }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
        {
            // Unity keeps a pool of temporary textures and can hand back one released earlier;
            // this stub builds a new texture on every call.
            var rt = new RenderTexture(width, height, depthBuffer, RenderTextureFormat.Default) { name = "TempBuffer " + width + "x" + height }; return rt;
        }
        /// <summary>
        /// Unity returns the texture to its pool for reuse, while this stub marks it destroyed.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp) temp.destroyed = true; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>Pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture ? texture.name : "" };
    }

    public static class Graphics
    {
        static readonly List<Material> materials = new List<Material>();
        static int frame = -1;
        /// <summary>Stand-in only, so a host can see which screen effects ran: the materials blitted through in the latest frame, in order.</summary>
        public static IReadOnlyList<Material> frameMaterials => frame == Time.frameCount ? materials : (IReadOnlyList<Material>)new Material[0];
        /// <summary>
        /// Copies no pixels and records nothing, while Unity copies source into dest. Only the
        /// overload with a material records anything.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            // Unity draws source into dest through the material's shader. Here the material is
            // only added to the list frameMaterials reads, and nothing is drawn.
            if (!mat) return;
            if (frame != Time.frameCount) { materials.Clear(); frame = Time.frameCount; }
            materials.Add(mat);
        }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(.5f, .5f, .5f, 1f);
        public static float fogDensity { get; set; } = .01f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(.212f, .227f, .259f, 1f);
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight; public float fadeTransitionWidth; public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; fadeTransitionWidth = 0f; this.renderers = renderers; }
    }

    public class LODGroup : Component
    {
        // Kept flat so that Instantiate points the renderers at the copies in the copied hierarchy.
        internal Renderer[] lodRenderers = new Renderer[0];
        internal int[] lodSizes = new int[0];
        internal float[] lodHeights = new float[0], lodFades = new float[0];
        public LOD[] GetLODs()
        {
            var lods = new LOD[lodSizes.Length]; int at = 0;
            for (int i = 0; i < lods.Length; i++)
            {
                lods[i] = new LOD(lodHeights[i], lodRenderers.Skip(at).Take(lodSizes[i]).ToArray()) { fadeTransitionWidth = lodFades[i] };
                at += lodSizes[i];
            }
            return lods;
        }
        public void SetLODs(LOD[] lods)
        {
            lodRenderers = lods.SelectMany(l => l.renderers ?? new Renderer[0]).ToArray();
            lodSizes = lods.Select(l => l.renderers?.Length ?? 0).ToArray();
            lodHeights = lods.Select(l => l.screenRelativeTransitionHeight).ToArray();
            lodFades = lods.Select(l => l.fadeTransitionWidth).ToArray();
        }
    }

    public class AssetBundle : Object
    {
        readonly List<string> paths = new List<string>();
        readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The placeholder bundle is a text file listing one asset path a line; null when the file is missing.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string line in File.ReadAllLines(path)) { string p = line.Trim(); if (p.Length > 0) bundle.paths.Add(p); }
            return bundle;
        }
        internal bool Contains(string name) => paths.Contains(name, StringComparer.OrdinalIgnoreCase);
        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        /// <summary>A listed ".shader" gives a blank supported Shader, a listed image a blank 4x4 Texture2D; the same object on every load.</summary>
        public Object LoadAsset(string name, Type type)
        {
            if (!this || name == null || !Contains(name)) return null;
            if (!loaded.TryGetValue(name, out Object asset) || !asset)
            {
                string ext = Path.GetExtension(name).ToLowerInvariant();
                if (ext == ".shader") asset = new Shader(name);
                else if (ext == ".png" || ext == ".jpg" || ext == ".tga") asset = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = Path.GetFileNameWithoutExtension(name) };
                else return null;
                loaded[name] = asset;
            }
            return type.IsInstanceOfType(asset) ? asset : null;
        }
        /// <summary>Unload(true) also destroys the assets loaded from the bundle.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object asset in loaded.Values) if (asset) DestroyImmediate(asset);
            loaded.Clear(); DestroyImmediate(this);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { AfterForwardOpaque = 11, AfterSkybox = 15, BeforeForwardAlpha = 16, AfterForwardAlpha = 17, BeforeImageEffects = 18 }
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum AmbientMode { Skybox = 0, Flat = 3 }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum ShaderPropertyType { Color = 0, Float = 2, Texture = 4 }

    /// <summary>Records the commands it is given; the host can read them back (nothing is drawn).</summary>
    public class CommandBuffer
    {
        readonly List<string> commands = new List<string>();
        public string name { get; set; } = "";
        /// <summary>Stand-in only: a description of each recorded command, in order.</summary>
        public IReadOnlyList<string> recorded => commands;
        /// <summary>Stand-in only: how many of the recorded commands draw something.</summary>
        public int drawCount => commands.Count(c => c.StartsWith("Draw"));
        public void Clear() => commands.Clear();
        public void Release() => commands.Clear();
        static string N(Object o) => o ? o.name : "null";
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) => DrawMesh(mesh, matrix, material, 0, -1, null);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) => DrawMesh(mesh, matrix, material, submeshIndex, shaderPass, null);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties)
        {
            if (!mesh) throw new ArgumentNullException(nameof(mesh));
            commands.Add($"DrawMesh {N(mesh)} at {matrix.MultiplyPoint3x4(Vector3.zero)} with {N(material)} submesh {submeshIndex} pass {shaderPass}");
        }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex) => DrawRenderer(renderer, material, submeshIndex, -1);
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass)
        {
            if (!renderer) throw new ArgumentNullException(nameof(renderer));
            commands.Add($"DrawRenderer {N(renderer)} with {N(material)} submesh {submeshIndex} pass {shaderPass}");
        }
        public void SetGlobalFloat(string name, float value) => commands.Add($"SetGlobalFloat {name} {value}");
        public void EnableShaderKeyword(string keyword) => commands.Add("EnableShaderKeyword " + keyword);
        public void DisableShaderKeyword(string keyword) => commands.Add("DisableShaderKeyword " + keyword);
    }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>The built-in pipeline: no scriptable pipeline asset.</summary>
        public static RenderPipelineAsset currentRenderPipeline => null;
    }

    public enum GraphicsDeviceType { Null = 4 }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        /// <summary>Nothing is rendered, as with Unity's null device.</summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }
}
