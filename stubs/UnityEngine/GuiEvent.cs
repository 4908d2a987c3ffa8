// Stand-in for the engine API: the IMGUI event (Event, EventType, EventModifiers, KeyCode).
// An event holds its mouse position in screen space (top-left origin, y down); mousePosition maps
// it through the inverse of GUI.matrix and the open groups and scroll views. While GUI.enabled
// is false, `type` reads Ignore for mouse, key and wheel events; `rawType` keeps the real type.
namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }

    [System.Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4 }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, KeypadEnter, Minus, Equals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Home, End, PageUp, PageDown, Insert,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftControl, RightControl,
    }

    public sealed class Event
    {
        public static Event current { get; set; }
        internal Vector2 screenPosition;
        public EventType rawType { get; private set; }
        public EventType type
        {
            get => !GUI.enabled && rawType is EventType.MouseDown or EventType.MouseUp or EventType.MouseDrag or EventType.MouseMove
                or EventType.KeyDown or EventType.KeyUp or EventType.ScrollWheel ? EventType.Ignore : rawType;
        }
        public Vector2 mousePosition => GuiClip.ToLocal(screenPosition);
        public Vector2 delta { get; internal set; }
        public int button { get; internal set; }
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }
        public EventModifiers modifiers { get; internal set; }
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool isMouse => type is EventType.MouseDown or EventType.MouseUp or EventType.MouseDrag or EventType.MouseMove;
        public bool isKey => type is EventType.KeyDown or EventType.KeyUp;

        internal Event(EventType type, Vector2 screen) { rawType = type; screenPosition = screen; }
        public void Use() { if (rawType != EventType.Repaint && rawType != EventType.Layout) rawType = EventType.Used; }
    }
}
