/*
 * Runs the client side of the queued mini-game. Server snapshots arrive in ApplyMini, which stores
 * them in mini, swaps the ordinary world for the mini-game prefab and back through
 * SwitchMiniWorld, and passes each snapshot to miniPresentation. Player intents (queueing,
 * consent, casts, item use, purchases) leave through MiniSend as JSON tagged with the current
 * queue and match ids, while moves go through MoveTo. UpdateSlideInput reads keys and aim
 * previews, and SlideMoveFromScreen resolves clicks. They share miniAim, awaitingMove and the
 * hovered enemy: a targeted skill first sets miniAim, and the next click fires or cancels it.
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
        /// This is null unless the shop is open and a match is running without an outcome. An
        /// explicitly picked shop wins over the snapshot's shopId.
        /// </summary>
        public string SlideSelectedShopId => miniShop && mini != null && mini.outcome == null ?
            !string.IsNullOrEmpty(miniSelectedShop) ? miniSelectedShop : mini.shopId : null;

        /// <summary>
        /// Opening selects id, or the snapshot's shop when id is null. Opening also drops any
        /// pending aim or move, so the next click is not read as one.
        /// </summary>
        private void SetSlideShop(bool open, string id = null)
        {
            miniShop = open;
            miniSelectedShop = open ? id ?? mini?.shopId : null;
            miniLearn = false;
            if (open)
            {
                miniAim = null;
                awaitingMove = false;
            }
        }

        private void UseSlideSkill(string id)
        {
            // The skill must exist in the snapshot with canCast true. A missing skill yields null,
            // which also fails this test.
            if (mini.skills.FirstOrDefault(s => s.id == id)?.canCast != true)
            {
                return;
            }
            awaitingMove = false;
            if (id == "leap") // прыжок: цель не нужна
            {
                miniAim = null;
                MiniSend("mini_cast", id);
                return;
            }
            // Other skills only arm miniAim. The cast is sent by the next click in
            // SlideMoveFromScreen, or cancelled by right click or Escape.
            miniAim = id;
        }

        /// <summary>
        /// True while the instantiated mini world exists, because a destroyed Unity object converts
        /// to false.
        /// </summary>
        private bool MiniActive => miniVisual;

        /// <summary>
        /// A prompt is due in the consent or ready phase until the snapshot marks it accepted.
        /// </summary>
        private bool MiniPrompt => mini != null && (mini.phase == "consent" || mini.phase == "ready") &&
            !mini.accepted;

        /// <summary>
        /// Server time is extrapolated from the last snapshot. With mini.now 100 received at
        /// unscaled time 50, at time 52.5 this gives 102.5; deadlines are compared against it.
        /// </summary>
        private double MiniNow => (mini?.now ?? 0) + Time.unscaledTime - miniReceived;

        private void MiniSend(string type, string target = null, bool enabled = false, double x = 0,
            double z = 0, string actorId = null)
        {
            // Queueing for slide_ninja, or accepting consent or ready in a slide_ninja match,
            // needs the map prefab, because entering that match instantiates slideMap.prefab.
            bool needsMap = type == "mini_queue" && target == "slide_ninja" ||
                (type == "mini_consent" || type == "mini_ready") && enabled && mini?.gameId == "slide_ninja";
            if (needsMap && !slideMap.prefab)
            {
                string queue = mini?.queueId;
                string phase = mini?.phase;
                // The send waits for WithMap's callback. It is repeated only if the queue and
                // phase captured now are unchanged, so a late load never answers a newer prompt.
                // The retry passes through the same prefab check again.
                WithMap(slideMap, () =>
                {
                    if (mini?.queueId == queue && mini?.phase == phase)
                    {
                        MiniSend(type, target, enabled, x, z, actorId);
                    }
                });
                return;
            }
            // Nothing is sent without a socket or a local id, but the next-frame input pause below
            // still applies. shopId is attached only to purchases.
            if (socket != null && LocalId != null)
            {
                socket.Send(JsonUtility.ToJson(new MiniIntent
                {
                    type = type,
                    target = target,
                    enabled = enabled,
                    x = x,
                    z = z,
                    actorId = actorId,
                    shopId = type == "mini_buy" ? SlideSelectedShopId : null,
                    queueId = mini?.queueId,
                    matchId = mini?.runId
                }));
            }
            inputResumeFrame = Time.frameCount + 1;
        }

        private void UseSlideItem(int slot)
        {
            // Slots past the item list, reached with keys 1–6, are ignored.
            if (slot >= mini.inventoryIds.Length)
            {
                return;
            }
            MiniSend("mini_use", mini.inventoryIds[slot]);
        }

        private void ApplyMini(MiniGameView value)
        {
            if (value == null) return;
            // An empty outcome becomes null, so all later checks test only for null.
            if (string.IsNullOrEmpty(value.outcome)) value.outcome = null;
            var competition = !string.IsNullOrEmpty(value.worldPrefab);
            // When ServerMapReady returns false, the snapshot is dropped and mini keeps its old
            // value.
            if (!ServerMapReady(slideMap, value.worldPrefab == "MiniGames/SlideNinja")) return;
            // This must be computed before mini is overwritten, since it compares with the
            // previous snapshot. Same run, a higher revive count and no outcome mean play goes on
            // after a revive.
            bool continued = competition && mini?.runId == value.runId &&
                mini != null && value.revives > mini.revives && value.outcome == null;
            mini = value;
            miniReceived = Time.unscaledTime;
            // Entering or leaving depends only on whether the snapshot names a worldPrefab.
            bool switched = competition != MiniActive;
            if (switched) SwitchMiniWorld(competition);
            // A pending prompt closes the other panels, dialogue, trade, skill aiming and chat
            // input.
            if (MiniPrompt)
            {
                eventsOpen = heroOpen = menuOpen = questBookOpen = professionsOpen = false;
                CloseDialogue();
                CloseTrade();
                aimingSkill = null;
                EndChatInput();
            }
            if (!MiniActive) return;
            if (value.outcome != null) { SetSlideShop(false); miniAim = null; awaitingMove = false; }
            miniPresentation.Apply(this, value, LocalId);
            // After a switch, the camera jumps straight to the local hero, and the rendered focus
            // and height velocity are reset so nothing pans over from the old world. After a
            // revive, it pans from the current rendered focus instead.
            if (switched && miniPresentation.LocalPosition(out Vector3 focus))
            {
                SetCameraFocus(focus);
                renderedFocus = cameraFocus;
                heightVelocity = 0;
            }
            else if (continued)
            {
                followPlayer = true;
                slidePanFrom = renderedFocus;
                slidePanStart = Time.unscaledTime;
            }
        }

        /// <summary>
        /// First tears down what both directions share. Entering then saves the minimap, bounds,
        /// location, surface and day-night state, hides world geometry and spawns the prefab.
        /// Leaving destroys the prefab and restores exactly what was saved. When entering, mini
        /// must already hold the new snapshot.
        /// </summary>
        private void SwitchMiniWorld(bool enter)
        {
            slidePanStart = -1;
            SelectTarget(null);
            ClearTraining();
            ClearMobs();
            ClearFog();
            ClearNpcsAndQuests();
            questPoints = Array.Empty<Vector3>();
            if (destination)
            {
                destination.gameObject.SetActive(false);
            }
            if (questArrow)
            {
                questArrow.gameObject.SetActive(false);
            }
            miniAim = null;
            SetSlideShop(false);
            // HUD-модели отделены от обычного мира RenderTexture-камерой. Новую модель
            // выгружаем отдельно: удалить объект в боевом уровне недостаточно.
            miniHudModels?.Dispose();
            miniHudModels = null;
            eventsOpen = heroOpen = menuOpen = questBookOpen = professionsOpen = false;
            aimingSkill = null;
            CloseDialogue();
            CloseTrade();
            foreach (VillagerActor actor in actors.Values)
            {
                if (actor) Destroy(actor.gameObject);
            }
            actors.Clear();
            followPlayer = true;
            if (enter)
            {
                hudModels?.Dispose();
                hudModels = null;
                worldAudio.LeaveWorld();
                originalMinimap = minimapTexture;
                originalMapMin = mapMin;
                originalMapMax = mapMax;
                originalLocation = locationName;
                miniOriginalSurface = mapSurface;
                // Only geometry that is active now is hidden and recorded, so leaving reactivates
                // exactly those objects.
                foreach (GameObject ground in pvpWorldGeometry)
                {
                    if (ground && ground.activeSelf) { hiddenWorld.Add(ground); ground.SetActive(false); }
                }
                // SlideNinja uses the preloaded slideMap.prefab; any other world is loaded from
                // Resources by its path. layout is read without a null check, so the prefab needs
                // a MiniGameLayout.
                miniVisual = Instantiate(mini.worldPrefab == "MiniGames/SlideNinja" ?
                    slideMap.prefab : Resources.Load<GameObject>(mini.worldPrefab));
                var layout = miniVisual.GetComponent<MiniGameLayout>();
                miniPresentation = miniVisual.GetComponent<MiniGamePresentation>();
                mapSurface = miniVisual.GetComponent<MapSurface>();
                minimapTexture = layout.minimap;
                mapMin = layout.mapMin;
                mapMax = layout.mapMax;
                locationName = layout.rules.name;
                // The day-night cycle is paused with its enabled state kept, and the mini world
                // gets fixed sun and ambient light.
                if (dayNight)
                {
                    wasDayNightEnabled = dayNight.enabled;
                    dayNight.enabled = false;
                }
                if (RenderSettings.sun)
                {
                    RenderSettings.sun.intensity = 1;
                    RenderSettings.sun.color = new Color(.8f, .9f, 1);
                }
                RenderSettings.ambientLight = new Color(.5f, .55f, .65f);
            }
            else
            {
                if (miniVisual)
                {
                    // Destroy takes effect at the end of the frame, so the world is deactivated
                    // first to vanish at once.
                    miniVisual.SetActive(false);
                    Destroy(miniVisual);
                }
                miniVisual = null;
                miniPresentation = null;
                worldAudio.EnterWorld();
                foreach (GameObject ground in hiddenWorld)
                {
                    if (ground) ground.SetActive(true);
                }
                hiddenWorld.Clear();
                mapSurface = miniOriginalSurface;
                minimapTexture = originalMinimap;
                mapMin = originalMapMin;
                mapMax = originalMapMax;
                locationName = originalLocation;
                if (dayNight)
                {
                    dayNight.enabled = wasDayNightEnabled;
                    dayNight.Apply();
                }
            }
            // Pushes the transform changes to physics, so raycasts later in this frame use the
            // swapped world.
            Physics.SyncTransforms();
        }

        private void ClearMini()
        {
            if (MiniActive) SwitchMiniWorld(false);
            mini = null;
            miniCatalog = null;
        }

        private bool MiniGround(Vector2 screen, out Vector3 point)
        {
            // Here screen is in pixels. Hits are limited to 600 units on movementMask, and
            // triggers are ignored.
            if (Physics.Raycast(worldCamera.ScreenPointToRay(screen), out RaycastHit hit,
                600, movementMask, QueryTriggerInteraction.Ignore))
            {
                point = hit.point;
                return true;
            }
            point = default;
            return false;
        }

        private bool MiniMoveFromScreen(Vector2 screen)
        {
            return miniPresentation.HandlePointer(this, screen);
        }

        private void UpdateMiniInput()
        {
            miniPresentation.HandleInput(this);
        }

        private void DrawMiniHud(float w, float h)
        {
            miniPresentation.DrawHud(this, w, h);
        }
        // ПКМ по ступенькам всегда уводит героя к этой точке выбранным путём.
        public bool SlideMoveFromScreen(Vector2 screen)
        {
            // Returns true when the click is consumed. The order matters: a right click first
            // cancels aiming, a roots cast needs the enemy hovered this frame, then come moves and
            // ground casts, and a plain left click last tries a nearby shop.
            if (mini.outcome != null) return false;
            bool alternateAction = Mouse.current != null && Mouse.current.rightButton.wasPressedThisFrame;
            if (alternateAction && miniAim != null)
            {
                miniAim = null;
                aimPreviewDrawn = false;
                return true;
            }
            // UpdateSlideInput refreshes miniHoveredActor every frame, so with no enemy under the
            // pointer the click is ignored.
            if (miniAim == "roots")
            {
                if (miniHoveredActor == null)
                {
                    return false;
                }
                MiniSend("mini_cast", miniAim, false, miniHoveredPosition.x,
                    miniHoveredPosition.z, miniHoveredActor);
                miniAim = null;
                aimPreviewDrawn = false;
                return true;
            }
            // A right click or a pending M move first tries the presentation's own move-target
            // picking along the ray. Only when that finds nothing does the plain ground hit below
            // become the target.
            if (miniAim == null && (alternateAction || awaitingMove) &&
                miniPresentation is SlideNinjaPresentation picking &&
                picking.PickMoveTarget(worldCamera.ScreenPointToRay(screen), movementMask,
                    out Vector3 nearest))
            {
                SetSlideShop(false);
                MoveTo(nearest.x, nearest.z);
                return true;
            }
            if (!MiniGround(screen, out Vector3 point))
            {
                return false;
            }
            if (miniAim != null)
            {
                MiniSend("mini_cast", miniAim, false, point.x, point.z);
                miniAim = null;
                aimPreviewDrawn = false;
                return true;
            }
            if (alternateAction || awaitingMove)
            {
                SetSlideShop(false);
                MoveTo(point.x, point.z);
                return true;
            }
            // Левый клик по точке интереса больше не уводит с дороги: работает
            // магазин/устройство как в обычном мире. Переход остаётся доступен только
            // через явный ПКМ или клавишу M и тем же путём через ступени.
            MiniSpawn nearestShop = miniVisual.GetComponent<MiniGameLayout>().rules.spawns
                .Where(s => s.kind == "shop").OrderBy(s => Vector2.Distance(
                    screen, worldCamera.WorldToScreenPoint(new Vector3(
                        (float)s.x, Height((float)s.x, (float)s.z) + 2, (float)s.z))))
                .FirstOrDefault();
            if (nearestShop != null)
            {
                Vector3 shopScreenPoint = worldCamera.WorldToScreenPoint(new Vector3(
                    (float)nearestShop.x, Height((float)nearestShop.x, (float)nearestShop.z) + 2,
                    (float)nearestShop.z));
                if (shopScreenPoint.z > 0 && Vector2.Distance(screen, shopScreenPoint) < 70f * UiScale)
                {
                    SetSlideShop(true, nearestShop.id);
                    return true;
                }
            }
            // A left click anywhere else closes the shop and still counts as consumed.
            SetSlideShop(false);
            return true;
        }

        public void UpdateSlideInput()
        {
            // Cleared every frame, so a stale enemy is never targeted once the pointer leaves it
            // or aiming stops.
            miniHoveredActor = null;
            if (!MiniActive || InputBlocked || mini.outcome != null ||
                !Application.isFocused) return;
            Keyboard keys = Keyboard.current;
            if (keys != null) ReadSlideKeys(keys);
            // Aim previews: roots rings the enemy under the pointer with that enemy's radius, and
            // thaw rings the ground point with ThawRadius.
            if (miniAim == null || !AimPointer(out Vector2 pointer)) return;
            if (miniPresentation is SlideNinjaPresentation ninja)
            {
                if (miniAim == "roots" && ninja.PickEnemy(worldCamera.ScreenPointToRay(pointer),
                    movementMask, out miniHoveredActor, out miniHoveredPosition, out var radius))
                {
                    ShowAimRing(miniHoveredPosition, radius, true);
                }
                if (miniAim == "thaw" && MiniGround(pointer, out var center))
                {
                    ShowAimRing(center, ninja.ThawRadius, false);
                }
            }
        }

        private void ReadSlideKeys(Keyboard keys)
        {
            if (keys.escapeKey.wasPressedThisFrame)
            {
                // Escape cancels aim, shop and pending move. When it cancels an aim, input is also
                // held back until the next frame.
                if (miniAim != null) inputResumeFrame = Time.frameCount + 1;
                miniAim = null;
                SetSlideShop(false);
                awaitingMove = false;
            }
            if (keys.f1Key.wasPressedThisFrame) FocusHero();
            // M only arms a move; the next click performs it.
            if (keys.mKey.wasPressedThisFrame) awaitingMove = true;
            // Digits 1–6 use the snapshot's items 0–5. F casts leap at once, while T and E arm
            // thaw and roots.
            if (keys.digit1Key.wasPressedThisFrame) UseSlideItem(0);
            if (keys.digit2Key.wasPressedThisFrame) UseSlideItem(1);
            if (keys.digit3Key.wasPressedThisFrame) UseSlideItem(2);
            if (keys.digit4Key.wasPressedThisFrame) UseSlideItem(3);
            if (keys.digit5Key.wasPressedThisFrame) UseSlideItem(4);
            if (keys.digit6Key.wasPressedThisFrame) UseSlideItem(5);
            if (keys.fKey.wasPressedThisFrame) UseSlideSkill("leap");
            if (keys.tKey.wasPressedThisFrame) UseSlideSkill("thaw");
            if (keys.eKey.wasPressedThisFrame) UseSlideSkill("roots");
        }

        private void DrawMiniCatalog(Rect r)
        {
            ui.Label(new Rect(r.x + 32, r.y + 90, 850, 38), "Мини-игры · отдельные правила и личный результат",
                23, WowWindowKit.Gold, true, TextAnchor.MiddleLeft);
            int i = 0;
            // The separate miniCatalog wins over the snapshot's catalog. Rows are 190 apart.
            foreach (var game in miniCatalog ?? mini?.catalog ?? Array.Empty<MiniGameDefinition>())
            {
                var row = new Rect(r.x + 32, r.y + 150 + i++ * 190, r.width - 64, 172);
                Windows.Panel(row);
                ui.Label(new Rect(row.x + 20, row.y + 16, 750, 35), game.name, 25,
                    WowWindowKit.Gold, true, TextAnchor.MiddleLeft);
                ui.Label(new Rect(row.x + 20, row.y + 57, 560, 95),
                    game.description + "\nДо " + game.capacity + " игроков · поиск " + Duration(game.searchSeconds) +
                    "\nПобеда: " + game.rewardGold + " золота. Проигрыш и выход: без награды.",
                    17, Cream, false, TextAnchor.MiddleLeft);
                // Searching is enabled only when the snapshot marks the player both eligible and
                // leader.
                if (Windows.Button(new Rect(row.xMax - 246, row.y + 104, 226, 42), "Поиск игры", false,
                    mini != null && mini.eligible && mini.leader, 19))
                {
                    MiniSend("mini_queue", game.id);
                }
            }
        }

        private bool OverMini(Vector2 p, float w, float h)
        {
            // The pointer counts as over mini UI in two cases. Inside the mini world, that is the
            // bottom HUD strip, or anywhere once an outcome is shown. While queued outside it,
            // that is the queue panel.
            return (MiniActive && (p.y > h - HudHeight || mini.outcome != null)) ||
                (mini != null && mini.phase != "idle" && !MiniActive &&
                    QueuePanel(w).Contains(p));
        }

        private void DrawMini(float w, float h)
        {
            if (mini == null) return;
            // GUI.enabled is forced on so the queue panel and prompt stay usable even if the
            // caller disabled GUI, and it is restored at the end.
            bool saved = GUI.enabled;
            GUI.enabled = true;
            if (!MiniActive && mini.phase != "idle")
            {
                var q = QueuePanel(w);
                ui.Panel(q);
                // During search, the panel shows players found and the time until start, using
                // MiniNow. Cancel is hidden while entering.
                string state = mini.phase == "search"
                    ? "Мини-игра: " + mini.found + " / " + mini.capacity + " · старт через " +
                        Duration(mini.deadline - MiniNow)
                    : (mini.phase == "entering" ? "Входим в мини-игру…" :
                        "Мини-игра: подтверждение участников");
                ui.Label(new Rect(q.x + 14, q.y + 8, 420, 48), state, 17, Cream, true, TextAnchor.MiddleLeft);
                if (mini.phase != "entering" && ui.Button(
                    new Rect(q.xMax - 125, q.y + 16, 112, 32), "Отмена", false, false, true, 15))
                {
                    MiniSend("mini_cancel");
                }
            }
            if (MiniPrompt)
            {
                var r = new Rect(w / 2 - 290, h / 2 - 130, 580, 260);
                Windows.Window(r, mini.phase == "consent" ? "Группа приглашена в мини-игру" :
                    "Матч найден · " + mini.found + " из " + mini.capacity + " игроков",
                    WowWindowKit.Seal.Event);
                ui.Label(new Rect(r.x + 25, r.y + 112, 530, 40f),
                    "Подтверди участие: " + Duration(mini.deadline - MiniNow),
                    20, Cream, false, TextAnchor.MiddleCenter);
                // Both buttons answer the current phase with enabled true or false. Accepting a
                // slide_ninja match may wait for the map inside MiniSend.
                string type = mini.phase == "ready" ? "mini_ready" : "mini_consent";
                if (Windows.Button(new Rect(r.x + 35, r.y + 180, 235, 45), "Участвовать", false, true, 20))
                    MiniSend(type, null, true);
                if (Windows.Button(new Rect(r.x + 310, r.y + 180, 235, 45), "Отказаться", false, true, 20))
                    MiniSend(type, null, false);
            }
            GUI.enabled = saved;
        }
    }
}
