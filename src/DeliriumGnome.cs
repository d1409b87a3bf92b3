/*
 * Drives one hallucinated creature per instance: each frame the owner calls Tick with the player
 * position until it returns true. A creature either wanders on random headings for twelve seconds
 * or approaches the player, stops about a metre away, faces them, plays its idle animation and a
 * voice clip, then vanishes in a tinted smoke burst one second after the voice ends. Positions are
 * snapped to terrain by raycast, and Dispose stops any voice still playing.
 */
using System;
using UnityEngine;

namespace VikingMushrooms.Systems
{
    internal sealed class DeliriumGnome : IDisposable
    {
        private readonly HelNativeVisual Visual;
        private readonly Transform Parent;
        private readonly Color Tint;
        /// <summary>
        /// Each instance rolls its own behaviour: an even chance of approaching instead of
        /// wandering, and a one-in-five chance of laughing once.
        /// </summary>
        private readonly bool Approach = UnityEngine.Random.value < .5f;
        private readonly bool Laugh = UnityEngine.Random.value < .2f;
        private readonly string Idle;
        /// <summary>
        /// Random.Range with integer arguments, so the laugh time is a whole second from 1 to 5.
        /// </summary>
        private readonly float Born = Time.time, LaughAt = UnityEngine.Random.Range(1, 6);
        private float NextTurn, LeaveAt = -1f;
        private bool Stopped, Laughed, Finished;
        private Vector3 Heading;
        private AudioSource Voice;

        internal DeliriumGnome(HelNativeVisual visual, Transform parent, Material material, string idle)
        {
            Visual = visual; Parent = parent; Tint = material.GetColor("_VMHColor"); Idle = idle; Heading = visual.Root.transform.forward;
        }

        /// <summary>
        /// Returns true once the creature is finished; a wanderer ends silently after 12 s, an
        /// approacher with a burst, and any creature after 34 s.
        /// </summary>
        internal bool Tick(Vector3 player)
        {
            if (Finished) return true;
            float age = Time.time - Born; Transform body = Visual.Root.transform;
            if (!Stopped)
            {
                if (Laugh && !Laughed && age >= LaughAt) { Laughed = true; Voice = Speak(NativeLaugh(), 2.3f, true); }
                Vector3 to = Vector3.ProjectOnPlane(player - body.position, Vector3.up);
                // Distance is measured on the horizontal plane, so height differences never block
                // stopping.
                if (Approach && to.magnitude <= 1.05f)
                {
                    Stopped = true;
                    if (!string.IsNullOrEmpty(Idle)) Visual.PlayClip(Idle, false);
                    // Without a voice, for instance when phantom audio is off, the creature leaves
                    // after one second instead of waiting for the clip.
                    Voice = Speak(FxAssets.Wave("VM_Delirio_GnomeWoo"), 1f, false);
                    if (!Voice) LeaveAt = Time.time + 1f;
                }
                else
                {
                    // Every 0.35 to 0.85 s the heading turns by an integer angle from -70 to 69
                    // degrees, around the direction to the player for an approacher and around the
                    // current heading for a wanderer.
                    if (Time.time >= NextTurn) { NextTurn = Time.time + UnityEngine.Random.Range(.35f, .85f); Heading = Quaternion.Euler(0, UnityEngine.Random.Range(-70, 70), 0) * (Approach ? to.normalized : Heading); }
                    // Within 3 m an approacher aims straight at the player, ignoring the random
                    // heading.
                    Vector3 direction = Approach ? Vector3.Slerp(Heading, to.normalized, to.magnitude < 3f ? 1f : .65f) : Heading;
                    body.rotation = Quaternion.Slerp(body.rotation, Quaternion.LookRotation(direction), Time.deltaTime * 9f);
                    // Speed is 3.8 m/s, and an approacher never steps past 1 m from the player: at
                    // 1.5 m the step is at most 0.5 m.
                    float step = Mathf.Min(3.8f * Time.deltaTime, Approach ? Mathf.Max(0f, to.magnitude - 1f) : 1f);
                    Vector3 next = body.position + body.forward * step;
                    // Casts down 45 m from 15 m above the next point; on a miss the unsnapped
                    // position is kept.
                    if (Physics.Raycast(next + Vector3.up * 15f, Vector3.down, out RaycastHit hit, 45f, LayerMask.GetMask("terrain", "static_solid"), QueryTriggerInteraction.Ignore)) next = hit.point;
                    body.position = next; Visual.AdvanceAnimation(Time.deltaTime * 2f);
                    if (!Approach && age > 12f) return true;
                }
            }
            if (Stopped)
            {
                // The stopped branch also runs in the same frame the creature stops.
                Vector3 face = Vector3.ProjectOnPlane(player - body.position, Vector3.up); if (face.sqrMagnitude > .001f) body.rotation = Quaternion.LookRotation(face);
                if (!string.IsNullOrEmpty(Idle)) Visual.Animate();
                // Leaving is scheduled once, one second after the voice stops or is gone.
                if (LeaveAt < 0f && (!Voice || !Voice.isPlaying)) LeaveAt = Time.time + 1f;
                if (LeaveAt >= 0f && Time.time >= LeaveAt) { Burst(body.position, Tint, Parent); Finished = true; return true; }
            }
            return age > 34f;
        }

        private static AudioClip NativeLaugh()
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("sfx_goblin_idle") : null; if (!prefab) return null;
            // Returns a random clip from the first ZSFX that has clips, or null.
            foreach (ZSFX sfx in prefab.GetComponentsInChildren<ZSFX>(true)) if (sfx.m_audioClips.Length > 0) return sfx.m_audioClips[UnityEngine.Random.Range(0, sfx.m_audioClips.Length)];
            return null;
        }

        private AudioSource Speak(AudioClip clip, float pitch, bool rough)
        {
            if (!clip || !ModConfig.B("Visual.EnablePhantomAudio")) return null;
            // The voice is a child of the creature, so it follows the body and is removed with it.
            GameObject holder = new GameObject("VM.Delirio.GnomeVoice"); holder.transform.SetParent(Visual.Root.transform, false);
            AudioSource source = holder.AddComponent<AudioSource>(); source.clip = clip; source.pitch = pitch; source.volume = ModConfig.F("Audio.Volume"); source.spatialBlend = 1f; source.minDistance = 3f; source.maxDistance = 30f; source.rolloffMode = AudioRolloffMode.Linear;
            if (rough) holder.AddComponent<AudioDistortionFilter>().distortionLevel = .45f;
            source.Play(); return source;
        }

        internal static void Burst(Vector3 position, Color color, Transform parent)
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("vfx_goblin_death") : null;
            if (!prefab) return;
            GameObject holder = new GameObject("VM.Delirio.GnomeVanish"); holder.transform.SetParent(parent, false); holder.transform.position = position;
            DeliriumBurstCleanup cleanup = holder.AddComponent<DeliriumBurstCleanup>();
            float maxChannel = Mathf.Max(1f, Mathf.Max(color.r, Mathf.Max(color.g, color.b)));
            // Only the colour channels are normalised, as in the echo burst; alpha is set per
            // system below.
            color.r /= maxChannel; color.g /= maxChannel; color.b /= maxChannel;
            foreach (ParticleSystem source in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem ps = HelNativeVisual.CopyParticles(source, holder.transform, false);
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = ps.main; main.loop = false; main.startLifetime = 1.2f; main.startSpeed = new ParticleSystem.MinMaxCurve(.5f, 2.5f); main.startSize = new ParticleSystem.MinMaxCurve(.15f, .5f); color.a = .62f; main.startColor = color; main.maxParticles = 32;
                ParticleSystem.EmissionModule emission = ps.emission; emission.rateOverTime = 0f; emission.SetBursts(System.Array.Empty<ParticleSystem.Burst>());
                ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>(); Material m = DeliriumParticleMaterial.Create(renderer.sharedMaterial, false);
                // The texture sheet animation is disabled so the replaced material is drawn whole.
                if (m) { cleanup.Materials.Add(m); renderer.sharedMaterial = m; renderer.renderMode = ParticleSystemRenderMode.Billboard; var sheet = ps.textureSheetAnimation; sheet.enabled = false; }
                else { UnityEngine.Object.Destroy(ps.gameObject); continue; }
                ps.Play(); ps.Emit(24);
            }
            UnityEngine.Object.Destroy(holder, 3f);
        }

        public void Dispose() { if (Voice) Voice.Stop(); }
    }

    /// <summary>
    /// Materials created at runtime are not freed with the objects that use them, so each burst
    /// holder destroys the ones it collected when it is destroyed.
    /// </summary>
    public sealed class DeliriumBurstCleanup : MonoBehaviour
    {
        internal readonly System.Collections.Generic.List<Material> Materials = new System.Collections.Generic.List<Material>();
        private void OnDestroy() { foreach (Material m in Materials) if (m) Destroy(m); }
    }
}
