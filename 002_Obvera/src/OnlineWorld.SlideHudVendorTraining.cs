/*
 * Draws the bottom HUD of the ice-sliding mini-game, runs the vendor trade window, and keeps the
 * training dummies in step with the server. On every IMGUI pass the slide HUD reads the `mini`
 * state. Button presses become `MiniSend` requests or set local flags (`miniShop`, `miniLearn`,
 * `awaitingMove`), and those flags choose which command grid is drawn on the next pass. A trade
 * opens or refreshes in `ApplyTrade` and is drawn by `DrawTrade`, whose Buy and Sell buttons call
 * `Trade` and set `tradeBusy`; `ApplyTradeResult` clears that flag only for a reply matching the
 * open trade and quote. Dummies are created once per server id, then hidden and re-shown on every
 * state update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvera.Dedicated;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;

namespace Obvera {
public partial class OnlineWorld : MonoBehaviour {

    // ------------------------- Bottom HUD -------------------------

    void DrawSlideBottomHud(float w, float h) {
        DrawMinimap(w, h);
        // The same rect is drawn as the portrait and reused below as an invisible button that
        // focuses the hero.
        Rect portrait = new Rect(382, h - 202, 141, 146);
        if (miniShop)
            hud.Image(portrait, "mini-shop");
        else
            GUI.DrawTexture(portrait, miniHudModels.Portrait, ScaleMode.StretchToFill, false);
        // Drawn after the portrait so the frame mask overlays it.
        hud.Crop(new Rect(358.5f, h - 225.5f, 179.4f, 222.2f), "portrait-mask", new Rect(0, 95, 130, 161));
        if (GUI.Button(portrait, GUIContent.none, GUIStyle.none)) FocusHero();
        Rect info = CharacterInfoRect(w, h);
        hud.Text(new Rect(info.x, h - 244, info.width, 30), miniShop ? "Ninja Vendor" : localName, 26, Color.white);
        if (miniShop) {
            Attribute(new Rect(info.x + 12, h - 187, info.width - 24, 49), "armor-shield", "Защита", "Неуязвимый");
            hud.Text(new Rect(info.x + 12, h - 117, info.width - 24, 28), mini.shop ? "Покупатель: " + localName : "Подойди к торговцу", 20, FantasyGui.LightGold);
            hud.Text(new Rect(info.x + 12, h - 77, info.width - 24, 50), "Предмет попадёт в рюкзак", 18, Cream);
        } else {
            // Only the outcomes "downed" and "dead" show the red death label; any other value,
            // including null, shows green.
            hud.Text(new Rect(382, h - 53, 141, 24), mini.outcome == "downed" || mini.outcome == "dead" ? "Погиб" : "Ниндзя", 21,
                mini.outcome == "downed" || mini.outcome == "dead" ? Color.red : Color.green);
            hud.Text(new Rect(382, h - 29, 141, 24), (int)mini.mana + " / " + (int)mini.maxMana, 21, new Color(.65f, .82f, 1));
            // Levels index a table of at least ten thresholds. Level 1 reads index 0 as the
            // current threshold and index 1 as the next; level 0 clamps both to index 0. With
            // thresholds 0 and 100 and 40 experience at level 1, the bar shows 40 / 100.
            int[] thresholds = miniVisual.GetComponent<MiniGameLayout>().rules.slide.levelThresholds;
            int currentThreshold = thresholds[Mathf.Clamp(mini.level - 1, 0, 9)];
            int nextThreshold = thresholds[Mathf.Clamp(mini.level, 0, 9)];
            // From level 10 on, 1 / 1 is passed so the bar draws full.
            hud.Experience(new Rect(info.x + 10, h - 215, info.width - 20, 27), mini.level >= 10 ? 1 : mini.experience - currentThreshold, mini.level >= 10 ? 1 : nextThreshold - currentThreshold);
            hud.Text(new Rect(info.x + 10, h - 215, info.width - 20, 26), "Уровень " + mini.level + ", Ниндзя", 18, Color.white);
            hud.Text(new Rect(info.x + 10, h - 187, info.width - 20, 24), mini.level < 10 ? "Опыт: " + (mini.experience - currentThreshold) + " / " + (nextThreshold - currentThreshold) : "Максимальный уровень", 18, Cream);
            Attribute(new Rect(info.x + 12, h - 155, (info.width - 24) / 2, 49), "mini-leap", "Раунд", mini.round + " / " + mini.rounds);
            Attribute(new Rect(info.center.x, h - 155, (info.width - 24) / 2, 49), "mini-aura", "Навыки", mini.points + " очк.");
            // Speed is shown scaled by 40, so a `moveSpeed` of 0.125 displays as "5".
            hud.Text(new Rect(info.x + 12, h - 91, info.width - 24, 26), "Скорость: " + (mini.moveSpeed * 40).ToString("0") + " · Мана: +" + mini.manaRegen.ToString("0.00") + "/с", 17, Cream);
            hud.Text(new Rect(info.x + 12, h - 59, info.width - 24, 26), "Счёт: " + mini.score + "   ·   ПКМ на льду — поворот", 17, FantasyGui.LightGold);
        }

        hud.Text(new Rect(WarcraftHudSkin.InventoryLeft(w) + 8, h - 249, 432, 32), "Предметы", 23, new Color(1f, .83f, .07f));
        for (int slot = 0; slot < 6; slot++) {
            Rect cell = WarcraftHudSkin.InventoryCell(w, h, slot);
            // A slot past the inventory array, or whose id matches no known item, is treated as
            // empty.
            MiniItem item = slot < mini.inventory.Length ? mini.items.FirstOrDefault(i => i.id == mini.inventory[slot]) : null;
            if (item == null) {
                if (cell.Contains(Event.current.mousePosition)) slideTooltip = "Рюкзак · ячейка " + (slot + 1) + "\nМесто для предмета мини-игры.";
                continue;
            }
            // A missing cooldown entry counts as 0, so the item is usable.
            double cd = slot < mini.itemCooldowns.Length ? mini.itemCooldowns[slot] : 0;
            // Non-consumables draw as buttons but a click does nothing. Consumables are enabled
            // only while `outcome` is null and the cooldown has run out.
            if (SlideCommand(cell, "mini-" + item.id, item.name + "\n" + item.description + (item.consumable ? "\nНажми или используй клавишу " + (slot + 1) : "\nБонус действует из рюкзака."), mini.outcome == null && cd <= 0, false) && item.consumable)
                UseSlideItem(slot);
            if (item.consumable)
                SlideBadge(cell, cd > 0 ? Math.Ceiling(cd).ToString() : "1", cd > 0 ? Color.yellow : Color.white);
        }

        if (miniShop) {
            bool nearby = mini.nearbyShopIds.Contains(SlideSelectedShopId);
            // A selected shop missing from `stockShopIds` gives -1, which `Math.Max` turns into 0,
            // so the first shop's block is read.
            int stockBase = Math.Max(0, Array.IndexOf(mini.stockShopIds ?? Array.Empty<string>(), SlideSelectedShopId));
            for (int i = 0; i < SlideShopOrder.Length; i++) {
                MiniItem item = mini.items.FirstOrDefault(a => a.id == SlideShopOrder[i]);
                if (item == null) continue;
                // `shopStock` and `shopErrors` are flat arrays with one block of `items.Length`
                // entries per shop. With 5 items, the second shop and item index 2, the index is 1
                // * 5 + 2 = 7.
                int stockIndex = stockBase * mini.items.Length + Array.IndexOf(mini.items, item);
                int quantity = stockIndex < mini.shopStock.Length ? mini.shopStock[stockIndex] : 0;
                // Goods fill four columns, so entry 5 lands in column 1, row 1.
                Rect cell = WarcraftHudSkin.CommandCell(w, h, i % 4, i / 4);
                // An empty or null server reason means the item can be bought; an index past
                // `shopErrors` falls back to the unavailable text.
                string reason = !nearby ? "Подойди ближе к выбранному торговцу." : stockIndex < mini.shopErrors.Length ? mini.shopErrors[stockIndex] : "Товар недоступен.";
                bool okay = string.IsNullOrEmpty(reason);
                if (SlideCommand(cell, "mini-" + item.id, item.name + " · " + item.price + " золота\n" + item.description + "\n" + (okay ? "Нажми, чтобы купить." : reason), okay, false)) MiniSend("mini_buy", item.id);
                SlideBadge(cell, quantity.ToString(), FantasyGui.LightGold);
            }
            if (SlideCommand(WarcraftHudSkin.CommandCell(w, h, 3, 2), "mini-back", "К герою (F1)", true, false)) SetSlideShop(false);
        } else if (miniLearn) {
            for (int i = 0; i < mini.skills.Length; i++) {
                MiniSkillView skill = mini.skills[i];
                Rect cell = WarcraftHudSkin.CommandCell(w, h, i, 0);
                // Rank 3 is treated as fully learned in the tooltip; whether the button is enabled
                // comes only from `skill.canLearn`.
                string reason = skill.rank >= 3 ? "Умение изучено полностью." : "Изучить ранг " + (skill.rank + 1) + ". Требуется уровень " + skill.requiredLevel + ".";
                // The learn grid closes right after the request is sent, without waiting for the
                // server's answer.
                if (SlideCommand(cell, "mini-" + skill.id, skill.name + "\n" + reason, skill.canLearn, false)) {
                    MiniSend("mini_learn", skill.id);
                    miniLearn = false;
                }
                SlideBadge(cell, skill.rank.ToString(), Color.white);
            }
            if (SlideCommand(WarcraftHudSkin.CommandCell(w, h, 3, 2), "mini-back", "Назад (Esc)", true, false)) miniLearn = false;
        } else {
            bool hasPoints = mini.points > 0;
            // The Move button stays highlighted while `awaitingMove` is set, until the target
            // point is chosen elsewhere.
            if (SlideCommand(WarcraftHudSkin.CommandCell(w, h, 0, 0), "move", "Двигаться (M)\nУкажи точку ПКМ. На льду поворачивает героя.", mini.outcome == null, awaitingMove)) awaitingMove = true;
            if (SlideCommand(WarcraftHudSkin.CommandCell(w, h, 1, 0), "stop", "Остановиться (X)\nОстанавливает ходьбу. Скольжение продолжается.", mini.outcome == null, false)) StopMoving();
            if (SlideCommand(WarcraftHudSkin.CommandCell(w, h, 2, 0), "mini-hero", "К герою (F1 / Пробел)", true, false)) FocusHero();
            if (SlideCommand(WarcraftHudSkin.CommandCell(w, h, 3, 0), "mini-shop", "Ninja Vendor\nОткрыть товары торговца.", true, false)) SetSlideShop(true);
            Rect learn = WarcraftHudSkin.CommandCell(w, h, 0, 1);
            if (SlideCommand(learn, "selectheroon", "Изучить способность\nСвободных очков: " + mini.points, hasPoints && mini.outcome == null, false)) miniLearn = true;
            if (hasPoints) SlideBadge(learn, mini.points.ToString(), FantasyGui.LightGold);
            // Unlearned skills (rank 0) are skipped, but cells are placed by skill index, so they
            // leave gaps in row 2.
            for (int i = 0; i < mini.skills.Length; i++) {
                MiniSkillView skill = mini.skills[i];
                if (skill.rank <= 0) continue;
                Rect cell = WarcraftHudSkin.CommandCell(w, h, i, 2);
                // Time passed since the server's snapshot (`MiniNow - mini.now`) is taken off the
                // cooldown and the result clamped at 0. A cooldown of 5 with 1.2 elapsed leaves
                // 3.8, drawn as "4".
                double remaining = Math.Max(0, skill.cooldown - (MiniNow - mini.now));
                // Descriptions are chosen by position in `mini.skills`, not by skill id.
                string description = i == 0 ? "Прыжок вперёд по направлению взгляда." : i == 1 ? "Укажи участок льда, чтобы временно растопить его." : i == 2 ? "Укажи бугая, чтобы удержать его корнями." : "Пассивно восстанавливает ману рядом с героем.";
                // The fourth skill is always enabled regardless of `canCast`. A skill's button is
                // highlighted while `miniAim` holds its id.
                if (SlideCommand(cell, "mini-" + skill.id, skill.name + " · ранг " + skill.rank + "\n" + description + (skill.manaCost > 0 ? "\n" + skill.manaCost + " маны" : ""), i == 3 || skill.canCast, miniAim == skill.id))
                    UseSlideSkill(skill.id);
                if (remaining > 0) hud.Text(cell, Math.Ceiling(remaining).ToString(), 26, Color.white, TextAnchor.MiddleCenter);
                SlideBadge(cell, skill.rank.ToString(), FantasyGui.LightGold);
            }
        }

        if (SlideCommand(new Rect(279, h - 262, 40f, 40f), "mini-hero", "К герою (F1 / Пробел)", true, false)) FocusHero();
        // Toggles edge scrolling; the button shows as active while it is on.
        if (SlideCommand(new Rect(279, h - 218, 40f, 40f), "move", "Прокрутка камеры у края экрана", true, edgeScrolling)) edgeScrolling = !edgeScrolling;
    }
    void ApplyTrade(ServerMessage msg) {
        // Ignores updates for a trade the player already closed, so a late server message cannot
        // reopen the window.
        if (msg.id == closedVendorTradeId) return;
        trade = msg; tradeBusy = false;
        // While `splitState` is set, the local inventory is left untouched.
        if (!splitState) inventory = msg.inventory ?? Array.Empty<InventoryItemView>();
        localGold = msg.gold;
        CloseDialogue(); menuOpen = questBookOpen = professionsOpen = false;
        // Input resumes one frame later, so the click that opened the window is not also handled
        // by the world.
        inputResumeFrame = Time.frameCount + 1;
    }
    void CloseTrade() {
        if (trade == null) return;
        // The id is recorded before the trade is cleared, so `ApplyTrade` and `ApplyTradeResult`
        // can reject late messages for it.
        closedVendorTradeId = trade.id;
        // With no socket the window still closes locally.
        socket?.Send(JsonUtility.ToJson(new TradeIntent { type = "trade_close", tradeId = trade.id }));
        trade = null; tradeBusy = false;
        inputResumeFrame = Time.frameCount + 1;
    }
    void ApplyTradeResult(ServerMessage msg) {
        // A "trade_done" message only plays the payment sound, whichever trade is open.
        if (msg.type == "trade_done") { worldAudio.WorkPayment(); return; }
        if (trade == null || trade.id != msg.id) return;
        // "trade_closed" ends the trade. Any other result is ignored unless its quote matches the
        // current one, and in that case `tradeBusy` stays set.
        if (msg.type == "trade_closed") { closedVendorTradeId = trade.id; trade = null; }
        else if (trade.quote != msg.quote) return;
        tradeBusy = false; status = msg.message; noticeUntil = Time.time + 3;
    }
    void Trade(string action, InventoryItemView item) {
        // Only one request is allowed in flight. `tradeBusy` is cleared again by `ApplyTrade` or
        // by a matching `ApplyTradeResult`.
        if (trade == null || tradeBusy || socket == null) return;
        tradeBusy = true;
        socket.Send(JsonUtility.ToJson(new TradeIntent { type = action, tradeId = trade.id, target = trade.npcId, quote = trade.quote, itemId = item.item.id, instanceId = item.instanceId }));
    }
    static string ItemStats(ItemDefinition i) {
        List<string> parts = new List<string>();
        // A level requirement is listed only for equipment, and is shown as at least 1.
        if (!string.IsNullOrEmpty(i.equipmentType)) parts.Add("Требуется уровень " + Math.Max(1, i.requiredLevel));
        if (i.damage > 0) parts.Add("+" + i.damage + " к базовому урону");
        if (i.strength > 0) parts.Add("+" + i.strength + " силы");
        if (i.armor > 0) parts.Add("+" + i.armor.ToString("0.##") + " защиты");
        // Evasion is a fraction shown as a percentage, so 0.05 becomes "+5%".
        if (i.evasion > 0) parts.Add("+" + (i.evasion * 100).ToString("0.#") + "% уклонения");
        if (i.attackSpeedBonus > 0) parts.Add("+" + i.attackSpeedBonus.ToString("0.#") + "% скорости атаки");
        if (i.moveSpeed > 0) parts.Add("+" + i.moveSpeed.ToString("0.##") + " м/с скорости");
        if (i.mana > 0) parts.Add("+" + i.mana + " маны");
        if (i.health > 0) parts.Add("+" + i.health + " здоровья");
        // Returns an empty string when the item has no positive stats.
        return string.Join(" · ", parts);
    }
    void DrawTrade(float w, float h) {
        FantasyGui.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, .45f));
        Rect r = DraggableWindow("vendor", new Rect(w / 2 - 540, h / 2 - 360, 1080, 720), 64, 66);
        WowWindowKit kit = Windows;
        kit.Window(r, trade.name, WowWindowKit.Seal.Trade, false);
        kit.Panel(new Rect(r.x + 32, r.y + 80, 480, 467));
        kit.Panel(new Rect(r.x + 527, r.y + 80, 524, 467));
        ui.Label(new Rect(r.x + 50, r.y + 88, 440, 32), "Товары торговца", 22, WowWindowKit.Gold, true, TextAnchor.MiddleLeft);
        ui.Label(new Rect(r.x + 555, r.y + 88, 450, 32), "Твой рюкзак · " + inventory.Length + " / " + InventoryLayout.Capacity, 22, WowWindowKit.Gold, true, TextAnchor.MiddleLeft);
        InventoryItemView[] stock = trade.shop ?? Array.Empty<InventoryItemView>();
        // Only the vendor "merchant_bob" gets category tabs. Switching a tab clears the selected
        // good and resets the scroll.
        if (trade.npcId == "merchant_bob") {
            for (int i = 0; i < ShopTypes.Length; i++) {
                // Tabs run four to a row, 114 px apart, with rows 33 px apart.
                Rect tab = new Rect(r.x + 50 + i % 4 * 114, r.y + 128 + i / 4 * 33, 110, 30);
                if (kit.Button(tab, ShopNames[i], shopTab == i, true, 15)) { shopTab = i; selectedShopItem = null; shopScroll = Vector2.zero; }
            }
            stock = stock.Where(o => o.item.equipmentType == ShopTypes[shopTab]).ToArray();
        }
        // The list starts lower when tabs are shown, and its height is 536 minus this offset.
        float listTop = trade.npcId == "merchant_bob" ? 202 : 136;
        Rect list = new Rect(r.x + 47f, r.y + listTop, 453f, 536f - listTop);
        // Rows take 108 px each. The content is never shorter than the view, so a short list does
        // not scroll.
        shopScroll = GUI.BeginScrollView(list, shopScroll, new Rect(0, 0, 430, Mathf.Max(list.height, stock.Length * 108)));
        if (stock.Length == 0) ui.Label(new Rect(10f, 4f, 412f, 48f), "В этой категории пока нет товаров.", 17, WowWindowKit.Secondary, false, TextAnchor.MiddleLeft);
        for (int i = 0; i < stock.Length; i++) {
            InventoryItemView o = stock[i];
            Rect row = new Rect(0, i * 108, 430, 102);
            if (kit.Row(row, selectedShopItem == o.item.id)) { selectedShopItem = o.item.id; selectedBagItem = null; }
            Rect slot = new Rect(row.x + 9, row.y + 9, 60, 60);
            kit.Slot(slot, false);
            hud.Image(new Rect(slot.x + 4, slot.y + 4, 52, 52), o.item.icon);
            ui.Label(new Rect(row.x + 81f, row.y + 4f, 335f, 41f), o.item.name, 17, Cream, true, TextAnchor.MiddleLeft);
            ui.Label(new Rect(row.x + 81f, row.y + 44f, 335f, 30f), ItemStats(o.item), 14, Cream, false, TextAnchor.MiddleLeft);
            hud.Image(new Rect(row.x + 82, row.y + 77, 20, 20), "gold");
            ui.Label(new Rect(row.x + 109, row.y + 73, 298, 27), TradeNumber(o.buyPrice), 16, WowWindowKit.Gold, false, TextAnchor.MiddleLeft);
        }
        GUI.EndScrollView();
        // There are 20 bag cells in five columns. Items are matched by their `slot` field, not by
        // array position.
        for (int slot = 0; slot < InventoryLayout.Capacity; slot++) {
            Rect cell = new Rect(r.x + 580 + slot % 5 * 82, r.y + 150 + slot / 5 * 78, 72f, 69f);
            InventoryItemView o = (trade.inventory ?? Array.Empty<InventoryItemView>()).FirstOrDefault(i => i.slot == slot);
            DrawItemCell(cell, o, selectedBagItem == o?.instanceId && o != null, Windows);
            if (o != null && GUI.Button(cell, GUIContent.none, GUIStyle.none)) { selectedBagItem = o.instanceId; selectedShopItem = null; }
        }
        // The selected good is looked up in the filtered stock, so a selection from another tab
        // yields no purchase.
        InventoryItemView buying = stock.FirstOrDefault(i => i.item.id == selectedShopItem), selling = (trade.inventory ?? Array.Empty<InventoryItemView>()).FirstOrDefault(i => i.instanceId == selectedBagItem);
        ui.Label(new Rect(r.x + 570, r.y + 466, 440, 72), "Надень предмет в окне «Снаряжение», чтобы получить бонус.\nЗолото: " + localGold, 18, Cream, false);
        InventoryItemView detail = buying ?? selling;
        if (detail != null) ui.Label(new Rect(r.x + 51f, r.y + 551f, r.width - 102f, 67f), detail.item.description + "\n" + ItemStats(detail.item), 16, Cream, false);
        bool enabled = GUI.enabled;
        // Buying needs no pending request, enough gold, and either fewer than 20 local entries or
        // a stackable item with an existing stack below `maxStack`. A `maxStack` of 0 means
        // unlimited.
        GUI.enabled = enabled && !tradeBusy && buying != null && localGold >= buying.buyPrice && (inventory.Length < InventoryLayout.Capacity || buying.item.stackable && inventory.Any(i => i.item.id == buying.item.id && i.count < (buying.item.maxStack == 0 ? long.MaxValue : buying.item.maxStack)));
        if (kit.Button(new Rect(r.x + 85, r.y + 625, 270, 42), buying == null ? "Купить" : "Купить · " + buying.buyPrice, false, true, 17)) Trade("trade_buy", buying);
        GUI.enabled = enabled && !tradeBusy && selling != null && selling.sellPrice > 0;
        if (kit.Button(new Rect(r.x + 405, r.y + 625, 270, 42), selling == null ? "Продать" : "Продать · " + selling.sellPrice, false, true, 17)) Trade("trade_sell", selling);
        // Restores the caller's enabled state so later controls are not greyed out.
        GUI.enabled = enabled;
        if (kit.Button(new Rect(r.x + 725, r.y + 625, 270, 42), tradeBusy ? "Закрыть · сохранение…" : "Закрыть", false, true, 17) || kit.Close(r)) CloseTrade();
        ConsumeModal();
    }
    /// <summary>
    /// All dummies are hidden first and only those in `states` are shown again; absent ones stay
    /// hidden but are kept. A new dummy gets a trigger collider fitted to its renderers' bounds
    /// plus 0.15 padding. Position is snapped to terrain height on every update.
    /// </summary>
    void ApplyTraining(TrainingState[] states, TrainingHit[] hits) { foreach (TrainingTarget t in trainingTargets.Values) t.gameObject.SetActive(false); if (states != null) foreach (TrainingState s in states) { if (!trainingTargets.TryGetValue(s.id, out TrainingTarget t)) { GameObject o = new GameObject(s.name); o.transform.position = new Vector3(s.x, Height(s.x, s.z), s.z); t = o.AddComponent<TrainingTarget>(); t.Model = Instantiate(Resources.Load<GameObject>("WorldModels/TrainingDummy/TrainingDummy"), o.transform); t.Model.transform.localScale = Vector3.one * .85f; t.Model.transform.localRotation = Quaternion.Euler(0, s.yaw, 0); Bounds b = new Bounds(o.transform.position, Vector3.zero); foreach (Renderer r in t.Model.GetComponentsInChildren<Renderer>()) b.Encapsulate(r.bounds); BoxCollider c = o.AddComponent<BoxCollider>(); c.center = o.transform.InverseTransformPoint(b.center); c.size = b.size + Vector3.one * .15f; c.isTrigger = true; SelectableEntity q = o.AddComponent<SelectableEntity>(); q.Id = s.id; q.DisplayName = s.name; q.Kind = TargetKind.TrainingDummy; q.InfiniteHealth = s.infiniteHealth; q.Radius = 1.25f; t.Initialize(s.id, s.name); trainingTargets.Add(s.id, t); } t.GetComponent<SelectableEntity>().Effects = s.effects; t.gameObject.SetActive(true); t.transform.position = new Vector3(s.x, Height(s.x, s.z), s.z); } ApplyTrainingHits(hits); }
    /// <summary>
    /// A hit is shown once per attacker and target pair, only when its tick is newer than the last
    /// seen, and zero-damage hits are skipped. Anything other than "periodic" or "spell" counts as
    /// melee. If the attacker's weapon impact plays, `t.Hit` receives false for its second
    /// argument.
    /// </summary>
    void ApplyTrainingHits(TrainingHit[] hits) { if (hits != null) foreach (TrainingHit h in hits) { string key = h.attacker + ":" + h.target; if (h.damage > 0 && (!lastTrainingHit.TryGetValue(key, out long seen) || h.tick > seen) && trainingTargets.TryGetValue(h.target, out TrainingTarget t)) { lastTrainingHit[key] = h.tick; bool melee = h.impactKind != "periodic" && h.impactKind != "spell"; bool impactPlayed = melee && actors.TryGetValue(h.attacker, out VillagerActor attacker) && attacker.PlayWeaponImpact(t.transform.position, true); t.Hit(h.damage, melee && !impactPlayed); } } }
    /// <summary>
    /// Does nothing while input is blocked or without a local id or connection.
    /// </summary>
    public void AttackTraining(string id) { if (InputBlocked || LocalId == null || socket == null) return; socket.Send(JsonUtility.ToJson(new AttackIntent { target = id })); }
    /// <summary>
    /// Also clears the last-seen hit ticks, so dummies created later start fresh.
    /// </summary>
    void ClearTraining() { foreach (TrainingTarget t in trainingTargets.Values) if (t != null) Destroy(t.gameObject); trainingTargets.Clear(); lastTrainingHit.Clear(); }
    /// <summary>
    /// Labels sit 3.3 units above each dummy and are skipped when behind the camera or off its
    /// pixel rect. Y is flipped from screen to GUI space. The damage number rises 35 px/s and fades
    /// over 1.1 s, so at age 0.55 it is about 19 px higher at half opacity.
    /// </summary>
    void DrawTrainingLabels() { if (InputBlocked) return; foreach (TrainingTarget t in trainingTargets.Values) { if (!t.gameObject.activeSelf || !CanShowEntityLabel(t.Id, t.transform.position)) continue; Vector3 p = worldCamera.WorldToScreenPoint(t.transform.position + Vector3.up * 3.3f); if (p.z < 0 || !worldCamera.pixelRect.Contains(new Vector2(p.x, p.y))) continue; WorldLabel(new Rect(p.x - 150, Screen.height - p.y, 300, 25), t.Title + " · ∞", 14, new Color(.94f, .76f, .32f)); float age = Time.unscaledTime - t.HitAt; if (age < 1.1f) WorldLabel(new Rect(p.x - 50, Screen.height - p.y - 30 - age * 35, 100, 30), t.Damage.ToString(), 24, new Color(1, .72f, .18f, 1 - age / 1.1f), true); } }
}
}
