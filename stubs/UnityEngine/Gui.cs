// Stand-in for UnityEngine's IMGUI (GUI, GUIStyle, GUIContent) that records calls instead of drawing (not Unity's code): written from NorsaVel's calls.
using System;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }

    public class GuiRecord
    {
        public string Kind;
        public Rect Position;
        public string Text;
        public Color Color;
        public Texture Texture;
        public GUIStyle Style;
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap, richText = true;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
        float Size => fontSize > 0 ? fontSize : 13f;
        /// <summary>
        /// Estimated, not measured with a font as in Unity: a character counts as half the font
        /// size wide, a line as 1.2 font sizes high, and size 13 is used when fontSize is 0.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            int lines = 0;
            float perLine = Math.Max(1f, wordWrap ? (float)Math.Floor(width / (Size * 0.5f)) : float.MaxValue);
            foreach (string l in (content?.text ?? "").Split('\n')) lines += Math.Max(1, (int)Math.Ceiling(l.Length / perLine));
            return lines * Size * 1.2f;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>
        /// Nothing is drawn, unlike Unity; the call is only recorded.
        /// </summary>
        static void Record(string kind, Rect position, string text, Texture texture, GUIStyle style)
        {
            if (EngineLoop.inGui) EngineLoop.GuiRecords.Add(new GuiRecord { Kind = kind, Position = position, Text = text, Color = color, Texture = texture, Style = style });
        }
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text, null, style);
        public static void DrawTexture(Rect position, Texture image) => Record("DrawTexture", position, null, image, null);
    }
}
