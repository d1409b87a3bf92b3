/*
 * Stand-in for Unity's object model (not Unity): Object with its destroyed-equals-null semantics, GameObject (whose
 * state, once destroyed, throws MissingReferenceException), Component, Behaviour, MonoBehaviour and Transform, written
 * from what the plug-in calls. Instantiate copies a hierarchy with its components and points references inside the copy
 * at the copied objects; Destroy takes effect at the end of the frame. The frame itself is stepped by Engine (Engine.cs).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }

    public class Object
    {
        static int nextId = 1;
        int id = nextId++;
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        /// <summary>
        /// Gives the short type name, as in "Cube (GameObject)"; Unity prints the
        /// namespace-qualified type, as in "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Makes a shallow copy of this object's own fields; subclasses deep-copy what they own.</summary>
        internal virtual Object CloneObject() { var copy = (Object)MemberwiseClone(); copy.ResetIdentity(); return copy; }
        void ResetIdentity() { id = nextId++; destroyed = false; }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Engine.Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => Engine.Clone(original, null, false, null, null);
        public static void Destroy(Object obj) => Engine.Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) => Engine.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        /// <summary>
        /// allowDestroyingAssets is ignored and anything is destroyed at once; Unity refuses to
        /// destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Engine.DestroyNow(obj);
        /// <summary>
        /// Does nothing here; Unity moves the object to a scene that outlives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        /// <summary>
        /// sortMode is ignored, so results come in Engine.FindAll's order even for InstanceID,
        /// which Unity sorts by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => Engine.FindAll<T>(inactive == FindObjectsInactive.Include).ToArray();
        public static T FindObjectOfType<T>() where T : Object => Engine.FindAll<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => Engine.FindAll<T>(false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.FindAll<T>(false).ToArray();
    }

    public struct Scene
    {
        internal bool valid;
        /// <summary>
        /// Every valid scene is named "main" here; Unity reports the real scene's name.
        /// </summary>
        public string name => valid ? "main" : "";
        public bool IsValid() => valid;
    }

    public sealed class MissingReferenceException : Exception { public MissingReferenceException(string message) : base(message) { } }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            var transform = new Transform { go = this }; components.Add(transform); Engine.Track(transform);
            Engine.Register(this);
            foreach (Type t in types) AddComponent(t);
        }
        internal GameObject(bool bare) { }
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is kept as the layer; Unity rejects layers outside 0 to 31 with an error.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag, and CompareTag just compares strings; Unity throws when
        /// a tag is not defined in its tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        /// <summary>Objects under Engine.Assets are assets (prefabs), outside any scene.</summary>
        public Scene scene => new Scene { valid = transform.root != Engine.Assets.transform };
        public bool activeSelf => Alive.activeSelfFlag;
        /// <summary>
        /// Unlike activeSelf, this does not go through Alive, so a destroyed object still answers,
        /// as do its name, tag and layer; Unity throws MissingReferenceException for all of them.
        /// </summary>
        public bool activeInHierarchy => activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => Engine.SetActive(Alive, value);
        /// <summary>As in Unity, a destroyed game object's state can't be read or changed.</summary>
        GameObject Alive => destroyed ? throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.") : this;
        public Component AddComponent(Type type) => Engine.AddComponent(this, type);
        public T AddComponent<T>() where T : Component => (T)Engine.AddComponent(this, typeof(T));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) { foreach (Component c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && (object)component is Object o && o; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => transform.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        /// <summary>
        /// Matches the whole name only; Unity treats a name containing '/' as a path down the
        /// hierarchy, which this stub never does.
        /// </summary>
        public static GameObject Find(string name) => Engine.FindAll<Transform>(false).Select(t => t.gameObject).FirstOrDefault(g => g.name == name);
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.CompareTag(t);
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { var l = new List<Component>(); Collect(transform, type, includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear(); var l = new List<Component>(); Collect(transform, typeof(T), includeInactive, l);
            foreach (Component c in l) results.Add((T)(object)c);
        }
        static void Collect(Transform t, Type type, bool inactive, List<Component> into)
        {
            if (!inactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.components) if (!c.destroyed && type.IsInstanceOfType(c)) into.Add(c);
            foreach (Transform child in t.children.ToArray()) Collect(child, type, inactive, into);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                Component c = t.gameObject.GetComponent(typeof(T)); if (c) return (T)(object)c;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            // includeInactive is ignored, so components on inactive ancestors are always included;
            // Unity leaves them out unless it is true.
            for (Transform t = transform; t != null; t = t.parent) l.AddRange(t.gameObject.GetComponents<T>());
            return l.ToArray();
        }
        /// <summary>Called on a copy made by Instantiate, after its fields were copied, so a component can deep-copy the state it owns.</summary>
        protected internal virtual void OnCopied() { }
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set { if (enabledFlag == value) return; enabledFlag = value; Engine.EnabledChanged(this); }
        }
        public bool isActiveAndEnabled => enabledFlag && go != null && go.activeInHierarchy && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute { public int order; public DefaultExecutionOrder(int order) { this.order = order; } }
    /// <summary>
    /// Takes one type; Unity's RequireComponent also has constructors for two and three types
    /// (m_Type1, m_Type2).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type t) { m_Type0 = t; } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();
        Vector3 lp; Quaternion lr = Quaternion.identity; Vector3 ls = Vector3.one;
        public bool hasChanged { get; set; }
        public Vector3 localPosition { get => lp; set { lp = value; hasChanged = true; } }
        public Quaternion localRotation { get => lr; set { lr = value.normalized; hasChanged = true; } }
        public Vector3 localScale { get => ls; set { ls = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public Transform GetChild(int i) => children[i];
        /// <summary>
        /// A root transform keeps its place; Unity reorders root objects within their scene.
        /// </summary>
        public void SetSiblingIndex(int i) { if (parentT == null) return; parentT.children.Remove(this); parentT.children.Insert(Math.Clamp(i, 0, parentT.children.Count), this); }
        public Matrix4x4 localToWorldMatrix => parentT == null ? Matrix4x4.TRS(lp, lr, ls) : parentT.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentT == null ? lp : parentT.TransformPoint(lp);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? lr : parentT.rotation * lr;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT == null ? ls : Vector3.Scale(parentT.lossyScale, ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 TransformPoint(Vector3 p) { Vector3 q = lp + lr * Vector3.Scale(ls, p); return parentT == null ? q : parentT.TransformPoint(q); }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(lr) * ((parentT == null ? p : parentT.InverseTransformPoint(p)) - lp);
            return new Vector3(ls.x == 0 ? 0 : q.x / ls.x, ls.y == 0 ? 0 : q.y / ls.y, ls.z == 0 ? 0 : q.z / ls.z);
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) { Vector3 q = lr * Vector3.Scale(ls, v); return parentT == null ? q : parentT.TransformVector(q); }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public void Translate(Vector3 d) => position += rotation * d;
        public void Translate(Vector3 d, Space space) => position += space == Space.World ? d : rotation * d;
        public void Rotate(Vector3 euler) => localRotation = localRotation * Quaternion.Euler(euler);
        public void Rotate(Vector3 euler, Space space) { if (space == Space.World) rotation = Quaternion.Euler(euler) * rotation; else Rotate(euler); }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 up) { Vector3 d = target - position; if (d.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(d, up); }
        public void LookAt(Transform target) => LookAt(target.position);
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            bool wasActive = go.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(ps.x == 0 ? ws.x : ws.x / ps.x, ps.y == 0 ? ws.y : ws.y / ps.y, ps.z == 0 ? ws.z : ws.z / ps.z);
            }
            Engine.ActiveChanged(go, wasActive);
        }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
        /// <summary>Finds a descendant by a slash-separated path of child names.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children) if (c && c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }
}
