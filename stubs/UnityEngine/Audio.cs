/*
 * Stand-in for Unity's audio (not Unity): AudioSource, AudioClip, AudioListener, the audio filters and the mixer
 * group, written from what the plug-in calls. No sound is made: a clip holds its sample data, a source keeps its
 * playback state (a playing source advances by seconds * pitch each frame, stops at the clip's end or wraps when
 * looping, and keeps its one-shots until they have run out), and filters hold the settings they are given.
 */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum AudioReverbPreset { User = 27 }

    public sealed class AudioClip : Object
    {
        float[] buffer = new float[0];
        internal AudioClip() { }
        /// <summary>Length in sample frames (one sample per channel).</summary>
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>A silent clip of lengthSamples frames; its data is kept in memory, so it is loaded from the start.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new System.ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new System.ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new System.ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, buffer = new float[lengthSamples * channels] };
        }

        /// <summary>Writes interleaved samples from frame offsetSamples on, wrapping to the start past the end.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || buffer.Length == 0 || offsetSamples < 0 || offsetSamples >= samples) return false;
            for (int i = 0; i < data.Length; i++) buffer[(offsetSamples * channels + i) % buffer.Length] = data[i];
            return true;
        }

        /// <summary>Reads interleaved samples from frame offsetSamples on, wrapping to the start past the end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || buffer.Length == 0 || offsetSamples < 0 || offsetSamples >= samples) return false;
            for (int i = 0; i < data.Length; i++) data[i] = buffer[(offsetSamples * channels + i) % buffer.Length];
            return true;
        }

        /// <summary>The data of a created clip is always in memory, so loading succeeds at once.</summary>
        public bool LoadAudioData() => true;

        internal override Object CloneObject() { var copy = (AudioClip)base.CloneObject(); copy.buffer = (float[])buffer.Clone(); return copy; }
    }

    public sealed class AudioSource : Behaviour
    {
        /// <summary>A PlayOneShot still sounding: its clip and position in seconds.</summary>
        struct OneShot { public AudioClip clip; public float time; }

        static readonly List<AudioSource> sounding = new List<AudioSource>();
        static AudioSource() { Engine.Ticked += Advance; }

        AudioClip clipValue;
        float volumeValue = 1f, pitchValue = 1f, spatialBlendValue, panStereoValue, dopplerLevelValue = 1f, position;
        bool playing, listed;
        List<OneShot> oneShots = new List<OneShot>();

        /// <summary>Setting a different clip stops what the source was playing from its clip.</summary>
        public AudioClip clip
        {
            get => clipValue;
            set { if (ReferenceEquals(clipValue, value)) return; playing = false; position = 0f; clipValue = value; }
        }
        public float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }
        public float pitch { get => pitchValue; set => pitchValue = Mathf.Clamp(value, -3f, 3f); }
        public bool loop { get; set; }
        /// <summary>A muted source (or one at volume 0) still plays and advances; it is only not heard.</summary>
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get => spatialBlendValue; set => spatialBlendValue = Mathf.Clamp01(value); }
        public float panStereo { get => panStereoValue; set => panStereoValue = Mathf.Clamp(value, -1f, 1f); }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float dopplerLevel { get => dopplerLevelValue; set => dopplerLevelValue = Mathf.Clamp(value, 0f, 5f); }
        public bool bypassEffects { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>Playback position in seconds within the clip.</summary>
        public float time { get => position; set => position = clipValue ? Mathf.Clamp(value, 0f, clipValue.length) : 0f; }
        /// <summary>Playback position in sample frames within the clip.</summary>
        public int timeSamples => clipValue ? System.Math.Min((int)(position * clipValue.frequency), System.Math.Max(0, clipValue.samples - 1)) : 0;
        /// <summary>True while the source plays its clip; one-shots do not count, as in Unity.</summary>
        public bool isPlaying => playing;

        /// <summary>Stand-in only: the clips of the one-shots this source is still playing, oldest first.</summary>
        public IReadOnlyList<AudioClip> oneShotsInFlight => oneShots.Select(o => o.clip).ToList();
        /// <summary>Stand-in only: how many one-shots this source has started in all.</summary>
        public int oneShotCount { get; private set; }

        /// <summary>Starts the clip, from the start if it was already playing; a disabled source or one without a clip does nothing.</summary>
        public void Play()
        {
            if (!isActiveAndEnabled || !clipValue) return;
            if (playing) position = 0f;
            playing = true; Listen();
        }

        /// <summary>Stops the clip and the one-shots, and rewinds.</summary>
        public void Stop() { playing = false; position = 0f; oneShots.Clear(); }

        /// <summary>Plays a clip over whatever the source plays, at volume * volumeScale, without touching clip or isPlaying.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (!isActiveAndEnabled || !clip) return;
            oneShots.Add(new OneShot { clip = clip }); oneShotCount++; Listen();
        }

        void Listen() { if (!listed) { listed = true; sounding.Add(this); } }

        /// <summary>As in Unity, a source with playOnAwake and a clip starts whenever it becomes enabled and active.</summary>
        void OnEnable() { if (playOnAwake && clipValue) Play(); }
        /// <summary>Disabling the source or its object stops it.</summary>
        void OnDisable() => Stop();

        /// <summary>A copy made by Instantiate starts silent with no one-shots of its own (playOnAwake may start it).</summary>
        protected internal override void OnCopied() { playing = false; position = 0f; listed = false; oneShots = new List<OneShot>(); oneShotCount = 0; }

        /// <summary>Moves every sounding source on by seconds * pitch; runs once per frame through Engine.Ticked.</summary>
        static void Advance(float seconds)
        {
            foreach (AudioSource s in sounding.ToArray())
            {
                if (s) s.Step(seconds);
                if (!s || (!s.playing && s.oneShots.Count == 0)) { s.listed = false; sounding.Remove(s); }
            }
        }

        void Step(float seconds)
        {
            float step = seconds * pitchValue;
            if (playing)
            {
                float length = clipValue ? clipValue.length : 0f;
                position += step;
                if (length <= 0f) End();
                else if (position >= length || position < 0f)
                {
                    if (loop) position -= Mathf.Floor(position / length) * length;
                    else End();
                }
            }
            for (int i = oneShots.Count - 1; i >= 0; i--)
            {
                OneShot o = oneShots[i]; o.time += System.Math.Abs(step);
                if (!o.clip || o.time >= o.clip.length) oneShots.RemoveAt(i); else oneShots[i] = o;
            }
        }

        void End() { playing = false; position = 0f; }
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioEchoFilter : Behaviour
    {
        /// <summary>Echo delay in milliseconds.</summary>
        public float delay { get; set; } = 500f;
        public float decayRatio { get; set; } = 0.5f;
        public float dryMix { get; set; } = 1f;
        public float wetMix { get; set; } = 1f;
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }

    public sealed class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float highpassResonanceQ { get; set; } = 1f;
    }

    public sealed class AudioDistortionFilter : Behaviour
    {
        public float distortionLevel { get; set; } = 0.5f;
    }

    /// <summary>Levels in millibels and times in seconds; the values given apply with the User preset.</summary>
    public sealed class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.User;
        public float dryLevel { get; set; }
        public float room { get; set; } = -1000f;
        public float roomHF { get; set; } = -100f;
        public float decayTime { get; set; } = 1.49f;
        public float decayHFRatio { get; set; } = 0.83f;
        public float reflectionsLevel { get; set; } = -2602f;
        public float reverbLevel { get; set; } = 200f;
    }
}

namespace UnityEngine.Audio
{
    /// <summary>A mixer group sources are routed to; only its identity and name matter here.</summary>
    /// <summary>A mixer group; the host makes the game's groups (stand-in only: in Unity they come from a mixer asset).</summary>
    public class AudioMixerGroup : Object { }
}
