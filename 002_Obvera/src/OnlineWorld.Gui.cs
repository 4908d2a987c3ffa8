/*
 * Runs the game client's IMGUI layer: each event, OnGUI scales drawing to a logical canvas, sends
 * Escape/F10 to the topmost open dialog, draws name labels over visible players, and then draws
 * either the login/registration form or the HUD. Draggable windows register their headers while
 * they paint, and UpdateWindowDragging reads that list on later mouse events before clearing it at
 * the start of the next Repaint. While a drag is active, the window's stored offset moves, and
 * WindowRect clamps it on the next draw. Connect checks the form input, builds a JSON auth message
 * and opens a WorldSocket whose callback only enqueues incoming messages.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using UnityEngine;
using Obvera.Dedicated;

namespace Obvera
{
    public partial class OnlineWorld : MonoBehaviour
    {
        /// <summary>
        /// Called once per IMGUI event, so several times a frame; the saved matrix is restored on
        /// every return path because player labels and damage feedback are placed in raw screen
        /// pixels.
        /// </summary>
        void OnGUI()
        {
            if (ui == null) ui = new FantasyGui();
            Matrix4x4 previous = GUI.matrix;
            // UiScale takes the tighter of width/ConsoleWidth and height/ConsoleHeight, so w and h
            // match the console size on that axis and are larger on the other.
            float scale = UiScale;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * scale);
            float w = Screen.width / scale, h = Screen.height / scale;
            // Once in the world, an open map dialog takes over the whole screen: no dragging,
            // Escape routing, labels or HUD run.
            if (LocalId != null && MapDialog != null) {
                DrawMapDownload(w, h); GUI.matrix = previous; return;
            }
            if (LocalId != null && ShowingClassGuide) FilterClassGuideInput(w);
            UpdateWindowDragging();
            // The settings dialog closes itself when the context that opened it is gone: it was
            // opened from the menu and the menu is now closed, or it was opened from the entry
            // screen and the player has since logged in.
            if (displayOpen) {
                if (settingsFromMenu && !menuOpen || !settingsFromMenu && LocalId != null) CloseClientSettings(false);
                else {
                    if (Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Escape || Event.current.keyCode == KeyCode.F10)) { CloseClientSettings(false); Event.current.Use(); }
                    else DrawClientSettings(w, h);
                }
                // Returning here makes settings modal, so nothing behind it draws or gets input.
                GUI.matrix = previous; return;
            }
            if (LocalId != null) ChatKeys();
            // inputResumeFrame is pushed one frame ahead whenever a dialog closes or a drag
            // happens, so one key press can't close a dialog and then fall through to the next one
            // or toggle the menu.
            if (LocalId != null && Time.frameCount > inputResumeFrame && Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Escape || Event.current.keyCode == KeyCode.F10)) {
                // Only the first matching branch runs, so each press closes one layer, topmost
                // first; with nothing open, the press toggles the main menu.
                if (demolitionTarget != null) CloseFarmDemolition();
                else if (selectedFarmPlot != null) CloseFarmPlotPrompt(false);
                else if (FarmBookOpen) SetFarmPage(FarmPage.Closed);
                else if (farmStockOpen) CloseFarmStock();
                else if (FarmActive && !InputBlocked && FarmShopBack()) { }
                else if (inventoryDrag != null) inventoryDrag = null;
                else if (gearOpen) SetGearOpen(false);
                else if (inventoryChest != null) { inventoryChest = null; inputResumeFrame = Time.frameCount + 1; }
                else if (PartyInvitePrompt) AnswerPartyInvite(false);
                else if (eventsOpen) { eventsOpen = false; inputResumeFrame = Time.frameCount + 1; }
                else if (PvpPrompt) Event.current.Use();
                else if (PlayerTradeActive) SendPlayerTrade("player_trade_cancel", null, null, 0, 0);
                else if (promoOpen) { promoOpen = false; GUIUtility.keyboardControl = 0; }
                else if (heroOpen) SetHeroOpen(false);
                else if (aimingSkill != null) { aimingSkill = null; if (aimingRing) aimingRing.gameObject.SetActive(false); }
                else if (trade != null) CloseTrade();
                else if (workPrompt) CloseWorkPrompt();
                else if (dialogue != null) { CloseDialogue(); inputResumeFrame = Time.frameCount + 1; }
                else if (questBookOpen) SetQuestBook(false);
                else if (professionsOpen) SetProfessions(false);
                else SetMenuOpen(!menuOpen);
                // Marks the key as handled so no control drawn later in this event reacts to it.
                Event.current.Use();
            }
            GUI.matrix = previous;
            if (LocalId != null) DrawTrainingLabels();
            if (LocalId != null) DrawNpcLabels();
            if (LocalId != null) DrawMobLabels();
            // Name labels are skipped while input is blocked; each actor must pass the same
            // visibility and line-of-sight test as other entity labels.
            if (LocalId != null && !InputBlocked) {
                foreach (var actor in actors.Values) {
                    if (!CanShowEntityLabel(actor.GetComponent<SelectableEntity>().Id, actor.transform.position)) continue;
                    // Anchors the label 2.4 units above the actor; a negative z means the point is
                    // behind the camera.
                    Vector3 screen = worldCamera.WorldToScreenPoint(actor.transform.position + Vector3.up * 2.4f);
                    if (screen.z < 0 || !worldCamera.pixelRect.Contains(new Vector2(screen.x, screen.y))) continue;
                    // WorldToScreenPoint measures y from the bottom, GUI from the top; a point at
                    // (500, 300) on a 1080-pixel-high screen gives the rect (400, 766, 200, 26),
                    // centred horizontally on the anchor.
                    Rect label = new Rect(screen.x - 100, Screen.height - screen.y - 14, 200, 26);
                    // A black copy one pixel down-right is drawn first as a shadow under the
                    // PvP-coloured name.
                    WorldLabel(new Rect(label.x + 1, label.y + 1, label.width, label.height), actor.PlayerName, 14, Color.black);
                    WorldLabel(label, actor.PlayerName, 14, PvpPlayerColor(actor.GetComponent<SelectableEntity>().Id));
                }
            }
            // The entry form and HUD use the scaled canvas again; damage feedback is drawn
            // afterwards in raw pixels.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * scale);
            if (LocalId == null) DrawEntry(w, h); else DrawHud(w, h);
            GUI.matrix = previous;
            if (LocalId != null) DrawDamageFeedback();
        }

        void DrawEntry(float w, float h)
        {
            // Enter submits the form, but only while no connection attempt is running, so repeated
            // presses don't start parallel logins.
            if (Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)) {
                if (!busy) {
                    SubmitEntry();
                    Event.current.Use();
                }
            }
            FantasyGui.Fill(new Rect(0, 0, w, h), new Color(.015f, .024f, .042f, .28f));
            // Darkens the left side in 48 strips 22 units wide whose alpha falls linearly from .82
            // at i=0 to 0 at i=47, so the fade covers 1056 logical units.
            for (int i = 0; i < 48; i++) FantasyGui.Fill(new Rect(i * 22, 0, 22, h), new Color(.015f, .021f, .032f, Mathf.Lerp(.82f, 0f, i / 47f)));
            FantasyGui.Fill(new Rect(0, 0, w, 3), FantasyGui.Gold);
            // The registration panel is taller (842 vs 620) and starts higher (184 vs 278) to fit
            // three more fields; the left edge is never below 56.
            float x = Mathf.Max(56, (w - ConsoleWidth) / 2f + 92), y = register ? 184f : 278f, panelHeight = register ? 842f : 620f;
            ui.Logo(new Rect(x - 35, register ? 26 : 76, 570, 88));
            // Title height 80 with no right inset makes the whole top band a drag handle; x and y
            // are re-read because the user's offset and clamping can move the panel.
            Rect panel = DraggableWindow("entry", new Rect(x, y, 500, panelHeight), 80, 0);
            x = panel.x; y = panel.y;
            ui.Panel(panel, true);
            ui.Label(new Rect(x + 80, y + 24, 340, 28), "ВРАТА ЛОРДЕРОНА", 14, FantasyGui.LightGold, true, TextAnchor.MiddleCenter);
            float cx = panel.center.x;
            if (ui.Button(new Rect(cx - 140, y + 92, 140, 40), "Вход", selected: !register, enabled: !busy)) SelectTab(false);
            if (ui.Button(new Rect(cx, y + 92, 140, 40), "Регистрация", selected: register, enabled: !busy)) SelectTab(true);
            ui.Label(new Rect(x + 45, y + 147, 410, 36), register ? "Начни свою историю" : "С возвращением, путник", 22, Cream, true, TextAnchor.MiddleCenter);
            float fieldX = cx - 130, fieldY = y + 200;
            // Disables every field while busy; GUI.enabled is reset before the buttons, which take
            // their own enabled flag.
            GUI.enabled = !busy;
            // Each field moves fieldY down by 74; from y+200 the login form ends at y+348 and the
            // registration form at y+570, where the hint line goes.
            username = EntryField(fieldX, ref fieldY, "Логин", username, "login", 20);
            password = EntryField(fieldX, ref fieldY, "Пароль", password, "password", 128, true);
            if (register) {
                repeatPassword = EntryField(fieldX, ref fieldY, "Повторите пароль", repeatPassword, "repeat", 128, true);
                characterName = EntryField(fieldX, ref fieldY, "Имя персонажа", characterName, "character", 12);
                email = EntryField(fieldX, ref fieldY, "Почта", email, "email", 254);
            }
            GUI.enabled = true;
            // Focus is applied only on Repaint and the flag is cleared, so it happens once after a
            // tab switch and doesn't steal focus afterwards.
            if (focusLogin && Event.current.type == EventType.Repaint) { GUI.FocusControl("login"); focusLogin = false; }
            if (register) ui.Label(new Rect(x + 48, fieldY - 2, 404, 28), "Пароль от 6 символов · Имя: 2–12 символов", 13, Muted, false, TextAnchor.MiddleCenter);
            else ui.Label(new Rect(x + 48, fieldY - 2, 404, 28), "Впереди — улицы и тайны Странбрада", 14, Muted, false, TextAnchor.MiddleCenter);
            fieldY += 38;
            if (ui.Button(new Rect(cx - 90, fieldY, 180, 44), busy ? "Соединение…" : register ? "Создать героя" : "Войти в мир", false, true, !busy)) SubmitEntry();
            if (!string.IsNullOrEmpty(status)) ui.Label(new Rect(x + 52, fieldY + 55, 396, 66), status, 15, busy ? FantasyGui.LightGold : new Color(.91f, .48f, .38f), false, TextAnchor.UpperCenter);
            if (busy) {
                // Cancelling tears down the socket and resets the form state so a fresh attempt
                // can start.
                if (Windows.Button(new Rect(cx - 95, panel.yMax - 88, 190, 40f), "Отмена", false, true)) { CloseConnection(false); busy = false; status = ""; }
            } else {
                if (Windows.Button(new Rect(cx - 105, panel.yMax - 96, 210, 40f), "Настройки игры", false, true)) OpenClientSettings();
                // The chosen address is shown only when the routes offer two connection modes;
                // connectionMode indexes ConnectionChoices.
                if (windowsRoutes.Dual) ui.Label(new Rect(cx - 190, panel.yMax - 55, 380, 26), $"Адрес подключения · {ConnectionChoices[preferences.connectionMode]}", 14, WowWindowKit.Secondary, false, TextAnchor.MiddleCenter);
            }
        }

        /// <summary>
        /// Returns the edited text rather than writing it back, so callers must assign the result;
        /// y is advanced for the next field.
        /// </summary>
        string EntryField(float x, ref float y, string label, string value, string id, int length, bool secret = false)
        {
            ui.Label(new Rect(x, y, 260, 23), label, 15, Cream, false, TextAnchor.MiddleLeft);
            value = ui.Field(new Rect(x, y + 26, 260, 36), value, id, length, secret);
            y += 74;
            return value;
        }

        void SelectTab(bool create)
        {
            // Re-clicking the active tab does nothing, so typed passwords survive it; an actual
            // switch clears both passwords and the status and refocuses the login field.
            if (register == create) return;
            register = create; status = "";
            password = ""; repeatPassword = ""; focusLogin = true; settings = false;
        }

        /// <summary>
        /// All validation happens in Connect, which also guards against being busy or already
        /// logged in.
        /// </summary>
        void SubmitEntry() { Connect(username, password, register, characterName, email, repeatPassword); }

        /// <summary>
        /// Works in GUI pixels: the camera's pixelRect is bottom-up, so its top edge is
        /// Screen.height - yMax; labels also stay below a top band of 44 logical units, e.g. at
        /// least 67 pixels at UiScale 1.5. Vertically the rect must fit completely, horizontally it
        /// only needs to overlap.
        /// </summary>
        bool WorldLabelFits(Rect rect)
        {
            Rect cameraRect = worldCamera.pixelRect;
            float minY = Mathf.Max(Screen.height - cameraRect.yMax, 44f * UiScale + 1f);
            return rect.yMin >= minY && rect.yMax <= Screen.height - cameraRect.yMin
                && rect.xMax >= cameraRect.xMin && rect.xMin <= cameraRect.xMax;
        }

        /// <summary>
        /// The group clips the text to rect, so oversized text doesn't spill outside the label
        /// area.
        /// </summary>
        void WorldLabel(Rect rect, string text, int size, Color color, bool strong = false, TextAnchor alignment = TextAnchor.MiddleCenter)
        {
            if (!WorldLabelFits(rect)) return;
            GUI.BeginGroup(rect);
            ui.Label(new Rect(0, 0, rect.width, rect.height), text, size, color, strong, alignment);
            GUI.EndGroup();
        }

        public int PlayerCount { get { return actors.Count; } }
        public string Status { get { return status; } }
        public string LocalId { get; private set; }

        void ApplyVisibility(string[] ids)
        {
            // The whole set is replaced on every call; null leaves nothing visible, and a selected
            // target that is no longer visible is deselected.
            visibleEntities.Clear();
            if (ids != null) foreach (string id in ids) visibleEntities.Add(id);
            if (selectedTarget && !visibleEntities.Contains(selectedTarget.Id)) SelectTarget(null);
        }

        public bool CanShowEntityLabel(string id, Vector3 position)
        {
            // The local player skips the visibility set; everyone else must have been reported
            // visible.
            if (id != LocalId && !visibleEntities.Contains(id)) return false;
            Vector3 eye = position + Vector3.up * 1.3f;
            Vector3 screen = worldCamera.WorldToScreenPoint(eye);
            // The sight point sits 1.3 units above the position and must be in front of the camera
            // and inside its viewport.
            if (screen.z <= 0 || !worldCamera.pixelRect.Contains(new Vector2(screen.x, screen.y))) return false;
            Ray ray = worldCamera.ScreenPointToRay(screen);
            const float eyeMargin = 0.15f;
            // The ray stops 0.15 short of the sight point so colliders at the entity itself don't
            // hide its own label; trigger colliders on the WorldSight layer also block.
            bool blocked = Physics.Raycast(ray, out RaycastHit hit, Vector3.Distance(ray.origin, eye) - eyeMargin,
                LayerMask.GetMask("WorldSight"), QueryTriggerInteraction.Collide);
            return !blocked;
        }

        /// <summary>
        /// Applies the stored drag offset, clamps the window into the logical screen (x from 4, y
        /// from 44, with a 4-unit right/bottom margin), then stores the clamped offset. With w
        /// 1280, width 500, home x 390 and offset 500, x 890 clamps to 776 and 386 is stored, so
        /// dragging back moves it at once. Max keeps windows larger than the screen pinned at 4 or
        /// 44.
        /// </summary>
        Rect WindowRect(string id, Rect initial)
        {
            Vector2 home = initial.position;
            Vector2 offset;
            windowOffsets.TryGetValue(id, out offset);
            initial.position += offset;
            float w = Screen.width / UiScale, h = Screen.height / UiScale;
            initial.x = Mathf.Clamp(initial.x, 4, Mathf.Max(4, w - initial.width - 4));
            initial.y = Mathf.Clamp(initial.y, 44, Mathf.Max(44, h - initial.height - 4));
            windowOffsets[id] = initial.position - home;
            return initial;
        }

        Rect DraggableWindow(string id, Rect initial, float titleHeight = 64, float rightInset = 66)
        {
            Rect r = WindowRect(id, initial);
            RegisterWindow(id, r, titleHeight, rightInset);
            return r;
        }

        void RegisterWindow(string id, Rect r, float titleHeight = 64, float rightInset = 66, params Rect[] excluded)
        {
            // Headers are collected only during Repaint, in draw order, so later entries are
            // windows painted on top.
            if (Event.current.type == EventType.Repaint)
                windowHeaders.Add(new WindowHeader {
                    id = id, body = r, title = new Rect(r.x + 8, r.y + 5, Mathf.Max(0, r.width - 16 - rightInset), titleHeight - 5),
                    enabled = GUI.enabled && CanDragWindow(id), excluded = excluded });
        }

        /// <summary>
        /// While any modal-like state is active, only its own window can be dragged; the checks are
        /// in priority order, and with no dialogue open every window is draggable.
        /// </summary>
        bool CanDragWindow(string id)
        {
            if (displayOpen) return id == "settings";
            if (demolitionTarget != null) return id == "farm-demolish";
            if (selectedFarmPlot != null) return id == "farm-plot";
            if (PartyInvitePrompt) return id == "party-invite";
            if (DungeonPrompt) return id == "dungeon-prompt";
            if (PvpPrompt) return id == "pvp-prompt";
            if (workPrompt) return id == "work-prompt";
            if (PlayerTradeActive) return id == (tradeQuantityId != null ? "trade-quantity" : "player-trade");
            if (gearOpen) return id == (splitItem == null ? "equipment" : "inventory-split");
            if (inventoryChest != null) return id == "inventory-chest";
            if (eventsOpen) return id == "events";
            if (heroOpen) return id == (confirmClass ? "class-confirm" : "hero");
            if (promoOpen) return id == "promo";
            if (menuOpen) return id == "menu";
            if (questBookOpen) return id == "quests";
            if (professionsOpen) return id == "professions";
            if (trade != null) return id == "vendor";
            return dialogue == null || id == "dialogue";
        }

        bool PointerOverOtherWindow(string id = null)
        {
            Event e = Event.current;
            // Keyboard and other non-pointer events never disable a window's controls.
            if (e == null || (!e.isMouse && e.type != EventType.ScrollWheel)) return false;
            // GUI windows are evaluated in painter order; a pointer over a
            // later body belongs to a higher window and must not activate the
            // stale controls of this lower window.
            for (int i = windowHeaders.Count - 1; i >= 0; i--) {
                var header = windowHeaders[i];
                if (header.body.Contains(e.mousePosition)) return windowHeaders[i].id != id;
            }
            return false;
        }

        /// <summary>
        /// Controls drawn inside draw are disabled when the pointer is over a window painted later;
        /// finally restores GUI.enabled even if draw throws.
        /// </summary>
        void DrawWindowLayer(string id, Action draw)
        {
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && !PointerOverOtherWindow(id);
            try { draw(); } finally { GUI.enabled = wasEnabled; }
        }

        void UpdateWindowDragging()
        {
            Event e = Event.current;
            // The control ID is requested on every event so it stays stable and hotControl can be
            // compared across events.
            int control = GUIUtility.GetControlID("ObveraWindowDrag".GetHashCode(), FocusType.Passive);
            if (draggedWindow != null) {
                if (e.type == EventType.MouseDrag) {
                    Vector2 offset;
                    windowOffsets.TryGetValue(draggedWindow, out offset);
                    // Adds the mouse delta since the last drag event to the stored offset;
                    // WindowRect clamps it on the next draw.
                    windowOffsets[draggedWindow] = offset + e.mousePosition - windowDragOrigin;
                    windowDragOrigin = e.mousePosition;
                    inputResumeFrame = Time.frameCount + 1;
                    e.Use();
                } else if (e.rawType == EventType.MouseUp || e.type == EventType.Ignore || GUIUtility.hotControl != control) {
                    draggedWindow = null;
                    if (GUIUtility.hotControl == control) GUIUtility.hotControl = 0;
                    inputResumeFrame = Time.frameCount + 1;
                    if (e.isMouse) e.Use();
                }
            } else if (e.type == EventType.MouseDown && e.button == 0) {
                // Searches topmost-first, and the first window whose body holds the pointer
                // decides: outside its enabled title strip or inside an excluded rect, the search
                // stops so a window underneath isn't dragged instead.
                for (int i = windowHeaders.Count - 1; i >= 0; i--) {
                    WindowHeader header = windowHeaders[i];
                    if (!header.body.Contains(e.mousePosition)) continue;
                    if (!header.enabled || !header.title.Contains(e.mousePosition)) break;
                    if (Array.Exists(header.excluded, rect => rect.Contains(e.mousePosition))) break;
                    draggedWindow = header.id; windowDragOrigin = e.mousePosition;
                    // Taking hotControl keeps the drag captured outside the window; clearing
                    // keyboardControl drops focus from text fields.
                    GUIUtility.hotControl = control; GUIUtility.keyboardControl = 0;
                    inputResumeFrame = Time.frameCount + 1;
                    e.Use(); break;
                }
            }
            // Clearing at the start of Repaint lets the windows drawn afterwards rebuild the list
            // for the next round of input events.
            if (e.type == EventType.Repaint) windowHeaders.Clear();
        }

        float UiScale { get { return Mathf.Min(Screen.width / ConsoleWidth, Screen.height / ConsoleHeight); } }
        /// <summary>
        /// Routes are loaded from the folder above the data path with the serialized serverUrl, and
        /// serverUrl is then replaced by the routes' default; the move marker comes from the
        /// assigned prefab or a Resources fallback and starts hidden.
        /// </summary>
        void Awake() { Application.runInBackground = true; ApplySavedDisplay(); worldAudio = gameObject.AddComponent<WorldAudio>(); LoadClientSettings(); if (!worldCamera) worldCamera = Camera.main; cameraFocus = entryFocus; renderedFocus = entryFocus;
            windowsRoutes = WindowsRoutes.Load(System.IO.Path.Combine(Application.dataPath, ".."), serverUrl);
            serverUrl = windowsRoutes.Default;
            if (!dayNight) dayNight = FindAnyObjectByType<DayNightCycle>();
            destination = Instantiate(moveMarkerPrefab ? moveMarkerPrefab : Resources.Load<GameObject>("UI/MoveConfirmation").GetComponent<MoveCommandMarker>());
            destination.gameObject.SetActive(false);
        }

        /// <summary>The generated map is continuous; do not leak Unity Terrain clamping into gameplay.</summary>
        public float Height(float x, float z)
        {
            // Without a map surface, falls back to the terrain's sample plus its world y offset,
            // since SampleHeight is relative to the terrain; with neither, returns 0.
            if (!mapSurface) return terrain ? terrain.SampleHeight(new Vector3(x, 0, z)) + terrain.transform.position.y : 0;
            return mapSurface.Height(x, z);
        }

        public void Connect(string name, string secret, bool create, string displayName = null, string contact = null, string confirmation = null)
        {
            // Ignored while a connection attempt runs or after login, so a second submit can't
            // open a parallel socket.
            if (busy || LocalId != null) return;
            name = (name ?? "").Trim();
            // The login is trimmed first: "  ab  " becomes "ab" and fails the three-character
            // minimum; the password must be at least six characters.
            if (name.Length < 3 || string.IsNullOrEmpty(secret) || secret.Length < 6) { status = "Проверь логин и пароль."; return; }
            if (create) {
                if (secret.Length < 6 || secret != confirmation) { status = secret.Length < 6 ? "Пароль должен содержать не менее 6 символов." : "Пароли не совпадают."; return; }
            }
            // Registration also needs matching passwords, a trimmed character name of at most 12
            // characters, and non-blank name and email.
            if (create && displayName != null && displayName.Trim().Length > 12) { status = "Имя персонажа — не больше 12 символов."; return; }
            if (create) {
                if (string.IsNullOrWhiteSpace(displayName) || string.IsNullOrWhiteSpace(contact)) { status = "Заполни имя персонажа и почту."; return; }
            }
            // Validate the endpoint before allocating network work or exposing credentials.
            if (!WorldSocket.IsAllowedEndpoint(serverUrl)) { status = "Для подключения к серверу нужен адрес wss://. Адрес ws:// доступен для локальной игры."; return; }
            // Any earlier socket is closed before busy is set; the form's password fields are
            // cleared once the auth JSON holds the password.
            CloseConnection(false);
            busy = true; status = "Соединяемся с миром…";
            string auth = JsonUtility.ToJson(new AuthMessage { name = name, password = secret, register = create, world = worldId, characterName = displayName, email = contact, repeatPassword = confirmation });
            password = ""; repeatPassword = "";
            // Each socket gets its own uniquely named GameObject.
            socket = new GameObject("WorldSocket_" + Guid.NewGuid().ToString("N")).AddComponent<WorldSocket>();
            // The socket callback only enqueues messages and doesn't touch game state directly.
            socket.Message = message => incoming.Enqueue(message);
            // The saved connection mode is used only when two routes exist; otherwise mode 0 is
            // used, with its own status text.
            int mode = windowsRoutes.Dual ? preferences.connectionMode : 0;
            if (mode == 0) status = "Проверяем соединение…";
            // On a slow connection, the status text and a chat notice are shown, and noticeUntil
            // is set ten seconds ahead.
            socket.SlowConnection = () => { status = "Высокая задержка. Для повторной проверки войди снова в режиме «Авто»."; noticeUntil = Time.time + 10f; ChatNotice(status); };
            socket.Open(windowsRoutes, mode, auth);
        }

        public void MoveTo(float x, float z)
        {
            // Movement is ignored while input is blocked, before login or without a socket; farm
            // mode sends its own move message instead.
            if (InputBlocked || LocalId == null || socket == null) return;
            if (FarmActive) { FarmSend("farm_move", x, z, null, null); return; }
            if (MiniActive && mini.outcome != null) return;
            // In the mini mode moveId is 0 and no move sample is started; otherwise
            // StartMoveSample supplies the id.
            socket.Send(JsonUtility.ToJson(new MoveMessage { x = x, z = z, moveId = MiniActive ? 0 : socket.StartMoveSample() }));
            // Only the mini mode shows the destination marker, placed 0.08 above the ground height
            // at the target.
            if (MiniActive) destination.Show(new Vector3(x, Height(x, z) + .08f, z));
        }
    }
}
