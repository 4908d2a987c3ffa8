/*
 * Applies server snapshots of the player's personal farm and draws the farm's screen-space
 * interface. ApplyFarmState calls SwitchFarm first, which saves or restores the shared world's
 * camera, map and geometry and builds or destroys the farm instance. It then refreshes
 * layout-dependent state only on entry or when a snapshot flags a layout change, and applies
 * wallet, level, walkers and players on every farm snapshot. DrawFarmHud draws world-anchored
 * labels, the top strip, one notice, a tooltip and the modal windows; the plot prompt and the
 * journal route their buttons through FarmSend. The fields inputResumeFrame and farmClockOffset
 * are shared: the first keeps newly opened windows inert for a frame, and the second converts
 * local time into farm time for crops, the wagon and the journal timers.
 */
using System;
using Obvera.Dedicated;
using UnityEngine;

namespace Obvera
{
    public partial class OnlineWorld : MonoBehaviour
	{
        // Применяет состояние персональной фермы; возвращает false, если игрок не на ферме.
		private bool ApplyFarmState(ServerMessage message)
		{
            // SwitchFarm returns true only when this snapshot changes between the world and the
            // farm. On such a change the camera focus snaps to the local player's position, lifted
            // to the terrain height.
            bool switched = SwitchFarm(message.farmVisit);
            if (switched) {
                // Array.Find yields null when the local player is absent from the snapshot, and
                // the focus then stays where it was.
                var local = Array.Find(message.players, player => player.id == LocalId);
                if (local != null)
                    renderedFocus = cameraFocus = new Vector3(local.x, Height(local.x, local.z), local.z);
            }
            // Any switch has already happened above, so a snapshot that leaves the farm restores
            // the world before false is returned.
            if (!FarmActive)
                return false;
            // Снимок несёт время сервера; из него считается смещение часов фермы.
            farmClockOffset = message.farmUtc - Time.realtimeSinceStartupAsDouble;
            // Crops receive the same offset so their growth timers agree with the wagon and the
            // journal.
            crops.ClockOffset = farmClockOffset;
            // Plots, shop, crops and activities are reloaded only on entry or on a flagged layout
            // update; other snapshots keep the previous values.
            if (switched || message.farmLayoutUpdated) {
                // Entry drops any old selection, while a layout update keeps it and checks it
                // against the new offers below.
                if (switched)
                    selectedFarmPlot = null;
                guidePlotId = message.farmGuidePlotId;
                guideBuildingId = message.farmGuideBuildingId;
                // A null list from the server becomes an empty array, so the later Array calls and
                // Length reads stay valid.
                farmPlots = message.farmPlots ?? Array.Empty<FarmPlotOffer>();
                // Under guided purchases only the guide plot stays on offer. For example, offers
                // A, B and C with guidePlotId B leave just B, and an empty guide id leaves no
                // offers.
                if (FarmPurchasesGuided)
                    farmPlots = string.IsNullOrEmpty(guidePlotId)
                        ? Array.Empty<FarmPlotOffer>()
                        : Array.FindAll(farmPlots, p => p.id == guidePlotId);
                // Рост числа участков, построек или дорог сопровождается звуком монеты;
                // при входе на ферму звук не играет.
                var ownedPlotsBefore = ownedFarmPlots.Length;
                ownedFarmPlots = message.ownedFarmPlots ?? Array.Empty<FarmPlotOffer>();
                // The building and road counts are read before ApplyFarmShop and ApplyFarmCrops
                // run, because the comparison below needs the values from before this snapshot.
                var farmBuildingsBefore = farmBuildings.Length;
                var roadsBefore = roadView.BuiltCells.Length;
                ApplyFarmShop(message);
                ApplyFarmCrops(message);
                farmActivities = message.farmActivity;
                // farmActivities may be null here; the journal and marker code check for that
                // before reading it.
                farmWagon.SetState(farmActivities, farmClockOffset);
                // Any single growth plays the sound once per snapshot. For example, going from two
                // owned plots to three triggers it even if buildings and roads are unchanged.
                if (!switched && (ownedFarmPlots.Length > ownedPlotsBefore ||
                    farmBuildings.Length > farmBuildingsBefore ||
                    roadView.BuiltCells.Length > roadsBefore)) {
                    worldAudio.GoldPickup();
                }
                // Owned plots and roads are pushed to the appearance only after the shop and crops
                // have updated the road view.
                farmAppearance.SetOwned(ownedFarmPlots, roadView.BuiltCells, roadView.Junctions);
                // Установка, которую подсказка больше не разрешает, отменяется.
                if (placing != null && !GuideAllowsBuilding(placing.id)) {
                    // The prompt is closed with false, which sends nothing, before the placement
                    // itself is cancelled.
                    if (selectedFarmPlot != null)
                        CloseFarmPlotPrompt(false);
                    CancelFarmPlacement();
                } else if (selectedFarmPlot != null && placing == null &&
                           !Array.Exists(farmPlots, p => p.id == selectedFarmPlot.id)) {
                    // A plot that is no longer on offer loses its open purchase prompt, again
                    // without sending anything.
                    CloseFarmPlotPrompt(false);
                }
                // Zones are recomputed last, after the placement and plot lists have settled.
                UpdateFarmPlacementZones();
            }
            // Wallet, level, walkers and players apply on every farm snapshot, not only on layout
            // updates.
            farmGold = message.farmGold;
            farmDollars = message.farmDollars;
            farmLevel = message.farmLevel;
            settlement.ApplyWalkers(message.farmWalkers);
            ApplyState(message.players);
            return true;
        }
		/// <summary>
		/// Returns false when the requested mode already matches, so repeated snapshots rebuild
		/// nothing. Otherwise it clears world-only state in both directions, then either builds the
		/// farm or tears it down and restores the saved world fields.
		/// </summary>
		private bool SwitchFarm(string visit)
		{
            // Both null and an empty visit string mean leaving the farm.
            bool enter = !string.IsNullOrEmpty(visit);
            if (enter == FarmActive)
                return false;
            farmVisit = visit;
            // The same reset runs in both directions, so targets, mobs, fog, NPCs, dialogs and
            // pending work offers never carry over between the world and the farm.
            SelectTarget(null);
            ClearTraining();
            ClearMobs();
            ClearFog();
            ClearNpcsAndQuests();
            ClearFeedback();
            ApplyVisibility(null);
            aimingSkill = null;
            ApplyHeroVisuals(new ServerMessage());
            awaitingMove = false;
            noticeUntil = 0;
            eventsOpen = heroOpen = menuOpen
                = questBookOpen = professionsOpen = false;
            workPrompt = false;
            pendingWorkOffer = null;
            enteredWorkStation = null;
            if (destination)
                destination.gameObject.SetActive(false);
            // Every actor object is destroyed and the dictionary emptied; the null check skips
            // entries whose object is already gone.
            foreach (var actor in actors.Values)
                if (actor) Destroy(actor.gameObject);
            actors.Clear();
            followPlayer = true;
            if (enter) {
                // Zoom, minimap, map bounds, location and surface are saved before being
                // overwritten, so the leaving branch can restore them exactly.
                farmOriginalZoom = zoom;
                zoom = 18.144f;
                originalMinimap = minimapTexture;
                originalMapMin = mapMin;
                originalMapMax = mapMax;
                originalLocation = locationName;
                farmOriginalSurface = mapSurface;
                // Only geometry that is active at entry is hidden and recorded, so leaving
                // reactivates just those objects and leaves already-inactive ones untouched.
                foreach (var geometry in pvpWorldGeometry) {
                    if (geometry && geometry.activeSelf) {
                        hiddenWorld.Add(geometry);
                        geometry.SetActive(false);
                    }
                }
                farmVisual = Instantiate(farmMap.prefab);
                farmAppearance = farmVisual.GetComponent<FarmPlotAppearance>();
                settlement = farmVisual.AddComponent<FarmSettlementView>();
                crops = farmVisual.AddComponent<FarmCropView>();
                shopCatalog = farmVisual.GetComponent<PersonalFarmLayout>().shop;
                // Physics.SyncTransforms pushes the new instance's transforms to the physics
                // engine, so ground raycasts see the farm before the next physics step.
                Physics.SyncTransforms();
                var layout = farmVisual.GetComponent<PersonalFarmLayout>();
                farmWagon = farmVisual.AddComponent<FarmWagonView>();
                farmWagon.Initialize(layout);
                // The road grid's cell width later sets the thickness of junction strokes on the
                // minimap.
                farmGrid = layout.RoadGrid;
                roadView = farmVisual.AddComponent<FarmRoadView>();
                roadView.Initialize(layout);
                var definition = layout.Definition();
                // The landscape bounds feed the camera fit and the height of the price labels.
                farmLandscapeBounds = layout.LandscapeBounds;
                mapSurface = farmVisual.GetComponent<MapSurface>();
                mapMin = new Vector2(definition.minX, definition.minZ);
                mapMax = new Vector2(definition.maxX, definition.maxZ);
                minimapTexture = layout.minimap;
                locationName = "Ферма";
                worldAudio.LeaveWorld();
            } else {
                // Leaving resets every farm field to its empty default, so a later entry starts
                // from a blank state.
                ResetFarmShop();
                ResetFarmCrops();
                farmActivities = null;
                farmWagon = null;
                farmPage = FarmPage.Closed;
                guideBuildingId = null;
                guidePlotId = null;
                farmGold = farmDollars = 0;
                farmLevel = 0;
                farmPlots = ownedFarmPlots = Array.Empty<FarmPlotOffer>();
                selectedFarmPlot = null;
                zoom = farmOriginalZoom;
                // SetActive(false) hides the farm at once, because Unity's Destroy only takes
                // effect later in the frame.
                if (farmVisual) { farmVisual.SetActive(false); Destroy(farmVisual); }
                farmVisual = null;
                farmAppearance = null;
                foreach (var hidden in hiddenWorld)
                    if (hidden) hidden.SetActive(true);
                hiddenWorld.Clear();
                mapSurface = farmOriginalSurface;
                minimapTexture = originalMinimap;
                mapMin = originalMapMin;
                mapMax = originalMapMax;
                locationName = originalLocation;
                worldAudio.EnterWorld();
            }
            // Daylight is held fixed while on the farm and released on leaving.
            if (dayNight) { dayNight.FixedDaylight = enter; dayNight.Apply(); }
            // Transforms are synced again after world geometry has been hidden or shown.
            Physics.SyncTransforms();
            return true;
		}
        /// <summary>
        /// Shrinks the orthographic size so the frame stays inside the landscape bounds, then moves
        /// the near plane back so tall terrain isn't clipped. Both steps divide by forward.y, so
        /// the camera must be tilted off the horizontal.
        /// </summary>
        private void FitFarmCameraToLandscape()
        {
            // Размер ортографической камеры уменьшается так, чтобы кадр не выходил за пределы ландшафта.
            var cameraTransform = worldCamera.transform;
            var forward = cameraTransform.forward;
            var up = cameraTransform.up;
            var right = cameraTransform.right;
            // Subtracting forward scaled by up.y/forward.y zeroes the y component, giving the
            // ground direction that the screen's vertical edge sweeps along.
            var screenUp = up - forward * (up.y / forward.y);
            // The view ray is followed down to the plane y = min.y, which gives the ground point
            // at the centre of the frame.
            var center = cameraTransform.position + forward *
                ((farmLandscapeBounds.min.y - cameraTransform.position.y) / forward.y);
            // The margins are the distances from that centre to the nearest x edge and the nearest
            // z edge of the landscape.
            var margin = Mathf.Min(center.x - farmLandscapeBounds.min.x,
                farmLandscapeBounds.max.x - center.x);
            var verticalMargin = Mathf.Min(center.z - farmLandscapeBounds.min.z,
                farmLandscapeBounds.max.z - center.z);
            // The rates give how many world units of x or z one unit of orthographic size covers:
            // half-width is size times aspect along right, and half-height is size along screenUp.
            var horizontalRate = Mathf.Abs(right.x) * worldCamera.aspect + Mathf.Abs(screenUp.x);
            var verticalRate = Mathf.Abs(right.z) * worldCamera.aspect + Mathf.Abs(screenUp.z);
            // One unit is kept as an inset. For example, a margin of 41 and a horizontalRate of 2
            // allow a size of 20.
            var fitted = Mathf.Min((margin - 1f) / horizontalRate,
                (verticalMargin - 1f) / verticalRate);
            // The size is only ever reduced, never enlarged, by this fit.
            worldCamera.orthographicSize = Mathf.Min(worldCamera.orthographicSize, fitted);
            // centerDistance is the camera height minus the vertical reach of half the frame.
            // nearClipDistance turns the gap up to one unit above the highest terrain into a distance along
            // the view direction, which is positive for a camera looking down.
            var centerDistance = cameraTransform.position.y - worldCamera.orthographicSize *
                Mathf.Abs(up.y);
            // Ближняя плоскость отодвигается назад, чтобы высокие части ландшафта не обрезались.
            var nearClipDistance = (farmLandscapeBounds.max.y + 1f - centerDistance) / -forward.y;
            // A negative near plane puts the clip plane behind the camera, by at least
            // cameraNearClipPadding.
            worldCamera.nearClipPlane = -Mathf.Max(cameraNearClipPadding, nearClipDistance);
        }

		private void DrawFarmHud(float w, float h)
		{
            // The skin is created lazily on the first HUD draw.
            if (hud == null)
                hud = new WarcraftHudSkin();
            // World-anchored overlays are drawn first, so the top strip and the windows drawn
            // later in IMGUI order cover them.
            DrawFarmConstruction();
            DrawFarmGrowth(w, h);
            DrawFarmPlotMarkers();
            hud.TopStrip(w);
            // GUI.enabled is saved here and restored after the bottom HUD, so the notices and
            // windows below aren't affected by the input block.
            var guiWasEnabled = GUI.enabled;
            // Пока ввод заблокирован окном, верхние кнопки видны, но не реагируют.
            GUI.enabled = guiWasEnabled && !InputBlocked;
            if (hud.MenuButton(TopMenuButtonRect(8f, 0), "Меню", ui))
                SetMenuOpen(true);
            if (hud.MenuButton(TopMenuButtonRect(8f, 1), "В Странбрад",
                ui)) {
                // The button only sends a request; nothing here switches modes, so the farm stays
                // up until a snapshot with an empty visit reaches SwitchFarm.
                FarmSend("farm_leave");
            }
            hud.Text(new Rect(390, 2, 280, 34), "Ферма · Ур. " + farmLevel + " · День", 20,
                Cream, TextAnchor.MiddleLeft);
            // The final flag selects which currency the wallet shows: gold on the left, dollars on
            // the right.
            DrawWallet(new Rect(w - 532, 1, 260, 38), farmGold, false);
            DrawWallet(new Rect(w - 268, 1, 260, 38), farmDollars, true);
            DrawFarmMeters(w);
            DrawFarmBookMarkers(w);
            if (hudModels != null)
                DrawHudClock(w, hudModels.Clock);
            DrawPerformanceCounters();
            string tooltip = null;
            // try/finally restores GUI.matrix even if the bottom HUD throws; otherwise every later
            // rectangle would be drawn with its scaling.
            var bottomMatrix = BeginBottomHud(false);
            try {
                DrawBottomHud(ConsoleWidth, ConsoleHeight, ref tooltip);
            } finally {
                GUI.matrix = bottomMatrix;
            }
            GUI.enabled = guiWasEnabled;
            // Only one notice is shown, in this priority: placement hint, timed status, seed bed,
            // selected building, then move target. For example, a bed holding two seeds reads
            // "2/4".
            if (placing != null && selectedFarmPlot == null)
                Notice(w, h, "ЛКМ — поставить «" + placing.title + "»" +
                    (CanRotatePlacement ? ", колесо — повернуть" : "") +
                    ", ПКМ — отменить");
            else if (Time.time < noticeUntil) Notice(w, h, status);
            else if (seedBed != null)
                Notice(w, h, farmSeeds.Length == 0 ? "Нет доступных семян" :
                    string.Format("Грядка: {0}/{1}", SeedsInSelectedBed(), FarmPlant.SlotsPerBed));
            else if (selectedFarmBuilding != null) Notice(w, h, SelectedBuildingSummary());
            else if (awaitingMove) Notice(w, h, "Укажи место назначения на земле");
            // Высота подсказки измеряется по шрифту, а не по числу символов.
            if (tooltip != null && !InputBlocked) {
                // The plate height is the wrapped text height plus 16 of padding, and the plate
                // sits above the bottom HUD, 20 units from the right edge.
                var tooltipHeight = 16f + FarmTextHeight(tooltip, 430f, 18);
                var tooltipPlate = new Rect(w - 458f - 20f, h - HudHeight - tooltipHeight - 8f,
                    458f, tooltipHeight);
                Windows.Panel(tooltipPlate, false);
                ui.Label(new Rect(tooltipPlate.x + 14f, tooltipPlate.y + 6f,
                        tooltipPlate.width - 28f, tooltipPlate.height - 12f), tooltip, 18, Cream,
                    false, TextAnchor.MiddleLeft);
            }
            // Windows are drawn after the HUD, so they cover it; the guide comes last and overlays
            // everything.
            DrawParty();
            DrawChat(w, h);
            if (menuOpen) DrawGameMenu(w, h);
            DrawPartyInvitation(w, h);
            if (selectedFarmPlot != null) DrawFarmPlotPrompt(w, h);
            if (demolitionTarget != null) DrawFarmDemolition(w, h);
            if (farmStockOpen) DrawFarmStock(w, h);
            if (FarmBookOpen) DrawFarmBook(w, h);
            DrawFarmGuide(w, h);
		}

        private Vector2 FarmGuiPoint(float x, float y, float z)
        {
            // Фермерские плоскости GUI начинаются в верхнем левом углу экрана;
            // кнопки и курсор используют тот же координатный базис.
            var screen = worldCamera.WorldToScreenPoint(new Vector3(x, y, z));
            // WorldToScreenPoint counts y from the bottom, so y is flipped and divided by UiScale.
            // For example, screen height 1080 and y 1000 give 80, which becomes 40 at scale 2.
            return new Vector2(screen.x, Screen.height - screen.y) / UiScale;
        }

        private void DrawFarmForestAndRoads(Rect map)
        {
            if (farmAppearance.ForestMinimap)
                GUI.DrawTexture(map, farmAppearance.ForestMinimap);
            // Соединения рисуются под клетками дорог.
            foreach (var junction in roadView.Junctions) {
                // Each junction is drawn as a strip from the centre of its cell to the junction
                // point, widened by half a grid cell on each side.
                var center = MinimapPoint(map,
                    new Vector3(junction.cell.x, 0, junction.cell.z));
                var target = MinimapPoint(map, new Vector3(junction.x, 0, junction.z));
                // The half-width converts half a grid cell into map pixels. For example, a
                // 200-pixel map over 400 world units with cell width 4 gives 1 pixel.
                var halfX = map.width * farmGrid.width / (mapMax.x - mapMin.x) * 0.5f;
                var halfY = map.height * farmGrid.width / (mapMax.y - mapMin.y) * 0.5f;
                FantasyGui.Fill(Rect.MinMaxRect(Mathf.Min(center.x, target.x) - halfX,
                    Mathf.Min(center.y, target.y) - halfY, Mathf.Max(center.x, target.x) + halfX,
                    Mathf.Max(center.y, target.y) + halfY), roadView.MinimapColor(junction.cell.Id));
            }
            foreach (var cell in roadView.BuiltCells) {
                // The z mapping runs from max to min so that larger z lands higher on the map.
                // Each tile is placed by its left edge and by its top edge (z plus half of sizeZ),
                // because GUI y grows downward.
                var tileX = Mathf.InverseLerp(mapMin.x, mapMax.x, cell.x - cell.sizeX * 0.5f);
                var tileY = Mathf.InverseLerp(mapMax.y, mapMin.y, cell.z + cell.sizeZ * 0.5f);
                FantasyGui.Fill(new Rect(map.x + map.width * tileX, map.y + map.height * tileY,
                    map.width * cell.sizeX / (mapMax.x - mapMin.x),
                    map.height * cell.sizeZ / (mapMax.y - mapMin.y)), roadView.MinimapColor(cell.Id));
            }
        }

        private Rect FarmMarkerRect(FarmPlotOffer plot)
        {
            // Labels are anchored three units above the lowest terrain height and centred in a
            // 90-wide rectangle that starts 20 units above the projected point.
            var centre = FarmGuiPoint(plot.x, farmLandscapeBounds.min.y + 3f, plot.z);
            return new Rect(centre.x - 45, centre.y - 20, 90, 40f);
        }
        // При установке постройки участок выбирается по превью; иначе — по ярлыку цены
        // под курсором или по точке земли под лучом.
        private bool SelectFarmPlot(Vector2 screen, Ray ray)
        {
            // The click is converted into the same top-left, UiScale-divided basis that
            // FarmMarkerRect uses.
            var point = new Vector2(screen.x, Screen.height - screen.y) / UiScale;
            if (placing != null) {
                // While placing, the preview decides the plot. A null plot still returns true, so
                // the click is consumed without opening a prompt.
                selectedFarmPlot = PositionFarmPreview(ray);
                if (selectedFarmPlot == null)
                    return true;
            } else {
                // Price labels are checked before the ground, so a label drawn over a neighbouring
                // plot wins. False is returned only when neither test finds a plot.
                var marker = Array.Find(farmPlots, p => FarmMarkerRect(p).Contains(point));
                if (marker == null && TryPickGround(ray, out var ground))
                    marker = Array.Find(farmPlots, p => p.Contains(ground.x, ground.z));
                if (marker == null)
                    return false;
                selectedFarmPlot = marker;
                farmAppearance.Show(marker);
            }
            // Окно подтверждения открывается на исходном месте и с начала текста.
            windowOffsets.Remove("farm-plot");
            farmPlotPromptScroll = Vector2.zero;
            // Controls are enabled only when frameCount exceeds this value, so they wake two
            // frames later and the opening click can't also press a button.
            inputResumeFrame = Time.frameCount + 1;
            return true;
        }
        // Над каждым продаваемым участком висит ярлык с его ценой.
        private void DrawFarmPlotMarkers()
        {
            // Price labels are hidden during placement; a label is highlighted when its plot is
            // selected or when it is hovered and input isn't blocked.
            if (placing != null)
                return;
            foreach (var plot in farmPlots) {
                var rect = FarmMarkerRect(plot);
                Windows.Panel(rect, plot == selectedFarmPlot ||
                    (!InputBlocked && rect.Contains(Event.current.mousePosition)));
                hud.Image(new Rect(rect.x + 7, rect.y + 7, 26, 26), "gold");
                hud.Text(new Rect(rect.x + 35, rect.y + 2, 50, 36), plot.gold.ToString(), 20,
                    WowWindowKit.Gold, TextAnchor.MiddleCenter);
            }
        }

        // Подтверждение отправляет покупку или постройку; любой исход закрывает окно.
        private void CloseFarmPlotPrompt(bool confirmed)
        {
            if (confirmed) {
                // With nothing being placed this is a purchase, and the building fields go as null
                // and 0. Turns are sent only for rotatable placements, and the other arguments are
                // fixed.
                FarmSend(placing == null ? "farm_buy" : "farm_build",
                    placementX, placementZ, selectedFarmPlot.id, placing?.id, placing?.fieldNumber ?? 0, -1, null, -1, 0,
                    CanRotatePlacement ? placementTurns : 0);
                roadView.Preview(false, null);
                settlement.ClearPreview();
                placing = null;
            }
            selectedFarmPlot = null;
            farmAppearance.Clear();
            UpdateFarmPlacementZones();
            // The frame delay stops the closing click from reaching the world or the next window.
            inputResumeFrame = Time.frameCount + 1;
        }

        // Окно подтверждения покупки участка или установки постройки.
        private void DrawFarmPlotPrompt(float w, float h)
		{
            var plot = selectedFarmPlot;
            var title = placing == null ? "Покупка участка №" + plot.number :
                placing.title + " · участок №" + plot.number;
            var question = placing == null ? "Вы уверены, что хотите купить?" :
                "Поставить на выбранное место?";
            var details = placing == null ? "Цена: " + plot.gold + " золотых монет фермы" :
                BuildCost(placing);
            // Confirm is enabled only when farm gold covers the building's price while placing, or
            // the plot's price otherwise. The button rectangles go out to guideDecline and
            // guideConfirm.
            var answer = FarmConfirmation(w, h, "farm-plot", title, question, details, "Да",
                farmGold >= (placing?.gold ?? plot.gold), ref farmPlotPromptScroll,
                out guideDecline, out guideConfirm);
            // A null answer means the window stays open for another frame.
            if (answer.HasValue) CloseFarmPlotPrompt(answer.Value);
        }

        // Высота текста с переносом строк для заданной ширины и шрифта.
        private float FarmTextHeight(string text, float width, int size, bool bold = false)
        {
            var style = ui.Text(size, bold, TextAnchor.MiddleLeft);
            // CalcHeight wraps the text at the given width; the result is rounded up and 4 units
            // of spacing are added.
            return Mathf.Ceil(style.CalcHeight(new GUIContent(text), width)) + 4f;
        }

        /// <summary>
        /// Returns false when closed or declined, true when confirmed, and null while still open,
        /// and it outputs the button rectangles.
        /// </summary>
        private bool? FarmConfirmation(float w, float h, string id, string title, string question, string details,
            string confirmLabel, bool canConfirm,
            ref Vector2 scroll, out Rect cancelButton, out Rect confirmButton)
        {
            float width = Mathf.Min(560f, w - 32f), innerWidth = width - 72f;
            var titleStyle = ui.Text(15, true, TextAnchor.MiddleLeft);
            // A title wider than the bar leaves room for (width minus 151) moves onto the first
            // line of the question, and a generic title replaces it.
            if (titleStyle.CalcSize(new GUIContent(title)).x > width - 151f) {
                question = title + "\n" + question;
                title = "Подтверждение";
            }
            var questionHeight = FarmTextHeight(question, innerWidth, 22, true);
            var detailsHeight = FarmTextHeight(details, innerWidth, 18);
            var contentHeight = questionHeight + 12f + detailsHeight;
            // The height is content plus 78 of header and 87 of footer, at least 252, and capped
            // at the smaller of 520 and the screen height minus 64. For example, content of 100
            // gives 265.
            var height = Mathf.Min(Mathf.Max(252f, 78f + contentHeight + 87f), Mathf.Min(520f, h - 64f));
            var rect = DraggableWindow(id, new Rect((w - width) * 0.5f, (h - height) * 0.5f, width, height),
                64f, 66f);
            Windows.Window(rect, title, WowWindowKit.Seal.Trade, false);
            var viewport = new Rect(rect.x + 36f, rect.y + 78f,
                innerWidth, height - 78f - 87f);
            var overflow = contentHeight > viewport.height;
            // The scrollbar narrows the text, which changes wrapping, so both heights are measured
            // again before the scroll view opens.
            if (overflow) {
                innerWidth -= GUI.skin.verticalScrollbar.fixedWidth +
                    GUI.skin.verticalScrollbar.margin.horizontal;
                questionHeight = FarmTextHeight(question, innerWidth, 22, true);
                detailsHeight = FarmTextHeight(details, innerWidth, 18);
                contentHeight = questionHeight + 12f + detailsHeight;
                scroll = GUI.BeginScrollView(viewport, scroll, new Rect(0, 0, innerWidth, contentHeight),
                    GUIStyle.none, GUI.skin.verticalScrollbar);
            } else {
                // When the content fits, the scroll position is reset so a later overflow starts
                // at the top.
                scroll = Vector2.zero;
                GUI.BeginGroup(viewport);
            }
            // Content that fits is centred vertically; overflowing content starts at the top.
            var top = Mathf.Max(0f, (viewport.height - contentHeight) * 0.5f);
            ui.Label(new Rect(0, top, innerWidth, questionHeight), question, 22, WowWindowKit.Cream,
                true, TextAnchor.MiddleCenter);
            ui.Label(new Rect(0, top + questionHeight + 12f, innerWidth, detailsHeight), details, 18,
                WowWindowKit.Gold, false, TextAnchor.MiddleCenter);
            if (overflow)
                GUI.EndScrollView();
            else
                GUI.EndGroup();
            var buttonWidth = Mathf.Min(192f, (rect.width - 80f) * 0.5f);
            cancelButton = new Rect(rect.center.x - buttonWidth - 12f,
                rect.yMax - 68f, buttonWidth, 44f);
            confirmButton = new Rect(rect.center.x + 12f, rect.yMax - 68f,
                buttonWidth, 44f);
            // Buttons stay disabled until the frame set in inputResumeFrame has passed.
            var enableControls = Time.frameCount > inputResumeFrame;
            // Dismissal is checked before confirmation, so it wins if both register in one frame.
            var dismissed = Windows.Close(rect, enableControls) ||
                Windows.Button(cancelButton, "Нет", false, enableControls, 17);
            var confirmed = Windows.Button(confirmButton, confirmLabel,
                false, enableControls && canConfirm, 17);
            // The modal consumes the input only after its own buttons have read it.
            ConsumeModal();
            if (dismissed)
                return false;
            if (confirmed)
                return true;
            return null;
		}
        private bool FarmBookOpen => farmPage != FarmPage.Closed;

        private void SetFarmPage(FarmPage page)
        {
            // Switching pages resets the order scroll; reopening the same page keeps it.
            if (page != farmPage)
                farmOrderScroll = Vector2.zero;
            farmPage = page;
            inputResumeFrame = Time.frameCount + 1;
        }

        // Кнопка журнала фермы на нижней панели команд.
        private void DrawFarmBookCommand(float w, float h, ref string tooltip)
        {
            // The command is hidden until the server has sent activity state.
            if (farmActivities == null)
                return;
            if (!farmBook)
                farmBook = Resources.Load<Texture2D>("UI/Warcraft/book-crest");
            if (FarmButton(w, h, 1, farmBook,
                    "Журнал фермы\nПовозка, ежедневные задания и награда за вход",
                    ref tooltip, true))
                SetFarmPage(FarmPage.Wagon);
        }

        private Rect WagonMarkerRect()
        {
            var anchor = farmWagon.LabelAnchor;
            var screen = FarmGuiPoint(anchor.x, anchor.y, anchor.z);
            // The 132-by-32 button is centred horizontally and rests just above the wagon's label
            // anchor.
            return new Rect(screen.x - 66f, screen.y - 32f,
                132f, 32f);
        }

        private bool OverFarmBookMarkers(Vector2 point, float w)
        {
            // These conditions mirror DrawFarmBookMarkers, so the hit test matches exactly where
            // the button is drawn.
            if (farmActivities == null || placing != null || FarmBookOpen)
                return false;
            if (farmActivities.wagonLeftAt == 0 && farmWagon)
                return WagonMarkerRect().Contains(point);
            return false;
        }

        private void DrawFarmBookMarkers(float w)
        {
            if (farmActivities == null || placing != null || FarmBookOpen)
                return;
            // Кнопка повозки стоит поверх видимой повозки.
            if (farmActivities.wagonLeftAt == 0 && farmWagon && hud.MenuButton(WagonMarkerRect(), "Повозка", ui))
                SetFarmPage(FarmPage.Wagon);
        }

        // Журнал фермы: вкладки повозки, ежедневных заданий и награды за вход.
        private void DrawFarmBook(float w, float h)
        {
            var state = farmActivities;
            if (state == null)
                return;
            var rect = DraggableWindow("farm-book",
                new Rect((w - 660f) * 0.5f, (h - 534f) * 0.5f, 660f, 534f), 64f, 66f);
            // The window and wagon tab rectangles are stored for the guide to point at.
            guideBookWindow = rect;
            Windows.Window(rect, "Журнал фермы", WowWindowKit.Seal.Journal, true);
            // Closing goes through SetFarmPage, so it also sets the input delay.
            if (Windows.Close(rect)) {
                SetFarmPage(FarmPage.Closed);
                return;
            }
            var left = rect.x + 24f;
            var top = rect.y + 72f;
            var contentWidth = 660f - 48f;
            // Three tabs share the width with two 4-unit gaps: (612 - 8) / 3 is about 201.3 each.
            var tabWidth = (contentWidth - 8f) / 3f;
            guideWagonTab = new Rect(left, top, tabWidth, 42f);
            // Tab clicks set farmPage directly, so the scroll isn't reset and no input delay is
            // applied.
            if (Windows.Tab(guideWagonTab, "Повозка", farmPage == FarmPage.Wagon))
                farmPage = FarmPage.Wagon;
            if (Windows.Tab(new Rect(left + tabWidth + 4f, top, tabWidth, 42f), "Задания",
                    farmPage == FarmPage.Tasks))
                farmPage = FarmPage.Tasks;
            if (Windows.Tab(new Rect(left + 2f * tabWidth + 8f, top, tabWidth, 42f),
                    "Ежедневная награда", farmPage == FarmPage.Login))
                farmPage = FarmPage.Login;
            top += 55f;
            ui.Label(new Rect(left, top, contentWidth, 29f),
                string.Format("Уровень фермы {0}    ·    Опыт {1} / {2}", farmLevel, state.xp,
                    FarmActivityState.LevelTarget(farmLevel)), 18, WowWindowKit.Gold, true,
                TextAnchor.MiddleCenter);
            Windows.Progress(new Rect(left, top + 30f, contentWidth, 11f), state.xp,
                FarmActivityState.LevelTarget(farmLevel));
            top += 59f;
            // "now" is in farm time, the same clock the crops and the wagon use.
            var now = Time.realtimeSinceStartupAsDouble + farmClockOffset;
            if (farmPage == FarmPage.Wagon) {
                DrawFarmOrder(state, rect, left, top, contentWidth, now);
            } else if (farmPage == FarmPage.Tasks) {
                // Progress is clamped to the target, and bit i of claimedTasks marks task i as
                // claimed. For example, 5 (binary 101) means tasks 0 and 2 are claimed.
                for (var i = 0; i < FarmActivityState.TaskCount; i++) {
                    var target = state.TaskTarget(i);
                    var progress = Math.Min(target, state.TaskProgress(i));
                    var claimed = (state.claimedTasks & 1 << i) != 0;
                    Windows.Panel(new Rect(left, top, contentWidth, 76f), false);
                    ui.Label(new Rect(left + 13f, top + 6f, 370f,
                        31f), FarmDailyNames[i] + "  " + progress + " / " + target, 20, WowWindowKit.Cream,
                        true, TextAnchor.MiddleLeft);
                    ui.Label(new Rect(left + 13f, top + 39f, 350f, 28f),
                        FarmActivityState.TaskGold(i) + " монет · " + FarmActivityState.TaskXp(i) + " опыта",
                        17, WowWindowKit.Gold, false, TextAnchor.MiddleLeft);
                    // Claiming needs a completed and unclaimed task. The request carries the task
                    // key and the day as a string.
                    if (Windows.Button(new Rect(left + contentWidth - 158f, top + 18f, 144f,
                            40f), claimed ? "Получено" : "Получить",
                            false, !claimed && progress == target, 17))
                        FarmSend("farm_daily_claim", 0, 0, null, FarmDailyKeys[i], 0, -1,
                            state.day.ToString());
                    top += 84f;
                }
                ui.Label(new Rect(left, top + 4f, contentWidth, 32f),
                    "Обновление заданий через " + FormatFarmTime((long)((state.day + 1L) * 86400L - now)), 17,
                    WowWindowKit.Secondary, false, TextAnchor.MiddleCenter);
            } else {
                // The reward counts as taken when the last claim day equals the current day.
                var claimedToday = state.lastLoginClaim == state.day;
                ui.Label(new Rect(left, top, contentWidth, 48f),
                    "Награда за вход · день " + state.NextLoginStreak, 25,
                    WowWindowKit.Gold, true, TextAnchor.MiddleCenter);
                ui.Label(new Rect(left + 16f, top + 58f, contentWidth - 32f, 68f),
                    "Входи каждый день. За семь дней подряд награда вырастает до 175 монет.",
                    19, WowWindowKit.Cream, false, TextAnchor.MiddleCenter);
                var claimLabel = claimedToday ? "Сегодня получено" : "Забрать " + state.LoginGold + " монет";
                if (Windows.Button(new Rect(rect.center.x - 150f, top + 148f, 300f, 49f),
                        claimLabel,
                        false, !claimedToday, 17))
                    FarmSend("farm_login_reward", 0, 0, null, null, 0, -1, state.day.ToString());
                ui.Label(new Rect(left, top + 213f, contentWidth, 42f),
                    "Следующий день через " + FormatFarmTime((long)((state.day + 1L) * 86400L - now)),
                    17, WowWindowKit.Secondary, false, TextAnchor.MiddleCenter);
            }
            // Mouse and scroll events still unused after the window's controls are consumed here,
            // so they don't reach the world behind it.
            var input = Event.current;
            if (input.isMouse || input.type == EventType.ScrollWheel)
                input.Use();
        }
	}
}
