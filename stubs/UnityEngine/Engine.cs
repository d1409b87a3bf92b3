/*
 * Stand-in for Unity's player loop (not Unity): keeps the scene's game objects, adds components, turns objects on
 * and off, copies hierarchies for Instantiate, destroys at the end of a frame and steps frames, calling the
 * behaviours' Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, the camera callbacks, OnGUI, OnDisable and
 * OnDestroy as Unity does. The host drives it: Engine.Step(seconds) runs one frame; nothing is rendered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<GameObject> scene = new List<GameObject>();
        static readonly List<(Object obj, float at)> doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static float fixedAccumulator;
        /// <summary>Subsystems that advance on their own each frame (animators, particles, audio) hook in here; it runs after Update and before LateUpdate.</summary>
        internal static event Action<float> Ticked;

        static GameObject assets;
        /// <summary>Stand-in only: the inactive root that holds the assets (prefabs); objects under it have no valid scene.</summary>
        public static GameObject Assets { get { if (!assets) { assets = new GameObject("Assets (stand-in)"); assets.SetActive(false); } return assets; } }

        /// <summary>Every live game object, in creation order.</summary>
        public static IEnumerable<GameObject> Objects => scene.Where(g => g);

        internal static void Register(GameObject go) => scene.Add(go);

        /// <summary>Stand-in only: destroys every object at once, as quitting does, so that a new world can be built.</summary>
        public static void Reset()
        {
            foreach (GameObject g in scene.Where(g => g && g.transform.parent == null).ToList()) DestroyNow(g);
            scene.Clear(); doomed.Clear(); awake.Clear(); assets = null; byType.Clear(); matching.Clear();
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type == typeof(Transform)) return go.transform;
            foreach (RequireComponent need in type.GetCustomAttributes<RequireComponent>(true))
                if (!go.GetComponent(need.m_Type0)) AddComponent(go, need.m_Type0);
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(go.transform)) return go.transform;
                return ReplaceTransform(go, (Transform)Activator.CreateInstance(type, true));
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = go; go.components.Add(c); Track(c);
            if (go.activeInHierarchy) { Wake(c); if (c is Behaviour b && b.enabledFlag) Send(c, "OnEnable"); }
            return c;
        }

        static Transform ReplaceTransform(GameObject go, Transform t)
        {
            Transform old = go.transform;
            t.go = go; t.parentT = old.parentT; t.children = old.children;
            t.localPosition = old.localPosition; t.localRotation = old.localRotation; t.localScale = old.localScale;
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = t;
            foreach (Transform c in t.children) c.parentT = t;
            go.components[0] = t; old.destroyed = true; Untrack(old); Track(t);
            return t;
        }

        static readonly HashSet<Component> awake = new HashSet<Component>();
        static void Wake(Component c) { if (awake.Add(c)) Send(c, "Awake"); }

        internal static void SetActive(GameObject go, bool value)
        {
            if (go.activeSelfFlag == value) return;
            bool was = go.activeInHierarchy; go.activeSelfFlag = value; ActiveChanged(go, was);
        }

        /// <summary>Sends OnEnable (after a first Awake) or OnDisable to the part of the hierarchy whose state flipped.</summary>
        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy; if (now == wasActive) return;
            foreach (GameObject g in Subtree(go, true))
                foreach (Component c in g.components.ToArray())
                {
                    if (c.destroyed) continue;
                    if (now) { Wake(c); if (c is Behaviour b && b.enabledFlag) Send(c, "OnEnable"); }
                    else if (c is Behaviour b && b.enabledFlag) Send(c, "OnDisable");
                }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.destroyed || b.go == null || !b.go.activeInHierarchy) return;
            if (b.enabledFlag) { Wake(b); Send(b, "OnEnable"); } else Send(b, "OnDisable");
        }

        /// <summary>The object and its descendants; with activeOnly, descendants switched off themselves are left out.</summary>
        static IEnumerable<GameObject> Subtree(GameObject go, bool activeOnly)
        {
            yield return go;
            foreach (Transform c in go.transform.children.ToArray())
                if (c && (!activeOnly || c.gameObject.activeSelfFlag))
                    foreach (GameObject g in Subtree(c.gameObject, activeOnly)) yield return g;
        }

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) { Object copy = original.CloneObject(); copy.name = original.name + "(Clone)"; return copy; }
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyTree(source, map);
            root.name = source.name + "(Clone)";
            Transform rt = root.transform;
            rt.parentT = null;
            if (parent != null)
            {
                if (worldStays && position == null) { rt.SetParent(parent, true); rt.position = source.transform.position; rt.rotation = source.transform.rotation; }
                else rt.SetParent(parent, false);
            }
            if (position != null) { rt.position = position.Value; rt.rotation = rotation ?? Quaternion.identity; }
            foreach (Object copy in map.Values) Remap(copy, map);
            foreach (Object copy in map.Values) if (copy is Component c) c.OnCopied();
            if (root.activeInHierarchy)
                foreach (GameObject g in Subtree(root, true))
                    foreach (Component c in g.components.ToArray()) { Wake(c); if (c is Behaviour b && b.enabledFlag && !c.destroyed) Send(c, "OnEnable"); }
            return original is GameObject ? root : map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(true) { name = source.name, layer = source.layer, tag = source.tag, activeSelfFlag = source.activeSelfFlag };
            scene.Add(go); map[source] = go;
            foreach (Component c in source.components)
            {
                if (c.destroyed) continue;
                var copy = (Component)c.CloneObject(); copy.go = go; go.components.Add(copy); map[c] = copy; Track(copy);
                if (copy is Transform t) t.children = new List<Transform>();
                if (copy is MonoBehaviour m) m.started = false;
            }
            foreach (Transform child in source.transform.children)
            {
                if (!child) continue;
                GameObject cc = CopyTree(child.gameObject, map);
                cc.transform.parentT = go.transform; go.transform.children.Add(cc.transform);
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var f)) return f;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => x.Name != "go" && x.Name != "children" && x.Name != "parentT"));
            return fieldCache[type] = list.ToArray();
        }

        /// <summary>Points references to objects of the copied hierarchy at their copies, and gives arrays and lists their own storage.</summary>
        static void Remap(Object copy, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in Fields(copy.GetType()))
            {
                if (f.IsInitOnly && !f.FieldType.IsArray) continue;
                object v = f.GetValue(copy);
                if (v is Object o) { if (map.TryGetValue(o, out Object m)) f.SetValue(copy, m); }
                else if (v is Array a && !(v is string))
                {
                    var n = (Array)a.Clone();
                    for (int i = 0; i < n.Length; i++) if (n.GetValue(i) is Object e && map.TryGetValue(e, out Object m)) n.SetValue(m, i);
                    f.SetValue(copy, n);
                }
                else if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                {
                    var n = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in list) n.Add(e is Object eo && map.TryGetValue(eo, out Object m) ? m : e);
                    f.SetValue(copy, n);
                }
            }
        }

        internal static void Destroy(Object obj, float delay) { if (obj) doomed.Add((obj, Time.time + delay)); }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                bool active = go.activeInHierarchy;
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray().Reverse()) DestroyComponent(c, active);
                go.transform.parentT?.children.Remove(go.transform);
                go.destroyed = true; scene.Remove(go);
            }
            else if (obj is Transform t) DestroyNow(t.gameObject);
            else if (obj is Component c) { DestroyComponent(c, c.go.activeInHierarchy); c.go.components.Remove(c); }
            else obj.destroyed = true;
        }

        static void DestroyComponent(Component c, bool active)
        {
            if (c.destroyed) return;
            if (active && c is Behaviour b && b.enabledFlag) Send(c, "OnDisable");
            if (awake.Remove(c)) Send(c, "OnDestroy");
            c.destroyed = true; Untrack(c);
        }

        static readonly Dictionary<Type, List<Component>> byType = new Dictionary<Type, List<Component>>();
        static readonly Dictionary<Type, Type[]> matching = new Dictionary<Type, Type[]>();

        /// <summary>Live components are kept by their exact type, so finding those of a type visits only them.</summary>
        internal static void Track(Component c)
        {
            if (!byType.TryGetValue(c.GetType(), out var list)) { byType[c.GetType()] = list = new List<Component>(); matching.Clear(); }
            list.Add(c);
        }
        static void Untrack(Component c) { if (byType.TryGetValue(c.GetType(), out var list)) list.Remove(c); }

        internal static IEnumerable<T> FindAll<T>(bool includeInactive)
        {
            if (typeof(T) == typeof(GameObject))
            {
                foreach (GameObject g in scene.ToArray()) if (g && (includeInactive || g.activeInHierarchy)) yield return (T)(object)g;
                yield break;
            }
            if (!matching.TryGetValue(typeof(T), out Type[] types)) matching[typeof(T)] = types = byType.Keys.Where(typeof(T).IsAssignableFrom).ToArray();
            foreach (Type type in types)
                foreach (Component c in byType[type].ToArray())
                    if (!c.destroyed && c.go && (includeInactive || (c.go.activeInHierarchy && (!(c is Behaviour b) || b.enabledFlag)))) yield return (T)(object)c;
        }

        static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name);
            return messages[(type, name)] = m;
        }

        /// <summary>Calls a Unity message on a component if its class has one; an exception is logged and the frame goes on, as in Unity.</summary>
        internal static void Send(Component c, string name, params object[] args)
        {
            MethodInfo m = Message(c.GetType(), name); if (m == null) return;
            try { m.Invoke(c, m.GetParameters().Length == args.Length ? args : new object[m.GetParameters().Length]); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static int Order(Component c)
        {
            if (!orders.TryGetValue(c.GetType(), out int order)) orders[c.GetType()] = order = c.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        }
        static List<MonoBehaviour> Live() => FindAll<MonoBehaviour>(false).Where(b => b.isActiveAndEnabled).OrderBy(Order).ToList();

        /// <summary>Runs one frame of the given length.</summary>
        public static void Step(float seconds)
        {
            // The frame length is taken exactly as the host gives it, with no time scale, unlike
            // Unity, where Time.timeScale stretches deltaTime.
            Time.Advance(seconds);
            foreach (MonoBehaviour b in Live()) if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            fixedAccumulator += seconds;
            // The behaviours live at the frame's first physics step take all of this frame's steps.
            List<MonoBehaviour> physics = null;
            // Any number of steps runs until the accumulated time is used up, unlike Unity, which
            // limits the fixed steps of one frame by its maximum allowed timestep.
            while (fixedAccumulator >= Time.fixedDeltaTime)
            {
                // Time.time keeps the frame's value during these steps, whereas Unity reports the
                // fixed step's own time inside FixedUpdate.
                fixedAccumulator -= Time.fixedDeltaTime; Time.inFixed = true;
                foreach (MonoBehaviour b in physics ??= Live()) if (b.isActiveAndEnabled) Send(b, "FixedUpdate");
                Time.inFixed = false;
            }
            foreach (MonoBehaviour b in Live()) if (b.isActiveAndEnabled) Send(b, "Update");
            Ticked?.Invoke(seconds);
            foreach (MonoBehaviour b in Live()) if (b.isActiveAndEnabled) Send(b, "LateUpdate");
            Render();
            // OnGUI runs once for Repaint, plus once for MouseUp when the host queued input, with
            // no Layout event, unlike Unity, which sends Layout before each event.
            GUI.RunFrame(Live().Where(b => Message(b.GetType(), "OnGUI") != null).ToList(), b => Send(b, "OnGUI"));
            Input.EndFrame();
            // Objects whose delay has run out are destroyed only here, after rendering and OnGUI,
            // whereas Unity destroys them after the Update loop and before rendering.
            EndFrame();
        }

        /// <summary>Each enabled camera, by depth, calls its behaviours' OnPreCull, OnPreRender, OnRenderImage and OnPostRender.</summary>
        static void Render()
        {
            Canvas.SendWillRender();
            foreach (Camera cam in FindAll<Camera>(false).Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToList())
            {
                Camera.current = cam;
                var effects = cam.GetComponents<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList();
                foreach (var b in effects) Send(b, "OnPreCull");
                foreach (var b in effects) Send(b, "OnPreRender");
                var chain = effects.Where(b => Message(b.GetType(), "OnRenderImage") != null).ToList();
                RenderTexture src = RenderTexture.GetTemporary(cam.pixelWidth, cam.pixelHeight, 24);
                for (int i = 0; i < chain.Count; i++)
                {
                    RenderTexture dst = i == chain.Count - 1 ? null : RenderTexture.GetTemporary(cam.pixelWidth, cam.pixelHeight, 24);
                    Send(chain[i], "OnRenderImage", src, dst);
                    RenderTexture.ReleaseTemporary(src); src = dst;
                }
                if (src != null) RenderTexture.ReleaseTemporary(src);
                foreach (var b in effects) Send(b, "OnPostRender");
                Camera.current = null;
            }
        }

        static void EndFrame()
        {
            var due = doomed.Where(d => d.at <= Time.time + 1e-6f).ToList();
            doomed.RemoveAll(d => d.at <= Time.time + 1e-6f);
            foreach (var d in due) DestroyNow(d.obj);
        }
    }
}
