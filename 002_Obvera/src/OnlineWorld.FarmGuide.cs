/*
 * Drives the farm tutorial and the selected-building panel of the OnlineWorld component.
 * CurrentFarmGuide picks one step on every repaint. In purchase mode it walks through closing the
 * book, buying land, waiting for residents and building; otherwise it guides the first order
 * through land, a bed, sowing (GuideSow), harvesting (GuideCrops) and handing goods to the wagon
 * (GuideDelivery). DrawFarmGuide shows the chosen FarmGuideCue, and DrawFarmBuildingActions and
 * the demolition confirmation turn clicks into farm_collect, farm_produce, farm_upgrade and
 * farm_demolish requests through FarmSend. ApplyFarmShop replaces the shop and building arrays
 * from a server message and recomputes the totals derived from them, while ResetFarmShop clears
 * that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Obvera.Dedicated;

namespace Obvera
{
    public partial class OnlineWorld : MonoBehaviour
    {
        /// <summary>
        /// Returns the next sowing sub-step for bed, checked in order: enough gold for one seed,
        /// leaving placement mode, opening this bed, paging the seed list, then tapping the seed.
        /// The bed is matched by plotId and slot rather than by reference, because ApplyFarmShop
        /// replaces the FarmBuilding instances. If the settlement has no bounds for the bed, the
        /// cue has no target.
        /// </summary>
        FarmGuideCue GuideSow(FarmSeedOffer seed, long missing, FarmBuilding bed)
        {
            if (farmGold < seed.gold) return new FarmGuideCue("Посев для повозки",
                $"Одно семя стоит {seed.gold} монет. Пополни кошелёк продажей со склада или наградой за вход.", default, null);
            if (placing != null) return GuideButton("Посев для повозки", "Отмени размещение, чтобы выбрать грядку.", 0);
            if (seedBed == null || seedBed.plotId != bed.plotId || seedBed.slot != bed.slot)
            {
                Bounds actual;
                if (!settlement.TryGetBounds(bed, out actual))
                    return new FarmGuideCue("Посев для повозки",
                        "Нажми ЛКМ на грядку, чтобы открыть семена в нижней панели.", default, null);
                return GuideWorld("Посев для повозки", "Нажми ЛКМ на грядку, чтобы открыть семена в нижней панели.",
                    actual.center, default);
            }
            // Worked example: if SeedsPerPage were 6 and the seed sat at index 8, page is 1 and
            // the seed button is slot 1 + 8 % 6 = 3. When the page differs, slot 31 is pointed at
            // for an earlier page and 32 for a later one.
            int index = System.Array.IndexOf(farmSeeds, seed), page = index / SeedsPerPage;
            if (page != seedPage) return GuideButton("Посев для повозки", $"Перелистни список до семян «{seed.title}».",
                page < seedPage ? 31 : 32);
            return GuideButton("Посев для повозки",
                $"Нажимай «{seed.title}» по одному семени. Осталось посадить {missing}.", 1 + index % SeedsPerPage);
        }

        /// <summary>
        /// Chooses between sowing and harvesting for one order line. neededPlants starts at the
        /// shortfall in stock and drops by one for each plant of the required seed already growing,
        /// so it counts the plants still to sow. For example, quantity 5, stored 1 and three
        /// matching plants leave 1 to sow. Sowing wins only while no matching plant is ripe.
        /// </summary>
        FarmGuideCue GuideCrops(FarmOrderLine line, long stored)
        {
            var seed = System.Array.Find(farmSeeds, s => s.id == line.itemId);
            if (seed == null) return new FarmGuideCue("Заказ повозки", "Нужный товар указан в журнале фермы.", default, null);
            long neededPlants = line.quantity - stored;
            FarmCropView.PlantVisual matching = null, other = null;
            // Keeps the soonest-ripening plant of the required seed and, separately, the
            // soonest-ripening plant of any other seed.
            foreach (var visual in crops.Plants)
                if (visual.plant.seedId == seed.id)
                {
                    neededPlants--;
                    if (matching == null || visual.plant.readyAt < matching.plant.readyAt) matching = visual;
                }
                else if (other == null || visual.plant.readyAt < other.plant.readyAt) other = visual;
            if (neededPlants > 0 && (matching == null || !matching.ready))
            {
                FarmBuilding emptyBed = null;
                // Takes the first finished field with fewer than four counted plants, but prefers
                // the bed already open in the seed panel (seedBed), so the cue does not jump to
                // another bed in the middle of sowing.
                foreach (var building in farmBuildings)
                    if (building.IsField && building.Ready(crops.Utc) && GuideBedCount(building) < FarmPlant.SlotsPerBed)
                    {
                        if (emptyBed == null) emptyBed = building;
                        if (seedBed?.plotId == building.plotId && seedBed.slot == building.slot)
                        { emptyBed = building; break; }
                    }
                if (emptyBed != null) return GuideSow(seed, neededPlants, emptyBed);
            }
            // When sowing is done or no bed is free, falls back to the nearest-ripening plant of
            // any seed, so that harvesting it frees a bed.
            matching = matching ?? other;
            if (matching == null) return new FarmGuideCue("Посев", "Выбери свободную грядку.", default, null);
            if (placing != null) return GuideButton("Урожай", "Отмени размещение, чтобы собрать урожай.", 0);
            if (!matching.ready)
            {
                // Time left is rounded up to whole seconds and clamped at zero before formatting.
                var remaining = FormatFarmTime((long)Math.Max(0, Math.Ceiling(matching.plant.readyAt - crops.Utc)));
                return GuideWorld("Созревание", $"«{matching.plant.title}» созреет через {remaining}. Урожай растёт и в твоё отсутствие.",
                    matching.position, default);
            }
            var stock = System.Array.Find(farmStock, i => i.seedId == matching.plant.seedId);
            // Harvesting is blocked when occupied slots already exceed capacity. At exactly full
            // capacity it is blocked only if the stack for this seed holds a multiple of 20,
            // counting zero or no stack. For example, 40 blocks and 41 does not, so the check
            // treats every 20th item as needing a new slot.
            if (occupiedStockSlots > storageCapacity || (occupiedStockSlots == storageCapacity && (stock?.count ?? 0) % FarmStoredCrop.StackSize == 0))
                return new FarmGuideCue("Склад заполнен", "Открой склад и освободи ячейку для урожая.",
                    FarmStockMeter(Screen.width / UiScale), null);
            var action = matching.plant.seedId == seed.id
                ? $"Нажми на спелое растение серпом. На складе {stored} из {line.quantity}."
                : "Собери спелое растение, чтобы освободить грядку для заказа.";
            return GuideWorld("Сбор урожая", action, matching.bounds.center, default);
        }

        /// <summary>
        /// Steps run in a fixed order: leave placement, open the book at the wagon marker, switch
        /// to the wagon tab, wait for wagonArrivesAt, then either walk up to the wagon or hand the
        /// goods over, depending on guideNearWagon.
        /// </summary>
        FarmGuideCue GuideDelivery()
        {
            if (placing != null) return GuideButton("Первый заказ", "Отмени размещение и открой повозку.", 0);
            if (!FarmBookOpen) return GuideWorld("Первый заказ", "Открой повозку у дороги. Урожай уже лежит на складе.",
                farmWagon.StopPosition, WagonMarkerRect());
            if (farmPage != FarmPage.Wagon) return new FarmGuideCue("Первый заказ", "Открой вкладку «Повозка».", guideWagonTab, null);
            if (crops.Utc < farmActivities.wagonArrivesAt) return new FarmGuideCue("Первый заказ", "Дождись остановки повозки.", default, null);
            return new FarmGuideCue("Первый заказ", guideNearWagon
                ? "Нажми «Передать со склада», чтобы получить награду."
                : "Нажми «Подойти к повозке». Когда герой подойдёт, передай заказ.", guideWagonAction, null);
        }

        FarmGuideCue CurrentFarmGuide()
        {
            // Purchase mode checks, in order: close the book, finish the pending land purchase
            // (guidePlotId), show a construction site with residents while population is below the
            // offer's requirement, then build the offer.
            if (FarmPurchasesGuided)
            {
                if (FarmBookOpen) return GuideCloseBook();
                if (!string.IsNullOrEmpty(guidePlotId)) return GuideLand();
                var offer = Array.Find(shopOffers, o => o.id == guideBuildingId);
                if (offer != null && totalResidents < offer.requiredPopulation)
                {
                    var site = Array.Find(constructionSites, b => b.residents > 0);
                    if (site != null) return GuideConstruction(site);
                }
                return GuideBuild(offer);
            }
            // Finds the first order line whose stock is short. Because the loop breaks there,
            // stored holds that line's count. When every line is met and no plot confirmation is
            // open, the delivery step is next.
            FarmOrderLine blocking = null;
            long stored = 0;
            foreach (var line in farmActivities.order.goods)
            {
                stored = Array.Find(farmStock, s => s.seedId == line.itemId)?.count ?? 0;
                if (stored < line.quantity) { blocking = line; break; }
            }
            if (blocking == null && selectedFarmPlot == null) return GuideDelivery();
            if (FarmBookOpen) return GuideCloseBook();
            // With fewer than two owned plots, the player is sent to buy land first.
            if (ownedFarmPlots.Length < 2) return GuideLand();
            // Prefers a finished field; otherwise takes a field still under construction, which is
            // shown as a construction step.
            var bed = Array.Find(farmBuildings, b => b.IsField && b.Ready(crops.Utc)) ??
                Array.Find(farmBuildings, b => b.IsField);
            if (bed == null)
            {
                var fieldOffer = Array.Find(shopOffers, o => o.IsField);
                // Without a field, a residential building comes first when population is below the
                // field offer's requirement or no building has residents. An unfinished
                // residential building is shown instead of buying another one. The fallback offer
                // is the one with id "house", or else any residential offer unlocked at farmLevel.
                if (totalResidents < (fieldOffer?.requiredPopulation ?? 0) || !Array.Exists(farmBuildings, b => b.residents > 0))
                {
                    var building = Array.Find(farmBuildings, b => b.residents > 0 && !b.Ready(crops.Utc));
                    if (building != null) return selectedFarmPlot == null
                        ? GuideConstruction(building)
                        : new FarmGuideCue("Строительство дома", "Закрой подтверждение, чтобы увидеть стройку.",
                            guideDecline, null);
                    return GuideBuild(Array.Find(shopOffers, o => o.id == "house") ??
                        Array.Find(shopOffers, o => o.residents > 0 && o.level <= farmLevel));
                }
                return GuideBuild(fieldOffer);
            }
            if (selectedFarmPlot != null) return new FarmGuideCue("Первый заказ", "Закрой подтверждение, чтобы вернуться к грядке.", guideDecline, null);
            if (!bed.Ready(crops.Utc)) return GuideConstruction(bed);
            return GuideCrops(blocking, stored);
        }

        /// <summary>
        /// The close-button target is a 30-pixel square, 46 px from the right edge and 19 px below
        /// the top of guideBookWindow.
        /// </summary>
        FarmGuideCue GuideCloseBook() => new FarmGuideCue("Первый заказ",
            "Закрой журнал, чтобы продолжить обучение на ферме.", new Rect(
                guideBookWindow.xMax - 46, guideBookWindow.y + 19, 30, 30), null);

        void DrawFarmGuide(float w, float h)
        {
            // Drawn only on Repaint and only while an order exists. It hides after the first
            // delivery unless purchases are still guided, and it also hides behind the stock
            // window, the menu, party invites, chat typing, or blocked input unless a plot
            // confirmation or the book is open.
            if (Event.current.type != EventType.Repaint || farmActivities?.order?.goods == null ||
                (!FarmPurchasesGuided && farmActivities.firstDeliveryCompleted) || !farmWagon || !crops || farmStockOpen || menuOpen ||
                PartyInvitePrompt || chatTyping || (InputBlocked && selectedFarmPlot == null && !FarmBookOpen)) return;
            var cue = CurrentFarmGuide();
            var actionRect = cue.target;
            string text = cue.instruction;
            if (cue.world is Vector3 world)
            {
                // Keep a usable on-screen action instead of telling the player to follow an unreachable point.
                if (actionRect.center.x < 10 || actionRect.center.x > w - 10 || actionRect.center.y < 55 ||
                    actionRect.center.y > h - HudHeight || OverChat(actionRect.center, w, h) || OverParty(actionRect.center))
                {
                    // Projects the world point onto the minimap and targets a 14-pixel square
                    // around it.
                    var mapPoint = MinimapPoint(MapRect(ConsoleWidth, ConsoleHeight), world);
                    actionRect = FarmGuideHudRect(new Rect(mapPoint.x - 7, mapPoint.y - 7, 14, 14));
                    text = "Нажми на отмеченную точку миникарты, чтобы увидеть цель.";
                }
            }
            var card = new Rect(16, 60, 420, 104);
            // The card normally sits top-left; if it would cover the target it is centred
            // horizontally. For example, w 1280 gives x 430.
            if (card.Overlaps(actionRect)) card.x = w * .5f - card.width * .5f;
            Windows.Guide(card, actionRect, w, cue.title, text);
        }

        /// <summary>
        /// Finds the same building again in the new array by plot, slot and PlacementId. It returns
        /// null when the building is gone, which closes the selection or the demolition dialog.
        /// </summary>
        FarmBuilding FindPlaced(FarmBuilding previous)
        {
            if (previous == null) return null;
            return Array.Find(farmBuildings, b => b.plotId == previous.plotId && b.slot == previous.slot &&
                b.PlacementId == previous.PlacementId);
        }

        Texture2D CategoryIcon(FarmBuildingType type)
        {
            // Falls back to the generic shop icon when the catalog has no entry for the type.
            return shopCatalog.houses.Find(t => t.type == type)?.icon ?? shopCatalog.shopIcon;
        }

        Texture2D FarmGoodsIcon(string id)
        {
            // Icon lookup order is the seed icon, then the producing building's product icon, then
            // that building's icon, then the field icon.
            var building = shopCatalog.houses.Find(t => t.IsProducer && t.production.outputId == id);
            return shopCatalog.seeds.Find(s => s.offer.id == id)?.icon ?? building?.productIcon ??
                building?.icon ?? shopCatalog.fieldIcon;
        }

        int FarmGoodsPrice(string id)
        {
            var seed = Array.Find(farmSeeds, s => s.id == id);
            // Uses the seed's sell price, otherwise the producer output's sell price, otherwise 0.
            return seed?.sellGold ?? Array.Find(shopOffers, t => t.IsProducer && t.production.outputId == id)?.production.sellGold ?? 0;
        }

        string FarmIngredientName(string id)
        {
            // Falls back to the raw id when neither a seed nor a producer output matches.
            return Array.Find(farmSeeds, s => s.id == id)?.title ??
                Array.Find(shopOffers, t => t.IsProducer && t.production.outputId == id)?.production.outputTitle ?? id;
        }

        /// <summary>
        /// Picks one status in priority order: construction, pending batch with countdown, producer
        /// hint, civic bonus, storage size, residents. The civic bonus scales with rank, so a 5%
        /// bonus at rank 3 shows −15%.
        /// </summary>
        string SelectedBuildingSummary()
        {
            var building = selectedFarmBuilding;
            if (building == null) return "";
            var template = Array.Find(shopOffers, o => o.id == building.templateId);
            if (template == null) return building.templateId;
            string header = template.title + (template.decorative ? "" : " · ур. " + building.Rank);
            if (!building.Ready(crops.Utc)) return header + " · строительство";
            if (building.outputCount > 0)
            {
                double remaining = building.productAt - crops.Utc;
                return header + " · " + building.outputTitle + " × " + building.outputCount +
                    " · " + (remaining > 0 ? FormatFarmTime((long)Math.Ceiling(remaining)) : "Готово к сбору");
            }
            if (template.IsProducer) return header + " · выберите продукцию внизу";
            if (template.civicBonus > 0) return header + " · время производства −" + (template.civicBonus * building.Rank) + "%";
            if (building.storageCapacity > 0) return header + " · " + building.storageCapacity + " ячеек";
            return header + (building.residents > 0 ? " · " + building.residents + " жителей" : "");
        }

        /// <summary>
        /// Returns false only when no building is selected, so the caller can draw its own cells.
        /// Slot 0 is back, 3 is demolish, 1 is the main action and 2 is upgrade. Demolition is
        /// offered even while the building is under construction or its template is unknown.
        /// </summary>
        bool DrawFarmBuildingActions(float w, float h, ref string tooltip)
        {
            var building = selectedFarmBuilding;
            var template = building == null ? null : Array.Find(shopOffers, o => o.id == building.templateId);
            if (building == null) return false;
            if (FarmButton(w, h, 0, shopCatalog.backIcon, "Назад", ref tooltip))
            { selectedFarmBuilding = null; return true; }
            FarmDemolitionButton(w, h, 3, building, ref tooltip);
            if (template == null || !building.Ready(crops.Utc)) return true;
            if (building.outputCount > 0)
            {
                // Collecting stays disabled until productAt has passed.
                bool ready = building.productAt <= crops.Utc;
                if (FarmButton(w, h, 1, FarmGoodsIcon(building.outputId),
                    SelectedBuildingSummary() + "\nЗабрать на склад", ref tooltip, ready))
                    FarmSend("farm_collect", 0, 0, building.plotId, null, 0, -1, building.PlacementId);
            }
            else if (template.IsProducer && template.production.UsesIngredients)
            {
                var recipe = template.production;
                // Ingredient need scales with rank; for example, inputCount 2 at rank 3 needs 6.
                int needed = recipe.inputCount * building.Rank;
                long available = Array.Find(farmStock, i => i.seedId == recipe.inputId)?.count ?? 0;
                string text = $"Изготовить: {recipe.outputTitle} × {building.Rank}\n{FarmIngredientName(recipe.inputId)}: {available}/{needed}" +
                    $"\nБазовое время: {FormatFarmTime(recipe.seconds)}";
                if (FarmButton(w, h, 1, FarmGoodsIcon(recipe.outputId), text, ref tooltip, available >= needed))
                    FarmSend("farm_produce", 0, 0, building.plotId, null, 0, -1, building.PlacementId);
            }
            else if (building.storageCapacity > 0 && FarmButton(w, h, 1, shopCatalog.storageIcon,
                "Открыть склад", ref tooltip)) OpenFarmStock();
            if (template.decorative) return true;
            // Rank is capped at 3. The required farm level is template.level plus current rank, so
            // template level 2 at rank 1 needs farm level 3.
            bool canUpgrade = building.Rank < FarmBuilding.MaxRank;
            long upgradeGold = template.UpgradeGold(building.Rank);
            long upgradeLevel = template.level + building.Rank;
            // The resident preview adds residents / Rank using integer division, so 12 residents
            // at rank 2 preview 18.
            string upgradeText = building.residents > 0 ? $"Жители: {building.residents} → {building.residents + building.residents / building.Rank}" :
                building.storageCapacity > 0 ? $"Места: {building.storageCapacity} → {Obvera.Dedicated.FarmBuilding.UpgradedStorage(building.storageCapacity)}" :
                template.civicBonus > 0 ? $"Ускорение: {template.civicBonus * building.Rank}% → {template.civicBonus * (building.Rank + 1)}%" :
                $"Следующая партия: {building.Rank} → {building.Rank + 1}";
            string hint = canUpgrade ? $"Улучшить до ур. {building.Rank + 1} · {upgradeGold} монет\n" +
                $"Нужен уровень фермы {upgradeLevel}\n{upgradeText}" : "Максимальный уровень здания";
            // Upgrading is also locked while purchases are guided, and the hint still shows on
            // hover.
            if (FarmButton(w, h, 2, shopCatalog.nextIcon, hint, ref tooltip,
                !FarmPurchasesGuided && canUpgrade && farmLevel >= upgradeLevel && farmGold >= upgradeGold))
                FarmSend("farm_upgrade", 0, 0, building.plotId, null, 0, -1, building.PlacementId, -1, building.Rank);
            return true;
        }

        void FarmDemolitionButton(float w, float h, int slot, FarmBuilding building, ref string tooltip)
        {
            // The icon is loaded the first time it is needed and then reused.
            if (!demolitionIcon) demolitionIcon = Resources.Load<Texture2D>("UI/WowWindows/Close");
            if (!FarmButton(w, h, slot, demolitionIcon,
                building.IsField ? "Убрать грядку" : "Снести постройку", ref tooltip, !FarmPurchasesGuided)) return;
            // Starts the dialog with its scroll reset and its saved window offset dropped, and
            // pushes inputResumeFrame to the next frame.
            demolitionTarget = building; demolitionScroll = Vector2.zero;
            windowOffsets.Remove("farm-demolish"); inputResumeFrame = Time.frameCount + 1;
        }

        void DrawFarmDemolition(float w, float h)
        {
            var target = demolitionTarget;
            string title = target.IsField ? "Грядка" :
                Array.Find(shopOffers, o => o.id == target.templateId)?.title ?? target.templateId;
            string detail = "Монеты за строительство не возвращаются.";
            if (target.residents > 0) detail += $"\nЖителей станет меньше на {target.residents}.";
            if (target.storageCapacity > 0) detail += $"\nВместимость этого склада — {target.storageCapacity} ячеек.";
            if (target.outputCount > 0) detail += $"\nТекущая партия «{target.outputTitle}» × {target.outputCount} будет потеряна.";
            if (target.IsField && Array.Exists(farmPlants, p => p.plotId == target.plotId && p.bedSlot == target.slot))
                detail += "\nПосадки и несобранный урожай на этой грядке будут потеряны.";
            // FarmConfirmation returns null while the player is undecided, which keeps the dialog
            // open. Any answer closes it, and only true sends farm_demolish with the bed slot.
            bool? confirmed = FarmConfirmation(w, h, "farm-demolish", "Снос · " + title, "Снести «" + title + "»?", detail,
                "Снести", true, ref demolitionScroll, out _, out _);
            if (confirmed == null) return;
            if (confirmed == true)
                FarmSend("farm_demolish", 0, 0, target.plotId, null, 0, target.slot, target.PlacementId);
            CloseFarmDemolition();
        }

        void CloseFarmDemolition()
        { demolitionTarget = null; inputResumeFrame = Time.frameCount + 1; }

        bool CanRotatePlacement => placing != null && !placing.IsField && !placing.IsRoad;

        /// <summary>
        /// Null arrays in the message become empty. Selection and demolition targets are
        /// re-resolved only after farmBuildings is replaced. totalResidents and constructionSites
        /// are recomputed from the new array using crops.Utc. fieldSpace compares each owned plot's
        /// field count with fieldLimit.
        /// </summary>
        void ApplyFarmShop(ServerMessage message)
        {
            shopOffers = message.farmShop ?? Array.Empty<FarmBuildingOffer>();
            farmBuildings = message.farmBuildings ?? Array.Empty<FarmBuilding>();
            selectedFarmBuilding = FindPlaced(selectedFarmBuilding);
            demolitionTarget = FindPlaced(demolitionTarget);
            storageCapacity = message.farmStorageCapacity;
            roadView.SetLayout(message.farmRoads ?? Array.Empty<string>(), message.farmRoadFinishes, ownedFarmPlots);
            totalResidents = farmBuildings.Where(b => b.residents > 0).Sum(b => b.residents);
            constructionSites = Array.FindAll(farmBuildings, b => b.residents > 0 && !b.Ready(crops.Utc));
            fieldLimit = message.farmFieldLimit;
            houseSpace = ownedFarmPlots.Any(p => FarmCropView.HasHouseSlot(farmBuildings, p.id));
            fieldSpace = ownedFarmPlots.Any(p => FarmCropView.HasFieldSlot(
                fieldLimit, farmBuildings.Count(b => b.IsField && b.plotId == p.id)));
            settlement.SetBuildings(shopCatalog, farmBuildings, ownedFarmPlots, message.farmUtc);
        }

        /// <summary>
        /// Also nulls settlement and roadView. CancelFarmPlacement uses both, so it must not run
        /// until they are assigned again. seedBed is left untouched.
        /// </summary>
        void ResetFarmShop()
        {
            selectedFarmBuilding = null; demolitionTarget = null; farmMenu = FarmMenu.Closed;
            placing = null; housePage = 0;
            shopOffers = Array.Empty<FarmBuildingOffer>();
            farmBuildings = Array.Empty<FarmBuilding>();
            constructionSites = Array.Empty<FarmBuilding>();
            houseSpace = fieldSpace = false;
            totalResidents = 0;
            fieldLimit = 0;
            settlement = null;
            roadView = null;
            shopCatalog = null; storageCapacity = 0;
        }

        /// <summary>
        /// Closes one layer per call: building panel, seed bed, placement, a submenu back to the
        /// shop, then the shop itself. Returns false when nothing is open.
        /// </summary>
        bool FarmShopBack()
        {
            if (selectedFarmBuilding != null) { selectedFarmBuilding = null; return true; }
            if (seedBed != null) { seedBed = null; return true; }
            if (placing != null) { CancelFarmPlacement(); return true; }
            if (farmMenu == FarmMenu.Closed) return false;
            farmMenu = farmMenu == FarmMenu.Shop ? FarmMenu.Closed : FarmMenu.Shop;
            housePage = 0; return true;
        }

        void CancelFarmPlacement()
        {
            placing = null;
            roadView.Preview(false, null);
            settlement.ClearPreview();
            farmAppearance.ClearPlacement();
        }

        /// <summary>
        /// Disables GUI only for this cell and then restores the previous state. Disabled cells get
        /// a 56% black overlay, and the tooltip is set on hover even when disabled, so locked
        /// actions still show their requirements.
        /// </summary>
        bool FarmButton(float w, float h, int slot, Texture2D icon, string hint, ref string tooltip, bool enabled = true)
        {
            var rect = WarcraftHudSkin.FarmCell(w, h, slot);
            bool old = GUI.enabled;
            GUI.enabled = old && enabled;
            bool pressed = hud.Command(rect, icon, false);
            GUI.enabled = old;
            if (!enabled) FantasyGui.Fill(rect, new Color(0, 0, 0, .56f));
            if (rect.Contains(Event.current.mousePosition)) tooltip = hint;
            return pressed;
        }

        /// <summary>
        /// Roads list only the price and residential offers add their resident gain. All other
        /// offers list production, speed bonus, required population and any storage slots.
        /// </summary>
        string BuildCost(FarmBuildingOffer offer)
        {
            string text = offer.gold + " золотых монет фермы";
            if (offer.IsRoad) return text;
            if (offer.residents > 0) return text + " · +" + offer.residents + " жителей";
            if (offer.IsProducer) text += " · " + offer.production.outputTitle;
            if (offer.civicBonus > 0) text += " · ускорение труда " + offer.civicBonus + "%";
            return text + " · нужно жителей: " + offer.requiredPopulation +
                (offer.storageCapacity > 0 ? " · мест: +" + offer.storageCapacity : "");
        }
    }
}
