// Stands in for Unity's immediate-mode GUI. Nothing is rendered: each call is kept as a DrawnItem with its
// rect on the screen (moved by the open groups and scroll views, then mapped through GUI.matrix), and a click
// that the PlayerLoop's host gives reaches the first enabled Button or HorizontalSlider that holds it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public static class GUI
    {
        public static Matrix4x4 matrix;
        public static Color color;
        public static bool enabled;
        public static GUISkin skin;
        internal static List<DrawnItem> drawn = new List<DrawnItem>();
        internal static Vector2? click;
        static readonly Stack<Vector2> origins = new Stack<Vector2>();
        static Vector2 origin;

        internal static void Reset() { skin = new GUISkin(); click = null; BeginPass(); }

        internal static void BeginPass()
        {
            matrix = Matrix4x4.identity; color = Color.white; enabled = true;
            origins.Clear(); origin = Vector2.zero; drawn = new List<DrawnItem>();
        }

        /// <summary>
        /// The style is ignored and nothing is drawn, whereas Unity renders the text with that
        /// style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) { Draw("label", text, position); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Draw("label", content.text, position); }
        public static bool Button(Rect position, string text, GUIStyle style) { return Take(Draw("button", text, position)); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return Button(position, content.text, style); }

        /// <summary>
        /// A click sets the value at once from its x, clamped to the ends, with no dragging as in
        /// Unity: a slider at x 100, width 200, from 0 to 10, clicked at x 150 gives 2.5.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Rect screen = ToScreen(position);
            Vector2? point = click;
            if (Take(screen)) value = leftValue + Mathf.Clamp01((point.Value.x - screen.x) / screen.width) * (rightValue - leftValue);
            drawn.Add(new DrawnItem { Kind = "slider", Text = value.ToString("0.##", CultureInfo.InvariantCulture), Enabled = enabled, Rect = screen, Min = leftValue, Max = rightValue });
            return value;
        }

        /// <summary>
        /// Scale mode and alpha blending, which Unity uses when drawing, are ignored here; only the
        /// texture's name is kept.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill, bool alphaBlend = true) { Draw("texture", image?.name, position); }
        /// <summary>
        /// The texCoords argument is ignored as well.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { Draw("texture", image?.name, position); }

        public static void BeginGroup(Rect position) { Open(position.x, position.y); }
        public static void EndGroup() { origin = origins.Pop(); }

        /// <summary>
        /// No scrollbars are drawn and both flags are ignored; the scroll position comes back
        /// unchanged, whereas Unity returns it moved by the user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            Open(position.x - scrollPosition.x - viewRect.x, position.y - scrollPosition.y - viewRect.y);
            return scrollPosition;
        }

        public static void EndScrollView() { origin = origins.Pop(); }

        static void Open(float x, float y) { origins.Push(origin); origin = new Vector2(origin.x + x, origin.y + y); }

        static Rect ToScreen(Rect position) { return matrix.Map(new Rect(position.x + origin.x, position.y + origin.y, position.width, position.height)); }

        static Rect Draw(string kind, string text, Rect position)
        {
            Rect screen = ToScreen(position);
            drawn.Add(new DrawnItem { Kind = kind, Text = text ?? string.Empty, Enabled = enabled, Rect = screen });
            return screen;
        }

        static bool Take(Rect screen)
        {
            if (!enabled || click == null || !screen.Contains(click.Value)) return false;
            click = null; return true;
        }
    }

    public static class GUIUtility
    {
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            GUI.matrix = GUI.matrix * Matrix4x4.Translate(new Vector3(pivotPoint.x, pivotPoint.y, 0f)) * Matrix4x4.Scale(scale) * Matrix4x4.Translate(new Vector3(-pivotPoint.x, -pivotPoint.y, 0f));
        }
    }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }

    public sealed class Font : Object
    {
        // No font is rendered here: the font takes the first name asked for.
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) { return new Font { name = fontnames.FirstOrDefault() ?? string.Empty }; }
    }

    public sealed class GUISkin
    {
        public Font font = new Font { name = "Arial" };
        public GUIStyle label = new GUIStyle { fontSize = 13, wordWrap = false };
        public GUIStyle button = new GUIStyle { fontSize = 13, alignment = TextAnchor.MiddleCenter };
    }

    public sealed class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none => new GUIContent(string.Empty);
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public sealed class GUIStyle
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal.textColor = other.normal.textColor; hover.textColor = other.hover.textColor; active.textColor = other.active.textColor;
        }

        public static GUIStyle none => new GUIStyle();

        // A plain estimate: a glyph about half the font size wide, a line 1.25 times its height.
        public float CalcHeight(GUIContent content, float width)
        {
            float perLine = Math.Max(1f, (width - padding.left - padding.right) / (fontSize * 0.5f));
            int lines = content.text.Split('\n').Sum(p => wordWrap ? Math.Max(1, (int)Math.Ceiling(p.Length / perLine)) : 1);
            return lines * fontSize * 1.25f + padding.top + padding.bottom;
        }
    }
}
