/*
 * Adds blood-red particle effects and a red light to the player's held items or hands. The effects
 * are rebuilt whenever the equipped instances or the current weapon change. Tick is meant to be
 * called repeatedly with the player. It is throttled to one check every 0.35 seconds and compares
 * the current equipment with cached references; if anything changed, it clears and rebuilds.
 * Attach builds each effect root by cloning two named particle systems from a cached source prefab
 * and reconfiguring them. AttachFitted calls Attach once per visible mesh and splits emission and
 * light across those meshes. Clear destroys every root recorded in the shared Roots list.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace VikingMushrooms.Systems;

internal static class BerserkBloodWeapons
{
    /// <summary>
    /// Reflection handles for non-public fields: the right and left instantiated item objects on
    /// VisEquipment, and the left item data on Humanoid.
    /// </summary>
    static readonly FieldInfo Right = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
    static readonly FieldInfo Left = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
    static readonly FieldInfo LeftItem = AccessTools.Field(typeof(Humanoid), "m_leftItem");
    /// <summary>
    /// Every effect root created by Attach is recorded here so that Clear can destroy them all,
    /// including roots parented deep inside item objects.
    /// </summary>
    static readonly List<GameObject> Roots = new();
    /// <summary>
    /// The equipment seen on the last rebuild, plus the cached source prefab that the particle
    /// systems are cloned from.
    /// </summary>
    static GameObject LastRight, LastLeft, Source;
    /// <summary>
    /// Time before which Tick skips all work.
    /// </summary>
    static float Next;
    static ItemDrop.ItemData LastWeapon;
    /// <summary>
    /// Resetting Next to 0 lets the following Tick run at once; roots that are already destroyed
    /// are skipped by the truthiness check.
    /// </summary>
    internal static void Clear() { foreach (var r in Roots) if (r) Object.Destroy(r); Roots.Clear(); LastLeft = null; LastRight = null; LastWeapon = null; Next = 0; }
    internal static void Tick(Player player)
    {
        // Throttle: equipment is inspected at most once per 0.35 seconds.
        if (Time.time < Next) return;
        Next = Time.time + 0.35f;
        var v = player.GetComponent<VisEquipment>();
        if (!v)
            return;
        var right = Right.GetValue(v) as GameObject;
        var left = Left.GetValue(v) as GameObject;
        var weapon = player.GetCurrentWeapon();
        // No rebuild is needed when the same instances and weapon are present and every root still
        // exists and is active in the hierarchy. A destroyed or hidden root, or an empty Roots
        // list, forces a rebuild.
        if (right == LastRight && left == LastLeft && weapon == LastWeapon && Roots.Count > 0 &&
            Roots.TrueForAll(root => root && root.activeInHierarchy))
            return;
        Clear();
        // Clear zeroed Next, so the throttle is set again after clearing.
        Next = Time.time + 0.35f;
        LastRight = right;
        LastLeft = left;
        LastWeapon = weapon;
        // With no current weapon the effects stay cleared, but the cache still records this state
        // so the check above can match it.
        if (weapon == null)
            return;
        // The prefab lookup is retried on every rebuild until ObjectDB exists and returns it.
        if (!Source && ObjectDB.instance)
            Source = ObjectDB.instance.GetItemPrefab("SwordNiedhoggBlood");
        if (!Source)
            return;
        // NeedsSurfaceFit is true whenever the item object exists, so this branch runs whenever
        // either hand has an item instance. The fist branch below runs only when both instances
        // are missing.
        if (NeedsSurfaceFit(weapon, right) || NeedsSurfaceFit(weapon, left))
        {
            if (right)
                AttachFitted(right, weapon);
            // The left item gets effects only when it is not a shield or torch.
            if (LeftItem.GetValue(player) is ItemDrop.ItemData leftWeapon && left &&
                leftWeapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield &&
                leftWeapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
                AttachFitted(left, leftWeapon);
        }
        else if (weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || weapon.m_shared.m_skillType == Skills.SkillType.Unarmed)
        {
            // Fist mode attaches directly to the hand bones, using their position and forward
            // direction and a short default length.
            if (v.m_rightHand) Attach(v.m_rightHand.gameObject, v.m_rightHand, true);
            if (v.m_leftHand) Attach(v.m_leftHand.gameObject, v.m_leftHand, true);
        }
        else
        {
            if (right) Attach(right, v.m_rightHand, false);
            // In this path the left instance gets effects only for left-held two-handed weapons.
            if (left && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) Attach(left, v.m_leftHand, false);
        }
    }
    static bool NeedsSurfaceFit(ItemDrop.ItemData weapon, GameObject item) => item != null;
    /// <summary>
    /// Collects up to 8 visible renderers that have a mesh and builds one effect per renderer. Each
    /// effect receives the total count, so per-surface emission and glow are divided and the total
    /// stays roughly constant.
    /// </summary>
    static void AttachFitted(GameObject item, ItemDrop.ItemData data)
    {
        var surfaces = new List<Renderer>();
        foreach (var renderer in item.GetComponentsInChildren<Renderer>())
        {
            // Disabled, force-hidden or inactive renderers are skipped so that effects do not
            // appear on hidden parts.
            if (!renderer.enabled || renderer.forceRenderingOff || !renderer.gameObject.activeInHierarchy)
                continue;
            if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh)
                surfaces.Add(renderer);
            else if (renderer is MeshRenderer && renderer.GetComponent<MeshFilter>()?.sharedMesh)
                surfaces.Add(renderer);
            if (surfaces.Count >= 8)
                break;
        }
        foreach (var surface in surfaces)
            Attach(item, null, false, surface, surfaces.Count, data);
    }
    static void Attach(GameObject item, Transform grip, bool fist, Renderer fittedSurface = null, int surfaceCount = 1, ItemDrop.ItemData data = null)
    {
        // By default the surface is the mesh renderer with the largest world bounds diagonal
        // (squared) among the item's renderers.
        Renderer surface = null;
        float best = 0;
        foreach (var r in item.GetComponentsInChildren<Renderer>())
            if (r is MeshRenderer or SkinnedMeshRenderer)
            {
                float size = r.bounds.size.sqrMagnitude;
                if (size > best) { best = size; surface = r; }
            }
        if (fittedSurface) { surface = fittedSurface; best = fittedSurface.bounds.size.sqrMagnitude; }
        // Non-fist effects need a surface with non-trivial bounds; hands are allowed without one.
        if (!fist && (!surface || best < 0.0001f)) return;
        var root = new GameObject("VM.Berserk.BloodWeapon");
        // The root stays inactive while its children are cloned and configured, and is switched on
        // at the end.
        root.SetActive(false);
        root.transform.SetParent(item.transform, false);
        Roots.Add(root);
        root.transform.position = grip ? grip.position : item.transform.position;
        // The default length applies to fists. Weapons replace it with a value measured from the
        // surface.
        float length = 0.16f;
        var direction = grip ? grip.forward : item.transform.forward;
        if (!fist)
        {
            var localBounds = surface.localBounds;
            var extents = localBounds.extents;
            // Picks the local axis with the largest extent; ties prefer x, then y. For extents
            // (0.05, 0.6, 0.05), the axis is up and half is 0.6.
            var axis = extents.x >= extents.y && extents.x >= extents.z ? Vector3.right : extents.y >= extents.z ? Vector3.up : Vector3.forward;
            var half = Mathf.Max(extents.x, Mathf.Max(extents.y, extents.z));
            var a = surface.transform.TransformPoint(localBounds.center + axis * half);
            var b = surface.transform.TransformPoint(localBounds.center - axis * half);
            // Of the two ends of that axis, the end farther from the root is taken. Subtracting
            // the root position turns it into a direction from the grip toward that end.
            direction = (a - root.transform.position).sqrMagnitude > (b - root.transform.position).sqrMagnitude ? a : b;
            // The length is clamped to the 0.25–2.5 range: a measured 3.0 becomes 2.5 and 0.1
            // becomes 0.25.
            direction -= root.transform.position; length = Mathf.Clamp(direction.magnitude, 0.25f, 2.5f);
        }
        if (direction.sqrMagnitude > 0.0001f) root.transform.rotation = Quaternion.LookRotation(direction);
        if (fittedSurface)
        {
            // Fitted effects follow the surface's own transform exactly, with an identity local
            // pose.
            root.transform.SetParent(fittedSurface.transform, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one;
        }
        var geometry = fittedSurface ? WeaponEmissionGeometry.Create(root, fittedSurface, data) : null;
        // If fitted emission geometry cannot be created, the root is removed from Roots and
        // destroyed, and no effect is built for that surface.
        if (fittedSurface && !geometry)
        {
            Roots.Remove(root);
            Object.Destroy(root);
            return;
        }
        int copied = 0;
        foreach (var source in Source.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (source.name == "Swirls" || source.name == "blood drip")
            {
                // At most two matching systems are cloned. The third match sees copied at 2 and
                // stops the loop.
                if (copied++ >= 2)
                    break;
                if (fittedSurface && source.name == "Swirls")
                    root.AddComponent<BerserkWeaponSpiral>().Initialize(geometry, fittedSurface, source.GetComponent<ParticleSystemRenderer>().sharedMaterial, data);
                var copy = Object.Instantiate(source, root.transform, false);
                foreach (var script in copy.GetComponentsInChildren<Component>(true))
                    if (script && script is not Transform && script is not ParticleSystem && script is not ParticleSystemRenderer)
                        Object.DestroyImmediate(script);
                copy.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = Quaternion.identity;
                copy.transform.localScale = Vector3.one;
                var main = copy.main;
                main.loop = true;
                main.playOnAwake = false;
                main.maxParticles = 24;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                bool swirl = source.name == "Swirls";
                main.startLifetime = 1f;
                main.startSpeed = 0f;
                main.startSize3D = false;
                main.startSize = swirl ? new ParticleSystem.MinMaxCurve(0.07f, 0.1f) : new ParticleSystem.MinMaxCurve(0.025f, 0.045f);
                // The red channel is above 1, which gives an over-bright red.
                main.startColor = new Color(1.8f, 0.018f, 0.06f, 0.9f);
                var emission = copy.emission;
                emission.enabled = true;
                emission.rateOverTime = swirl ? 16 : 5;
                emission.rateOverDistance = 0;
                var colorOverLifetime = copy.colorOverLifetime;
                colorOverLifetime.enabled = true;
                var gradient = new Gradient();
                // Alpha fades in over the first 12% of a particle's life, holds until 70%, then
                // fades out.
                gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                    new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.12f), new GradientAlphaKey(1, 0.7f), new GradientAlphaKey(0, 1) });
                colorOverLifetime.color = gradient;
                var colorBySpeed = copy.colorBySpeed;
                colorBySpeed.enabled = false;
                var shape = copy.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = fist ? 0.075f : 0.055f;
                shape.position = Vector3.zero;
                shape.rotation = Vector3.zero;
                shape.scale = Vector3.one;
                var velocity = copy.velocityOverLifetime;
                velocity.enabled = false;
                velocity.space = ParticleSystemSimulationSpace.Local;
                velocity.x = velocity.y = new ParticleSystem.MinMaxCurve(0);
                // With a lifetime of 1 second, particles travel about 85% of the length along the
                // root's forward axis. A length of 1.2 gives 1.02 units per second, while the
                // orbital speed of 3 makes them circle that axis.
                velocity.z = new ParticleSystem.MinMaxCurve(length * 0.85f);
                velocity.orbitalX = velocity.orbitalY = new ParticleSystem.MinMaxCurve(0);
                velocity.orbitalZ = new ParticleSystem.MinMaxCurve(3);
                velocity.orbitalOffsetX = velocity.orbitalOffsetY = velocity.orbitalOffsetZ = new ParticleSystem.MinMaxCurve(0);
                velocity.radial = new ParticleSystem.MinMaxCurve(0);
                velocity.speedModifier = new ParticleSystem.MinMaxCurve(1);
                velocity.enabled = true;
                if (fittedSurface)
                {
                    main.scalingMode = ParticleSystemScalingMode.Shape;
                    main.maxParticles = 32;
                    emission.SetBursts(new ParticleSystem.Burst[0]);
                    // The emission rate is split across the surfaces. With 4 surfaces, each swirl
                    // emits 8 per second and each drip 2.5, so the totals stay at 32 and 10.
                    emission.rateOverTime = (swirl ? 32f : 10f) / Mathf.Max(1, surfaceCount);
                    shape.useMeshColors = false;
                    shape.useMeshMaterialIndex = false;
                    shape.texture = null;
                    shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
                    shape.meshSpawnMode = ParticleSystemShapeMultiModeValue.Random;
                    shape.normalOffset = 0;
                    shape.randomPositionAmount = 0;
                    shape.randomDirectionAmount = 0;
                    shape.sphericalDirectionAmount = 0;
                    shape.alignToDirection = false;
                    geometry.Bind(copy);
                    // Fitted particles drift slowly outward at their start speed instead of
                    // following the orbital path.
                    velocity.enabled = false;
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.015f, 0.035f);
                }
                var noise = copy.noise;
                // Noise is only softened when the source system already had it enabled.
                if (noise.enabled) { noise.strength = 0.012f; noise.frequency = 0.5f; }
                var inheritVelocity = copy.inheritVelocity;
                inheritVelocity.enabled = false;
                var trail = copy.trails;
                if (fittedSurface && swirl) trail.enabled = true;
                if (trail.enabled) { trail.widthOverTrail = 0.8f; trail.lifetime = 0.35f; }
                var renderer = copy.GetComponent<ParticleSystemRenderer>();
                renderer.enabled = true;
                renderer.minParticleSize = 0.002f;
                // Trails forced on for fitted swirls reuse the particle material when the clone
                // has no trail material.
                if (fittedSurface && swirl && !renderer.trailMaterial) renderer.trailMaterial = renderer.sharedMaterial;
                var collision = copy.collision;
                collision.enabled = false;
                var trigger = copy.trigger;
                trigger.enabled = false;
                var subEmitters = copy.subEmitters;
                subEmitters.enabled = false;
                var external = copy.externalForces;
                external.enabled = false;
                copy.gameObject.SetActive(true);
            }
        }
        var glow = new GameObject("BloodGlow");
        glow.transform.SetParent(root.transform, false);
        // The glow sits 40% of the way along the effect: a fist length of 0.16 puts it 0.064
        // forward.
        glow.transform.localPosition = Vector3.forward * length * 0.4f;
        var light = glow.AddComponent<Light>();
        light.color = new Color(1f, 0.015f, 0.025f);
        light.intensity = 0.65f;
        light.range = 1.5f;
        light.shadows = LightShadows.None;
        // For fitted surfaces the glow moves to the surface's bounds centre, and its intensity is
        // split: 4 surfaces give 0.1625 each.
        if (fittedSurface) { glow.transform.position = fittedSurface.bounds.center; light.intensity = 0.65f / Mathf.Max(1, surfaceCount); }
        WeaponFxAdjustment.Attach(root, data, "Berserk");
        root.SetActive(true);
        // Each system is started explicitly because playOnAwake was turned off on every clone.
        foreach (var system in root.GetComponentsInChildren<ParticleSystem>()) system.Play();
    }
}
