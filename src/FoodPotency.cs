/*
 * Provides potency scaling helpers for food effects and a recipe graph. The graph resolves a food
 * to weights for each trance by walking its recipes down to raw mushrooms, with caching and cycle
 * detection. Choose then picks one trance from those weights using a roll.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VikingMushrooms.Model;
namespace VikingMushrooms.Systems
{
    public static class FoodPotency
    {
        public const float Cooked = 0.75f;
        public static float Bonus(float value, float potency) => value * potency;
        /// <summary>
        /// Scales only the part above 1. A value of 1.5 at potency 0.5 gives 1.25.
        /// </summary>
        public static float Multiplier(float value, float potency) => 1f + (value - 1f) * potency;
        /// <summary>
        /// Scales only the loss. An efficiency of 0.6 at potency 0.5 gives 0.8.
        /// </summary>
        public static float PenaltyEfficiency(float efficiency, float potency) => 1f - (1f - efficiency) * potency;
        /// <summary>
        /// Only an increase is scaled in. If enhanced is below original, original comes back
        /// unchanged.
        /// </summary>
        public static float AddedPush(float original, float enhanced, float potency) => original + Math.Max(0f, enhanced - original) * potency;
        public static float DebtAfterDamage(float previous, float current, float potency) => previous + Math.Max(0f, current - previous) * potency;
    }
    public sealed class FoodRecipeGraph
    {
        private readonly Dictionary<string, TranceType> Raw;
        private readonly Dictionary<string, List<Recipe>> Recipes = new Dictionary<string, List<Recipe>>(StringComparer.Ordinal);
        private readonly Dictionary<string, double[]> Cache = new Dictionary<string, double[]>(StringComparer.Ordinal);
        public FoodRecipeGraph(Dictionary<string, TranceType> raw) { Raw = new Dictionary<string, TranceType>(raw, StringComparer.Ordinal); }
        public void Add(string output, double yield, Dictionary<string, double> ingredients)
        {
            // Empty names and non-finite or non-positive yields are dropped silently. Any accepted
            // recipe clears the whole cache, because earlier results may depend on it.
            if (String.IsNullOrEmpty(output) || yield <= 0 || Double.IsNaN(yield) || Double.IsInfinity(yield)) return;
            Cache.Clear();
            if (!Recipes.TryGetValue(output, out List<Recipe> recipes)) Recipes[output] = recipes = new List<Recipe>();
            recipes.Add(new Recipe { Yield = yield, Ingredients = new Dictionary<string, double>(ingredients, StringComparer.Ordinal) });
        }
        public double[] Resolve(string food) => Resolve(food, new HashSet<string>(StringComparer.Ordinal), 0);
        private double[] Resolve(string food, HashSet<string> path, int depth)
        {
            // Holds one slot per TranceType value. The loops start at 1, so slot 0 never gets a
            // weight.
            double[] result = new double[7];
            // A cached entry may be null, which records an earlier failure to resolve.
            if (Cache.TryGetValue(food, out double[] cached)) return cached;
            // A raw entry wins over any recipes for the same name and gives weight 1 in its
            // trance.
            if (Raw.TryGetValue(food, out TranceType rawTrance)) { result[(int)rawTrance] = 1; return result; }
            // A name with no raw entry and no recipe resolves to all zeros and is not cached.
            if (!Recipes.TryGetValue(food, out List<Recipe> recipes)) return result;
            // Returns null when depth reaches 64 or the food is already on the current path, which
            // is a cycle. This is not cached.
            if (depth >= 64 || !path.Add(food)) return null;
            try
            {
                double[] deterministic = null;
                foreach (Recipe recipe in recipes)
                {
                    double[] sample = new double[7];
                    foreach (KeyValuePair<string, double> ingredient in recipe.Ingredients)
                    {
                        // A non-finite or non-positive amount fails the whole resolution without
                        // caching it.
                        if (ingredient.Value <= 0 || Double.IsNaN(ingredient.Value) || Double.IsInfinity(ingredient.Value)) return null;
                        double[] childWeights = Resolve(ingredient.Key, path, depth + 1);
                        if (childWeights == null) { Cache[food] = null; return null; }
                        for (int trance = 1; trance < sample.Length; trance++)
                            sample[trance] += childWeights[trance] * ingredient.Value / recipe.Yield;
                    }
                    // The first recipe sets the result, and every other recipe must match it
                    // within 1e-8 in each trance, or null is cached.
                    if (deterministic == null) deterministic = sample;
                    else
                        for (int trance = 1; trance < sample.Length; trance++)
                            if (Math.Abs(deterministic[trance] - sample[trance]) > 1e-8) { Cache[food] = null; return null; }
                }
                // A food eligible through mutually exclusive recipes has no well-defined exact probability.
                return Cache[food] = deterministic ?? result;
            }
            finally { path.Remove(food); }
        }
        /// <summary>
        /// Walks cumulative weights from index 1. With weights 0.5 and 0.5 and a roll of 0.6, pick
        /// is 0.6, then 0.1, then -0.4, so index 2 is chosen. Null, NaN, negative or infinite input
        /// and a zero total all give None.
        /// </summary>
        public static TranceType Choose(double[] weights, double roll)
        {
            if (weights == null || Double.IsNaN(roll)) return TranceType.None;
            double total = 0; for (int i = 1; i < weights.Length; i++) { if (weights[i] < 0 || Double.IsNaN(weights[i]) || Double.IsInfinity(weights[i])) return TranceType.None; total += weights[i]; }
            if (total <= 0 || Double.IsInfinity(total)) return TranceType.None;
            // The roll is clamped below 1, so a roll of exactly 1 cannot run past the last weight.
            double pick = Math.Max(0, Math.Min(0.9999999999999999, roll)) * total;
            for (int i = 1; i < weights.Length; i++) { pick -= weights[i]; if (pick < 0) return (TranceType)i; }
            return TranceType.None;
        }
        private sealed class Recipe { public double Yield; public Dictionary<string, double> Ingredients; }
    }
}
