/*
 * Loads a fixed list of named prefabs, with Ready polled until it returns true. The first call
 * scans the soft-reference manifest for each name's asset ID and starts an async load; names not
 * found there are taken from ZNetScene at once. Later calls collect finished loads and give up on
 * any still pending 30 real seconds after the first call. Get reads the results, and Clear
 * releases the loads and lets the next Ready start over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace VikingMushrooms.Systems;

internal static class AshNativeSources
{
    /// <summary>
    /// Held means an async load was started and must be released; Done means Value is final,
    /// possibly null.
    /// </summary>
    private sealed class Entry
    {
        internal SoftReferenceableAssets.SoftReference<GameObject> Asset;
        internal bool Held;
        internal bool Done;
        internal GameObject Value;
    }

    /// <summary>
    /// Case-insensitive keys, so manifest file names and Get lookups match regardless of case.
    /// </summary>
    private static readonly Dictionary<string, Entry> Entries = new(StringComparer.OrdinalIgnoreCase);
    private static readonly string[] Names =
    {
        "Spawner_CharredCross", "Charred_Melee", "Ashlands_AshRain", "Ashlands_CinderRain",
        "fx_lavabubbling", "fx_lavasplash_medium", "cliff_ashlands4", "Pickable_Charredskull",
        "crypt_skeleton_laying"
    };
    private static bool Started;
    /// <summary>
    /// Real time of the first Ready call, the start of the 30-second timeout, unaffected by game
    /// time scale.
    /// </summary>
    private static float RequestedAt;

    internal static bool Ready()
    {
        if (!Started)
        {
            Started = true;
            RequestedAt = Time.realtimeSinceStartup;
            foreach (string name in Names)
            {
                Entries[name] = new Entry();
            }

            // Find each wanted prefab's asset ID in the manifest and load it asynchronously.
            string manifest = Path.Combine(Application.streamingAssetsPath, "SoftRef", "manifest_extended");
            if (File.Exists(manifest))
            {
                string currentId = null;
                // The manifest is read as pairs: an asset ID line sets currentId, and a later
                // bundle path line ending in .prefab is tied to that ID; 12 and 16 are the lengths
                // of the two prefixes.
                foreach (string raw in File.ReadLines(manifest))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("- asset ID: "))
                    {
                        currentId = line.Substring(12).Trim();
                        continue;
                    }

                    if (!line.StartsWith("path in bundle: ") ||
                        !line.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string name = Path.GetFileNameWithoutExtension(line.Substring(16).Trim());
                    // Held skips later matches, so the first valid ID for a name wins.
                    if (!Entries.TryGetValue(name, out Entry entry) || entry.Held)
                    {
                        continue;
                    }

                    if (SoftReferenceableAssets.AssetID.TryParse(currentId ?? "", out SoftReferenceableAssets.AssetID id))
                    {
                        entry.Asset = new(id);
                        // An ID that fails to parse or gives an invalid reference leaves the entry
                        // unheld, so it falls to the scene lookup below.
                        if (entry.Asset.IsValid)
                        {
                            entry.Asset.LoadAsync();
                            entry.Held = true;
                        }
                    }
                }
            }

            // Anything not loaded from the manifest is looked up in the scene.
            foreach (KeyValuePair<string, Entry> pair in Entries)
            {
                if (pair.Value.Held)
                {
                    continue;
                }

                // These entries are final now, even when null.
                pair.Value.Value = ZNetScene.instance ? ZNetScene.instance.GetPrefab(pair.Key) : null;
                pair.Value.Done = true;
                if (!pair.Value.Value)
                {
                    Plugin.Log.LogWarning("Ash source not found in native manifest: " + pair.Key);
                }
            }
        }

        bool ready = true;
        foreach (KeyValuePair<string, Entry> pair in Entries)
        {
            Entry entry = pair.Value;
            if (entry.Done)
            {
                continue;
            }

            // Only held entries reach this point, since every unheld one was marked Done on the
            // first call.
            if (entry.Asset.IsLoaded)
            {
                entry.Value = entry.Asset.Asset;
                entry.Done = true;
                continue;
            }

            if (Time.realtimeSinceStartup - RequestedAt > 30f)
            {
                // A timed-out entry stays Done with a null Value, so Get returns null for it.
                entry.Done = true;
                Plugin.Log.LogWarning("Ash asset load timed out: " + pair.Key);
                continue;
            }

            ready = false;
        }

        return ready;
    }

    /// <summary>
    /// Null for names not in the list, for loads still pending or timed out, and for prefabs found
    /// nowhere.
    /// </summary>
    internal static GameObject Get(string name)
    {
        return Entries.TryGetValue(name, out Entry entry) ? entry.Value : null;
    }

    /// <summary>
    /// Clearing Started makes the next Ready rebuild the entries and read the manifest again.
    /// </summary>
    internal static void Clear()
    {
        foreach (Entry entry in Entries.Values)
        {
            if (entry.Held)
            {
                entry.Asset.Release();
            }
        }

        Entries.Clear();
        Started = false;
    }
}
