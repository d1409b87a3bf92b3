/*
 * Stand-in for Unity's Mesh (not Unity): vertex channels, sub-meshes, bone weights and bind poses held on the CPU,
 * with bounds, normal and tangent recalculation, the readable flag (UploadMeshData can clear it, after which only the
 * GPU read-back path works), and that read-back path itself: vertex and index buffers packed as Unity lays them out
 * (attributes in VertexAttribute order, Float32 positions). Also the small built-in primitive meshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps each vertex channel in CPU lists, which a change in vertex count trims or pads to
    /// match. Reads of those lists are gated on isReadable. The same lists are packed into byte
    /// arrays on demand for the GPU buffer getters, and primitive shapes are generated into the
    /// same lists. MeshTopology has only Triangles here, while Unity's enum also has Quads, Lines,
    /// LineStrip and Points.
    /// </summary>
    public enum MeshTopology { Triangles = 0 }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    /// <summary>A GPU buffer; here it holds the packed bytes it was made from.</summary>
    public sealed class GraphicsBuffer : IDisposable
    {
        byte[] data;
        internal GraphicsBuffer(byte[] data, int count, int stride) { this.data = data; this.count = count; this.stride = stride; }
        public int count { get; }
        public int stride { get; }
        /// <summary>Copies the buffer's bytes into an array of any primitive type.</summary>
        public void GetData(Array destination)
        {
            if (data == null) throw new ObjectDisposedException(nameof(GraphicsBuffer));
            Buffer.BlockCopy(data, 0, destination, 0, Math.Min(data.Length, Buffer.ByteLength(destination)));
        }
        public void Dispose() => data = null;
    }

    public sealed class Mesh : Object
    {
        internal sealed class SubMesh { internal int[] indices = new int[0]; internal MeshTopology topology = MeshTopology.Triangles; internal int baseVertex; }

        internal List<Vector3> verts = new List<Vector3>(), norms = new List<Vector3>();
        internal List<Vector4> tans = new List<Vector4>();
        internal List<Color> cols = new List<Color>();
        internal List<Vector4>[] uvs = new List<Vector4>[8];
        internal int[] uvDims = new int[8];
        internal List<BoneWeight> weights = new List<BoneWeight>();
        internal Matrix4x4[] binds = new Matrix4x4[0];
        internal List<SubMesh> subs = new List<SubMesh> { new SubMesh() };
        Bounds box;

        public Mesh() { for (int i = 0; i < 8; i++) uvs[i] = new List<Vector4>(); }
        internal override Object CloneObject()
        {
            var m = (Mesh)base.CloneObject();
            m.verts = new List<Vector3>(verts); m.norms = new List<Vector3>(norms); m.tans = new List<Vector4>(tans); m.cols = new List<Color>(cols);
            m.uvs = uvs.Select(u => new List<Vector4>(u)).ToArray(); m.uvDims = (int[])uvDims.Clone();
            m.weights = new List<BoneWeight>(weights); m.binds = (Matrix4x4[])binds.Clone();
            m.subs = subs.Select(s => new SubMesh { indices = (int[])s.indices.Clone(), topology = s.topology, baseVertex = s.baseVertex }).ToList();
            return m;
        }

        public bool isReadable { get; private set; } = true;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public int vertexCount => verts.Count;
        public Bounds bounds { get => box; set => box = value; }
        /// <summary>
        /// Always 0 in this stub, and nothing here adds blend shapes; Unity returns the number of
        /// blend shapes the mesh holds.
        /// </summary>
        public int blendShapeCount => 0;
        /// <summary>
        /// Does nothing in this stub; in Unity it marks the mesh as one that will be updated often.
        /// </summary>
        public void MarkDynamic() { }
        /// <summary>With markNoLongerReadable the CPU copy can no longer be read, only the GPU buffers.</summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
        public void Clear()
        {
            verts.Clear(); norms.Clear(); tans.Clear(); cols.Clear(); foreach (var u in uvs) u.Clear(); weights.Clear();
            subs = new List<SubMesh> { new SubMesh() }; box = default;
        }

        bool CanRead(string what)
        {
            if (isReadable) return true;
            Debug.LogError($"Not allowed to access {what} on mesh '{name}' (isReadable is false; Read/Write must be enabled in import settings)");
            return false;
        }
        /// <summary>Other vertex channels follow a change in the vertex count, as Unity's vertex buffer does.</summary>
        void Resize()
        {
            int n = verts.Count;
            static void Fit<T>(List<T> l, int n) { if (l.Count == 0) return; if (l.Count > n) l.RemoveRange(n, l.Count - n); while (l.Count < n) l.Add(default); }
            Fit(norms, n); Fit(tans, n); Fit(cols, n); Fit(weights, n); foreach (var u in uvs) Fit(u, n);
        }

        public Vector3[] vertices { get => CanRead("vertices") ? verts.ToArray() : new Vector3[0]; set { verts = value.ToList(); Resize(); } }
        /// <summary>
        /// The normals and tangents setters here take an array of any length. Unity logs an
        /// out-of-bounds error and rejects an array whose length differs from the vertex count.
        /// </summary>
        public Vector3[] normals { get => CanRead("normals") ? norms.ToArray() : new Vector3[0]; set => norms = value.ToList(); }
        public Vector4[] tangents { get => CanRead("tangents") ? tans.ToArray() : new Vector4[0]; set => tans = value.ToList(); }
        public Vector2[] uv { get => CanRead("uv") ? uvs[0].Select(v => new Vector2(v.x, v.y)).ToArray() : new Vector2[0]; set => SetUVs(0, value.ToList()); }
        public BoneWeight[] boneWeights { get => CanRead("boneWeights") ? weights.ToArray() : new BoneWeight[0]; set => weights = value.ToList(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = (Matrix4x4[])value.Clone(); }
        public void GetVertices(List<Vector3> into) { into.Clear(); if (CanRead("vertices")) into.AddRange(verts); }
        public void SetVertices(List<Vector3> inVertices) { verts = new List<Vector3>(inVertices); Resize(); }
        public void SetColors(List<Color32> inColors) => cols = inColors.Select(c => (Color)c).ToList();
        public void SetUVs(int channel, List<Vector2> uv) { uvs[channel] = uv.Select(v => new Vector4(v.x, v.y, 0, 0)).ToList(); uvDims[channel] = 2; }

        public int subMeshCount
        {
            get => subs.Count;
            set { value = Math.Max(0, value); while (subs.Count > value) subs.RemoveAt(subs.Count - 1); while (subs.Count < value) subs.Add(new SubMesh()); }
        }
        /// <summary>Every triangle sub-mesh's indices (with their base vertex), one after another.</summary>
        public int[] triangles
        {
            get => CanRead("triangles") ? subs.Where(s => s.topology == MeshTopology.Triangles).SelectMany(s => s.indices.Select(i => i + s.baseVertex)).ToArray() : new int[0];
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }
        public int[] GetTriangles(int submesh)
        {
            if (!CanRead("triangles")) return new int[0];
            SubMesh s = Sub(submesh); return s.topology == MeshTopology.Triangles ? s.indices.Select(i => i + s.baseVertex).ToArray() : new int[0];
        }
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles.ToArray(), submesh, calculateBounds, 0);
        public void SetTriangles(int[] indices, int submesh, bool calculateBounds, int baseVertex)
        {
            SubMesh s = Sub(submesh);
            if (indices.Any(i => i + baseVertex < 0 || i + baseVertex >= verts.Count)) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
            s.indices = (int[])indices.Clone(); s.topology = MeshTopology.Triangles; s.baseVertex = baseVertex;
            if (calculateBounds) RecalculateBounds();
        }
        SubMesh Sub(int submesh)
        {
            if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException($"Submesh index {submesh} is out of bounds (subMeshCount {subs.Count}).");
            return subs[submesh];
        }
        public SubMeshDescriptor GetSubMesh(int index)
        {
            SubMesh s = Sub(index); int start = subs.Take(index).Sum(x => x.indices.Length);
            return new SubMeshDescriptor(start, s.indices.Length, s.topology) { baseVertex = s.baseVertex };
        }
        /// <summary>Copies everything but the vertex positions, normals and tangents (used by BakeMesh).</summary>
        internal void CopyTopologyFrom(Mesh src)
        {
            cols = new List<Color>(src.cols); uvs = src.uvs.Select(u => new List<Vector4>(u)).ToArray(); uvDims = (int[])src.uvDims.Clone();
            weights = new List<BoneWeight>(); indexFormat = src.indexFormat;
            subs = src.subs.Select(s => new SubMesh { indices = (int[])s.indices.Clone(), topology = s.topology, baseVertex = s.baseVertex }).ToList();
        }

        public void RecalculateBounds()
        {
            if (verts.Count == 0) { box = default; return; }
            var b = new Bounds(verts[0], Vector3.zero); foreach (Vector3 v in verts) b.Encapsulate(v); box = b;
        }
        IEnumerable<(int a, int b, int c)> Triangles()
        {
            foreach (SubMesh s in subs)
                if (s.topology == MeshTopology.Triangles)
                    for (int i = 0; i + 2 < s.indices.Length; i += 3) yield return (s.indices[i] + s.baseVertex, s.indices[i + 1] + s.baseVertex, s.indices[i + 2] + s.baseVertex);
        }
        /// <summary>Area-weighted face normals summed at each vertex (clockwise front faces, as in Unity).</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Count];
            foreach (var (a, b, c) in Triangles()) { Vector3 f = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]); n[a] += f; n[b] += f; n[c] += f; }
            norms = n.Select(v => v.normalized).ToList();
        }
        /// <summary>Tangents along increasing u of the first UV channel, made perpendicular to the normals; w holds the handedness.</summary>
        public void RecalculateTangents()
        {
            int count = verts.Count; var tan = new Vector3[count]; var bit = new Vector3[count];
            List<Vector4> uv = uvs[0];
            foreach (var (a, b, c) in Triangles())
            {
                if (uv.Count != count) break;
                Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                float s1 = uv[b].x - uv[a].x, s2 = uv[c].x - uv[a].x, t1 = uv[b].y - uv[a].y, t2 = uv[c].y - uv[a].y, d = s1 * t2 - s2 * t1;
                if (Math.Abs(d) < 1e-12f) continue;
                float r = 1f / d; Vector3 sd = (e1 * t2 - e2 * t1) * r, td = (e2 * s1 - e1 * s2) * r;
                tan[a] += sd; tan[b] += sd; tan[c] += sd; bit[a] += td; bit[b] += td; bit[c] += td;
            }
            if (norms.Count != count) RecalculateNormals();
            tans = new List<Vector4>(count);
            for (int i = 0; i < count; i++)
            {
                Vector3 n = norms[i], t = tan[i] - n * Vector3.Dot(n, tan[i]);
                if (t.sqrMagnitude < 1e-12f) t = Vector3.Cross(n, Math.Abs(n.y) < .99f ? Vector3.up : Vector3.right);
                t = t.normalized; float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                tans.Add(new Vector4(t.x, t.y, t.z, w));
            }
        }

        // ---- GPU read-back: stream 0 holds the attributes in VertexAttribute order, skinning data goes to stream 1. ----
        IEnumerable<(VertexAttribute attr, VertexAttributeFormat format, int dim, int stream)> Layout()
        {
            int n = verts.Count;
            if (n == 0) yield break;
            yield return (VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0);
            if (norms.Count == n) yield return (VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 0);
            if (tans.Count == n) yield return (VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4, 0);
            if (cols.Count == n) yield return (VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4, 0);
            for (int i = 0; i < 8; i++) if (uvs[i].Count == n) yield return (VertexAttribute.TexCoord0 + i, VertexAttributeFormat.Float32, Math.Max(2, uvDims[i]), 0);
            if (weights.Count == n) { yield return (VertexAttribute.BlendWeight, VertexAttributeFormat.Float32, 4, 1); yield return (VertexAttribute.BlendIndices, VertexAttributeFormat.UInt32, 4, 1); }
        }
        static int Size(VertexAttributeFormat f) => f == VertexAttributeFormat.UNorm8 ? 1 : 4;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => Layout().Where(l => l.attr == attr).Select(l => l.format).DefaultIfEmpty(VertexAttributeFormat.Float32).First();
        public int GetVertexAttributeStream(VertexAttribute attr) => Layout().Where(l => l.attr == attr).Select(l => l.stream).DefaultIfEmpty(-1).First();
        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            int offset = 0;
            foreach (var l in Layout()) { if (l.attr == attr) return offset; if (l.stream == GetVertexAttributeStream(attr)) offset += l.dim * Size(l.format); }
            return -1;
        }
        int Stride(int stream) => Layout().Where(l => l.stream == stream).Sum(l => l.dim * Size(l.format));
        /// <summary>The packed vertex data of one stream, readable even when the mesh is not.</summary>
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            var layout = Layout().Where(l => l.stream == index).ToList();
            if (layout.Count == 0) throw new ArgumentOutOfRangeException(nameof(index), $"Mesh '{name}' has no vertex stream {index}.");
            int stride = Stride(index), n = verts.Count; var data = new byte[stride * n];
            for (int v = 0; v < n; v++)
            {
                int at = v * stride;
                foreach (var l in layout)
                {
                    float[] f = l.attr switch
                    {
                        VertexAttribute.Position => new[] { verts[v].x, verts[v].y, verts[v].z },
                        VertexAttribute.Normal => new[] { norms[v].x, norms[v].y, norms[v].z },
                        VertexAttribute.Tangent => new[] { tans[v].x, tans[v].y, tans[v].z, tans[v].w },
                        VertexAttribute.Color => new[] { cols[v].r, cols[v].g, cols[v].b, cols[v].a },
                        VertexAttribute.BlendWeight => new[] { weights[v].weight0, weights[v].weight1, weights[v].weight2, weights[v].weight3 },
                        VertexAttribute.BlendIndices => new float[] { weights[v].boneIndex0, weights[v].boneIndex1, weights[v].boneIndex2, weights[v].boneIndex3 },
                        _ => new[] { uvs[l.attr - VertexAttribute.TexCoord0][v].x, uvs[l.attr - VertexAttribute.TexCoord0][v].y, uvs[l.attr - VertexAttribute.TexCoord0][v].z, uvs[l.attr - VertexAttribute.TexCoord0][v].w },
                    };
                    for (int k = 0; k < l.dim; k++)
                    {
                        if (l.format == VertexAttributeFormat.UNorm8) data[at++] = (byte)Math.Round(Mathf.Clamp01(f[k]) * 255f);
                        else if (l.format == VertexAttributeFormat.UInt32) { BitConverter.TryWriteBytes(new Span<byte>(data, at, 4), (uint)f[k]); at += 4; }
                        else { BitConverter.TryWriteBytes(new Span<byte>(data, at, 4), f[k]); at += 4; }
                    }
                }
            }
            return new GraphicsBuffer(data, n, stride);
        }
        /// <summary>All sub-meshes' indices (without their base vertex), one after another, 16 or 32 bits each per indexFormat.</summary>
        public GraphicsBuffer GetIndexBuffer()
        {
            int size = indexFormat == IndexFormat.UInt32 ? 4 : 2; int[] all = subs.SelectMany(s => s.indices).ToArray(); var data = new byte[all.Length * size];
            for (int i = 0; i < all.Length; i++)
                if (size == 4) BitConverter.TryWriteBytes(new Span<byte>(data, i * 4, 4), (uint)all[i]);
                else BitConverter.TryWriteBytes(new Span<byte>(data, i * 2, 2), (ushort)all[i]);
            return new GraphicsBuffer(data, all.Length, size);
        }

        // ---- Built-in primitives (the shapes and sizes of Unity's): made once and shared, as Unity's are. ----
        static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();
        /// <summary>
        /// The sphere, capsule and cylinder here are built from 24 segments around (and 16 rings
        /// for the round ones), so their vertex counts differ from Unity's built-in models: a
        /// sphere here has 17 rows of 25, or 425 vertices, where Unity's has 515.
        /// </summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (primitives.TryGetValue(type, out Mesh cached) && cached) return cached;
            var m = new Mesh { name = type.ToString() };
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (var (n, up) in new[] { (Vector3.forward, Vector3.up), (Vector3.back, Vector3.up), (Vector3.right, Vector3.up), (Vector3.left, Vector3.up), (Vector3.up, Vector3.forward), (Vector3.down, Vector3.back) })
                        m.Grid(n * .5f, n, up, .5f, 1);
                    break;
                case PrimitiveType.Quad: m.Grid(Vector3.zero, Vector3.back, Vector3.up, .5f, 1); break;
                case PrimitiveType.Plane: m.Grid(Vector3.zero, Vector3.up, Vector3.forward, 5f, 10); break;
                case PrimitiveType.Sphere: m.Rings(0f); break;
                case PrimitiveType.Capsule: m.Rings(.5f); break;
                case PrimitiveType.Cylinder: m.Cylinder(); break;
            }
            m.RecalculateBounds(); m.RecalculateTangents();
            return primitives[type] = m;
        }
        int Add(Vector3 p, Vector3 n, Vector2 t) { verts.Add(p); norms.Add(n.normalized); uvs[0].Add(new Vector4(t.x, t.y, 0, 0)); uvDims[0] = 2; return verts.Count - 1; }
        /// <summary>Adds a triangle wound clockwise when seen from the side its first vertex's normal points to.</summary>
        void Tri(int a, int b, int c)
        {
            if (Vector3.Dot(Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]), norms[a] + norms[b] + norms[c]) < 0) (b, c) = (c, b);
            var s = subs[0]; s.indices = s.indices.Concat(new[] { a, b, c }).ToArray();
        }
        void Grid(Vector3 center, Vector3 normal, Vector3 up, float half, int segments)
        {
            Vector3 right = Vector3.Cross(normal, up); int first = verts.Count, row = segments + 1;
            for (int j = 0; j <= segments; j++)
                for (int i = 0; i <= segments; i++)
                {
                    float s = (float)i / segments, t = (float)j / segments;
                    Add(center + right * ((s * 2 - 1) * half) + up * ((t * 2 - 1) * half), normal, new Vector2(s, t));
                }
            for (int j = 0; j < segments; j++)
                for (int i = 0; i < segments; i++) { int a = first + j * row + i; Tri(a, a + row + 1, a + 1); Tri(a + row + 1, a, a + row); }
        }
        /// <summary>A sphere of radius 0.5; with stretch, its halves are pulled apart by that much each way (a capsule 2 high).</summary>
        void Rings(float stretch)
        {
            const int lon = 24, lat = 16; int first = verts.Count, rows = 0;
            for (int j = 0; j <= lat; j++)
                for (int copy = 0; copy < (stretch > 0 && j == lat / 2 ? 2 : 1); copy++)
                {
                    float theta = (float)j / lat * Mathf.PI; bool upper = j < lat / 2 || (j == lat / 2 && copy == 0);
                    float lift = stretch > 0 ? (upper ? stretch : -stretch) : 0f; rows++;
                    for (int i = 0; i <= lon; i++)
                    {
                        float phi = (float)i / lon * 2f * Mathf.PI;
                        var n = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi));
                        Vector3 p = n * .5f + Vector3.up * lift;
                        Add(p, n, new Vector2((float)i / lon, .5f + p.y / (1f + 2f * stretch)));
                    }
                }
            for (int r = 0; r + 1 < rows; r++)
                for (int i = 0; i < lon; i++)
                {
                    int a = first + r * (lon + 1) + i, b = a + lon + 1;
                    if (verts[a] != verts[a + 1]) Tri(a, b, a + 1);
                    if (verts[b] != verts[b + 1]) Tri(a + 1, b, b + 1);
                }
        }
        /// <summary>Radius 0.5 and 2 high, with capped ends.</summary>
        void Cylinder()
        {
            const int lon = 24;
            for (int side = 0; side < 2; side++)
            {
                int first = verts.Count;
                for (int i = 0; i <= lon; i++)
                {
                    float phi = (float)i / lon * 2f * Mathf.PI; var n = new Vector3(Mathf.Cos(phi), 0, Mathf.Sin(phi));
                    if (side == 0) { Add(n * .5f + Vector3.up, n, new Vector2((float)i / lon, 1)); Add(n * .5f + Vector3.down, n, new Vector2((float)i / lon, 0)); }
                }
                if (side == 0) for (int i = 0; i < lon; i++) { int a = first + i * 2; Tri(a, a + 1, a + 2); Tri(a + 2, a + 1, a + 3); }
            }
            foreach (float y in new[] { 1f, -1f })
            {
                var n = new Vector3(0, y, 0); int center = Add(n, n, new Vector2(.5f, .5f)), first = verts.Count;
                for (int i = 0; i <= lon; i++) { float phi = (float)i / lon * 2f * Mathf.PI; Add(new Vector3(Mathf.Cos(phi) * .5f, y, Mathf.Sin(phi) * .5f), n, new Vector2(Mathf.Cos(phi) * .5f + .5f, Mathf.Sin(phi) * .5f + .5f)); }
                for (int i = 0; i < lon; i++) Tri(center, first + i, first + i + 1);
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    /// <summary>
    /// Only three of Unity's vertex formats are declared, with Unity's numeric values; Unity's enum
    /// also has Float16, SNorm8, UNorm16, SNorm16 and the other integer widths.
    /// </summary>
    public enum VertexAttributeFormat { Float32 = 0, UNorm8 = 2, UInt32 = 10 }
    public enum IndexFormat { UInt16, UInt32 }

    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public MeshTopology topology { get; set; }
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles) { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; baseVertex = 0; }
    }
}
