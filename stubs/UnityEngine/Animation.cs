/*
 * Stand-in for Unity's animation system (not Unity): Animator, controllers, clips and events, and the Playables API
 * (UnityEngine.Playables, UnityEngine.Animations), written from what the plug-in calls. Mostly time is kept: only a
 * clip's transform curves (SetCurve) pose bones, when a graph plays the clip or through SampleAnimation. A controller
 * is a list of clips whose names are its states ("X" or "Base Layer.X"), one layer, plus the
 * parameters and trigger transitions the host gives it. An Animator advances its state each frame through
 * Engine.Ticked; a PlayableGraph in Manual mode advances only through Evaluate(dt). An Animator that a valid graph
 * output drives reports that graph's state from its state queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimationEvent
    {
        public string functionName { get; set; } = "";
        public float time { get; set; }
    }

    public class AnimationClip : Object
    {
        AnimationEvent[] clipEvents = new AnimationEvent[0];
        /// <summary>Length in seconds; settable in the stand-in (Unity derives it from the curves).</summary>
        public float length { get; set; }
        public AnimationEvent[] events { get => (AnimationEvent[])clipEvents.Clone(); set => clipEvents = value == null ? new AnimationEvent[0] : (AnimationEvent[])value.Clone(); }

        readonly List<(string path, string property, AnimationCurve curve)> curves = new List<(string, string, AnimationCurve)>();
        /// <summary>Animates one Transform property ("localPosition.x", "localScale.y", "localEulerAnglesRaw.z" ...) of the object at relativePath; null removes it.</summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            curves.RemoveAll(c => c.path == (relativePath ?? "") && c.property == propertyName);
            if (curve != null && type == typeof(Transform)) curves.Add((relativePath ?? "", propertyName, curve));
        }

        /// <summary>Poses the transforms under go at the given time from the clip's curves; Euler components without a curve are 0.</summary>
        public void SampleAnimation(GameObject go, float time)
        {
            if (!go) return;
            foreach (var group in curves.GroupBy(c => (c.path, kind: c.property.Substring(0, c.property.LastIndexOf('.')))))
            {
                Transform t = group.Key.path.Length == 0 ? go.transform : go.transform.Find(group.Key.path);
                if (!t) continue;
                bool euler = group.Key.kind.StartsWith("localEulerAngles");
                Vector3 v = euler ? Vector3.zero : group.Key.kind == "localScale" ? t.localScale : t.localPosition;
                foreach (var c in group) v["xyz".IndexOf(c.property[c.property.Length - 1])] = c.curve.Evaluate(time);
                if (euler) t.localRotation = Quaternion.Euler(v); else if (group.Key.kind == "localScale") t.localScale = v; else t.localPosition = v;
            }
        }
    }

    public class Avatar : Object { }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public struct AnimatorStateInfo
    {
        internal int fullPath, shortName; internal float normalized, seconds;
        public float normalizedTime => normalized;
        public float length => seconds;
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip clipRef; internal float clipWeight;
        public AnimationClip clip => clipRef;
        public float weight => clipWeight;
    }

    /// <summary>
    /// The stand-in controller: its states are its clips, named after them, on one layer called "Base Layer"; the first
    /// clip is the default state. The host builds it with an object initializer (name, animationClips, parameters)
    /// and AddTransition.
    /// </summary>
    public class RuntimeAnimatorController : Object
    {
        AnimationClip[] clips = new AnimationClip[0];
        AnimatorControllerParameter[] controllerParameters = new AnimatorControllerParameter[0];
        internal readonly List<(int trigger, string state, float duration)> transitions = new List<(int, string, float)>();
        /// <summary>Settable in the stand-in: the clips, which are also the states.</summary>
        public AnimationClip[] animationClips { get => (AnimationClip[])clips.Clone(); set => clips = value == null ? new AnimationClip[0] : (AnimationClip[])value.Clone(); }
        /// <summary>Stand-in only (Unity keeps these on the editor's AnimatorController): what Animator.parameters returns.</summary>
        public AnimatorControllerParameter[] parameters { get => (AnimatorControllerParameter[])controllerParameters.Clone(); set => controllerParameters = value == null ? new AnimatorControllerParameter[0] : (AnimatorControllerParameter[])value.Clone(); }

        /// <summary>
        /// Stand-in only: when the trigger is set (or a bool of that name turns true), the layer goes from any state to the
        /// named state over duration seconds (0 switches at once) and the trigger is consumed. Declares the trigger
        /// parameter if it is missing.
        /// </summary>
        public void AddTransition(string trigger, string state, float duration = 0f)
        {
            transitions.Add((Animator.StringToHash(trigger), state, duration));
            if (Array.FindIndex(controllerParameters, p => p.name == trigger) < 0)
                parameters = [.. controllerParameters, new AnimatorControllerParameter { name = trigger, type = AnimatorControllerParameterType.Trigger }];
        }

        internal AnimationClip FindState(int hash)
        {
            foreach (AnimationClip c in clips)
                if (c && (Animator.StringToHash(c.name) == hash || Animator.StringToHash("Base Layer." + c.name) == hash)) return c;
            return null;
        }
    }

    /// <summary>The state machine of one controller instance: parameter values, the current state, a transition and a pending Play.</summary>
    internal sealed class AnimatorRuntime
    {
        internal sealed class State
        {
            internal AnimationClip clip; internal float time;
            internal float normalized => clip.length > 0f ? time / clip.length : 0f;
            internal AnimatorStateInfo Info => new AnimatorStateInfo
            {
                fullPath = Animator.StringToHash("Base Layer." + clip.name), shortName = Animator.StringToHash(clip.name),
                normalized = normalized, seconds = clip.length
            };
        }

        internal readonly RuntimeAnimatorController controller;
        Dictionary<int, float> floats = new Dictionary<int, float>();
        Dictionary<int, int> ints = new Dictionary<int, int>();
        Dictionary<int, bool> bools = new Dictionary<int, bool>();
        HashSet<int> triggers = new HashSet<int>();
        State current, next;
        float fadeLength, fadeTime;
        (AnimationClip clip, float normalizedTime, float fade)? pending;

        internal AnimatorRuntime(RuntimeAnimatorController controller)
        {
            this.controller = controller;
            AnimationClip first = controller ? Array.Find(controller.animationClips, c => c) : null;
            if (first) current = new State { clip = first };
        }

        internal AnimatorRuntime Copy()
        {
            var c = (AnimatorRuntime)MemberwiseClone();
            c.floats = new Dictionary<int, float>(floats); c.ints = new Dictionary<int, int>(ints);
            c.bools = new Dictionary<int, bool>(bools); c.triggers = new HashSet<int>(triggers);
            if (current != null) c.current = new State { clip = current.clip, time = current.time };
            if (next != null) c.next = new State { clip = next.clip, time = next.time };
            return c;
        }

        internal void SetFloat(int id, float v) => floats[id] = v;
        internal void SetInteger(int id, int v) => ints[id] = v;
        internal void SetBool(int id, bool v)
        {
            if (v && !GetBool(id) && controller && controller.transitions.Exists(t => t.trigger == id)) triggers.Add(id);
            bools[id] = v;
        }
        internal void SetTrigger(int id) => triggers.Add(id);
        internal void ResetTrigger(int id) => triggers.Remove(id);
        internal float GetFloat(int id) => floats.TryGetValue(id, out float v) ? v : 0f;
        internal int GetInteger(int id) => ints.TryGetValue(id, out int v) ? v : 0;
        internal bool GetBool(int id) => bools.TryGetValue(id, out bool v) ? v : triggers.Contains(id);

        internal bool HasState(int hash) => controller && controller.FindState(hash);

        /// <summary>Queues a jump (fade 0) or cross-fade (fade in seconds) to a state; it takes effect at the next update, as in Unity.</summary>
        internal void Play(int hash, float normalizedTime, float fade)
        {
            AnimationClip clip = controller ? controller.FindState(hash) : null;
            if (!clip) { Debug.LogWarning("Animator.GotoState: State could not be found"); return; }
            pending = (clip, float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime, fade);
        }

        internal float CurrentLength => current != null ? current.clip.length : 0f;

        /// <summary>Applies a queued Play, then a trigger transition, then moves the state (and a transition) on by the step.</summary>
        internal void Advance(float dt)
        {
            if (pending is var (clip, normalizedTime, fade))
            {
                pending = null;
                Begin(new State { clip = clip, time = normalizedTime * clip.length }, fade);
            }
            if (next == null && controller)
                foreach (var t in controller.transitions)
                {
                    AnimationClip target = controller.FindState(Animator.StringToHash(t.state));
                    if (!triggers.Contains(t.trigger) || !target) continue;
                    triggers.Remove(t.trigger); Begin(new State { clip = target }, t.duration); break;
                }
            if (current != null) current.time += dt;
            if (next != null)
            {
                next.time += dt; fadeTime += dt;
                if (fadeTime >= fadeLength) { current = next; next = null; }
            }
        }

        void Begin(State state, float fade)
        {
            if (fade > 0f && current != null) { next = state; fadeLength = fade; fadeTime = 0f; }
            else { current = state; next = null; }
        }

        internal bool InTransition => next != null;
        internal AnimatorStateInfo CurrentInfo => current != null ? current.Info : default;
        internal AnimatorStateInfo NextInfo => next != null ? next.Info : default;
        float Blend => next != null && fadeLength > 0f ? Mathf.Clamp01(fadeTime / fadeLength) : 0f;
        internal AnimatorClipInfo[] CurrentClips => current != null ? [new AnimatorClipInfo { clipRef = current.clip, clipWeight = 1f - Blend }] : [];
        internal AnimatorClipInfo[] NextClips => next != null ? [new AnimatorClipInfo { clipRef = next.clip, clipWeight = Blend }] : [];
    }

    public class Animator : Behaviour
    {
        static Animator() { Engine.Ticked += Tick; }

        RuntimeAnimatorController controller;
        AnimatorRuntime runtime = new AnimatorRuntime(null);
        internal PlayableOutputData drivenBy;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { if (ReferenceEquals(controller, value)) return; controller = value; runtime = new AnimatorRuntime(value); }
        }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1f;
        public bool fireEvents { get; set; } = true;
        public AnimatorControllerParameter[] parameters => controller ? controller.parameters : new AnimatorControllerParameter[0];

        /// <summary>A stable hash of a state or parameter name (CRC-32 of its UTF-8 bytes).</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => runtime.Play(stateNameHash, normalizedTime, 0f);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) => CrossFade(StringToHash(stateName), normalizedTransitionDuration, layer, normalizedTimeOffset);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
            => runtime.Play(stateHashName, normalizedTimeOffset, normalizedTransitionDuration * runtime.CurrentLength);

        public void SetTrigger(string name) => runtime.SetTrigger(StringToHash(name));
        public void SetTrigger(int id) => runtime.SetTrigger(id);
        public void ResetTrigger(string name) => runtime.ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => runtime.ResetTrigger(id);
        public void SetBool(string name, bool value) => runtime.SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => runtime.SetBool(id, value);
        public void SetFloat(string name, float value) => runtime.SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => runtime.SetFloat(id, value);
        public void SetInteger(string name, int value) => runtime.SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) => runtime.SetInteger(id, value);
        public bool GetBool(string name) => runtime.GetBool(StringToHash(name));
        public bool GetBool(int id) => runtime.GetBool(id);
        public float GetFloat(string name) => runtime.GetFloat(StringToHash(name));
        public float GetFloat(int id) => runtime.GetFloat(id);
        public int GetInteger(string name) => runtime.GetInteger(StringToHash(name));
        public int GetInteger(int id) => runtime.GetInteger(id);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (layerIndex != 0) return default;
            if (Driver() is PlayableNode n) return n.runtime != null ? n.runtime.CurrentInfo : n.ClipState;
            return runtime.CurrentInfo;
        }
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            if (layerIndex != 0) return [];
            if (Driver() is PlayableNode n) return n.runtime != null ? n.runtime.CurrentClips : n.clip ? [new AnimatorClipInfo { clipRef = n.clip, clipWeight = 1f }] : [];
            return runtime.CurrentClips;
        }
        public bool IsInTransition(int layerIndex) => layerIndex == 0 && (Driver() is PlayableNode n ? n.runtime != null && n.runtime.InTransition : runtime.InTransition);

        /// <summary>Advances the animator's own controller by deltaTime (scaled by speed) at once.</summary>
        public void Update(float deltaTime) => runtime.Advance(deltaTime * speed);

        /// <summary>The source playable of the graph output that drives this animator, while that graph is alive.</summary>
        PlayableNode Driver() => drivenBy != null && drivenBy.graph.Alive && drivenBy.target == this && drivenBy.source != null && drivenBy.source.Alive ? drivenBy.source : null;

        protected internal override void OnCopied() { runtime = runtime.Copy(); drivenBy = null; }

        /// <summary>Each frame, enabled animators on active objects that no graph drives move their controller on.</summary>
        static void Tick(float seconds)
        {
            foreach (Animator a in Engine.FindAll<Animator>(false))
                if (a.isActiveAndEnabled && a.controller && a.Driver() == null) a.runtime.Advance(seconds * a.speed);
        }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    public interface IPlayable { PlayableHandle GetHandle(); }
    public interface IPlayableOutput { PlayableOutputHandle GetHandle(); }

    internal sealed class PlayableGraphData
    {
        internal string name; internal bool destroyed, playing;
        internal DirectorUpdateMode mode = DirectorUpdateMode.GameTime;
        internal readonly List<PlayableOutputData> outputs = new List<PlayableOutputData>();
        internal bool Alive => !destroyed;
    }

    /// <summary>A playable's state: its local time, and its clip or its controller state machine.</summary>
    internal sealed class PlayableNode
    {
        internal PlayableGraphData graph;
        internal double time, speed = 1.0;
        internal AnimationClip clip; internal AnimatorRuntime runtime;
        internal bool applyFootIK = true, applyPlayableIK;
        internal bool Alive => graph.Alive;
        internal void Advance(float dt) { time += dt * speed; runtime?.Advance((float)(dt * speed)); }
        internal AnimatorStateInfo ClipState => !clip ? default : new AnimatorStateInfo
        {
            fullPath = Animator.StringToHash(clip.name), shortName = Animator.StringToHash(clip.name),
            normalized = clip.length > 0f ? (float)time / clip.length : 0f, seconds = clip.length
        };
    }

    internal sealed class PlayableOutputData
    {
        internal PlayableGraphData graph; internal string name; internal Animator target; internal PlayableNode source;
    }

    public struct PlayableHandle
    {
        internal PlayableNode node;
        internal PlayableNode Checked => node != null && node.Alive ? node : throw new InvalidOperationException("This PlayableHandle is invalid.");
    }

    public struct PlayableOutputHandle
    {
        internal PlayableOutputData data;
        internal PlayableOutputData Checked => data != null && data.graph.Alive ? data : throw new InvalidOperationException("This PlayableOutput is invalid.");
    }

    public struct Playable : IPlayable
    {
        internal PlayableHandle handle;
        public PlayableHandle GetHandle() => handle;
    }

    public struct PlayableOutput : IPlayableOutput
    {
        internal PlayableOutputHandle handle;
        public PlayableOutputHandle GetHandle() => handle;
    }

    public struct PlayableGraph
    {
        static readonly List<PlayableGraphData> live = new List<PlayableGraphData>();
        static PlayableGraph() { Engine.Ticked += Tick; }

        internal PlayableGraphData data;
        internal PlayableGraphData Checked => data != null && data.Alive ? data : throw new ArgumentException("The PlayableGraph is invalid. It has either been Destroyed or was never Created.");

        public static PlayableGraph Create() => Create(null);
        public static PlayableGraph Create(string name)
        {
            var d = new PlayableGraphData { name = name ?? "" }; live.Add(d);
            return new PlayableGraph { data = d };
        }
        public bool IsValid() => data != null && data.Alive;
        public void Destroy() { Checked.destroyed = true; live.Remove(data); }
        public void Play() => Checked.playing = true;
        public void SetTimeUpdateMode(DirectorUpdateMode value) => Checked.mode = value;
        public PlayableOutput GetOutput(int index) => new PlayableOutput { handle = new PlayableOutputHandle { data = Checked.outputs[index] } };

        /// <summary>Moves every playable that feeds an output on by deltaTime (times its speed); a clip then poses the output's animator.</summary>
        public void Evaluate(float deltaTime = 0f)
        {
            var done = new HashSet<PlayableNode>();
            foreach (PlayableOutputData o in Checked.outputs)
                if (o.source != null && o.source.Alive && done.Add(o.source)) o.source.Advance(deltaTime);
            foreach (PlayableOutputData o in Checked.outputs)
                if (o.source != null && o.source.Alive && o.source.clip && o.target) o.source.clip.SampleAnimation(o.target.gameObject, (float)o.source.time);
        }

        /// <summary>Playing graphs that are not in Manual mode advance by the frame time.</summary>
        static void Tick(float seconds)
        {
            foreach (PlayableGraphData d in live.ToArray())
                if (d.playing && d.mode != DirectorUpdateMode.Manual) new PlayableGraph { data = d }.Evaluate(seconds);
        }

        internal PlayableNode AddNode(AnimationClip clip, AnimatorRuntime runtime) => new PlayableNode { graph = Checked, clip = clip, runtime = runtime };
    }

    public static class PlayableExtensions
    {
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable { PlayableNode n = playable.GetHandle().node; return n != null && n.Alive; }
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => playable.GetHandle().Checked.time = value;
    }
}

namespace UnityEngine
{
    /// <summary>In namespace UnityEngine so that callers with only `using UnityEngine;` find SetSourcePlayable, as the plug-in does.</summary>
    public static class PlayableOutputExtensions
    {
        public static Playable GetSourcePlayable<U>(this U output) where U : struct, IPlayableOutput
            => new Playable { handle = new PlayableHandle { node = output.GetHandle().Checked.source } };
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable
            => output.GetHandle().Checked.source = value.GetHandle().Checked;
    }
}

namespace UnityEngine.Animations
{
    public struct AnimationClipPlayable : IPlayable
    {
        internal PlayableHandle handle;
        public PlayableHandle GetHandle() => handle;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
            => new AnimationClipPlayable { handle = new PlayableHandle { node = graph.AddNode(clip, null) } };
        public void SetApplyFootIK(bool value) => handle.Checked.applyFootIK = value;
        public void SetApplyPlayableIK(bool value) => handle.Checked.applyPlayableIK = value;
    }

    /// <summary>Runs its own copy of a controller's state machine, advanced by the graph.</summary>
    public struct AnimatorControllerPlayable : IPlayable
    {
        internal PlayableHandle handle;
        public PlayableHandle GetHandle() => handle;
        AnimatorRuntime Runtime => handle.Checked.runtime;
        public static AnimatorControllerPlayable Create(PlayableGraph graph, RuntimeAnimatorController controller)
            => new AnimatorControllerPlayable { handle = new PlayableHandle { node = graph.AddNode(null, new AnimatorRuntime(controller)) } };
        public int GetLayerCount() => Runtime.controller ? 1 : 0;
        public bool HasState(int layerIndex, int stateID) => layerIndex == 0 && Runtime.HasState(stateID);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => Runtime.Play(stateNameHash, normalizedTime, 0f);
        public void SetBool(string name, bool value) => Runtime.SetBool(Animator.StringToHash(name), value);
        public void SetFloat(string name, float value) => Runtime.SetFloat(Animator.StringToHash(name), value);
        public void SetInteger(string name, int value) => Runtime.SetInteger(Animator.StringToHash(name), value);
        public void SetTrigger(string name) => Runtime.SetTrigger(Animator.StringToHash(name));
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => layerIndex == 0 ? Runtime.CurrentClips : [];
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex) => layerIndex == 0 ? Runtime.NextClips : [];
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        internal PlayableOutputHandle handle;
        public PlayableOutputHandle GetHandle() => handle;
        /// <summary>Adds an output to the graph; the target animator then reports the graph's state from its state queries.</summary>
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var o = new PlayableOutputData { graph = graph.Checked, name = name, target = target };
            o.graph.outputs.Add(o);
            if (target) target.drivenBy = o;
            return new AnimationPlayableOutput { handle = new PlayableOutputHandle { data = o } };
        }
    }
}
