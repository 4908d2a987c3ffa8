/*
 * Chooses the world cursor by hit-testing under the pointer, and drives the farm shop, building
 * placement previews and construction timers. It also aims skills, feeds fog-of-war and atmosphere
 * values to shaders, and draws hit and pickup feedback and the party panel layout. Screen-space
 * pointer positions are flipped to GUI coordinates and divided by UiScale before OverHud tests, so
 * HUD windows block world hovering, aiming and placement previews alike. Farm state lives in
 * shared fields: placing, farmMenu, housePage and guideOfferSlots. The shop buttons set those
 * fields, and the per-frame preview and draw methods read them back.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Obvera.Dedicated;

namespace Obvera {
    public partial class OnlineWorld : MonoBehaviour {
        /// <summary>
        /// True only when HoverCursorAt picks Attack, so click handling and the cursor always agree
        /// on what counts as attackable.
        /// </summary>
        public bool AttackCursorAt(Vector2 screenPoint) => HoverCursorAt(screenPoint) == WorldCursorKind.Attack;
        /// <summary>
        /// Null or non-talking NPCs get the normal cursor. Merchants take priority over the plain
        /// talk cursor.
        /// </summary>
        static WorldCursorKind NpcCursor(SelectableEntity npc) => !npc || !npc.CanTalk ? WorldCursorKind.Normal : npc.Merchant ? WorldCursorKind.Trade : WorldCursorKind.Talk;
        /// <summary>
        /// Checks run in a fixed priority: no local player, blocked input or a point outside the
        /// camera, then the HUD, then active aiming, mini mode, farm mode, and finally the picked
        /// world target. The first match wins.
        /// </summary>
        public WorldCursorKind HoverCursorAt(Vector2 screenPoint) {
            if (LocalId == null || InputBlocked || !worldCamera.pixelRect.Contains(screenPoint)) return WorldCursorKind.Normal;
            float scale = UiScale;
            // Unity screen Y grows upward and GUI Y grows downward. The point is flipped and
            // divided by UiScale to match the space OverHud tests in.
            if (OverHud(new Vector2(screenPoint.x / scale, (Screen.height - screenPoint.y) / scale), Screen.width / scale, Screen.height / scale)) return WorldCursorKind.Normal;
            // Mini mode aims through miniAim and the world through aimingSkill. aimHasTarget comes
            // from the last ShowAimRing call.
            if (MiniActive ? miniAim != null : aimingSkill != null) return aimHasTarget ? WorldCursorKind.AimTarget : WorldCursorKind.Aim;
            if (MiniActive) return WorldCursorKind.Normal;
            Ray ray = worldCamera.ScreenPointToRay(screenPoint);
            // On the farm only a ripe crop under the ray matters, and only while no building is
            // being placed.
            if (FarmActive) return placing == null && crops.RipeAt(ray) != null ? WorldCursorKind.FarmSickle : WorldCursorKind.Normal;
            Component target = PickWorldTarget(ray, true);
            if (target is QuestCrop) return WorldCursorKind.Interact;
            // A tree offers interaction only while wood is below capacity, no job is running and
            // the ray does not also land on work-station ground.
            if (target is HarvestTree) return work.wood < work.capacity && !work.busy && !TryPickWorkStationGround(ray, out _) ? WorldCursorKind.Interact : WorldCursorKind.Normal;
            if (!(target is SelectableEntity entity)) return WorldCursorKind.Normal;
            if (entity.Kind == TargetKind.Npc) return NpcCursor(entity);
            if (entity.Kind == TargetKind.Loot) return entity.CanTake ? WorldCursorKind.Loot : WorldCursorKind.Normal;
            // Hostile kinds and dummies show Attack while alive or flagged with infinite health.
            // Dead targets fall through to Normal.
            if ((entity.Kind == TargetKind.TrainingDummy || entity.Kind == TargetKind.Enemy || entity.Kind == TargetKind.Monster) && (entity.InfiniteHealth || entity.Health > 0)) return WorldCursorKind.Attack;
            return WorldCursorKind.Normal;
        }
        /// <summary>
        /// Hands camera position, forward and the active area bounds to atmosphere shaders as xMin,
        /// zMin, xMax, zMax. Fog colour is converted to linear when the project renders in linear
        /// space.
        /// </summary>
        void UpdateAtmosphereCamera() {
            if (!worldCamera) return;
            Shader.SetGlobalVector("_WorldAtmosphereCamera", worldCamera.transform.position);
            Shader.SetGlobalVector("_WorldAtmosphereForward", worldCamera.transform.forward);
            // The farm uses its landscape box projected onto XZ. Elsewhere the map's min and max
            // corners are used.
            Shader.SetGlobalVector("_WorldAtmosphereBounds", FarmActive ? new Vector4(farmLandscapeBounds.min.x, farmLandscapeBounds.min.z, farmLandscapeBounds.max.x, farmLandscapeBounds.max.z) : new Vector4(mapMin.x, mapMin.y, mapMax.x, mapMax.y));
            Shader.SetGlobalFloat("_WorldAtmosphereDensity", RenderSettings.fogDensity);
            Color fogColor = RenderSettings.fogColor;
            Shader.SetGlobalColor("_WorldAtmosphereColor", QualitySettings.activeColorSpace == ColorSpace.Linear ? fogColor.linear : fogColor);
            Shader.SetGlobalFloat("_WorldAtmosphereEnabled", 1f);
            // Built-in fog is switched off after its density and colour are copied, so the
            // shader-driven atmosphere is not combined with Unity fog.
            RenderSettings.fog = false;
        }
        /// <summary>
        /// Turns the shader atmosphere off, lets dayNight re-apply its settings when one exists,
        /// and restores a default projection and a 0.15 near plane.
        /// </summary>
        void ResetAtmosphereCamera() {
            Shader.SetGlobalFloat("_WorldAtmosphereEnabled", 0f);
            if (dayNight) dayNight.Apply();
            if (worldCamera) {
                worldCamera.ResetProjectionMatrix();
                worldCamera.nearClipPlane = 0.15f;
            }
        }

        /// <summary>
        /// Draws one shop offer. Status text is chosen by priority: guide step, farm level, gold,
        /// population, then free space. The button's enabled flag repeats those checks, so a click
        /// only starts placement when every requirement holds.
        /// </summary>
        void FarmOfferButton(float w, float h, int slot, FarmBuildingOffer offer, ref string tooltip) {
            if (offer == null) return;
            // Slots are recorded only during Repaint, after DrawFarmCommands clears the map, so
            // guideOfferSlots reflects exactly the buttons drawn this frame.
            if (Event.current.type == EventType.Repaint) guideOfferSlots[offer.id] = slot;
            FarmRoadSurface surface = default;
            bool road = FarmRoadGrid.TrySurface(offer.id, out surface);
            Texture2D icon = road ? roadView.Icon(surface) : offer.IsField ? shopCatalog.fieldIcon : shopCatalog.houses.Find(house => house.id == offer.id)?.icon ?? shopCatalog.housingIcon;
            bool space = road ? roadView.HasSpace : offer.IsField ? fieldSpace : houseSpace;
            bool guided = GuideAllowsBuilding(offer.id);
            string status =
                !guided ? "Сначала выполни выделенный шаг обучения"
                : farmLevel < offer.level ? $"Открывается на уровне фермы {offer.level}"
                : farmGold < offer.gold ? "Недостаточно монет фермы"
                : totalResidents < offer.requiredPopulation ? $"Население фермы: {totalResidents}"
                : !space ? "На купленных участках нет места"
                : "Выберите место на земле";
            // The tooltip holds a title line, the cost, an optional build-time line and the status
            // line. Fields show their number against fieldLimit instead of a title.
            if (FarmButton(w, h, slot, icon,
                    $"{(offer.IsField ? "Поле № " + offer.fieldNumber + " из " + fieldLimit : offer.title)}\n{BuildCost(offer)}{(offer.buildSeconds > 0 ? $"\nВремя постройки: {FormatFarmTime(offer.buildSeconds)}" : "")}\n{status}", ref tooltip,
                    guided && farmLevel >= offer.level && farmGold >= offer.gold && !(totalResidents < offer.requiredPopulation) && space))
                {
                    // Starting placement resets rotation turns and immediately shows the valid
                    // zones for this offer type.
                    placing = offer; placementTurns = 0; UpdateFarmPlacementZones();
                }
        }
        /// <summary>
        /// Roads show the road grid preview with no chosen cell. Other buildings highlight owned
        /// plots, split by whether the offer is a field.
        /// </summary>
        void UpdateFarmPlacementZones() {
            if (placing == null) return;
            FarmRoadSurface surface = default;
            if (FarmRoadGrid.TrySurface(placing.id, out surface)) { roadView.Preview(true, null, surface); return; }
            farmAppearance.ShowPlacementPlots(ownedFarmPlots, farmBuildings, placing.IsField);
        }
        /// <summary>
        /// Hours appear only from 3600 seconds up. For example, 3725 gives "1:02:05" and 125 gives
        /// "2:05".
        /// </summary>
        static string FormatFarmTime(long seconds) => seconds >= 3600 ? $"{seconds / 3600}:{seconds / 60 % 60:00}:{seconds % 60:00}" : $"{seconds / 60}:{seconds % 60:00}";
        /// <summary>
        /// Draws a countdown above every construction site that has a timer anchor. Sites without
        /// one are skipped.
        /// </summary>
        void DrawFarmConstruction() {
            // farmClockOffset shifts the local realtime clock onto the server's timeline that
            // finishesAt is measured in.
            double now = Time.realtimeSinceStartupAsDouble + farmClockOffset;
            foreach (var site in constructionSites) {
                if (!settlement.TryGetTimerAnchor(site.plotId, out Vector3 anchor)) continue;
                Vector2 p = FarmGuiPoint(anchor.x, anchor.y, anchor.z);
                // 106 by 32 box centred horizontally on the anchor and raised 40 units above it. A
                // remaining 12.3 seconds rounds up to 13 and shows "0:13". Negative time clamps to
                // zero.
                Rect timer = new Rect(p.x - 53f, p.y - 40f, 106f, 32f);
                Windows.Panel(timer, false);
                hud.Text(timer, FormatFarmTime((long)Math.Max(0d, Math.Ceiling(site.finishesAt - now))),
                    21, WowWindowKit.Gold, TextAnchor.MiddleCenter);
            }
        }
        /// <summary>
        /// Moves the ghost to the ground under the ray and returns the plot the building would go
        /// on, or null when placement there is invalid or nothing is hit. Roads snap to a free grid
        /// cell; other buildings snap to a plot slot.
        /// </summary>
        FarmPlotOffer PositionFarmPreview(Ray ray) {
            if (!TryPickGround(ray, out Vector3 p)) { HideFarmPlacement(); return null; }
            FarmRoadSurface surface = default;
            if (FarmRoadGrid.TrySurface(placing.id, out surface)) {
                FarmRoadCell cell = default;
                // The first owned plot whose grid has an available cell at this point wins, and
                // the cell coordinates become the placement position.
                foreach (var plot in ownedFarmPlots) if (farmGrid.TryPick(plot, p.x, p.z, out cell) && roadView.Available(cell.Id)) {
                    placementX = cell.x; placementZ = cell.z;
                    roadView.Preview(true, cell.Id, surface);
                    return plot;
                }
                roadView.Preview(true, null, surface);
                return null;
            }
            FarmPlotOffer target = null;
            // Only the first containing plot is used. Outside all owned plots the ghost follows
            // the raw hit point and is shown as unavailable.
            foreach (var plot in ownedFarmPlots) if (plot.Contains(p.x, p.z)) { target = plot; break; }
            bool available = false;
            float x = p.x, z = p.z;
            if (target != null) {
                // The pointer is snapped to the nearest slot of the right kind, field or building,
                // and that slot's position drives the ghost.
                int slot = target.SlotAt(placing.IsField, x, z);
                x = target.PlacedX(placing.IsField, slot); z = target.PlacedZ(placing.IsField, slot);
                available = target.Available(farmBuildings, placing.IsField, slot);
                farmAppearance.HoverPlacement(target, placing.IsField, slot);
            } else farmAppearance.ClearPlacementHover();
            // Without a plot, a fixed fallback size is passed for the preview.
            settlement.Preview(placing.id, x, z, target?.size ?? PersonalFarmPlot.DefaultSize, available, placementTurns);
            placementX = p.x; placementZ = p.z;
            return available ? target : null;
        }
        /// <summary>
        /// Reads placing.id, so it must only run while an offer is being placed. The road preview
        /// flag is true only for road offers.
        /// </summary>
        void HideFarmPlacement() {
            settlement.HidePreview(); farmAppearance.ClearPlacementHover();
            FarmRoadSurface surface = default;
            bool road = FarmRoadGrid.TrySurface(placing.id, out surface);
            roadView.Preview(road, null, surface);
        }
        /// <summary>
        /// Highlight priority is demolition target, then seed bed, then selected building. The
        /// ghost is skipped while a plot is selected.
        /// </summary>
        void UpdateFarmPreview() {
            // This runs before the placement checks, so highlighting stays current even when
            // nothing is being placed.
            settlement.Highlight(demolitionTarget ?? seedBed ?? selectedFarmBuilding);
            if (placing == null || selectedFarmPlot != null) return;
            var mouse = Mouse.current;
            if (mouse == null || !PointerInside() || InputBlocked) { HideFarmPlacement(); return; }
            Vector2 pointer = mouse.position.ReadValue();
            // Converted to scaled GUI space only for the HUD test. The raw position is still used
            // for the ray.
            Vector2 guiPoint = new Vector2(pointer.x, Screen.height - pointer.y) / UiScale;
            if (OverHud(guiPoint, Screen.width / UiScale, Screen.height / UiScale)) { HideFarmPlacement(); return; }
            PositionFarmPreview(worldCamera.ScreenPointToRay(pointer));
        }
        /// <summary>
        /// Menu flow: building actions or seed selection take over when active. Otherwise the root
        /// shows the shop and the book, and submenus add a back button plus their offers.
        /// </summary>
        void DrawFarmCommands(float w, float h, ref string tooltip) {
            // Clearing here, during the same Repaint in which FarmOfferButton refills the map,
            // drops slots of offers that are no longer drawn.
            if (Event.current.type == EventType.Repaint) guideOfferSlots.Clear();
            if (selectedFarmBuilding != null && DrawFarmBuildingActions(w, h, ref tooltip)) return;
            if (seedBed != null) { DrawFarmSeeds(w, h, ref tooltip); return; }
            if (farmMenu == FarmMenu.Closed) {
                bool shopUnlocked = string.IsNullOrEmpty(guidePlotId);
                // The shop stays disabled while a guide plot is still to be bought.
                if (FarmButton(w, h, 0, shopCatalog.shopIcon, shopUnlocked ? "Магазин" : "Магазин\nСначала купи отмеченный участок", ref tooltip, shopUnlocked)) farmMenu = FarmMenu.Shop;
                DrawFarmBookCommand(w, h, ref tooltip);
                return;
            }
            if (FarmButton(w, h, 0, shopCatalog.backIcon, "Назад", ref tooltip, true)) { FarmShopBack(); return; }
            // During placement only the back button is drawn.
            if (placing != null) return;
            if (farmMenu == FarmMenu.Shop) {
                // While guided purchases are active, only the category holding the guided building
                // is enabled: fields under Farming, anything else under Housing.
                bool allCategoriesOpen = !FarmPurchasesGuided;
                if (FarmButton(w, h, 1, shopCatalog.farmingIcon, "Фермерство", ref tooltip, allCategoriesOpen || guideBuildingId == "field")) farmMenu = FarmMenu.Farming;
                if (FarmButton(w, h, 2, shopCatalog.housingIcon, "Жильё", ref tooltip, allCategoriesOpen || (!string.IsNullOrEmpty(guideBuildingId) && guideBuildingId != "field"))) farmMenu = FarmMenu.Housing;
                if (FarmButton(w, h, 3, shopCatalog.storageIcon, "Хранилища", ref tooltip, allCategoriesOpen)) farmMenu = FarmMenu.Storage;
                if (FarmButton(w, h, 4, shopCatalog.decorIcon, "Декор", ref tooltip, allCategoriesOpen)) farmMenu = FarmMenu.Decor;
                if (FarmButton(w, h, 5, CategoryIcon(FarmBuildingType.Factory), "Фабрики", ref tooltip, allCategoriesOpen)) farmMenu = FarmMenu.Factories;
                if (FarmButton(w, h, 6, CategoryIcon(FarmBuildingType.Civic), "Городские здания", ref tooltip, allCategoriesOpen)) farmMenu = FarmMenu.Civic;
                return;
            }
            // slot is the first free button index after fixed entries: the field in Farming, or
            // all roads in Decor.
            int slot = 1;
            if (farmMenu == FarmMenu.Farming) {
                var field = Array.Find(shopOffers, o => o.IsField);
                if (field == null) FarmButton(w, h, 1, shopCatalog.fieldIcon, $"Поле\nДостигнут лимит полей: {fieldLimit}", ref tooltip, false);
                else FarmOfferButton(w, h, 1, field, ref tooltip);
                slot = 2;
            }
            if (farmMenu == FarmMenu.Decor) {
                int roadSlot = 1;
                foreach (var offer in shopOffers) if (offer.IsRoad) FarmOfferButton(w, h, roadSlot++, offer, ref tooltip);
                slot = roadSlot;
            }
            FarmBuildingType category = farmMenu == FarmMenu.Farming ? FarmBuildingType.Livestock : farmMenu == FarmMenu.Storage ? FarmBuildingType.Storage
                : farmMenu == FarmMenu.Factories ? FarmBuildingType.Factory : farmMenu == FarmMenu.Civic ? FarmBuildingType.Civic
                : farmMenu == FarmMenu.Decor ? FarmBuildingType.Decoration : FarmBuildingType.Residential;
            // Slots 31 and 32 hold paging buttons, so a page fits 31 - slot offers. Farming gets
            // 29 per page and Housing 30.
            int pageSize = 31 - slot;
            int shownHouses = 0;
            foreach (var offer in shopOffers) {
                if (offer.IsField || offer.IsRoad) continue;
                if (shopCatalog.houses.Find(house => house.id == offer.id)?.type != category) continue;
                // Index within the current page. For example, with 30 per page on page 1, the 45th
                // matching offer lands at index 14 and is drawn in slot 15.
                int indexOnPage = shownHouses++ - housePage * pageSize;
                if (indexOnPage >= 0 && indexOnPage < pageSize) FarmOfferButton(w, h, indexOnPage + slot, offer, ref tooltip);
            }
            // Next appears only when matching offers remain beyond the current page.
            if (housePage > 0 && FarmButton(w, h, 31, shopCatalog.backIcon, "Назад по списку", ref tooltip, true)) housePage--;
            if (shownHouses > (housePage + 1) * pageSize && FarmButton(w, h, 32, shopCatalog.nextIcon, "Вперёд по списку", ref tooltip, true)) housePage++;
        }
        /// <summary>
        /// Outputs the pointer position and reports whether it is over the world rather than over
        /// the HUD.
        /// </summary>
        bool AimPointer(out Vector2 position) {
            // Without a pointer inside the window, the position becomes (-1, -1), which lies
            // outside any camera rect and so returns false.
            position = PointerInside() ? Mouse.current.position.ReadValue() : new Vector2(-1f, -1f);
            float scale = UiScale;
            return worldCamera.pixelRect.Contains(position) && !OverHud(new Vector2(position.x / scale, (Screen.height - position.y) / scale), Screen.width / scale, Screen.height / scale);
        }
        /// <summary>
        /// Shown with party members or while the chat group panel is open.
        /// </summary>
        bool PartyPanelVisible => partyMembers.Length > 0 || chatGroupPanel;
        /// <summary>
        /// Party size is capped at 6. Once in a party, only the leader may invite.
        /// </summary>
        bool CanInviteParty => partyMembers.Length < 6 && (partyMembers.Length == 0 || partyLeader == LocalId);
        bool CanInvitePlayer(string name) => CanInviteParty && !string.IsNullOrEmpty(name) && name != localName && !partyMembers.Any(m => m.name == name);
        /// <summary>
        /// Returns the nearest living, aimable enemy along the ray within 600 units, and only one
        /// whose label may be shown. Players qualify only through CanAimAtPlayer.
        /// </summary>
        SelectableEntity PickSkillEnemy(Ray ray) {
            RaycastHit[] hits = Physics.RaycastAll(ray, 600f, ~0, QueryTriggerInteraction.Collide);
            // RaycastAll returns hits in no set order, so they are sorted nearest first.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var h in hits) {
                var e = h.collider.GetComponentInParent<SelectableEntity>();
                if (e && e.Id != LocalId && (e.InfiniteHealth || e.Health > 0) && (e.Kind == TargetKind.Monster || e.Kind == TargetKind.Enemy || e.Kind == TargetKind.TrainingDummy || e.Kind == TargetKind.Player && CanAimAtPlayer(e.Id)) && CanShowEntityLabel(e.Id, e.transform.position)) return e;
                // Trigger colliders let the search continue behind them. The first solid collider
                // stops it, so targets behind walls are never chosen.
                if (!h.collider.isTrigger) break;
            }
            return null;
        }
        /// <summary>
        /// Dungeons never allow aiming at players. Arenas allow it only during the fight phase
        /// against uneliminated opponents. The open world needs known PvP flags, no protected
        /// return and no safe zone, then a PK, aggressor or attack-peaceful state.
        /// </summary>
        bool CanAimAtPlayer(string id) {
            if (DungeonActive) return false;
            if (ArenaActive) return pvp.phase == "fight" && Array.Exists(pvp.members, member => member.id == id && member.team != pvp.team && !member.eliminated);
            // An unknown player id counts as not attackable.
            if (!playerPvpFlags.TryGetValue(id, out var state) || state.protectedReturn) return false;
            if (!string.IsNullOrEmpty(pvp?.safeZone)) return false;
            return state.pk || state.aggressor || pvp?.attackPeaceful == true;
        }
        /// <summary>
        /// Creates the ring on first use, then recolours and places it. aimHasTarget and
        /// aimPreviewDrawn are written for the cursor and the aiming code.
        /// </summary>
        void ShowAimRing(Vector3 position, float radius, bool enemy) {
            if (!aimingRing) { aimingRing = MakeRing("Прицел умения", 1f, AimAreaColor); aimingRing.widthMultiplier = 0.1f; }
            aimHasTarget = enemy;
            aimPreviewDrawn = true;
            Color c = enemy ? AimEnemyColor : AimAreaColor;
            aimingRing.material.color = c;
            aimingRing.startColor = aimingRing.endColor = c;
            aimingRing.transform.position = position + Vector3.up * 0.1f;
            // The ring is built with radius 1, so uniform scaling by radius sets its world size.
            aimingRing.transform.localScale = Vector3.one * radius;
            aimingRing.gameObject.SetActive(true);
        }
        /// <summary>
        /// Pairs with ShowAimRing's lazy creation.
        /// </summary>
        void ReleaseAimRing() {
            if (!aimingRing) return;
            // Reading .material gives the renderer its own material instance, which is destroyed
            // explicitly because destroying the GameObject does not free it.
            Destroy(aimingRing.material);
            Destroy(aimingRing.gameObject);
            aimingRing = null;
        }
        /// <summary>
        /// Plays the pickup sound once per loot id and ignores empty ids.
        /// </summary>
        void ConfirmGoldPickup(string id) {
            if (string.IsNullOrEmpty(id) || !heardLoot.Add(id)) return;
            heardLootOrder.Enqueue(id);
            // The set stays bounded by evicting the oldest id after 512, so a very old id could
            // sound again.
            if (heardLootOrder.Count > 512) heardLoot.Remove(heardLootOrder.Dequeue());
            worldAudio.GoldPickup();
        }
        /// <summary>
        /// Draws a red screen-edge vignette while the hero is under attack or a damage flash is
        /// still running. It only draws during Repaint and never once local health is zero.
        /// </summary>
        void DrawDamageFeedback() {
            bool underAttack = heroState != null && heroState.underAttack;
            float remain = damageFlashUntil - Time.unscaledTime;
            // Requires both stats and live health, so a dead hero never gets the overlay.
            if ((!underAttack && remain <= 0f) || localStats == null || localStats.health <= 0 || Event.current.type != EventType.Repaint) return;
            if (!damageVignette) {
                damageVignette = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "Damage edge fade" };
                damageVignette.wrapMode = TextureWrapMode.Clamp;
                damageVignette.filterMode = FilterMode.Bilinear;
                Color[] pixels = new Color[128 * 128];
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 128; x++) {
                        float horizontal = Mathf.Abs((x / 127f) * 2f - 1f), vertical = Mathf.Abs((y / 127f) * 2f - 1f);
                        // A rounded rectangular rim keeps the strong red border
                        // meaningful while leaving the center of the viewport readable.
                        float a = Mathf.Clamp01(Mathf.Pow(horizontal, 9f) + Mathf.Pow(vertical, 9f));
                        pixels[y * 128 + x] = new Color(0.7f, 0.015f, 0.01f, a * 0.72f);
                    }
                damageVignette.SetPixels(pixels); damageVignette.Apply(false, true);
            }
            Rect full = new Rect(0, 0, Screen.width, Screen.height);
            Color old = GUI.color;
            // Under attack, alpha pulses between 0.36 and 0.60. A flash adds a smoothstepped fade
            // over its last 0.8 seconds, and the stronger of the two is used.
            GUI.color = new Color(1, 1, 1, Mathf.Max(underAttack ? 0.48f + 0.12f * Mathf.Sin(Time.unscaledTime * 4f) : 0f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(remain / 0.8f))));
            GUI.DrawTexture(full, damageVignette);
            GUI.color = old;
        }
        /// <summary>
        /// Reads the server's visibility bitmask and ORs it into the explored memory. It then
        /// writes a shader texture and a minimap overlay. Grids outside 1..256 per side, missing
        /// data, bad Base64 or a wrong byte count are ignored.
        /// </summary>
        void ApplyFog(ServerMessage msg) {
            // Out-of-range dimensions or a missing mask leave the previous fog untouched.
            if (msg.fogWidth < 1 || msg.fogWidth > 256 || msg.fogHeight < 1 || msg.fogHeight > 256 || string.IsNullOrEmpty(msg.fog)) return;
            // A rebalance replaces the authoritative grid dimensions and every
            // retained exploration bit; otherwise a fresh fully-fogged response
            // would be drawn with the old area's visibility image.
            if (!fogTexture || fogWidth != msg.fogWidth || fogHeight != msg.fogHeight) {
                // ClearFog nulls the textures and explored array before new ones are allocated at
                // the new size.
                ClearFog(); fogWidth = msg.fogWidth; fogHeight = msg.fogHeight;
                fogTexture = new Texture2D(fogWidth, fogHeight, TextureFormat.RGBA32, false, true) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                fogMinimap = new Texture2D(fogWidth, fogHeight, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                fogPixels = new Color32[fogWidth * fogHeight]; minimapPixels = new Color32[fogPixels.Length]; explored = new bool[fogPixels.Length];
            }
            byte[] bits;
            try { bits = Convert.FromBase64String(msg.fog); } catch { return; }
            // Packed one bit per cell, rounded up to whole bytes. A 10 by 10 grid needs (100 + 7)
            // / 8 = 13 bytes.
            if (bits.Length != (fogPixels.Length + 7) / 8) return;
            for (int i = 0; i < fogPixels.Length; i++) {
                // Cell i uses bit i % 8 of byte i / 8, lowest bit first. Explored bits are only
                // ever set, never cleared, until the grid is rebuilt.
                explored[i] |= (bits[i / 8] & (1 << (i % 8))) != 0;
                fogPixels[i] = new Color32((byte)((bits[i / 8] & (1 << (i % 8))) != 0 ? 255 : 0), explored[i] ? (byte)255 : (byte)0, 0, 255);
                // Red marks visible now and green marks ever explored. Minimap alpha is 0 for
                // visible, 190 for explored and 255 for unexplored cells.
                minimapPixels[i] = new Color32(0, 0, 0, (bits[i / 8] & (1 << (i % 8))) != 0 ? (byte)0 : explored[i] ? (byte)190 : (byte)255);
            }
            fogTexture.SetPixels32(fogPixels); fogTexture.Apply(false);
            fogMinimap.SetPixels32(minimapPixels); fogMinimap.Apply(false);
            Shader.SetGlobalTexture("_WarFog", fogTexture);
            // Bounds are packed as left, bottom, width and height in world units, each cell
            // spanning fogSpacing.
            Shader.SetGlobalVector("_WarFogBounds", new Vector4(msg.fogLeft, msg.fogBottom, fogWidth * msg.fogSpacing, fogHeight * msg.fogSpacing));
            Shader.SetGlobalFloat("_WarFogEnabled", 1f);
        }
        /// <summary>
        /// Refreshes per-frame fog uniforms. Without nightSettings, fixed brightness defaults are
        /// used.
        /// </summary>
        void UpdateFogCamera() {
            if (LocalId == null || !worldCamera) return;
            Shader.SetGlobalVector("_WarFogCamera", worldCamera.transform.position);
            Shader.SetGlobalFloat("_WarFogExplored", nightSettings ? nightSettings.exploredBrightness : 0.24f);
            Shader.SetGlobalFloat("_WarFogHaze", nightSettings ? nightSettings.nightHaze : 0.28f);
            Shader.SetGlobalFloat("_WarFogDayExplored", nightSettings ? nightSettings.dayExploredBrightness : 0.72f);
            Shader.SetGlobalFloat("_WarFogDayUnexplored", nightSettings ? nightSettings.dayUnexploredBrightness : 0.38f);
        }
        /// <summary>
        /// Disables both war and arena fog and releases the textures. Nulling explored also makes
        /// the next ApplyFog rebuild the grid.
        /// </summary>
        void ClearFog() {
            Shader.SetGlobalFloat("_WarFogEnabled", 0f); Shader.SetGlobalFloat("_ArenaFogEnabled", 0f);
            // Both textures are destroyed explicitly because Unity does not garbage-collect them.
            if (fogTexture) Destroy(fogTexture); if (fogMinimap) Destroy(fogMinimap); fogTexture = fogMinimap = null; explored = null;
        }
        /// <summary>
        /// Resets the damage flash, forgets heard loot ids and frees the vignette, which the next
        /// hit rebuilds lazily.
        /// </summary>
        void ClearFeedback() { damageFlashUntil = 0f; heardLoot.Clear(); heardLootOrder.Clear(); if (damageVignette) Destroy(damageVignette); damageVignette = null; }
        /// <summary>
        /// Collapsed, the panel is 42 high. Expanded, it grows 52 per member from 153, with at
        /// least 220, and is capped to stop 70 above the chat window. Three members give 309 when
        /// the chat allows it.
        /// </summary>
        Rect PartyPanel => WindowRect("party", new Rect(14, 60, 326, partyExpanded ? Mathf.Min(Mathf.Max(220, 153 + partyMembers.Length * 52), Mathf.Max(220f, ChatRect(Screen.width / UiScale, Screen.height / UiScale).y - 70f)) : 42f));
        bool OverParty(Vector2 p) => PartyPanelVisible && PartyPanel.Contains(p);
    }
}
