/*
 * Lazily builds a catalog of root placements from the Greydwarf_camp1 location prefab and hands
 * them out in turn. The first call with a ZoneSystem finds the location and starts an async load.
 * Later calls return null until the asset is loaded, then scan it once. Requested, Scanned and
 * OwnsReference record how far this has gone. Clear releases the reference and resets everything,
 * so the next call starts over.
 */
using System.Collections.Generic;
using System;
using SoftReferenceableAssets;
using UnityEngine;
namespace VikingMushrooms.Systems
{
    internal static class EitrRootVariants
    {
        /// <summary>
        /// Scale and Rotation are relative to the camp root, not world values.
        /// </summary>
        internal sealed class Variant { internal GameObject Source; internal Vector3 Scale; internal Quaternion Rotation; }
        private static readonly List<Variant> Variants = new List<Variant>();
        private static SoftReference<GameObject> Camp;
        private static bool Requested, Scanned, OwnsReference;
        private static int Cursor;
        internal static Variant Next()
        {
            try
            {
                if (!Requested)
                {
                    // Requested stays false here, so a later call retries once the zone system
                    // exists.
                    if (!ZoneSystem.instance) return null;
                    Requested = true;
                    foreach (ZoneSystem.ZoneLocation location in ZoneSystem.instance.m_locations)
                        if (String.Equals(location.m_prefabName, "Greydwarf_camp1", StringComparison.OrdinalIgnoreCase)
                            || String.Equals(location.m_name, "Greydwarf_camp1", StringComparison.OrdinalIgnoreCase))
                        { Camp = location.m_prefab; break; }
                    // Setting Scanned stops further load attempts. Every call then returns null
                    // until Clear.
                    if (!Camp.IsValid) { Scanned = true; Plugin.Log.LogWarning("Eitr root variants: Greydwarf_camp1 unavailable; retaining standalone root."); return null; }
                    // The load is asynchronous, and OwnsReference marks that Clear must release
                    // it.
                    Camp.LoadAsync(); OwnsReference = true;
                }
                // The scan happens once, on the first call after loading finishes.
                if (!Scanned && Camp.IsLoaded)
                {
                    Scanned = true; GameObject camp = Camp.Asset;
                    if (camp)
                    {
                        Transform campTransform = camp.transform;
                        foreach (Transform child in camp.GetComponentsInChildren<Transform>(true))
                            if (child.name.StartsWith("Greydwarf_Root", StringComparison.OrdinalIgnoreCase))
                            {
                                Transform model = child.Find("default");
                                // Roots are skipped unless their "default" child has a MeshFilter
                                // with a mesh.
                                if (!model || !model.GetComponent<MeshFilter>() || !model.GetComponent<MeshFilter>().sharedMesh) continue;
                                // Scale is the root's world scale divided by the camp's on each
                                // axis. A root scale of 2 under a camp scale of 0.5 gives 4.
                                Vector3 rootScale = child.lossyScale, campScale = campTransform.lossyScale;
                                Variants.Add(new Variant { Source = child.gameObject,
                                    Scale = new Vector3(rootScale.x / campScale.x, rootScale.y / campScale.y, rootScale.z / campScale.z),
                                    Rotation = Quaternion.Inverse(campTransform.rotation) * child.rotation });
                            }
                    }
                    Plugin.Log.LogInfo($"Eitr root variants: {Variants.Count} native Greydwarf_camp1 root placements; cycling all, render-only.");
                }
                if (Variants.Count == 0) return null;
                // The cursor wraps, so the variants repeat in order, for example 0,1,2,0 with
                // three entries.
                Variant result = Variants[Cursor]; Cursor = (Cursor + 1) % Variants.Count; return result;
            }
            catch (Exception exception) { Scanned = Requested = true; Plugin.Log.LogWarning($"Eitr root catalog unavailable: {exception.Message}"); return null; }
        }
        /// <summary>
        /// Release is called only if LoadAsync was issued, so the reference is never released
        /// twice.
        /// </summary>
        internal static void Clear() { Variants.Clear(); Cursor = 0; if (OwnsReference) { Camp.Release(); OwnsReference = false; } Camp = default; Requested = Scanned = false; }
    }
}
