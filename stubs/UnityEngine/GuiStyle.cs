// Stand-in for the engine API: IMGUI styles, content, skin and fonts. No glyphs are drawn, so
// CalcSize and CalcHeight measure with a fixed average advance (0.55 em) and line height
// (1.36 em) of the style's fontSize (13 when 0), plus padding; wordWrap wraps at spaces.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's IMGUI styles, but text is measured from fontSize alone, not from the
    /// font's glyphs as in the engine, and an assigned Font changes nothing. At the default size 13
    /// a character advances 7.15 pixels and a line is 18 pixels high (17.68 rounded up), so
    /// CalcSize of "abc" with no padding gives 21.45 by 18.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold }
    public enum ScaleMode { StretchToFill, ScaleToFit = 2 }
    public enum FocusType { Keyboard = 1, Passive = 2 }

    public class Font : Object { }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap, richText = true;
        public float fixedWidth, fixedHeight;
        public RectOffset padding = new RectOffset(), margin = new RectOffset();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; clipping = other.clipping;
            wordWrap = other.wordWrap; richText = other.richText; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            padding = Copy(other.padding); margin = Copy(other.margin);
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
        }
        static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };

        float Size => fontSize > 0 ? fontSize : 13;
        float Advance => Size * 0.55f;
        float LineHeight => Mathf.Ceil(Size * 1.36f);

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = (content?.text ?? "").Split('\n');
            int longest = 0;
            foreach (var line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * Advance + padding.horizontal, lines.Length * LineHeight + padding.vertical);
        }

        public float lineHeight => LineHeight;

        public float CalcHeight(GUIContent content, float width) => Lines(content?.text ?? "", width).Count * LineHeight + padding.vertical;

        /// <summary>Top-left of the cursor before character index, text laid out from the rect's top-left.</summary>
        public Vector2 GetCursorPixelPosition(Rect position, GUIContent content, int cursorStringIndex)
        {
            // The stub ignores the style's alignment and places the cursor as for left-aligned
            // text, whereas the engine shifts it with the alignment.
            var starts = Lines(content?.text ?? "", position.width);
            int line = starts.Count - 1;
            while (line > 0 && starts[line] > cursorStringIndex) line--;
            return new Vector2(position.x + padding.left + (cursorStringIndex - starts[line]) * Advance, position.y + padding.top + line * LineHeight);
        }

        /// <summary>Start index of each laid-out line: breaks at \n and, with wordWrap, before a word that would pass the width.</summary>
        List<int> Lines(string text, float width)
        {
            var starts = new List<int> { 0 };
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / Advance)), lineStart = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n') { starts.Add(lineStart = i + 1); continue; }
                if (!wordWrap || i - lineStart < perLine) continue;
                int wordStart = text.LastIndexOf(' ', i, i - lineStart) + 1;
                starts.Add(lineStart = wordStart > lineStart ? wordStart : i);
            }
            return starts;
        }
    }

    public sealed class GUISettings
    {
        public Color cursorColor = Color.white, selectionColor = Color.blue;
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle { wordWrap = true, normal = { textColor = Color.white } };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3), normal = { textColor = Color.white } };
        public GUIStyle verticalScrollbar = new GUIStyle { fixedWidth = 15, margin = new RectOffset(1, 4, 4, 4) };
        public GUISettings settings { get; } = new GUISettings();
    }
}
