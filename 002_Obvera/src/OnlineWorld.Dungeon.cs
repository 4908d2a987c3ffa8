/*
 * Switches the client between the open world and the dungeon instance, draws boss hazard outlines,
 * and builds the dungeon's IMGUI panels, all from the latest DungeonView the server sends.
 * ApplyDungeon stores each view in the shared dungeon field, calls SwitchDungeonWorld when the map
 * changes, and then rebuilds the hazard outlines. The Draw methods only read that field, and each
 * button sends a named request through DungeonSend, so nothing changes on screen until the server
 * answers with a new view. SwitchDungeonWorld saves the overworld minimap, bounds, location name,
 * surface and day-night state on entry and restores them on exit. FarmSend is separate: it
 * serializes one farm action per call and sends it on the socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Obvera.Dedicated;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Obvera
{
    public partial class OnlineWorld : MonoBehaviour
    {
        
        /// <summary>
        /// Handles each incoming dungeon state. A null view, or one whose map ServerMapReady
        /// rejects, is dropped and the previous state stays in place.
        /// </summary>
        void ApplyDungeon(DungeonView value)
        {
            if (value == null || !ServerMapReady(denMap, value.map == "den_of_the_lost")) return;
            // Turns an empty string into null, because the kick-vote checks test voteTarget ==
            // null to mean that no vote is running.
            if (string.IsNullOrEmpty(value.voteTarget)) value.voteTarget = null;
            // Worked out before dungeon is replaced. DungeonActive is read again after the
            // assignment to choose the direction, so SwitchDungeonWorld runs only when the map
            // really changes.
            bool switchWorld = (value.map == "den_of_the_lost") != DungeonActive;
            dungeon = value; dungeonReceived = Time.unscaledTime;
            if (switchWorld) SwitchDungeonWorld(DungeonActive);
            // While the group prompt is up, every other window, dialogue, trade, skill aim and
            // chat input is closed so the prompt is the only thing the player can act on.
            if (DungeonPrompt) { eventsOpen = heroOpen = menuOpen = questBookOpen = professionsOpen = false; CloseDialogue(); CloseTrade(); aimingSkill = null; EndChatInput(); }
            SyncDungeonHazards();
        }
        void SwitchDungeonWorld(bool enter)
        {
            // Runs the same way in both directions: it drops the target, training, mobs, fog,
            // destination marker and quest arrow that belong to the world being left.
            SelectTarget(null); ClearTraining(); ClearMobs(); ClearFog(); if (destination) destination.gameObject.SetActive(false);
            questPoints = Array.Empty<Vector3>(); if (questArrow) questArrow.gameObject.SetActive(false);
            if (enter)
            {
                originalMinimap = minimapTexture; originalMapMin = mapMin; originalMapMax = mapMax; originalLocation = locationName; dungeonOriginalSurface = mapSurface;
                // Records only the geometry that was active at this moment, so leaving the dungeon
                // turns back on exactly those objects and leaves already-hidden ones hidden.
                foreach (var geometry in pvpWorldGeometry) if (geometry && geometry.activeSelf) { hiddenWorld.Add(geometry); geometry.SetActive(false); }
                dungeonVisual = Instantiate(denMap.prefab); var layout = dungeonVisual.GetComponent<DungeonLayout>(); mapSurface = dungeonVisual.GetComponent<MapSurface>();
                minimapTexture = layout.minimap; mapMin = layout.mapMin; mapMax = layout.mapMax; locationName = "Логово заблудших";
                // The dungeon lighting is given the day-night sun if there is one, otherwise the
                // scene's RenderSettings sun. The cycle's enabled flag is kept so it can be
                // restored on exit.
                if (dayNight) { wasDayNightEnabled = dayNight.enabled; dayNight.enabled = false; } dungeonVisual.GetComponent<DungeonLighting>().Activate(dayNight ? dayNight.sun : RenderSettings.sun);
            }
            else
            {
                // The dungeon object is deactivated before Destroy because Destroy only takes
                // effect at the end of the frame. Hazard outlines are cleared with it since they
                // belong to the instance.
                if (dungeonVisual) { dungeonVisual.SetActive(false); Destroy(dungeonVisual); } dungeonVisual = null; ClearDungeonHazards();
                foreach (var geometry in hiddenWorld) if (geometry) geometry.SetActive(true); hiddenWorld.Clear();
                mapSurface = dungeonOriginalSurface; minimapTexture = originalMinimap; mapMin = originalMapMin; mapMax = originalMapMax; locationName = originalLocation;
                // Calling Apply after re-enabling the cycle restores the overworld lighting at
                // once. A chat channel left on dungeon falls back to general.
                if (dayNight) { dayNight.enabled = wasDayNightEnabled; dayNight.Apply(); } if (chatChannel == "dungeon") chatChannel = "general";
            }
            // Pushes the geometry just enabled or disabled into the physics scene so that queries
            // later this frame see the new world.
            Physics.SyncTransforms();
            // Every actor from the world being left is destroyed. Actors are then repopulated from
            // server updates, and the camera goes back to following the player.
            foreach (var actor in actors.Values) if (actor) Destroy(actor.gameObject); actors.Clear(); followPlayer = true;
        }
        /// <summary>
        /// Also clears hazards when no instance is active, so hazard objects never outlive the
        /// dungeon state.
        /// </summary>
        void ClearDungeon() { if (DungeonActive) SwitchDungeonWorld(false); ClearDungeonHazards(); dungeon = null; }
        void ClearDungeonHazards()
        {
            // Each outline's material is destroyed together with its object, because it is not
            // freed on its own.
            foreach (var line in dungeonHazards.Values) if (line) { Destroy(line.material); Destroy(line.gameObject); } dungeonHazards.Clear();
        }
        void SyncDungeonHazards()
        {
            // Reconciles the outline objects with the hazard list, keyed by id. A null dungeon or
            // null hazards means an empty list, so every existing outline is removed.
            var hazards = dungeon?.hazards ?? Array.Empty<DungeonHazardView>(); var live = new HashSet<string>();
            foreach (var hazard in hazards)
            {
                live.Add(hazard.id);
                if (!dungeonHazards.TryGetValue(hazard.id, out var line))
                {
                    line = MakeRing("Предупреждение босса", (float)hazard.radius, Color.red); line.useWorldSpace = true; line.widthMultiplier = 0.15f; dungeonHazards.Add(hazard.id, line);
                }
                // Cleave wedges are always orange. Other hazards are yellow until DungeonNow
                // reaches activatesAt and green from then on.
                var color = hazard.kind == "cleave" ? new Color(1f, 0.3f, 0.1f) : DungeonNow < hazard.activatesAt ? new Color(1f, 0.8f, 0.15f) : new Color(0.25f, 1f, 0.15f);
                line.startColor = line.endColor = color; line.material.color = color;
                // A circle gets 64 points, 5.625 degrees apart. A cleave gets 35: two apex points
                // plus 33 arc points.
                var segments = hazard.kind == "cleave" ? 35 : 64; line.positionCount = segments;
                for (int i = 0; i < segments; i++)
                {
                    // For a cleave, the first and last points sit on the hazard centre. Together
                    // with the arc, they close the outline into a wedge.
                    bool apex = hazard.kind == "cleave" && (i == 0 || i == segments - 1);
                    // Cleave arc points i = 1 to 33 run from yaw-60 to yaw+60 degrees: i=1 gives
                    // yaw-60, i=17 gives yaw, i=33 gives yaw+60, a 120-degree wedge. Angle 0
                    // points along +z, because x uses sine and z uses cosine.
                    double angle = (hazard.kind == "cleave" ? hazard.yaw + DungeonHazardView.CleaveHalfAngle * (2.0 * (i - 1) / (segments - 3) - 1) : 360.0 * i / segments) * Math.PI / 180;
                    float x = (float)(hazard.x + (apex ? 0 : Math.Sin(angle) * hazard.radius)), z = (float)(hazard.z + (apex ? 0 : Math.Cos(angle) * hazard.radius));
                    // Each point is placed on the local terrain height plus 0.12 so the line sits
                    // just above the ground.
                    line.SetPosition(i, new Vector3(x, Height(x, z) + 0.12f, z));
                }
            }
            // The stale ids are copied with ToArray first, because removing entries from a
            // dictionary while enumerating its Keys would throw.
            foreach (var id in dungeonHazards.Keys.Where(id => !live.Contains(id)).ToArray()) { Destroy(dungeonHazards[id].material); Destroy(dungeonHazards[id].gameObject); dungeonHazards.Remove(id); }
        }
        /// <summary>
        /// Any role other than tank or healer, null included, is shown as the damage label.
        /// </summary>
        static string RoleName(string role) => role == "tank" ? "Танк" : role == "healer" ? "Лекарь" : "Урон";
        /// <summary>
        /// Draws a slot and, when selected, a tick made of two thick segments through three fixed
        /// points inside a 24-pixel box.
        /// </summary>
        void DungeonCheckbox(Rect r, bool selected)
        {
            Windows.Slot(r, selected);
            if (!selected) return;
            var points = new Vector2[] { new Vector2(r.x + 4, r.y + 11), new Vector2(r.x + 9, r.y + 17), new Vector2(r.x + 19, r.y + 5) };
            for (int i = 0; i < 2; i++)
            {
                var old = GUI.matrix;
                var delta = points[i + 1] - points[i];
                // Rotates the GUI matrix about the segment's start point by the segment's angle.
                // The first segment's delta is (5,6), giving about 50 degrees and a length of
                // about 7.8.
                GUI.matrix = old * Matrix4x4.TRS(new Vector3(points[i].x, points[i].y, 0), Quaternion.Euler(0, 0, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg), Vector3.one);
                // In the rotated frame, a 3-pixel-thick bar centred on the axis is drawn from the
                // origin out to the segment length.
                FantasyGui.Fill(new Rect(0, -1.5f, delta.magnitude, 3), FantasyGui.LightGold);
                // The matrix is restored on every pass so the second segment is not rotated on top
                // of the first.
                GUI.matrix = old;
            }
        }

        /// <summary>
        /// Null whenever no dungeon visual exists, and every caller returns early on null.
        /// </summary>
        Transform DungeonBossMarker => dungeonVisual ? dungeonVisual.GetComponent<DungeonLayout>().bossArena.transform : null;
        void FocusDungeonBoss()
        {
            var marker = DungeonBossMarker; if (!marker || InputBlocked) return;
            // Turns off player following so the camera stays on the arena. The input resume frame
            // is set to the next frame.
            followPlayer = false; SetCameraFocus(marker.position); inputResumeFrame = Time.frameCount + 1;
            // Shows the boss notice for five seconds: either how many guards still need to be
            // killed or that the boss is open.
            status = "Сшитый пожиратель · " + (dungeon.requiredRemaining > 0 ? "сначала победите оставшихся стражей: " + dungeon.requiredRemaining : "босс доступен"); noticeUntil = Time.time + 5;
        }
        void DrawDungeonBossMarker(Rect map)
        {
            var marker = DungeonBossMarker; if (!DungeonActive || !marker) return;
            // Places a 20-pixel icon centred on the boss's minimap position.
            var point = MinimapPoint(map, marker.position); var icon = new Rect(point.x - 10, point.y - 10, 20, 20);
            ui.Frame(icon, new Color(.22f, .035f, .025f), FantasyGui.LightGold); hud.Text(icon, "Б", 17, FantasyGui.LightGold, TextAnchor.MiddleCenter);
            // An invisible button over the icon makes the whole icon clickable without drawing a
            // second frame.
            if (!InputBlocked && GUI.Button(icon, GUIContent.none, GUIStyle.none)) FocusDungeonBoss();
            if (icon.Contains(Event.current.mousePosition)) { var tip = new Rect(map.xMax + 12, map.y + 8, 290, 76); ui.Panel(tip, false); ui.Label(new Rect(tip.x + 12, tip.y + 8, 266, 60), "Сшитый пожиратель\nНажми, чтобы показать босса.", 16, Cream, false); }
        }
        void DrawDungeonBossLocation()
        {
            var marker = DungeonBossMarker; if (!marker || InputBlocked) return;
            // Points behind the camera (z <= 0) or outside its pixel rect are skipped.
            var point = worldCamera.WorldToScreenPoint(marker.position + Vector3.up * 3.5f); if (point.z <= 0 || !worldCamera.pixelRect.Contains(new Vector2(point.x, point.y))) return;
            // Unity screen y counts up from the bottom while GUI y counts down from the top, so y
            // is flipped before both are divided by UiScale.
            float x = point.x / UiScale, y = (Screen.height - point.y) / UiScale;
            hud.Text(new Rect(x - 170f, y - 40f, 340, 32), "Сшитый пожиратель", 23, FantasyGui.LightGold, TextAnchor.MiddleCenter);
            hud.Text(new Rect(x - 170f, y - 10, 340, 28), dungeon.phase == "result" ? "Босс повержен" : dungeon.requiredRemaining > 0 ? "Осталось стражей: " + dungeon.requiredRemaining : "Босс доступен", 17, Cream, TextAnchor.MiddleCenter);
        }
        /// <summary>
        /// The team window is 414 high when expanded and 40 when collapsed, which leaves only the
        /// header row.
        /// </summary>
        Rect DungeonTeamRect(float w) => WindowRect("dungeon-team", new Rect(w - 350, 265, 336, dungeonTeamExpanded ? 414 : 40));
        /// <summary>
        /// Hit-tests only the panel that is currently drawn: the team panel inside the dungeon, or
        /// the queue panel while outside with a non-idle phase.
        /// </summary>
        bool OverDungeon(Vector2 point, float w, float h) => (DungeonActive && DungeonTeamRect(w).Contains(point)) || (dungeon != null && dungeon.phase != "idle" && !DungeonActive && QueuePanel(w).Contains(point));
        void DrawDungeon(float w, float h)
        {
            // Panels are disabled while a party invite or PvP prompt is open. The previous
            // GUI.enabled is restored at the end.
            if (dungeon == null) return; bool oldEnabled = GUI.enabled; GUI.enabled = !PartyInvitePrompt && !PvpPrompt;
            if (!DungeonActive && dungeon.phase != "idle")
            {
                var r = QueuePanel(w); RegisterWindow("dungeon-queue", r, 64f, 130f); ui.Panel(r, false);
                string text = dungeon.phase == "search" ? "Логово заблудших · " + dungeon.found + " / 6 · " + Duration(DungeonNow - dungeon.searchStarted) : dungeon.phase == "entering" ? "Входим в подземелье…" : "Ожидаем подтверждения группы";
                ui.Label(new Rect(r.x + 14, r.y + 8, 410, 48), text, 17, Cream);
                // Cancel stays clickable during search and confirmation but not once entering has
                // begun.
                if (ui.Button(new Rect(r.xMax - 124, r.y + 15, 110, 34), "Отменить", false, false, dungeon.phase != "entering", 15)) DungeonSend("dungeon_cancel", false);
            }
            if (DungeonActive && !eventsOpen && !DungeonPrompt)
            {
                DrawDungeonBossLocation();
                var team = DungeonTeamRect(w); RegisterWindow("dungeon-team", team, 40f, 42f); ui.Panel(team, false);
                ui.Label(new Rect(team.x + 12, team.y + 4, 272, 32), "Подземелье · " + dungeon.members.Length + " / 6", 18, FantasyGui.LightGold);
                if (ui.Button(new Rect(team.xMax - 38, team.y + 5, 30, 28), dungeonTeamExpanded ? "-" : "+", false, false, true, 18)) dungeonTeamExpanded = !dungeonTeamExpanded;
                if (dungeonTeamExpanded)
                {
                    for (int i = 0; i < dungeon.members.Length; i++)
                    {
                        // Rows are 38 pixels apart from y+46, so a sixth member ends at y+268,
                        // just above the objective line at y+279.
                        var member = dungeon.members[i]; float y = team.y + 46 + i * 38;
                        // Clicking a member targets them only if their actor currently exists on
                        // this client.
                        if (ui.Button(new Rect(team.x + 10, y, 210, 32), member.name + (member.leader ? " (Л)" : "") + " · " + RoleName(member.role), false, false, true, 13) && actors.TryGetValue(member.id, out var actor)) SelectTarget(actor.GetComponent<SelectableEntity>());
                        ui.Label(new Rect(team.x + 222, y, 102, 30), member.connected ? member.health + " / " + member.maxHealth : "Переподключение", 12, member.connected ? Cream : Muted, false);
                    }
                    // The guard count is capped at the total. In the result phase, the text
                    // depends on whether the quest completed and on whether the local player took
                    // part.
                    string objective = dungeon.phase == "result" ? (dungeon.questComplete ? "Победа! Награда получена." : dungeon.members.Any(m => m.id == LocalId && m.participated) ? "Босс повержен. Сохраняем награды…" : "Победа! Для награды нужно участие.") : "Стражи: " + Math.Min(dungeon.total, dungeon.killed) + " / " + dungeon.total + " · Босс: " + (dungeon.requiredRemaining > 0 ? "закрыт" : "доступен");
                    ui.Label(new Rect(team.x + 12, team.y + 279, 312, 38), objective, 14, FantasyGui.LightGold);
                    if (dungeon.phase == "result") ui.Label(new Rect(team.x + 12, team.y + 316, 312, 28), "Возвращение через " + Duration(dungeon.deadline - DungeonNow), 14, Cream, false);
                    else if (dungeon.exitAt > 0) ui.Label(new Rect(team.x + 12, team.y + 316, 312, 28), "Выход через " + Duration(dungeon.exitAt - DungeonNow), 14, Cream, false);
                    else { if (ui.Button(new Rect(team.x + 12, team.y + 318, 150, 30), "Управление", false, false, true, 14)) { eventsOpen = true; eventsPage = 6; } if (ui.Button(new Rect(team.x + 174, team.y + 318, 150, 30), "Где босс?", false, false, true, 14)) FocusDungeonBoss(); }
                    // Opens chat input already on the dungeon channel, with focus.
                    if (ui.Button(new Rect(team.x + 12, team.yMax - 47, 150, 34), "Чат подземелья", false, false, true, 14)) { chatChannel = "dungeon"; chatTyping = focusChat = true; }
                    if (ui.Button(new Rect(team.x + 172, team.yMax - 47, 150, 34), "Выйти", false, false, true, 14)) DungeonSend("dungeon_leave", false);
                }
            }
            if (DungeonPrompt)
            {
                // Turns GUI back on so the prompt can be used even while other prompts have
                // disabled the panels.
                GUI.enabled = true; var r = DraggableWindow("dungeon-prompt", new Rect(w / 2 - 330, h / 2 - 165, 660, 330), 70);
                FantasyGui.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, .45f)); Windows.Window(r, dungeon.phase == "consent" ? "Поиск подземелья с группой" : "Логово заблудших · группа готова", WowWindowKit.Seal.Event, false);
                ui.Label(new Rect(r.x + 24, r.y + 82, 612, 106), (dungeon.backfill ? "Вы присоединитесь к начатому прохождению.\n" : "") + "Твоя роль: " + RoleName(dungeon.role) + ". Сложность: 6 игроков.\nПодтверждение: " + Duration(dungeon.deadline - DungeonNow), 19, Cream, false, TextAnchor.MiddleCenter);
                ui.Label(new Rect(r.x + 24, r.y + 190, 612, 36), string.Join(" · ", dungeon.members.Select(m => m.name + (m.accepted ? " (готов)" : ""))), 15, WowWindowKit.Secondary, false, TextAnchor.MiddleCenter);
                // Ready and Decline send the same operation with true or false. The operation is
                // consent while the phase is consent, and the ready check otherwise.
                if (Windows.Button(new Rect(r.x + 24, r.yMax - 75, 296, 48), "Готов", false, true, 20)) DungeonSend(dungeon.phase == "consent" ? "dungeon_consent" : "dungeon_ready", true);
                if (Windows.Button(new Rect(r.x + 340, r.yMax - 75, 296, 48), "Отказаться", false, true, 20)) DungeonSend(dungeon.phase == "consent" ? "dungeon_consent" : "dungeon_ready", false);
            }
            GUI.enabled = oldEnabled;
        }
        void DrawDungeonPage(Rect r)
        {
            // The page number picks the screen: 3 is the PvE hub, 4 is the dungeon queue, 5 is
            // stored rewards, and 6 is team management, which is shown only inside the dungeon.
            if (eventsPage == 3)
            {
                ui.Label(new Rect(r.x + 30, r.y + 92, 880, 50), "PvE · совместные приключения", 27, WowWindowKit.Gold);
                if (Windows.Button(new Rect(r.x + 55, r.y + 200, 410, 150), "Подземелья\nГруппа до 6 игроков", false, true, 25)) eventsPage = 4;
                if (Windows.Button(new Rect(r.x + 495, r.y + 200, 410, 150), "Награды · " + (dungeon?.rewardCount ?? 0) + "\nПредметы, не поместившиеся в сумку", false, true, 21)) eventsPage = 5;
            }
            else if (eventsPage == 4)
            {
                ui.Label(new Rect(r.x + 30, r.y + 85, 900, 60), "Логово заблудших", 32, WowWindowKit.Gold);
                ui.Label(new Rect(r.x + 30, r.y + 150, 900, 86), "От 2 уровня · 15–20 минут · сложность всегда на 6 игроков\n60 противников и Сшитый пожиратель. В очередь нужны танк и лекарь.\nТекущей группой можно войти составом от 1 до 6 человек.", 19, Cream, false);
                ui.Label(new Rect(r.x + 30, r.y + 260, 900, 35), "Выбери свою роль:", 21, WowWindowKit.Gold);
                string[] roles = { "tank", "healer", "damage" };
                for (int i = 0; i < 3; i++)
                {
                    var roleRect = new Rect(r.x + 30 + i * 300, r.y + 310, 280, 52);
                    // Role buttons are enabled only in the idle phase. The selected role is
                    // highlighted and given a tick.
                    if (Windows.Button(roleRect, RoleName(roles[i]), dungeon?.role == roles[i], dungeon?.phase == "idle", 22)) DungeonSend("dungeon_role", false, null, roles[i]);
                    DungeonCheckbox(new Rect(roleRect.x + 15, roleRect.y + 14, 24, 24), dungeon?.role == roles[i]);
                }
                ui.Label(new Rect(r.x + 30, r.y + 402, 900, 80), "Босс: каждому участнику задания — 200 опыта и 300 золота.\nКаждый отдельно получает 10% шанс на один из трёх предметов.\nНе поместившийся предмет сохранится в разделе «Награды».", 18, Cream, false);
                // Queueing and group entry need an eligible, idle group leader.
                bool canGroup = dungeon != null && dungeon.eligible && dungeon.leader && dungeon.phase == "idle";
                if (Windows.Button(new Rect(r.x + 30, r.y + 525, 430, 56), "Очередь", false, canGroup, 23)) { DungeonSend("dungeon_queue", false); eventsOpen = false; }
                if (Windows.Button(new Rect(r.x + 490, r.y + 525, 430, 56), "Войти текущей группой", false, canGroup, 22)) { DungeonSend("dungeon_enter", false); eventsOpen = false; }
                // With no dungeon state the phase comparison is true, so the already-queued
                // message is shown. The leader message appears only when a state exists and the
                // player is not leader.
                if (!canGroup) ui.Label(new Rect(r.x + 190, r.yMax - 51, 730, 28), dungeon?.phase != "idle" ? "Ты уже в очереди или подземелье." : dungeon?.leader == false ? "Вход и поиск запускает лидер группы." : "Нужен 2 уровень, живой персонаж вне боя и завершённое сохранение.", 15, WowWindowKit.Secondary, false);
            }
            else if (eventsPage == 5)
            {
                // Pages are rewardCount/6 rounded up, at least 1: 13 rewards give (13+5)/6 = 3
                // pages, and 0 rewards give 1 page.
                var rewards = dungeon?.rewards ?? Array.Empty<StoredPveReward>(); const int perPage = 6; int total = Math.Max(1, ((dungeon?.rewardCount ?? 0) + perPage - 1) / perPage);
                // The current page comes from the server and is clamped into 0..total-1. The
                // rewards array holds only that page's items, up to six.
                rewardPage = Mathf.Clamp(dungeon?.rewardPage ?? 0, 0, total - 1);
                ui.Label(new Rect(r.x + 30, r.y + 90, 900, 60), "Забрать позже · без срока хранения", 27, WowWindowKit.Gold);
                for (int i = 0; i < perPage; i++)
                {
                    if (i >= rewards.Length) break;
                    var reward = rewards[i]; float y = r.y + 170f + i * 57;
                    ui.Label(new Rect(r.x + 30, y, 650, 47), reward.name + "\n" + reward.source, 17, Cream, false);
                    if (Windows.Button(new Rect(r.x + 760, y + 4, 160, 37), "Забрать", false, true, 17)) DungeonSend("pve_claim", false, reward.id);
                }
                if (rewards.Length == 0) ui.Label(new Rect(r.x + 30, r.y + 180, 900, 80), "Все предметы получены. Здесь появится добыча, для которой не хватило места в сумке.", 20, WowWindowKit.Secondary, false);
                // The arrows do not page locally. They request dungeon_info for the neighbouring
                // page and wait for the reply to redraw.
                if (Windows.Button(new Rect(r.x + 30, r.y + 545, 120, 36), "←", false, rewardPage > 0, 20)) DungeonSend("dungeon_info", false, null, null, rewardPage - 1);
                ui.Label(new Rect(r.x + 165, r.y + 545, 230, 36), (rewardPage + 1) + " / " + total, 18, Cream, false);
                if (Windows.Button(new Rect(r.x + 400, r.y + 545, 120, 36), "→", false, rewardPage + 1 < total, 20)) DungeonSend("dungeon_info", false, null, null, rewardPage + 1);
                if (Windows.Button(new Rect(r.x + 650, r.y + 545, 270, 42), "Забрать всё", false, rewards.Length > 0, 20)) DungeonSend("pve_claim_all", false);
            }
            else if (eventsPage == 6 && DungeonActive)
            {
                ui.Label(new Rect(r.x + 30, r.y + 90, 900, 45), "Команда подземелья", 27, WowWindowKit.Gold);
                int memberIndex = 0;
                foreach (var member in dungeon.members)
                {
                    float y = r.y + 160 + memberIndex++ * 56;
                    ui.Label(new Rect(r.x + 30, y, 480, 42), (member.leader ? "Лидер: " : "") + member.name + " · " + RoleName(member.role), 20, Cream, false);
                    // Leadership can be passed only by the leader, and only to another member who
                    // is connected.
                    if (Windows.Button(new Rect(r.x + 510, y, 200, 37), "Передать лидерство", false, dungeon.leader && member.id != LocalId && member.connected, 15)) DungeonSend("dungeon_transfer", false, member.id);
                    // A kick vote can target anyone but yourself, and only while no other vote is
                    // running.
                    if (Windows.Button(new Rect(r.x + 725, y, 195, 37), "Исключить голосованием", false, member.id != LocalId && dungeon.voteTarget == null, 13)) DungeonSend("dungeon_kick", false, member.id);
                }
                if (dungeon.voteTarget != null)
                {
                    // The name is null if the target is no longer in the member list.
                    string target = dungeon.members.FirstOrDefault(m => m.id == dungeon.voteTarget)?.name;
                    ui.Label(new Rect(r.x + 30, r.y + 515, 550, 40f), "Исключить " + target + "? · " + Duration(dungeon.voteUntil - DungeonNow), 18, Cream, false);
                    // The vote button is disabled after voting and for the player being voted on.
                    if (Windows.Button(new Rect(r.x + 620, r.y + 515, 300, 40f), dungeon.voted ? "Голос учтён" : "Голосовать за", false, !dungeon.voted && dungeon.voteTarget != LocalId, 18)) DungeonSend("dungeon_vote", true, dungeon.voteTarget);
                }
                // Backfill can be turned on once, only by the leader and only during the fight
                // phase.
                if (Windows.Button(new Rect(r.x + 620, r.yMax - 57, 300, 38), dungeon.backfill ? "Добор включён" : "Добрать игроков", false, dungeon.leader && !dungeon.backfill && dungeon.phase == "fight", 18)) DungeonSend("dungeon_backfill", false);
            }
        }
        /// <summary>
        /// Guided mode is on while either a guide plot or a guide building id is set. In that mode
        /// only the guided template may be built.
        /// </summary>
        bool FarmPurchasesGuided => !string.IsNullOrEmpty(guidePlotId) || !string.IsNullOrEmpty(guideBuildingId);
        bool GuideAllowsBuilding(string templateId) => !FarmPurchasesGuided || guideBuildingId == templateId;
        bool FarmActive => !string.IsNullOrEmpty(farmVisit);
        void FarmSend(string op, float x = 0, float z = 0, string plotId = null, string templateId = null, int fieldNumber = 0, int bedSlot = -1, string id = null, long stackIndex = -1, int amount = 0, int quarterTurns = 0)
        {
            // Nothing is sent without a socket and a local id.
            if (socket == null || LocalId == null) return;
            // If the farm prefab is not loaded yet, the enter request is sent from the WithMap
            // callback instead. The callback sends nothing if a farm visit is already active by
            // then.
            if (op == "farm_enter" && !farmMap.prefab) { WithMap(farmMap, () => { if (!FarmActive) FarmSend("farm_enter"); }); return; }
            // Each intent carries a new GUID in N format (32 hex digits, no hyphens) as its
            // request id, plus the current visit as matchId. Unused arguments go out with their
            // defaults: -1 for bedSlot and stackIndex, 0 or null otherwise.
            socket.Send(JsonUtility.ToJson(new FarmIntent { type = op, matchId = farmVisit, requestId = Guid.NewGuid().ToString("N"), x = x, z = z, plotId = plotId, templateId = templateId, fieldNumber = fieldNumber, bedSlot = bedSlot, id = id, stackIndex = stackIndex, amount = amount, quarterTurns = quarterTurns }));
        }
    }
}
