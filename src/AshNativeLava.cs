/*
 * Draws a lava sea around the local player through a camera command buffer while the real water
 * renderers are forced off. Begin runs each frame: it first undoes the previous frame through End,
 * then builds the material, mesh and buffer once in Ensure, hides the water, reshapes the mesh in
 * Shape and records one draw. The material is a copy of a terrain heightmap material, so the sea
 * is drawn by the terrain shader with the AshLands biome colour in its vertex colours. Dispose
 * restores the water, detaches the buffer from its camera and frees what was built.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace VikingMushrooms.Systems;

internal sealed class AshNativeLava
{
    /// <summary>
    /// Each hidden water renderer paired with the forceRenderingOff value it had before hiding, so
    /// End puts back exactly that value rather than plain false.
    /// </summary>
    private readonly List<(Renderer Owner, bool Hidden)> Hidden = new();
    private Camera Camera;
    private CommandBuffer Buffer;
    private Material Material;
    private Texture2D Mask;
    private Mesh Mesh;
    /// <summary>
    /// Set only when Begin catches an exception and never cleared, Dispose included, so after one
    /// failure Ensure always returns false and the lava stays off for the life of this instance.
    /// </summary>
    private bool Failed;
    /// <summary>
    /// ShapeFade and the arrays below run parallel to the mesh vertices and are reused on every
    /// reshape, so Shape allocates nothing per frame.
    /// </summary>
    private float[] ShapeFade;
    private Vector3[] BaseVertices;
    private Vector3[] Deformed;
    private Vector3[] Normals;
    private Vector4[] Tangents;
    private float NextShape;
    private Vector3 LastOrigin;

    /// <summary>
    /// Returns true once material, mesh and buffer exist, building them on the first call that can;
    /// it returns false without building anything when no heightmap has a material or that material
    /// lacks the needed properties, so a later call tries again.
    /// </summary>
    private bool Ensure(Camera camera)
    {
        if (Failed)
        {
            return false;
        }

        if (Material && Mesh && Buffer != null)
        {
            return true;
        }

        Material source = null;
        foreach (Heightmap map in Heightmap.GetAllHeightmaps())
        {
            if (map && map.m_material)
            {
                source = map.m_material;
                break;
            }
        }

        if (!source)
        {
            return false;
        }

        // The copy inherits its textures from this source, and its cleared-mask slot is
        // overwritten below, so both properties must exist and the diffuse array must be bound.
        if (!source.HasProperty("_ClearedMaskTex") || !source.HasProperty("_DiffuseArrayTex") ||
            !source.GetTexture("_DiffuseArrayTex"))
        {
            return false;
        }

        Material = new Material(source)
        {
            name = "VM.Ash.NativeHeightmapLava",
            hideFlags = HideFlags.HideAndDontSave
        };

        // A 2x2 opaque black mask with point filtering and clamping, so every sample returns the
        // same value; Apply with makeNoLongerReadable true uploads it and drops the CPU copy.
        Mask = new Texture2D(2, 2, TextureFormat.RGBA32, false, true)
        {
            name = "VM.Ash.LavaMask",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Point
        };

        Color black = new(0f, 0f, 0f, 1f);
        Mask.SetPixels(new[] { black, black, black, black });
        Mask.Apply(false, true);
        Material.SetTexture("_ClearedMaskTex", Mask);
        // These turn off the distant-LOD keyword and set the water level and LOD hide distance far
        // beyond any height or range the mesh reaches.
        Material.SetFloat("_IsDistantLod", 0f);
        Material.DisableKeyword("_ISDISTANTLOD_ON");
        Material.SetFloat("_WaterLevel", -10000f);
        Material.SetFloat("_LodHideDistance", 100000f);
        Material.SetFloat("_LodHideModifier", 0f);
        Material.SetFloat("_LodMod", 0f);

        Mesh = BuildMesh();
        // Marked dynamic because Shape rewrites vertices, normals and tangents many times.
        Mesh.MarkDynamic();
        BaseVertices = Mesh.vertices;
        Deformed = new Vector3[BaseVertices.Length];
        Normals = new Vector3[BaseVertices.Length];
        Tangents = new Vector4[BaseVertices.Length];
        ShapeFade = new float[BaseVertices.Length];

        for (int i = 0; i < BaseVertices.Length; ++i)
        {
            Vector3 vertex = BaseVertices[i];
            // Flat toward the horizon.
            float distance = Mathf.Max(Mathf.Abs(vertex.x), Mathf.Abs(vertex.z));
            // Fade is 1 within 100 units of the centre by square distance, the larger of |x| and
            // |z|, and 0 beyond 500, smoothed between; at 300 units (300 - 100) / 400 = 0.5, and
            // SmoothStep gives 0.5.
            ShapeFade[i] = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((distance - 100f) / 400f));
            // Seeds Deformed with the flat positions, which vertices with fade 0 keep for good
            // because Shape skips them.
            Deformed[i] = vertex;
            Normals[i] = Vector3.up;
            Tangents[i] = new Vector4(1f, 0f, 0f, -1f);
        }

        // Covers the outer ring at ±4096 and a 4-unit-tall slab, enough for the largest swell of
        // 0.36 + 0.19 = 0.55.
        Mesh.bounds = new Bounds(Vector3.zero, new Vector3(8192f, 4f, 8192f));

        Camera = camera;
        Buffer = new CommandBuffer { name = "VM.Ash.VanillaLava" };
        // The buffer stays attached to this camera until Dispose removes it; Begin only clears and
        // re-records it.
        Camera.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, Buffer);
        Plugin.Log.LogInfo("Ash lava: native " + source.shader.name + " with Ashlands vertex colours and lava mask; no cloned game textures.");
        return true;
    }

    /// <summary>
    /// Builds a flat square sea centred on the origin: a dense 129 x 129 grid with 2-unit spacing
    /// covering ±128, then five square rings at half-widths 256, 512, 1024, 2048 and 4096, each
    /// stitched to the one inside, so triangles are small near the player and large toward the
    /// horizon. Every ring has 512 vertices, 128 per side, walked in the same order as the grid
    /// border so that index i on one ring lines up with index i on the next.
    /// </summary>
    private static Mesh BuildMesh()
    {
        List<Vector3> vertices = new();
        List<Vector2> uv = new();
        List<Color32> colors = new();
        List<int> indices = new();
        Color32 ash = Heightmap.GetBiomeColor(Heightmap.Biome.AshLands);

        void Add(float x, float z)
        {
            vertices.Add(new Vector3(x, 0f, z));
            // UV spans the full ±4096 extent as 0..1, so x = 0 maps to 0.5.
            uv.Add(new Vector2((x + 4096f) / 8192f, (z + 4096f) / 8192f));
            colors.Add(ash);
        }

        void Quad(int a, int b, int c, int d)
        {
            indices.Add(a); indices.Add(c); indices.Add(b);
            indices.Add(b); indices.Add(c); indices.Add(d);
        }

        for (int z = 0; z <= 128; ++z)
        {
            for (int x = 0; x <= 128; ++x)
            {
                Add(-128f + x * 2, -128f + z * 2);
            }
        }

        for (int z = 0; z < 128; ++z)
        {
            for (int x = 0; x < 128; ++x)
            {
                int v = z * 129 + x;
                // v + 129 is the vertex one row up in the same column, and v + 128 + 2 is the one
                // to its right.
                Quad(v, v + 1, v + 128 + 1, v + 128 + 2);
            }
        }

        // The grid border in loop order: bottom row left to right, right column upward, top row
        // right to left, left column downward; each side stops one vertex short of its end corner,
        // which starts the next side, so the 512 entries hold no duplicate.
        int[] previous = new int[512];
        for (int i = 0; i < 128; ++i)
        {
            previous[i] = i;
            previous[128 + i] = i * 129 + 128;
            previous[256 + i] = 128 * 129 + (128 - i);
            previous[384 + i] = (128 - i) * 129;
        }

        float[] radii = { 256f, 512f, 1024f, 2048f, 4096f };
        foreach (float radius in radii)
        {
            int[] ring = new int[512];
            for (int side = 0; side < 4; ++side)
            {
                for (int i = 0; i < 128; ++i)
                {
                    // Fraction stops at 127/128, so each ring side also leaves out its end corner,
                    // matching the border order above.
                    float fraction = i / 128f;
                    int v = side * 128 + i;
                    ring[v] = vertices.Count;
                    if (side == 0)
                    {
                        Add(Mathf.Lerp(-radius, radius, fraction), -radius);
                    }
                    else if (side == 1)
                    {
                        Add(radius, Mathf.Lerp(-radius, radius, fraction));
                    }
                    else if (side == 2)
                    {
                        Add(Mathf.Lerp(radius, -radius, fraction), radius);
                    }
                    else
                    {
                        Add(-radius, Mathf.Lerp(radius, -radius, fraction));
                    }
                }
            }

            for (int i = 0; i < previous.Length; ++i)
            {
                // Wraps the last vertex back to the first to close the loop.
                int next = (i + 1) % previous.Length;
                Quad(ring[i], ring[next], previous[i], previous[next]);
            }

            previous = ring;
        }

        Mesh mesh = new() { name = "VM.Ash.VisualSea" };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uv);
        mesh.SetColors(colors);
        mesh.SetTriangles(indices, 0);
        // Shape later replaces these with the Normals and Tangents arrays filled in Ensure.
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Records this frame's lava draw; it always restores last frame's hidden water and clears the
    /// buffer first, so any early return leaves the water visible and nothing drawn.
    /// </summary>
    internal void Begin(Camera camera, System.Collections.Generic.IReadOnlyList<Renderer> waters)
    {
        End();
        if (Buffer != null)
        {
            Buffer.Clear();
        }

        Player player = Player.m_localPlayer;
        if (!player || player.InInterior() || ModConfig.F("AshBody.WaterLavaIntensity") <= 0f ||
            AshPresentation.World <= 0.001f)
        {
            return;
        }

        try
        {
            // The buffer belongs to one camera, so a different (or destroyed) camera means tearing
            // everything down and rebuilding on the new one.
            if (Buffer != null && Camera != camera)
            {
                Dispose();
            }

            if (!Ensure(camera))
            {
                return;
            }

            // Hide the real water renderers while the lava is drawn.
            float sea = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
            foreach (Renderer water in waters)
            {
                // Only renderers that would be drawn are hidden and recorded, so End leaves
                // disabled or inactive ones as they were.
                if (water && water.enabled && water.gameObject.activeInHierarchy)
                {
                    Hidden.Add((water, water.forceRenderingOff));
                    water.forceRenderingOff = true;
                }
            }

            Vector3 playerPos = player.transform.position;
            // Snapping to 64-unit steps keeps the mesh still while the player moves inside a cell:
            // at x = 130, Floor(130 / 64) = 2 gives 128. Shape works in world coordinates, so the
            // swell pattern does not jump when the origin does. The sea sits 0.8 below the water
            // level.
            Vector3 origin = new(
                Mathf.Floor(playerPos.x / 64f) * 64f,
                sea - 0.8f,
                Mathf.Floor(playerPos.z / 64f) * 64f);
            Shape(origin);

            Matrix4x4 matrix = Matrix4x4.TRS(origin, Quaternion.identity, Vector3.one);
            // _Wet is zeroed for this draw only, then set back to the global value read now, while
            // recording, not when the buffer executes.
            Buffer.SetGlobalFloat("_Wet", 0f);
            Buffer.DrawMesh(Mesh, matrix, Material, 0, 0);
            Buffer.SetGlobalFloat("_Wet", Shader.GetGlobalFloat("_Wet"));
        }
        catch (Exception error)
        {
            End();
            if (Buffer != null)
            {
                Buffer.Clear();
            }

            Failed = true;
            Plugin.Log.LogWarning("Ash native lava disabled: " + error.Message);
        }
    }

    /// <summary>
    /// Puts back each renderer's prior forceRenderingOff, skipping renderers destroyed since; a
    /// second call finds the list empty and does nothing.
    /// </summary>
    internal void End()
    {
        foreach ((Renderer owner, bool state) in Hidden)
        {
            if (owner)
            {
                owner.forceRenderingOff = state;
            }
        }

        Hidden.Clear();
    }

    /// <summary>
    /// Rewrites the swell at most once per 0.08 s of game time, unless the snapped origin has
    /// moved, since a new origin shifts every vertex's world position.
    /// </summary>
    private void Shape(Vector3 origin)
    {
        if (Time.time < NextShape && origin == LastOrigin)
        {
            return;
        }

        NextShape = Time.time + 0.08f;
        LastOrigin = origin;
        for (int i = 0; i < BaseVertices.Length; ++i)
        {
            float fade = ShapeFade[i];
            if (fade == 0f)
            {
                continue;
            }

            Vector3 vertex = BaseVertices[i];
            float worldX = vertex.x + origin.x;
            float worldZ = vertex.z + origin.z;
            // Two sine waves drift in different directions over time; their phases use world
            // position, so neighbouring cells share the same surface.
            float x = worldX * 0.18f + worldZ * 0.09f + Time.time * 0.14f;
            float z = worldZ * 0.32f - worldX * 0.12f - Time.time * 0.11f;
            // A travelling swell, not a bumpy seabed.
            vertex.y = (0.36f * Mathf.Sin(x) + 0.19f * Mathf.Sin(z)) * fade;
            Deformed[i] = vertex;

            float cosX = Mathf.Cos(x);
            float cosZ = Mathf.Cos(z);
            // dx and dz are the height's slopes along world x and z: each term's amplitude times
            // its cosine times that wave's coefficient for the axis, scaled by fade like the
            // height.
            float dx = (0.36f * 0.18f * cosX - 0.19f * 0.12f * cosZ) * fade;
            float dz = (0.36f * 0.09f * cosX + 0.19f * 0.32f * cosZ) * fade;
            // (-dx, 1, -dz) is the normal of a height field with those slopes; the tangent runs
            // along x rising by dx, with -1 in w.
            Normals[i] = new Vector3(-dx, 1f, -dz).normalized;
            Vector3 tangent = new Vector3(1f, dx, 0f).normalized;
            Tangents[i] = new Vector4(tangent.x, tangent.y, 0f, -1f);
        }

        Mesh.vertices = Deformed;
        Mesh.normals = Normals;
        Mesh.tangents = Tangents;
    }

    /// <summary>
    /// Drops the recorded draw only; hidden water stays hidden until End runs.
    /// </summary>
    internal void Reset()
    {
        Buffer?.Clear();
    }

    /// <summary>
    /// Restores the water, detaches and releases the buffer and destroys the copies made in Ensure,
    /// so the next Ensure rebuilds all of them unless Failed is set.
    /// </summary>
    internal void Dispose()
    {
        End();
        if (Buffer != null)
        {
            if (Camera)
            {
                Camera.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, Buffer);
            }

            Buffer.Release();
            Buffer = null;
        }

        if (Material)
        {
            UnityEngine.Object.Destroy(Material);
        }

        if (Mesh)
        {
            UnityEngine.Object.Destroy(Mesh);
        }

        if (Mask)
        {
            UnityEngine.Object.Destroy(Mask);
        }

        Material = null;
        Mask = null;
        Mesh = null;
        Camera = null;
        BaseVertices = Deformed = Normals = null;
        Tangents = null;
        ShapeFade = null;
        NextShape = 0f;
    }
}
