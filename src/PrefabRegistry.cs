/*
 * Maps mushroom item prefab names to trance types, using configurable prefab IDs with defaults,
 * checked against the current ObjectDB. Resolve rebuilds the map only when the ObjectDB or the
 * joined settings change, and TryGet calls it on every lookup so the map stays current.
 * TryChooseFood adds the Delirium food and cooked foods on top.
 */
using System;
using System.Collections.Generic;
using VikingMushrooms.Model;
using UnityEngine;

namespace VikingMushrooms.Systems;

internal static class PrefabRegistry
{
    internal static readonly string[] Keys = { "RedMushroom", "YellowMushroom", "Magecap", "JotunPuff", "SmokePuff", "Toadstool" };
    internal static readonly string[] Defaults = { "Mushroom", "MushroomYellow", "MushroomMagecap", "MushroomJotunPuffs", "MushroomSmokePuff", "MushroomBzerker" };
    private static readonly Dictionary<string, TranceType> Map = new(StringComparer.Ordinal);
    private static ObjectDB Last;
    private static string LastSettings;
    internal static bool IsReleased(TranceType trance) => ReleasedTrances.Contains(trance);

    internal static void Resolve(ObjectDB db, bool force = false)
    {
        if (!db || db.m_items.Count == 0) return;
        // The joined settings act as a cache key, so editing any prefab ID forces a rebuild.
        var settings = string.Join("|", Array.ConvertAll(Keys, k => ModConfig.S("Items." + k + "Prefab")));
        if (!force && Last == db && LastSettings == settings) return;
        Last = db; LastSettings = settings; Map.Clear(); CookedFoodRegistry.Clear();
        var ambiguous = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < Keys.Length; i++)
        {
            // Trance values follow the Keys order starting at 1; index 2 becomes trance value 3.
            var trance = (TranceType)(i + 1); if (!IsReleased(trance)) continue;
            string prefab = ModConfig.S("Items." + Keys[i] + "Prefab").Trim();
            // A blank setting falls back to the default ID at the same index.
            if (prefab.Length == 0) prefab = Defaults[i];
            var go = prefab.Length > 0 ? db.GetItemPrefab(prefab) : null;
            var drop = go ? go.GetComponent<ItemDrop>() : null;
            // Only consumable items are accepted; anything else leaves that key unmapped.
            if (!drop || drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) { Plugin.Log.LogWarning("Prefab " + Keys[i] + " unresolved: '" + prefab + "'. Configure its exact ObjectDB ID. No effect assigned."); continue; }
            // A prefab claimed by two keys is removed and stays blocked for the rest of the pass,
            // so neither trance triggers.
            if (Map.ContainsKey(prefab) || ambiguous.Contains(prefab)) { Map.Remove(prefab); ambiguous.Add(prefab); Plugin.Log.LogWarning("Ambiguous mapping disabled: " + prefab); continue; }
            Map[prefab] = trance; Plugin.Log.LogInfo($"Prefab verified: {prefab} | {drop.m_itemData.m_shared.m_name} -> {Map[prefab]}");
        }
        // Diagnostic dump of items that look like mushrooms, consumables or chest gear, with
        // whether each is mapped.
        if (ModConfig.B("General.DebugLogging") && ModConfig.B("Items.LogUnmappedMushroomLikeItems"))
            foreach (var go in db.m_items)
            {
                var d = go ? go.GetComponent<ItemDrop>() : null;
                if (!d) continue;
                string n = go.name + " " + d.m_itemData.m_shared.m_name;
                if (n.IndexOf("mush", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("toad", StringComparison.OrdinalIgnoreCase) >= 0 || d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable || d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest)
                    Plugin.Log.LogInfo($"ObjectDB candidate: {go.name} | {d.m_itemData.m_shared.m_name} | {d.m_itemData.m_shared.m_itemType} | mapped={Map.ContainsKey(go.name)}");
            }
    }

    internal static bool TryGet(ItemDrop.ItemData item, out TranceType trance)
    {
        // A null item or a missing drop prefab returns false with trance None.
        trance = TranceType.None; Resolve(ObjectDB.instance); return item?.m_dropPrefab && Map.TryGetValue(item.m_dropPrefab.name, out trance);
    }

    /// <summary>
    /// A raw mushroom gives its trance at full potency. The Delirium soup rolls its trance through
    /// DeliriumRules, also at full potency. With CookedFood.Enabled, any other food picks a trance
    /// from its recipe ancestry at the cooked potency; a food that maps to nothing returns false.
    /// </summary>
    internal static bool TryChooseFood(ItemDrop.ItemData item, out TranceType trance, out float potency)
    {
        potency = 1f;
        if (TryGet(item, out trance)) return true;
        // The Delirium food rolls its trance from a fresh random value on each call.
        if (DeliriumFood.Is(item)) { trance = DeliriumRules.Choose(UnityEngine.Random.value); return true; }
        potency = FoodPotency.Cooked;
        // Potency is already set to the cooked value even when this returns false.
        return ModConfig.B("CookedFood.Enabled") && CookedFoodRegistry.TryChoose(item, Map, out trance);
    }

    internal static void Clear() { Map.Clear(); Last = null; LastSettings = null; CookedFoodRegistry.Clear(); }
}
