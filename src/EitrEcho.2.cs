/*
 * An AudioEchoFilter is added to the first enabled, active AudioListener, and its wet mix fades
 * toward the configured mix times the clamped intensity. A wet target of zero or less removes the
 * filter. If the listener is lost, state is cleared and a new listener is searched for at most
 * once per unscaled second.
 */
using UnityEngine;
namespace VikingMushrooms.Systems;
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
            foreach (AudioListener candidate in UnityEngine.Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None))
                if (candidate.enabled && candidate.gameObject.activeInHierarchy)
                { Listener = candidate; break; }
            if (!Listener) return;
            Filter = Listener.gameObject.AddComponent<AudioEchoFilter>();
            // The wet mix starts at 0 so the echo fades in; the delay is in milliseconds.
            Filter.delay = 175f; Filter.decayRatio = .18f; Filter.dryMix = 1f; Filter.wetMix = 0f;
        }
        // The mix moves 0.08 per unscaled second in either direction; reaching 0.4 from 0 takes 5
        // s.
        if (Filter) Filter.wetMix = Mathf.MoveTowards(Filter.wetMix, wet, Time.unscaledDeltaTime * .08f);
    }
    internal static void Clear()
    {
        if (Filter) { Filter.enabled = false; UnityEngine.Object.Destroy(Filter); }
        Filter = null; Listener = null;
    }
}
