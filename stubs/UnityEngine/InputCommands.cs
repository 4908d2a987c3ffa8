// Stand-in for the engine's input devices: a keyboard and mouse driven by commands typed on
// standard input, one a line. A background thread reads the lines into a queue; BeginFrame, at the
// start of each frame on the main thread, applies them to Keyboard.current, Mouse.current and the
// IMGUI events of the frame (GuiPass.RunFrame). Coordinates are screen pixels from the top-left
// corner, y down, as in IMGUI; Mouse.current.position counts y from the bottom.
//   click X Y | rclick X Y     press in one frame, release in the next (left / right button)
//   click "Text"               click the centre of the last label or button drawn with that text
//                              in the last Repaint (else the first whose text contains it)
//   move X Y                   move the pointer
//   drag X1 Y1 X2 Y2           left press at X1 Y1, move over 4 frames, release at X2 Y2
//   mdrag X1 Y1 X2 Y2          the same with the middle button
//   key NAME | key shift+NAME  press, then release in the next frame (NAME: F10, Escape, Return,
//                              KeypadEnter, Space, Backspace, Tab, a..z, 0..9, Up, Left...;
//                              modifiers shift+, alt+, ctrl+); a printable key also types its character
//   hold NAME | release NAME   keep a key (alt, shift, ctrl, w...) down until released
//   type TEXT                  type the characters (quotes around TEXT are dropped) into the focused field
//   wheel N                    N wheel notches, positive towards the user (scrolls content down)
//   frames N                   run N frames before the next command
//   screen                     print the last Repaint record (format in Gui.cs)
//   quit                       end the program (exit code 0); so does the end of input
// An input command takes its frame(s); `screen` and `hold`/`release` do not.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class InputCommands
    {
        /// <summary>The device's frame count, advanced by BeginFrame.</summary>
        public static int Frame { get; private set; }
        /// <summary>Set by `quit` or once the input has ended and every command has run.</summary>
        public static bool QuitRequested { get; private set; }
        /// <summary>Pointer position in screen pixels, top-left origin.</summary>
        public static Vector2 MouseScreen { get; private set; }

        static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        static volatile bool ended;
        static readonly Queue<Action> steps = new Queue<Action>();
        static readonly List<Event> events = new List<Event>();
        static readonly HashSet<Key> held = new HashSet<Key>();
        static int wait;

        /// <summary>Starts reading commands from standard input on a background thread.</summary>
        public static void Start()
        {
            new Thread(() =>
            {
                try { for (string line; (line = Console.In.ReadLine()) != null;) lines.Enqueue(line); }
                catch (IOException) { }
                ended = true;
            }) { IsBackground = true, Name = "Input commands" }.Start();
        }

        /// <summary>Queues a command line, as if typed.</summary>
        public static void Enqueue(string line) => lines.Enqueue(line);

        internal static List<Event> TakeEvents() { var list = events.ToList(); events.Clear(); return list; }

        public static void BeginFrame()
        {
            Frame++;
            var mouse = Mouse.current;
            mouse.delta.value = mouse.scroll.value = Vector2.zero;
            // The pointer starts at the centre of the screen, away from the edges that pan the camera.
            if (Frame == 1) mouse.position.value = MouseScreen = new Vector2(Screen.width / 2, Screen.height / 2);
            events.Clear();
            // Commands wait until the first frame has been drawn, as a player sees the screen before input.
            if (Frame == 1) return;
            if (steps.Count > 0) { steps.Dequeue()(); return; }
            if (wait > 0) { wait--; return; }
            bool end = ended;
            while (!QuitRequested && lines.TryDequeue(out var line))
            {
                try { if (Run(line.Trim())) return; }
                catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException) { Console.Error.WriteLine("input: cannot read \"" + line + "\": " + ex.Message); }
            }
            if (end && lines.IsEmpty && steps.Count == 0) QuitRequested = true;
        }

        /// <summary>Runs one command; true when it takes the current frame.</summary>
        static bool Run(string line)
        {
            if (line.Length == 0 || line[0] == '#') return false;
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            var args = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "click":
                case "rclick":
                    int button = verb == "rclick" ? 1 : 0;
                    Vector2 at;
                    if (rest.StartsWith("\"")) { if (!Find(Unquote(rest), out at)) return false; }
                    else at = new Vector2(Number(args[0]), Number(args[1]));
                    Press(at, button);
                    steps.Enqueue(() => Release(at, button));
                    return true;
                case "move":
                    MoveTo(new Vector2(Number(args[0]), Number(args[1])), null);
                    return true;
                case "drag":
                case "mdrag":
                    Vector2 from = new Vector2(Number(args[0]), Number(args[1])), to = new Vector2(Number(args[2]), Number(args[3]));
                    int dragged = verb == "mdrag" ? 2 : 0;
                    Press(from, dragged);
                    // A hand brings the pointer to X1 Y1 before pressing, so the jump there is no part of the drag.
                    Mouse.current.delta.value = Vector2.zero;
                    for (int i = 1; i <= 4; i++) { var p = Vector2.Lerp(from, to, i / 4f); steps.Enqueue(() => MoveTo(p, dragged)); }
                    steps.Enqueue(() => Release(to, dragged));
                    return true;
                case "key":
                    var keys = rest.Split('+').Select(Parse).ToList();
                    if (keys.Contains(null)) return false;
                    var main = keys[keys.Count - 1].Value;
                    foreach (var k in keys) Keyboard.current[k.Value.key].Set(true);
                    AddKey(EventType.KeyDown, main.code, '\0');
                    if (main.character != '\0') AddKey(EventType.KeyDown, KeyCode.None, Modifiers().HasFlag(EventModifiers.Shift) ? char.ToUpperInvariant(main.character) : main.character);
                    steps.Enqueue(() =>
                    {
                        foreach (var k in keys) if (!held.Contains(k.Value.key)) Keyboard.current[k.Value.key].Set(false);
                        AddKey(EventType.KeyUp, main.code, '\0');
                    });
                    return true;
                case "hold":
                case "release":
                    var named = Parse(rest);
                    if (named == null) return false;
                    if (verb == "hold") held.Add(named.Value.key); else held.Remove(named.Value.key);
                    Keyboard.current[named.Value.key].Set(verb == "hold");
                    return false;
                case "type":
                    foreach (char c in Unquote(rest)) AddKey(EventType.KeyDown, KeyCode.None, c);
                    return true;
                case "wheel":
                    float notches = Number(args[0]);
                    Mouse.current.scroll.value = new Vector2(0, -120 * notches);
                    events.Add(new Event(EventType.ScrollWheel, MouseScreen) { delta = new Vector2(0, 3 * notches), modifiers = Modifiers() });
                    return true;
                case "frames":
                    wait = Math.Max(0, (int)Number(args[0]) - 1);
                    return true;
                case "screen":
                    PrintScreen();
                    return false;
                case "quit":
                    QuitRequested = true;
                    return true;
                default:
                    Console.Error.WriteLine("input: unknown command \"" + line + "\"");
                    return false;
            }
        }

        static float Number(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        static string Unquote(string s) => s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;

        static bool Find(string text, out Vector2 centre)
        {
            var items = GuiPass.LastScreen.Where(i => i.kind == "label" || i.kind == "button").ToList();
            var item = items.LastOrDefault(i => i.text == text) ?? items.FirstOrDefault(i => i.text.Contains(text));
            centre = item == null ? default : item.rect.center;
            if (item == null) Console.Error.WriteLine("input: no label or button \"" + text + "\" on the screen");
            return item != null;
        }

        static EventModifiers Modifiers()
        {
            var k = Keyboard.current;
            return (k[InputSystem.Key.LeftShift].isPressed || k[InputSystem.Key.RightShift].isPressed ? EventModifiers.Shift : 0)
                | (k[InputSystem.Key.LeftAlt].isPressed || k[InputSystem.Key.RightAlt].isPressed ? EventModifiers.Alt : 0)
                | (k[InputSystem.Key.LeftCtrl].isPressed || k[InputSystem.Key.RightCtrl].isPressed ? EventModifiers.Control : 0);
        }

        static void AddKey(EventType type, KeyCode code, char character) =>
            events.Add(new Event(type, MouseScreen) { keyCode = code, character = character, modifiers = Modifiers() });

        static void MoveTo(Vector2 at, int? dragButton)
        {
            var mouse = Mouse.current;
            var delta = at - MouseScreen;
            MouseScreen = at;
            mouse.position.value = new Vector2(at.x, Screen.height - at.y);
            mouse.delta.value = new Vector2(delta.x, -delta.y);
            if (dragButton != null) events.Add(new Event(EventType.MouseDrag, at) { button = dragButton.Value, delta = delta, modifiers = Modifiers() });
        }

        static void Press(Vector2 at, int button)
        {
            MoveTo(at, null);
            Mouse.current.Button(button).Set(true);
            events.Add(new Event(EventType.MouseDown, at) { button = button, modifiers = Modifiers() });
        }

        static void Release(Vector2 at, int button)
        {
            MoveTo(at, null);
            Mouse.current.Button(button).Set(false);
            events.Add(new Event(EventType.MouseUp, at) { button = button, modifiers = Modifiers() });
        }

        static void PrintScreen()
        {
            var items = GuiPass.LastScreen;
            Console.WriteLine("screen " + Screen.width + "x" + Screen.height + " items=" + items.Count);
            foreach (var item in items) Console.WriteLine(item);
            Console.WriteLine("end screen");
            Console.Out.Flush();
        }

        struct Named { public Key key; public KeyCode code; public char character; }

        static Named? Parse(string name)
        {
            string n = name.Trim().ToLowerInvariant();
            Named Of(Key key, KeyCode code, char c = '\0') => new Named { key = key, code = code, character = c };
            if (n.Length == 1 && n[0] >= 'a' && n[0] <= 'z')
                return Of(InputSystem.Key.A + (n[0] - 'a'), KeyCode.A + (n[0] - 'a'), n[0]);
            if (n.Length == 1 && n[0] >= '0' && n[0] <= '9')
                return Of(n[0] == '0' ? InputSystem.Key.Digit0 : InputSystem.Key.Digit1 + (n[0] - '1'), KeyCode.Alpha0 + (n[0] - '0'), n[0]);
            if (n.Length >= 2 && n[0] == 'f' && int.TryParse(n.Substring(1), out int f) && f >= 1 && f <= 12)
                return Of(InputSystem.Key.F1 + (f - 1), KeyCode.F1 + (f - 1));
            switch (n)
            {
                case "shift": case "leftshift": return Of(InputSystem.Key.LeftShift, KeyCode.LeftShift);
                case "rightshift": return Of(InputSystem.Key.RightShift, KeyCode.RightShift);
                case "alt": case "leftalt": return Of(InputSystem.Key.LeftAlt, KeyCode.LeftAlt);
                case "rightalt": return Of(InputSystem.Key.RightAlt, KeyCode.RightAlt);
                case "ctrl": case "control": case "leftctrl": return Of(InputSystem.Key.LeftCtrl, KeyCode.LeftControl);
                case "rightctrl": return Of(InputSystem.Key.RightCtrl, KeyCode.RightControl);
                case "escape": case "esc": return Of(InputSystem.Key.Escape, KeyCode.Escape);
                case "return": case "enter": return Of(InputSystem.Key.Enter, KeyCode.Return);
                case "keypadenter": case "numpadenter": return Of(InputSystem.Key.NumpadEnter, KeyCode.KeypadEnter);
                case "space": return Of(InputSystem.Key.Space, KeyCode.Space, ' ');
                case "backspace": return Of(InputSystem.Key.Backspace, KeyCode.Backspace);
                case "tab": return Of(InputSystem.Key.Tab, KeyCode.Tab);
                case "delete": return Of(InputSystem.Key.Delete, KeyCode.Delete);
                case "minus": case "-": return Of(InputSystem.Key.Minus, KeyCode.Minus, '-');
                case "equals": case "=": return Of(InputSystem.Key.Equals, KeyCode.Equals, '=');
                case "up": case "uparrow": return Of(InputSystem.Key.UpArrow, KeyCode.UpArrow);
                case "down": case "downarrow": return Of(InputSystem.Key.DownArrow, KeyCode.DownArrow);
                case "left": case "leftarrow": return Of(InputSystem.Key.LeftArrow, KeyCode.LeftArrow);
                case "right": case "rightarrow": return Of(InputSystem.Key.RightArrow, KeyCode.RightArrow);
                case "home": return Of(InputSystem.Key.Home, KeyCode.Home);
                case "end": return Of(InputSystem.Key.End, KeyCode.End);
                case "pageup": return Of(InputSystem.Key.PageUp, KeyCode.PageUp);
                case "pagedown": return Of(InputSystem.Key.PageDown, KeyCode.PageDown);
            }
            Console.Error.WriteLine("input: unknown key \"" + name + "\"");
            return null;
        }
    }
}
