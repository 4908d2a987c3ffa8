/*
 * Draws the promo-code dialog and the player-versus-player screens (queue bar, match prompts,
 * arena rating tables, safe-zone and outlaw timers, the activities menu) and swaps the world view
 * into and out of the arena map. Server state arrives through ApplyPvp as one PvpView snapshot,
 * which every draw method and property reads afterwards. A change of map in that snapshot drives
 * SwitchArenaWorld, and ClearPvp undoes it. Player actions leave through PvpSend, which first
 * waits for the arena prefab to load when an action may lead into a match.
 */
using System;
using System.Linq;
using Obvera.Dedicated;
using UnityEngine;

namespace Obvera
{
    public partial class OnlineWorld : MonoBehaviour
    {
        /// <summary>
        /// Modal promo-code dialog: a dimmed backdrop, an input field, OK and Back buttons, and a
        /// scrollable result message; it swallows all input so nothing behind it reacts.
        /// </summary>
        private void DrawPromo(float w, float h)
        {
            FantasyGui.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, 0.65f));
            Rect r = DraggableWindow("promo", new Rect(w / 2 - 290, h / 2 - 250, 580, 500), 64, 66);
            ui.Window(r, "Промокод");
            ui.Label(new Rect(r.x + 65, r.y + 104, 450, 30), "Промокод", 19, Cream, false, TextAnchor.MiddleLeft);
            // The previous GUI.enabled is saved and restored after OK, so only the field and OK
            // are disabled while a submission is pending; Back stays usable.
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && !promoBusy;
            // The code is upper-cased on every redraw, so typed or pasted lowercase letters are
            // converted as they arrive.
            promoCode = ui.Field(new Rect(r.x + 65, r.y + 144, 450, 42), promoCode, "promoCode", 32).ToUpperInvariant();
            if (hud.MenuButton(new Rect(r.x + 65, r.y + 208, 210, 44), "ОК", ui)) SubmitPromo();
            GUI.enabled = enabled;
            if (hud.MenuButton(new Rect(r.x + 305, r.y + 208, 210, 44), "Назад", ui)) { promoOpen = false; GUIUtility.keyboardControl = 0; }
            // Content height is at least the 155 px view, so short messages never scroll; content
            // is 425 wide inside a 450 view, leaving room for the scrollbar.
            float contentHeight = Mathf.Max(155, ui.Text(18, false, TextAnchor.UpperCenter).CalcHeight(new GUIContent(promoMessage), 425) + 8);
            promoScroll = GUI.BeginScrollView(new Rect(r.x + 65, r.y + 280, 450, 155), promoScroll, new Rect(0, 0, 425, contentHeight));
            ui.Label(new Rect(0, 0, 425, contentHeight), promoMessage, 18, promoSuccess ? new Color(0.5f, 0.9f, 0.4f) : Cream, false, TextAnchor.UpperCenter);
            GUI.EndScrollView();
            if (Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)) SubmitPromo();
            // Consuming every mouse, key and wheel event makes the dialog modal for the rest of
            // this GUI pass.
            if (Event.current.isMouse || Event.current.isKey || Event.current.type == EventType.ScrollWheel) Event.current.Use();
        }

        /// <summary>
        /// Estimated server time: the last server timestamp plus unscaled seconds since it arrived.
        /// For example now=1000 received at 50 s, read at 53 s, gives 1003. With no snapshot it is
        /// just elapsed time.
        /// </summary>
        private double PvpNow => (pvp?.now ?? 0) + Time.unscaledTime - pvpReceivedAt;
        private bool ArenaActive => pvp?.map == "outland_arena";
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the prompt shows for an unaccepted consent or ready
        /// phase, or whenever a match result is present.
        /// </summary>
        private bool PvpPrompt => pvp != null && ((pvp.phase == "consent" || pvp.phase == "ready") && !pvp.accepted || pvp.result != null);

        /// <summary>
        /// Sends a PvP intent to the server; nothing is sent without a socket or a local player id.
        /// </summary>
        private void PvpSend(string type, bool enabled = false, int bracket = 0)
        {
            if (socket == null || LocalId == null) return;
            // Queueing, or accepting a ready or consent request, needs the arena prefab. While it
            // is missing, the send is deferred to a WithMap callback.
            if (!arenaMap.prefab && (type == "pvp_queue" || enabled && (type == "pvp_ready" || type == "pvp_consent")))
            {
                // Queue, phase and match are captured now so the deferred send is dropped if the
                // state changed before the map became available; when retried with the prefab set,
                // this branch is skipped.
                string queue = pvp?.queueId, phase = pvp?.phase, match = pvp?.matchId;
                WithMap(arenaMap, () => { if (pvp?.queueId == queue && pvp?.phase == phase && pvp?.matchId == match) PvpSend(type, enabled, bracket); });
                return;
            }
            // When the current match id is empty, the id from the last result is used, so
            // acknowledging a result still names the finished match.
            socket.Send(JsonUtility.ToJson(new PvpIntent { type = type, enabled = enabled, bracket = bracket, queueId = pvp?.queueId, matchId = string.IsNullOrEmpty(pvp?.matchId) ? pvp?.result?.matchId : pvp.matchId }));
            // Marks input to resume on the next frame, so the click that sent this intent is not
            // also handled as world input.
            inputResumeFrame = Time.frameCount + 1;
        }
        /// <summary>
        /// Applies a server PvP snapshot, switching the world view and closing other UI when
        /// needed.
        /// </summary>
        private void ApplyPvp(PvpView value)
        {
            if (value == null) return;
            // A result without a match id or with a bracket outside 1..6 is dropped, so no result
            // prompt is shown for it (bracket 7 → null).
            if (string.IsNullOrEmpty(value.result?.matchId) || value.result.bracket < 1 || value.result.bracket > 6) value.result = null;
            // Computed before pvp is replaced, because ArenaActive still reads the old snapshot
            // here; after assignment it reads the new one.
            bool arenaTransition = (value.map == "outland_arena") != ArenaActive;
            pvp = value; pvpReceivedAt = Time.unscaledTime;
            // Standings are kept when a snapshot carries none, so the rating table does not blank
            // between updates.
            if (value.standings != null && value.standings.Length > 0) arenaTop = value.standings;
            if (arenaTransition) SwitchArenaWorld(ArenaActive);
            // A pending prompt closes menus, dialogue, trade, skill aiming and chat input so the
            // player can answer it.
            if (PvpPrompt) { eventsOpen = false; heroOpen = menuOpen = questBookOpen = professionsOpen = false; CloseDialogue(); CloseTrade(); aimingSkill = null; EndChatInput(); }
        }
        /// <summary>
        /// Swaps the visible world between the open map and the arena. Targets, mobs, fog, quest
        /// markers and all actors are cleared in both directions.
        /// </summary>
        private void SwitchArenaWorld(bool enter)
        {
            SelectTarget(null); ClearTraining(); ClearMobs(); ClearFog();
            destination.gameObject.SetActive(false); questPoints = Array.Empty<Vector3>(); if (questArrow) questArrow.gameObject.SetActive(false);
            if (enter)
            {
                // Minimap and location values are saved on entry and restored on exit; calling
                // enter twice in a row would overwrite the saved values with arena ones.
                originalMinimap = minimapTexture; originalMapMin = mapMin; originalMapMax = mapMax; originalLocation = locationName;
                // Only geometry that is active now is hidden and recorded, so leaving re-enables
                // exactly those objects and leaves already-hidden ones off.
                foreach (GameObject item in pvpWorldGeometry) if (item && item.activeSelf) { hiddenWorld.Add(item); item.SetActive(false); }
                arenaVisual = UnityEngine.Object.Instantiate(arenaMap.prefab);
                ArenaLayout layout = arenaVisual.GetComponent<ArenaLayout>(); minimapTexture = layout.minimap; mapMin = layout.mapMin; mapMax = layout.mapMax; locationName = "Outland Arena";
                PvpZoneDefinition bounds = layout.combatBounds.Definition();
                LineRenderer boundary = MakeRing("Граница арены", 1f, new Color(0.85f, 0.6f, 0.12f));
                boundary.transform.SetParent(arenaVisual.transform);
                boundary.useWorldSpace = true;
                boundary.widthMultiplier = 0.16f;
                boundary.positionCount = bounds.vertices.Length;
                // Fog planes are sent to shaders as a fixed array of 64; polygons with more edges
                // keep only the first 64 planes.
                Vector4[] fogPlanes = new Vector4[64];
                double area = 0;
                // Shoelace sum (twice the signed area in x-z). Its sign gives the winding, used to
                // point edge normals inward. Square (0,0),(10,0),(10,10),(0,10) gives 0+100+100+0
                // = 200 > 0.
                for (int i = 0; i < bounds.vertices.Length; i++)
                {
                    PvpPoint a = bounds.vertices[i], b = bounds.vertices[(i + 1) % bounds.vertices.Length];
                    area += a.x * b.z - b.x * a.z;
                }
                for (int i = 0; i < bounds.vertices.Length && i < fogPlanes.Length; i++)
                {
                    PvpPoint a = bounds.vertices[i], b = bounds.vertices[(i + 1) % bounds.vertices.Length];
                    // (a.z−b.z, b.x−a.x) is the edge direction rotated left. For positive winding
                    // that points inward, otherwise it is flipped. Edge (0,0)→(10,0) of the square
                    // gives (0,1), pointing into the square.
                    Vector2 inward = new Vector2((float)(a.z - b.z), (float)(b.x - a.x)).normalized * (area > 0 ? 1 : -1);
                    // w = −n·a, so n·p + w is the signed distance from the edge line, positive
                    // inside. For the square's first edge and point (5,5): 0·5 + 1·5 + 0 = 5.
                    fogPlanes[i] = new Vector4(inward.x, inward.y, -inward.x * (float)a.x - inward.y * (float)a.z, 0);
                }
                Shader.SetGlobalVectorArray("_ArenaFogPlanes", fogPlanes);
                // The plane count is capped at 64 to match the array sent above.
                Shader.SetGlobalFloat("_ArenaFogPlaneCount", Mathf.Min(64, bounds.vertices.Length));
                Shader.SetGlobalFloat("_ArenaFogWidth", layout.boundaryFogWidth);
                Shader.SetGlobalFloat("_ArenaFogEnabled", 1);
                // Syncs transforms of the newly instantiated arena with physics before ground
                // heights are sampled for the boundary ring.
                Physics.SyncTransforms();
                // Each ring point sits 0.1 above the sampled ground height so the line is not
                // buried in the terrain.
                for (int i = 0; i < bounds.vertices.Length; i++) { PvpPoint p = bounds.vertices[i]; boundary.SetPosition(i, new Vector3((float)p.x, Height((float)p.x, (float)p.z) + 0.1f, (float)p.z)); }
                // Day/night is paused with its previous state remembered; the lighting below gives
                // the arena a fixed look, and exit restores the state and reapplies it.
                if (dayNight) { wasDayNightEnabled = dayNight.enabled; dayNight.enabled = false; }
                if (RenderSettings.sun) { RenderSettings.sun.intensity = 1.1f; RenderSettings.sun.color = new Color(1f, 0.8f, 0.65f); }
                RenderSettings.ambientLight = new Color(0.5f, 0.45f, 0.4f);
            }
            else
            {
                // Exit turns shader fog off first, then deactivates and destroys the arena
                // instance before re-enabling the hidden world.
                Shader.SetGlobalFloat("_ArenaFogEnabled", 0);
                if (arenaVisual) { arenaVisual.SetActive(false); Destroy(arenaVisual); }
                arenaVisual = null;
                foreach (GameObject item in hiddenWorld) if (item) item.SetActive(true);
                hiddenWorld.Clear();
                minimapTexture = originalMinimap; mapMin = originalMapMin; mapMax = originalMapMax; locationName = originalLocation;
                if (dayNight) { dayNight.enabled = wasDayNightEnabled; dayNight.Apply(); }
            }
            // Actors are destroyed in both directions because players seen on one map do not
            // belong to the other; the camera goes back to following the player.
            foreach (VillagerActor actor in actors.Values) if (actor) UnityEngine.Object.Destroy(actor.gameObject);
            actors.Clear(); followPlayer = true;
        }
        /// <summary>
        /// The arena is left while pvp is still set, because ArenaActive reads pvp; clearing it
        /// first would skip the world swap back.
        /// </summary>
        private void ClearPvp()
        {
            if (ArenaActive) SwitchArenaWorld(false);
            pvp = null; arenaTop = Array.Empty<ArenaStanding>(); eventsOpen = false;
        }
        /// <summary>
        /// Opens the activities menu on its root page, closes competing windows, requests fresh
        /// PvP, dungeon and mini-game info, and schedules the next PvP refresh in 5 seconds.
        /// </summary>
        private void OpenEvents()
        {
            eventsOpen = true; eventsPage = 0; menuOpen = heroOpen = questBookOpen = professionsOpen = false; CloseDialogue(); trade = null; EndChatInput(); PvpSend("pvp_info"); DungeonSend("dungeon_info"); MiniSend("mini_info"); pvpRefreshAt = Time.unscaledTime + 5;
        }
        private Rect QueuePanel(float w)
        {
            return WindowRect("queue", new Rect(w / 2 - 280, 108, 560, 65));
        }
        /// <summary>
        /// Hit test for PvP UI: the attack toggle is checked in bottom-HUD coordinates; the queue
        /// panel counts only while a non-idle phase is shown outside the arena.
        /// </summary>
        private bool OverPvp(Vector2 point, float w, float h)
        {
            Rect button = new Rect(279, h - 126, 40f, 84);
            if (button.Contains(BottomHudPoint(point, w, h))) return true;
            return pvp != null && !ArenaActive && pvp.phase != "idle" && QueuePanel(w).Contains(point);
        }
        /// <summary>
        /// Formats seconds for timers; negatives clamp to 0. Examples: 3725 → "1 ч 2 мин", 125 →
        /// "2:05", 4.2 → "5 с" (rounded up), −3 → "0 с".
        /// </summary>
        private string Duration(double seconds)
        {
            TimeSpan value = TimeSpan.FromSeconds(Math.Max(0, seconds));
            if (value.TotalHours >= 1) return ((int)value.TotalHours) + " ч " + value.Minutes + " мин";
            if (value.TotalMinutes >= 1) return ((int)value.TotalMinutes) + ":" + value.Seconds.ToString("00");
            return ((int)Math.Ceiling(value.TotalSeconds)) + " с";
        }
        /// <summary>
        /// Name color for a player. In the arena an id missing from members has a null team, which
        /// never equals pvp.team, so it gets the enemy color.
        /// </summary>
        private Color PvpPlayerColor(string id)
        {
            if (ArenaActive)
            {
                int? team = pvp.members.FirstOrDefault(m => m.id == id)?.team;
                return team == pvp.team ? new Color(0.35f, 0.75f, 1f) : new Color(1f, 0.32f, 0.24f);
            }
            // Outside the arena the PK flag wins over the aggressor flag; unflagged players fall
            // through to the local or default color.
            if (playerPvpFlags.TryGetValue(id, out PlayerState flags))
            {
                if (flags.pk) return new Color(1f, 0.2f, 0.14f);
                if (flags.aggressor) return new Color(0.85f, 0.4f, 1f);
            }
            return id == LocalId ? new Color(0.88f, 0.86f, 0.57f) : Color.white;
        }
        /// <summary>
        /// Draws the safe-zone indicator and peaceful-attack toggle beside the minimap, their
        /// tooltips, and a timer strip for PK, aggressor or return-protection status.
        /// </summary>
        private void DrawPvpMinimapButtons(float h, ref string tip)
        {
            if (pvp == null) return;
            Rect safety = new Rect(279, h - 174, 40f, 40f);
            bool safeZone = !string.IsNullOrEmpty(pvp.safeZone);
            hud.Command(safety, safeZone ? "armor-shield" : "attack-melee", safeZone);
            Rect button = new Rect(279, h - 130, 40f, 40f);
            // The toggle always draws, but a click sends only outside arena and dungeon, with no
            // prompt pending and the activities menu closed; it asks for the opposite of the
            // current state.
            if (hud.Command(button, "attack-melee", pvp.attackPeaceful) && !ArenaActive && !DungeonActive && !PvpPrompt && !eventsOpen)
                PvpSend("pvp_toggle", !pvp.attackPeaceful);
            // Tooltip precedence: dungeon, then safe zone, then arena, then open world.
            if (safety.Contains(Event.current.mousePosition)) tip = DungeonActive ? "Подземелье · PvP отключено"
                : safeZone ? "Безопасная зона · " + pvp.safeZone + "\nНовые PvP-атаки запрещены. Мобы и уже наложенные эффекты действуют."
                : ArenaActive ? "Арена\nМожно атаковать только соперников своего матча."
                : "Опасная зона\nPvP доступно после выбора класса.";
            if (button.Contains(Event.current.mousePosition)) tip = "Нападение на мирных: " + (pvp.attackPeaceful ? "включено" : "выключено") + "\nНажми для переключения. Самооборона и бой с ПК доступны без этого режима.";
            // Only one timer is shown, in priority PK, aggressor, then return protection; each is
            // a server time compared against PvpNow.
            if (pvp.pkUntil > PvpNow || pvp.aggressorUntil > PvpNow || pvp.protectionUntil > PvpNow)
            {
                Rect timer = new Rect(14, h - 291, 252, 23);
                string text = pvp.pkUntil > PvpNow ? "ПК · " + Duration(pvp.pkUntil - PvpNow) : pvp.aggressorUntil > PvpNow ? "Агрессор · " + Duration(pvp.aggressorUntil - PvpNow) : "Защита возвращения · " + Duration(pvp.protectionUntil - PvpNow);
                FantasyGui.Fill(timer, new Color(0, 0, 0, 0.8f));
                ui.Label(timer, text, 14, pvp.pkUntil > PvpNow ? new Color(1f, 0.3f, 0.2f) : FantasyGui.LightGold, true, TextAnchor.MiddleCenter);
                if (timer.Contains(Event.current.mousePosition)) tip = pvp.pkUntil > PvpNow ? "ПК: при смерти можно потерять предметы.\nШанс выпадения растёт с оставшимся временем. Таймер идёт и вне игры."
                    : pvp.aggressorUntil > PvpNow ? "Агрессор: другие игроки могут атаковать тебя.\nПродолжение незаконных атак обновляет таймер." : "Защита возвращения снимается атакой или применением умения.";
            }
        }
        /// <summary>
        /// Draws the queue status bar, then the activities menu and any prompt, all under one
        /// GUI.enabled setting restored at the end.
        /// </summary>
        private void DrawPvp(float w, float h)
        {
            if (pvp == null) return;
            // A party invite disables this UI; a chat modal block is overridden while the menu or
            // a prompt is open so they stay usable.
            bool enabled = GUI.enabled; GUI.enabled = !PartyInvitePrompt && (!ChatModalBlocked || eventsOpen || PvpPrompt);
            if (pvp.phase == "search" || pvp.phase == "consent" || pvp.phase == "ready" || pvp.phase == "entering")
            {
                Rect r = QueuePanel(w);
                RegisterWindow("queue", r, 64, 135);
                ui.Panel(r);
                // During search the dot count cycles 1→2→3 every half second, followed by
                // found/required players and elapsed search time.
                string text = pvp.phase == "search" ? "Поиск " + pvp.bracket + " × " + pvp.bracket + new string('.', 1 + (int)(Time.unscaledTime * 2) % 3) + "   " + pvp.found + " / " + pvp.required + "   ·   " + Duration(PvpNow - pvp.searchStarted) : pvp.phase == "consent" ? "Ожидаем согласия группы" : pvp.phase == "ready" ? "Матч найден · подтверждение участников" : "Перенос на арену…";
                ui.Label(new Rect(r.x + 14, r.y + 9, 414, 44), text, 17, Cream, true, TextAnchor.MiddleLeft);
                // Cancel is offered only while searching or gathering consent; once ready or
                // entering there is nothing to cancel here.
                if (pvp.phase == "search" || pvp.phase == "consent")
                {
                    Rect cancel = new Rect(r.xMax - 126, r.y + 15, 112, 34);
                    // The button is active only when the pointer is not over another window, so
                    // clicks through overlapping windows do not cancel.
                    if (ui.Button(cancel, "Отменить", false, false, !PointerOverOtherWindow("queue"), 15)) PvpSend("pvp_cancel");
                }
            }
            if (eventsOpen) DrawEvents(w, h);
            if (PvpPrompt) DrawPvpPrompt(w, h);
            GUI.enabled = enabled;
        }
        /// <summary>
        /// Activities menu; page 0 is the root, 1 PvP modes, 2 arena brackets, 3 and up PvE pages,
        /// 10 mini-games. PvP info is re-requested every 5 seconds while it is open.
        /// </summary>
        private void DrawEvents(float w, float h)
        {
            if (Time.unscaledTime >= pvpRefreshAt) { pvpRefreshAt = Time.unscaledTime + 5; PvpSend("pvp_info"); }
            Rect r = DraggableWindow("events", new Rect(w / 2 - 480, h / 2 - 335, 960, 670), 64, 66);
            string title = eventsPage == 10 ? "Мини-игры" : eventsPage == 0 ? "Ивенты" : eventsPage == 1 ? "PvP · режимы" : eventsPage >= 3 ? "PvE" : "Арена · рейтинговые бои";
            Windows.Window(r, title, WowWindowKit.Seal.Event, false);
            if (Windows.Close(r, true)) { eventsOpen = false; inputResumeFrame = Time.frameCount + 1; }
            // Back navigation: 10→0, 4+→3, 3→0, otherwise one page down (2→1, 1→0). Page 10 is
            // tested first because it also satisfies ≥4.
            if (eventsPage > 0 && Windows.Button(new Rect(r.x + 30, r.yMax - 53, 124, 32), "← Назад", false, true, 15)) eventsPage = eventsPage == 10 ? 0 : eventsPage >= 4 ? 3 : (eventsPage == 3 ? 0 : eventsPage - 1);
            // Page 10 is handled before the ≥3 test, which it would otherwise match.
            if (eventsPage == 10) { DrawMiniCatalog(r); ConsumePvpRect(r); return; }
            if (eventsPage >= 3) { DrawDungeonPage(r); ConsumePvpRect(r); return; }
            if (eventsPage == 0)
            {
                if (EventCategory(r, 0, "Arena", "PvP", "Арены, команды и личный рейтинг", "Режимы PvP")) eventsPage = 1;
                if (EventCategory(r, 1, "Dungeon", "PvE", "Подземелья и совместные испытания", "Режимы PvE")) eventsPage = 3;
                if (EventCategory(r, 2, "Games", "Мини-игры", "Развлечения и необычные испытания", "К списку игр")) eventsPage = 10;
                if (EventCategory(r, 3, "Farm", "Ферма", "Личный участок земли", "Войти")) FarmSend("farm_enter");
            }
            else if (eventsPage == 1)
            {
                Rect panel = new Rect(r.x + 45, r.y + 130, r.width - 84, 320);
                Windows.Panel(panel);
                Windows.Image(new Rect(panel.x + 25, panel.y + 32, 236, 236), "Arena");
                ui.Label(new Rect(panel.x + 290, panel.y + 36, 500, 48), "Арена", 32, WowWindowKit.Gold, true, TextAnchor.MiddleLeft);
                ui.Label(new Rect(panel.x + 290, panel.y + 98, 530, 93), "От 1 × 1 до 6 × 6 · три раунда\nОтдельный рейтинг и топ-10 в каждом формате", 20, Cream, false, TextAnchor.MiddleLeft);
                if (Windows.Button(new Rect(panel.x + 290, panel.y + 222, 300, 44), "Открыть арену", false, true, 20)) eventsPage = 2;
            }
            else
            {
                ui.Label(new Rect(r.x + 30, r.y + 78, 890, 38), "Группа остаётся вместе. Свободные места займут другие участники очереди.", 17, WowWindowKit.Secondary, false, TextAnchor.MiddleLeft);
                // A player without a party counts as a group of one.
                int players = Math.Max(1, partyMembers.Length);
                for (int b = 1; b <= 6; b++)
                {
                    // Ratings are indexed by bracket−1; a missing entry shows 0.
                    int rating = pvp.ratings != null && pvp.ratings.Length >= b ? pvp.ratings[b - 1] : 0;
                    if (Windows.Button(new Rect(r.x + 30, r.y + 132 + (b - 1) * 58, 275, 48), b + " × " + b + "     ·     " + rating + " рейтинга", arenaBracket == b, true, 19)) arenaBracket = b;
                }
                Rect top = new Rect(r.x + 330, r.y + 132, 600, 390);
                Windows.Panel(top);
                ui.Label(new Rect(top.x + 20, top.y + 12, 560, 32), "Топ-10 · " + arenaBracket + " × " + arenaBracket, 23, WowWindowKit.Gold, true, TextAnchor.MiddleLeft);
                ui.Label(new Rect(top.x + 20, top.y + 56, 560, 25), "Место       Игрок                              Ур.       Рейтинг", 16, WowWindowKit.Secondary, false, TextAnchor.MiddleLeft);
                int rank = 0;
                // Standings are filtered to the selected bracket and the first ten are taken in
                // the order received.
                foreach (ArenaStanding player in arenaTop.Where(p => p.bracket == arenaBracket).Take(10))
                {
                    float y = top.y + 86 + rank * 28; rank++;
                    ui.Label(new Rect(top.x + 20, y, 55, 26), rank.ToString(), 17, WowWindowKit.Gold, false, TextAnchor.MiddleLeft);
                    ui.Label(new Rect(top.x + 86, y, 290, 26), player.name, 17, player.id == LocalId ? WowWindowKit.Gold : Cream, false, TextAnchor.MiddleLeft);
                    ui.Label(new Rect(top.x + 388, y, 65, 26), player.level.ToString(), 17, Cream, false, TextAnchor.MiddleLeft);
                    ui.Label(new Rect(top.x + 465, y, 110, 26), player.rating.ToString(), 17, WowWindowKit.Gold, true, TextAnchor.MiddleRight);
                }
                // rank stays 0 when nothing matched, which selects the empty-table message.
                if (rank == 0) ui.Label(new Rect(top.x + 20, top.y + 125, 560, 70), "Здесь появятся участники завершённых боёв.", 18, WowWindowKit.Secondary, false, TextAnchor.MiddleCenter);
                // Starting needs no dungeon run or dungeon queue, a chosen class, leadership, a
                // group no larger than the bracket, an idle PvP phase, an expired deserter timer
                // and positive health.
                bool canStart = !DungeonActive && dungeon?.phase == "idle" && pvp.canFight && pvp.leader && players <= arenaBracket && pvp.phase == "idle" && pvp.deserterUntil <= PvpNow && localStats?.health > 0;
                // The hint reports the first failing condition in this order; when none applies it
                // shows group size against the bracket.
                string hint = !pvp.canFight ? "Сначала выбери класс" : players > arenaBracket ? "Группа больше выбранного формата" : !pvp.leader ? "Поиск запускает лидер группы" : pvp.deserterUntil > PvpNow ? "Ограничение поиска: " + Duration(pvp.deserterUntil - PvpNow) : pvp.phase != "idle" ? "Ты уже участвуешь в поиске или матче" : "Группа: " + players + " / " + arenaBracket + " · победа даёт 5–50 рейтинга";
                ui.Label(new Rect(r.x + 30, r.y + 540, 900, 32), hint, 17, canStart ? Cream : WowWindowKit.Secondary, false, TextAnchor.MiddleLeft);
                if (Windows.Button(new Rect(r.xMax - 330, r.yMax - 58, 300, 38), "Начать поиск " + arenaBracket + " × " + arenaBracket, false, canStart, 19))
                {
                    // Queueing closes the menu; the queue bar then tracks progress from the next
                    // snapshot.
                    PvpSend("pvp_queue", bracket: arenaBracket);
                    eventsOpen = false;
                }
            }
            ConsumePvpRect(r);
        }
        /// <summary>
        /// Draws one category card and returns true for a click on its action button or on an
        /// invisible button covering the card except the 220 px action area.
        /// </summary>
        private bool EventCategory(Rect window, int index, string image, string title, string description, string action)
        {
            Rect rect = new Rect(window.x + 40f, window.y + 93 + index * 135, window.width - 76, 124);
            Windows.Panel(rect);
            Windows.Image(new Rect(rect.x + 14, rect.y + 12, 100, 100), image);
            ui.Label(new Rect(rect.x + 138, rect.y + 16, rect.width - 378, 42), title, 27, WowWindowKit.Gold, true, TextAnchor.MiddleLeft);
            ui.Label(new Rect(rect.x + 138, rect.y + 59, rect.width - 378, 50), description, 18, Cream, false, TextAnchor.MiddleLeft);
            return Windows.Button(new Rect(rect.xMax - 213, rect.center.y - 21, 186, 42), action, false, true, 17)
                || GUI.Button(new Rect(rect.x, rect.y, rect.width - 220, rect.height), GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// Match prompt: a pending result takes priority over consent or ready requests, so a
        /// result is always acknowledged before new prompts show.
        /// </summary>
        private void DrawPvpPrompt(float w, float h)
        {
            Rect panel = DraggableWindow("pvp-prompt", new Rect(w / 2 - 350, h / 2 - 175, 700, 350), 82, 0);
            string title, text;
            if (pvp.result != null)
            {
                ArenaResult result = pvp.result;
                // Any outcome other than win, loss or draw is shown as a cancelled match.
                title = result.outcome == "win" ? "Победа" : result.outcome == "loss" ? "Поражение" : result.outcome == "draw" ? "Ничья" : "Матч отменён";
                text = "Счёт " + result.ownScore + " : " + result.enemyScore + "\n"
                    + (result.delta > 0 ? "Вам начислено +" + result.delta : result.delta < 0 ? "Рейтинг: " + result.delta : "Рейтинг не изменился")
                    + "\nРейтинг " + result.bracket + " × " + result.bracket + ": " + result.rating;
                Windows.Window(panel, title, WowWindowKit.Seal.Event, false);
                // Acknowledging sends pvp_result_ok, which PvpSend tags with the result's match id
                // when no current match id is set.
                if (Windows.Button(new Rect(panel.center.x - 130, panel.yMax - 70, 260, 42), "OK · Вернуться", false, true, 20)) PvpSend("pvp_result_ok");
            }
            else
            {
                bool ready = pvp.phase == "ready";
                title = ready ? "Матч найден" : "Согласие на поиск";
                text = ready ? "Обе команды собраны.\nПодтверди вход на арену " + pvp.bracket + " × " + pvp.bracket
                    : "Лидер приглашает в очередь " + pvp.bracket + " × " + pvp.bracket + ".\nПоиск начнётся после согласия всей группы.";
                // The countdown uses the server deadline against PvpNow and shows 0 after it
                // passes.
                text = text + "\nОсталось " + Duration(pvp.deadline - PvpNow);
                Windows.Window(panel, title, WowWindowKit.Seal.Event, false);
                // Accept and decline send the same intent type, differing only in the enabled
                // flag; only accepting may wait for the arena map to load.
                if (Windows.Button(new Rect(panel.x + 70, panel.yMax - 70, 260, 42), "Принять", false, true, 20)) PvpSend(ready ? "pvp_ready" : "pvp_consent", true);
                if (Windows.Button(new Rect(panel.x + 370, panel.yMax - 70, 260, 42), "Отклонить", false, true, 20)) PvpSend(ready ? "pvp_ready" : "pvp_consent", false);
            }
            ui.Label(new Rect(panel.x + 35, panel.y + 99, 630, 145), text, 22, Cream, false, TextAnchor.MiddleCenter);
            ConsumePvpRect(panel);
        }
        /// <summary>
        /// Consumes mouse and wheel events inside the rect so the world or windows beneath do not
        /// react; keyboard events are left alone.
        /// </summary>
        private void ConsumePvpRect(Rect rect)
        { if (rect.Contains(Event.current.mousePosition) && (Event.current.isMouse || Event.current.type == EventType.ScrollWheel)) Event.current.Use(); }

        /// <summary>
        /// Null when no quest has the tracked id or that quest is already completed.
        /// </summary>
        private QuestInfo TrackedQuest => quests.FirstOrDefault(q => q.id == trackedQuestId && !q.completed);
        /// <summary>
        /// True while any unfinished quest still requires its tracking step to be done.
        /// </summary>
        private bool RequiresTutorialTracking => quests.Any(q => !q.completed && q.requireTracking && !q.trackingDone);

        /// <summary>
        /// Sends a quest command naming the quest and target NPC; without a socket or local id
        /// nothing is sent.
        /// </summary>
        public void QuestIntent(string type, string quest = null, string npc = null, string station = null)
        {
            if (LocalId != null && socket != null) socket.Send(JsonUtility.ToJson(new QuestCommand { type = type, questId = quest, target = npc, station = station }));
        }
    }
}
