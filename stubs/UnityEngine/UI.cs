/*
 * Stand-in for Unity's UI layer (not Unity): RectTransform with its anchor maths, Canvas (screen-driven root rect,
 * the willRenderCanvases event), CanvasRenderer, RectTransformUtility, Screen, and the UnityEngine.UI graphics the
 * plug-in builds and copies (Graphic, Image, RawImage, Mask, RectMask2D, LayoutElement), written from what the
 * plug-in calls. Rects, corners and screen points are computed as Unity documents them; nothing is drawn, so
 * graphic settings are plain values that read back what was set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    /// <summary>Screen size in pixels: 1920 × 1080 unless the host sets it (the setters are stand-in only).</summary>
    public static class Screen
    {
        static int w = 1920, h = 1080;
        public static int width { get => w; set { w = value; Canvas.Resize(); } }
        public static int height { get => h; set { h = value; Canvas.Resize(); } }
    }

    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    /// <summary>
    /// A Transform placed by anchors inside its parent RectTransform's rect. Unity stores anchoredPosition and derives
    /// localPosition from it; here localPosition stays the Transform's, so each read first brings it up to date: a
    /// local position changed through the Transform API since the last sync is adopted (anchoredPosition follows it),
    /// otherwise localPosition is rewritten from anchoredPosition and the parent's current rect.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        internal Vector2 min = new Vector2(.5f, .5f), max = new Vector2(.5f, .5f), pv = new Vector2(.5f, .5f), size = new Vector2(100, 100);
        Vector2 anchored;
        Vector3 written;

        public Vector2 anchorMin { get { Refresh(); return min; } set { Refresh(); min = value; Changed(true); } }
        public Vector2 anchorMax { get { Refresh(); return max; } set { Refresh(); max = value; Changed(true); } }
        public Vector2 pivot { get { Refresh(); return pv; } set { Refresh(); pv = value; Changed(true); } }
        public Vector2 sizeDelta { get { Refresh(); return size; } set { Refresh(); size = value; Changed(true); } }
        public Vector2 anchoredPosition { get { Refresh(); return anchored; } set { Refresh(); anchored = value; Changed(false); } }
        public Vector3 anchoredPosition3D
        {
            get { Refresh(); return new Vector3(anchored.x, anchored.y, localPosition.z); }
            set { Refresh(); anchored = value; Vector3 lp = localPosition; localPosition = written = new Vector3(lp.x, lp.y, value.z); Changed(false); }
        }
        /// <summary>The lower left corner relative to the lower left anchor.</summary>
        public Vector2 offsetMin
        {
            get { Refresh(); return anchored - size * pv; }
            set { Refresh(); Vector2 d = value - (anchored - size * pv); size -= d; anchored += d * (Vector2.one - pv); Changed(true); }
        }
        /// <summary>The upper right corner relative to the upper right anchor.</summary>
        public Vector2 offsetMax
        {
            get { Refresh(); return anchored + size * (Vector2.one - pv); }
            set { Refresh(); Vector2 d = value - (anchored + size * (Vector2.one - pv)); size += d; anchored += d * pv; Changed(true); }
        }
        /// <summary>The rectangle in this transform's local space, relative to the pivot.</summary>
        public Rect rect { get { Refresh(); return Local(); } }

        public void SetSizeWithCurrentAnchors(Axis axis, float value)
        {
            Refresh();
            int i = (int)axis;
            size[i] = value - ParentSize()[i] * (max[i] - min[i]);
            Changed(true);
        }

        /// <summary>Bottom left, top left, top right, bottom right, in local space.</summary>
        public void GetLocalCorners(Vector3[] corners)
        {
            if (corners == null || corners.Length < 4) { Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements."); return; }
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }

        /// <summary>The local corners carried into world space through this transform and its parents.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            if (corners == null || corners.Length < 4) { Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements."); return; }
            GetLocalCorners(corners);
            Matrix4x4 m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) corners[i] = m.MultiplyPoint(corners[i]);
        }

        Rect Local() { Vector2 s = ParentSize() * (max - min) + size; return new Rect(-pv.x * s.x, -pv.y * s.y, s.x, s.y); }
        Vector2 ParentSize() => parentT is RectTransform p ? p.Local().size : Vector2.zero;

        /// <summary>Where anchoredPosition is measured from: the pivot's share of the anchor rect, in the parent's space.</summary>
        Vector2 Reference()
        {
            if (!(parentT is RectTransform p)) return Vector2.zero;
            Rect r = p.Local();
            return r.min + r.size * (min + (max - min) * pv);
        }

        /// <summary>Brings this rect and its ancestors up to date, root first.</summary>
        internal void Refresh() { (parentT as RectTransform)?.Refresh(); Settle(); }

        void Settle()
        {
            Canvas canvas = go == null ? null : go.GetComponent(typeof(Canvas)) as Canvas;
            if (canvas && canvas.Drives)
            {
                Rect before = Local();
                canvas.Place(this);
                written = localPosition; anchored = (Vector2)written - Reference();
                Rect after = Local();
                if (before.width != after.width || before.height != after.height) Cascade(this);
                return;
            }
            Vector3 lp = localPosition;
            if (lp.x != written.x || lp.y != written.y || lp.z != written.z) { anchored = (Vector2)lp - Reference(); written = lp; return; }
            Vector2 want = Reference() + anchored;
            if (want.x != lp.x || want.y != lp.y) localPosition = written = new Vector3(want.x, want.y, lp.z);
        }

        /// <summary>After a change to this rect, places it again and, when its size or pivot may have moved, its child rects.</summary>
        void Changed(bool children)
        {
            Settle();
            if (children) Cascade(this);
        }

        static void Cascade(Transform t)
        {
            foreach (Transform c in t.children)
                if (c is RectTransform r && r) { r.Settle(); Cascade(r); }
        }
    }

    /// <summary>
    /// A root canvas that renders in screen space owns its RectTransform: it spans the screen (or the camera's pixels)
    /// divided by scaleFactor, centred on the screen for overlay, or planeDistance in front of the camera.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        /// <summary>Raised once a frame just before the cameras render.</summary>
        public static event WillRenderCanvases willRenderCanvases;

        RenderMode mode;
        Camera cameraValue;
        float scale = 1f, distance = 100f;
        /// <summary>A nested canvas renders the way its root canvas does.</summary>
        public RenderMode renderMode { get => isRootCanvas ? mode : rootCanvas.renderMode; set { mode = value; Resized(); } }
        public Camera worldCamera { get => cameraValue; set { cameraValue = value; Resized(); } }
        public float scaleFactor { get => scale; set { scale = value; Resized(); } }
        public float planeDistance { get => distance; set { distance = value; Resized(); } }
        public bool isRootCanvas => Above() == null;
        public Canvas rootCanvas { get { Canvas c = this; for (Canvas p = Above(); p != null; p = p.Above()) c = p; return c; } }

        Canvas Above()
        {
            for (Transform t = transform.parent; t != null; t = t.parent)
                if (t.gameObject.GetComponent(typeof(Canvas)) is Canvas c && c && c.enabled) return c;
            return null;
        }

        void OnEnable() => Resized();
        void Resized() { if (transform is RectTransform rt) rt.Refresh(); }

        internal bool Drives => enabled && mode != RenderMode.WorldSpace && isRootCanvas;

        /// <summary>Fits every screen-space root canvas to the current screen (or camera).</summary>
        internal static void Resize() { foreach (Canvas c in Engine.FindAll<Canvas>(false).ToList()) c.Resized(); }

        internal void Place(RectTransform rt)
        {
            float factor = scale > 0 ? scale : 1f;
            Camera cam = mode == RenderMode.ScreenSpaceCamera && worldCamera ? worldCamera : null;
            Vector2 pixels = cam ? new Vector2(cam.pixelWidth, cam.pixelHeight) : new Vector2(Screen.width, Screen.height);
            rt.min = rt.max = Vector2.zero; rt.pv = new Vector2(.5f, .5f); rt.size = pixels / factor;
            if (cam == null)
            {
                rt.localScale = Vector3.one * factor;
                rt.rotation = Quaternion.identity;
                rt.position = new Vector3(pixels.x * .5f, pixels.y * .5f, 0f);
            }
            else
            {
                // World units per pixel on a plane planeDistance in front of a perspective camera.
                float unit = 2f * planeDistance * Mathf.Tan(cam.fieldOfView * .5f * Mathf.Deg2Rad) / Mathf.Max(1f, pixels.y);
                rt.localScale = Vector3.one * (unit * factor);
                rt.rotation = cam.transform.rotation;
                rt.position = cam.transform.position + cam.transform.forward * planeDistance;
            }
        }

        /// <summary>Called by the frame loop before cameras render: sizes the root canvases, then raises willRenderCanvases.</summary>
        internal static void SendWillRender()
        {
            Resize();
            try { willRenderCanvases?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    /// <summary>Holds the alpha a graphic's fades write, and whether it is culled.</summary>
    public sealed class CanvasRenderer : Component
    {
        float alpha = 1f;
        public bool cull { get; set; }
        public void SetAlpha(float value) => alpha = value;
        public float GetAlpha() => alpha;
        /// <summary>The renderer's alpha times its canvas groups' (there are none in the stand-in).</summary>
        public float GetInheritedAlpha() => alpha;
    }

    public static class RectTransformUtility
    {
        /// <summary>Without a camera (overlay canvases) world space is screen space.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);

        /// <summary>Casts the screen point's ray onto the rect's plane and returns the hit in the rect's local space.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            rect.Refresh();
            Ray ray = cam == null ? new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward) : cam.ScreenPointToRay(screenPoint);
            Vector3 normal = rect.rotation * Vector3.back, point = rect.position;
            float along = Vector3.Dot(ray.direction, normal), distance = 0f;
            // A ray lying in the plane counts as hitting it at its origin.
            if (Vector3.Dot(Vector3.Normalize(point - ray.origin), normal) != 0f)
            {
                if (Mathf.Abs(along) < 1e-6f) return false;
                distance = Vector3.Dot(point - ray.origin, normal) / along;
                if (distance <= 0f) return false;
            }
            worldPoint = ray.GetPoint(distance);
            return true;
        }

        /// <summary>The box, in root's local space, around the world corners of child and its active child rects.</summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            RectTransform[] rects = child.GetComponentsInChildren<RectTransform>(false);
            if (rects.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var corners = new Vector3[4];
            Vector3 low = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), high = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            Matrix4x4 toLocal = root.worldToLocalMatrix;
            foreach (RectTransform r in rects)
            {
                r.GetWorldCorners(corners);
                for (int i = 0; i < 4; i++) { Vector3 v = toLocal.MultiplyPoint3x4(corners[i]); low = Vector3.Min(low, v); high = Vector3.Max(high, v); }
            }
            var b = new Bounds(low, Vector3.zero); b.Encapsulate(high);
            return b;
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Base of every UI graphic; CrossFadeAlpha fades the CanvasRenderer's alpha over frames.</summary>
    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : MonoBehaviour
    {
        sealed class Fade { public CanvasRenderer renderer; public float from, to, length, time; }
        static readonly List<Fade> fades = new List<Fade>();
        static Graphic() { Engine.Ticked += Advance; }

        public virtual Color color { get; set; } = Color.white;
        public virtual Material material { get; set; }
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();

        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            CanvasRenderer r = canvasRenderer;
            if (!r) return;
            fades.RemoveAll(f => f.renderer == r);
            if (r.GetAlpha() == alpha) return;
            if (duration <= 0f || !gameObject.activeInHierarchy) { r.SetAlpha(alpha); return; }
            fades.Add(new Fade { renderer = r, from = r.GetAlpha(), to = alpha, length = duration });
        }

        static void Advance(float seconds)
        {
            foreach (Fade f in fades.ToArray())
            {
                if (!f.renderer) { fades.Remove(f); continue; }
                f.time += seconds;
                f.renderer.SetAlpha(Mathf.Lerp(f.from, f.to, f.time / f.length));
                if (f.time >= f.length) fades.Remove(f);
            }
        }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        Sprite overrideValue;
        float fill = 1f;
        public Sprite sprite { get; set; }
        /// <summary>Reads back the sprite being shown: the override if one is set, else sprite.</summary>
        public Sprite overrideSprite { get => overrideValue ? overrideValue : sprite; set => overrideValue = value; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    [RequireComponent(typeof(RectTransform))]
    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : MonoBehaviour
    {
        public Vector4 padding { get; set; }
        public Vector2Int softness { get; set; }
    }

    /// <summary>There are no layout groups in the stand-in, so these settings are only read back.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : MonoBehaviour
    {
        public virtual bool ignoreLayout { get; set; }
    }
}
