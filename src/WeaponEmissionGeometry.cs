/*
 * Builds and maintains the mesh that a weapon's particle emitters sample, owned by one effect
 * object per weapon renderer. Create picks the geometry (a runtime bake for skinned renderers, a
 * copy or GPU readback otherwise), drops grip triangles near the local player's hands, and
 * computes bounds; Bind then points emitters at the result. For skinned weapons LateUpdate rebakes
 * every frame, reapplies the editor's grip cut, refreshes bounds and hand regions, and moves live
 * particles onto triangles itself. Unskinned weapons only re-cut and re-bind when the editor
 * revision changes. FitSpine reads the Positions and Indices left by the last refresh, so it
 * relies on RefreshBounds having run first.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace VikingMushrooms.Systems
{
    // Each combat prefab gets one geometry source for its emission. Skinned
    // renderers are baked at runtime, readable meshes are copied, and
    // unreadable ones are read back from their GPU buffers. The grip cut
    // only selects which triangles emit.
    internal sealed class WeaponEmissionGeometry : MonoBehaviour
    {
        /// <summary>
        /// Keyed by source renderer instance id and shared by all instances; holds the Time.time
        /// before which Create returns null for a renderer that failed, so a failing weapon is
        /// retried at most every 30 seconds.
        /// </summary>
        private static readonly Dictionary<int, float> RetryAfter = new();

        /// <summary>
        /// The mesh emitters sample, in this owner's local space; created by Create and destroyed
        /// in OnDestroy.
        /// </summary>
        private Mesh Owned;
        /// <summary>
        /// Reused bake target for skinned sources, created lazily in LateUpdate.
        /// </summary>
        private Mesh Scratch;
        private SkinnedMeshRenderer Skin;
        private Renderer Source;
        private string Weapon, Effect;
        /// <summary>
        /// CutRevision and LastCut record the editor state last applied; LastCut starts as NaN,
        /// which equals no float, so the first grip value read always gets past the equality check.
        /// </summary>
        private int CutRevision = -1;
        private float LastCut = float.NaN;
        /// <summary>
        /// FullIndices is the uncut triangle list, so any later grip value reselects from the whole
        /// mesh; DefaultIndices is the list after Create's automatic cut, restored when the
        /// editor's gripCut is negative.
        /// </summary>
        private int[] FullIndices, DefaultIndices;
        /// <summary>
        /// Per vertex, true when the vertex was nearer the left hand; computed once on the first
        /// skinned refresh and reused on later frames, as is SplitHands.
        /// </summary>
        private bool[] LeftVertices;
        bool SplitHands;
        /// <summary>
        /// Current emitting triangles, three entries per triangle; bounds, spine fitting and
        /// particle placement all read it.
        /// </summary>
        private int[] Indices;
        private ParticleSystem.Particle[] LiveParticles = new ParticleSystem.Particle[256];
        /// <summary>
        /// Shared working list: NormalizeSkin fills it, LateUpdate copies it into Owned,
        /// RefreshBounds refills it from Owned, and ApplyGripCut, FitSpine and particle placement
        /// read it.
        /// </summary>
        private readonly List<Vector3> Positions = new();
        private readonly List<ParticleSystem> Emitters = [];
        /// <summary>
        /// Regions[0] covers the whole emitting set or the right-hand side, Regions[1] the
        /// left-hand side; only the first RegionCount entries are current.
        /// </summary>
        internal readonly Bounds[] Regions = new Bounds[2];
        internal int RegionCount = 1;
        /// <summary>
        /// Zero until FitSpine first runs for a region; afterwards the starting axis and the sign
        /// reference for that region.
        /// </summary>
        private readonly Vector3[] PreviousAxis = new Vector3[2];
        internal Bounds AttackBounds { get; private set; }
        internal bool RefineSpiral { get; private set; }
        /// <summary>
        /// Records the emitter for LateUpdate and makes it sample Owned; for skinned sources the
        /// built-in shape emission is switched off and simulation continues while culled, because
        /// LateUpdate places every particle.
        /// </summary>
        internal void Bind(ParticleSystem emitter)
        {
            Emitters.Add(emitter);
            var shape = emitter.shape;
            shape.shapeType = ParticleSystemShapeType.Mesh;
            shape.mesh = Owned;
            if (Skin) // emit in skinned local space, per owner's own rig
            {
                shape.enabled = false; // positions are driven in LateUpdate
                var main = emitter.main;
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                main.scalingMode = ParticleSystemScalingMode.Shape;
            }
        }
        internal Mesh Value => Owned;

        /// <summary>
        /// Returns null while the renderer is inside its retry window or when any step throws; on
        /// failure the half-built component is destroyed and the renderer gets a 30-second retry
        /// window.
        /// </summary>
        internal static WeaponEmissionGeometry Create(
            GameObject owner,
            Renderer source,
            ItemDrop.ItemData item
        )
        {
            int instance = source.GetInstanceID();
            if (RetryAfter.TryGetValue(instance, out float retry)
                && Time.time < retry)
            {
                return null;
            }
            var geometry = owner.AddComponent<WeaponEmissionGeometry>();
            try
            {
                geometry.Source = source;
                geometry.Weapon = item.m_dropPrefab
                    ? item.m_dropPrefab.name
                    : source.name;
                // Weapon and Effect form the key under which ApplyGripCut looks up this weapon's
                // gripCut.
                geometry.Effect = owner.name.Contains("Hel")
                    ? nameof(WeaponFxEffect.Hel)
                    : nameof(WeaponFxEffect.Berserk);
                geometry.Skin = source as SkinnedMeshRenderer;
                // Cancel the source's scale on the owner so the baked skin is
                // not scaled twice.
                if (geometry.Skin)
                {
                    var sourceScale = source.transform.lossyScale;
                    // Example: a source lossyScale of (2, 2, 0.5) gives the owner localScale (0.5,
                    // 0.5, 2); the 1e-5 floor keeps a zero scale axis from dividing by zero.
                    owner.transform.localScale = new Vector3(
                        1f / Mathf.Max(1e-5f, Mathf.Abs(sourceScale.x)),
                        1f / Mathf.Max(1e-5f, Mathf.Abs(sourceScale.y)),
                        1f / Mathf.Max(1e-5f, Mathf.Abs(sourceScale.z))
                    );
                }
                string prefabName = item.m_dropPrefab ? item.m_dropPrefab.name : "";
                geometry.RefineSpiral =
                    item.m_shared.m_skillType == Skills.SkillType.Bows
                    || geometry.Skin
                    || prefabName == "BowHuntsman"
                    || prefabName == "StaffGreenRoots"
                    || prefabName == "ScytheVampiric_TW"
                    || prefabName == "AtgeirHimminAfl";
                // For skinned sources the shared mesh only proves a mesh exists; the emitted
                // geometry comes from BakeMesh.
                Mesh sourceMesh = geometry.Skin
                    ? geometry.Skin.sharedMesh
                    : source.GetComponent<MeshFilter>()?.sharedMesh;
                if (!sourceMesh)
                {
                    throw new System.InvalidOperationException("missing mesh");
                }
                if (geometry.Skin)
                {
                    geometry.Owned = new Mesh();
                    // The unscaled bake is then moved into this owner's local space by
                    // NormalizeSkin.
                    geometry.Skin.BakeMesh(geometry.Owned, useScale: false);
                    geometry.NormalizeSkin(geometry.Owned);
                    // Marked dynamic because LateUpdate rewrites its vertices every frame.
                    geometry.Owned.MarkDynamic();
                }
                else
                {
                    geometry.Owned = ReadMesh(sourceMesh);
                }
                geometry.Owned.name = "VM.PrivateWeaponEmission";
                var vertices = geometry.Owned.vertices;
                var triangles = geometry.Owned.triangles;
                geometry.FullIndices = triangles;
                // Triangles held mostly towards the hands are the grip and
                // drop before sampling, so the effect hugs the blade.
                var myVisEquipment = Player.m_localPlayer
                    ? Player.m_localPlayer.GetComponent<VisEquipment>()
                    : null;
                // Without a local player holding both hand transforms, no cut is made and the
                // empty-area check below is skipped as well.
                if (
                    myVisEquipment
                    && myVisEquipment.m_rightHand
                    && myVisEquipment.m_leftHand
                )
                {
                    // Each vertex's distance to the nearer hand in world space; worst is the
                    // largest of these.
                    var distances = new float[vertices.Length];
                    float worst = 0f;
                    for (int v = 0; v < vertices.Length; v++)
                    {
                        var world = geometry.transform.TransformPoint(vertices[v]);
                        distances[v] = Mathf.Min(
                            Vector3.Distance(world, myVisEquipment.m_rightHand.position),
                            Vector3.Distance(world, myVisEquipment.m_leftHand.position)
                        );
                        worst = Mathf.Max(worst, distances[v]);
                    }
                    var skill = item.m_shared.m_skillType;
                    string name = (
                        item.m_dropPrefab ? item.m_dropPrefab.name : ""
                    ).ToLowerInvariant();
                    // Fraction of worst that a triangle's mean vertex distance must reach to be
                    // kept. Example: worst 1.0 and a sword's 0.42 drop a triangle averaging 0.3
                    // and keep one averaging 0.5; bows cut less (0.2), polearms, spears, staffs
                    // and scythes more (0.62).
                    float bar = skill == Skills.SkillType.Crossbows
                        || skill == Skills.SkillType.Bows
                        ? 0.2f
                        : skill == Skills.SkillType.Polearms
                            || skill == Skills.SkillType.Spears
                            || name.Contains("staff")
                            || name.Contains("scythe")
                            ? 0.62f
                            : 0.42f;
                    var kept = new List<int>();
                    float total = 0f, keptArea = 0f;
                    // The t + 2 bound ignores a trailing partial triangle.
                    for (int t = 0; t + 2 < triangles.Length; t += 3)
                    {
                        int A = triangles[t],
                            B = triangles[t + 1],
                            C = triangles[t + 2];
                        // The cross product magnitude is twice the triangle area, which leaves the
                        // ratio test below unchanged; degenerate triangles are neither counted nor
                        // kept.
                        float area = Vector3.Cross(
                            vertices[B] - vertices[A],
                            vertices[C] - vertices[A]
                        ).magnitude;
                        if (area < 1e-10f)
                        {
                            continue;
                        }
                        total += area;
                        // When the whole mesh lies within 0.15 of a hand, every triangle is kept.
                        if (
                            worst < 0.15f
                            || (distances[A] + distances[B] + distances[C]) / 3f
                                >= worst * bar
                        )
                        {
                            kept.Add(A);
                            kept.Add(B);
                            kept.Add(C);
                            keptArea += area;
                        }
                    }
                    // The cut is applied only if it keeps at least 8% of the area, e.g. total 2.0
                    // needs keptArea of at least 0.16; otherwise the full mesh stays, and an
                    // applied cut also merges all submeshes into one.
                    if (keptArea > 1e-8f && keptArea >= total * 0.08f)
                    {
                        geometry.Owned.subMeshCount = 1;
                        geometry.Owned.SetTriangles(kept, 0);
                    }
                    // Reached only when hands were found; an all-degenerate mesh throws into the
                    // catch below, starting a retry window.
                    if (total <= 1e-8f)
                    {
                        throw new System.InvalidOperationException("empty mesh area");
                    }
                }
                // Read back from Owned, so both lists reflect the cut when it was applied.
                geometry.Indices = geometry.Owned.triangles;
                geometry.DefaultIndices = geometry.Indices;
                geometry.RefreshBounds();
                Plugin.Log.LogInfo(
                    $"Weapon emission ready: "
                    + (item.m_dropPrefab ? item.m_dropPrefab.name : source.name)
                    + $" / {source.name}"
                    + $"; skinned={(bool)geometry.Skin}"
                    + $"; triangles={geometry.Indices.Length / 3}"
                    + $"; region={geometry.AttackBounds.size}"
                );
                return geometry;
            }
            catch (System.Exception exception)
            {
                // Clearing past 128 entries bounds the map's size and discards all pending retry
                // windows.
                if (RetryAfter.Count > 128)
                {
                    RetryAfter.Clear();
                }
                RetryAfter[instance] = Time.time + 30f;
                Plugin.Log.LogWarning(
                    $"Weapon emission unavailable for {source.name}: "
                    + exception.Message
                );
                // OnDestroy then frees Owned if it had already been created.
                Destroy(geometry);
                return null;
            }
        }

        // Unreadable meshes are read back from their GPU buffers; only
        // Float32 positions can be decoded here.
        private static Mesh ReadMesh(Mesh source)
        {
            // A readable mesh is copied whole; only the GPU path below is limited to Float32
            // positions.
            if (source.isReadable)
            {
                return Instantiate(source);
            }
            if (
                source.GetVertexAttributeFormat(VertexAttribute.Position)
                != VertexAttributeFormat.Float32
            )
            {
                throw new System.InvalidOperationException("unsupported vertex position format");
            }
            // The stride comes from the buffer, so interleaved layouts decode as long as positions
            // are Float32.
            int stream = source.GetVertexAttributeStream(VertexAttribute.Position);
            int positionOffset = source.GetVertexAttributeOffset(VertexAttribute.Position);
            var vertices = new Vector3[source.vertexCount];
            using (var VB = source.GetVertexBuffer(stream))
            {
                var vertexBytes = new byte[VB.count * VB.stride];
                VB.GetData(vertexBytes);
                for (int index = 0; index < vertices.Length; index++)
                {
                    // Example: stride 32 and offset 0 put vertex 3 at byte 96, with X, Y and Z at
                    // bytes 96, 100 and 104.
                    int offset = index * VB.stride + positionOffset;
                    float X = System.BitConverter.ToSingle(vertexBytes, offset);
                    float Y = System.BitConverter.ToSingle(vertexBytes, offset + 4);
                    float Z = System.BitConverter.ToSingle(vertexBytes, offset + 8);
                    vertices[index] = new Vector3(X, Y, Z);
                }
            }
            var triangles = new List<int>();
            using (var IB = source.GetIndexBuffer())
            {
                var indexBytes = new byte[IB.count * IB.stride];
                IB.GetData(indexBytes);
                bool wide = source.indexFormat == IndexFormat.UInt32;
                // All triangle submeshes go into one list, with baseVertex added so indices
                // address the shared vertex array.
                for (int submesh = 0; submesh < source.subMeshCount; submesh++)
                {
                    var descriptor = source.GetSubMesh(submesh);
                    if (descriptor.topology != MeshTopology.Triangles)
                    {
                        continue; // strip submeshes are not transcoded here
                    }
                    for (int i = 0; i < descriptor.indexCount; i++)
                    {
                        // Example: a 16-bit submesh with indexStart 120 reads its first index at
                        // byte 240.
                        int at = (descriptor.indexStart + i) * (wide ? 4 : 2);
                        triangles.Add(
                            (int)(wide
                                ? System.BitConverter.ToUInt32(indexBytes, at)
                                : System.BitConverter.ToUInt16(indexBytes, at))
                            + descriptor.baseVertex
                        );
                    }
                }
            }
            // The index format is kept so meshes with more than 65535 vertices still index
            // correctly.
            var mesh = new Mesh
            {
                indexFormat = source.indexFormat,
                vertices = vertices,
            };
            mesh.SetTriangles(triangles, 0);
            // Normals are recomputed because only positions were decoded.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // Bounds of the emitting triangles; skinned weapons held between both
        // hands far enough apart get one region per hand.
        void RefreshBounds()
        {
            // Refills Positions from Owned; later readers in the same frame depend on this.
            Owned.GetVertices(Positions);
            // With nothing to measure, the previous bounds and regions are left as they were.
            if (Indices.Length == 0 || Positions.Count == 0)
            {
                return;
            }
            // Bounds cover only indexed vertices, so cut grip vertices are excluded, and
            // Owned.bounds is overwritten with them.
            var bounds = new Bounds(Positions[Indices[0]], Vector3.zero);
            foreach (int index in Indices)
            {
                bounds.Encapsulate(Positions[index]);
            }
            AttackBounds = bounds;
            Owned.bounds = bounds;
            Regions[0] = bounds;
            RegionCount = 1;
            var myVisEquipment = Player.m_localPlayer
                ? Player.m_localPlayer.GetComponent<VisEquipment>()
                : null;
            if (
                Skin
                && myVisEquipment
                && myVisEquipment.m_rightHand
                && myVisEquipment.m_leftHand
            )
            {
                // The hand split is judged from hand positions on the first refresh only; later
                // frames keep that classification as the mesh animates.
                bool fresh = LeftVertices == null;
                if (fresh)
                {
                    LeftVertices = new bool[Positions.Count];
                    for (int index = 0; index < Positions.Count; index++)
                    {
                        var world = transform.TransformPoint(Positions[index]);
                        LeftVertices[index] =
                            (world - myVisEquipment.m_leftHand.position).sqrMagnitude
                            < (world - myVisEquipment.m_rightHand.position).sqrMagnitude;
                    }
                }
                bool hasRight = false, hasLeft = false;
                Bounds right = default, left = default;
                foreach (int index in Indices)
                {
                    var position = Positions[index];
                    if (!LeftVertices[index])
                    {
                        if (!hasRight)
                        {
                            right = new Bounds(position, Vector3.zero);
                            hasRight = true;
                        }
                        else
                        {
                            right.Encapsulate(position);
                        }
                    }
                    else if (!hasLeft)
                    {
                        left = new Bounds(position, Vector3.zero);
                        hasLeft = true;
                    }
                    else
                    {
                        left.Encapsulate(position);
                    }
                }
                if (fresh)
                {
                    // Split only when both sides have vertices and their centers lie over 0.25
                    // apart in world space, the owner's scale applied through TransformVector.
                    SplitHands = hasRight
                        && hasLeft
                        && transform.TransformVector(right.center - left.center).magnitude > 0.25f;
                }
                // Rechecked each refresh because a later grip cut can empty one side.
                if (SplitHands && hasRight && hasLeft)
                {
                    Regions[0] = right;
                    Regions[1] = left;
                    RegionCount = 2;
                }
            }
        }

        // Fits the region's lengthwise axis, then a smoothed spine along it.
        internal void FitSpine(int region, Vector3[] spine)
        {
            // Always a multiple of 3, so each sample is a triangle's first index. Example: 6144
            // indices give 6144 / 1536 = 4, a step of 12, every fourth triangle; under 3072
            // indices every triangle is sampled.
            int step = 3 * Mathf.Max(1, Indices.Length / 1536);
            var bounds = Regions[region];
            // Starts from the longest bounds dimension unless a previous axis exists.
            var axis = bounds.size.x > bounds.size.y
                ? Vector3.right
                : Vector3.up;
            if (
                bounds.size.z > Mathf.Max(bounds.size.x, bounds.size.y)
            )
            {
                axis = Vector3.forward;
            }
            if (PreviousAxis[region].sqrMagnitude > 0.5f)
            {
                // the previous fit is the prior
                axis = PreviousAxis[region];
            }
            // Each pass adds offset times its projection on the axis, which multiplies the axis by
            // the spread matrix; five normalized passes pull it toward the direction of greatest
            // spread.
            for (int pass = 0; pass < 5; pass++)
            {
                var moment = Vector3.zero;
                for (int index = 0; index < Indices.Length; index += step)
                {
                    var position = Positions[Indices[index]];
                    // In two-region mode vertices of the other hand are skipped: region 0 takes
                    // right-hand vertices (false), region 1 left-hand ones (true).
                    if (
                        RegionCount == 2
                        && LeftVertices != null
                        && (LeftVertices[Indices[index]] ? 1 : 0)
                            != region
                    )
                    {
                        continue;
                    }
                    var offset = position - bounds.center;
                    var projection = Vector3.Dot(offset, axis);
                    moment += offset * projection;
                }
                if (moment.sqrMagnitude > 1e-10f)
                {
                    axis = moment.normalized;
                }
            }
            // Keeps the axis sign consistent with the last frame so the spine does not reverse end
            // to end.
            if (Vector3.Dot(axis, PreviousAxis[region]) < 0f)
            {
                axis = -axis; // no axial flip between frames
            }
            PreviousAxis[region] = axis;
            float low = float.MaxValue, high = float.MinValue;
            for (int index = 0; index < Indices.Length; index += step)
            {
                var position = Positions[Indices[index]];
                if (
                    RegionCount == 2
                    && LeftVertices != null
                    && (LeftVertices[Indices[index]] ? 1 : 0) != region
                )
                {
                    continue;
                }
                float projection = Vector3.Dot(
                    position - bounds.center,
                    axis
                );
                low = Mathf.Min(low, projection);
                high = Mathf.Max(high, projection);
            }
            if (low > high) // no sample survived in this region
            {
                for (int index = 0; index < spine.Length; index++)
                {
                    spine[index] = transform.TransformPoint(bounds.center);
                }
                return;
            }
            // Falloff scale per slice, floored at 0.015. Example: an extent of 0.6 over 8 slices
            // gives 0.075.
            float width = Mathf.Max(0.015f, (high - low) / spine.Length);
            for (int slice = 0; slice < spine.Length; slice++)
            {
                // Slice centers are spread evenly from one end of the projected extent to the
                // other.
                float center = Mathf.Lerp(
                    low,
                    high,
                    slice / (float)(spine.Length - 1)
                );
                var average = Vector3.zero;
                float weights = 0f;
                for (int index = 0; index < Indices.Length; index += step)
                {
                    var position = Positions[Indices[index]];
                    if (
                        RegionCount == 2
                        && LeftVertices != null
                        && (LeftVertices[Indices[index]] ? 1 : 0) != region
                    )
                    {
                        continue;
                    }
                    float t = (
                        Vector3.Dot(position - bounds.center, axis)
                        - center
                    ) / width;
                    // Weight 1 / (1 + t^4): 1 at the slice center, 0.5 one width away, about 0.06
                    // two widths away, so each point is dominated by nearby vertices.
                    float weight = 1f / (1f + t * t * t * t);
                    average += position * weight;
                    weights += weight;
                }
                // Spine points are returned in world space.
                spine[slice] = transform.TransformPoint(
                    weights > 0f ? average / weights : bounds.center
                );
            }
        }

        /// <summary>
        /// Treats baked positions as relative to the source renderer without scale, rotates and
        /// translates them into world space, then brings them into this owner's local space; the
        /// result stays in Positions as well as in the mesh.
        /// </summary>
        void NormalizeSkin(Mesh mesh)
        {
            mesh.GetVertices(Positions);
            for (int index = 0; index < Positions.Count; index++)
            {
                Positions[index] = transform.InverseTransformPoint(
                    Source.transform.position
                        + Source.transform.rotation * Positions[index]
                );
            }
            mesh.SetVertices(Positions);
        }

        /// <summary>
        /// Acts only when the editor revision changed and this weapon's gripCut differs from the
        /// last value applied. A negative value restores DefaultIndices; otherwise triangles are
        /// reselected from FullIndices by the same mean-distance rule as Create, with gripCut as
        /// the fraction and no area floor. If nothing survives, the current Indices stay.
        /// </summary>
        void ApplyGripCut()
        {
            if (CutRevision == WeaponFxEditor.Revision)
            {
                return;
            }
            CutRevision = WeaponFxEditor.Revision;
            float grip = WeaponFxEditor.Get(Weapon, Effect).gripCut;
            if (grip == LastCut)
            {
                return;
            }
            LastCut = grip;
            if (grip < 0f)
            {
                Indices = DefaultIndices;
                Owned.SetTriangles(Indices, 0);
                return;
            }
            var myVisEquipment = Player.m_localPlayer
                ? Player.m_localPlayer.GetComponent<VisEquipment>()
                : null;
            if (
                !myVisEquipment
                || !myVisEquipment.m_rightHand
                || !myVisEquipment.m_leftHand
            )
            {
                // Nothing was cut, so the next frame tries again.
                CutRevision = -1;
                LastCut = float.NaN;
                return;
            }
            // Uses Positions as left by the last NormalizeSkin or RefreshBounds.
            var distances = new float[Positions.Count];
            float worst = 0f;
            for (int index = 0; index < Positions.Count; index++)
            {
                var world = transform.TransformPoint(Positions[index]);
                distances[index] = Mathf.Min(
                    Vector3.Distance(world, myVisEquipment.m_rightHand.position),
                    Vector3.Distance(world, myVisEquipment.m_leftHand.position)
                );
                worst = Mathf.Max(worst, distances[index]);
            }
            var kept = new List<int>();
            for (int index = 0; index < FullIndices.Length; index += 3)
            {
                int A = FullIndices[index],
                    B = FullIndices[index + 1],
                    C = FullIndices[index + 2];
                if ((distances[A] + distances[B] + distances[C]) / 3f >= worst * grip)
                {
                    kept.Add(A);
                    kept.Add(B);
                    kept.Add(C);
                }
            }
            if (kept.Count > 0)
            {
                Indices = kept.ToArray();
                Owned.SetTriangles(Indices, 0);
            }
        }

        // Follow the skinned source every frame. Particles are placed on
        // triangles (not vertices), so normal offsets stay area-sized instead
        // of vertex-count-sized.
        void LateUpdate()
        {
            if (!Owned)
            {
                return;
            }
            // Unskinned emitters keep using the built-in mesh shape, so only a changed cut needs
            // work here.
            if (!Skin)
            {
                // Unskinned geometry keeps its own transform. No particle bake
                // or normalization is needed, but the grip cut still follows
                // the editor's revision.
                if (CutRevision != WeaponFxEditor.Revision)
                {
                    ApplyGripCut();
                    RefreshBounds();
                    foreach (ParticleSystem emitter in Emitters)
                    {
                        if (!emitter)
                        {
                            continue;
                        }
                        var shape = emitter.shape;
                        shape.mesh = null; // re-bind the grip-cut geometry
                        shape.mesh = Owned;
                    }
                }
                return;
            }
            if (!Scratch)
            {
                Scratch = new Mesh();
            }
            // Bake and normalize first: the grip cut measures distances from these vertices, and
            // RefreshBounds reads them back from Owned.
            Skin.BakeMesh(Scratch, useScale: false);
            NormalizeSkin(Scratch);
            Owned.SetVertices(Positions);
            ApplyGripCut();
            RefreshBounds();
            foreach (ParticleSystem emitter in Emitters)
            {
                if (!emitter)
                {
                    continue;
                }
                var main = emitter.main;
                // Reasserts the settings from Bind every frame.
                main.scalingMode = ParticleSystemScalingMode.Shape;
                var shape = emitter.shape;
                shape.enabled = false;
                int live = emitter.particleCount;
                // Grows to the next power of two so growth is rare; e.g. 300 live particles give a
                // buffer of 512.
                if (live > LiveParticles.Length)
                {
                    System.Array.Resize(
                        ref LiveParticles,
                        Mathf.NextPowerOfTwo(live)
                    );
                }
                int count = emitter.GetParticles(LiveParticles);
                for (int index = 0; index < count; index++)
                {
                    uint seed = LiveParticles[index].randomSeed;
                    // Each particle keeps its random seed, so it stays on the same triangle every
                    // frame. Example: seed 10 on a 4-triangle mesh picks triangle 2, starting at
                    // index 6.
                    int triangle = (int)(seed % (uint)(Indices.Length / 3)) * 3;
                    // deterministic uniform barycentric, one per particle
                    float r = (seed * 1664525u + 1013904223u) & 0xFFFFu;
                    float s = (seed * 22695477u + 1u) & 0xFFFFu;
                    r /= 65535f;
                    s /= 65535f;
                    if (r + s > 1f)
                    {
                        r = 1f - r;
                        s = 1f - s;
                    }
                    var A = Positions[Indices[triangle]];
                    var B = Positions[Indices[triangle + 1]];
                    var C = Positions[Indices[triangle + 2]];
                    // The point is pushed out along the face normal by the shape's normalOffset,
                    // and velocity is zeroed so the simulation does not carry it off the surface.
                    LiveParticles[index].position = A + (B - A) * r + (C - A) * s
                        + Vector3.Cross(B - A, C - A).normalized * shape.normalOffset;
                    LiveParticles[index].velocity = Vector3.zero;
                }
                emitter.SetParticles(LiveParticles, count);
                var renderer = emitter
                    .GetComponent<ParticleSystemRenderer>();
                // Renderer bounds follow the emitting triangles, enlarged by 0.8.
                var bounds = Owned.bounds;
                bounds.Expand(0.8f); // fog and glow hang over the hull
                renderer.localBounds = bounds;
            }
        }

        /// <summary>
        /// Frees the meshes this component created.
        /// </summary>
        void OnDestroy()
        {
            if (Owned)
            {
                Destroy(Owned);
            }
            if (Scratch)
            {
                Destroy(Scratch);
            }
        }
    }
}
