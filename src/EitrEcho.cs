/*
 * Adds one AudioEchoFilter to the first active, enabled AudioListener and fades its wet mix toward
 * the configured mix scaled by intensity. A zero mix removes the filter. A lost listener also
 * removes it and triggers a new search, at most once per unscaled second.
 */
using UnityEngine;

namespace VikingMushrooms.Systems
{
    // One shared ear echo: no CommandBuffer, gameplay object, coroutine, network message or audio clip.
    internal static class EitrEcho
    {
        private static AudioEchoFilter Filter;
        private static AudioListener Listener;
        private static float NextSearch;

        internal static void Tick(float intensity)
        {
            float wet = ModConfig.F("Audio.EitrEchoWetMix") * Mathf.Clamp01(intensity);
            if (wet <= 0f) { Clear(); return; }
            if (!Listener || !Listener.enabled || !Listener.gameObject.activeInHierarchy)
            {
                Clear();
                if (Time.unscaledTime < NextSearch) return;
                NextSearch = Time.unscaledTime + 1f;
                foreach (AudioListener candidate in Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None))
                    if (candidate.enabled && candidate.gameObject.activeInHierarchy) { Listener = candidate; break; }
                if (!Listener) return;
                Filter = Listener.gameObject.AddComponent<AudioEchoFilter>();
                // The filter starts dry and ramps up at 0.08 per second, so a 0.4 target takes 5
                // seconds.
                Filter.delay = 175f; Filter.decayRatio = .18f; Filter.dryMix = 1f; Filter.wetMix = 0f;
            }
            if (Filter) Filter.wetMix = Mathf.MoveTowards(Filter.wetMix, wet, Time.unscaledDeltaTime * .08f);
        }
        /// <summary>
        /// The filter is disabled first because Destroy takes effect only at the end of the frame.
        /// </summary>
        internal static void Clear() { if (Filter) { Filter.enabled = false; Object.Destroy(Filter); } Filter = null; Listener = null; }
    }
}
