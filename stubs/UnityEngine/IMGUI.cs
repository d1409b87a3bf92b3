/*
 * Stand-in for Unity's immediate-mode GUI (not Unity): GUI, GUILayout, Event and EventType, written from what the
 * plug-in calls. Each frame the OnGUI handlers run in one Repaint pass, which records what is drawn as text lines;
 * when the host has queued a click or a slider value (GuiHost), a MouseUp pass runs first in which the matching
 * control answers. Windows call their function at once; nothing is laid out or rendered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum EventType { MouseUp = 1, Repaint = 7 }

    public sealed class Event
    {
        /// <summary>The event being processed; null outside OnGUI.</summary>
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        internal Event() { }
    }

    public sealed class GUILayoutOption
    {
        GUILayoutOption() { }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>Tint for what is drawn next; it keeps its value until changed.</summary>
        public static Color color { get; set; } = Color.white;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            GuiHost.Record("Window: " + text);
            func(id);
            return clientRect;
        }

        /// <summary>Nothing is dragged in the stand-in.</summary>
        public static void DragWindow(Rect position) { }

        public static void DrawTexture(Rect position, Texture image)
        {
            if (image == null) { Debug.LogWarning("null texture passed to GUI.DrawTexture"); return; }
            Color c = color;
            GuiHost.Record("Texture: " + image.name + " (" + GuiHost.N(position.x) + ", " + GuiHost.N(position.y) + ", " + GuiHost.N(position.width) + ", "
                + GuiHost.N(position.height) + ") RGBA(" + GuiHost.N(c.r) + ", " + GuiHost.N(c.g) + ", " + GuiHost.N(c.b) + ", " + GuiHost.N(c.a) + ")");
        }

        /// <summary>Called by the frame loop: an input pass if the host queued any, then the Repaint pass.</summary>
        internal static void RunFrame(List<MonoBehaviour> behaviours, Action<MonoBehaviour> onGui)
        {
            if (GuiHost.BeginInput()) { Pass(EventType.MouseUp, behaviours, onGui); GuiHost.EndInput(); }
            GuiHost.BeginRepaint();
            Pass(EventType.Repaint, behaviours, onGui);
            GuiHost.EndRepaint();
        }

        static void Pass(EventType type, List<MonoBehaviour> behaviours, Action<MonoBehaviour> onGui)
        {
            Event.current = new Event { type = type };
            foreach (MonoBehaviour b in behaviours)
                if (b && b.isActiveAndEnabled) onGui(b);
            Event.current = null;
        }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) { GuiHost.Record("Label: " + text); GuiHost.Label(text); }
        public static bool Button(string text, params GUILayoutOption[] options) { GuiHost.Record("Button: " + text); return GuiHost.Clicked(text); }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            if (GuiHost.Clicked(text)) value = !value;
            GuiHost.Record("Toggle: [" + (value ? "x" : " ") + "] " + text);
            return value;
        }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            if (GuiHost.Slid(out float slid)) value = Mathf.Clamp(slid, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
            GuiHost.Record("Slider: " + GuiHost.N(value) + " (" + GuiHost.N(leftValue) + ".." + GuiHost.N(rightValue) + ")");
            return value;
        }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        /// <summary>Nothing scrolls in the stand-in, so the position comes back unchanged.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }

    /// <summary>Stand-in only: lets the host click IMGUI controls and read what the last frame drew.</summary>
    public static class GuiHost
    {
        sealed class Pending { public string click, prefix; public float value; public bool armed, found; }
        static readonly List<Pending> queued = new List<Pending>(), active = new List<Pending>();
        static List<string> recording, lines = new List<string>();

        /// <summary>Clicks, on the next frame, the first Button or Toggle whose text equals text: a Button returns true once, a Toggle its flipped value once.</summary>
        public static void Click(string text) => queued.Add(new Pending { click = text });
        /// <summary>On the next frame, the first HorizontalSlider drawn after a Label starting with labelPrefix returns value (clamped to its range) once.</summary>
        public static void Slide(string labelPrefix, float value) => queued.Add(new Pending { prefix = labelPrefix, value = value });
        /// <summary>What the last Repaint pass drew, one line per window, label, button, toggle (with its state), slider (with its value) or texture.</summary>
        public static IReadOnlyList<string> Lines => lines.AsReadOnly();
        /// <summary>Whether every click and slide of the last input pass found its control.</summary>
        public static bool Found { get; private set; }

        internal static bool BeginInput() { if (queued.Count == 0) return false; active.AddRange(queued); queued.Clear(); return true; }
        internal static void EndInput() { Found = active.TrueForAll(i => i.found); active.Clear(); }
        internal static void BeginRepaint() => recording = new List<string>();
        internal static void EndRepaint() { lines = recording; recording = null; }
        internal static void Record(string line) { if (Event.current != null && Event.current.type == EventType.Repaint) recording?.Add(line); }

        internal static bool Clicked(string text)
        {
            if (Event.current == null || Event.current.type != EventType.MouseUp) return false;
            Pending i = active.Find(x => !x.found && x.click == text);
            if (i == null) return false;
            i.found = true; return true;
        }

        internal static void Label(string text)
        {
            if (Event.current == null || Event.current.type != EventType.MouseUp) return;
            foreach (Pending i in active) if (!i.found && i.prefix != null && text != null && text.StartsWith(i.prefix, StringComparison.Ordinal)) i.armed = true;
        }

        internal static bool Slid(out float value)
        {
            value = 0f;
            if (Event.current == null || Event.current.type != EventType.MouseUp) return false;
            Pending i = active.Find(x => x.armed && !x.found);
            if (i == null) return false;
            i.found = true; i.armed = false; value = i.value; return true;
        }

        internal static string N(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
