/*
 * Builds, on demand, a list of root mesh placements from the Greydwarf_camp1 location prefab and
 * hands them out one at a time in a loop. Next runs a small state machine: find the location and
 * start an async load, return null until the asset is loaded, scan it once, then cycle. Clear
 * releases the held reference and resets all state, so the next call starts over.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VikingMushrooms.Systems
{
    /// <summary>Catalogs native Greydwarf_camp1 root meshes from Valheim's ZoneSystem. Render-only.</summary>
    internal static class EitrRootVariants
    {
        internal sealed class Variant { internal GameObject Source; internal Vector3 Scale; internal Quaternion Rotation; }
        private static readonly List<Variant> Variants = new List<Variant>();
        private static SoftReferenceableAssets.SoftReference<GameObject> Camp;
        private static bool Requested;
        private static bool Scanned;
        private static bool OwnsReference;
        private static int Cursor;

        internal static Variant Next()
        {
            try
            {
                if (!Requested)
                {
                    // No flag is set here, so the lookup is tried again on a later call once the
                    // zone system exists.
                    if (!ZoneSystem.instance) return null;
                    Requested = true;
                    foreach (var location in ZoneSystem.instance.m_locations)
                        if (string.Equals(location.m_prefabName, "Greydwarf_camp1", StringComparison.OrdinalIgnoreCase) || string.Equals(location.m_name, "Greydwarf_camp1", StringComparison.OrdinalIgnoreCase))
                        { Camp = location.m_prefab; break; }
                    // Marks the catalog as scanned and empty, so later calls return null without
                    // searching again.
                    if (!Camp.IsValid) { Scanned = true; Plugin.Log.LogWarning("Eitr root variants: Greydwarf_camp1 unavailable; retaining standalone root."); return null; }
                    Camp.LoadAsync();
                    OwnsReference = true;
                }
                // Callers get null while the async load is still running.
                if (!Scanned && Camp.IsLoaded)
                {
                    Scanned = true;
                    var prefab = Camp.Asset;
                    if (prefab)
                    {
                        var rootTransform = prefab.transform;
                        foreach (var transform in prefab.GetComponentsInChildren<Transform>(true))
                        {
                            if (!transform.name.StartsWith("Greydwarf_Root", StringComparison.OrdinalIgnoreCase)) continue;
                            var child = transform.Find("default");
                            // Only roots with a "default" child that holds a mesh are kept.
                            if (!child || !child.GetComponent<MeshFilter>() || !child.GetComponent<MeshFilter>().sharedMesh) continue;
                            var rootScale = transform.lossyScale;
                            var rootParentScale = rootTransform.lossyScale;
                            // Scale and rotation are taken relative to the prefab root. A root
                            // with lossy scale (2,2,2) under a prefab scaled (0.5,0.5,0.5) records
                            // (4,4,4).
                            Variants.Add(new Variant { Source = transform.gameObject, Scale = new Vector3(rootScale.x / rootParentScale.x, rootScale.y / rootParentScale.y, rootScale.z / rootParentScale.z), Rotation = Quaternion.Inverse(rootTransform.rotation) * transform.rotation });
                        }
                    }
                    Plugin.Log.LogInfo("Eitr root variants: " + Variants.Count + " native Greydwarf_camp1 root placements; cycling all, render-only.");
                }
                if (Variants.Count == 0) return null;
                // Round-robin: with 3 variants the cursor goes 0, 1, 2, 0.
                var value = Variants[Cursor]; Cursor = (Cursor + 1) % Variants.Count; return value;
            }
            catch (Exception exception) { Scanned = Requested = true; Plugin.Log.LogWarning("Eitr root catalog unavailable: " + exception.Message); return null; }
        }
        internal static void Clear()
        {
            Variants.Clear();
            Cursor = 0;
            // Releases only when LoadAsync was started here, so a reference that was invalid or
            // never requested is not released.
            if (OwnsReference) { Camp.Release(); OwnsReference = false; }
            Camp = default;
            Requested = Scanned = false;
        }
    }
}
