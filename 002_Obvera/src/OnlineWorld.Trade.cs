/*
 * Draws the player-to-player trade window from the server's playerTrade state and turns input into
 * trade intents through SendPlayerTrade. In the invite phase, a small window shows who invited
 * whom, with a countdown and accept or decline buttons. Otherwise three columns show the backpack,
 * your offer and the partner's offer. Items move by right click or Alt-drag, and quantities go
 * through DrawTradeQuantity. Gold must be applied with a separate button before the ready or
 * confirm button enables. The server drives the phases, and buttons stay disabled while a request
 * is pending.
 */
using System.Linq;
using UnityEngine;
using Obvera.Dedicated;

namespace Obvera
{
    public partial class OnlineWorld
    {
        void DrawPlayerTrade(float w, float h)
        {
            if (playerTrade == null) return;
            if (playerTrade.phase == "invite")
            {
                Rect invite = PlayerTradeInviteRect(w, h);
                RegisterWindow("trade-invite", invite, 64, 0);
                Windows.Window(invite, "Обмен с игроком", WowWindowKit.Seal.Trade);
                ui.Label(new Rect(invite.x + 28, invite.y + 72, 564, 40f), playerTrade.outgoing ? "Приглашение на торг: " + playerTrade.partnerName : playerTrade.partnerName + " предлагает обмен", 21, Cream, true);
                // The countdown rounds up and stops at zero, so 4.2 seconds left shows 5.
                ui.Label(new Rect(invite.x + 28, invite.y + 114, 564, 26), "Ожидание ответа · " + Mathf.Max(0, Mathf.CeilToInt(tradeInviteExpires - Time.unscaledTime)) + " с", 15, WowWindowKit.Secondary);
                // Only the invited player sees Accept, and both buttons are disabled while a
                // request is pending.
                if (!playerTrade.outgoing && Windows.Button(new Rect(invite.x + 28, invite.y + 148, 270, 44), "Принять", false, !playerTradePending, 17)) SendPlayerTrade("player_trade_accept");
                if (Windows.Button(new Rect(invite.x + 322, invite.y + 148, 270, 44), playerTrade.outgoing ? "Отменить" : "Отклонить", false, !playerTradePending, 17)) SendPlayerTrade(playerTrade.outgoing ? "player_trade_cancel" : "player_trade_decline");
                // Mouse events over the invite are consumed, so clicks do not reach anything drawn
                // under it.
                if (invite.Contains(Event.current.mousePosition) && Event.current.isMouse) Event.current.Use();
                return;
            }
            Rect rect = PlayerTradeRect(w, h);
            RegisterWindow("player-trade", rect, 64, 66);
            FantasyGui.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, .35f));
            Windows.Window(rect, "Обмен с игроком " + playerTrade.partnerName, WowWindowKit.Seal.Trade);
            // Editing is also blocked while the quantity dialog is open.
            var ev = Event.current; bool editable = PlayerTradeEditable && tradeQuantityId == null;
            Rect inv = new Rect(rect.x + 60, rect.y + 140, 380, 284);
            Rect giveArea = new Rect(rect.x + 470, rect.y + 140, 380, 284);
            Rect getArea = new Rect(rect.x + 880, rect.y + 140, 380, 284);
            Windows.Panel(new Rect(inv.x - 11, rect.y + 82, 402, 500));
            Windows.Panel(new Rect(giveArea.x - 11, rect.y + 82, 402, 500), playerTrade.mineReady);
            Windows.Panel(new Rect(getArea.x - 11, rect.y + 82, 402, 500), playerTrade.theirsReady);
            ui.Label(new Rect(inv.x, rect.y + 95, inv.width, 34), "Твой рюкзак · " + inventory.Length + " / " + InventoryLayout.Capacity, 23, WowWindowKit.Gold, true);
            ui.Label(new Rect(giveArea.x, rect.y + 95, giveArea.width, 34), "Ты отдаёшь", 23, WowWindowKit.Gold, true);
            ui.Label(new Rect(getArea.x, rect.y + 95, getArea.width, 34), "Ты получаешь", 23, WowWindowKit.Gold, true);
            InventoryItemView hover = null;
            DrawTradeGrid(inv, inventory, false, false, editable, ref hover);
            DrawTradeGrid(giveArea, playerTrade.mine, true, false, editable, ref hover);
            // The partner grid is never editable, but every grid can set hover for the tooltip.
            DrawTradeGrid(getArea, playerTrade.theirs, true, true, false, ref hover);
            // A press only becomes a drag after the mouse moves more than 5 pixels, since 25 is
            // the squared distance. Shorter moves count as a click.
            if (tradeDragId != null && ev.type == EventType.MouseDrag) { tradeDragging |= (ev.mousePosition - tradeDragStart).sqrMagnitude > 25; ev.Use(); }
            if (tradeDragId != null && ev.type == EventType.MouseUp)
            {
                // Drag state is cleared first, so a release is acted on only once.
                string id = tradeDragId; bool from = tradeDragFromOffer; tradeDragId = null;
                if (editable)
                {
                    // An offered item released as a click or over the backpack is removed from the
                    // offer. A backpack item released as a click or over the give area is passed
                    // to ChooseTradeItem. A drop anywhere else does nothing.
                    if (from && (!tradeDragging || inv.Contains(ev.mousePosition))) SendPlayerTrade("player_trade_item", null, id);
                    else if (!from && (!tradeDragging || giveArea.Contains(ev.mousePosition))) ChooseTradeItem(id);
                }
                ev.Use();
            }
            ui.Label(new Rect(inv.x, rect.y + 444, inv.width, 28), "Золото: " + TradeNumber(localGold), 18, Cream);
            ui.Label(new Rect(giveArea.x, rect.y + 440, giveArea.width, 26), "Золото в предложении: " + TradeNumber(playerTrade.mineGold), 16, Cream);
            bool old = GUI.enabled; GUI.enabled = old && editable;
            playerTradeGold = Windows.Field(new Rect(giveArea.x, rect.y + 484, 234, 38), playerTradeGold, "playerTradeGold");
            if (Windows.Button(new Rect(giveArea.x + 246, rect.y + 484, 134, 38), "Указать", false, GUI.enabled, 15))
            {
                // NumberStyles.None accepts digits only, with no sign, spaces or separators, and
                // the value must be between 0 and localGold. For example, "1 000" or "-5" show the
                // error.
                if (long.TryParse(playerTradeGold, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long gold) && gold >= 0 && gold <= localGold) SendPlayerTrade("player_trade_gold", null, null, 0, gold);
                else playerTradeError = "Укажи целое количество золота в пределах своего баланса.";
                // Keyboard focus leaves the field after either outcome.
                GUIUtility.keyboardControl = 0;
            }
            GUI.enabled = old;
            ui.Label(new Rect(getArea.x, rect.y + 444, getArea.width, 28), "Золото: " + TradeNumber(playerTrade.theirsGold), 20, WowWindowKit.Gold);
            ui.Label(new Rect(inv.x, rect.y + 478, inv.width, 56), "ПКМ или Alt + перетаскивание — добавить.\nНажми на предложенную вещь, чтобы убрать.", 15, WowWindowKit.Secondary);
            ui.Label(new Rect(giveArea.x, rect.y + 534, giveArea.width, 28), TradeState(playerTrade.mineReady, playerTrade.mineConfirmed), 17, playerTrade.mineReady ? new Color(.4f, .9f, .4f) : WowWindowKit.Secondary);
            ui.Label(new Rect(getArea.x, rect.y + 534, getArea.width, 28), TradeState(playerTrade.theirsReady, playerTrade.theirsConfirmed), 17, playerTrade.theirsReady ? new Color(.4f, .9f, .4f) : WowWindowKit.Secondary);
            // The message comes from the first non-empty source: the local error, then the
            // server's message, then a hint for the phase.
            string message = playerTradeError; if (string.IsNullOrEmpty(message)) message = playerTrade.message; if (string.IsNullOrEmpty(message)) message = playerTrade.phase == "ready" ? "Проверь вещи и сумму, затем подтверди обмен." : "Любое изменение предложения снимает готовность обоих игроков.";
            // A message starting with "Нет места" is shown in orange.
            ui.Label(new Rect(rect.x + 60, rect.y + 589, rect.width - 120, 35), message, 18, message.StartsWith("Нет места") ? new Color(1, .56f, .32f) : Cream, align: TextAnchor.MiddleCenter);
            // Cancel, edit and the primary button need no pending request, no open quantity dialog
            // and no save in progress.
            bool idle = !playerTradePending && tradeQuantityId == null && playerTrade.phase != "saving";
            if (Windows.Button(new Rect(rect.x + 60, rect.y + 638, 380, 44), "Отменить обмен", false, idle, 18)) SendPlayerTrade("player_trade_cancel");
            // Edit is enabled only once either side is ready.
            if (Windows.Button(new Rect(rect.x + 470, rect.y + 638, 380, 44), "Изменить предложение", false, idle && (playerTrade.mineReady || playerTrade.theirsReady), 18)) SendPlayerTrade("player_trade_edit");
            string primary = playerTrade.phase == "saving" ? "Сохранение…" : playerTrade.phase == "ready" ? "Подтвердить обмен" : playerTrade.mineReady ? "Ожидаем второго игрока" : "Готов";
            // The typed gold must match the gold the server holds in the offer. A field showing
            // "50" while the offer is 30 keeps the primary button disabled until "Указать" is
            // pressed.
            bool synced = playerTradeGold == playerTrade.mineGold.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // In the ready phase the button confirms and disables once you have confirmed. Before
            // that, it marks you ready and disables once you are ready.
            if (Windows.Button(new Rect(rect.x + 880, rect.y + 638, 380, 44), primary, false, idle && synced && (playerTrade.phase == "ready" ? !playerTrade.mineConfirmed : !playerTrade.mineReady), 18)) SendPlayerTrade(playerTrade.phase == "ready" ? "player_trade_confirm" : "player_trade_ready");
            if (!synced) ui.Label(new Rect(giveArea.x, rect.y + 565, giveArea.width, 22), "Примени сумму кнопкой «Указать».", 13, WowWindowKit.Gold);
            if (hover != null && tradeQuantityId == null && tradeDragId == null)
            {
                // The tooltip sits above and to the left of the cursor. It is kept within the
                // window's left edge and the screen's right edge, and never above y 60.
                Rect tip = new Rect(Mathf.Clamp(ev.mousePosition.x - 200, rect.x + 10, w - 430), Mathf.Max(60, ev.mousePosition.y - 160), 420, 144);
                Windows.Panel(tip); ui.Label(new Rect(tip.x + 12, tip.y + 8, 396, 30), hover.item.name, 19, WowWindowKit.Gold, true);
                ui.Label(new Rect(tip.x + 12, tip.y + 40f, 396, 94), hover.item.description + "\n" + ItemStats(hover.item) + (hover.item.stackable ? "\nКоличество: " + TradeNumber(hover.count) : ""), 15, Cream);
            }
            // The drag icon comes from the backpack entry with the dragged instance id, and
            // nothing is drawn if there is none.
            if (tradeDragId != null && tradeDragging) { var d = inventory.FirstOrDefault(i => i.instanceId == tradeDragId); if (d != null) hud.Image(new Rect(ev.mousePosition.x + 10, ev.mousePosition.y + 10, 48, 48), d.item.icon); }
            if (tradeQuantityId != null) DrawTradeQuantity();
            // Mouse and scroll events inside the window are consumed.
            if (rect.Contains(ev.mousePosition) && (ev.isMouse || ev.type == EventType.ScrollWheel)) ev.Use();
        }

        /// <summary>
        /// Draws 20 cells in 5 columns and 4 rows with 5-pixel gaps. For a 380 by 284 area, cells
        /// are 72 by 67.25 and step 77 across and 72.25 down.
        /// </summary>
        void DrawTradeGrid(Rect area, InventoryItemView[] items, bool offered, bool partner, bool editable, ref InventoryItemView hover)
        {
            for (int index = 0; index < InventoryLayout.Capacity; index++)
            {
                Rect rect = new Rect(area.x + (index % 5) * ((area.width - 20) / 5 + 5), area.y + (index / 5) * ((area.height - 15) / 4 + 5), (area.width - 20) / 5, (area.height - 15) / 4);
                // Offer grids fill in array order, while the backpack places each item at the slot
                // it names. Slots with no matching item stay empty.
                var item = offered ? (index < items.Length ? items[index] : null) : items.FirstOrDefault(i => i.slot == index);
                bool isHover = rect.Contains(Event.current.mousePosition);
                // A backpack cell is marked when an offered stack shares its instance id.
                long traded = item != null && !offered ? (playerTrade.mine.FirstOrDefault(i => i.instanceId == item.instanceId)?.count ?? 0) : 0;
                DrawItemCell(rect, item, traded > 0, Windows);
                if (item != null)
                {
                    if (isHover) hover = item;
                    // Hover is set before this check, so read-only and partner cells still show
                    // tooltips.
                    if (!editable || partner) continue;
                    if (isHover && Event.current.type == EventType.MouseDown)
                    {
                        // A right click removes an offered item, or passes a backpack item to
                        // ChooseTradeItem.
                        if (Event.current.button == 1) { if (offered) SendPlayerTrade("player_trade_item", null, item.instanceId); else ChooseTradeItem(item.instanceId); Event.current.Use(); }
                        else if (Event.current.button == 0 && Event.current.alt)
                        {
                            // Alt plus left click starts a drag, which DrawPlayerTrade resolves on
                            // mouse up.
                            tradeDragId = item.instanceId; tradeDragFromOffer = offered; tradeDragging = false;
                            tradeDragStart = Event.current.mousePosition; Event.current.Use();
                        }
                    }
                }
            }
        }

        void DrawTradeQuantity()
        {
            var item = inventory.FirstOrDefault(i => i.instanceId == tradeQuantityId);
            // The dialog closes itself when the item has left the backpack or the trade can no
            // longer be edited.
            if (item == null || !PlayerTradeEditable) { tradeQuantityId = null; return; }
            // The dialog is centered in UI-scaled screen space.
            Rect rect = DraggableWindow("trade-quantity", new Rect(Screen.width / UiScale / 2 - 230, Screen.height / UiScale / 2 - 125, 460, 250), 64, 0);
            Windows.Window(rect, "Количество", WowWindowKit.Seal.Trade);
            ui.Label(new Rect(rect.x + 18, rect.y + 72, 424, 46), item.item.name + " · доступно " + TradeNumber(item.count), 19, Cream, true);
            playerTradeQuantity = Windows.Field(new Rect(rect.x + 18, rect.y + 124, 424, 36), playerTradeQuantity, "playerTradeQuantity");
            if (Windows.Button(new Rect(rect.x + 18, rect.y + 178, 204, 40f), "Добавить", false, true, 17))
            {
                // The amount must be digits only, from 1 to the stack count. With 12 available,
                // "12" is accepted while "0" or "13" sets the error.
                if (long.TryParse(playerTradeQuantity, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long amount) && amount > 0 && amount <= item.count) { SendPlayerTrade("player_trade_item", null, item.instanceId, amount); tradeQuantityId = null; GUIUtility.keyboardControl = 0; }
                else playerTradeError = "Укажи количество от 1 до " + TradeNumber(item.count) + ".";
            }
            if (Windows.Button(new Rect(rect.x + 238, rect.y + 178, 204, 40f), "Назад", false, true, 17)) { tradeQuantityId = null; GUIUtility.keyboardControl = 0; }
        }
    }
}
