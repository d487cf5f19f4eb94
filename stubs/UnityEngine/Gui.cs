// Stand-in for the Unity engine's immediate-mode GUI: Event, GUI and GUIUtility record what is drawn each frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, Repaint = 7, Layout = 8 }
    public enum ScaleMode { StretchToFill }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        // What the last frame's Repaint drew (text or texture, rectangle, tint and matrix); a host reads it after EngineLoop.Frame.
        public static readonly List<(string text, Texture texture, Rect rect, Color color, Matrix4x4 matrix)> drawn = new List<(string, Texture, Rect, Color, Matrix4x4)>();
        static void Record(string text, Texture texture, Rect r)
        {
            if (Event.current != null && Event.current.type == EventType.Repaint) drawn.Add((text, texture, r, color, matrix));
        }
        public static void Label(Rect position, string text) => Record(text, null, position);
        public static void DrawTexture(Rect position, Texture image) => Record(null, image, position);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend = true) => Record(null, image, position);
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var p = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }
}
