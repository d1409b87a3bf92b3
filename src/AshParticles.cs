using System.Collections.Generic;
using UnityEngine;

namespace VikingMushrooms.Systems;

internal sealed class AshParticles
{
    /// <summary>
    /// Copies in creation order; index i here matches Rates[i].
    /// </summary>
    internal readonly List<ParticleSystem> Systems = new List<ParticleSystem>();
    /// <summary>
    /// Base rate-over-time per copy, taken from the source emitter; Strength multiplies these, so
    /// they stay the reference values.
    /// </summary>
    private readonly List<float> Rates = new List<float>();
    /// <summary>
    /// Material clones made by DarkSmoke; nothing else destroys them, so Dispose must.
    /// </summary>
    private readonly List<Material> OwnedMaterials = new List<Material>();
    internal GameObject Root;

    /// <summary>
    /// Returns null for a missing source. Otherwise returns a group whose copies are already
    /// playing, since Copy starts each one.
    /// </summary>
    internal static AshParticles Create(Transform source, Transform parent, int budget, bool world = true)
    {
        if (!source)
        {
            return null;
        }

        AshParticles result = new AshParticles { Root = new GameObject("VM.Ash.Native." + source.name) };
        result.Root.transform.SetParent(parent, false);
        result.Root.transform.rotation = source.rotation;
        // The root takes the source's world rotation and scale, so the relative offsets set below
        // reproduce the effect's layout around the root.
        result.Root.transform.localScale = source.lossyScale;
        // The root is moved to the player rather than to the source. With no local player it stays
        // at the parent's origin, because SetParent with false keeps its zero local position.
        if (Player.m_localPlayer)
        {
            result.Root.transform.position = Player.m_localPlayer.transform.position;
        }

        ParticleSystem[] sources = source.GetComponentsInChildren<ParticleSystem>(true);
        // Each emitter's share of the budget, never below 16. For example, budget 300 over 4
        // emitters gives 75; budget 100 over 10 gives 10, which is raised to 16. With no emitters,
        // the divisor becomes 1.
        int each = Mathf.Max(16, budget / Mathf.Max(1, sources.Length));
        foreach (ParticleSystem item in sources)
        {
            bool active = true;
            // Checks activeSelf from the emitter up to, but not including, the source. An emitter
            // on the source itself is always kept, while one with any inactive object in between
            // is skipped.
            for (Transform transform = item.transform; transform && transform != source; transform = transform.parent)
            {
                if (!transform.gameObject.activeSelf)
                {
                    active = false;
                    break;
                }
            }

            if (!active)
            {
                continue;
            }

            ParticleSystem copy = Copy(item, result.Root.transform, each, world);
            // Offset and rotation are taken relative to the source, so under the root the copy
            // sits where the original sat under the source.
            copy.transform.localPosition = source.InverseTransformPoint(item.transform.position);
            copy.transform.localRotation = Quaternion.Inverse(source.rotation) * item.transform.rotation;
            Vector3 sourceScale = source.lossyScale;
            Vector3 scale = item.transform.lossyScale;
            // In Local scaling mode the emitter's own local scale is used. Otherwise the world
            // scale is divided by the source's per axis; for example, item (1,4,2) over source
            // (2,2,2) gives (0.5,2,1).
            copy.transform.localScale = item.main.scalingMode == ParticleSystemScalingMode.Local
                ? item.transform.localScale
                : new Vector3(scale.x / sourceScale.x, scale.y / sourceScale.y, scale.z / sourceScale.z);
            result.Systems.Add(copy);
            // Added only for kept emitters, which keeps Rates the same length as Systems.
            result.Rates.Add(item.emission.rateOverTimeMultiplier);
        }

        return result;
    }

    /// <summary>
    /// Changes only the stored base rates, so nothing is visible until the next Strength call.
    /// Because copies carry their source emitter's name, onlyName picks emitters by that name, and
    /// calls compound: 0.5 twice leaves a quarter.
    /// </summary>
    internal void ScaleEmission(float multiplier, string onlyName = null)
    {
        for (int index = 0; index < Rates.Count; index++)
        {
            if (onlyName == null || Systems[index].name == onlyName)
            {
                Rates[index] *= multiplier;
            }
        }
    }

    internal void Strength(float value, bool black = false)
    {
        // Strength is held between 0 and 2. For example, base 20 with value 1.5 emits 30; value 3
        // is clamped to 2 and emits 40.
        value = Mathf.Clamp(value, 0f, 2f);
        for (int index = 0; index < Systems.Count; index++)
        {
            ParticleSystem item = Systems[index];
            if (!item)
            {
                continue;
            }

            ParticleSystem.EmissionModule emission = item.emission;
            emission.rateOverTimeMultiplier = Rates[index] * value;
            // Replaces the copied start colour with a near-black one. Alpha follows value up to 1,
            // so 0.5 gives 0.44 and anything from 1 up gives 0.88. A later call without black
            // leaves this colour in place.
            if (black)
            {
                ParticleSystem.MainModule main = item.main;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.025f, 0.022f, 0.020f, 0.88f * Mathf.Clamp01(value)));
            }
        }
    }

    internal void PlayBurst()
    {
        foreach (ParticleSystem item in Systems)
        {
            // Clearing before playing makes every call restart from empty, so start delays and
            // bursts run again instead of adding to live particles.
            item.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            item.Play(false);
        }
    }

    internal void Stop()
    {
        foreach (ParticleSystem item in Systems)
        {
            // StopEmittingAndClear removes live particles at once rather than letting them fade
            // out.
            item.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    internal void DarkSmoke()
    {
        foreach (ParticleSystem item in Systems)
        {
            ParticleSystemRenderer renderer = item.GetComponent<ParticleSystemRenderer>();
            // Until this runs, copies share the source emitter's materials, which is why each one
            // is cloned below before being tinted.
            Material[] materials = renderer.sharedMaterials;
            for (int index = 0; index < materials.Length; index++)
            {
                if (!materials[index])
                {
                    continue;
                }

                // HideAndDontSave keeps the clone out of the scene and out of saving, so only
                // Dispose releases it. Calling DarkSmoke again clones the clones and adds more
                // entries.
                Material owned = new Material(materials[index]) { hideFlags = HideFlags.HideAndDontSave };
                OwnedMaterials.Add(owned);
                materials[index] = owned;
                // Only colour properties the shader actually has are set, so shaders lacking one
                // of these names are left as they are.
                foreach (string property in new[] { "_Color", "_TintColor" })
                {
                    if (!owned.HasProperty(property))
                    {
                        continue;
                    }

                    owned.SetColor(property, new Color(0.035f, 0.030f, 0.027f, 1f));
                }

                if (owned.HasProperty("_EmissionColor"))
                {
                    owned.SetColor("_EmissionColor", Color.black);
                }
            }

            // The edits were made to a local array; assigning it back is what puts the clones on
            // the renderer.
            renderer.sharedMaterials = materials;
        }
    }

    internal void Dispose()
    {
        if (Root)
        {
            // Destroy takes effect at the end of the frame, so deactivating first hides the copies
            // immediately. Destroying the root also destroys every copy under it.
            Root.SetActive(false);
            Object.Destroy(Root);
        }

        foreach (Material material in OwnedMaterials)
        {
            if (material)
            {
                Object.Destroy(material);
            }
        }

        OwnedMaterials.Clear();
        Systems.Clear();
    }

    /// <summary>
    /// Builds a fresh emitter by copying module settings one by one rather than cloning the source
    /// object. The copy never stops or destroys itself when finished, and its particle count is
    /// capped at budget.
    /// </summary>
    internal static ParticleSystem Copy(ParticleSystem source, Transform parent, int budget, bool world)
    {
        // The name is kept so ScaleEmission can find copies by their source emitter's name.
        GameObject go = new GameObject(source.name)
        {
            layer = source.gameObject.layer
        };
        go.transform.SetParent(parent, false);
        ParticleSystem copy = go.AddComponent<ParticleSystem>();
        // Stopping first lets the main-module settings below, such as duration, be changed, since
        // Unity rejects them on a playing system.
        copy.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule m = source.main;
        ParticleSystem.MainModule main = copy.main;
        main.duration = m.duration;
        main.loop = m.loop;
        main.prewarm = m.prewarm;
        main.startDelay = m.startDelay;
        main.startLifetime = m.startLifetime;
        main.startSpeed = m.startSpeed;
        main.startSize3D = m.startSize3D;
        // Per-axis size and rotation curves are copied only when the source uses them; otherwise
        // the single curve is used.
        if (m.startSize3D)
        {
            main.startSizeX = m.startSizeX;
            main.startSizeY = m.startSizeY;
            main.startSizeZ = m.startSizeZ;
        }
        else
        {
            main.startSize = m.startSize;
        }

        main.startRotation3D = m.startRotation3D;
        if (m.startRotation3D)
        {
            main.startRotationX = m.startRotationX;
            main.startRotationY = m.startRotationY;
            main.startRotationZ = m.startRotationZ;
        }
        else
        {
            main.startRotation = m.startRotation;
        }

        main.startColor = m.startColor;
        main.gravityModifier = m.gravityModifier;
        main.simulationSpeed = m.simulationSpeed;
        // World space lets particles already emitted stay where they were born as the root moves;
        // Local makes them follow it.
        main.simulationSpace = world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
        main.scalingMode = m.scalingMode;
        // The copy is started explicitly at the end, so it is not also started on awake.
        main.playOnAwake = false;
        main.maxParticles = Mathf.Min(m.maxParticles, budget);
        // With no stop action, a finished copy stays alive and can be restarted by PlayBurst.
        main.stopAction = ParticleSystemStopAction.None;

        ParticleSystem.EmissionModule sourceEmission = source.emission;
        ParticleSystem.EmissionModule emission = copy.emission;
        emission.enabled = sourceEmission.enabled;
        emission.rateOverTime = sourceEmission.rateOverTime;
        emission.rateOverDistance = sourceEmission.rateOverDistance;
        ParticleSystem.Burst[] bursts = new ParticleSystem.Burst[sourceEmission.burstCount];
        sourceEmission.GetBursts(bursts);
        for (int index = 0; index < bursts.Length; index++)
        {
            ParticleSystem.Burst burst = bursts[index];
            // Each burst's count becomes a constant: the curve's maximum, capped at budget. For
            // example, a random 0–200 burst with budget 50 always emits 50.
            burst.count = new ParticleSystem.MinMaxCurve(Mathf.Min(budget, burst.count.constantMax));
            bursts[index] = burst;
        }

        emission.SetBursts(bursts);

        ParticleSystem.ShapeModule s = source.shape;
        ParticleSystem.ShapeModule shape = copy.shape;
        shape.enabled = s.enabled;
        shape.shapeType = s.shapeType;
        shape.angle = s.angle;
        shape.radius = s.radius;
        shape.radiusThickness = s.radiusThickness;
        shape.arc = s.arc;
        shape.length = s.length;
        shape.position = s.position;
        shape.rotation = s.rotation;
        shape.scale = s.scale;
        shape.mesh = s.mesh;
        shape.randomDirectionAmount = s.randomDirectionAmount;
        shape.sphericalDirectionAmount = s.sphericalDirectionAmount;
        shape.randomPositionAmount = s.randomPositionAmount;
        shape.alignToDirection = s.alignToDirection;
        // The copy carries no mesh renderer reference for these shape types, so it falls back to a
        // fixed box shape.
        if (s.shapeType == ParticleSystemShapeType.MeshRenderer || s.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer)
        {
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(0.5f, 1.2f, 0.35f);
        }

        ParticleSystem.VelocityOverLifetimeModule v = source.velocityOverLifetime;
        ParticleSystem.VelocityOverLifetimeModule velocity = copy.velocityOverLifetime;
        velocity.enabled = v.enabled;
        velocity.space = v.space;
        velocity.x = v.x;
        velocity.y = v.y;
        velocity.z = v.z;
        velocity.orbitalX = v.orbitalX;
        velocity.orbitalY = v.orbitalY;
        velocity.orbitalZ = v.orbitalZ;
        velocity.radial = v.radial;
        velocity.speedModifier = v.speedModifier;

        ParticleSystem.ForceOverLifetimeModule f = source.forceOverLifetime;
        ParticleSystem.ForceOverLifetimeModule force = copy.forceOverLifetime;
        force.enabled = f.enabled;
        force.space = f.space;
        force.x = f.x;
        force.y = f.y;
        force.z = f.z;
        force.randomized = f.randomized;

        ParticleSystem.ColorOverLifetimeModule c = source.colorOverLifetime;
        ParticleSystem.ColorOverLifetimeModule color = copy.colorOverLifetime;
        color.enabled = c.enabled;
        color.color = c.color;

        ParticleSystem.SizeOverLifetimeModule sz = source.sizeOverLifetime;
        ParticleSystem.SizeOverLifetimeModule size = copy.sizeOverLifetime;
        size.enabled = sz.enabled;
        size.separateAxes = sz.separateAxes;
        size.x = sz.x;
        size.y = sz.y;
        size.z = sz.z;

        ParticleSystem.RotationOverLifetimeModule r = source.rotationOverLifetime;
        ParticleSystem.RotationOverLifetimeModule rotation = copy.rotationOverLifetime;
        rotation.enabled = r.enabled;
        rotation.separateAxes = r.separateAxes;
        rotation.x = r.x;
        rotation.y = r.y;
        rotation.z = r.z;

        ParticleSystem.NoiseModule n = source.noise;
        ParticleSystem.NoiseModule noise = copy.noise;
        noise.enabled = n.enabled;
        noise.separateAxes = n.separateAxes;
        noise.strengthX = n.strengthX;
        noise.strengthY = n.strengthY;
        noise.strengthZ = n.strengthZ;
        noise.frequency = n.frequency;
        noise.scrollSpeed = n.scrollSpeed;
        noise.damping = n.damping;
        noise.octaveCount = n.octaveCount;
        noise.octaveMultiplier = n.octaveMultiplier;
        noise.octaveScale = n.octaveScale;
        noise.quality = n.quality;

        ParticleSystem.LimitVelocityOverLifetimeModule l = source.limitVelocityOverLifetime;
        ParticleSystem.LimitVelocityOverLifetimeModule limit = copy.limitVelocityOverLifetime;
        limit.enabled = l.enabled;
        limit.separateAxes = l.separateAxes;
        limit.limitX = l.limitX;
        limit.limitY = l.limitY;
        limit.limitZ = l.limitZ;
        limit.dampen = l.dampen;
        limit.drag = l.drag;
        limit.space = l.space;

        ParticleSystem.TextureSheetAnimationModule t = source.textureSheetAnimation;
        ParticleSystem.TextureSheetAnimationModule texture = copy.textureSheetAnimation;
        texture.enabled = t.enabled;
        texture.mode = t.mode;
        // Grid mode copies tile and frame settings; otherwise each sprite is added to the copy in
        // the same order.
        if (t.mode == ParticleSystemAnimationMode.Grid)
        {
            texture.numTilesX = t.numTilesX;
            texture.numTilesY = t.numTilesY;
            texture.animation = t.animation;
            texture.frameOverTime = t.frameOverTime;
            texture.startFrame = t.startFrame;
            texture.cycleCount = t.cycleCount;
            texture.rowIndex = t.rowIndex;
        }
        else
        {
            for (int index = 0; index < t.spriteCount; index++)
            {
                texture.AddSprite(t.GetSprite(index));
            }
        }

        ParticleSystem.CustomDataModule sourceCustom = source.customData;
        ParticleSystem.CustomDataModule custom = copy.customData;
        custom.enabled = sourceCustom.enabled;
        foreach (ParticleSystemCustomData stream in new[] { ParticleSystemCustomData.Custom1, ParticleSystemCustomData.Custom2 })
        {
            // The mode is always copied. Values carry over only for Color, and for Vector with
            // each of its components; other modes keep just the mode.
            ParticleSystemCustomDataMode mode = sourceCustom.GetMode(stream);
            custom.SetMode(stream, mode);
            if (mode == ParticleSystemCustomDataMode.Color)
            {
                custom.SetColor(stream, sourceCustom.GetColor(stream));
            }

            if (mode == ParticleSystemCustomDataMode.Vector)
            {
                int components = sourceCustom.GetVectorComponentCount(stream);
                custom.SetVectorComponentCount(stream, components);
                for (int index = 0; index < components; index++)
                {
                    custom.SetVector(stream, index, sourceCustom.GetVector(stream, index));
                }
            }
        }

        // Adding a ParticleSystem also adds this renderer, so it exists even when the source has
        // none; in that case it keeps default settings.
        ParticleSystemRenderer copyRenderer = copy.GetComponent<ParticleSystemRenderer>();
        ParticleSystemRenderer sourceRenderer = source.GetComponent<ParticleSystemRenderer>();
        if (sourceRenderer)
        {
            // The source's materials are shared, not cloned; DarkSmoke is what swaps in private
            // copies.
            copyRenderer.sharedMaterials = sourceRenderer.sharedMaterials;
            copyRenderer.renderMode = sourceRenderer.renderMode;
            if (sourceRenderer.renderMode == ParticleSystemRenderMode.Mesh)
            {
                copyRenderer.mesh = sourceRenderer.mesh;
            }

            copyRenderer.alignment = sourceRenderer.alignment;
            copyRenderer.pivot = sourceRenderer.pivot;
            copyRenderer.lengthScale = sourceRenderer.lengthScale;
            copyRenderer.velocityScale = sourceRenderer.velocityScale;
            copyRenderer.normalDirection = sourceRenderer.normalDirection;
            copyRenderer.minParticleSize = sourceRenderer.minParticleSize;
            copyRenderer.maxParticleSize = sourceRenderer.maxParticleSize;
            copyRenderer.sortMode = sourceRenderer.sortMode;
            copyRenderer.sortingFudge = sourceRenderer.sortingFudge;
            List<ParticleSystemVertexStream> streams = new List<ParticleSystemVertexStream>();
            sourceRenderer.GetActiveVertexStreams(streams);
            // The same vertex streams are copied so the shared materials receive the per-particle
            // data they were set up with.
            copyRenderer.SetActiveVertexStreams(streams);
        }

        // Shadows are turned off on every copy, whatever the source used.
        copyRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        copyRenderer.receiveShadows = false;

        // Collision, triggers, sub-emitters and lights are never copied and are disabled outright,
        // so the copy only emits and draws particles.
        ParticleSystem.CollisionModule disabledCollision = copy.collision;
        disabledCollision.enabled = false;
        ParticleSystem.TriggerModule disabledTrigger = copy.trigger;
        disabledTrigger.enabled = false;
        ParticleSystem.SubEmittersModule disabledSubEmitters = copy.subEmitters;
        disabledSubEmitters.enabled = false;
        ParticleSystem.LightsModule disabledLights = copy.lights;
        disabledLights.enabled = false;

        copy.Play(false);
        return copy;
    }
}
