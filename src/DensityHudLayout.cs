/*
 * Picks a slot for a HUD panel inside its parent rect where it overlaps no other visible UI. Place
 * collects the screen-space UI graphics as padded boxes in the parent's local space. It then tries
 * a fixed grid of slots and applies the first free one as the panel's anchored position. The
 * search reruns at most once per unscaled second unless the parent, width, bottom offset or parent
 * size changes; otherwise the cached result is reapplied, and Clear forces a rerun.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VikingMushrooms.Systems
{
    internal static class DensityHudLayout
    {
        private static readonly List<Graphic> Graphics = new List<Graphic>();
        private static readonly List<Rect> Obstacles = new List<Rect>();
        private static readonly HashSet<Graphic> Seen = new HashSet<Graphic>();
        private static readonly Vector3[] Corners = new Vector3[4];
        private static float Next, Width, Bottom; private static Vector2 Position; private static RectTransform Parent; private static Rect Viewport; private static bool Fits;

        /// <summary>
        /// Maps the four world corners to screen points with each canvas's camera (null for overlay
        /// canvases), then into the reference's local space. Their min and max give an axis-aligned
        /// box even for rotated graphics.
        /// </summary>
        private static Rect Bounds(RectTransform rect, RectTransform reference)
        {
            Canvas canvas = rect.GetComponentInParent<Canvas>(), referenceCanvas = reference.GetComponentInParent<Canvas>();
            Camera rectCamera = canvas && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera : null;
            Camera referenceCamera = referenceCanvas && referenceCanvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? referenceCanvas.rootCanvas.worldCamera : null;
            rect.GetWorldCorners(Corners);
            Vector2 low = new Vector2(float.MaxValue, float.MaxValue), high = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < 4; i++) { Vector2 screen = RectTransformUtility.WorldToScreenPoint(rectCamera, Corners[i]); Vector2 local; RectTransformUtility.ScreenPointToLocalPointInRectangle(reference, screen, referenceCamera, out local); low = Vector2.Min(low, local); high = Vector2.Max(high, local); }
            return Rect.MinMaxRect(low.x, low.y, high.x, high.y);
        }

        internal static bool Place(RectTransform root)
        {
            RectTransform parent = root.parent as RectTransform;
            // Without a RectTransform parent there is nothing to avoid, so the panel is left alone
            // and counts as fitting.
            if (!parent) return true;
            float width = root.rect.width, bottom = ModConfig.F("Hud.DensityBottomOffset");
            if (Time.unscaledTime >= Next || parent != Parent || width != Width || bottom != Bottom || Viewport != parent.rect)
            {
                Next = Time.unscaledTime + 1f; Parent = parent; Width = width; Bottom = bottom; Viewport = parent.rect;
                Obstacles.Clear(); Seen.Clear();
                foreach (Canvas canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                    if (canvas.isActiveAndEnabled && canvas.renderMode != RenderMode.WorldSpace)
                    {
                        canvas.GetComponentsInChildren(false, Graphics);
                        // Seen stops a graphic under nested canvases from being counted once per
                        // enclosing canvas. The panel's own children, near-transparent graphics
                        // (own or inherited alpha below 0.02) and culled graphics are skipped.
                        foreach (Graphic graphic in Graphics)
                            if (graphic && Seen.Add(graphic) && graphic.isActiveAndEnabled && !graphic.transform.IsChildOf(root) && graphic.color.a >= .02f && graphic.canvasRenderer.GetInheritedAlpha() >= .02f && !graphic.canvasRenderer.cull)
                            {
                                Rect bounds = Bounds(graphic.rectTransform, parent);
                                // Boxes over 60% of the parent's area count as backgrounds and are
                                // ignored, and so are slivers under one unit; kept boxes grow by 8
                                // units on each side.
                                if (bounds.width * bounds.height <= Viewport.width * Viewport.height * .6f && bounds.width >= 1f && bounds.height >= 1f)
                                { bounds.xMin -= 8; bounds.xMax += 8; bounds.yMin -= 8; bounds.yMax += 8; Obstacles.Add(bounds); }
                            }
                    }
                Graphics.Clear(); Seen.Clear();
                Fits = false;
                // Tries up to 8 rows of 44 units, each row trying the centre, then left and right
                // shifted by width plus 24, and keeping 12 units from the side and top edges.
                // Example: width 200, bottom 40 and a parent spanning -960..960 by -540..540 give
                // a row 0 centre slot at x -100..100, y -504..-460.
                for (int line = 0; line < 8 && !Fits; line++)
                {
                    foreach (float x in new[] { 0f, -(width + 24f), width + 24f })
                    {
                        float y = bottom + line * 44;
                        Rect candidate = new Rect(Viewport.center.x + x - width * .5f, Viewport.yMin + y - 4f, width, 44f);
                        if (candidate.xMin >= Viewport.xMin + 12f && candidate.xMax <= Viewport.xMax - 12f && candidate.yMax <= Viewport.yMax - 12f)
                        {
                            bool blocked = false;
                            foreach (Rect obstacle in Obstacles) if (candidate.Overlaps(obstacle)) { blocked = true; break; }
                            if (!blocked) { Position = new Vector2(x, y); Fits = true; break; }
                        }
                    }
                }
                Obstacles.Clear();
            }
            // If nothing fit, the last Position (zero before any success) is still applied and
            // false is returned.
            root.anchoredPosition = Position;
            return Fits;
        }
        internal static void Clear() { Next = 0; Parent = null; Graphics.Clear(); Seen.Clear(); Obstacles.Clear(); }
    }
}
