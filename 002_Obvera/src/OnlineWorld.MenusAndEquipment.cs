/*
 * Draws the in-game minimap, pause menu and quest journal, and runs the backpack and equipment
 * window that mirrors server inventory state. Server messages reach ApplyInventory, which replaces
 * the bag, worn gear, action bar and revision. UpdateInventoryContext then checks the open chest
 * and the one-time intro. Drawing code reads those arrays together with shared selection, drag and
 * split fields. Every change the player makes goes out through InventorySend as an intent stamped
 * with the last known revision, so the local arrays change only when the server answers.
 * DrawEquipment must assign gearWindow before BagCell and WornCell are used in the same frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvera.Dedicated;
using UnityEngine;

namespace Obvera
{
    public partial class OnlineWorld : MonoBehaviour
    {
        void DrawMinimap(float w, float h)
        {
            // The map is filled black first so it still shows a solid background when no minimap
            // texture is loaded.
            Rect map = MapRect(w, h);
            FantasyGui.Fill(map, Color.black);
            if (minimapTexture) GUI.DrawTexture(map, minimapTexture);
            if (FarmActive) DrawFarmForestAndRoads(map);
            // The camera footprint is found by casting the four viewport-corner rays onto a
            // horizontal plane at the camera focus height.
            Plane ground = new Plane(Vector3.up, new Vector3(0, cameraFocus.y, 0));
            Vector2[] corners = new Vector2[4];
            // Corner order is (0,0), (1,0), (1,1), (0,1), which walks around the viewport, so
            // joining each corner to the next draws a closed quadrilateral.
            for (int i = 0; i < 4; i++) if (ground.Raycast(worldCamera.ViewportPointToRay(new Vector3(i is 1 or 2 ? 1 : 0, i >= 2 ? 1 : 0, 0)),
                out float distance)) corners[i] = MinimapPoint(map, worldCamera.ViewportPointToRay(new Vector3(i is 1 or 2 ? 1 : 0, i >= 2 ? 1 : 0, 0)).GetPoint(distance));
            for (int i = 0; i < 4; i++) WarcraftHudSkin.Line(corners[i], corners[(i + 1) % 4], new Color(.9f, .9f, .85f, .85f));
            // Actors from the mini snapshot are drawn as 4-pixel dots: wolves red, the actor whose
            // id matches LocalId green, everyone else cyan.
            if (MiniActive) foreach (MiniActorView a in mini.actors)
            {
                Vector2 p = MinimapPoint(map, new Vector3((float)a.x, 0, (float)a.z));
                FantasyGui.Fill(new Rect(p.x - 2, p.y - 2, 4, 4),
                    a.kind == "wolf" ? Color.red : a.id == LocalId ? Color.green : Color.cyan);
            }
            // Villager actors use larger 6-pixel dots, centred on the projected position by the
            // minus-3 offset.
            foreach (VillagerActor actor in actors.Values)
            {
                Vector2 p = MinimapPoint(map, actor.transform.position);
                FantasyGui.Fill(new Rect(p.x - 3, p.y - 3, 6, 6),
                    actor.IsLocal ? new Color(.3f, 1, .2f) : new Color(.2f, .65f, 1));
            }
            foreach (KeyValuePair<string, VillagerActor> npc in npcActors)
            {
                // An NPC gets a marker only when it has a non-empty marker string and
                // CanShowEntityLabel allows its label at that position.
                if (!npcQuestMarkers.TryGetValue(npc.Key, out string marker) || string.IsNullOrEmpty(marker)
                    || !CanShowEntityLabel(npc.Key, npc.Value.transform.position)) continue;
                Vector2 p = MinimapPoint(map, npc.Value.transform.position);
                // The 18 by 24 text box is centred horizontally on the NPC and raised 12 pixels.
                hud.Text(new Rect(p.x - 9, p.y - 12, 18, 24), marker, 24, Color.yellow, TextAnchor.MiddleCenter);
            }
            DrawDungeonBossMarker(map);

            Event e = Event.current;
            // Input is handled only while it isn't blocked, and only for a press or drag that
            // lands inside the map rectangle.
            if (!InputBlocked && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && map.Contains(e.mousePosition))
            {
                // Mouse position is mapped linearly onto the world bounds; a click at the map's
                // centre gives the midpoint of mapMin and mapMax.
                float worldX = Mathf.Lerp(mapMin.x, mapMax.x, (e.mousePosition.x - map.x) / map.width);
                // Z uses mapMax.y first because GUI y grows downward, so the top edge of the map
                // is the largest world Z.
                float worldZ = Mathf.Lerp(mapMax.y, mapMin.y, (e.mousePosition.y - map.y) / map.height);
                // The right button only issues a move on MouseDown, so dragging with it sends no
                // further moves.
                if (e.button == 1)
                {
                    // Никаких локальных setter'ов до ответа сервера: позиция и направление должны прийти
                    // одним снимком активной команды, иначе мини-карта снова начинает самостоятельную жизнь.
                    if (e.type == EventType.MouseDown) MoveTo(worldX, worldZ);
                }
                else
                {
                    // Any other button pans the camera to the clicked point and stops following
                    // the player; dragging keeps panning.
                    followPlayer = false;
                    SetCameraFocus(new Vector3(worldX, 0, worldZ));
                }
                // The event is consumed so that world-level input does not act on the same click.
                e.Use();
            }
        }
        void DrawGameMenu(float w, float h)
        {
            // While the promo screen is open it replaces the menu completely for this frame.
            if (promoOpen) { DrawPromo(w, h); return; }
            FantasyGui.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, .65f));
            // Buttons are 49 pixels tall on a 59-pixel step, which leaves a 10-pixel gap; the
            // three lower buttons start at offsets 301, 360 and 419.
            const float buttonHeight = 49;
            const float buttonStep = 59;
            Rect r = DraggableWindow("menu", new Rect(w / 2 - 260, h / 2 - 260, 520, 520), 64, 66);
            ui.Window(r, "Меню");
            ui.Label(new Rect(r.x + 55, r.y + 103, 410, 116),
                "ПКМ / ЛКМ — идти\nWASD / стрелки — камера\nСКМ — перетаскивать · колесо — масштаб\nПробел — к герою · X — остановиться",
                16, Cream, false, TextAnchor.MiddleCenter);
            if (hud.MenuButton(new Rect(r.x + 100, r.y + 242, 320, buttonHeight), "Настройки", ui)) OpenClientSettings();

            float lowerButtonsY = r.y + 301;
            // Keyboard focus is cleared so that no text field keeps focus when the promo screen
            // opens.
            if (hud.MenuButton(new Rect(r.x + 100, lowerButtonsY, 320, buttonHeight), "Промокод", ui)) { promoOpen = true; GUIUtility.keyboardControl = 0; }
            if (hud.MenuButton(new Rect(r.x + 100, lowerButtonsY + buttonStep, 320, buttonHeight), "Вернуться в мир", ui)) SetMenuOpen(false);
            // Quitting closes the menu and logs out before Application.Quit is called.
            if (hud.MenuButton(new Rect(r.x + 100, lowerButtonsY + 2 * buttonStep, 320, buttonHeight), "Выйти из игры", ui))
            { SetMenuOpen(false); Logout(); Application.Quit(); }
            // Keep menu rectangles interactive, but do not let a click, key or
            // scroll leak through and reach the game controls.
            if (Event.current.isMouse || Event.current.isKey || Event.current.type == EventType.ScrollWheel) Event.current.Use();
        }
        /// <summary>
        /// Closing is refused while RequiresTutorialTracking holds. Both opening and closing shut
        /// professions, dialogue and the menu, and cancel a pending move. They also push
        /// inputResumeFrame one frame ahead and clear GUI hot and keyboard control.
        /// </summary>
        void SetQuestBook(bool open) { if (!open && RequiresTutorialTracking) return; questBookOpen = open; professionsOpen = false; CloseDialogue(); menuOpen = false; awaitingMove = false; inputResumeFrame = Time.frameCount + 1; GUIUtility.hotControl = 0; GUIUtility.keyboardControl = 0; }
        /// <summary>
        /// The journal shows fixed text on a two-page parchment and has no quest data of its own;
        /// only the close button and event consumption are interactive.
        /// </summary>
        void DrawQuestBook(float w, float h)
        {
            FantasyGui.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, .6f));
            Rect r = DraggableWindow("quests", new Rect(w / 2 - 490, h / 2 - 320, 980, 640), 110, 70);
            QuestBookSkin.Draw(r, ui, hud);
            Color parchmentText = new Color(.20f, .12f, .055f);
            hud.Text(new Rect(r.x + 65, r.y + 62, 360, 45), "Журнал заданий", 30, parchmentText, TextAnchor.MiddleCenter);
            FantasyGui.Fill(new Rect(r.x + 65, r.y + 119, 360, 2), new Color(.39f, .25f, .1f));
            hud.Text(new Rect(r.x + 65, r.y + 150, 360, 65), "Активные задания", 24, parchmentText, TextAnchor.MiddleLeft);
            ui.Label(new Rect(r.x + 65, r.y + 215, 360, 100), "Пока нет принятых заданий.", 19, parchmentText, false, TextAnchor.MiddleLeft);
            ui.Label(new Rect(r.x + 547, r.y + 210, 356, 130), "Твоя история ещё не написана.",
                25, parchmentText, false, TextAnchor.MiddleCenter);
            // Page numbers sit centred under the left half and the right half of the book.
            hud.Text(new Rect(r.x + 24, r.yMax - 37, 456, 26), "1", 18, FantasyGui.LightGold, TextAnchor.MiddleCenter);
            hud.Text(new Rect(r.x + 500, r.yMax - 37, 456, 26), "2", 18, FantasyGui.LightGold, TextAnchor.MiddleCenter);
            // After the close button, mouse, key and scroll events are consumed so that none of
            // them reaches the world behind the journal.
            if (hud.MenuButton(new Rect(r.xMax - 230, r.yMax - 82, 180, 40), "Закрыть", ui)) SetQuestBook(false); if (Event.current.isMouse || Event.current.isKey || Event.current.type == EventType.ScrollWheel) Event.current.Use();
        }
        /// <summary>
        /// Clears per-session inventory UI state. A revision of 0 keeps the intro hint in
        /// UpdateInventoryContext silent until a message with a positive revision arrives.
        /// </summary>
        void ResetInventory() { ReleaseEquipmentPreview(); gearOpen = introShown = inventoryIntroduced = splitState = false; inventoryChest = null; inventoryDrag = selectedInventory = splitItem = null; equipment = Array.Empty<InventoryItemView>(); actionSlots = Array.Empty<string>(); inventoryRevision = 0; }
        /// <summary>
        /// Missing arrays become empty arrays, so the drawing code can call Length and
        /// FirstOrDefault without null checks.
        /// </summary>
        void ApplyInventory(ServerMessage msg)
        {
            inventory = msg.inventory ?? Array.Empty<InventoryItemView>();
            equipment = msg.equipment ?? Array.Empty<InventoryItemView>();
            actionSlots = msg.actionBar ?? Array.Empty<string>();
            inventoryRevision = msg.inventoryRevision;
            inventoryIntroduced = msg.inventoryIntroduced;
        }
        void UpdateInventoryContext(ServerMessage msg)
        {
            // The open chest is dropped once the latest loot list no longer contains its id; a
            // message with no loot list counts as empty and also clears it.
            if (inventoryChest != null && !(msg.loot ?? Array.Empty<GroundLootState>()).Any(l => l.id == inventoryChest.id)) inventoryChest = null;
            // The intro shows once: the server has not marked it seen, it was not shown locally
            // this session, input is free and real inventory data has arrived.
            if (!inventoryIntroduced && !introShown && !InputBlocked && inventoryRevision > 0)
            {
                status = "Рюкзак и снаряжение — B. Изученные умения переноси из «Персонаж → Умения» на панель. Для перестановки на панели удерживай Alt.";
                // introShown prevents a repeat before the server's inventoryIntroduced flag comes
                // back, and inv_hint reports to the server that the hint was shown.
                noticeUntil = Time.time + 12; introShown = true; InventorySend("inv_hint");
            }
        }
        /// <summary>
        /// With no socket the request is dropped silently.
        /// </summary>
        void InventorySend(string op, string instance = null, int slot = -1, long count = 0, string target = null)
        {
            if (socket == null) return;
            // Only inv_equip (looked up by instance id) and inv_remove (looked up by bag slot) get
            // a local level check; every other op goes straight to the server.
            var local = op == "inv_equip" ? inventory?.FirstOrDefault(b => b.instanceId == instance)
                : op == "inv_remove" ? inventory?.FirstOrDefault(b => b.slot == slot) : null;
            // When the level is too low, the status shows for 4 seconds and nothing is sent.
            if (local != null && !local.item.MeetsLevel(localStats?.level ?? 0)) { status = $"Требуется уровень {local.item.requiredLevel}."; noticeUntil = Time.time + 4; return; }
            // Each intent carries a fresh 32-hex-digit request id and the revision the client last
            // saw.
            var intent = new InventoryIntent { type = op, requestId = Guid.NewGuid().ToString("N"), inventoryRevision = inventoryRevision,
                instanceId = instance, slot = slot, count = count, target = target };
            socket.Send(JsonUtility.ToJson(intent));
        }
        /// <summary>
        /// Opening stops movement, skill aiming and chest context; closing disposes the 3D preview.
        /// Both clear the details scroll, selection, drag and split, and delay world input by one
        /// frame.
        /// </summary>
        void SetGearOpen(bool open) { if (open) { StopMoving(); aimingSkill = null; awaitingMove = false; inventoryChest = null; } if (!open) ReleaseEquipmentPreview(); equipmentDetailsScroll = Vector2.zero; detailsItemId = null; gearOpen = open; inventoryDrag = selectedInventory = splitItem = null; inputResumeFrame = Time.frameCount + 1; GUIUtility.keyboardControl = GUIUtility.hotControl = 0; }
        /// <summary>
        /// Action cells form 6 columns on a 71-pixel pitch, with rows stacking upward from the
        /// bottom; index 7 is column 1, row 1, at x = left + 82 and y = h - 140.
        /// </summary>
        static Rect ActionCell(float w, float h, int index) { return new Rect(WarcraftHudSkin.InventoryLeft(w) + 11 + index % 6 * 71, h - 69 - index / 6 * 71, 66, 66); }
        /// <summary>
        /// Bag cells form 5 columns on a 60-pixel pitch with 65-pixel rows; index 12 lands at
        /// gearWindow + (1116, 288).
        /// </summary>
        Rect BagCell(int index) { return new Rect(gearWindow.x + 996 + index % 5 * 60, gearWindow.y + 158 + index / 5 * 65, 54, 54); }
        /// <summary>
        /// Worn slots 0 to 4 sit in a left column and 5 to 9 in a right column, 80 pixels apart;
        /// slot 7 is right column, row 2, at y + 306.
        /// </summary>
        Rect WornCell(int index) { return new Rect(gearWindow.center.x + (index < 5 ? -254 : 196), gearWindow.y + 146 + index % 5 * 80, 58, 58); }
        void DrawItemCell(Rect r, InventoryItemView item, bool selected, WowWindowKit kit = null)
        {
            // A window kit draws its own slot style; otherwise a plain frame is drawn,
            // gold-bordered and brighter when selected.
            if (kit != null) kit.Slot(r, selected);
            else ui.Frame(r, selected ? new Color(.11f, .17f, .22f) : new Color(.025f, .035f, .045f), selected ? FantasyGui.LightGold : FantasyGui.Gold);
            if (item == null) return;
            // The icon is a square fitted to the cell's shorter side, inset 4 pixels on each side.
            float side = Mathf.Min(r.width, r.height) - 8; hud.Image(new Rect(r.center.x - side / 2, r.center.y - side / 2, side, side), item.item.icon);
            // Stack counts show only above 1, so single items have no number.
            if (item.count > 1) hud.Text(new Rect(r.x + 2, r.yMax - 22, r.width - 5, 20), TradeNumber(item.count), 14, Color.white, TextAnchor.MiddleRight);
        }

        bool StartInventoryDrag(Rect cell, string id, string icon, string source, int slot = -1)
        {
            Event e = Event.current;
            // A drag starts only on a left MouseDown inside the cell while GUI is enabled and no
            // other drag is running. Action-bar cells also require Alt, so plain clicks there stay
            // clicks.
            if (!GUI.enabled || inventoryDrag != null || e.type != EventType.MouseDown || e.button != 0 || (source == "action" && !e.alt) || !cell.Contains(e.mousePosition)) return false;
            // dragMoved starts false, so a press with no movement can still count as a click
            // elsewhere.
            dragStart = e.mousePosition; dragMoved = false; dragWithAlt = e.alt;
            if (source == "gear" || source == "bag") selectedInventory = id;
            // Returning true after consuming the event tells callers to skip their own click
            // handling for this press.
            inventoryDrag = id; dragIcon = icon; dragFrom = source; dragSlot = slot; GUIUtility.keyboardControl = 0; e.Use(); return true;
        }

        void DrawEquipment(float w, float h)
        {
            gearWindow = DraggableWindow("equipment", new Rect((w - 1344) / 2, (h - 643) / 2 - 70, 1344, 643), 64, 66);
            // Everything in the window is disabled while a split dialog is open. The previous
            // GUI.enabled is restored just before DrawSplit so that the dialog itself stays
            // usable.
            Rect r = gearWindow; bool enabled = GUI.enabled; GUI.enabled = enabled && splitItem == null;
            Windows.Window(r, "Снаряжение и рюкзак", WowWindowKit.Seal.Equipment);
            if (Windows.Close(r)) { SetGearOpen(false); return; }
            Rect detailsPane = new Rect(r.x + 32, r.y + 82, 338, 487), heroPane = new Rect(r.center.x - 288, detailsPane.y, 576, detailsPane.height), backpackPane = new Rect(r.xMax - 370, detailsPane.y, 338, detailsPane.height);
            Windows.Panel(detailsPane); Windows.Panel(heroPane); Windows.Panel(backpackPane);
            ui.Label(new Rect(backpackPane.x + 17, backpackPane.y + 9, backpackPane.width - 34, 37), "Рюкзак", 22, WowWindowKit.Gold, true, TextAnchor.MiddleLeft);
            ui.Label(new Rect(backpackPane.x + 18, backpackPane.y + 45, backpackPane.width - 36, 25), $"Занято ячеек: {inventory.Length} / {InventoryLayout.Capacity}", 15, WowWindowKit.Secondary, false, TextAnchor.MiddleLeft);
            ui.Label(new Rect(heroPane.x + 16, heroPane.y + 8, heroPane.width - 32, 39), localName, 23, WowWindowKit.Gold, true, TextAnchor.MiddleCenter);
            Rect stage = new Rect(heroPane.x + 102, r.y + 145, heroPane.width - 204, 388);
            Windows.Image(stage, "DressingRoom");
            DrawEquippedHero(stage);
            // Only a bag item that has actually been dragged drives slot highlighting.
            InventoryItemView hover = null, dragged = dragMoved && inventoryDrag != null && dragFrom == "bag" ? inventory.FirstOrDefault(i => i.instanceId == inventoryDrag) : null;
            for (int slot = 0; slot < SlotNames.Length; slot++) { var item = equipment.FirstOrDefault(i => i.slot == slot); Rect cell = WornCell(slot);
                // Since && binds tighter than ||, a slot highlights either when its own item is
                // selected or when the dragged item meets the level and fits this slot.
                bool highlight = item != null && selectedInventory == item.instanceId || dragged != null && dragged.item.MeetsLevel(localStats?.level ?? 0) && InventoryLayout.Fits(dragged.item.equipmentType, slot);
                DrawItemCell(cell, item, highlight, Windows); if (item == null) Windows.Image(new Rect(cell.x + 5, cell.y + 5, cell.width - 10, cell.height - 10), EmptySlotIcons[slot]);
                ui.Label(new Rect(cell.center.x - 48, cell.yMax, 96, 21), SlotNames[slot], 14, WowWindowKit.Secondary, false, TextAnchor.MiddleCenter);
                // Only occupied cells under the mouse take input; a later cell under the mouse
                // would replace hover.
                if (item != null && cell.Contains(Event.current.mousePosition)) { hover = item; InventoryCellInput(cell, item, true); }
            }
            // The bag always shows 20 cells, matching the capacity in the count label; empty slots
            // draw an empty frame.
            for (int slot = 0; slot < InventoryLayout.Capacity; slot++) { var item = inventory.FirstOrDefault(i => i.slot == slot); Rect cell = BagCell(slot);
                DrawItemCell(cell, item, item != null && selectedInventory == item.instanceId, Windows); if (item != null && cell.Contains(Event.current.mousePosition)) { hover = item; InventoryCellInput(cell, item, false); } }
            if (Windows.Button(new Rect(backpackPane.x + 22, backpackPane.yMax - 106, backpackPane.width - 44, 38), "Сортировка")) InventorySend("inv_sort");
            if (Windows.Button(new Rect(backpackPane.x + 22, backpackPane.yMax - 57, backpackPane.width - 44, 38), "Забрать позже")) { SetGearOpen(false); OpenEvents(); eventsPage = 5; DungeonSend("dungeon_info"); return; }
            // The selection is searched in bag and worn gear together, so either can be inspected.
            var selection = inventory.Concat(equipment).FirstOrDefault(i => i.instanceId == selectedInventory);
            // Hover takes priority for display, but the action buttons need the shown item to be
            // the selection.
            DrawEquipmentDetails(detailsPane, hover ?? selection, selection);
            // A recent status message replaces the hint line until noticeUntil passes.
            ui.Label(new Rect(r.x + 42, r.yMax - 65, r.width - 84, 46), Time.time < noticeUntil ? status : "Перетащи вещь в слот, чтобы надеть. Alt + перенос — разделить стопку или выбросить на землю.",
                16, WowWindowKit.Secondary, false, TextAnchor.MiddleCenter);
            GUI.enabled = enabled;
            if (splitItem != null) DrawSplit(r);
        }
        void DrawEquippedHero(Rect stage)
        {
            CharacterSkin skin = Skin(localSkin);
            // The cached preview belongs to one skin, so a skin change disposes it before a new
            // one is built.
            if (equipmentSkin != skin) ReleaseEquipmentPreview();
            if (skin && skin.model && worldCamera)
            {
                // The preview is built lazily on first draw and reused every frame after that.
                equipmentPreview ??= new HeroCardPreview(skin, -1, worldCamera);
                equipmentSkin = skin;
                equipmentPreview.Draw(stage);
            }
            else if (hudModels != null) GUI.DrawTexture(stage, hudModels.Portrait, ScaleMode.ScaleToFit, true);
        }
        void ReleaseEquipmentPreview()
        {
            // Disposing and clearing both fields makes the next DrawEquippedHero build a fresh
            // preview.
            equipmentPreview?.Dispose();
            equipmentPreview = null;
            equipmentSkin = null;
        }
        void DrawEquipmentDetails(Rect pane, InventoryItemView item, InventoryItemView selected)
        {
            ui.Label(new Rect(pane.x + 18, pane.y + 9, pane.width - 36, 37), "Предмет", 22, WowWindowKit.Gold, true, TextAnchor.MiddleLeft);
            if (item == null) { ui.Label(new Rect(pane.x + 24, pane.y + 57, pane.width - 48, 90), "Выбери предмет в рюкзаке или на герое, чтобы посмотреть его свойства.", 17, WowWindowKit.Secondary, false, TextAnchor.UpperLeft); return; }
            // The scroll position resets whenever a different item is shown.
            if (detailsItemId != item.instanceId) { detailsItemId = item.instanceId; equipmentDetailsScroll = Vector2.zero; }
            string stats = ItemStats(item.item);
            // For a worn item below the required level, a note states the level at which its
            // bonuses apply.
            if (equipment.Contains(item) && !item.item.MeetsLevel(localStats?.level ?? 0)) stats += $"\nБонусы станут доступны на уровне {item.item.requiredLevel}.";
            if (!string.IsNullOrEmpty(item.item.description)) stats = string.IsNullOrEmpty(stats) ? item.item.description : stats + "\n\n" + item.item.description;
            // Stats of every other worn item are appended in slot order for comparison.
            foreach (var worn in equipment.Where(i => i != item).OrderBy(i => i.slot))
                stats += $"\n\n{SlotNames[worn.slot]} · {worn.item.name}\n{ItemStats(worn.item)}";
            Rect scroll = new Rect(pane.x + 18, pane.y + 58, pane.width - 34, pane.height - 158);
            // Content is 19 pixels narrower than the scroll rect, which leaves room for the
            // vertical scrollbar.
            float contentW = scroll.width - 19; Rect icon = new Rect(0, 0, 54, 54); Rect name = new Rect(icon.xMax + 10, 0, contentW - icon.width - 10, 0);
            // The name row is at least as tall as the 54-pixel icon and grows when the name wraps.
            name.height = Mathf.Max(icon.height, ui.Text(17, true, TextAnchor.MiddleLeft).CalcHeight(new GUIContent(item.item.name), name.width));
            float statsH = ui.Text(16, false, TextAnchor.UpperLeft).CalcHeight(new GUIContent(stats), contentW) + 3;
            Rect content = new Rect(0, name.yMax + 15, contentW, statsH);
            // The scroll view's content height is the measured stats bottom, but never less than
            // the view, so short text does not scroll.
            equipmentDetailsScroll = GUI.BeginScrollView(scroll, equipmentDetailsScroll, new Rect(0, 0, contentW, Mathf.Max(scroll.height, content.yMax)));
            Windows.Slot(icon); hud.Image(new Rect(icon.x + 4, icon.y + 4, 46, 46), item.item.icon);
            ui.Label(name, item.item.name, 17, WowWindowKit.Gold, true, TextAnchor.MiddleLeft);
            ui.Label(content, stats, 16, WowWindowKit.Cream, false, TextAnchor.UpperLeft);
            GUI.EndScrollView();
            // Action buttons appear only when the shown item is the selected one, not merely
            // hovered.
            if (item != selected) return;
            Rect equipOrRemove = new Rect(pane.x + 18, pane.yMax - 89, pane.width - 36, 35);
            // A worn item gets a single remove button. A bag item gets one equip button per
            // fitting slot, each 40 pixels below the last, with the level check passed to the
            // button.
            if (equipment.Contains(item)) { if (Windows.Button(equipOrRemove, "Снять")) QuickEquip(item, true); }
            else for (int slot = 0; slot < SlotNames.Length; slot++) if (InventoryLayout.Fits(item.item.equipmentType, slot))
            {
                if (Windows.Button(equipOrRemove, "Надеть · " + SlotNames[slot], false, item.item.MeetsLevel(localStats?.level ?? 0))) InventorySend("inv_equip", item.instanceId, slot);
                equipOrRemove.y += 40;
            }
        }
        void InventoryCellInput(Rect cell, InventoryItemView item, bool worn)
        {
            // Cells ignore input while a split is pending.
            if (splitItem != null) return;
            // A started drag takes priority over click handling for the same press.
            if (StartInventoryDrag(cell, item.instanceId, item.item.icon, worn ? "gear" : "bag", item.slot)) return;
            Event e = Event.current;
            // Left or right press selects the item; a right press also calls QuickEquip with the
            // worn flag.
            if (e.type == EventType.MouseDown && (e.button == 0 || e.button == 1)) { selectedInventory = item.instanceId; if (e.button == 1) QuickEquip(item, worn); e.Use(); }
        }
    }
}
