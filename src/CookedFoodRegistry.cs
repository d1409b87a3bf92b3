/*
 * Stores, for each cooked or processed food, the ancestry weights resolved from recipes, cooking
 * stations, smelters and fermenters. The cache stays valid while ObjectDB, ZNetScene and their
 * recipe and prefab counts are unchanged, and any change triggers a full rebuild. TryChoose
 * samples a trance from the stored weights with a random roll.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems;

/// <summary>
/// Recipe-derived food trance. Foraged mushrooms keep the direct table.
/// Cooked/processed food walks local recipe graphs to mushroom ancestors, so
/// simple cloned-mod recipes inherit the right strain without hard-coded names.
/// </summary>
internal static class CookedFoodRegistry
{
    private static readonly Dictionary<string, double[]> Foods = new(StringComparer.Ordinal);
    private static ObjectDB Database;
    private static ZNetScene Scene;
    private static int RecipeCount, PrefabCount;

    internal static void Clear()
    {
        Database = null;
        Scene = null;
        Foods.Clear();
    }

    /// <summary>
    /// Prefers the drop prefab's name and falls back to the object's name. A missing item gives
    /// null, so its ingredient is skipped.
    /// </summary>
    private static string Id(ItemDrop item) => item
        ? item.m_itemData.m_dropPrefab ? item.m_itemData.m_dropPrefab.name : item.gameObject.name
        : null;

    internal static bool TryChoose(ItemDrop.ItemData item, Dictionary<string, TranceType> raw, out TranceType trance)
    {
        trance = TranceType.None;
        // Only food with a drop prefab, positive food value and positive burn time can qualify,
        // and an ObjectDB must exist.
        if (!item?.m_dropPrefab || item.m_shared.m_food <= 0f || item.m_shared.m_foodBurnTime <= 0f || !ObjectDB.instance)
            return false;
        ObjectDB db = ObjectDB.instance;
        ZNetScene scene = ZNetScene.instance;
        int prefabs = scene ? scene.m_prefabs.Count : 0;
        // A changed instance or count means mods or scenes altered the item set, so the whole map
        // is rebuilt.
        if (Database != db || Scene != scene || RecipeCount != db.m_recipes.Count || PrefabCount != prefabs)
            Build(db, scene, raw);
        // Also returns false when the roll lands on no trance.
        return Foods.TryGetValue(item.m_dropPrefab.name, out double[] weights) &&
            (trance = FoodRecipeGraph.Choose(weights, UnityEngine.Random.value)) != TranceType.None;
    }

    private static void Build(ObjectDB db, ZNetScene scene, Dictionary<string, TranceType> raw)
    {
        Foods.Clear();
        FoodRecipeGraph graph = new(raw);
        foreach (Recipe recipe in db.m_recipes)
        {
            if (!recipe || !recipe.m_enabled || !recipe.m_item || recipe.m_amount <= 0 || recipe.m_resources == null)
                continue;
            Dictionary<string, double> ingredients = new(StringComparer.Ordinal);
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                if (requirement == null) continue;
                string id = Id(requirement.m_resItem);
                if (id == null || requirement.m_amount <= 0) continue;
                // With any-one-ingredient recipes, each ingredient becomes its own alternative
                // recipe for the product.
                if (recipe.m_requireOnlyOneIngredient)
                    graph.Add(Id(recipe.m_item), recipe.m_amount, new Dictionary<string, double> { [id] = requirement.m_amount });
                else
                    ingredients[id] = (ingredients.TryGetValue(id, out double have) ? have : 0) + requirement.m_amount;
            }
            if (!recipe.m_requireOnlyOneIngredient)
                graph.Add(Id(recipe.m_item), recipe.m_amount, ingredients);
        }
        if (scene)
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (!prefab) continue;
                foreach (CookingStation station in prefab.GetComponentsInChildren<CookingStation>(true))
                    foreach (CookingStation.ItemConversion c in station.m_conversion)
                        AddConversion(graph, c.m_from, c.m_to, 1);
                foreach (Smelter smelter in prefab.GetComponentsInChildren<Smelter>(true))
                    foreach (Smelter.ItemConversion c in smelter.m_conversion)
                        AddConversion(graph, c.m_from, c.m_to, 1);
                foreach (Fermenter fermenter in prefab.GetComponentsInChildren<Fermenter>(true))
                    foreach (Fermenter.ItemConversion c in fermenter.m_conversion)
                        AddConversion(graph, c.m_from, c.m_to, c.m_producedItems);
            }
        foreach (GameObject prefab in db.m_items)
        {
            ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            // Only consumable food that is not in the raw table is resolved. Raw foods keep their
            // direct mapping.
            if (!item || item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable ||
                item.m_itemData.m_shared.m_food <= 0f || item.m_itemData.m_shared.m_foodBurnTime <= 0f ||
                raw.ContainsKey(prefab.name))
                continue;
            // A null resolution is logged and the food gets no cooked trance.
            if (graph.Resolve(prefab.name) is not { } ancestry)
                Plugin.Log.LogWarning("Cooked trance skipped: ambiguous/cyclic recipe for " + prefab.name);
            else if (FoodRecipeGraph.Choose(ancestry, 0) != TranceType.None)
            {
                Foods[prefab.name] = ancestry;
                if (ModConfig.B("General.DebugLogging"))
                    Plugin.Log.LogInfo("Cooked trance recipe: " + prefab.name + " | weights=" + string.Join(",", ancestry));
            }
        }
        // The cache key is recorded only after a complete build.
        Database = db;
        Scene = scene;
        RecipeCount = db.m_recipes.Count;
        PrefabCount = scene ? scene.m_prefabs.Count : 0;
        Plugin.Log.LogInfo("Cooked mushroom foods resolved: " + Foods.Count + " | potency=75%");
    }

    private static void AddConversion(FoodRecipeGraph graph, ItemDrop from, ItemDrop to, int yield)
    {
        // Skips conversions with a missing source or product.
        if (from && to)
            graph.Add(Id(to), yield, new Dictionary<string, double> { [Id(from)] = 1 });
    }
}
