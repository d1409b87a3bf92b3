/*
 * Routes the active trance each frame to its presentation, using a strength from the trance
 * envelope, potency and the intensity setting. When strength drops to zero, or the trance is None,
 * every presentation and the camera are reset. A thrown exception clears everything and latches
 * Failed, which stops ticking until an outside Clear call. Profile gives the trance's color.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VikingMushrooms.Model;
namespace VikingMushrooms.Systems
{
    internal static class HallucinationSystem
    {
        private static bool Failed;
        internal static void Pulse() { }
        internal static void Ash(float prevented) { }
        internal static void Momentum(float ratio) { }
        /// <summary>
        /// Resets Failed and restores the camera, so an outside Clear re-enables ticking after a
        /// failure.
        /// </summary>
        internal static void Clear()
        {
            Failed = false;
            PsychedelicCameraController.Restore();
            LocalPhantoms.Clear();
            DeliriumWorldDirector.Clear();
            BerserkPresentation.Clear();
            HelPresentation.Clear();
            EitrPresentation.Clear();
            JotunnPresentation.Clear();
            AshPresentation.Clear();
            TranceAudio.Clear();
        }
        internal static float Strength(PlayerTranceState s)
        {
            // Ash Body fades linearly over its last 5 seconds, so 2.5 seconds left gives 0.5
            // before potency. Other trances use the envelope of elapsed time over total duration.
            return (s.ActiveTrance == TranceType.AshBody
                ? Mathf.Clamp01((float)(s.EndsAt - Time.time) / 5f)
                : TranceEnvelope.Evaluate(Time.time - s.StartedAt, s.EndsAt - s.StartedAt)) * s.Potency;
        }
        internal static void Tick(Player player, PlayerTranceState state)
        {
            // Nothing runs while latched after a failure or while the FX lab preview owns the
            // visuals.
            if (Failed || VisualFxLab.Preview) return;
            try
            {
                float a = Strength(state) * ModConfig.F("Visual.HallucinationIntensity");
                if (a <= 0 || state.ActiveTrance == TranceType.None) { Clear(); return; }
                // Audio gets strength without the intensity setting, so turning down visual
                // intensity does not quiet it.
                if (state.ActiveTrance != TranceType.AshBody) TranceAudio.Tick(state, Strength(state));
                if (state.ActiveTrance == TranceType.Berserksgangr) BerserkPresentation.Tick(player, a);
                else if (state.ActiveTrance == TranceType.VisionOfHel) HelPresentation.Tick(player, a);
                else if (state.ActiveTrance == TranceType.EitrOverload) EitrPresentation.Tick(player, a);
                else if (state.ActiveTrance == TranceType.JotunnBlood) JotunnPresentation.Tick(player, a);
                else if (state.ActiveTrance == TranceType.AshBody) AshPresentation.Tick(player, a);
                else DeliriumWorldDirector.Tick(player, a);
            }
            catch (Exception exception) { DeliriumAstral.Fail(exception); Clear(); Failed = true; Plugin.Log.LogWarning($"Passive presentation failed: {exception}"); }
        }
        internal static Color Profile(PlayerTranceState s)
        {
            // A null state gives white, while an unknown trance gives clear.
            if (s == null) return Color.white;
            switch (s.ActiveTrance)
            {
                case TranceType.Berserksgangr: return new Color(0.65f, 0.09f, 0.035f);
                case TranceType.VisionOfHel: return new Color(0.55f, 0.70f, 0.30f);
                case TranceType.EitrOverload: return new Color(0.40f, 0.30f, 0.70f);
                case TranceType.JotunnBlood: return new Color(0.45f, 0.48f, 0.50f);
                case TranceType.AshBody: return new Color(0.55f, 0.53f, 0.50f);
                // Delirium hue is the hallucination's enum value divided by 6, wrapped into 0 to
                // 1. Kaleidoscope also drifts the hue by 0.012 each second.
                case TranceType.Delirium: return Color.HSVToRGB((((int)s.DeliriumHallucination / 6f) + (s.DeliriumHallucination == DeliriumHallucination.Kaleidoscope ? Time.time * 0.012f : 0f)) % 1f, 0.4f, 0.65f);
                default: return Color.clear;
            }
        }
        internal static void Draw(PlayerTranceState s) { }
    }
}
