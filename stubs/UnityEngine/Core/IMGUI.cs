// Stand-in for Unity's immediate-mode GUI: the calls of a frame's repaint pass are recorded for the host;
// mouse events the host queues are delivered to OnGUI as Event.current.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Layout };
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public void Use() => type = EventType.Used;
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        public static int depth { get; set; }

        public static void Label(Rect position, string text, GUIStyle style) => GUIHost.Record(position, text);
        public static void DrawTexture(Rect position, Texture texture) { }
    }

    /// <summary>Host side of IMGUI (stand-in only): what OnGUI drew this frame, and mouse input for it.</summary>
    public static class GUIHost
    {
        private static readonly List<(Rect rect, string text)> _labels = new List<(Rect, string)>();
        private static readonly Queue<Event> _input = new Queue<Event>();

        internal static bool Recording;

        /// <summary>Last mouse position in GUI coordinates (origin top-left).</summary>
        public static Vector2 MousePosition { get; private set; }

        /// <summary>The labels drawn in the last repaint pass, with their screen rectangles (origin top-left).</summary>
        public static IReadOnlyList<(Rect rect, string text)> Labels => _labels;

        /// <summary>Queues a mouse event at a GUI position for the next frame's OnGUI calls.</summary>
        public static void QueueMouse(EventType type, Vector2 guiPosition)
        {
            MousePosition = guiPosition;
            _input.Enqueue(new Event { type = type, mousePosition = guiPosition });
        }

        internal static void Record(Rect rect, string text)
        {
            if (Recording) _labels.Add((rect, text));
        }

        internal static void BeginFrame() => _labels.Clear();

        internal static IEnumerable<Event> TakeInput()
        {
            while (_input.Count > 0) yield return _input.Dequeue();
        }

        internal static void Reset()
        {
            _labels.Clear();
            _input.Clear();
            MousePosition = Vector2.zero;
        }
    }
}
