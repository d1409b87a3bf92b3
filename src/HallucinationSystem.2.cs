/*
 * Drives the trance presentation each frame. Tick scales the trance strength by the intensity
 * setting, feeds audio, and passes the frame to the presenter for the active trance, or to the
 * delirium director for any other trance. Clear tears down every presentation system, and Profile
 * gives the tint color for a trance.
 */
using BepInEx.Logging;
using UnityEngine;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems
{
    internal static class HallucinationSystem
    {
        internal static void Pulse() { }
        internal static void Ash(float prevented) { }
        internal static void Momentum(float ratio) { }
        /// <summary>
        /// Set by the first exception in Tick; presentation stays off after that, since nothing
        /// here resets it.
        /// </summary>
        private static bool Failed;
        internal static void Clear()
        {
            PsychedelicCameraController.Restore();
            LocalPhantoms.Clear();
            DeliriumWorldDirector.Clear();
            BerserkPresentation.Clear();
            HelPresentation.Clear();
            EitrPresentation.Clear();
            TranceAudio.Clear();
        }
        /// <summary>
        /// The envelope is evaluated at the elapsed trance time against the trance's total
        /// duration.
        /// </summary>
        internal static float Strength(PlayerTranceState s) { return TranceEnvelope.Evaluate(Time.time - s.StartedAt, s.EndsAt - s.StartedAt); }
        internal static void Tick(Player player, PlayerTranceState state)
        {
            if (Failed || VisualFxLab.Preview) return;
            try
            {
                var strength = Strength(state) * ModConfig.F("Visual.HallucinationIntensity");
                // Zero strength or no trance clears all presentation, so no stale effects linger.
                if (strength <= 0f || state.ActiveTrance == TranceType.None) { Clear(); return; }
                // Audio receives the envelope strength without the intensity setting applied.
                TranceAudio.Tick(state, Strength(state));
                if (state.ActiveTrance == TranceType.Berserksgangr) BerserkPresentation.Tick(player, strength);
                else if (state.ActiveTrance == TranceType.VisionOfHel) HelPresentation.Tick(player, strength);
                else if (state.ActiveTrance == TranceType.EitrOverload) EitrPresentation.Tick(player, strength);
                else DeliriumWorldDirector.Tick(player, strength);
            }
            catch (System.Exception exception) { Failed = true; Clear(); Plugin.Log.LogWarning("Passive presentation failed: " + exception); }
        }
        internal static Color Profile(PlayerTranceState s)
        {
            if (s == null) return Color.white;
            switch (s.ActiveTrance)
            { case TranceType.Berserksgangr: return new Color(.65f,.09f,.035f);
              case TranceType.VisionOfHel: return new Color(.55f,.7f,.3f);
              case TranceType.EitrOverload: return new Color(.4f,.3f,.7f);
              case TranceType.JotunnBlood: return new Color(.45f,.48f,.5f);
              case TranceType.AshBody: return new Color(.55f,.53f,.5f);
              // The Delirium hue is the enum value divided by 6, so a value of 3 gives hue 0.5.
              // Kaleidoscope also drifts by 0.012 per second, one full cycle in about 83 seconds.
              case TranceType.Delirium: return Color.HSVToRGB(((int)s.DeliriumHallucination/6f + (s.DeliriumHallucination==DeliriumHallucination.Kaleidoscope ? Time.time*.012f : 0f))%1f, .4f, .65f); default: return Color.clear; }
        }
        internal static void Draw(PlayerTranceState s) { }
    }
}
