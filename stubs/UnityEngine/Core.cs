/*
 * Stand-in for Unity's time, logging, input, application, resources and physics queries (not Unity). Physics casts
 * test against each enabled collider's world bounds (an axis-aligned box), which is all the plug-in's ground,
 * line-of-sight and overlap checks need. Input keys are pressed by the host for the next frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime => inFixed ? fixedDeltaTime : frameDelta;
        public static float fixedDeltaTime { get; set; } = .02f;
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => frameDelta;
        /// <summary>
        /// Here this is the sum of the stepped frame lengths, the same as time, whereas in Unity it
        /// is real time that also runs on between frames.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; private set; }
        static float frameDelta;
        internal static bool inFixed;
        internal static void Advance(float seconds) { frameDelta = seconds; time += seconds; frameCount++; }
    }

    public static class Debug
    {
        /// <summary>
        /// These write to standard output, with a prefix for warnings, errors and exceptions,
        /// unlike Unity, which sends them to its console and log file.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public enum KeyCode { None = 0, Escape = 27, Space = 32, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Input
    {
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        /// <summary>True during the frame in which the host pressed the key (stand-in: the host calls Press).</summary>
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        /// <summary>Stand-in only: the host presses a key; GetKeyDown answers true until the end of the next frame stepped.</summary>
        public static void Press(KeyCode key) => pressed.Add(key);
        internal static void EndFrame() => pressed.Clear();
    }

    public static class Application
    {
        /// <summary>
        /// This stub returns a fixed string, unlike Unity, which reports the version of the running
        /// editor or player.
        /// </summary>
        public static string unityVersion => "6000.0.0f1 (stand-in)";
        /// <summary>
        /// Here this is settable and defaults to a folder under the working directory; in Unity the
        /// property is read-only and set by the platform.
        /// </summary>
        public static string streamingAssetsPath { get; set; } = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "StreamingAssets");
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        /// <summary>
        /// Only game objects and components kept by Engine can be found here, unlike Unity, which
        /// also returns loaded assets such as textures and materials.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.FindAll<T>(true).ToArray();
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    public struct LayerMask
    {
        /// <summary>The game's layers by name; unknown names have no layer.</summary>
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "static_solid", "item", "character_net", "vehicle", "Viewblock", "hitbox", "character_noenv", "pathblocker", "smoke", "WaterVolume", "weapon", "blocker", "ghost", "character_ghost" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(names, name);
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal; public float distance; public Collider collider;
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) => Physics.Hit(this, ray, 0f, maxDistance, out hit);
    }

    /// <summary>A box in the object's space; its world bounds enclose the turned and scaled box.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                Matrix4x4 m = transform.localToWorldMatrix; var b = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
                for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(center + Vector3.Scale(size * .5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2f;
        /// <summary>
        /// The box ignores the object's rotation and always stands along local Y, unlike Unity,
        /// whose bounds follow the turned capsule and its chosen direction axis.
        /// </summary>
        public override Bounds bounds { get { Vector3 s = transform.lossyScale; return new Bounds(transform.TransformPoint(center), new Vector3(radius * 2 * s.x, height * s.y, radius * 2 * s.z)); } }
    }

    /// <summary>
    /// Velocities, mass and constraints are only stored, and no physics step ever moves the body,
    /// unlike Unity, whose simulation applies them.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public static class Physics
    {
        public const int AllLayers = ~0, DefaultRaycastLayers = ~4, IgnoreRaycastLayer = 4;

        /// <summary>
        /// UseGlobal always lets triggers be hit. Unity does the same under its default
        /// queriesHitTriggers setting, but this stub has no such setting to change.
        /// </summary>
        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction triggers)
            => Engine.FindAll<Collider>(false).Where(c => c.enabled && ((1 << c.gameObject.layer) & mask) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        /// <summary>
        /// A ray against one collider's bounds grown by a radius (for sphere and capsule casts); such a
        /// cast that starts inside them or touching them (within a millimetre) misses the collider.
        /// </summary>
        internal static bool Hit(Collider c, Ray ray, float grow, float maxDistance, out RaycastHit hit)
        {
            hit = default; Bounds b = c.bounds; if (grow > 0) b.Expand(grow * 2f);
            if (grow > 0 && b.SqrDistance(ray.origin) < 1e-6f || !b.IntersectRay(ray, out float d) || d > maxDistance) return false;
            Vector3 p = ray.GetPoint(d), local = p - b.center, e = b.extents, n = Vector3.zero;
            float bx = e.x > 0 ? Math.Abs(local.x) / e.x : 0, by = e.y > 0 ? Math.Abs(local.y) / e.y : 0, bz = e.z > 0 ? Math.Abs(local.z) / e.z : 0;
            if (bx >= by && bx >= bz) n.x = Math.Sign(local.x); else if (by >= bz) n.y = Math.Sign(local.y); else n.z = Math.Sign(local.z);
            if (n == Vector3.zero) n = -ray.direction;
            hit = new RaycastHit { point = grow > 0 ? p - n * grow : p, normal = n, distance = d, collider = c };
            return true;
        }

        static bool Cast(Vector3 origin, Vector3 direction, float grow, out RaycastHit hit, float maxDistance, int mask, QueryTriggerInteraction triggers)
        {
            hit = default; bool any = false; var ray = new Ray(origin, direction);
            if (direction.sqrMagnitude < 1e-12f) return false;
            foreach (Collider c in Candidates(mask, triggers))
                if (Hit(c, ray, grow, maxDistance, out RaycastHit h) && (!any || h.distance < hit.distance)) { hit = h; any = true; }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(ray.origin, ray.direction, 0f, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(start, end - start, 0f, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(start, end - start, 0f, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, radius, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>The capsule is swept as the sphere around its middle grown to reach both ends.</summary>
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast((point1 + point2) * .5f, direction, radius + (point2 - point1).magnitude * .5f, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Any(c => c.bounds.SqrDistance(position) <= radius * radius);
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++) box.Encapsulate(center + orientation * Vector3.Scale(halfExtents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            return Candidates(layerMask, queryTriggerInteraction).Any(c => c.bounds.Intersects(box));
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (c.bounds.SqrDistance(position) <= radius * radius) results[n++] = c;
            }
            return n;
        }
    }
}
