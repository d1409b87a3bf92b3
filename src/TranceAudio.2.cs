/*
 * Plays a local, non-spatial trance soundscape: a looping bed, one voice for one-off events, a
 * filtered war drum and four crossfaded heartbeat loops, all built lazily on one GameObject by
 * Ensure. Tick runs each frame with the player's trance state. When the trance or the asset
 * preference changes it reloads the clips, and every frame it eases each volume toward a target
 * built from user volume and trance intensity. Play, OneShot and EitrRupture share the Event
 * source, and Play's cooldowns throttle it. Clear destroys the sources and resets state, so the
 * next call rebuilds them.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems;

internal static class TranceAudio
{
    private static GameObject Root;
    private static AudioSource Bed;
    private static AudioSource Event;
    private static AudioSource Drum;
    /// <summary>
    /// Buffer of 512 samples read from the loudest heartbeat layer, reused every frame to measure
    /// its peak amplitude.
    /// </summary>
    private static readonly float[] BeatSamples = new float[512];
    /// <summary>
    /// One source per HeartbeatNames entry, in the same order, so the index is the crossfade layer.
    /// </summary>
    private static AudioSource[] Heartbeats;
    private static TranceType Current;
    /// <summary>
    /// Time.time deadlines for the next ambient event and the next drum hit.
    /// </summary>
    private static float NextNative, NextDrum;
    /// <summary>
    /// False after Clear, which forces the next Tick to reload all clips.
    /// </summary>
    private static bool WasActive;
    private static AudioClip NativeAmbient;
    private static AudioClip EitrExplosionClip;
    /// <summary>
    /// Config value at the last clip load; a change triggers a reload.
    /// </summary>
    private static bool PreferNative;
    private static readonly PlayerTranceState PreviewState = new();
    private static readonly string[] HeartbeatNames = ["heartbeat_slow_0", "heartbeat_slow_reverb", "heartbeat_fast_0", "heartbeat_fast_reverb"];

    internal static float BerserkPulse { get; private set; }

    /// <summary>
    /// Drives the normal Tick path with only the trance type set on a reused state object.
    /// </summary>
    internal static void TickPreview(TranceType trance, float intensity)
    {
        PreviewState.ActiveTrance = trance;
        Tick(PreviewState, intensity);
    }

    /// <summary>
    /// Returns at once while Root exists. The drum lives on a child object so its low-pass and
    /// reverb filters shape only the drum.
    /// </summary>
    private static void Ensure()
    {
        if (Root) return;
        Root = new("VikingMushrooms.LocalAudio");
        Bed = Root.AddComponent<AudioSource>(); Event = Root.AddComponent<AudioSource>();
        GameObject drumObject = new("VM.DeepWarDrum");
        drumObject.transform.SetParent(Root.transform, false);
        Drum = drumObject.AddComponent<AudioSource>();
        Drum.playOnAwake = false; Drum.spatialBlend = 0f; Drum.volume = 0f;
        AudioLowPassFilter drumLowPass = drumObject.AddComponent<AudioLowPassFilter>();
        drumLowPass.cutoffFrequency = 1400f; drumLowPass.lowpassResonanceQ = 1f;
        AudioReverbFilter drumReverb = drumObject.AddComponent<AudioReverbFilter>();
        drumReverb.reverbPreset = AudioReverbPreset.Cave; drumReverb.dryLevel = -300f; drumReverb.room = -2000f;
        drumReverb.roomHF = -3000f; drumReverb.decayTime = 2.8f; drumReverb.decayHFRatio = 0.35f;
        drumReverb.reflectionsLevel = -2200f; drumReverb.reverbLevel = -1700f;
        Bed.playOnAwake = Event.playOnAwake = false; Bed.spatialBlend = Event.spatialBlend = 0;
        Heartbeats = new AudioSource[4];
        for (int i = 0; i < Heartbeats.Length; i++)
        {
            AudioSource source = Root.AddComponent<AudioSource>();
            source.playOnAwake = false; source.loop = true; source.spatialBlend = 0f; source.volume = 0f;
            Heartbeats[i] = source;
        }
        Bed.loop = true; Bed.volume = 0; Event.volume = 0;
        // Borrows the mixer group of a game sound prefab so every source here routes like game
        // effects; without the scene or prefab the sources keep the default output.
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("sfx_Potion_eitr_minor") : null;
        AudioSource sfxSource = prefab ? prefab.GetComponentInChildren<AudioSource>(true) : null;
        if (sfxSource) { Bed.outputAudioMixerGroup = Event.outputAudioMixerGroup = sfxSource.outputAudioMixerGroup; Drum.outputAudioMixerGroup = sfxSource.outputAudioMixerGroup; foreach (AudioSource source in Heartbeats) source.outputAudioMixerGroup = sfxSource.outputAudioMixerGroup; }
    }

    /// <summary>
    /// EitrOverload has no bed loop; None and any unlisted type fall through to the last loop.
    /// </summary>
    private static string Loop(TranceType t) => t switch
    {
        TranceType.Berserksgangr => "VM_Berserk_WarHeartbeat_Loop",
        TranceType.VisionOfHel => "VM_Hel_AncestorWhisper_Loop",
        TranceType.EitrOverload => null,
        TranceType.JotunnBlood => "VM_Jotunn_MountainRumble_Loop",
        TranceType.AshBody => "VM_Ash_ColdWind_Loop",
        _ => "VM_Delirium_RitualCircle_Loop"
    };

    internal static void Tick(PlayerTranceState s, float strength)
    {
        // Any of the three config switches being off tears everything down through Clear.
        if (!ModConfig.B("Visual.EnablePhantomAudio") || ModConfig.F("Visual.HallucinationIntensity") <= 0 || ModConfig.F("Audio.Volume") <= 0) { Clear(); return; }
        Ensure();
        // Reloads on the first tick after Clear, on a trance change, or when the asset preference
        // is toggled.
        if (!WasActive || Current != s.ActiveTrance || PreferNative != ModConfig.B("Visual.PreferValheimAssets"))
        {
            // The first ambient event waits 4 seconds after a reload.
            Current = s.ActiveTrance; WasActive = true; NextNative = Time.time + 4; PreferNative = ModConfig.B("Visual.PreferValheimAssets");
            NativeAmbient = Current == TranceType.EitrOverload ? null : FxAssets.NativeSound(Current);
            Bed.Stop(); Drum.Stop(); NextDrum = Time.time + 1f;
            Drum.clip = Current == TranceType.Berserksgangr ? FxAssets.Wave("VM_Norse_FrameDrum_Hit") : null;
            // The bed loop is used only for trances other than Berserksgangr and EitrOverload, and
            // only when no native ambient sound was found.
            Bed.clip = Current is not TranceType.Berserksgangr and not TranceType.EitrOverload && !NativeAmbient ? FxAssets.Wave(Loop(Current)) : null;
            for (int i = 0; i < Heartbeats.Length; i++)
            {
                AudioSource heartbeat = Heartbeats[i];
                heartbeat.Stop(); heartbeat.volume = 0f;
                heartbeat.clip = Current == TranceType.Berserksgangr ? FxAssets.Wave(HeartbeatNames[i]) : null;
                if (heartbeat.clip) heartbeat.Play();
            }
            if (Bed.clip) Bed.Play();
        }
        float userVolume = ModConfig.F("Audio.Volume");
        // In preview the given strength is the envelope; otherwise config intensity is scaled by
        // the curve at the time elapsed in the trance.
        float envelope = VisualFxLab.Preview ? strength : ModConfig.F("Visual.HallucinationIntensity") * TranceEnvelope.Evaluate(Time.time - s.StartedAt, s.EndsAt - s.StartedAt);
        float volume = userVolume * envelope;
        // Maps strength 0..1 onto layer positions 0..3 across the four heartbeat sources.
        float wantedLayer = Mathf.Clamp01(strength) * 3f;
        for (int i = 0; i < Heartbeats.Length; i++)
        {
            // Triangular weight: strength .5 gives 1.5, so layers 1 and 2 each get .5 and layers 0
            // and 3 get 0; volumes move at .12 per second.
            float targetHeartbeat = Current == TranceType.Berserksgangr ? Mathf.Max(0f, 1f - Mathf.Abs(wantedLayer - i)) : 0f;
            Heartbeats[i].volume = Mathf.MoveTowards(Heartbeats[i].volume, volume * 0.65f * targetHeartbeat, Time.unscaledDeltaTime * 0.12f);
        }
        int activeClipIndex = Mathf.Clamp(Mathf.RoundToInt(wantedLayer), 0, 3);
        AudioSource activeHeartbeat = Heartbeats[activeClipIndex];
        float pulse = 0f;
        // Reads 512 samples from the playhead, with the start held at most 256 samples before the
        // clip end, and keeps the largest absolute sample as the pulse.
        if (activeHeartbeat.clip && activeHeartbeat.isPlaying && activeHeartbeat.clip.GetData(BeatSamples, Mathf.Min(activeHeartbeat.timeSamples, Mathf.Max(0, activeHeartbeat.clip.samples - 256))))
            foreach (float sample in BeatSamples) pulse = Mathf.Max(pulse, Mathf.Abs(sample));
        // A peak of .2 becomes a target of .8; the exposed pulse moves toward it at 8 units per
        // second.
        BerserkPulse = Mathf.MoveTowards(BerserkPulse, Mathf.Clamp01(pulse * 4f), Time.unscaledDeltaTime * 8f);
        // A new hit waits until the previous one has finished and the 2.6 to 4.4 second gap has
        // passed; pitch .4 to .48 deepens the sample.
        if (Current == TranceType.Berserksgangr && Drum.clip && Time.time >= NextDrum && !Drum.isPlaying)
        {
            NextDrum = Time.time + Random.Range(2.6f, 4.4f); Drum.pitch = Random.Range(.4f, .48f);
            Drum.volume = volume * Mathf.Lerp(.16f, .38f, strength) * Random.Range(.85f, 1f);
            Drum.Play();
        }
        // Keeps the drum tracking volume changes during a long hit.
        if (Drum.isPlaying) Drum.volume = Mathf.MoveTowards(Drum.volume, volume * Mathf.Lerp(.16f, .38f, strength), Time.unscaledDeltaTime * .15f);
        // Strength .5 gives a bed target of .3 times the volume.
        Bed.volume = Mathf.MoveTowards(Bed.volume, volume * (.15f + strength * .3f), Time.unscaledDeltaTime * .3f);
        Bed.pitch = Current == TranceType.Berserksgangr ? .8f + strength * .65f : .95f + strength * .1f;
        if (Time.time >= NextNative && !Event.isPlaying)
        {
            // The integer overload of Random.Range excludes its maximum, so the gap is 12 to 21
            // whole seconds; Play's cooldowns can still drop the sound.
            NextNative = Time.time + Random.Range(12, 22);
            if (NativeAmbient) Play(NativeAmbient, volume * .4f, true);
        }
    }

    /// <summary>
    /// Tries the native sound for the current trance first and falls back to the named clip; it
    /// does nothing while an event is still playing.
    /// </summary>
    internal static void OneShot(string fallback, float scale = 1f, bool native = true)
    {
        if (!ModConfig.B("Visual.EnablePhantomAudio") || ModConfig.F("Visual.HallucinationIntensity") <= 0 || ModConfig.F("Audio.Volume") <= 0) return;
        Ensure();
        if (Event.isPlaying) return;
        AudioClip clip = native ? FxAssets.NativeSound(TranceScreenProfile.Current, fallback) : null; if (!clip) clip = FxAssets.Wave(fallback);
        if (clip) Play(clip, ModConfig.F("Audio.Volume") * ModConfig.F("Visual.HallucinationIntensity") * scale, true);
    }

    private static readonly Dictionary<AudioClip, float> Played = [];
    private static AudioClip PreviousClip;
    private static float GlobalCooldown;

    private static void Play(AudioClip clip, float volume, bool peripheral)
    {
        // Skips the clip while the global cooldown or that clip's own cooldown is running.
        if (Time.time < GlobalCooldown || Played.TryGetValue(clip, out float cooldown) && Time.time < cooldown) return;
        // A repeat of the previous clip does not play; it only starts the global cooldown and
        // forgets the clip, so a later attempt can play it.
        if (PreviousClip == clip) { GlobalCooldown = Time.time + Random.Range(8, 15); PreviousClip = null; return; }
        PreviousClip = clip;
        // The per-clip gap is 22 to 39 seconds and the global gap is 8 to 14 seconds, whole
        // seconds from the integer overload.
        Played[clip] = Time.time + Random.Range(22, 40);
        GlobalCooldown = Time.time + Random.Range(8, 15);
        // Peripheral sounds are panned to a random side at .65; others stay centred.
        Event.clip = clip; Event.volume = Mathf.Clamp01(volume); Event.panStereo = peripheral ? Random.value < .5 ? -.65f : .65f : 0;
        Event.pitch = Random.Range(.92f, 1.02f); Event.Play();
    }

    /// <summary>
    /// Bypasses Play's cooldowns and cuts off any event already playing.
    /// </summary>
    internal static void EitrRupture()
    {
        if (!ModConfig.B("Visual.EnablePhantomAudio") || ModConfig.F("Visual.HallucinationIntensity") <= 0 || ModConfig.F("Audio.Volume") <= 0) return;
        Ensure();
        // Searched once and cached. It takes the first valid clip from the first listed prefab
        // that has one, and the cache survives Clear.
        if (!EitrExplosionClip && ZNetScene.instance)
            foreach (string prefabName in new[] { "fx_lightningstaffprojectile_hit", "fx_fireball_staff_explosion" })
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (!prefab) continue;
                foreach (ZSFX sound in prefab.GetComponentsInChildren<ZSFX>(true))
                    foreach (AudioClip candidate in sound.m_audioClips)
                        if (candidate && !EitrExplosionClip) { EitrExplosionClip = candidate; break; }
                if (EitrExplosionClip) break;
            }
        AudioClip clip = EitrExplosionClip;
        if (!clip) return;
        Event.Stop();
        Event.loop = false;
        Event.clip = clip;
        Event.pitch = 1f;
        Event.panStereo = 0f;
        Event.volume = Mathf.Clamp01(ModConfig.F("Audio.Volume") * ModConfig.F("Visual.HallucinationIntensity"));
        Event.Play();
    }

    /// <summary>
    /// Destroying Root also destroys the drum child and all sources; the nulls make Ensure rebuild
    /// them on the next call.
    /// </summary>
    internal static void Clear()
    {
        if (Root) { Bed.Stop(); Event.Stop(); Object.Destroy(Root); }
        Root = null; Drum = null; Event = null; Bed = null; Heartbeats = null; NativeAmbient = null; Current = TranceType.None; WasActive = false; BerserkPulse = NextDrum = 0f;
        Played.Clear(); PreviousClip = null; GlobalCooldown = 0f;
    }
}
