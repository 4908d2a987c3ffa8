/*
 * Draws and handles the farm screen's panels inside the world class: the wagon order, the seed
 * picker for a chosen bed, timers over growing plants, and the warehouse window with its sale
 * dialog. It also builds the cues that point the step-by-step guide at the next button or spot.
 * Server data arrives through ApplyFarmCrops, which refreshes the plant, seed and stock arrays and
 * the slot total that the drawing code reads each frame. Local fields such as seedBed,
 * selectedFarmBuilding, farmStockOpen and saleSeed choose which panel is drawn. Player actions go
 * to the server through FarmSend, each under a message name such as "farm_plant" or
 * "farm_sell_crop".
 */
using System;
using System.Linq;
using UnityEngine;

namespace Obvera {
public partial class OnlineWorld {
    /// <summary>
    /// The panel has two modes. Once wagonLeftAt is set it shows the delivered state and a
    /// countdown to wagonDueAt. Otherwise it shows a scrollable list of the ordered goods, the
    /// reward and one action button. That button is enabled only when the wagon has arrived and the
    /// warehouse covers every line of the order.
    /// </summary>
    private void DrawFarmOrder(Obvera.Dedicated.FarmActivityState state, Rect r, float x, float y, float inner, double now) {
        var order = state.order; if (order == null) return;
        if (state.wagonLeftAt > 0) {
            ui.Label(new Rect(x, y + 30, inner, 49), "Заказ доставлен", 26, WowWindowKit.Gold, bold: true, align: TextAnchor.UpperCenter);
            // The countdown rounds up, so 12.2 seconds left is shown as 13.
            ui.Label(new Rect(x, y + 94, inner, 52), "Следующая повозка через " + FormatFarmTime((long)Math.Ceiling(state.wagonDueAt - now)), 20, WowWindowKit.Cream, align: TextAnchor.UpperCenter);
            return;
        }
        var arrived = now >= state.wagonArrivesAt;
        // The list stops 131 px above the window bottom, which leaves room for the reward label at
        // yMax-121 and the button at yMax-78.
        var goodsList = new Rect(x, y, inner, r.yMax - 131 - y);
        // The scrollbar width is always subtracted, so row layout stays the same whether or not
        // the bar is shown.
        var rowWidth = inner - GUI.skin.verticalScrollbar.fixedWidth - GUI.skin.verticalScrollbar.margin.horizontal;
        // Tries the warehouse title first, then the seed offer title, then the output title of a
        // producing house, and falls back to the raw id.
        string ItemName(string id) => System.Array.Find(farmStock, i => i.seedId == id)?.title
            ?? shopCatalog.seeds.Find(w => w.offer.id == id)?.offer.title
            ?? shopCatalog.houses.Find(z => z.IsProducer && z.production.outputId == id)?.production.outputTitle
            ?? id;
        // A row is at least 30 px tall and grows with a wrapped title. The title width leaves 188
        // px for the count column.
        float RowHeight(string itemTitle) => Mathf.Max(30, FarmTextHeight(itemTitle, rowWidth - 188, 17) + 4);
        // This content height uses the same formulas as the drawing loop below. If the two differ,
        // the scroll extent no longer matches what is drawn.
        var contentHeight = FarmTextHeight(order.title, rowWidth, 23, true) + 8;
        foreach (var line in order.goods) contentHeight += RowHeight(ItemName(line.itemId)) + 3;
        farmOrderScroll = GUI.BeginScrollView(goodsList, farmOrderScroll,
            new Rect(0, 0, rowWidth, contentHeight), GUIStyle.none, GUI.skin.verticalScrollbar);
        ui.Label(new Rect(0, 0, rowWidth, FarmTextHeight(order.title, rowWidth, 23, true)),
            order.title, 23, WowWindowKit.Gold, bold: true, align: TextAnchor.UpperCenter);
        float rowY = FarmTextHeight(order.title, rowWidth, 23, true) + 8;
        foreach (var line in order.goods) {
            // Only the first stock entry with this id is counted. A good that is not in stock
            // counts as 0.
            var have = System.Array.Find(farmStock, i => i.seedId == line.itemId)?.count ?? 0L;
            var itemTitle = ItemName(line.itemId);
            // A single short line clears arrived. For example, needing 5 with 3 held shows "3 / 5"
            // in the secondary colour and disables the button.
            arrived &= have >= line.quantity;
            var row = new Rect(0, rowY, rowWidth, RowHeight(itemTitle));
            Windows.Panel(row);
            ui.Label(new Rect(12, row.y, row.width - 188, row.height), itemTitle,
                17, WowWindowKit.Cream, align: TextAnchor.MiddleLeft);
            ui.Label(new Rect(row.xMax - 162, row.y, 150, row.height),
                have + " / " + line.quantity, 17, have >= line.quantity ? WowWindowKit.Gold : WowWindowKit.Secondary, bold: true, align: TextAnchor.MiddleRight);
            rowY += row.height + 3;
        }
        GUI.EndScrollView();
        ui.Label(new Rect(x, r.yMax - 121, inner, 34),
            order.gold + " монет фермы  ·  " + order.experience + " опыта",
            20, WowWindowKit.Gold, bold: true, align: TextAnchor.UpperCenter);
        // True only when the local actor exists and its ground distance to the wagon stop, using x
        // and z with height ignored, is within Range.
        var nearWagon = actors.TryGetValue(LocalId, out var localActor)
            && Vector2.Distance(new Vector2(localActor.transform.position.x, localActor.transform.position.z),
                new Vector2(farmWagon.StopPosition.x, farmWagon.StopPosition.z)) <= farmWagon.Range;
        // "In transit" takes precedence. After arrival the caption depends on whether the player
        // stands near the wagon.
        var caption = now < state.wagonArrivesAt ? "Повозка в пути" : nearWagon ? "Передать со склада" : "Подойти к повозке";
        // Written on every draw so the guide can point at this exact button and knows whether the
        // player is near.
        guideNearWagon = nearWagon; guideWagonAction = new Rect(r.center.x - 139, r.yMax - 78, 278, 45);
        if (Windows.Button(guideWagonAction, caption, false, arrived, 17)) {
            // Near the wagon, the click sends the delivery with the wagon's token. Otherwise it
            // sends a move order to the wagon stop.
            if (nearWagon) FarmSend("farm_wagon_deliver", 0, 0, null, null, 0, -1, state.wagonToken);
            else FarmSend("farm_move", farmWagon.StopPosition.x, farmWagon.StopPosition.z);
        }
    }

    /// <summary>
    /// Null arrays from the message become empty arrays, so later loops and Array.Find calls never
    /// see null. The used-slot total is the sum of Slots over all stock entries.
    /// </summary>
    private void ApplyFarmCrops(ServerMessage message) {
        farmSeeds = message.farmSeeds ?? Array.Empty<Obvera.Dedicated.FarmSeedOffer>();
        farmPlants = message.farmPlants ?? Array.Empty<Obvera.Dedicated.FarmPlant>();
        farmStock = message.farmStock ?? Array.Empty<Obvera.Dedicated.FarmStoredCrop>();
        occupiedStockSlots = Enumerable.Sum(farmStock, entry => entry.Slots);
        // Rebinds the open seed menu to the current building with the same placement and slot. If
        // that bed no longer exists, seedBed becomes null and the menu closes. This lookup reads
        // farmBuildings, so that array must already be current.
        if (seedBed != null) seedBed = Array.Find(farmBuildings, b => b.IsField
            && b.PlacementId == seedBed.PlacementId && b.slot == seedBed.slot);
        // Requires crops to be set, because ResetFarmCrops leaves it null.
        crops.SetPlants(shopCatalog, farmPlants, ownedFarmPlots, farmBuildings, settlement);
    }

    /// <summary>
    /// Clears all crop data and closes the warehouse, the sale dialog and the seed menu, returning
    /// the seed picker to its first page.
    /// </summary>
    private void ResetFarmCrops() {
        crops = null; farmSeeds = Array.Empty<Obvera.Dedicated.FarmSeedOffer>();
        farmPlants = Array.Empty<Obvera.Dedicated.FarmPlant>();
        farmStock = Array.Empty<Obvera.Dedicated.FarmStoredCrop>();
        farmStockOpen = false; saleSeed = null; seedBed = null; seedPage = 0; occupiedStockSlots = 0;
    }

    /// <summary>
    /// Returns true when the click was used. A ripe plant under the ray is harvested even when
    /// openPanel is false. Selecting a building needs openPanel and no placement in progress. The
    /// nearest building hit by the ray wins, and fields count only once they are Ready.
    /// </summary>
    private bool InteractFarmCrop(Ray ray, bool openPanel) {
        if (placing != null) return false;
        var ripe = crops.RipeAt(ray);
        if (ripe != null) { FarmSend("farm_harvest", 0, 0, null, null, 0, -1, ripe.id); return true; }
        if (!openPanel) return false;
        Obvera.Dedicated.FarmBuilding hit = null; var best = float.PositiveInfinity;
        foreach (var building in farmBuildings)
            if ((!building.IsField || building.Ready(crops.Utc))
                && settlement.TryGetBounds(building, out var bounds) && bounds.IntersectRay(ray, out var distance) && distance < best) {
                best = distance; hit = building;
            }
        if (hit == null) return false;
        // Computed before the selection is cleared, because it compares against the previous
        // selection. A second click on an already selected, ready building that has storage opens
        // the warehouse.
        var openStock = ReferenceEquals(selectedFarmBuilding, hit) && hit.storageCapacity > 0 && hit.Ready(crops.Utc);
        // Clears every selection, so afterwards at most one of seedBed and selectedFarmBuilding is
        // set.
        selectedFarmBuilding = null; seedBed = null; farmMenu = FarmMenu.Closed;
        if (hit.IsField) { seedBed = hit; seedPage = 0; } else { selectedFarmBuilding = hit; if (openStock) OpenFarmStock(); }
        return true;
    }

    /// <summary>
    /// Requires seedBed to be set. A plant belongs to the bed when both its plotId and its bedSlot
    /// match.
    /// </summary>
    private int SeedsInSelectedBed()
        => Enumerable.Count(farmPlants, p => p.plotId == seedBed.plotId && p.bedSlot == seedBed.slot);

    /// <summary>
    /// Closes the seed menu when the point lies over none of the buttons that DrawFarmSeeds shows:
    /// back at cell 0, demolition at SeedMenuDemolitionCell, paging at cells 31 and 32 only when drawn, and
    /// seed cells 1 to page. Nothing closes while a demolition target is pending.
    /// </summary>
    private void DismissSeedMenuOutside(Vector2 hudPoint) {
        bool OverSlot(int slot) => WarcraftHudSkin.FarmCell(ConsoleWidth, ConsoleHeight, slot).Contains(hudPoint);
        if (demolitionTarget != null) return;
        // Counts the seeds on the current page. For example, 10 seeds at 8 per page on seedPage 1
        // gives 2.
        var seedsOnPage = Mathf.Clamp(farmSeeds.Length - seedPage * SeedsPerPage, 0, SeedsPerPage);
        if (OverSlot(0) || OverSlot(SeedMenuDemolitionCell)
            || seedPage > 0 && OverSlot(31) || farmSeeds.Length > (seedPage + 1) * SeedsPerPage && OverSlot(32)) return;
        for (var c = 1; c <= seedsOnPage; c++) if (OverSlot(c)) return;
        seedBed = null;
    }

    /// <summary>
    /// Seed buttons take cells 1 onward for the current page. A bed holds at most 4 plants. The
    /// tooltip gives the first blocking reason in this order: level, full bed, gold. The button is
    /// enabled only when all three checks pass, and each click plants one seed.
    /// </summary>
    private void DrawFarmSeeds(float w, float h, ref string tooltip) {
        var occupied = SeedsInSelectedBed();
        // Returns at once after back, because the code below reads seedBed, which is now null.
        if (FarmButton(w, h, 0, shopCatalog.backIcon, "Назад", ref tooltip)) { seedBed = null; return; }
        for (var i = seedPage * SeedsPerPage; i < Mathf.Min((seedPage + 1) * SeedsPerPage, farmSeeds.Length); i++) {
            var seed = farmSeeds[i];
            var template = shopCatalog.seeds.Find(t => t.offer.id == seed.id);
            var tip = seed.title + "\nСемя: " + seed.gold + " золотых монет фермы\nРост: " + FormatFarmTime(seed.growthSeconds);
            if (farmLevel < seed.UnlockLevel) tip += "\nОткроется на уровне " + seed.UnlockLevel;
            else if (occupied == Obvera.Dedicated.FarmPlant.SlotsPerBed) tip += "\nГрядка заполнена";
            else if (farmGold < seed.gold) tip += "\nНедостаточно монет фермы";
            else tip += "\nПосадить одно семя";
            // Uses the field icon when no catalog template matches the seed or the template has no
            // icon.
            if (FarmButton(w, h, i - seedPage * SeedsPerPage + 1, (template != null ? template.icon : null) ?? shopCatalog.fieldIcon,
                tip, ref tooltip, farmLevel >= seed.UnlockLevel && occupied < Obvera.Dedicated.FarmPlant.SlotsPerBed && farmGold >= seed.gold))
                FarmSend("farm_plant", 0, 0, seedBed.plotId, seed.id, 0, seedBed.slot, seedBed.PlacementId);
        }
        if (seedPage > 0 && FarmButton(w, h, 31, shopCatalog.backIcon, "Предыдущие семена", ref tooltip)) seedPage--;
        if (farmSeeds.Length > (seedPage + 1) * SeedsPerPage && FarmButton(w, h, 32, shopCatalog.nextIcon, "Следующие семена", ref tooltip)) seedPage++;
        FarmDemolitionButton(w, h, SeedMenuDemolitionCell, seedBed, ref tooltip);
    }

    /// <summary>
    /// Puts a small label above each plant showing its remaining time, or the harvest caption once
    /// ripe. Ripe plants that already have a model get no label. Labels are raised by half a cell,
    /// and points off screen, in the top 53 px or over the HUD are skipped.
    /// </summary>
    private void DrawFarmGrowth(float w, float h) {
        var now = crops.Utc;
        foreach (var visual in crops.Plants) {
            var ready = visual.plant.Ready(now);
            if (ready && visual.model) continue;
            var worldPoint = new Vector3(visual.position.x, visual.position.y + visual.cellWidth * .5f, visual.position.z);
            var point = FarmGuiPoint(worldPoint.x, worldPoint.y, worldPoint.z);
            if (point.x < 0 || point.x > w || point.y < 53 || point.y > h - HudHeight) continue;
            var caption = ready ? "Собрать" : FormatFarmTime((long)Math.Ceiling(visual.plant.readyAt - now));
            // Captions longer than 5 characters get a 66 px label and shorter ones get 32 px.
            var labelWidth = caption.Length > 5 ? 66f : 32f;
            var rect = new Rect(point.x - labelWidth * .5f, point.y - 18, labelWidth, 18);
            Windows.Panel(rect);
            hud.Text(rect, caption, 13, WowWindowKit.Gold, align: TextAnchor.MiddleCenter);
        }
    }

    /// <summary>
    /// Opens the warehouse on its list with scroll reset and no sale, and sets inputResumeFrame to
    /// the next frame.
    /// </summary>
    private void OpenFarmStock() { farmStockOpen = true; saleSeed = null; farmStockScroll = Vector2.zero; inputResumeFrame = Time.frameCount + 1; }
    /// <summary>
    /// Closes in two steps: the first call leaves the sale dialog, and the next one closes the
    /// window.
    /// </summary>
    private void CloseFarmStock() {
        if (saleSeed != null) CloseFarmSale(); else farmStockOpen = false;
        inputResumeFrame = Time.frameCount + 1;
    }

    /// <summary>
    /// Both meters sit at fixed offsets from the right edge. OverFarmMeters hit-tests the pair.
    /// </summary>
    private static Rect FarmStockMeter(float w) => new Rect(w - 198, 48, 190, 35);
    private static Rect FarmResidentMeter(float w) => new Rect(w - 198, 87, 190, 33);
    private static bool OverFarmMeters(Vector2 pointer, float w)
        => FarmStockMeter(w).Contains(pointer) || FarmResidentMeter(w).Contains(pointer);

    private void DrawFarmMeters(float w) {
        if (hud.MenuButton(FarmStockMeter(w), string.Format("Склад: {0}/{1}", occupiedStockSlots, storageCapacity), ui))
            OpenFarmStock();
        hud.FarmResidents(FarmResidentMeter(w), totalResidents);
    }

    /// <summary>
    /// The body is the sale dialog, an empty-stock label or the slot list, in that priority. Mouse
    /// and scroll events are consumed afterwards, so they do not reach anything behind the window.
    /// </summary>
    private void DrawFarmStock(float w, float h) {
        var r = DraggableWindow("farm-stock", new Rect((w - 568) * .5f, (h - 368) * .5f, 568, 368), 64f, 66f);
        Windows.Window(r, "Склад фермы", WowWindowKit.Seal.Trade);
        if (Windows.Close(r)) CloseFarmStock();
        var summary = new Rect(r.x + 20, r.y + 69, r.width - 40, 33);
        Windows.Panel(summary); ui.Label(summary, string.Format("Занято {0} из {1} ячеек", occupiedStockSlots, storageCapacity), 18, WowWindowKit.Secondary, align: TextAnchor.MiddleCenter);
        if (saleSeed != null) DrawFarmSale(r);
        else if (farmStock.Length == 0) ui.Label(new Rect(r.x + 24, r.y + 125, r.width - 48, 36), "Склад пуст", 20, WowWindowKit.Cream, align: TextAnchor.MiddleCenter);
        else DrawFarmStockSlots(new Rect(summary.x, r.y + 111, summary.width, r.height - 135));
        var e = Event.current; if (e.isMouse || e.type == EventType.ScrollWheel) e.Use();
    }

    /// <summary>
    /// Each stock entry fills entry.Slots rows, each 53 px (a 49 px row plus a gap), and only
    /// visible rows are drawn. For example, scroll 120 with height 200 gives firstSlot 2 and
    /// lastExclusive ceil(320/53)=7, so rows 2 to 6 are drawn. The start value runs across entries
    /// to give each entry its first row.
    /// </summary>
    private void DrawFarmStockSlots(Rect list) {
        var occupiedArea = occupiedStockSlots * 53f;
        var contentWidth = list.width;
        // Space for the scrollbar is reserved only when the rows are taller than the list.
        if (occupiedArea > list.height) contentWidth -= GUI.skin.verticalScrollbar.fixedWidth + GUI.skin.verticalScrollbar.margin.horizontal;
        // Clamped before drawing, so a shrunken stock cannot leave the view scrolled past its end.
        farmStockScroll.y = Mathf.Clamp(farmStockScroll.y, 0, Mathf.Max(0, occupiedArea - list.height));
        farmStockScroll = GUI.BeginScrollView(list, farmStockScroll, new Rect(0, 0, contentWidth, occupiedArea), GUIStyle.none, GUI.skin.verticalScrollbar);
        var firstSlot = (long)(farmStockScroll.y / 53); var lastExclusive = (long)Math.Ceiling((farmStockScroll.y + list.height) / 53);
        long start = 0;
        foreach (var entry in farmStock) {
            if (start >= lastExclusive) break;
            var end = start + entry.Slots; var icon = FarmGoodsIcon(entry.seedId);
            var canSell = FarmGoodsPrice(entry.seedId) > 0;
            // Draws only the overlap of this entry's rows [start, end) with the visible rows.
            for (var slot = Math.Max(firstSlot, start); slot < Math.Min(lastExclusive, end); slot++) {
                // The stack index counts from the entry's own first row, which is the index
                // StackQuantity and the sale dialog use.
                var stackIndex = slot - start;
                var quantity = entry.StackQuantity(stackIndex); var row = new Rect(0, slot * 53f, contentWidth, 49);
                Windows.Panel(row); GUI.DrawTexture(new Rect(6, row.y + 6, 37, 37), icon);
                var title = new Rect(49, row.y, row.width - 274, row.height);
                ui.Label(title, entry.title, 17, WowWindowKit.Cream, align: TextAnchor.MiddleLeft);
                hud.Text(new Rect(row.xMax - 222, row.y, 64, row.height), string.Format("{0}/20", quantity), 17, WowWindowKit.Gold, align: TextAnchor.MiddleCenter);
                if (Windows.Button(new Rect(row.xMax - 148, row.y + 5, 142, 39), "Продать", false, canSell, 17)) {
                    // Opens the sale dialog for this stack with an amount of 1 and asks for
                    // keyboard focus.
                    saleSeed = entry.seedId; saleStackIndex = stackIndex; saleAmount = "1"; focusSaleAmount = true;
                }
            }
            start = end;
        }
        GUI.EndScrollView();
    }

    /// <summary>
    /// Looks the stack up again every frame, so a stock update is reflected at once. An empty stack
    /// or a zero price shows only a notice and a back button.
    /// </summary>
    private void DrawFarmSale(Rect window) {
        var stored = Array.Find(farmStock, crop => crop.seedId == saleSeed);
        var available = stored?.StackQuantity(saleStackIndex) ?? 0;
        var price = FarmGoodsPrice(saleSeed); var center = window.center.x;
        if (available == 0 || price == 0) {
            ui.Label(new Rect(window.x + 24, window.y + 120, window.width - 48, 62),
                "Продажа из этой ячейки недоступна.", 19, WowWindowKit.Cream, align: TextAnchor.MiddleCenter);
            if (Windows.Button(new Rect(center - 97, window.yMax - 76, 194, 44), "Назад", false, true, 17)) CloseFarmSale();
            return;
        }
        ui.Label(new Rect(window.x + 24, window.y + 112, window.width - 48, 36), stored.title, 22, WowWindowKit.Cream, true, TextAnchor.MiddleCenter);
        hud.Image(new Rect(center - 92, window.y + 150, 22, 22), "gold"); ui.Label(new Rect(center - 62, window.y + 147, 160, 29), price + " за единицу", 18, WowWindowKit.Gold, align: TextAnchor.MiddleLeft);
        var field = new Rect(center - 57, window.y + 194, 114, 42);
        ui.Label(new Rect(center - 233, field.y, 169, field.height), string.Format("Количество (1–{0})", available), 18, WowWindowKit.Cream, align: TextAnchor.MiddleRight);
        saleAmount = Windows.Field(field, saleAmount, FarmSaleField, 8);
        // Focus is applied once, during Repaint, after the field has been drawn.
        if (focusSaleAmount && Event.current.type == EventType.Repaint) { GUI.FocusControl(FarmSaleField); focusSaleAmount = false; }
        if (Windows.Button(new Rect(field.xMax + 10, field.y, 92, field.height), "Макс.", false, true, 17)) saleAmount = available.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // NumberStyles.None accepts digits only, with no sign or spaces. The value must lie
        // between 1 and the stack quantity, so with 7 available, "9" or "0" is rejected and the
        // sell button is disabled.
        var parsed = int.TryParse(saleAmount, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var quantity) && quantity >= 1 && quantity <= available;
        // The total is multiplied in long, so large quantities times price cannot overflow int.
        var total = parsed ? string.Format("Итого: {0}", (long)quantity * price) : string.Format("Введите число от 1 до {0}.", available);
        ui.Label(new Rect(window.x + 24, window.y + 243, window.width - 48, 34), total, 18, parsed ? WowWindowKit.Gold : WowWindowKit.Secondary, align: TextAnchor.MiddleCenter);
        if (Windows.Button(new Rect(center - 207, window.yMax - 76, 194, 44), "Отмена", false, true, 17)) { CloseFarmSale(); return; }
        // Sends the seed, stack index and quantity, then returns to the stock list.
        if (Windows.Button(new Rect(center + 13, window.yMax - 76, 194, 44), "Продать", false, parsed, 17)) { FarmSend("farm_sell_crop", 0, 0, null, saleSeed, 0, -1, null, saleStackIndex, quantity); CloseFarmSale(); }
    }

    /// <summary>
    /// Drops keyboard focus only when the sale field holds it, so no other control loses focus.
    /// </summary>
    private void CloseFarmSale() { saleSeed = null; focusSaleAmount = false; if (GUI.GetNameOfFocusedControl() == FarmSaleField) GUIUtility.keyboardControl = 0; }

    /// <summary>
    /// Converts a rect in bottom-HUD layout into screen GUI units. The layout is centred on x 960
    /// and anchored to ConsoleHeight at the bottom, and is scaled by BottomScale over UiScale. A
    /// rect at x 960 lands at the screen's horizontal centre.
    /// </summary>
    private Rect FarmGuideHudRect(Rect rect) {
        var scale = BottomScale / UiScale;
        return new Rect((rect.x - 960) * scale + Screen.width / UiScale * .5f, (rect.y - ConsoleHeight) * scale + Screen.height / UiScale,
            rect.width * scale, rect.height * scale);
    }

    /// <summary>
    /// The cue's marker is the bottom-panel cell with the given index.
    /// </summary>
    private OnlineWorld.FarmGuideCue GuideButton(string title, string instruction, int slot) =>
        new OnlineWorld.FarmGuideCue(title, instruction, FarmGuideHudRect(WarcraftHudSkin.FarmCell(ConsoleWidth, ConsoleHeight, slot)), null);

    /// <summary>
    /// When no marker is given, a 26 px square is centred on the point's screen projection. The
    /// world point travels with the cue.
    /// </summary>
    private OnlineWorld.FarmGuideCue GuideWorld(string title, string instruction, Vector3 point, Rect marker = default(Rect)) {
        if (marker.width == 0) { var gui = FarmGuiPoint(point.x, point.y, point.z); marker = new Rect(gui.x - 13, gui.y - 13, 26, 26); }
        return new OnlineWorld.FarmGuideCue(title, instruction, marker, new Vector3?(point));
    }
    /// <summary>
    /// Targets the cheapest plot offer, and breaks a price tie with the lower number. The checks
    /// run in order: no plots left, a plot already selected (confirm when it is the target and
    /// nothing is being placed, otherwise decline), placement in progress, too little gold, and
    /// finally a pointer at the plot's price marker.
    /// </summary>
    private OnlineWorld.FarmGuideCue GuideLand() {
        Obvera.Dedicated.FarmPlotOffer next = null;
        foreach (var plot in farmPlots) if (next == null || plot.gold < next.gold || (plot.gold == next.gold && plot.number < next.number)) next = plot;
        if (next == null) return new OnlineWorld.FarmGuideCue("Земля у дороги", "Для следующей постройки нужен свободный участок.", new Rect(), null);
        if (selectedFarmPlot != null) {
            if (placing == null && selectedFarmPlot.id == next.id)
                return new OnlineWorld.FarmGuideCue("Земля у дороги", string.Format("Нажми «Да», чтобы купить участок №{0} за {1} монет.", next.number, next.gold), guideConfirm, null);
            return new OnlineWorld.FarmGuideCue("Земля у дороги", string.Format("Нажми «Нет» и выбери участок №{0} за {1} монет.", next.number, next.gold), guideDecline, null);
        }
        if (placing != null) return GuideButton("Земля у дороги", "Нажми «Назад», чтобы выбрать землю.", 0);
        if (farmGold < next.gold) return new OnlineWorld.FarmGuideCue("Земля у дороги", string.Format("Для участка №{0} нужно {1} монет. Награду за вход можно забрать в журнале.", next.number, next.gold), new Rect(), null);
        // Progress is shown only until two plots are owned.
        var progress = ownedFarmPlots.Length < 2 ? string.Format(" Куплено {0} из 2.", ownedFarmPlots.Length) : "";
        return GuideWorld("Земля у дороги", string.Format("Нажми на цену участка №{0} · {1} монет.{2}", next.number, next.gold, progress), new Vector3(next.x, 0, next.z), FarmMarkerRect(next));
    }
    /// <summary>
    /// Guides toward the given first field or house. Confirmation dialogs come first, then a lack
    /// of space hands over to GuideLand, then gold is checked. During placement the guide points at
    /// the first free slot. Otherwise it walks the player through the shop menus to the offer.
    /// </summary>
    private OnlineWorld.FarmGuideCue GuideBuild(Obvera.Dedicated.FarmBuildingOffer offer) {
        if (offer == null) return new OnlineWorld.FarmGuideCue("Первые постройки", "Проверь доступные постройки в магазине фермы.", new Rect(), null);
        bool field = offer.IsField; var title = field ? "Первая грядка" : "Дом для первых жителей";
        if (selectedFarmPlot != null) {
            if (field && placing?.id == offer.id && FarmPurchasesGuided) return new OnlineWorld.FarmGuideCue(title, "Нажми «Да», чтобы разбить грядку и получить 2-й уровень фермы.", guideConfirm, null);
            // A dialog open for anything other than this offer is declined first.
            if (placing?.id != offer.id) return new OnlineWorld.FarmGuideCue(title, "Нажми «Нет», чтобы вернуться к постройке.", guideDecline, null);
            return new OnlineWorld.FarmGuideCue(title, "Нажми «Да», чтобы поставить «" + offer.title + "».", guideConfirm, null);
        }
        if (field ? !fieldSpace : !houseSpace) return GuideLand();
        if (farmGold < offer.gold) return new OnlineWorld.FarmGuideCue(title, string.Format("Для «{0}» нужно {1} монет. Пополни кошелёк продажей со склада или наградой за вход.", offer.title, offer.gold), new Rect(), null);
        if (placing?.id == offer.id) {
            foreach (var plot in ownedFarmPlots)
                for (var slot = 0; slot < (field ? Obvera.Dedicated.FarmPlotOffer.FieldCapacity : 1); slot++)
                    if (plot.Available(farmBuildings, field, slot)) {
                        var slotX = plot.PlacedX(field, slot);
                        var slotZ = plot.PlacedZ(field, slot);
                        return GuideWorld(title, field ? "Нажми на свободную ячейку, чтобы разбить грядку." : "Нажми внутри подсвеченного участка, чтобы поставить дом.", new Vector3(slotX, Height(slotX, slotZ), slotZ));
                    }
        }
        // Reached also when placing this offer finds no free slot, and then it points at back.
        if (placing != null || selectedFarmBuilding != null || seedBed != null) return GuideButton(title, "Нажми «Назад», чтобы вернуться к магазину.", 0);
        if (farmMenu == FarmMenu.Closed) return GuideButton(title, "Открой магазин в нижней панели.", 0);
        if (farmMenu == FarmMenu.Shop) return GuideButton(title, field ? "Открой раздел «Фермерство»." : "Открой раздел «Жильё».", field ? 1 : 2);
        if (farmMenu != (field ? FarmMenu.Farming : FarmMenu.Housing)) return GuideButton(title, "Нажми «Назад», чтобы выбрать нужный раздел.", 0);
        if (guideOfferSlots.TryGetValue(offer.id, out var slotIndex))
            return GuideButton(title, string.Format("Выбери «{0}» за {1} монет.", offer.title, offer.gold), slotIndex);
        // When the offer is not on the current page, the guide points at previous if housePage is
        // past the first page, otherwise at next.
        return GuideButton(title, "Перелистни список построек.", housePage > 0 ? 31 : 32);
    }

    private OnlineWorld.FarmGuideCue GuideConstruction(Obvera.Dedicated.FarmBuilding building) {
        var title = building.IsField ? "Подготовка грядки" : "Строительство дома";
        // Remaining time is rounded up and never goes below zero.
        var time = FormatFarmTime((long)Math.Max(0, Math.Ceiling(building.finishesAt - crops.Utc)));
        var text = "До готовности " + time + ". Строительство продолжится, если выйти с фермы.";
        // Without a timer anchor for the plot, the cue has no marker.
        return settlement.TryGetTimerAnchor(building.plotId, out var anchor)
            ? GuideWorld(title, text, anchor) : new OnlineWorld.FarmGuideCue(title, text, new Rect(), null);
    }

    /// <summary>
    /// Uses the same plot and bed-slot match as SeedsInSelectedBed, but for any given building.
    /// </summary>
    private int GuideBedCount(Obvera.Dedicated.FarmBuilding building) {
        var count = 0;
        foreach (var plant in farmPlants)
            if (plant.plotId == building.plotId && plant.bedSlot == building.slot) count++;
        return count;
    }
}
}
