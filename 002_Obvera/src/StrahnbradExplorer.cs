/*
 * Drives an orthographic map camera from a focus point and a zoom value, which are the only state
 * the methods share. Update turns WASD or arrow keys, the mouse wheel and middle-button drags into
 * changes of focus and zoom, clamps focus to the map rectangle, and then calls ApplyCamera every
 * frame. Visit jumps to one of four fixed viewpoints; digit keys, HUD buttons and IMGUI key events
 * all call it. OnGUI draws the help box and a 200-pixel minimap that marks the focus and moves it
 * to wherever the minimap is clicked.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Obvera
{
    /// Neutral map inspection mode: free camera, landmark shortcuts and a clickable minimap.
    public sealed class StrahnbradExplorer : MonoBehaviour
    {
        public Camera mapCamera;
        /// <summary>
        /// The point the camera looks at. Only x and z are clamped to the map bounds; y keeps
        /// whatever value was last set.
        /// </summary>
        public Vector3 focus = new(53, 2, 48);
        public float zoom = 29;
        /// <summary>
        /// The x fields hold world X bounds and the y fields hold world Z bounds. They are used
        /// both for clamping and for the minimap mapping.
        /// </summary>
        public Vector2 mapMin = new(-153.6f, -147.2f), mapMax = new(153.6f, 160);
        public Texture2D minimap;
        public GameObject battleObjects;
        public bool showHud = true;

        void Awake()
        {
            // Falls back to a Camera on the same GameObject when none is assigned in the
            // inspector.
            if (!mapCamera) mapCamera = GetComponent<Camera>();
            Application.runInBackground = true;
        }
        void Update()
        {
            // Unscaled time keeps panning working when Time.timeScale is 0.
            var keyboard = Keyboard.current; var mouse = Mouse.current; var dt = Time.unscaledDeltaTime;
            if (keyboard != null)
            {
                Vector3 move = Vector3.zero;
                if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed) move.z += 1;
                if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed) move.z -= 1;
                if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed) move.x -= 1;
                if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed) move.x += 1;
                // The camera axes are flattened onto the ground plane, so W slides the focus
                // across the map instead of into it while the camera pitches down.
                Vector3 right = Vector3.ProjectOnPlane(mapCamera.transform.right, Vector3.up).normalized;
                Vector3 forward = Vector3.ProjectOnPlane(mapCamera.transform.forward, Vector3.up).normalized;
                // Pan speed scales with zoom. At zoom 29 the speed is 29 × 0.9 ≈ 26 units per
                // second, or about 52 with Shift held.
                focus += (right * move.x + forward * move.z) * zoom * 0.9f * dt * (keyboard.leftShiftKey.isPressed ? 2 : 1);
                if (keyboard.digit1Key.wasPressedThisFrame) Visit(0);
                if (keyboard.digit2Key.wasPressedThisFrame) Visit(1);
                if (keyboard.digit3Key.wasPressedThisFrame) Visit(2);
                if (keyboard.digit4Key.wasPressedThisFrame) Visit(3);
                if (keyboard.hKey.wasPressedThisFrame) showHud = !showHud;
            }
            if (mouse != null)
            {
                // Each unit of wheel scroll takes 0.04 off zoom, so a scroll value of 120 lowers
                // zoom by 4.8. The 10–170 range still admits the whole-map view at 165.
                zoom = Mathf.Clamp(zoom - mouse.scroll.ReadValue().y * 0.04f, 10, 170);
                if (mouse.middleButton.isPressed)
                {
                    Vector2 md = mouse.delta.ReadValue();
                    // Moves focus opposite to the drag, so the map follows the pointer. At zoom
                    // 35, a 10-pixel drag moves focus 1 unit.
                    focus -= (mapCamera.transform.right * md.x + Vector3.ProjectOnPlane(mapCamera.transform.up, Vector3.up).normalized * md.y) * zoom / 350;
                }
            }
            // Clamping runs after both keyboard and mouse movement, so neither can push focus off
            // the map.
            focus.x = Mathf.Clamp(focus.x, mapMin.x, mapMax.x);
            focus.z = Mathf.Clamp(focus.z, mapMin.y, mapMax.y);
            ApplyCamera();
        }
        /// <summary>
        /// Zoom sets orthographicSize directly. The camera sits along the fixed offset (15, 54,
        /// −38), which is scaled by zoom/30 only above zoom 30; at 165 the offset is multiplied by
        /// 5.5. LookAt then keeps the focus centered on screen.
        /// </summary>
        public void ApplyCamera()
        {
            mapCamera.orthographic = true; mapCamera.orthographicSize = zoom;
            mapCamera.transform.position = focus + new Vector3(15, 54, -38) * Mathf.Max(1, zoom / 30);
            mapCamera.transform.LookAt(focus);
        }
        /// <summary>
        /// Points 0–2 are named views. Any other value, negatives included, falls through to the
        /// whole-map view.
        /// </summary>
        public void Visit(int point)
        {
            if (point == 0) { focus = new(53, 2, 48); zoom = 29; }
            else if (point == 1) { focus = new(-84, 5, 16); zoom = 28; }
            else if (point == 2) { focus = new(30, -1, -24); zoom = 23; }
            else { focus = new(0, 2, 6.4f); zoom = 165; }
            ApplyCamera();
        }
        void OnGUI()
        {
            Event e = Event.current;
            // Subtracting '1' from the typed character maps '1'..'4' to 0..3. e.Use consumes the
            // event so other GUI code doesn't see it.
            if (e.type == EventType.KeyDown && e.character >= '1' && e.character <= '4') { Visit(e.character - '1'); e.Use(); }
            // Hiding the HUD also hides the minimap and disables its click handling.
            if (!showHud) return;
            GUI.Box(new Rect(16, 16, 470, 96), "");
            GUI.Label(new Rect(30, 26, 440, 25), "СТРАНБРАД — ДО ЧУМЫ", new GUIStyle(GUI.skin.label) { fontSize = 21, fontStyle = FontStyle.Bold });
            GUI.Label(new Rect(30, 57, 440, 22), "WASD / стрелки — камера · колесо — масштаб · H — интерфейс");
            if (GUI.Button(new Rect(30, 79, 100, 24), "1 · Площадь")) Visit(0);
            if (GUI.Button(new Rect(138, 79, 100, 24), "2 · Мельницы")) Visit(1);
            if (GUI.Button(new Rect(246, 79, 100, 24), "3 · Мост")) Visit(2);
            if (GUI.Button(new Rect(354, 79, 116, 24), "4 · Вся карта")) Visit(3);
            // Anchored 16 pixels in from the bottom-right corner of the screen.
            Rect rect = new(Screen.width - 216, Screen.height - 216, 200, 200);
            if (minimap)
            {
                GUI.DrawTexture(rect, minimap);
                // GUI y grows downward, so the marker uses 1 − nz: the mapMax.y edge is drawn at
                // the top. With x bounds of ±153.6 and focus.x = 0, nx = 0.5 and the marker's left
                // edge sits at rect.x + 97.
                float nx = Mathf.InverseLerp(mapMin.x, mapMax.x, focus.x), nz = Mathf.InverseLerp(mapMin.y, mapMax.y, focus.z);
                var old = GUI.color; GUI.color = Color.yellow;
                GUI.DrawTexture(new Rect(rect.x + nx * 200 - 3, rect.y + (1 - nz) * 200 - 3, 6, 6), Texture2D.whiteTexture); GUI.color = old;
                if (Event.current.type == EventType.MouseDown && rect.Contains(Event.current.mousePosition))
                {
                    Vector2 p = Event.current.mousePosition;
                    // Inverts the marker mapping, so a click at the top-left corner lands on
                    // (mapMin.x, mapMax.y). Clicks inside the rect always yield a focus within
                    // bounds.
                    focus.x = Mathf.Lerp(mapMin.x, mapMax.x, (p.x - rect.x) / 200);
                    focus.z = Mathf.Lerp(mapMax.y, mapMin.y, (p.y - rect.y) / 200);
                    zoom = 30; Event.current.Use();
                }
            }
        }
    }
}
