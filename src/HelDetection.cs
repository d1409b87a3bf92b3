/*
 * Returns a detection multiplier for a character: 1 normally, or 1 − 0.3 × potency during an
 * unexpired Vision of Hel trance, so potency 1 gives 0.7.
 */
using HarmonyLib;
using UnityEngine;
using VikingMushrooms.Model;
namespace VikingMushrooms.Systems
{
    internal static class HelDetection
    {
        internal static float Factor(Character target)
        {
            if (!target || !ModConfig.B("General.Enabled") || !MushroomEffectManager.TryGet(target, out var state) || state.ActiveTrance != TranceType.VisionOfHel || state.EndsAt <= Time.time) return 1f;
            return 1f - 0.30f * state.Potency;
        }
    }
}
