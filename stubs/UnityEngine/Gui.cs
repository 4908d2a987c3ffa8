// Stand-in for the engine API: immediate-mode GUI (GUI, GUIUtility) with the engine's event model.
// GuiPass.RunFrame, called by the frame loop after LateUpdate, runs every OnGUI once per input
// event of the frame (each preceded by Layout), then Layout and Repaint. Each OnGUI call starts
// with GUI.matrix identity, GUI.color white, GUI.enabled true and no open group.
//
// The Repaint pass records what a screen would show: every label, button, text field, password
// field, box and texture drawn with DrawTexture (not the white fill texture) with its rect on the
// screen, after GUI.matrix, groups and scroll views, cut to their clip (items clipped away
// entirely, and images under 8 pixels across, are left out). The `screen` command
// (InputCommands.cs) prints the last record, one item a line in drawing order:
//     screen 1920x1080 items=N
//     <kind> "<text>" X,Y WxH[ disabled][ focused]
//     end screen
// kind is label, button, field, password, box or image (text = texture name); X,Y is the top-left
// corner in screen pixels (top-left origin, y down), W and H the size, all rounded to whole
// pixels; in text, \ " and line breaks are written \\ \" \n; a password shows one * a character.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    public static class GUI
    {
        public static Matrix4x4 matrix { get => GuiClip.matrix; set => GuiClip.matrix = value; }
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            if (Event.current?.type == EventType.Repaint && !string.IsNullOrEmpty(content?.text)) GuiPass.Record("label", content.text, position);
        }

        public static void Box(Rect position, string text)
        {
            if (Event.current?.type == EventType.Repaint) GuiPass.Record("box", text, position);
        }

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(ButtonHint, FocusType.Passive);
            var e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (GuiClip.Hit(position)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) break;
                    GUIUtility.hotControl = 0; e.Use();
                    return GuiClip.Hit(position);
                case EventType.Repaint:
                    GuiPass.Record("button", content?.text, position);
                    break;
            }
            return false;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Field(position, text, maxLength, null);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style) => Field(position, password, maxLength, maskChar);

        static string Field(Rect position, string text, int maxLength, char? mask)
        {
            text ??= "";
            int id = GUIUtility.GetControlID(FieldHint, FocusType.Keyboard);
            var e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (GuiClip.Hit(position)) { GUIUtility.keyboardControl = GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.KeyDown when GUIUtility.keyboardControl == id:
                    if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                    else if (e.character >= ' ' && e.character != '\u007f') { if (maxLength <= 0 || text.Length < maxLength) text += e.character; e.Use(); }
                    break;
                case EventType.Repaint:
                    GuiPass.Record(mask == null ? "field" : "password", mask == null ? text : new string(mask.Value, text.Length), position, GUIUtility.keyboardControl == id);
                    break;
            }
            return text;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (Event.current?.type == EventType.Repaint && image != null && !ReferenceEquals(image, Texture2D.whiteTexture)) GuiPass.Record("image", image.name, position);
        }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        public static void BeginGroup(Rect position) => GuiClip.Push(position, position.position);
        public static void EndGroup() => GuiClip.Pop();

        sealed class ScrollState { public Vector2 scroll; public bool apply; public Rect position, view; }
        static readonly Dictionary<int, ScrollState> scrollStates = new Dictionary<int, ScrollState>();
        static readonly Stack<ScrollState> openScrolls = new Stack<ScrollState>();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => BeginScrollView(position, scrollPosition, viewRect, false, false);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => BeginScrollView(position, scrollPosition, viewRect, false, false);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => BeginScrollView(position, scrollPosition, viewRect, false, false);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            int id = GUIUtility.GetControlID(ScrollHint, FocusType.Passive);
            if (!scrollStates.TryGetValue(id, out var state)) scrollStates[id] = state = new ScrollState();
            if (state.apply) { scrollPosition = state.scroll; state.apply = false; }
            scrollPosition = Clamp(scrollPosition, position, viewRect);
            state.scroll = scrollPosition; state.position = position; state.view = viewRect;
            openScrolls.Push(state);
            GuiClip.Push(position, position.position - scrollPosition - viewRect.position);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            GuiClip.Pop();
            if (openScrolls.Count == 0) return;
            var state = openScrolls.Pop();
            var e = Event.current;
            if (e.type != EventType.ScrollWheel || !GuiClip.Hit(state.position)) return;
            state.scroll = Clamp(state.scroll + new Vector2(0, e.delta.y * 20), state.position, state.view);
            state.apply = true;
            e.Use();
        }

        static Vector2 Clamp(Vector2 scroll, Rect position, Rect view) =>
            new Vector2(Mathf.Clamp(scroll.x, 0, Mathf.Max(0, view.width - position.width)), Mathf.Clamp(scroll.y, 0, Mathf.Max(0, view.height - position.height)));

        public static void SetNextControlName(string name) => GUIUtility.nextName = name;
        public static string GetNameOfFocusedControl() => GUIUtility.idNames.TryGetValue(GUIUtility.keyboardControl, out var name) ? name : "";
        public static void FocusControl(string name) => GUIUtility.keyboardControl = name != null && GUIUtility.namedIds.TryGetValue(name, out var id) ? id : 0;

        static readonly int ButtonHint = "Button".GetHashCode(), FieldHint = "TextField".GetHashCode(), ScrollHint = "ScrollView".GetHashCode();
        internal static void ResetForCall() { matrix = Matrix4x4.identity; color = Color.white; enabled = true; openScrolls.Clear(); }
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        internal static string nextName;
        internal static readonly Dictionary<string, int> namedIds = new Dictionary<string, int>();
        internal static readonly Dictionary<int, string> idNames = new Dictionary<int, string>();
        static readonly Dictionary<int, int> issued = new Dictionary<int, int>();
        static int owner;

        /// <summary>
        /// An id is the owner (the OnGUI's behaviour), the hint and how many ids with that hint the
        /// call has asked for so far, so the same control gets the same id in every event.
        /// </summary>
        public static int GetControlID(int hint, FocusType focus)
        {
            issued.TryGetValue(hint, out int n);
            issued[hint] = n + 1;
            int id = unchecked((owner * 397 ^ hint) * 31 + n) & 0x7fffffff;
            if (id == 0) id = 1;
            if (nextName != null) { namedIds[nextName] = id; idNames[id] = nextName; nextName = null; }
            return id;
        }

        internal static void BeginCall(object behaviour) { issued.Clear(); nextName = null; owner = RuntimeHelpers.GetHashCode(behaviour); }
    }

    /// <summary>
    /// The open groups and scroll views. Positions are kept in unclipped GUI space (before
    /// GUI.matrix, which applies on top): `offset` is the local origin and `clip` the visible rect.
    /// </summary>
    internal static class GuiClip
    {
        internal static Matrix4x4 matrix = Matrix4x4.identity;
        struct Entry { public Vector2 offset; public Rect clip; }
        static readonly Stack<Entry> stack = new Stack<Entry>();
        static Entry top = Root;
        static Entry Root => new Entry { clip = new Rect(-1e6f, -1e6f, 2e6f, 2e6f) };

        internal static void Reset() { stack.Clear(); top = Root; }
        internal static void Push(Rect rect, Vector2 origin)
        {
            stack.Push(top);
            top = new Entry { offset = top.offset + origin, clip = Intersect(top.clip, Shift(rect, top.offset)) };
        }
        internal static void Pop() { if (stack.Count > 0) top = stack.Pop(); }

        static Rect Shift(Rect r, Vector2 by) => new Rect(r.x + by.x, r.y + by.y, r.width, r.height);
        static Rect Intersect(Rect a, Rect b)
        {
            float x = Math.Max(a.x, b.x), y = Math.Max(a.y, b.y);
            return new Rect(x, y, Math.Max(0, Math.Min(a.xMax, b.xMax) - x), Math.Max(0, Math.Min(a.yMax, b.yMax) - y));
        }
        static Vector2 Apply(Vector2 p) => new Vector2(matrix.m00 * p.x + matrix.m01 * p.y + matrix.m03, matrix.m10 * p.x + matrix.m11 * p.y + matrix.m13);

        internal static Vector2 ToLocal(Vector2 screen)
        {
            float det = matrix.m00 * matrix.m11 - matrix.m01 * matrix.m10;
            if (Math.Abs(det) < 1e-12f) return new Vector2(float.NaN, float.NaN);
            float x = screen.x - matrix.m03, y = screen.y - matrix.m13;
            var unclipped = new Vector2((matrix.m11 * x - matrix.m01 * y) / det, (matrix.m00 * y - matrix.m10 * x) / det);
            return unclipped - top.offset;
        }

        /// <summary>True when the mouse is inside the rect and inside the open clip.</summary>
        internal static bool Hit(Rect local)
        {
            var p = ToLocal(Event.current.screenPosition);
            return local.Contains(p) && top.clip.Contains(p + top.offset);
        }

        /// <summary>The visible part of a local rect on the screen (bounding box), or null.</summary>
        internal static Rect? ToScreen(Rect local)
        {
            var r = Intersect(Shift(local, top.offset), top.clip);
            if (r.width <= 0 || r.height <= 0) return null;
            Vector2 a = Apply(new Vector2(r.xMin, r.yMin)), b = Apply(new Vector2(r.xMax, r.yMin)), c = Apply(new Vector2(r.xMin, r.yMax)), d = Apply(new Vector2(r.xMax, r.yMax));
            float x0 = Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), y0 = Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y));
            float x1 = Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x)), y1 = Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y));
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }
    }

    /// <summary>The IMGUI pass of a frame and the screen record of its Repaint.</summary>
    public static class GuiPass
    {
        public sealed class Item
        {
            public string kind, text; public Rect rect; public bool disabled, focused;
            public override string ToString()
            {
                var s = new StringBuilder(kind).Append(" \"");
                foreach (char c in text ?? "") s.Append(c == '\\' ? "\\\\" : c == '"' ? "\\\"" : c == '\n' ? "\\n" : c == '\r' ? "" : c.ToString());
                s.Append("\" ").Append(F(rect.x)).Append(',').Append(F(rect.y)).Append(' ').Append(F(rect.width)).Append('x').Append(F(rect.height));
                if (disabled) s.Append(" disabled");
                if (focused) s.Append(" focused");
                return s.ToString();
            }
            static string F(float v) => Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture);
        }

        static List<Item> recording;
        /// <summary>What the last Repaint drew, in drawing order.</summary>
        public static IReadOnlyList<Item> LastScreen { get; private set; } = new List<Item>();

        internal static void Record(string kind, string text, Rect local, bool focused = false)
        {
            if (recording == null) return;
            var rect = GuiClip.ToScreen(local);
            if (rect == null || kind == "image" && (rect.Value.width < 8 || rect.Value.height < 8)) return;
            recording.Add(new Item { kind = kind, text = text ?? "", rect = rect.Value, disabled = !GUI.enabled, focused = focused });
        }

        /// <summary>
        /// Runs the OnGUI callbacks (one per enabled behaviour that has OnGUI, in their order) for
        /// the input events the device queued for this frame, then for Layout and Repaint.
        /// </summary>
        public static void RunFrame(IList<Action> onGui)
        {
            foreach (var input in InputCommands.TakeEvents())
            {
                Dispatch(onGui, new Event(EventType.Layout, input.screenPosition));
                Dispatch(onGui, input);
            }
            var mouse = InputCommands.MouseScreen;
            Dispatch(onGui, new Event(EventType.Layout, mouse));
            recording = new List<Item>();
            Dispatch(onGui, new Event(EventType.Repaint, mouse));
            LastScreen = recording;
            recording = null;
            Event.current = null;
        }

        static void Dispatch(IList<Action> calls, Event e)
        {
            foreach (var call in calls)
            {
                Event.current = e;
                GUI.ResetForCall(); GuiClip.Reset(); GUIUtility.BeginCall(call.Target);
                try { call(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
            GUI.ResetForCall(); GuiClip.Reset();
        }
    }
}
