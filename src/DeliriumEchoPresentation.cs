/*
 * Produces short phantom echoes at a world position: a spawn echo made of a pitched-up, filtered
 * native spawn sound plus a tinted puff of copied spawn particles, and a weapon echo that replays
 * sounds from effect lists. All audio goes through PlayPrefab, which creates one temporary 3D
 * AudioSource per clip and destroys it on a timer. Particle holders carry a DeliriumBurstCleanup,
 * so their runtime materials are freed when the holder is destroyed after three seconds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VikingMushrooms.Systems
{
    internal static class DeliriumEchoPresentation
    {
        internal static void Appear(Vector3 position, Color color, bool ascension)
        {
            // The sound is played before the particle prefab is checked, so a missing vfx prefab
            // still leaves the audio echo; ascension uses a quieter random volume of 0.18 to 0.25
            // instead of 0.4.
            PlayPrefab(ZNetScene.instance ? ZNetScene.instance.GetPrefab("sfx_spawn") : null, position, ascension ? UnityEngine.Random.Range(.18f, .25f) : .4f, true, 4);
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("vfx_spawn_small") : null;
            if (!prefab) return;
            GameObject holder = new GameObject("VM.Delirio.EchoSpawn"); holder.transform.position = position;
            DeliriumBurstCleanup cleanup = holder.AddComponent<DeliriumBurstCleanup>();
            int count = 0;
            // Scales the colour down only when a channel exceeds 1, keeping its hue: (2, 1, 0.5)
            // becomes (1, 0.5, 0.25), while a colour already within 0..1 is divided by 1 and stays
            // unchanged.
            float maxChannel = Mathf.Max(1f, Mathf.Max(color.r, Mathf.Max(color.g, color.b)));
            color /= maxChannel; color.a = .7f;
            foreach (ParticleSystem source in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                // At most six source systems are copied, and systems dropped below for lacking a
                // material still count toward that cap.
                if (count++ >= 6) break;
                ParticleSystem ps = HelNativeVisual.CopyParticles(source, holder.transform, false);
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                // Keeps each copy at the same offset from the holder that its source has from the
                // prefab root.
                ps.transform.localPosition = prefab.transform.InverseTransformPoint(source.transform.position);
                ParticleSystem.MainModule main = ps.main; main.loop = false; main.startLifetime = 1.4f; main.startSpeed = new ParticleSystem.MinMaxCurve(.4f, 1.8f); main.startSize = new ParticleSystem.MinMaxCurve(.12f, .4f); main.startColor = color; main.maxParticles = 28;
                // With emission over time and bursts cleared, the only particles are the 24
                // emitted by hand after Play.
                ParticleSystem.EmissionModule emission = ps.emission; emission.rateOverTime = 0f; emission.SetBursts(System.Array.Empty<ParticleSystem.Burst>());
                ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>(); Material m = DeliriumParticleMaterial.Create(renderer.sharedMaterial, true);
                if (!m) UnityEngine.Object.Destroy(ps.gameObject);
                else { cleanup.Materials.Add(m); renderer.sharedMaterial = m; renderer.renderMode = ParticleSystemRenderMode.Billboard; ps.Play(); ps.Emit(24); }
            }
            UnityEngine.Object.Destroy(holder, 3f);
        }

        /// <summary>
        /// A prefab shared between lists plays once, and the clip total across all lists stays at
        /// four: a first prefab that plays three clips leaves a limit of one for the next.
        /// </summary>
        internal static void Weapon(Vector3 position, params EffectList[] lists)
        {
            HashSet<GameObject> seen = new HashSet<GameObject>(); int played = 0;
            foreach (EffectList list in lists)
            {
                if (list?.m_effectPrefabs == null) continue;
                foreach (EffectList.EffectData effect in list.m_effectPrefabs)
                    if (effect != null && effect.m_enabled && effect.m_prefab && seen.Add(effect.m_prefab) && played < 4) played += PlayPrefab(effect.m_prefab, position, 1f, false, 4 - played);
            }
        }

        /// <summary>
        /// Returns the number of clips started, from zero to limit, one random clip per ZSFX;
        /// returns 0 when the prefab is missing or phantom audio is switched off.
        /// </summary>
        private static int PlayPrefab(GameObject prefab, Vector3 position, float volume, bool spawn, int limit = 4)
        {
            if (!prefab || !ModConfig.B("Visual.EnablePhantomAudio")) return 0;
            int played = 0;
            foreach (ZSFX sfx in prefab.GetComponentsInChildren<ZSFX>(true))
            {
                if (played >= limit) break;
                AudioClip[] clips = sfx.m_audioClips;
                if (clips == null || clips.Length == 0) continue;
                AudioClip clip = clips[UnityEngine.Random.Range(0, clips.Length)];
                if (!clip) continue;
                GameObject holder = new GameObject(spawn ? "VM.Delirio.EchoSpawnAudio" : "VM.Delirio.EchoWeaponAudio"); holder.transform.position = position;
                AudioSource source = holder.AddComponent<AudioSource>(); source.clip = clip; source.spatialBlend = 1f; source.minDistance = 2f; source.maxDistance = 22f; source.rolloffMode = AudioRolloffMode.Linear;
                // Weapon echoes also take a random volume and pitch from the component's own
                // ranges; spawn echoes use a fixed pitch range instead.
                source.volume = volume * ModConfig.F("Audio.Volume") * (spawn ? 1f : UnityEngine.Random.Range(sfx.m_minVol, sfx.m_maxVol));
                source.pitch = spawn ? UnityEngine.Random.Range(1.16f, 1.28f) : UnityEngine.Random.Range(sfx.m_minPitch, sfx.m_maxPitch);
                if (spawn)
                {
                    holder.AddComponent<DeliriumSpawnAudio>();
                    AudioHighPassFilter highPass = holder.AddComponent<AudioHighPassFilter>(); highPass.cutoffFrequency = 150f; highPass.highpassResonanceQ = 1f;
                    AudioReverbFilter reverb = holder.AddComponent<AudioReverbFilter>(); reverb.reverbPreset = AudioReverbPreset.User; reverb.dryLevel = 0f; reverb.room = -2200f; reverb.roomHF = -1800f; reverb.decayTime = .55f; reverb.reflectionsLevel = -2600f; reverb.reverbLevel = -2200f;
                }
                source.Play();
                // The holder outlives playback: a 2 s clip at pitch 1.2 lives 2 / (1.2 × 0.62) + 1
                // ≈ 3.7 s against about 1.7 s of playback, capped at 30 s.
                UnityEngine.Object.Destroy(holder, Mathf.Min(30f, clip.length / Mathf.Max(.1f, Mathf.Abs(source.pitch) * .62f) + 1f));
                played++;
            }
            return played;
        }
    }

    /// <summary>
    /// Has no behaviour; it is only added to the holders of spawn-echo audio.
    /// </summary>
    public sealed class DeliriumSpawnAudio : MonoBehaviour { }
}
