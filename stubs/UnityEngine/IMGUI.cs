// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIStyleState, GUISkin, GUIContent, GUIUtility, Event and their enums): calls are recorded, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { Repaint = 7 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, MiddleCenter = 4, LowerCenter = 7 }
    public enum FontStyle { Normal = 0, Bold = 1 }
    public enum ScaleMode { StretchToFill = 0, ScaleToFit = 2 }

    public sealed class Event
    {
        public EventType type { get; set; } = EventType.Repaint;

        // The frame loop's OnGUI pass sees a Repaint event unless the loop sets another.
        public static Event current { get; set; } = new Event();
    }

    public class GUIContent
    {
        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = new Color(0.9f, 0.9f, 0.9f, 1f);
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        // Size used when fontSize is 0, that of the built-in font.
        private const int DefaultFontSize = 13;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        // No font to measure with: each character is about 0.55 of the font size wide, each line 1.2 high.
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content?.text ?? "").Split('\n');
            int size = fontSize > 0 ? fontSize : DefaultFontSize;
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * size * 0.55f, lines.Length * size * 1.2f);
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public static class GUIUtility
    {
        // The clipboard is this process's own.
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GUI
    {
        private static readonly List<string> _labels = new List<string>();
        private static int _labelFrame = -1;

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; set; } = new GUISkin();

        // Texts drawn by GUI.Label in the current frame, in draw order (stand-in only, for printing the screen).
        public static IReadOnlyList<string> Labels => _labelFrame == Time.frameCount ? _labels : Array.Empty<string>();

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (_labelFrame != Time.frameCount)
            {
                _labels.Clear();
                _labelFrame = Time.frameCount;
            }
            _labels.Add(text ?? "");
        }

        // Textures have no screen to land on.
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
            Color color, float borderWidth, float borderRadius) { }
    }
}
