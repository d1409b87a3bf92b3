/*
 * Spawns short-lived phantoms that are seen only locally: Echo copies the posed meshes of the
 * nearest enemy to a given spot, and Dust emits a burst of particles. Each phantom lives in Active
 * with the material and baked meshes it owns. Tick fades each one and destroys it once it has
 * expired or its root is gone. Disabling silhouettes clears them all.
 */
using UnityEngine;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems;

internal static class LocalPhantoms
{
    private static readonly System.Collections.Generic.List<Visual> Active = new();
    internal static int Count => Active.Count;
    /// <summary>
    /// The setting is floored, so 3.9 allows three phantoms and anything below 1 blocks spawning.
    /// </summary>
    private static bool Room => Active.Count < Mathf.FloorToInt(ModConfig.F("Visual.MaxLocalPhantoms"));

    internal static void Tick()
    {
        if (!ModConfig.B("Visual.EnablePhantomSilhouettes")) { Clear(); return; }
        // Walks backwards so RemoveAt never skips the following entry.
        for (int i = Active.Count - 1; i >= 0; i--)
        {
            var v = Active[i];
            if (!v.Root || Time.time >= v.End) { Destroy(v); Active.RemoveAt(i); continue; }
            // Fades in over a third of a second and out over the last half second; 0.1 s after the
            // start alpha is 0.3, and 0.2 s before the end it is 0.4.
            float alpha = Mathf.Min(Mathf.Clamp01((Time.time - v.Start) * 3f), Mathf.Clamp01((v.End - Time.time) * 2f));
            // Color is a struct, so the stored Tint keeps its base alpha and intensity is
            // reapplied each frame.
            var c = v.Tint; c.a *= alpha * ModConfig.F("Visual.HallucinationIntensity"); FxAssets.SetColor(v.Material, c);
        }
    }

    internal static bool Echo(Player player, Vector3 position, TranceType trance, float scale = 1f)
    {
        if (!Room || !ModConfig.B("Visual.EnablePhantomSilhouettes")) return false;
        Character best = null;
        // Only enemies nearer than 50 units that have a skinned mesh qualify; the closest one
        // wins.
        float bestDistance = 50f;
        foreach (var c in Character.GetAllCharacters())
        {
            if (!c || c.IsPlayer() || c.IsDead() || !BaseAI.IsEnemy(player, c)) continue;
            float d = Vector3.Distance(player.transform.position, c.transform.position);
            if (d < bestDistance && c.GetComponentInChildren<SkinnedMeshRenderer>()) { best = c; bestDistance = d; }
        }
        if (!best) return false;
        var profile = HallucinationSystem.Profile(MushroomEffectManager.State); profile.a = .24f;
        var material = FxAssets.MakeMaterial(trance, profile);
        if (!material) return false;
        var visual = new Visual { Root = new GameObject("VikingMushrooms.LocalMeshEcho"), Material = material, Start = Time.time, End = Time.time + 2.5f, Tint = profile };
        visual.Root.transform.position = position;
        try
        {
            foreach (var source in best.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // At most four renderers are baked and very dense meshes are skipped, which bounds
                // the cost of one echo.
                if (!source.enabled || !source.sharedMesh || visual.OwnedMeshes.Count >= 4 || source.sharedMesh.vertexCount > 100000) continue;
                // BakeMesh snapshots the current animated pose into a new mesh that this visual
                // owns and Destroy later frees.
                var mesh = new Mesh(); visual.OwnedMeshes.Add(mesh); source.BakeMesh(mesh);
                var echo = new GameObject("VisualOnly", typeof(MeshFilter), typeof(MeshRenderer));
                echo.transform.SetParent(visual.Root.transform, false);
                echo.transform.position = source.transform.position + position - best.transform.position;
                echo.transform.rotation = source.transform.rotation;
                echo.transform.localScale = source.transform.lossyScale;
                echo.GetComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = echo.GetComponent<MeshRenderer>();
                // One slot per submesh, so every submesh renders with the phantom material.
                var mats = new Material[mesh.subMeshCount];
                for (int i = 0; i < mats.Length; i++) mats[i] = material;
                renderer.sharedMaterials = mats;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            // Nothing was baked, so the empty root and the material are destroyed rather than
            // tracked.
            if (visual.OwnedMeshes.Count == 0) { Destroy(visual); return false; }
            // Scale is clamped to 0.5–2, so a request of 3 draws at twice size.
            visual.Root.transform.localScale = Vector3.one * Mathf.Clamp(scale, .5f, 2f);
            Active.Add(visual); return true;
        }
        catch(System.Exception e)
        {
            Destroy(visual);
            Plugin.Log.LogWarning("Local mesh echo skipped: " + e.Message);
            return false;
        }
    }

    internal static void Dust(Vector3 position, TranceType trance, float strength = 1f)
    {
        if (!Room || !ModConfig.B("Visual.EnablePhantomSilhouettes") || ModConfig.F("Visual.HallucinationIntensity") <= 0f) return;
        var color = HallucinationSystem.Profile(MushroomEffectManager.State); color.a = .32f;
        var material = FxAssets.MakeMaterial(trance, color); if (!material) return;
        var go = new GameObject("VikingMushrooms.LocalParticles"); go.transform.position = position;
        // Stopped and cleared at once so settings such as duration can be changed before it plays.
        var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main; main.playOnAwake = false; main.loop = false; main.duration = .3f;
        main.startLifetime = 1.8f; main.startSpeed = .3f; main.startSize = trance == TranceType.EitrOverload ? .15f : .65f;
        main.startColor = Color.white; main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = 24;
        var e = ps.emission; e.enabled = false; var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = .5f;
        var collision = ps.collision; collision.enabled = false;
        var renderer = ps.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        // Emits 12 particles per unit of strength, clamped to 3–24; strength 0.1 rounds to 1 and
        // is raised to 3.
        ps.Play(); ps.Emit(Mathf.Clamp(Mathf.RoundToInt(12f * strength), 3, 24));
        // Tracked for 2.2 s, longer than the 1.8 s particle lifetime.
        Active.Add(new Visual { Root = go, Material = material, Start = Time.time, End = Time.time + 2.2f, Tint = color });
    }

    /// <summary>
    /// Deactivates the root because Object.Destroy only completes at the end of the frame. Baked
    /// meshes and the material are destroyed separately, since destroying the root leaves them
    /// alive.
    /// </summary>
    private static void Destroy(Visual v)
    {
        if (v.Root) { v.Root.SetActive(false); Object.Destroy(v.Root); }
        foreach (var mesh in v.OwnedMeshes) if (mesh) Object.Destroy(mesh);
        if (v.Material) Object.Destroy(v.Material);
    }

    internal static void Clear()
    {
        foreach (var v in Active) Destroy(v);
        Active.Clear();
    }

    private sealed class Visual
    {
        internal GameObject Root;
        internal Material Material;
        internal float Start;
        internal float End;
        internal Color Tint;
        internal readonly System.Collections.Generic.List<Mesh> OwnedMeshes = new();
    }
}
