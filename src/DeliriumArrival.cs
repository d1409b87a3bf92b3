/*
 * Plays a timed arrival effect for one food consumption and holds back that food's activation
 * callback until a strike at one second. Begin stores the player, the food prefab name and the
 * callback in static fields, and builds a ring under a shared root object. Tick is called
 * repeatedly: it moves the ring, fires Impact once at one second, runs the callback, then animates
 * the bolts, delayed particle copies and flash. All state is static, so only one arrival exists at
 * a time. Clear is the single teardown path, destroying the root and every created material.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VikingMushrooms.Systems
{
    // One-second arrival after eating: a rainbow ground ring follows the
    // player, then at the one-second point the food's effect is activated
    // together with copied incinerator lightning particles and sounds, five
    // jittered vertical rainbow bolts (three echo layers each) and a short
    // local flash. The activation always fires at the one-second point, even
    // if the particle prefabs are missing.
    internal static class DeliriumArrival
    {
        /// <summary>
        /// Particle copies queued by Impact. Tick emits each one once, when the age reaches its At
        /// time, then removes it.
        /// </summary>
        static readonly List<DelayedParticle> Pending = new List<DelayedParticle>();
        static readonly List<Bolt> Bolts = new List<Bolt>();
        /// <summary>
        /// Materials created for the particle copies. Destroying the root does not destroy them, so
        /// Clear destroys each one.
        /// </summary>
        static readonly List<Material> Owned = new List<Material>();

        sealed class DelayedParticle { internal ParticleSystem System; internal float At; internal int Count; }
        sealed class Bolt
        {
            internal LineRenderer Line;
            internal Color Color;
            /// <summary>
            /// Seconds after the one-second strike before the bolt shows. It also phase-shifts the
            /// bolt's sway.
            /// </summary>
            internal float Delay;
            /// <summary>
            /// Local position under the root. Each tick adds the sway around it.
            /// </summary>
            internal Vector3 Offset;
        }

        static GameObject Root;
        static Player Player;
        /// <summary>
        /// Callback that starts the food's effect. It is nulled once it has run, so it fires at
        /// most once; Clear drops it unrun if Clear happens before the strike.
        /// </summary>
        static Action Activate;
        /// <summary>
        /// Prefab name that Tick matches against the player's foods to decide whether the arrival
        /// is still live.
        /// </summary>
        static string Food;
        static float Born;
        /// <summary>
        /// Set at the strike, so Impact and the callback run only once. Before it the root follows
        /// the player; after it the root stays put.
        /// </summary>
        static bool Impacted;
        static Material Glow;
        static LineRenderer Ring;
        static Light Flash;

        internal static void Begin(Player player, ItemDrop.ItemData item, Action activate)
        {
            // Clearing first means a new meal replaces any running arrival and discards that
            // arrival's pending callback without running it.
            Clear();
            Player = player;
            Food = item.m_dropPrefab.name;
            Activate = activate;
            Born = Time.time;
            if (!ModConfig.B("Visual.EnablePhantomSilhouettes") ||
                ModConfig.F("Visual.HallucinationIntensity") <= 0f)
            {
                // Disabled or zero-intensity visuals activate immediately.
                Activate = null;
                activate();
                // With Player null and no root, Tick takes its early return and does nothing.
                Player = null;
                return;
            }
            Root = new GameObject("VM.Delirio.AstralArrival");
            Root.transform.position = player.transform.position;
            // If no material comes back, no ring is drawn. The root still exists, so the strike
            // and callback still happen at one second.
            Glow = DeliriumParticleMaterial.Create(null, true);
            if (Glow)
            {
                // Starts at 0.4, the same value Tick uses as full strength (fade 1 × 0.4).
                DeliriumParticleMaterial.Fade(Glow, 0.4f);
                // Uses 65 points so the last one repeats the first and closes the circle.
                Ring = Line("Halo", 65, 0.06f);
            }
        }
        /// <summary>
        /// Seven hue keys run from 0 to 1 at evenly spaced times. Hue 0 and hue 1 are both red, so
        /// the band starts and ends on the same color; alpha is constant.
        /// </summary>
        static Gradient Rainbow(float alpha)
        {
            GradientColorKey[] colors = new GradientColorKey[7];
            for (int i = 0; i < 7; i++)
            {
                // For example, i = 3 gives hue 0.5, a cyan placed at time 0.5.
                Color color = Color.HSVToRGB(i / 6f, 0.8f, 1f);
                colors[i] = new GradientColorKey(color, i / 6f);
            }
            Gradient gradient = new Gradient();
            gradient.SetKeys(colors, new[] { new GradientAlphaKey(alpha, 0f), new GradientAlphaKey(alpha, 1f) });
            return gradient;
        }
        static LineRenderer Line(string name, int count, float width)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(Root.transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = Glow;
            // Positions are relative to this child of the root, so moving the root moves the whole
            // shape.
            line.useWorldSpace = false;
            line.positionCount = count;
            line.widthMultiplier = width;
            line.colorGradient = Rainbow(0.8f);
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return line;
        }

        internal static void Tick()
        {
            // Only the local owner that still carries the active food keeps
            // the visual.
            if (!Player)
            {
                // The player is gone or was cleared. Any leftover root or unrun callback is torn
                // down here.
                if (Root || Activate != null) Clear();
                return;
            }
            if (!ModConfig.B("General.Enabled") || Player != Player.m_localPlayer ||
                !Player.IsOwner() || Player.IsDead() || Player.GetHealth() <= 0f)
            {
                // If any of these checks fails before the strike, the callback is dropped unrun.
                Clear();
                return;
            }
            bool active = false;
            foreach (Player.Food food in Player.GetFoods())
            {
                // A matching prefab name with time left means this meal still counts. The
                // null-conditional skips food entries that have no item.
                if (food.m_item?.m_dropPrefab && food.m_item.m_dropPrefab.name == Food &&
                    food.m_time > 0f)
                {
                    active = true;
                    break;
                }
            }
            if (!active) { Clear(); return; }
            try
            {
                // One visual per consumption.
                float age = Time.time - Born;
                // Runs on the first tick at or past one second, so a long frame can push the
                // strike slightly past one second.
                if (!Impacted && age >= 1f)
                {
                    Impacted = true;
                    // Snaps once to the player's current spot; after this the root is no longer
                    // moved.
                    if (Root) Root.transform.position = Player.transform.position;
                    Impact();
                    // The callback is taken and nulled before it is invoked. If it throws, the
                    // catch block finds no callback and does not run it again.
                    Action run = Activate; Activate = null; run?.Invoke();
                }
                // Without a root there is nothing to animate.
                if (!Root) return;
                if (!Impacted) Root.transform.position = Player.transform.position;
                if (Ring)
                {
                    // Before the strike the radius grows at 1 m/s, from 0.4 to 1.4. At the strike
                    // it restarts at 0.4 and grows at 3 m/s, for example to 4.9 at age 2.5.
                    float radius = Impacted
                        ? 0.4f + (age - 1f) * 3f : 0.4f + age;
                    for (int i = 0; i < 65; i++)
                    {
                        // The step is 2π/64, so point 64 lands back on point 0.
                        float angle = i * Mathf.PI * 2f / 64f;
                        Ring.SetPosition(i, new Vector3(
                            Mathf.Cos(angle) * radius, 0.15f, Mathf.Sin(angle) * radius));
                    }
                }
                // One second to arrive, the strike at 1s, then a 2.5s visual
                // falloff.
                float fade = Impacted ? Mathf.Clamp01(1f - (age - 1f) / 2.5f) : 1f;
                // For example, age 2.25 gives fade 0.5 and a material fade of 0.2. From age 3.5
                // on, the fade is 0.
                if (Glow) DeliriumParticleMaterial.Fade(Glow, fade * 0.4f);
                // The flash exists only after Impact.
                if (Flash)
                {
                    // Intensity is 2 at the strike, 1 at age 1.11 and 0 from age 1.22 on.
                    Flash.intensity = Mathf.Max(
                        0f, 1f - (age - 1f) / 0.22f) * 2f;
                }
                // Walking backwards lets RemoveAt drop entries without skipping the next one.
                for (int i = Pending.Count - 1; i >= 0; i--)
                {
                    // Echo 0 entries carry the strike age, so they emit on the same tick as
                    // Impact. Echoes 1 and 2 follow 0.18 s and 0.36 s later.
                    if (age < Pending[i].At) continue;
                    DelayedParticle entry = Pending[i];
                    // The copy was stopped and has no rate or bursts, so this Emit is its only
                    // output: 24 particles for "Sparcs", one otherwise.
                    if (entry.System) { entry.System.Play(); entry.System.Emit(entry.Count); }
                    Pending.RemoveAt(i);
                }
                foreach (Bolt bolt in Bolts)
                {
                    // Each bolt is visible for two seconds after its delay. The last one (bolt 4,
                    // layer 2, delay 0.74) ends at age 3.74.
                    float live = age - 1f - bolt.Delay;
                    bolt.Line.enabled = live >= 0f && live < 2f;
                    if (!bolt.Line.enabled) continue;
                    Color color = bolt.Color;
                    // Alpha eases from full at live 0 to zero at live 2; at live 1 it is half.
                    color.a *= Mathf.SmoothStep(1f, 0f, Mathf.Clamp01(live / 2f));
                    bolt.Line.startColor = bolt.Line.endColor = color;
                    // A slight horizontal sway around the bolt's offset.
                    bolt.Line.transform.localPosition = bolt.Offset +
                        new Vector3(Mathf.Sin(live * 2f + bolt.Delay) * 0.08f, 0f,
                        Mathf.Cos(live * 1.7f + bolt.Delay) * 0.08f);
                }
                // Teardown happens after five seconds, well after the last bolt and the 2.5 s
                // fade.
                if (age > 5f) Clear();
            }
            catch (Exception error)
            {
                // Clear would null the callback, so it is captured first. It still runs after
                // logging, so a failure before the strike does not cancel the food's effect.
                Action run = Activate; Activate = null; Clear();
                Plugin.Log.LogWarning($"Astral arrival visual skipped: {error.Message}");
                run?.Invoke();
            }
        }

        static void Impact()
        {
            if (!Root) return;
            // Copy the incinerator lightning AOE's particle and audio children;
            // no prefab/material/shader is imported or authored.
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("incinerator") : null;
            Incinerator incinerator = prefab ? prefab.GetComponent<Incinerator>() : null;
            // Each step tolerates a missing scene, prefab or component by leaving fx null. In that
            // case only the bolts and flash are built.
            GameObject fx = incinerator ? incinerator.m_lightingAOEs : null;
            if (fx)
            {
                if (ModConfig.B("Visual.EnablePhantomAudio"))
                {
                    foreach (ZSFX source in fx.GetComponentsInChildren<ZSFX>(true))
                    {
                        if (source.m_audioClips.Length == 0) continue;
                        // Each clip source adds its own AudioSource on the root, so these are
                        // destroyed along with it.
                        AudioSource audio = Root.AddComponent<AudioSource>();
                        audio.clip = source.m_audioClips[UnityEngine.Random.Range(0, source.m_audioClips.Length)];
                        // A spatialBlend of 0 makes the sound fully 2D: equally loud wherever the
                        // listener is.
                        audio.spatialBlend = 0f;
                        audio.volume = 0.6f * ModConfig.F("Audio.Volume");
                        audio.Play();
                    }
                }
                int hueIndex = 0;
                foreach (ParticleSystem source in fx.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Only these six named children are copied; everything else in the hierarchy
                    // is skipped.
                    if (source.name != "lightning" && source.name != "Lighting" && source.name != "Lighting_rod" &&
                        source.name != "glow" && source.name != "Sparcs" && source.name != "shockwave_plane") continue;
                    bool vertical = source.name == "lightning" || source.name == "Lighting" || source.name == "Lighting_rod";
                    for (int echo = 0; echo < (vertical ? 3 : 1); echo++)
                    {
                        ParticleSystem copy = HelNativeVisual.CopyParticles(source, Root.transform, false);
                        // Stopped and cleared so that nothing plays until Tick emits the matching
                        // Pending entry.
                        copy.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        // Converts the source's world pose into fx-relative space, so the copy
                        // keeps under the root the layout it had under the effect's own root.
                        copy.transform.localPosition = fx.transform.InverseTransformPoint(source.transform.position);
                        copy.transform.localRotation = Quaternion.Inverse(fx.transform.rotation) * source.transform.rotation;
                        copy.transform.localScale = source.transform.localScale;
                        ParticleSystem.MainModule original = source.main;
                        ParticleSystem.MainModule main = copy.main;
                        // Looping is off, and a speed of 0.6 runs each particle at 60% speed.
                        // Start delay is 0 because emission is manual.
                        main.loop = false; main.simulationSpeed = 0.6f; main.startDelay = 0f;
                        main.startLifetime = original.startLifetime; main.startSpeed = original.startSpeed;
                        main.startSize3D = original.startSize3D;
                        // The per-axis values apply only in 3D mode, so the matching set of values
                        // is copied.
                        if (original.startSize3D)
                        {
                            main.startSizeX = original.startSizeX;
                            main.startSizeY = original.startSizeY;
                            main.startSizeZ = original.startSizeZ;
                        }
                        else main.startSize = original.startSize;
                        main.startRotation3D = original.startRotation3D;
                        if (original.startRotation3D)
                        {
                            main.startRotationX = original.startRotationX;
                            main.startRotationY = original.startRotationY;
                            main.startRotationZ = original.startRotationZ;
                        }
                        else main.startRotation = original.startRotation;
                        main.maxParticles = 64;
                        main.simulationSpace = ParticleSystemSimulationSpace.Local;
                        // Each copy takes the next hue step of 0.17, wrapping past 1; copies 0, 1
                        // and 2 get hues 0, 0.17 and 0.34. The counter also advances for copies
                        // that are destroyed later.
                        Color tint = Color.HSVToRGB((hueIndex++ * 0.17f) % 1f, 0.95f, 1f);
                        tint.a = vertical ? 0.27f : 0.32f;
                        main.startColor = tint;
                        ParticleSystem.ShapeModule shape = copy.shape;
                        ParticleSystem.ShapeModule originalShape = source.shape;
                        shape.enabled = originalShape.enabled;
                        if (originalShape.enabled)
                        {
                            shape.shapeType = originalShape.shapeType;
                            shape.radius = originalShape.radius; shape.angle = originalShape.angle;
                            shape.length = originalShape.length; shape.scale = originalShape.scale;
                            shape.position = originalShape.position; shape.rotation = originalShape.rotation;
                        }
                        ParticleSystem.VelocityOverLifetimeModule velocity = copy.velocityOverLifetime;
                        velocity.enabled = false;
                        ParticleSystem.ColorOverLifetimeModule colorOverLife = copy.colorOverLifetime;
                        colorOverLife.enabled = true;
                        Gradient fade = new Gradient();
                        // Alpha rises from 0 to full over the first 8% of each particle's life,
                        // then fades back to 0 by its end.
                        fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f), new GradientAlphaKey(0f, 1f) });
                        colorOverLife.color = fade;
                        ParticleSystem.EmissionModule emission = copy.emission;
                        // With no continuous rate and no bursts, the Emit call in Tick is the only
                        // source of particles.
                        emission.rateOverTime = 0f; emission.SetBursts(new ParticleSystem.Burst[0]);
                        ParticleSystemRenderer renderer = copy.GetComponent<ParticleSystemRenderer>();
                        ParticleSystemRenderer originalRenderer = source.GetComponent<ParticleSystemRenderer>();
                        renderer.alignment = originalRenderer.alignment;
                        Material activeGlow = DeliriumParticleMaterial.Create(
                            renderer.sharedMaterial, true);
                        // Without a material, the copy is destroyed and gets no Pending entry.
                        if (!activeGlow) { UnityEngine.Object.Destroy(copy.gameObject); continue; }
                        Owned.Add(activeGlow);
                        renderer.sharedMaterial = activeGlow;
                        // Echoes 0, 1 and 2 are offset by -0.4, 0 and 0.4 in x, and by 0, 0.15 and
                        // 0.3 in z.
                        copy.transform.localPosition += new Vector3((echo - 1) * 0.4f, 0f, echo * 0.15f);
                        // At is stored as age since Born, plus 0.18 s per echo.
                        Pending.Add(new DelayedParticle { System = copy, At = (Time.time - Born) + echo * 0.18f, Count = source.name == "Sparcs" ? 24 : 1 });
                    }
                }
            }
            // The bolts need the shared glow material. Without it, only particles, sounds and the
            // flash appear.
            if (Glow)
            {
                // Five jittered vertical bolts, each drawn in three staggered
                // echo layers.
                for (int bolt = 0; bolt < 5; bolt++)
                {
                    Vector3[] points = new Vector3[33];
                    for (int index = 0; index < 33; index++)
                    {
                        // Points are 22/32 = 0.6875 apart upward, reaching 22 at index 32. The
                        // base stays at the origin, and every other point jitters up to 0.28
                        // sideways.
                        float distance = index * 22f / 32f;
                        points[index] = index == 0
                            ? Vector3.zero
                            : new Vector3(UnityEngine.Random.Range(-0.28f, 0.28f), distance,
                                UnityEngine.Random.Range(-0.28f, 0.28f));
                    }
                    // All three layers share the same jittered points, so the echoes trace the
                    // same shape with a different color, width, delay and offset.
                    for (int layer = 0; layer < 3; layer++)
                    {
                        LineRenderer line = Line("AstralBolt." + bolt + ".Echo." + layer, 33, layer == 0 ? 0.12f : 0.18f);
                        line.SetPositions(points);
                        // Stays hidden until Tick's time window for this bolt's delay opens.
                        line.enabled = false;
                        // Hue steps by 0.2 per bolt and 0.11 per layer. Layer 0 is the brighter,
                        // narrower core at alpha 0.42.
                        Color color = Color.HSVToRGB((bolt * 0.2f + layer * 0.11f) % 1f, 0.95f, 1f);
                        color.a = layer == 0 ? 0.42f : 0.19f;
                        // Delays run from 0 to 0.74 s. The bolt x offsets spread from -0.64 to
                        // 0.64 around the root.
                        Bolts.Add(new Bolt { Line = line, Color = color, Delay = bolt * 0.12f + layer * 0.13f,
                            Offset = new Vector3((bolt - 2) * 0.32f + layer * 0.22f, 0f,
                                Mathf.Sin(bolt * 2f) * 0.35f + layer * 0.14f) });
                    }
                }
            }

            GameObject lightObject = new GameObject("AstralFlash");
            lightObject.transform.SetParent(Root.transform, false);
            // Placed 1.5 above the root. Tick sets its intensity each tick from the strike time.
            lightObject.transform.localPosition = Vector3.up * 1.5f;
            Flash = lightObject.AddComponent<Light>();
            Flash.color = new Color(0.7f, 0.8f, 1f); Flash.range = 5f; Flash.shadows = LightShadows.None;
        }

        internal static void Clear()
        {
            Pending.Clear();
            Bolts.Clear();
            // Dropped without running. Callers that must not lose the callback capture it first,
            // as the catch block in Tick does.
            Activate = null;
            Player = null;
            Food = null;
            Impacted = false;
            // Destroying the root takes its ring, bolts, flash and audio sources with it.
            if (Root) UnityEngine.Object.Destroy(Root);
            Root = null;
            Ring = null;
            Flash = null;
            // Runtime materials are not destroyed with the objects that use them, so the glow
            // material and each owned copy are destroyed explicitly.
            if (Glow) UnityEngine.Object.Destroy(Glow);
            Glow = null;
            foreach (Material material in Owned)
                if (material) UnityEngine.Object.Destroy(material);
            Owned.Clear();
        }
    }
}
