/*
 * Drives a local-only visual and audio layer for the JotunnBlood trance. Tick runs each frame and
 * has Ensure build, once, a hidden root holding particles, audio sources and a stone material. It
 * then spawns faded stone copies of ruins and ships, and a giant whose sword swing ends in smoke
 * and a crash when the blade tip meets the ground. Player landings call Impact, which also
 * refreshes the value exposed as Pressure, and running adds footstep dust. LateTick drives the
 * aura from the same material and momentum, while Clear tears everything down; an exception in
 * Tick clears state and latches Failed until the next Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using SoftReferenceableAssets;
using UnityEngine;

namespace VikingMushrooms.Systems;

internal static class JotunnPresentation
{
    /// <summary>
    /// One candidate scene copy. Asset is the soft reference to a location prefab, and Held records
    /// that a load was requested, so Clear must release it. Root and Renderers hold the stone copy
    /// once it is built. Born and Life, in Time.time seconds, bound its current showing.
    /// </summary>
    private sealed class Relic
    {
        internal SoftReference<GameObject> Asset;

        internal bool Held;

        internal string Name;

        internal GameObject Root;

        internal Renderer[] Renderers;

        internal float Born;

        internal float Life;
    }

    /// <summary>
    /// Parent of every object this class creates, so destroying it in Clear removes particles,
    /// audio and relic copies together; while it exists, Ensure counts setup as done.
    /// </summary>
    private static GameObject Root;

    /// <summary>
    /// Shared material for every stone copy; per-renderer fading goes through Block rather than
    /// editing this material.
    /// </summary>
    private static Material Stone;

    private static ParticleSystem Dust;

    private static ParticleSystem ImpactDust;

    private static ParticleSystem GiantSmoke;

    private static AudioSource Sound;

    private static AudioSource GiantSound;

    private static AudioClip HitClip;

    private static AudioClip GiantClip;

    /// <summary>
    /// Looked up in the zone system's location list by prefab name or name. Only matches become
    /// Relics, so Relics.Count ranges from 0 to 7, and names starting with FrozenShip are placed at
    /// the shoreline.
    /// </summary>
    private static readonly string[] Names = new[]
    {
        "Mistlands_Giant1",
        "Mistlands_Giant2",
        "Mistlands_Swords1",
        "Mistlands_Swords2",
        "FrozenShip01_DN",
        "FrozenShip02_DN",
        "FrozenShip03_DN"
    };

    private static readonly List<Relic> Relics = new List<Relic>();

    /// <summary>
    /// Time of the last impact; starting at -100 keeps Pressure at 0 until a real impact happens.
    /// </summary>
    private static float ImpactAt = -100f;

    /// <summary>
    /// Time.time at which the current giant became visible; time elapsed since then drives its
    /// pose, fade and lifetime.
    /// </summary>
    private static float GiantBorn = -100f;

    private static Transform BladeTransform;

    /// <summary>
    /// Tip point in BladeTransform's local space, chosen by CacheBladeTip, so transforming it each
    /// frame follows the swing.
    /// </summary>
    private static Vector3 BladeTip;

    /// <summary>
    /// World tip position from the previous CheckBladeContact call; only meaningful once
    /// BladeSampled is true.
    /// </summary>
    private static Vector3 PreviousBlade;

    private static bool BladeSampled;

    /// <summary>
    /// Set once the tip has been seen more than 0.3 above the ground, so a strike only counts after
    /// the blade has been raised.
    /// </summary>
    private static bool BladeArmed;

    private static HelNativeVisual Giant;

    private static HelNativeVisual Sword;

    private static Renderer[] GiantParts;

    private static Renderer[] SwordParts;

    /// <summary>
    /// Time.time thresholds for the next relic attempt, giant attempt, footstep dust and landing
    /// impact.
    /// </summary>
    private static float NextRelic;

    private static float NextGiant;

    private static float NextStep;

    private static float NextImpact;

    /// <summary>
    /// Peak height while airborne, compared on landing to detect a hard fall.
    /// </summary>
    private static float HighestY;

    /// <summary>
    /// Ramps from 0 to 1 at 0.25 per second, so BodyScale reaches its target about 4 s after the
    /// trance begins.
    /// </summary>
    private static float Presence;

    private static float GiantLife;

    /// <summary>
    /// One reused property block; Tint clears it before each use so no values leak between renderer
    /// groups.
    /// </summary>
    private static MaterialPropertyBlock Block = new MaterialPropertyBlock();

    internal static float PreviewMomentum = 0.5f;

    private static bool PreviewRequested;

    private static bool GiantHit;

    private static bool WasGrounded;

    /// <summary>
    /// Latched by an exception in Tick and reset only by Clear; while it is set, Ensure refuses to
    /// rebuild.
    /// </summary>
    private static bool Failed;

    /// <summary>
    /// Round-robin index into Relics; RelicTick takes it modulo the list count.
    /// </summary>
    private static int Cursor;

    /// <summary>
    /// Makes the next Tick pull both the relic and giant timers to now, so a preview shows visions
    /// at once instead of waiting.
    /// </summary>
    internal static void PreviewEvent()
    {
        PreviewRequested = true;
    }

    /// <summary>
    /// Returns the fixed preview value in preview mode, otherwise the blood ratio of the current
    /// effect state, and 0 when no state exists.
    /// </summary>
    internal static float Momentum
    {
        get
        {
            if (!VisualFxLab.Preview)
            {
                if (MushroomEffectManager.State == null)
                {
                    return 0f;
                }
                return JotunnBloodSystem.Ratio(MushroomEffectManager.State);
            }
            return PreviewMomentum;
        }
    }

    /// <summary>
    /// Linear fade from 1 at ImpactAt to 0 after 0.7 s, clamped; for example, 0.35 s after an
    /// impact it is 0.5.
    /// </summary>
    internal static float Pressure => Mathf.Clamp01(1f - (Time.time - ImpactAt) / 0.7f);

    /// <summary>
    /// With Jotunn.AuraExtraHeads at 4 and Potency 1, this gives 1 + 4/8 = 1.5.
    /// </summary>
    internal static float TargetBodyScale => 1f + ModConfig.F("Jotunn.AuraExtraHeads") / 8f * VisualFxLab.Potency;

    /// <summary>
    /// Blends from normal scale toward TargetBodyScale by Presence, so a target of 1.5 with
    /// Presence 0.5 gives 1.25 on each axis.
    /// </summary>
    internal static Vector3 BodyScale => Vector3.one * Mathf.Lerp(1f, TargetBodyScale, Presence);

    /// <summary>
    /// Sets the grey-blue base colour with the given alpha, preferring _VMHColor when the shader
    /// has it, plus a faint emission. This changes the material itself for every renderer sharing
    /// it.
    /// </summary>
    internal static void Color(Material material, float alpha)
    {
        Color value = new Color(0.52f, 0.56f, 0.6f, alpha);
        material.SetColor(material.HasProperty("_VMHColor") ? "_VMHColor" : "_Color", value);
        if (material.HasProperty("_EmissionColor"))
        {
            material.SetColor("_EmissionColor", new Color(0.035f, 0.05f, 0.065f));
        }
    }

    /// <summary>
    /// Fades a group by writing the same colour to both _Color and _VMHColor through a property
    /// block, so whichever property the shader reads gets the alpha. The shared Stone material
    /// stays untouched, and destroyed renderers are skipped.
    /// </summary>
    private static void Tint(Renderer[] renderers, float alpha)
    {
        Block.Clear();
        Color value = new Color(0.52f, 0.56f, 0.6f, alpha);
        Block.SetColor("_Color", value);
        Block.SetColor("_VMHColor", value);
        foreach (Renderer renderer in renderers)
        {
            if (renderer)
            {
                renderer.SetPropertyBlock(Block);
            }
        }
    }

    /// <summary>
    /// Loads the stone shader from the effect bundle and throws when it is missing or unsupported;
    /// Tick catches the exception and turns it into the Failed state.
    /// </summary>
    private static Material MakeStone()
    {
        Shader shader = FxBundle.Load<Shader>("Assets/JotunnStone.shader");
        if (!shader || !shader.isSupported)
        {
            throw new InvalidOperationException("Jotunn stone shader unavailable");
        }
        return new Material(shader)
        {
            hideFlags = HideFlags.DontSave | HideFlags.HideAndDontSave
        };
    }

    /// <summary>
    /// Copies a particle system under Root from a scene prefab, or from its named child when branch
    /// is given. It returns null when the scene, prefab or component is absent. The copy is
    /// stopped, cleared and made non-looping with no rate over time, so it only shows particles
    /// from explicit Emit calls. Root must exist before this runs.
    /// </summary>
    private static ParticleSystem Particles(string name, string branch)
    {
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
        ParticleSystem source = !prefab ? null : (branch == null ? prefab.GetComponent<ParticleSystem>() : prefab.transform.Find(branch)?.GetComponent<ParticleSystem>());
        if (!source)
        {
            return null;
        }
        ParticleSystem particleSystem = HelNativeVisual.CopyParticles(source, Root.transform, fog: false);
        particleSystem.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = particleSystem.main;
        main.loop = false;
        main.maxParticles = 48;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.7f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.7f);
        main.startColor = new Color(0.55f, 0.56f, 0.58f, 0.45f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2f);
        ParticleSystem.EmissionModule emission = particleSystem.emission;
        emission.rateOverTime = 0f;
        ParticleSystem.ShapeModule shape = particleSystem.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = 0.65f;
        return particleSystem;
    }

    /// <summary>
    /// Builds the stone material, dust and smoke copies, both audio sources and the Relics list
    /// once per Root. It returns true at once while Root exists and false while Failed is latched.
    /// </summary>
    private static bool Ensure()
    {
        if (Failed)
        {
            return false;
        }
        if (Root)
        {
            return true;
        }
        // Root is created before MakeStone can throw, so the Clear in Tick's handler also destroys
        // it.
        Root = new GameObject("VM.Jotunn.LocalMemories");
        Stone = MakeStone();
        Color(Stone, 0.35f);
        Dust = Particles("vfx_stonegolem_footstep", null);
        ImpactDust = Particles("vfx_troll_groundslam", "poff_ring");
        // Same source as ImpactDust but a separate copy, so the giant smoke can be enlarged below
        // without affecting landing dust.
        GiantSmoke = Particles("vfx_troll_groundslam", "poff_ring");
        if (GiantSmoke)
        {
            ParticleSystem.MainModule main = GiantSmoke.main;
            main.maxParticles = 180;
            main.startSize = new ParticleSystem.MinMaxCurve(5f, 12f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(5f, 14f);
            main.startColor = new Color(0.42f, 0.5f, 0.56f, 0.7f);
            ParticleSystem.ShapeModule shape = GiantSmoke.shape;
            shape.radius = 3f;
        }
        GameObject impactAudio = new GameObject("VM.Jotunn.ImpactAudio");
        impactAudio.transform.SetParent(Root.transform, false);
        Sound = impactAudio.AddComponent<AudioSource>();
        Sound.playOnAwake = false;
        Sound.spatialBlend = 1f;
        Sound.minDistance = 5f;
        Sound.maxDistance = 160f;
        Sound.rolloffMode = AudioRolloffMode.Linear;
        Sound.pitch = 0.7f;
        // Takes the first non-empty clip list from the hit prefab's sound components and borrows
        // its mixer group, so the phantom sound plays through the same group as that prefab.
        GameObject hitPrefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("sfx_stonegolem_attack_hit") : null;
        if (hitPrefab)
        {
            foreach (ZSFX sfx in hitPrefab.GetComponentsInChildren<ZSFX>(includeInactive: true))
            {
                if (sfx.m_audioClips != null && sfx.m_audioClips.Length != 0)
                {
                    HitClip = sfx.m_audioClips[0];
                    break;
                }
            }
            AudioSource prefabSource = hitPrefab.GetComponentInChildren<AudioSource>(includeInactive: true);
            if (prefabSource)
            {
                Sound.outputAudioMixerGroup = prefabSource.outputAudioMixerGroup;
            }
        }
        PrepareGiantSound();
        // For each name in order, the first zone location whose prefab name or name matches is
        // kept. Names with no match are skipped, and the log reports how many of the seven were
        // found.
        if (ZoneSystem.instance)
        {
            foreach (string name in Names)
            {
                foreach (ZoneSystem.ZoneLocation zoneLocation in ZoneSystem.instance.m_locations)
                {
                    if (zoneLocation.m_prefabName == name || zoneLocation.m_name == name)
                    {
                        Relics.Add(new Relic
                        {
                            Name = name,
                            Asset = zoneLocation.m_prefab
                        });
                        break;
                    }
                }
            }
        }
        // The first relic attempt waits 6 s; the first giant waits the configured interval, but
        // never more than 25 s.
        NextRelic = Time.time + 6f;
        NextGiant = Time.time + Mathf.Min(25f, ModConfig.F("Jotunn.GiantVisionInterval"));
        // Assuming the player is grounded at start avoids a false landing impact on the first
        // Tick.
        WasGrounded = true;
        Plugin.Log.LogInfo("Jotunn native location references: " + Relics.Count + "/7. Visuals are local and render-only.");
        return true;
    }

    /// <summary>
    /// Builds the far, low, echoing crash source under Root and takes its clip from the first
    /// listed prefab that yields any clip. Within that prefab the first clip found is taken, and a
    /// later clip replaces it only when its name contains Demolisher, so the last such clip wins.
    /// LoadAudioData is requested up front, before any Play.
    /// </summary>
    private static void PrepareGiantSound()
    {
        GameObject crash = new GameObject("VM.Jotunn.GiantCrash");
        crash.transform.SetParent(Root.transform, false);
        GiantSound = crash.AddComponent<AudioSource>();
        GiantSound.playOnAwake = false;
        GiantSound.spatialBlend = 0.8f;
        GiantSound.minDistance = 90f;
        GiantSound.maxDistance = 350f;
        GiantSound.rolloffMode = AudioRolloffMode.Linear;
        // Pitch 0.5 plays the clip at half speed: an octave lower and twice as long.
        GiantSound.pitch = 0.5f;
        GiantSound.dopplerLevel = 0f;
        foreach (string name in new[] { "fx_sledge_demolisher_hit", "sfx_sledge_iron_hit", "sfx_stonegolem_attack_hit" })
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!prefab)
            {
                continue;
            }
            foreach (ZSFX sfx in prefab.GetComponentsInChildren<ZSFX>(includeInactive: true))
            {
                if (sfx.m_audioClips == null)
                {
                    continue;
                }
                foreach (AudioClip audioClip in sfx.m_audioClips)
                {
                    if (audioClip && (!GiantClip || audioClip.name.IndexOf("Demolisher", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        GiantClip = audioClip;
                    }
                }
            }
            if (GiantClip)
            {
                AudioSource prefabSource = prefab.GetComponentInChildren<AudioSource>(includeInactive: true);
                if (prefabSource)
                {
                    GiantSound.outputAudioMixerGroup = prefabSource.outputAudioMixerGroup;
                }
                GiantClip.LoadAudioData();
                Plugin.Log.LogInfo("Jotunn giant crash audio: " + name + " / " + GiantClip.name);
                break;
            }
        }
        // The echo, reverb and 2200 Hz low-pass filters process this source only; dryMix 1 and
        // dryLevel 0 keep the direct signal at full level alongside the effects.
        AudioEchoFilter audioEchoFilter = crash.AddComponent<AudioEchoFilter>();
        audioEchoFilter.delay = 320f;
        audioEchoFilter.decayRatio = 0.42f;
        audioEchoFilter.wetMix = 0.35f;
        audioEchoFilter.dryMix = 1f;
        AudioReverbFilter audioReverbFilter = crash.AddComponent<AudioReverbFilter>();
        audioReverbFilter.reverbPreset = AudioReverbPreset.User;
        audioReverbFilter.dryLevel = 0f;
        audioReverbFilter.room = -1000f;
        audioReverbFilter.roomHF = -3200f;
        audioReverbFilter.decayTime = 4.2f;
        audioReverbFilter.decayHFRatio = 0.4f;
        audioReverbFilter.reflectionsLevel = -1800f;
        audioReverbFilter.reverbLevel = -800f;
        AudioLowPassFilter audioLowPassFilter = crash.AddComponent<AudioLowPassFilter>();
        audioLowPassFilter.cutoffFrequency = 2200f;
        audioLowPassFilter.lowpassResonanceQ = 1f;
    }

    /// <summary>
    /// Called once per giant when the blade strikes. It hides the giant at once, records ImpactAt
    /// so Pressure spikes, bursts 160 smoke particles at the hit point and plays the crash there.
    /// GiantHit is set first so CheckBladeContact does not fire again for this showing.
    /// </summary>
    private static void FinishGiant(Vector3 impact)
    {
        GiantHit = true;
        Giant.Root.SetActive(false);
        ImpactAt = Time.time;
        if (GiantSmoke)
        {
            GiantSmoke.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmittingAndClear);
            GiantSmoke.transform.position = impact;
            ParticleSystem.MainModule main = GiantSmoke.main;
            main.startDelay = 0f;
            // Smoke alpha is 0.85 scaled by Potency; the gradient below keeps full opacity at
            // birth, drops to 0.7 just past mid-life, then fades to zero.
            main.startColor = new Color(0.52f, 0.55f, 0.58f, 0.85f * VisualFxLab.Potency);
            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = GiantSmoke.colorOverLifetime;
            Gradient gradient = new Gradient();
            gradient.SetKeys(new[]
            {
                new GradientColorKey(UnityEngine.Color.white, 0f),
                new GradientColorKey(UnityEngine.Color.white, 1f)
            }, new[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(0.7f, 0.55f),
                new GradientAlphaKey(0f, 1f)
            });
            colorOverLifetime.color = gradient;
            GiantSmoke.Emit(160);
        }
        if (GiantSound && GiantClip && ModConfig.B("Visual.EnablePhantomAudio"))
        {
            GiantSound.transform.position = impact;
            GiantSound.Stop();
            GiantSound.clip = GiantClip;
            // Product of the global volume, the giant multiplier and Potency, clamped to 0..1; 0.8
            // × 1.5 × 1 gives 1.2, so it plays at 1.
            GiantSound.volume = Mathf.Clamp01(ModConfig.F("Audio.Volume") * ModConfig.F("Jotunn.GiantImpactVolumeMultiplier") * VisualFxLab.Potency);
            GiantSound.Play();
        }
    }

    /// <summary>
    /// Tries up to eight random samples and returns the first that passes. On failure the point is
    /// zero, and callers set a shorter retry timer.
    /// </summary>
    private static bool Site(Player player, float min, float max, bool coastal, out Vector3 point)
    {
        for (int i = 0; i < 8; i++)
        {
            if (TrySite(player, min, max, coastal, out point))
            {
                return true;
            }
        }
        point = Vector3.zero;
        return false;
    }

    /// <summary>
    /// Picks a ground point ahead of the camera. It turns the camera's horizontal facing by a yaw
    /// from -55 to 54 degrees (the integer Random.Range excludes its upper bound), goes out a
    /// distance between min and max, then casts down from 90 m above onto terrain.
    /// </summary>
    private static bool TrySite(Player player, float min, float max, bool coastal, out Vector3 point)
    {
        point = Vector3.zero;
        if (!Camera.main || player.InInterior())
        {
            return false;
        }
        Vector3 forward = Vector3.ProjectOnPlane(Camera.main.transform.forward, Vector3.up).normalized;
        Vector3 origin = player.transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(-55, 55), 0f) * forward * UnityEngine.Random.Range(min, max) + Vector3.up * 90f;
        if (!Physics.Raycast(origin, Vector3.down, out var hitInfo, 180f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore))
        {
            return false;
        }
        // Surfaces whose normal has a vertical part below 0.55 are too steep and rejected.
        if (hitInfo.normal.y < 0.55f)
        {
            return false;
        }
        point = hitInfo.point;
        // The line from the camera to 4 m above the point must be clear of terrain and building
        // pieces, so the vision appears in view rather than behind a hill or wall.
        if (Physics.Linecast(Camera.main.transform.position, point + Vector3.up * 4f, LayerMask.GetMask("terrain", "piece"), QueryTriggerInteraction.Ignore))
        {
            return false;
        }
        // Uses 30 as the water level when no zone system exists.
        float waterLevel = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
        if (coastal)
        {
            // Coastal spots need the player within 35 m of water level height and the point within
            // 5 m of it. The point is then raised to the water surface, so a seabed hit at 27 with
            // water at 30 becomes 30.
            if (Mathf.Abs(player.transform.position.y - waterLevel) > 35f || Mathf.Abs(point.y - waterLevel) > 5f)
            {
                return false;
            }
            point.y = Mathf.Max(point.y, waterLevel);
        }
        else if (point.y < waterLevel + 0.5f)
        {
            return false;
        }
        // Rejects any spot with building pieces inside an 18 × 16 × 18 box standing on it, so
        // visions do not overlap structures.
        if (Physics.CheckBox(point + Vector3.up * 8f, new Vector3(9f, 8f, 9f), Quaternion.identity, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Shows at most one more relic per call, cycling through Relics with Cursor, and only after a
    /// valid site is found. Loading is asynchronous and spread over calls. The first visit to an
    /// unloaded relic starts LoadAsync and rewinds Cursor with a 1 s retry, so the same relic comes
    /// back next. The same happens while it is still loading. A load that is neither loaded nor
    /// loading is passed over.
    /// </summary>
    private static void RelicTick(Player player)
    {
        int shown = 0;
        foreach (Relic r in Relics)
        {
            if (r.Root && r.Root.activeSelf)
            {
                shown++;
            }
        }
        // Stops when the number of active copies reaches the configured maximum, or when no
        // location was found.
        if (shown >= ModConfig.F("Jotunn.MaxLocalHallucinations") || Relics.Count == 0)
        {
            return;
        }
        // Cursor advances here, so a failure below that does not rewind it moves on to the next
        // relic next time.
        Relic relic = Relics[Cursor++ % Relics.Count];
        if (relic.Root && relic.Root.activeSelf)
        {
            return;
        }
        // Ships search from 30 m out to the coastal range; other relics search from 18 to 55 m.
        bool ship = relic.Name.StartsWith("FrozenShip");
        if (!Site(player, ship ? 30 : 18, ship ? ModConfig.F("Jotunn.CoastalVisionRange") : 55f, ship, out var point))
        {
            // With no site found, the next try comes in 3 s instead of the full interval, and it
            // goes to the next relic.
            NextRelic = Time.time + 3f;
            return;
        }
        if (!relic.Held)
        {
            if (!relic.Asset.IsValid)
            {
                return;
            }
            relic.Asset.LoadAsync();
            relic.Held = true;
            // Rewinding Cursor makes the next call pick this same relic again.
            Cursor--;
            NextRelic = Time.time + 1f;
            return;
        }
        if (!relic.Asset.IsLoaded)
        {
            if (relic.Asset.IsLoading)
            {
                Cursor--;
                NextRelic = Time.time + 1f;
            }
            return;
        }
        // The first showing of this relic builds a stone copy: one new mesh object per source
        // mesh, all sharing Stone, created inactive under Root.
        if (!relic.Root)
        {
            GameObject asset = relic.Asset.Asset;
            if (!asset)
            {
                return;
            }
            relic.Root = new GameObject("VM.Jotunn." + relic.Name);
            relic.Root.SetActive(false);
            relic.Root.transform.SetParent(Root.transform, false);
            List<Renderer> copies = new List<Renderer>();
            HashSet<Renderer> lowerLod = new HashSet<Renderer>();
            // Collects the renderers of lower LOD levels, then removes any also used in LOD 0.
            // Only the highest-detail meshes are copied, and a mesh is never taken twice across
            // levels.
            foreach (LODGroup lodGroup in asset.GetComponentsInChildren<LODGroup>(includeInactive: true))
            {
                LOD[] lods = lodGroup.GetLODs();
                for (int j = 1; j < lods.Length; j++)
                {
                    foreach (Renderer renderer in lods[j].renderers)
                    {
                        if (renderer)
                        {
                            lowerLod.Add(renderer);
                        }
                    }
                }
                if (lods.Length == 0)
                {
                    continue;
                }
                foreach (Renderer renderer in lods[0].renderers)
                {
                    if (renderer)
                    {
                        lowerLod.Remove(renderer);
                    }
                }
            }
            foreach (MeshFilter meshFilter in asset.GetComponentsInChildren<MeshFilter>(includeInactive: true))
            {
                MeshRenderer sourceRenderer = meshFilter.GetComponent<MeshRenderer>();
                // Skips meshes with no renderer, lower-LOD meshes, empty meshes and objects named
                // Cube.
                if (!sourceRenderer || lowerLod.Contains(sourceRenderer) || !meshFilter.sharedMesh || meshFilter.name == "Cube")
                {
                    continue;
                }
                GameObject copy = new GameObject(meshFilter.name, typeof(MeshFilter), typeof(MeshRenderer));
                copy.transform.SetParent(relic.Root.transform, false);
                // Position, rotation and scale are taken relative to the asset root, so the copy
                // keeps the prefab's layout whatever its root transform is. Scale is the per-axis
                // ratio of lossy scales: a child at 2 under a root at 0.5 becomes 4.
                copy.transform.localPosition = asset.transform.InverseTransformPoint(meshFilter.transform.position);
                copy.transform.localRotation = Quaternion.Inverse(asset.transform.rotation) * meshFilter.transform.rotation;
                Vector3 rootScale = asset.transform.lossyScale;
                Vector3 partScale = meshFilter.transform.lossyScale;
                copy.transform.localScale = new Vector3(partScale.x / rootScale.x, partScale.y / rootScale.y, partScale.z / rootScale.z);
                copy.GetComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;
                MeshRenderer meshRenderer = copy.GetComponent<MeshRenderer>();
                HelNativeVisual.Setup(meshRenderer, Stone, meshFilter.sharedMesh.subMeshCount);
                copies.Add(meshRenderer);
            }
            relic.Renderers = copies.ToArray();
            Plugin.Log.LogInfo("Jotunn relic " + relic.Name + ": " + relic.Renderers.Length + " renderers");
        }
        // Sunk 0.25 m and given a random yaw from 0 to 359 degrees.
        relic.Root.transform.SetPositionAndRotation(point - Vector3.up * 0.25f, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
        if (ship && relic.Renderers.Length != 0)
        {
            // Ships are lifted by half the gap between 0.15 m above the site and their lowest
            // rendered point. With the site at 30 and the hull bottom at 28, the lift is (30.15 −
            // 28) × 0.5 = 1.075 m.
            Bounds bounds = RenderBounds(relic.Renderers);
            relic.Root.transform.position += Vector3.up * ((point.y + 0.15f - bounds.min.y) * 0.5f);
        }
        // Starts fully transparent, and Tick fades it in; Life is a whole number from 55 to 84 s.
        Tint(relic.Renderers, 0f);
        relic.Born = Time.time;
        relic.Life = UnityEngine.Random.Range(55, 85);
        relic.Root.SetActive(true);
    }

    /// <summary>
    /// Builds a world-space box by transforming the eight corners of each renderer's mesh or local
    /// bounds, which stays correct for rotated and scaled objects. It returns a zero-size box at
    /// the origin when no renderer is live.
    /// </summary>
    private static Bounds RenderBounds(IEnumerable<Renderer> renderers)
    {
        Bounds result = default(Bounds);
        bool any = false;
        foreach (Renderer renderer in renderers)
        {
            if (!renderer)
            {
                continue;
            }
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            Bounds bounds = !(renderer is SkinnedMeshRenderer skinnedMeshRenderer) ? (!filter || !filter.sharedMesh ? renderer.localBounds : filter.sharedMesh.bounds) : skinnedMeshRenderer.localBounds;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose minus or plus on x, y and z, so i from 0 to 7 visits
                // every corner; i = 5 gives (+x, −y, +z).
                Vector3 offset = Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 point = renderer.localToWorldMatrix.MultiplyPoint3x4(bounds.center + offset);
                if (!any)
                {
                    result = new Bounds(point, Vector3.zero);
                    any = true;
                }
                else
                {
                    result.Encapsulate(point);
                }
            }
        }
        return result;
    }

    private static Bounds VisualBounds(HelNativeVisual visual)
    {
        return RenderBounds(visual.Renderers);
    }

    /// <summary>
    /// Scales the sword so its longest side is 85% of the giant's height in the first pose frame,
    /// clamped to 0.001..10, then finds the tip. A 2.4 m body and a 1.2 m sword give 2.4 × 0.85 /
    /// 1.2 = 1.7. This runs before the giant is scaled by 27, which the child sword then inherits.
    /// </summary>
    private static void FitSword(Transform hand)
    {
        Giant.PoseTime(0f);
        Bounds giantBounds = VisualBounds(Giant);
        Bounds swordBounds = VisualBounds(Sword);
        float swordLength = Mathf.Max(swordBounds.size.x, Mathf.Max(swordBounds.size.y, swordBounds.size.z));
        float correction = Mathf.Clamp(giantBounds.size.y * 0.85f / Mathf.Max(0.001f, swordLength), 0.001f, 10f);
        Sword.Root.transform.localScale *= correction;
        CacheBladeTip(hand);
        Plugin.Log.LogInfo("Jotunn sword fitted to body: scale correction " + correction.ToString("F3"));
    }

    /// <summary>
    /// Among the six face centres of every sword mesh's bounds, keeps the one farthest from the
    /// hand in world space and stores it in the owning renderer's local space. Equal distances keep
    /// the earlier candidate. The hand and sword must already be posed.
    /// </summary>
    private static void CacheBladeTip(Transform hand)
    {
        BladeTransform = null;
        float farthest = -1f;
        foreach (Renderer renderer in Sword.Renderers)
        {
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            if (!filter || !filter.sharedMesh)
            {
                continue;
            }
            Bounds bounds = filter.sharedMesh.bounds;
            for (int j = 0; j < 3; j++)
            {
                for (int k = -1; k <= 1; k += 2)
                {
                    Vector3 candidate = bounds.center;
                    candidate[j] += bounds.extents[j] * k;
                    float sqrMagnitude = (renderer.transform.TransformPoint(candidate) - hand.position).sqrMagnitude;
                    if (!(sqrMagnitude <= farthest))
                    {
                        farthest = sqrMagnitude;
                        BladeTransform = renderer.transform;
                        BladeTip = candidate;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs every giant frame until the hit, measuring the tip's height above the ground below it.
    /// Once armed, on a frame when the tip moves down, it first casts along the tip's path since
    /// the last frame. Failing that, it asks JotunnMath.BladeContact using the vertical values.
    /// Either one ends the vision through FinishGiant.
    /// </summary>
    private static void CheckBladeContact()
    {
        if (!BladeTransform || GiantHit)
        {
            return;
        }
        Vector3 position = BladeTransform.TransformPoint(BladeTip);
        int mask = LayerMask.GetMask("terrain", "static_solid", "piece");
        // The ray starts 100 m above the tip, so a tip already under the surface still finds the
        // ground; with no hit, the clearance is infinite.
        bool hasGround = Physics.Raycast(position + Vector3.up * 100f, Vector3.down, out var hitInfo, 500f, mask, QueryTriggerInteraction.Ignore);
        float groundClearance = hasGround ? position.y - hitInfo.point.y : float.PositiveInfinity;
        bool movingDown = BladeSampled && position.y < PreviousBlade.y - 0.0001f;
        if (BladeArmed && movingDown)
        {
            Vector3 path = position - PreviousBlade;
            // Sweeping the segment catches fast swings that pass through the ground between two
            // frames.
            if (Physics.Raycast(PreviousBlade, path.normalized, out var sweepHit, path.magnitude, mask, QueryTriggerInteraction.Ignore))
            {
                FinishGiant(sweepHit.point);
            }
            else if (hasGround && JotunnMath.BladeContact(BladeArmed, PreviousBlade.y, position.y, groundClearance))
            {
                FinishGiant(hitInfo.point);
            }
        }
        // Arming happens after the checks, so the frame that arms the blade cannot also strike.
        if (hasGround && groundClearance > 0.3f)
        {
            BladeArmed = true;
        }
        PreviousBlade = position;
        BladeSampled = true;
    }

    /// <summary>
    /// Spawns a giant when its timer is due and none is showing, then poses it, fades it and checks
    /// the blade each frame while it is visible. The giant and sword are built once and reused
    /// until Clear. If the hand bone or the sword cannot be made, both are disposed, and the next
    /// try waits for the new interval.
    /// </summary>
    private static void GiantTick(Player player)
    {
        if (Time.time >= NextGiant && (Giant == null || !Giant.Root.activeSelf))
        {
            // The next try comes after 0.85 to 1.25 times the configured interval, so 60 s gives
            // 51 to 75 s; a failed site search cuts this to 5 s.
            NextGiant = Time.time + ModConfig.F("Jotunn.GiantVisionInterval") * UnityEngine.Random.Range(0.85f, 1.25f);
            if (!Site(player, 40f, 75f, coastal: false, out var point))
            {
                NextGiant = Time.time + 5f;
                return;
            }
            if (Giant == null)
            {
                Giant = HelNativeVisual.Create(ZNetScene.instance ? ZNetScene.instance.GetPrefab("Charred_Melee_Dyrnwyn") : null, "Visual", "Attack Swing Greatsword", Stone);
                if (Giant == null)
                {
                    return;
                }
                Giant.Root.SetActive(false);
                Giant.Root.transform.SetParent(Root.transform, false);
                Transform hand = null;
                // The first transform named Attach.r serves as the sword's hand.
                foreach (Transform bone in Giant.Root.GetComponentsInChildren<Transform>(includeInactive: true))
                {
                    if (bone.name == "Attach.r")
                    {
                        hand = bone;
                        break;
                    }
                }
                Sword = HelNativeVisual.Create(ZNetScene.instance.GetPrefab("charred_dyrnwyn_greatsword_swing"), "attach", null, Stone);
                if (hand && Sword != null)
                {
                    Sword.Root.transform.SetParent(hand, false);
                    Sword.Root.transform.localPosition = Vector3.zero;
                    Sword.Root.transform.localRotation = Quaternion.identity;
                    FitSword(hand);
                }
                else
                {
                    Sword?.Dispose();
                    Sword = null;
                    Giant.Dispose();
                    Giant = null;
                    Plugin.Log.LogWarning("Jotunn vision skipped: native sword attachment unavailable.");
                    return;
                }
            }
            GiantParts = Giant.Renderers.ToArray();
            SwordParts = Sword.Renderers.ToArray();
            // Buried 4 m, turned to face the player on the horizontal plane, and scaled by 27.
            Giant.Root.transform.SetPositionAndRotation(point - Vector3.up * 4f, Quaternion.LookRotation(Vector3.ProjectOnPlane(player.transform.position - point, Vector3.up)));
            Giant.Root.transform.localScale = Vector3.one * 27f;
            GiantBorn = Time.time;
            // Lifetime is the animation played at 0.22 speed plus 9 s, so a 2.2 s clip gives 10 +
            // 9 = 19 s.
            GiantLife = Giant.ClipLength / 0.22f + 9f;
            GiantHit = false;
            BladeSampled = BladeArmed = false;
            Tint(GiantParts, 0f);
            Tint(SwordParts, 0f);
            Giant.Root.SetActive(true);
            Plugin.Log.LogInfo("Jotunn giant vision visible at " + Vector3.Distance(player.transform.position, point).ToString("F0") + " m");
        }
        if (Giant == null || !Giant.Root.activeSelf)
        {
            return;
        }
        float age = Time.time - GiantBorn;
        if (age >= GiantLife)
        {
            Giant.Root.SetActive(false);
            return;
        }
        // Animation time advances at 0.22 of real time and holds the last pose once the clip ends.
        float time = Mathf.Clamp(age, 0f, Giant.ClipLength / 0.22f) * 0.22f;
        Giant.PoseTime(time);
        // Fades in over 2.5 s and out over the last 4 s; 1.25 s after spawning, the factor is
        // smoothstep(0.5) = 0.5.
        float fade = Mathf.SmoothStep(0f, 1f, Mathf.Min(age / 2.5f, (GiantLife - age) / 4f));
        Tint(GiantParts, fade * 0.7f * VisualFxLab.Potency);
        Tint(SwordParts, fade * 0.8f * VisualFxLab.Potency);
        CheckBladeContact();
    }

    /// <summary>
    /// Does nothing until Ensure has built Root, and fires at most once per 0.4 s. It updates
    /// ImpactAt and emits 8 + ratio × 32 particles when heavy or 8 + ratio × 14 otherwise, so ratio
    /// 0.5 heavy gives 24. It plays the hit clip at 0.65 or 0.35 of the audio volume.
    /// </summary>
    internal static void Impact(Vector3 point, float ratio, bool heavy)
    {
        if (!Root || Time.time < NextImpact)
        {
            return;
        }
        NextImpact = Time.time + 0.4f;
        ImpactAt = Time.time;
        if (ImpactDust)
        {
            ImpactDust.transform.position = point;
            ImpactDust.Emit(Mathf.RoundToInt(8f + ratio * (heavy ? 32 : 14)));
        }
        if (HitClip && Sound && ModConfig.B("Visual.EnablePhantomAudio"))
        {
            Sound.transform.position = point;
            Sound.PlayOneShot(HitClip, ModConfig.F("Audio.Volume") * (heavy ? 0.65f : 0.35f));
        }
    }

    /// <summary>
    /// Per-frame entry point. Anything other than a living player in a positive-intensity
    /// JotunnBlood trance clears everything, so no state survives outside the trance. Otherwise it
    /// ensures setup, tracks falls and running, schedules relics and the giant, and updates relic
    /// fades. Any exception clears state and latches Failed.
    /// </summary>
    internal static void Tick(Player player, float intensity)
    {
        if (!player || player.IsDead() || intensity <= 0f || TranceScreenProfile.Current != VikingMushrooms.Model.TranceType.JotunnBlood)
        {
            Clear();
            return;
        }
        try
        {
            if (!Ensure())
            {
                return;
            }
            if (PreviewRequested)
            {
                NextGiant = NextRelic = Time.time;
                PreviewRequested = false;
            }
            // Presence climbs at 0.25 per second toward 1.
            Presence = Mathf.MoveTowards(Presence, 1f, Time.deltaTime * 0.25f);
            JotunnRunes.Tick(player, intensity);
            bool grounded = player.IsOnGround();
            if (!grounded)
            {
                // While airborne the peak height is kept; on landing, a drop over 1.5 m, such as
                // from 12 to 10, triggers a heavy impact scaled by Momentum.
                HighestY = Mathf.Max(HighestY, player.transform.position.y);
            }
            else
            {
                if (!WasGrounded && HighestY - player.transform.position.y > 1.5f)
                {
                    Impact(player.transform.position, Momentum, heavy: true);
                }
                HighestY = player.transform.position.y;
            }
            WasGrounded = grounded;
            // Running dust needs ground contact, a speed above 1 m/s, Momentum above 0.4 and a 0.6
            // s gap; Momentum 1 emits 10 particles.
            if (grounded && player.IsRunning() && player.GetVelocity().sqrMagnitude > 1f && Momentum > 0.4f && Time.time >= NextStep)
            {
                NextStep = Time.time + 0.6f;
                if (Dust)
                {
                    Dust.transform.position = player.transform.position;
                    Dust.Emit(Mathf.RoundToInt(3f + Momentum * 7f));
                }
            }
            if (ModConfig.B("Visual.EnablePhantomSilhouettes"))
            {
                if (Time.time >= NextRelic)
                {
                    // The timer is reset before RelicTick, which may shorten it for a retry.
                    NextRelic = Time.time + ModConfig.F("Jotunn.HallucinationInterval");
                    RelicTick(player);
                }
                GiantTick(player);
            }
            // Turning silhouettes off hides the giant at once; relics are hidden in the loop
            // below.
            if (!ModConfig.B("Visual.EnablePhantomSilhouettes") && Giant != null)
            {
                Giant.Root.SetActive(false);
            }
            foreach (Relic relic in Relics)
            {
                if (relic.Root && relic.Root.activeSelf)
                {
                    float age = Time.time - relic.Born;
                    if (age >= relic.Life || !ModConfig.B("Visual.EnablePhantomSilhouettes"))
                    {
                        relic.Root.SetActive(false);
                    }
                    else
                    {
                        // Each relic fades over 7 s at both ends, peaks at 0.75 and is scaled by
                        // the saturated intensity.
                        Tint(relic.Renderers, Mathf.SmoothStep(0f, 1f, Mathf.Min(age / 7f, (relic.Life - age) / 7f)) * 0.75f * VisualFxLab.Saturated(intensity * 4f));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Clear();
            Failed = true;
            Plugin.Log.LogWarning("Jotunn presentation stopped until reset: " + ex);
        }
    }

    /// <summary>
    /// Runs the aura from the stone material and the current body scale while setup exists in the
    /// JotunnBlood trance; otherwise it clears the aura.
    /// </summary>
    internal static void LateTick()
    {
        if (Root && Stone && TranceScreenProfile.Current == VikingMushrooms.Model.TranceType.JotunnBlood)
        {
            JotunnAura.Tick(Player.m_localPlayer, Stone, BodyScale, Momentum, VisualFxLab.Saturated(VisualFxLab.Intensity * 3f));
        }
        else
        {
            JotunnAura.Clear();
        }
    }

    /// <summary>
    /// Destroys everything Ensure and the ticks created, releases held relic assets and resets
    /// timers and flags, so the next Ensure starts fresh. Every step checks for null, so it also
    /// works when nothing was built. It resets Failed as well, which ends the latched state.
    /// </summary>
    internal static void Clear()
    {
        BladeTransform = null;
        BladeSampled = BladeArmed = false;
        JotunnRunes.Clear();
        JotunnAura.Clear();
        Giant?.Dispose();
        Sword?.Dispose();
        Sword = null;
        Giant = null;
        SwordParts = null;
        GiantParts = null;
        foreach (Relic relic in Relics)
        {
            if (relic.Root)
            {
                relic.Root.SetActive(false);
                UnityEngine.Object.Destroy(relic.Root);
            }
            if (relic.Held)
            {
                relic.Asset.Release();
            }
        }
        Relics.Clear();
        if (Root)
        {
            Root.SetActive(false);
            UnityEngine.Object.Destroy(Root);
        }
        if (Stone)
        {
            UnityEngine.Object.Destroy(Stone);
        }
        Root = null;
        Stone = null;
        GiantSmoke = null;
        ImpactDust = null;
        Dust = null;
        GiantSound = null;
        Sound = null;
        GiantClip = null;
        HitClip = null;
        Failed = false;
        Cursor = 0;
        Presence = 0f;
        ImpactAt = -100f;
        HighestY = NextStep = NextImpact = 0f;
        PreviewRequested = false;
    }
}
