/*
 * Handles inventory actions in the online world: quick equip and unequip, drag and drop onto
 * action cells, worn slots, bag cells or the ground, splitting a stack, and looting a chest.
 * Nothing is changed locally. Every action goes to the server through InventorySend, and the
 * inventory and equipment arrays are only read. A drag held in inventoryDrag, dragFrom and
 * dragStart is advanced by UpdateInventoryDrag on each GUI event and drawn last by
 * DrawInventoryDrag. An Alt-drop between bag cells hands over to DrawSplit through splitItem,
 * splitDestination and splitCount.
 */
using System;
using System.Linq;
using Obvera.Dedicated;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Obvera
{
    public partial class OnlineWorld
    {
        /// <summary>
        /// A worn item goes back to the first free bag cell. A bag item goes to the first empty
        /// worn slot that fits it. If all of those are taken, it replaces the occupant only when
        /// exactly one slot fits; otherwise it just asks the player to choose.
        /// </summary>
        private void QuickEquip(InventoryItemView item, bool worn)
        {
            if (worn)
            {
                // FirstOrDefault gives 0 when all 20 cells are taken, so the full-bag check below
                // must reject that case before the slot is sent.
                int slot = Enumerable.Range(0, InventoryLayout.Capacity).FirstOrDefault(i =>
                    !inventory.Any(b => b.slot == i));
                if (inventory.Length == InventoryLayout.Capacity)
                {
                    status = "Для снятия нужна свободная ячейка.";
                    noticeUntil = Time.time + 4;
                    return;
                }
                InventorySend("inv_remove", item.instanceId, slot);
                return;
            }
            if (!item.item.MeetsLevel(localStats?.level ?? 0))
            {
                status = "Требуется уровень " + item.item.requiredLevel + ".";
                noticeUntil = Time.time + 4;
                return;
            }
            // If InventoryLayout.Fits accepts no worn slot for this equipment type, the click does
            // nothing and shows no notice.
            var slots = Enumerable.Range(0, SlotNames.Length)
                .Where(i => InventoryLayout.Fits(item.item.equipmentType, i)).ToArray();
            if (slots.Length == 0)
            {
                return;
            }
            foreach (int slot in slots)
            {
                if (!equipment.Any(i => i.slot == slot))
                {
                    InventorySend("inv_equip", item.instanceId, slot);
                    return;
                }
            }
            if (slots.Length == 1)
            {
                InventorySend("inv_equip", item.instanceId, slots[0]);
                return;
            }
            status = "Выбери ниже, какую надетую вещь заменить.";
            noticeUntil = Time.time + 5;
        }

        private void DrawSplit(Rect parent)
        {
            Rect r = DraggableWindow("inventory-split",
                new Rect(parent.center.x - 239, parent.center.y - 122, 478, 244));
            Windows.Window(r, "Разделить стопку", WowWindowKit.Seal.Equipment);
            ui.Label(new Rect(r.x + 30, r.y + 78, 418, 33),
                "Сколько перенести в новую ячейку?", 18, WowWindowKit.Cream, false, TextAnchor.MiddleLeft);
            splitCount = Windows.Field(new Rect(r.x + 30, r.y + 119, 418, 36), splitCount,
                "inventorySplit", 18);
            var item = inventory.FirstOrDefault(i => i.instanceId == splitItem);
            // The stack is looked up again every frame, so a stack that has vanished disables the
            // button. Transfer is enabled only for a whole number from 1 to the current count:
            // with 5 in the stack, "3" passes, while "0", "6" or "3a" do not.
            bool valid = long.TryParse(splitCount, out long count) && count > 0 && item != null && count <= item.count;
            if (Windows.Button(new Rect(r.x + 30, r.y + 182, 200, 38), "Перенести", false, valid))
            {
                // Clearing splitItem ends the dialog, as Cancel and the close box also do.
                InventorySend("inv_move", splitItem, splitDestination, count);
                splitItem = null;
            }
            if (Windows.Button(new Rect(r.x + 247, r.y + 182, 201, 38), "Отмена") || Windows.Close(r))
            {
                splitItem = null;
            }
            ConsumeModal();
        }

        // Рисуется отдельно поверх всех окон: иначе верстка заметно уходила назад.
        private void DrawInventoryDrag()
        {
            // The icon appears only after the drag has passed the movement threshold, so a plain
            // click never shows it.
            if (inventoryDrag == null || !dragMoved)
            {
                return;
            }
            Vector2 mouse = Event.current.mousePosition;
            hud.Image(new Rect(mouse.x + 9, mouse.y + 9, 46, 46), dragIcon);
        }

        private void UpdateInventoryDrag(float w, float h)
        {
            if (inventoryDrag == null)
            {
                return;
            }
            // Без фокуса мышь выходит за границы экрана, и окно зависало в воздухе
            // до случайного щелчка. Отменяем перетаскивание сразу.
            Event current = Event.current;
            if (!Application.isFocused)
            {
                inventoryDrag = null;
                return;
            }
            // rawType видит отпускание кнопки, даже если событие уже поглощено.
            bool release = current.rawType == EventType.MouseUp && current.button == 0;
            // A squared distance of 16 means the pointer must travel 4 units from dragStart before
            // a press counts as a drag.
            if (!dragMoved && (current.isMouse || release) &&
                (current.mousePosition - dragStart).sqrMagnitude >= 16)
            {
                dragMoved = true;
                // Слоты умений превращаются в клетки панели, поэтому панель поднимается
                // в точности так же, как при раскрытии из Q.
                if (dragFrom == "skill")
                {
                    SetHeroOpen(false);
                }
            }
            if (!release)
            {
                return;
            }
            // The drag is cleared before any early return, so every left release ends it, and
            // input is held back until the next frame.
            string id = inventoryDrag;
            inventoryDrag = null;
            inputResumeFrame = Time.frameCount + 1;
            Vector2 m = current.mousePosition;
            if (!dragMoved)
            {
                // Простой щелчок по карманной вещи пользуется её же быстрым действием.
                return;
            }
            // The over-window test runs before the event is marked used. Using the event keeps
            // other controls from answering the same release.
            bool blockedHere = PointerOverOtherWindow();
            if (current.type != EventType.Used)
            {
                current.Use();
            }

            // An action dropped back on its own cell sends nothing, and one dropped outside all 18
            // cells clears its old cell. A skill dropped outside the cells is discarded.
            // Everything after this block needs gearOpen.
            if (dragFrom == "skill" || dragFrom == "action")
            {
                Vector2 bottom = BottomHudPoint(m, w, h);
                for (int slot = 0; slot < InventoryLayout.ActionSlots; slot++)
                {
                    if (ActionCell(ConsoleWidth, ConsoleHeight, slot).Contains(bottom))
                    {
                        if (dragFrom != "action" || dragSlot != slot)
                        {
                            InventorySend("inv_bind", id, slot, 0, dragFrom);
                        }
                        return;
                    }
                }
                if (dragFrom == "action")
                {
                    InventorySend("inv_clear", null, dragSlot);
                }
                return;
            }
            if (!gearOpen)
            {
                return;
            }

            if (dragFrom == "bag")
            {
                for (int slot = 0; slot < SlotNames.Length; slot++)
                {
                    if (WornCell(slot).Contains(m))
                    {
                        InventorySend("inv_equip", id, slot);
                        return;
                    }
                }
            }
            for (int slot = 0; slot < InventoryLayout.Capacity; slot++)
            {
                if (!BagCell(slot).Contains(m))
                {
                    continue;
                }
                if (dragFrom == "gear")
                {
                    InventorySend("inv_remove", id, slot);
                    return;
                }
                InventoryItemView source = inventory.FirstOrDefault(i => i.instanceId == id);
                if (source == null || source.slot == slot)
                {
                    return;
                }
                // Alt over an empty cell with a stack above 1 opens the split dialog, prefilled
                // with the whole count. Any other bag drop moves the full stack, and a drop on its
                // own cell does nothing.
                if (dragWithAlt && source.count > 1 && !inventory.Any(i => i.slot == slot))
                {
                    splitItem = id;
                    splitDestination = slot;
                    splitCount = source.count.ToString();
                }
                else
                {
                    InventorySend("inv_move", id, slot, source.count);
                }
                return;
            }
            if (dragWithAlt && dragFrom == "bag" && !gearWindow.Contains(m) && m.y >= 115 &&
                m.y <= h - HudHeight && !blockedHere)
            {
                // GUI coordinates are scaled and have y pointing down. With UiScale 2,
                // Screen.height 1080 and m = (100, 50), the ray starts at screen pixel (200, 980).
                Ray ray = worldCamera.ScreenPointToRay(new Vector3(
                    m.x * UiScale, Screen.height - m.y * UiScale));
                // Dropping needs a ground hit within 600 units on movementMask. No
                // SelectableEntity collider, triggers included, may lie on the ray up to 1 unit
                // past that ground, so items never land on a selectable entity.
                if (Physics.Raycast(ray, out RaycastHit ground, 600, movementMask,
                    QueryTriggerInteraction.Ignore) && !Physics.RaycastAll(
                    ray, ground.distance + 1, ~0, QueryTriggerInteraction.Collide).Any(v =>
                        v.collider.GetComponentInParent<SelectableEntity>()))
                {
                    InventorySend("inv_drop", id);
                }
            }
        }

        private void DrawInventoryChest(float w, float h)
        {
            // The chest is copied to a local so the whole frame draws one message. The close box
            // clears the field and stops drawing at once.
            ServerMessage chest = inventoryChest;
            Rect r = DraggableWindow("inventory-chest",
                new Rect(w / 2 - 295, h / 2 - 252, 590, 505));
            ui.Window(r, "Сундук");
            if (WarcraftWidgets.Close(new Rect(r.xMax - 65, r.y + 15, 34, 34), ui))
            {
                inventoryChest = null;
                return;
            }
            var items = chest.inventory ?? Array.Empty<InventoryItemView>();
            // Rows are 56 apart and the content is at least 272 high: 3 stacks give 272, 10 give
            // 560.
            chestScroll = GUI.BeginScrollView(new Rect(r.x + 40f, r.y + 83, 510, 276), chestScroll,
                new Rect(0, 0, 485, Math.Max(272, items.Length * 56)));
            for (int i = 0; i < items.Length; i++)
            {
                var stack = items[i];
                float y = i * 56;
                hud.Image(new Rect(1, y, 47, 47), stack.item.icon);
                ui.Label(new Rect(58, y, 300, 45), stack.item.name + " × " + stack.count, 17,
                    Cream, false, TextAnchor.MiddleLeft);
                // Take buttons work only when chest.success is set. A row sends its instanceId and
                // the chest id with slot -1, and take-all sends no id.
                if (ui.Button(new Rect(365, y + 4, 110, 36), "Забрать", false, false, chest.success))
                {
                    InventorySend("inv_take", stack.instanceId, -1, 0, chest.id);
                }
            }
            GUI.EndScrollView();
            // On success this line shows the status notice until noticeUntil passes; otherwise it
            // shows the chest's own message.
            ui.Label(new Rect(r.x + 42, r.y + 364, 500, 40f), chest.success ?
                (Time.time < noticeUntil ? status : "") : chest.message, 16, Cream, false,
                TextAnchor.MiddleLeft);
            if (ui.Button(new Rect(r.x + 150, r.y + 414, 290, 41), "Забрать всё", false, false, chest.success))
            {
                InventorySend("inv_take", null, -1, 0, chest.id);
            }
            ConsumeModal();
        }
    }
}
