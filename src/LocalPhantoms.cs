/*
 * Shows short-lived local hallucination visuals of two kinds. An echo is a baked, static copy of
 * the nearest enemy's skinned meshes placed at a given point. Dust is a one-shot particle burst.
 * Both kinds share one active list capped by the phantom limit setting, and each entry owns its
 * root object, its material and any baked meshes. Tick, called every frame, fades each entry in
 * and out by its start and end times and destroys it once its time is up or its root is gone;
 * turning the option off clears them all.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems;

internal static class LocalPhantoms
{
    private sealed class Visual
    {
        internal GameObject Root;
        internal Material Material;
        internal float Start;
        internal float End;
        internal Color Tint;
        /// <summary>
        /// Meshes baked for an echo; this list stays empty for dust.
        /// </summary>
        internal readonly List<Mesh> OwnedMeshes = new();
    }

    private static readonly List<Visual> Active = new();

    internal static int Count => Active.Count;

    /// <summary>
    /// Echoes and dust count against the same floored limit, so a setting of 2.7 allows two
    /// entries.
    /// </summary>
    private static bool Room => Active.Count < Mathf.FloorToInt(ModConfig.F("Visual.MaxLocalPhantoms"));

    internal static void Tick()
    {
        if (!ModConfig.B("Visual.EnablePhantomSilhouettes"))
        {
            Clear();
            return;
        }

        for (int i = Active.Count - 1; i >= 0; i--)
        {
            Visual v = Active[i];
            if (!v.Root || Time.time >= v.End) { Destroy(v); Active.RemoveAt(i); continue; }
            // Fades in over the first third of a second and out over the last half second. For a
            // 2.5 s echo, 0.1 s after start gives 0.3 and 0.25 s before the end gives 0.5.
            float fade = Mathf.Min(Mathf.Clamp01((Time.time - v.Start) * 3f), Mathf.Clamp01((v.End - Time.time) * 2f));
            Color c = v.Tint;
            // Peak alpha is the tint's own alpha times the intensity setting, e.g. 0.24 for an
            // echo at intensity 1.
            c.a *= fade * ModConfig.F("Visual.HallucinationIntensity");
            FxAssets.SetColor(v.Material, c);
        }
    }

    internal static bool Echo(Player player, Vector3 position, TranceType trance, float scale = 1f)
    {
        if (!Room || !ModConfig.B("Visual.EnablePhantomSilhouettes")) return false;
        Character target = null;
        float best = 50f;
        // Picks the closest living non-player enemy under 50 units away that has a skinned mesh,
        // so the bake below has something to copy.
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c.IsPlayer() || c.IsDead() || !BaseAI.IsEnemy(player, c)) continue;
            float d = Vector3.Distance(player.transform.position, c.transform.position);
            if (d < best && c.GetComponentInChildren<SkinnedMeshRenderer>()) { target = c; best = d; }
        }
        if (!target) return false;
        // The tint follows the current trance profile, with a fixed alpha.
        Color tint = HallucinationSystem.Profile(MushroomEffectManager.State); tint.a = .24f;
        Material material = FxAssets.MakeMaterial(trance, tint);
        if (!material) return false;
        Visual v = new() { Root = new GameObject("VikingMushrooms.LocalMeshEcho"), Material = material, Start = Time.time, End = Time.time + 2.5f, Tint = tint };
        v.Root.transform.position = position;
        try
        {
            foreach (SkinnedMeshRenderer source in target.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // At most four renderers are copied; disabled, mesh-less or very dense ones are
                // skipped.
                if (!source.enabled || !source.sharedMesh || v.OwnedMeshes.Count >= 4 || source.sharedMesh.vertexCount > 100000) continue;
                Mesh mesh = new();
                // The mesh is registered before baking so Destroy still frees it if BakeMesh
                // throws.
                v.OwnedMeshes.Add(mesh);
                source.BakeMesh(mesh);
                GameObject copy = new("VisualOnly", typeof(MeshFilter), typeof(MeshRenderer));
                copy.transform.SetParent(v.Root.transform, false);
                // Keeps each part's offset from the enemy, shifted so the enemy's origin lands on
                // the echo point.
                copy.transform.position = source.transform.position + position - target.transform.position;
                copy.transform.rotation = source.transform.rotation;
                copy.transform.localScale = source.transform.lossyScale;
                copy.GetComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = copy.GetComponent<MeshRenderer>();
                Material[] mats = new Material[mesh.subMeshCount];
                // Every submesh uses the one translucent material.
                for (int i = 0; i < mats.Length; i++) mats[i] = material;
                renderer.sharedMaterials = mats;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            // With nothing baked there is nothing to show, so the empty root and its material are
            // freed.
            if (v.OwnedMeshes.Count == 0) { Destroy(v); return false; }
            // Scaling the root after the copies are placed grows or shrinks them about the echo
            // point, held between half and double size.
            v.Root.transform.localScale = Vector3.one * Mathf.Clamp(scale, .5f, 2f);
            Active.Add(v);
            return true;
        }
        catch (Exception e)
        {
            Destroy(v);
            Plugin.Log.LogWarning($"Local mesh echo skipped: {e.Message}");
            return false;
        }
    }

    internal static void Dust(Vector3 position, TranceType trance, float strength = 1f)
    {
        if (!Room || !ModConfig.B("Visual.EnablePhantomSilhouettes") || ModConfig.F("Visual.HallucinationIntensity") <= 0f) return;
        Color tint = HallucinationSystem.Profile(MushroomEffectManager.State); tint.a = .32f;
        Material material = FxAssets.MakeMaterial(trance, tint);
        if (!material) return;
        GameObject root = new("VikingMushrooms.LocalParticles"); root.transform.position = position;
        ParticleSystem p = root.AddComponent<ParticleSystem>();
        // Stopped and cleared first, since Unity refuses duration changes on a playing particle
        // system.
        p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = p.main; main.playOnAwake = false; main.loop = false; main.duration = .3f;
        main.startLifetime = 1.8f; main.startSpeed = .3f; main.startSize = trance == TranceType.EitrOverload ? .15f : .65f;
        main.startColor = Color.white; main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = 24;
        // Emission is off, so the only particles are the single burst emitted below.
        var emission = p.emission; emission.enabled = false;
        var shape = p.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = .5f;
        var col = p.collision; col.enabled = false;
        ParticleSystemRenderer rend = p.GetComponent<ParticleSystemRenderer>();
        rend.sharedMaterial = material; rend.shadowCastingMode = ShadowCastingMode.Off; rend.receiveShadows = false;
        p.Play();
        // The burst is 12 times strength, rounded and held to 3..24; strength 0.1 gives 3 and
        // strength 1.5 gives 18.
        p.Emit(Mathf.Clamp(Mathf.RoundToInt(12f * strength), 3, 24));
        // Particles live 1.8 s, so they are gone before this 2.2 s entry ends.
        Active.Add(new Visual { Root = root, Material = material, Start = Time.time, End = Time.time + 2.2f, Tint = tint });
    }

    private static void Destroy(Visual v)
    {
        // Deactivating hides the object this frame, because Object.Destroy takes effect only
        // later.
        if (v.Root) { v.Root.SetActive(false); UnityEngine.Object.Destroy(v.Root); }
        foreach (Mesh m in v.OwnedMeshes) if (m) UnityEngine.Object.Destroy(m);
        if (v.Material) UnityEngine.Object.Destroy(v.Material);
    }

    internal static void Clear()
    {
        foreach (Visual v in Active) Destroy(v);
        Active.Clear();
    }
}
