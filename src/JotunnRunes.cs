/*
 * Spawns and animates up to three floating stone-rune quads around the local player while the
 * phantom option is on. Each rune is a camera-facing billboard with its own material that drifts,
 * spins and fades, and it is destroyed when its life runs out. Tick must be called every frame: it
 * first ages and retires existing runes, then spawns at most one new rune once the spawn timer has
 * passed and the count is below the cap. Clear destroys everything, including the shared quad
 * mesh, and restarts the spawn timer and the texture cycle.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VikingMushrooms.Systems;

internal static class JotunnRunes
{
    /// <summary>
    /// One spawned rune; its Root and Material belong to it alone and are destroyed together.
    /// </summary>
    private sealed class Rune
    {
        internal GameObject Root;
        internal Material Material;
        internal Vector3 Origin;
        internal Vector3 Velocity;
        internal float Born;
        internal float Life;
        internal float Spin;
    }

    private static readonly List<Rune> Active = new();
    private static Mesh Quad;
    /// <summary>
    /// Time.time before which no new rune spawns; zero means a rune may spawn on the next Tick.
    /// </summary>
    private static float Next;
    /// <summary>
    /// Counts successful spawns; Index % 3 cycles the texture names 01, 02, 03.
    /// </summary>
    private static int Index;

    internal static void Tick(Player player, float intensity)
    {
        if (!ModConfig.B("Visual.EnablePhantomSilhouettes")) { Clear(); return; }
        Camera camera = Camera.main;
        if (!camera) return;
        for (int i = Active.Count - 1; i >= 0; i--)
        {
            Rune r = Active[i];
            float age = Time.time - r.Born;
            if (age >= r.Life)
            {
                Object.Destroy(r.Root);
                Object.Destroy(r.Material);
                Active.RemoveAt(i);
                continue;
            }
            // Fades in over the first 0.35 s and out over the last 0.65 s. For example, Life 4 and
            // age 0.1 give min(0.286, 5.85), which smooths to about 0.2.
            float fade = Mathf.SmoothStep(0, 1, Mathf.Min(age / 0.35f, (r.Life - age) / 0.65f));
            r.Root.transform.position = r.Origin + r.Velocity * age;
            // Copying the camera rotation keeps the quad facing the view, and Spin adds that many
            // degrees per second about its own axis.
            r.Root.transform.rotation = camera.transform.rotation * Quaternion.Euler(0, 0, r.Spin * age);
            r.Material.SetColor("_Color", new Color(0.75f, 0.78f, 0.81f, fade * VisualFxLab.Blend(0.25f, 0.9f, intensity)));
        }

        // The configured cap is clamped to 0..3, so zero stops spawning while existing runes still
        // play out.
        int limit = Mathf.Clamp((int)ModConfig.F("Visual.MaxLocalPhantoms"), 0, 3);
        if (Time.time < Next || Active.Count >= limit) return;
        // The timer advances before the asset checks. A missing texture or unsupported shader
        // therefore retries only after the next 2.5–4.2 s interval, and Index stays unchanged.
        Next = Time.time + Random.Range(2.5f, 4.2f);
        string name = "VM_Jotunn_StoneRune_0" + ((Index % 3) + 1);
        Texture2D texture = VisualAssetCatalog.Texture(name);
        Shader shader = FxBundle.Load<Shader>("Assets/BerserkSpectral.shader");
        if (!texture || !shader || !shader.isSupported) return;
        Index++;
        // Every rune shares this one quad mesh, and only Clear destroys it.
        if (!Quad)
        {
            Quad = new Mesh { name = "VM.JotunnRuneQuad" };
            Quad.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
            Quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            Quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            Quad.RecalculateNormals();
            Quad.RecalculateBounds();
        }
        Rune rune = new()
        {
            Root = new GameObject("VM.Jotunn.StoneRune", typeof(MeshFilter), typeof(MeshRenderer)),
            Material = new Material(shader),
            Born = Time.time,
            Life = Random.Range(3.3f, 4.7f),
            Spin = Random.Range(-24f, 24f)
        };
        // Placed 4–8 units ahead of the camera, up to 4 units to either side and a little above
        // the player's center; the velocity below then lifts it 0.12 units per second.
        rune.Origin = player.GetCenterPoint() + camera.transform.forward * Random.Range(4f, 8f) + camera.transform.right * Random.Range(-4f, 4f) + Vector3.up * Random.Range(-.2f, 1.5f);
        rune.Velocity = camera.transform.forward * Random.Range(-0.3f, 0.3f) + Vector3.up * 0.12f;
        rune.Material.SetTexture("_MainTex", texture);
        rune.Material.SetFloat("_UseTexture", 1);
        rune.Material.SetFloat("_VM_JotunnRuneGlow", 1);
        rune.Material.SetFloat("_Shell", 0);
        rune.Material.SetFloat("_VM_AuraOnly", 0);
        // Starts fully transparent; the next Tick pass sets the faded color.
        rune.Material.SetColor("_Color", Color.clear);
        rune.Root.GetComponent<MeshFilter>().sharedMesh = Quad;
        HelNativeVisual.Setup(rune.Root.GetComponent<MeshRenderer>(), rune.Material, 1);
        rune.Root.transform.SetPositionAndRotation(rune.Origin, camera.transform.rotation);
        rune.Root.transform.localScale = Vector3.one * Random.Range(.9f, 1.6f);
        Active.Add(rune);
    }

    internal static void Clear()
    {
        foreach (Rune rune in Active) { Object.Destroy(rune.Root); Object.Destroy(rune.Material); }
        Active.Clear();
        if (Quad) Object.Destroy(Quad);
        Quad = null;
        // A zero timer lets a new rune spawn on the next Tick.
        Next = 0;
        Index = 0;
    }
}
