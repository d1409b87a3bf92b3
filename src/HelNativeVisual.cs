/*
 * Builds a render-only copy of a prefab branch and drives its pose by hand for a preview. Create
 * mirrors the transform tree, then copies skinned and plain meshes and, for the "Ghost" prefab,
 * selected particle systems; a source-to-copy transform map links each original part to its copy.
 * Every Play method tears down the current PlayableGraph and builds a new one in Manual update
 * mode on an Animator attached to the copy. After that, the graph moves only when
 * AdvanceAnimation, Animate or PoseTime calls Evaluate. Dispose releases the graph, the copied
 * hierarchy and every material made for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.Rendering;

namespace VikingMushrooms.Systems;

internal sealed class HelNativeVisual
{
    /// <summary>
    /// Parent of the whole copied hierarchy, which Dispose deactivates and destroys.
    /// </summary>
    internal GameObject Root;
    internal readonly List<Renderer> Renderers = new();
    internal readonly List<ParticleSystem> Particles = new();
    /// <summary>
    /// Materials returned by the nativeMaterial callback in Create, held here only so Dispose can
    /// destroy them.
    /// </summary>
    private readonly List<Material> OwnedMaterials = new();
    private PlayableGraph Graph;
    /// <summary>
    /// When true, AdvanceAnimation stops PlaybackTime at ClipLength instead of letting it grow
    /// without limit.
    /// </summary>
    private bool AttackClip;
    /// <summary>
    /// Animator found on the original prefab branch; its controller, parameters and avatar are read
    /// by every Play method.
    /// </summary>
    private Animator ControllerSource;
    /// <summary>
    /// Copy of ControllerSource's transform, where the preview Animator lives.
    /// </summary>
    private Transform ControllerTransform;
    /// <summary>
    /// Sorted times in seconds of every impact event in the clip PlayAttack found; PlayGuard
    /// empties it and PlayClip leaves it unchanged.
    /// </summary>
    internal float[] AttackImpacts = Array.Empty<float>();

    internal float ClipLength;
    internal float ClipImpactTime;
    internal float PlaybackTime;

    /// <summary>
    /// Controller playable from the last PlaySwimming call, reused by PlayGuard, SwimVelocity and
    /// BowAim.
    /// </summary>
    private AnimatorControllerPlayable SwimController;

    /// <summary>
    /// Jumps the source playable to an absolute local time and evaluates with zero delta, so the
    /// pose shows that moment without advancing; PlaybackTime is not touched here.
    /// </summary>
    internal void PoseTime(float time)
    {
        if (Graph.IsValid())
        {
            // Retarget first, then evaluate the new local time.
            Graph.GetOutput(0).GetSourcePlayable().SetTime(time);
            Graph.Evaluate(0f);
        }
    }

    /// <summary>
    /// Advances the graph by a non-negative step and adds the same step to PlaybackTime, which is
    /// how callers track progress because the graph runs in Manual mode.
    /// </summary>
    internal void AdvanceAnimation(float seconds)
    {
        if (Graph.IsValid())
        {
            float increment = Mathf.Max(0f, seconds);
            // For a clip played once, the step is capped at the time left; for example, with
            // ClipLength 1.2, PlaybackTime 1.15 and a 0.1 step, only 0.05 is applied, and later
            // calls apply 0 so the pose holds on the last frame.
            if (AttackClip)
            {
                increment = Mathf.Min(increment, Mathf.Max(0f, ClipLength - PlaybackTime));
            }
            Graph.Evaluate(increment);
            PlaybackTime += increment;
        }
    }

    /// <summary>
    /// Frame-driven wrapper that uses Unity's frame delta as the step.
    /// </summary>
    internal void Animate() => AdvanceAnimation(Time.deltaTime);

    /// <summary>
    /// Plays one clip from the source controller, found by exact name with the first match winning;
    /// returns false if no controller or no clip by that name exists.
    /// </summary>
    internal bool PlayClip(string name, bool once = false)
    {
        if (!ControllerSource || !ControllerSource.runtimeAnimatorController)
        {
            return false;
        }
        AnimationClip clip = null;
        foreach (AnimationClip candidate in ControllerSource.runtimeAnimatorController.animationClips)
        {
            if (candidate && candidate.name == name)
            {
                clip = candidate;
                break;
            }
        }
        if (!clip)
        {
            return false;
        }
        if (Graph.IsValid())
        {
            Graph.Destroy();
        }
        // Reuses an Animator already on the copy; the avatar comes from the source, events are
        // off, root motion is off so the preview stays in place, and AlwaysAnimate keeps it posing
        // when off screen.
        Animator animator = ControllerTransform.GetComponent<Animator>();
        if (!animator)
        {
            animator = ControllerTransform.gameObject.AddComponent<Animator>();
        }
        animator.avatar = ControllerSource.avatar;
        animator.fireEvents = false;
        animator.applyRootMotion = false;
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        Graph = PlayableGraph.Create("VM.Delirio." + name);
        // Manual mode means the graph never advances by itself, only through Evaluate calls.
        Graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
        var playable = AnimationClipPlayable.Create(Graph, clip);
        playable.SetApplyFootIK(false);
        playable.SetApplyPlayableIK(false);
        AnimationPlayableOutput.Create(Graph, "Visual", animator).SetSourcePlayable(playable);
        Graph.Play();
        Graph.Evaluate(0f);
        PlaybackTime = 0f;
        ClipLength = clip.length;
        // once sets AttackClip, which makes AdvanceAnimation clamp at the clip's end.
        AttackClip = once;
        // Impact time defaults to 65 percent of the length, so a 2 s clip gives 1.3 s; the first
        // event that DeliriumRules.IsImpactEvent accepts replaces that default.
        ClipImpactTime = clip.length * .65f;
        foreach (AnimationEvent ev in clip.events)
        {
            if (DeliriumRules.IsImpactEvent(ev.functionName))
            {
                ClipImpactTime = ev.time;
                break;
            }
        }
        return true;
    }

    /// <summary>
    /// Runs the full source controller instead of a single clip, so its state machine can drive
    /// swimming and, through PlayGuard and BowAim, other states. Returns false if there is no
    /// controller or no "Base Layer.In Water" state.
    /// </summary>
    internal bool PlaySwimming(ItemDrop.ItemData weapon)
    {
        if (!ControllerSource || !ControllerSource.runtimeAnimatorController)
        {
            return false;
        }
        if (Graph.IsValid())
        {
            Graph.Destroy();
        }
        Animator animator = ControllerTransform.GetComponent<Animator>();
        if (!animator)
        {
            animator = ControllerTransform.gameObject.AddComponent<Animator>();
        }
        animator.avatar = ControllerSource.avatar;
        animator.fireEvents = false;
        animator.applyRootMotion = false;
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        Graph = PlayableGraph.Create("VM.Delirio.NativeSwimming");
        Graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
        SwimController = AnimatorControllerPlayable.Create(Graph, ControllerSource.runtimeAnimatorController);
        AnimationPlayableOutput.Create(Graph, "Visual", animator).SetSourcePlayable(SwimController);
        Graph.Play();
        Graph.Evaluate(0f);

        // Only the listed bool parameters the controller really has are set: inWater true and the
        // others false. The weapon integer comes from the item's animation state, and a null
        // weapon leaves it unset.
        foreach (AnimatorControllerParameter parameter in ControllerSource.parameters)
        {
            if (parameter.type == AnimatorControllerParameterType.Bool)
            {
                if (parameter.name == "inWater" || parameter.name == "onGround" ||
                    parameter.name == "encumbered" || parameter.name == "flying" ||
                    parameter.name == "attach_bed")
                {
                    SwimController.SetBool(parameter.name, parameter.name == "inWater");
                }
            }
            if (parameter.type == AnimatorControllerParameterType.Int &&
                parameter.name == "weapon" && weapon != null)
            {
                SwimController.SetInteger(parameter.name, (int)weapon.m_shared.m_animationState);
            }
        }
        var state = Animator.StringToHash("Base Layer.In Water");
        if (!SwimController.HasState(0, state))
        {
            return false;
        }
        SwimController.Play(state, 0, 0f);
        PlaybackTime = 0f;
        // ClipLength 0 with AttackClip false means the controller loops freely and
        // AdvanceAnimation never clamps.
        ClipLength = 0f;
        AttackClip = false;
        Graph.Evaluate(0f);
        return true;
    }

    /// <summary>
    /// Reuses the swimming controller graph, then switches it to grounded blocking in the Movement
    /// state.
    /// </summary>
    internal bool PlayGuard(ItemDrop.ItemData weapon)
    {
        if (!PlaySwimming(weapon))
        {
            return false;
        }
        SwimController.SetBool("inWater", false);
        SwimController.SetBool("onGround", true);
        SwimController.SetBool("blocking", true);
        SwimController.Play(Animator.StringToHash("Base Layer.Movement"), 0, 0f);
        // Runs 0.3 s of controller time so the controller can move toward the blocking pose before
        // the first shown frame; PlaybackTime is then reset so that warm-up is not counted.
        Graph.Evaluate(0.3f);
        AttackImpacts = Array.Empty<float>();
        PlaybackTime = 0f;
        ClipLength = 0f;
        return true;
    }

    /// <summary>
    /// Feeds locomotion speeds into the controller. It returns silently unless a controller graph
    /// from PlaySwimming or PlayGuard is still live, and turning is always held at zero.
    /// </summary>
    internal void SwimVelocity(float forward, float sideways)
    {
        if (!Graph.IsValid() || !SwimController.IsValid())
        {
            return;
        }
        SwimController.SetFloat("forward_speed", forward);
        SwimController.SetFloat("sideway_speed", sideways);
        SwimController.SetFloat("turn_speed", 0);
    }

    /// <summary>
    /// Puts the controller into the bow aim state. The caller's bool is set only if the controller
    /// declares a bool parameter by that name, and the draw amount is both written to drawpercent
    /// and used as normalized state time.
    /// </summary>
    internal void BowAim(string parameter, float draw)
    {
        if (!Graph.IsValid() || !SwimController.IsValid() ||
            string.IsNullOrEmpty(parameter))
        {
            return;
        }
        foreach (AnimatorControllerParameter candidate in ControllerSource.parameters)
        {
            if (candidate.name == parameter && candidate.type == AnimatorControllerParameterType.Bool)
            {
                SwimController.SetBool(parameter, true);
            }
        }
        SwimController.SetBool("inWater", false);
        SwimController.SetFloat("drawpercent", draw);
        var state = Animator.StringToHash("Base Layer.bow aim");
        if (SwimController.HasState(0, state))
        {
            // Normalized time is clamped to the 0..1 range, so a draw of 1.4 starts at the end of
            // the state and -0.2 at its start; the change shows on the next Evaluate.
            SwimController.Play(state, 0, Mathf.Clamp01(draw));
        }
    }

    /// <summary>
    /// Static check against the live prefab that PlayAttack could find the weapon's attack trigger;
    /// the trigger name is built the same way in both methods, so they must change together.
    /// </summary>
    internal static bool SupportsAttack(GameObject source, ItemDrop.ItemData weapon)
    {
        if (!source || weapon == null)
        {
            return false;
        }
        Animator animator = source.GetComponentInChildren<Animator>(true);
        if (!animator || !animator.runtimeAnimatorController)
        {
            return false;
        }

        Attack attack = weapon.m_shared.m_attack;
        string trigger = attack.m_attackAnimation;
        // Chained or randomized attacks name their first variant with a "0" suffix: an attack
        // animation "swing" with 3 chain levels looks for "swing0", and a single plain attack
        // looks for "swing".
        if (attack.m_attackChainLevels > 1 || attack.m_attackRandomAnimations >= 2)
        {
            trigger += "0";
        }
        foreach (AnimatorControllerParameter parameter in animator.parameters)
        {
            if (parameter.name == trigger && parameter.type == AnimatorControllerParameterType.Trigger)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Finds the real clip behind an attack trigger by running the source controller, then plays
    /// that clip alone. selectedAttack overrides the weapon's main attack. requireMovement controls
    /// whether a Movement state is needed and how long the search runs.
    /// </summary>
    internal bool PlayAttack(ItemDrop.ItemData weapon, Attack selectedAttack = null, bool requireMovement = true)
    {
        if (!ControllerSource || !ControllerSource.runtimeAnimatorController ||
            !ControllerTransform || weapon == null)
        {
            return false;
        }
        if (Graph.IsValid())
        {
            Graph.Destroy();
        }

        Attack attack = selectedAttack ?? weapon.m_shared.m_attack;
        string trigger = attack.m_attackAnimation;
        if (attack.m_attackChainLevels > 1 || attack.m_attackRandomAnimations >= 2)
        {
            trigger += "0";
        }
        bool supported = false;
        // The trigger must exist as a Trigger parameter; a parameter with the same name but
        // another type does not count.
        foreach (AnimatorControllerParameter parameter in ControllerSource.parameters)
        {
            if (parameter.name == trigger && parameter.type == AnimatorControllerParameterType.Trigger)
            {
                supported = true;
            }
        }
        if (!supported)
        {
            return false;
        }

        Animator animator = ControllerTransform.GetComponent<Animator>();
        if (!animator)
        {
            animator = ControllerTransform.gameObject.AddComponent<Animator>();
        }
        animator.avatar = ControllerSource.avatar;
        animator.fireEvents = false;
        animator.applyRootMotion = false;
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        Graph = PlayableGraph.Create("VM.Delirio.Attack");
        Graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
        var controller = AnimatorControllerPlayable.Create(Graph, ControllerSource.runtimeAnimatorController);
        AnimationPlayableOutput.Create(Graph, "Visual", animator).SetSourcePlayable(controller);
        Graph.Play();
        Graph.Evaluate(0f);

        foreach (AnimatorControllerParameter parameter in ControllerSource.parameters)
        {
            if (parameter.name == "weapon" && parameter.type == AnimatorControllerParameterType.Int)
            {
                controller.SetInteger("weapon", (int)weapon.m_shared.m_animationState);
            }
        }
        // Without the movement requirement, the copy is forced grounded and awake so the
        // controller can leave idle or sleep states to take the trigger.
        if (!requireMovement)
        {
            foreach (AnimatorControllerParameter parameter in ControllerSource.parameters)
            {
                if (parameter.type == AnimatorControllerParameterType.Bool &&
                    (parameter.name == "onGround" || parameter.name == "sleeping"))
                {
                    controller.SetBool(parameter.name, parameter.name == "onGround");
                }
            }
        }
        var movement = Animator.StringToHash("Base Layer.Movement");
        if (requireMovement && !controller.HasState(0, movement))
        {
            return false;
        }
        // Starting from Movement gives the trigger its usual source state; when that state is
        // missing and not required, the controller's default state is used.
        if (controller.HasState(0, movement))
        {
            controller.Play(movement, 0, 0f);
        }
        Graph.Evaluate(0f);
        controller.SetTrigger(trigger);

        AnimationClip clip = null;
        float impactTime = 0f;
        // Steps the controller in 0.05 s increments until a clip with an impact event appears: 24
        // steps cover 1.2 s with movement required, and 80 steps cover 4 s without it.
        for (int frame = 0; frame < (requireMovement ? 24 : 80) && !clip; ++frame)
        {
            Graph.Evaluate(0.05f);
            for (int layer = 0; layer < controller.GetLayerCount() && !clip; ++layer)
            {
                // On each layer the transition target (next clip) is checked before the current
                // clip, so an attack is caught while it is still blending in.
                foreach (AnimatorClipInfo info in controller.GetNextAnimatorClipInfo(layer))
                {
                    foreach (AnimationEvent ev in info.clip.events)
                    {
                        if (DeliriumRules.IsImpactEvent(ev.functionName))
                        {
                            clip = info.clip;
                            impactTime = ev.time;
                            break;
                        }
                    }
                }
                if (!clip)
                {
                    foreach (AnimatorClipInfo info in controller.GetCurrentAnimatorClipInfo(layer))
                    {
                        foreach (AnimationEvent ev in info.clip.events)
                        {
                            if (DeliriumRules.IsImpactEvent(ev.functionName))
                            {
                                clip = info.clip;
                                impactTime = ev.time;
                                break;
                            }
                        }
                    }
                }
            }
        }
        if (!clip)
        {
            // Returns false after logging if no clip with an impact event shows up within the step
            // budget.
            Plugin.Log.LogWarning("Delirio attack clip unavailable: " + trigger);
            return false;
        }
        // Trigger resolution has already advanced the graph, so start
        // again from a clean pose at the found clip's local zero.
        Graph.Destroy();
        Graph = PlayableGraph.Create("VM.Delirio.FullAttack");
        Graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
        var playable = AnimationClipPlayable.Create(Graph, clip);
        playable.SetApplyFootIK(false);
        playable.SetApplyPlayableIK(false);
        AnimationPlayableOutput.Create(Graph, "Visual", animator).SetSourcePlayable(playable);
        Graph.Play();
        Graph.Evaluate(0f);
        // Records every impact moment, because multi-hit clips can have more than one impact
        // event.
        AttackImpacts = clip.events
            .Where(e => DeliriumRules.IsImpactEvent(e.functionName))
            .Select(e => e.time)
            .OrderBy(t => t)
            .ToArray();
        PlaybackTime = 0f;
        ClipLength = clip.length;
        // ClipImpactTime is the event from the search, clamped into the clip so it stays within
        // 0..ClipLength.
        ClipImpactTime = Mathf.Clamp(impactTime, 0f, ClipLength);
        AttackClip = true;
        return true;
    }

    /// <summary>
    /// Releases the graph, the copied hierarchy and owned materials.
    /// </summary>
    internal void Dispose()
    {
        if (Graph.IsValid())
        {
            Graph.Destroy();
        }
        if (Root)
        {
            // Deactivation hides the copy at once, because Object.Destroy takes effect later in
            // the frame.
            Root.SetActive(false);
            UnityEngine.Object.Destroy(Root);
        }
        // Only materials made by the nativeMaterial callback are destroyed; the shared preview
        // material passed to Create is left alone.
        foreach (Material material in OwnedMaterials)
        {
            if (material)
            {
                UnityEngine.Object.Destroy(material);
            }
        }
        OwnedMaterials.Clear();
    }

    /// <summary>
    /// Recursively mirrors the hierarchy depth-first, with names and local transforms but no
    /// components, and records each source to copy pair. The map is how later steps find the copy
    /// of a bone, renderer, animator or particle system.
    /// </summary>
    private static Transform Copy(Transform source, Transform parent, Dictionary<Transform, Transform> map)
    {
        Transform copy = new GameObject(source.name).transform;
        copy.SetParent(parent, false);
        copy.localPosition = source.localPosition;
        copy.localRotation = source.localRotation;
        copy.localScale = source.localScale;
        map.Add(source, copy);
        foreach (Transform child in source)
        {
            Copy(child, copy, map);
        }
        return copy;
    }

    /// <summary>
    /// Returns null on a missing prefab, a missing branch or any exception during the build. branch
    /// is a path for Transform.Find, and null or empty means the whole prefab. A non-null clipName
    /// must name a clip in the branch's controller, or the build fails.
    /// </summary>
    internal static HelNativeVisual Create(
        GameObject prefab,
        string branch,
        string clipName,
        Material material,
        Func<Material, Material> nativeMaterial = null)
    {
        if (!prefab)
        {
            return null;
        }
        Transform source = string.IsNullOrEmpty(branch) ? prefab.transform : prefab.transform.Find(branch);
        if (!source)
        {
            return null;
        }
        HelNativeVisual instance = new()
        {
            Root = new GameObject("VM.Hel." + prefab.name)
        };
        // Every slot first gets the shared preview material through Setup. When nativeMaterial is
        // given, each original slot is then replaced by the callback's result and added to
        // OwnedMaterials. The slot count then follows the original's material array instead of the
        // submesh count.
        void Materials(Renderer target, Renderer original, int count)
        {
            Setup(target, material, count);
            if (nativeMaterial == null)
            {
                return;
            }
            Material[] source = original.sharedMaterials;
            Material[] native = new Material[source.Length];
            for (int i = 0; i < native.Length; ++i)
            {
                native[i] = nativeMaterial(source[i]);
                instance.OwnedMaterials.Add(native[i]);
            }
            target.sharedMaterials = native;
        }
        try
        {
            Dictionary<Transform, Transform> map = new();
            Transform root = Copy(source, instance.Root.transform, map);
            // The branch's own offset within the prefab is dropped, so the copy sits at the origin
            // of Root.
            root.localPosition = Vector3.zero;
            root.localRotation = Quaternion.identity;
            instance.ControllerSource = source.GetComponentInChildren<Animator>(true);
            if (instance.ControllerSource)
            {
                instance.ControllerTransform = map[instance.ControllerSource.transform];
            }
            HashSet<Renderer> excluded = new();
            // With no nativeMaterial every renderer passes. Otherwise a renderer is refused if it
            // belongs to a LOD level above 0, or if its own object or any ancestor below source is
            // inactive; for example, a mesh under an inactive armor child is skipped.
            bool Allowed(Renderer it)
            {
                if (nativeMaterial == null)
                {
                    return true;
                }
                if (excluded.Contains(it))
                {
                    return false;
                }
                Transform walk = it.transform;
                while (walk && walk != source)
                {
                    if (!walk.gameObject.activeSelf)
                    {
                        return false;
                    }
                    walk = walk.parent;
                }
                return true;
            }
            if (nativeMaterial != null)
            {
                // Renderers in LOD1 and above are excluded so that only the most detailed level is
                // copied.
                foreach (LODGroup group in source.GetComponentsInChildren<LODGroup>(true))
                {
                    LOD[] lods = group.GetLODs();
                    for (int i = 1; i < lods.Length; ++i)
                    {
                        foreach (Renderer renderer in lods[i].renderers)
                        {
                            excluded.Add(renderer);
                        }
                    }
                    // A renderer may be shared by multiple LODs; LOD0 wins.
                    if (lods.Length > 0)
                    {
                        foreach (Renderer renderer in lods[0].renderers)
                        {
                            excluded.Remove(renderer);
                        }
                    }
                }
            }
            foreach (SkinnedMeshRenderer renderer in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Skinned renderers without a mesh are skipped.
                if (!renderer.sharedMesh || !Allowed(renderer))
                {
                    continue;
                }
                SkinnedMeshRenderer copy =
                    map[renderer.transform].gameObject.AddComponent<SkinnedMeshRenderer>();
                copy.sharedMesh = renderer.sharedMesh;
                Transform[] originalBones = renderer.bones;
                // Bones are pointed at their copies; a bone that is missing or outside the copied
                // branch becomes null, and a root bone that is missing or unmapped falls back to
                // the copy's root.
                for (int index = 0; index < originalBones.Length; ++index)
                {
                    originalBones[index] = originalBones[index] && map.TryGetValue(originalBones[index], out Transform target)
                        ? target : null;
                }
                copy.bones = originalBones;
                copy.rootBone = renderer.rootBone && map.TryGetValue(renderer.rootBone, out Transform rootBone) ? rootBone : root;
                copy.localBounds = renderer.localBounds;
                // Always updating bounds keeps the animated copy from being culled by bounds
                // copied from a resting pose.
                copy.updateWhenOffscreen = true;
                // Blend shape weights are copied index by index from the original renderer's
                // current values.
                for (int shape = 0; shape < renderer.sharedMesh.blendShapeCount; ++shape)
                {
                    copy.SetBlendShapeWeight(shape, renderer.GetBlendShapeWeight(shape));
                }
                Materials(copy, renderer, renderer.sharedMesh.subMeshCount);
                instance.Renderers.Add(copy);
            }
            foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer mr = filter.GetComponent<MeshRenderer>();
                // mr can be null only when nativeMaterial is null, and in that case Materials
                // never reads the original renderer.
                if (!filter.sharedMesh || (nativeMaterial != null && (!mr || !Allowed(mr))))
                {
                    continue;
                }
                GameObject child = map[filter.transform].gameObject;
                child.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                MeshRenderer renderer = child.AddComponent<MeshRenderer>();
                Materials(renderer, mr, filter.sharedMesh.subMeshCount);
                instance.Renderers.Add(renderer);
            }
            // This optional clip graph is built the same way as in PlayClip, but the Animator is
            // added to the copy unconditionally and the instance is not set to play once.
            if (clipName != null)
            {
                Animator animator = source.GetComponentInChildren<Animator>(true);
                AnimationClip clip = null;
                if (animator && animator.runtimeAnimatorController)
                {
                    foreach (AnimationClip candidate in animator.runtimeAnimatorController.animationClips)
                    {
                        if (candidate && candidate.name == clipName)
                        {
                            clip = candidate;
                            break;
                        }
                    }
                }
                if (!clip)
                {
                    // Throwing here sends control to the catch below, which disposes of the partly
                    // built copy.
                    throw new InvalidOperationException(
                        "Verified clip unavailable: " + prefab.name + "/" + clipName);
                }
                Animator proxyAnimator = map[animator.transform].gameObject.AddComponent<Animator>();
                proxyAnimator.avatar = animator.avatar;
                proxyAnimator.fireEvents = false;
                proxyAnimator.applyRootMotion = false;
                proxyAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                instance.Graph = PlayableGraph.Create("VM.Hel." + clipName);
                instance.Graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);

                instance.ClipLength = clip.length;
                instance.ClipImpactTime = clip.length * .65f;
                foreach (AnimationEvent ev in clip.events)
                {
                    if (DeliriumRules.IsImpactEvent(ev.functionName))
                    {
                        instance.ClipImpactTime = ev.time;
                        break;
                    }
                }
                var playable = AnimationClipPlayable.Create(instance.Graph, clip);
                playable.SetApplyFootIK(false);
                playable.SetApplyPlayableIK(false);
                AnimationPlayableOutput.Create(instance.Graph, "Visual", proxyAnimator).SetSourcePlayable(playable);
                instance.Graph.Play();
                instance.Graph.Evaluate(0f);
                Plugin.Log.LogInfo("Native visual: " + prefab.name + "; clip=" + clip.name + "; render-only");
            }
            // Only the "Ghost" prefab gets particles, and only from the three named systems,
            // rebuilt by CopyParticles as non-fog smoke at the matching copied transform.
            if (prefab.name == "Ghost")
            {
                foreach (ParticleSystem particle in source.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (particle.name == "black_smoke" || particle.name == "SmallerSmoke" ||
                        particle.name == "trails")
                    {
                        instance.Particles.Add(CopyParticles(particle, map[particle.transform], false));
                    }
                }
            }
            return instance;
        }
        catch (Exception error)
        {
            // Any failure, including a missing map entry, leaves no half-built hierarchy or owned
            // material behind.
            instance.Dispose();
            Plugin.Log.LogWarning("Hel visual skipped: " + error.Message);
            return null;
        }
    }

    /// <summary>
    /// Fills every slot with one material (count 0 still gets one slot; count 3 gets three) and
    /// turns off shadows and probe lighting for the preview.
    /// </summary>
    internal static void Setup(Renderer renderer, Material material, int count = 1)
    {
        Material[] materials = new Material[Mathf.Max(1, count)];
        for (int index = 0; index < materials.Length; ++index)
        {
            materials[index] = material;
        }
        renderer.sharedMaterials = materials;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
    }

    /// <summary>
    /// Builds a new particle system under parent with fixed settings. From the original it takes
    /// only the grid texture-sheet animation and the renderer's material, mode, mesh and stretch
    /// values. fog picks a wide, slow, faint layer; otherwise it makes small rising puffs.
    /// </summary>
    internal static ParticleSystem CopyParticles(ParticleSystem original, Transform parent, bool fog)
    {
        GameObject child = new("VM.Hel.NativeParticles");
        child.transform.SetParent(parent, false);
        ParticleSystem copy = child.AddComponent<ParticleSystem>();
        // Cleared right away so nothing emits before the setup is done; Play at the end starts it.
        copy.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        // Compensate the parent's scale, guarding against zero or tiny values.
        Vector3 scale = parent.lossyScale;
        // Undoes the parent's world scale with a floor of 0.001 per axis; a lossy scale of (2,
        // 0.5, 0) gives a local scale of (0.5, 2, 1000).
        child.transform.localScale = new Vector3(
            1f / Mathf.Max(.001f, Mathf.Abs(scale.x)),
            1f / Mathf.Max(.001f, Mathf.Abs(scale.y)),
            1f / Mathf.Max(.001f, Mathf.Abs(scale.z)));
        ParticleSystem.MainModule main = copy.main;
        main.loop = true;
        main.playOnAwake = false;
        // World simulation lets emitted particles stay where they spawned when the copy moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = fog ? 60 : 35;
        main.startLifetime = fog ? new ParticleSystem.MinMaxCurve(8f, 14f)
            : new ParticleSystem.MinMaxCurve(1.4f, 3.2f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(.05f, .15f);
        main.startSize = fog ? new ParticleSystem.MinMaxCurve(5f, 9f)
            : new ParticleSystem.MinMaxCurve(.22f, .65f);
        // One fixed tint for all particles; alpha is 0.13 for fog and 0.38 for smoke.
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(.4f, 1f, .55f, fog ? .13f : .38f));
        ParticleSystem.EmissionModule emission = copy.emission;
        emission.enabled = true;
        emission.rateOverTime = fog ? 4f : 10f;
        ParticleSystem.ShapeModule shape = copy.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = fog ? new Vector3(18f, .2f, 18f) : new Vector3(.4f, 1f, .4f);
        if (!fog)
        {
            // All three axes get constant curves, and the module is enabled only after they are
            // set, giving smoke a steady upward drift of 0.11.
            ParticleSystem.VelocityOverLifetimeModule upward =
                copy.velocityOverLifetime;
            upward.enabled = false;
            upward.space = ParticleSystemSimulationSpace.World;
            upward.x = new ParticleSystem.MinMaxCurve(0f);
            upward.y = new ParticleSystem.MinMaxCurve(.11f);
            upward.z = new ParticleSystem.MinMaxCurve(0f);
            upward.enabled = true;
        }
        ParticleSystem.ColorOverLifetimeModule fade = copy.colorOverLifetime;
        fade.enabled = true;
        Gradient gradient = new();
        // Alpha rises from 0 at birth to full at 20 percent of the lifetime and fades back to 0 at
        // death, so particles neither pop in nor vanish abruptly.
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
            new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, .2f), new GradientAlphaKey(0, 1) });
        fade.color = gradient;
        ParticleSystem.TextureSheetAnimationModule animation =
            copy.textureSheetAnimation;
        ParticleSystem.TextureSheetAnimationModule sourceAnimation = original.textureSheetAnimation;
        // Only grid-mode sheet animation is copied; other modes leave the copy's texture-sheet
        // animation off.
        if (sourceAnimation.enabled &&
            sourceAnimation.mode == ParticleSystemAnimationMode.Grid)
        {
            animation.enabled = true;
            animation.mode = sourceAnimation.mode;
            animation.numTilesX = sourceAnimation.numTilesX;
            animation.numTilesY = sourceAnimation.numTilesY;
            animation.animation = sourceAnimation.animation;
            animation.frameOverTime = sourceAnimation.frameOverTime;
            animation.startFrame = sourceAnimation.startFrame;
            animation.cycleCount = sourceAnimation.cycleCount;
        }
        ParticleSystemRenderer renderer = child.GetComponent<ParticleSystemRenderer>();
        ParticleSystemRenderer source = original.GetComponent<ParticleSystemRenderer>();
        // Without a source renderer, the copy keeps its default particle material and render mode.
        if (source)
        {
            renderer.sharedMaterial = source.sharedMaterial;
            renderer.renderMode = source.renderMode;
            if (source.renderMode == ParticleSystemRenderMode.Mesh)
            {
                renderer.mesh = source.mesh;
            }
            renderer.lengthScale = source.lengthScale;
            renderer.velocityScale = source.velocityScale;
        }
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        copy.Play();
        return copy;
    }
}
