/*
 * Runs the client's per-frame loop: it drains queued server messages, routes each by type to the
 * matching apply or clear routine, then turns mouse input into camera, zoom and world clicks. Most
 * message types are handled only while LocalId is set; the welcome message sets it, and
 * ClearActors resets it to null. Clicks go through MoveFromScreen, which picks farm objects, world
 * targets or ground using raycasts and then sends moves or intents. ApplyState keeps one
 * VillagerActor per reported player and destroys actors missing from the latest snapshot.
 * CloseConnection and ClearActors run together on logout, error and offline, so that no socket,
 * queued message or scene object survives the session.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Obvera.Dedicated;

namespace Obvera
{
    public partial class OnlineWorld : MonoBehaviour
    {
        /// <summary>
        /// Created on first access and cached in windowKit, so every later call reuses the same kit
        /// built around ui.
        /// </summary>
        WowWindowKit Windows => windowKit ?? (windowKit = new WowWindowKit(ui));

        void Update()
        {
            // Both flags start false every frame, and the handlers below set them again. If no aim
            // preview is drawn this frame, the ring is hidden at the end of Update.
            aimHasTarget = aimPreviewDrawn = false;
            // Drains every pending message before any input is handled, so clicks this frame
            // already see the newest state.
            while (ReadMapMessage(out string json))
            {
                ServerMessage msg;
                // A message that fails to parse is skipped, and the loop moves on to the next one.
                try { msg = JsonUtility.FromJson<ServerMessage>(json); } catch { continue; }
                // Before login no map can be pending. Once logged in, WaitForMapAssets may hold a
                // message back while map assets load, and that message gets no further handling
                // now.
                if (LocalId != null && WaitForMapAssets(msg, json)) continue;
                // Only these two reply types carry the id of a move request, so only they close a
                // move round-trip on the socket.
                if (msg.moveId > 0 && (msg.type == "move_target" || msg.type == "notice")) socket?.RecordMoveResponse(msg.moveId);
                if (msg.daySeconds > 0 && dayNight) dayNight.Synchronize(msg.worldTime, msg.daySeconds, msg.nightSeconds);
                // The handshake needs the server to report exactly 18 action slots. On any other
                // count the client disconnects gracefully, clears the scene and sets a status
                // message, instead of entering the world with a mismatched inventory layout.
                if (msg.type == "welcome" && msg.actionSlotCount != InventoryLayout.ActionSlots)
                {
                    CloseConnection(true); ClearActors(); busy = false;
                    status = "Версии инвентаря клиента и сервера различаются. Обнови клиент и проверь версию игрового сервера.";
                }
                else if (msg.type == "welcome")
                {
                    socket?.AcceptedWelcome();
                    // splitState decides whether inventory arrives inside each state snapshot or
                    // only through separate inventory_state messages (see the !splitState check in
                    // the state branch).
                    splitState = msg.splitState;
                    // Setting LocalId is what enables the handlers below that require a logged-in
                    // player.
                    LocalId = msg.id; localName = msg.name; busy = false; status = "В мире"; worldAudio.EnterWorld();
                }
                else if (msg.type == "pong")
                {
                    // Parsed a second time into PongMessage because the ping id and report fields
                    // are not part of ServerMessage.
                    var pong=JsonUtility.FromJson<PongMessage>(json);
                    socket?.RecordPong(pong.pingId,pong.report);
                } else if (msg.type == "mini_catalog" && LocalId != null) miniCatalog = msg.games ?? Array.Empty<MiniGameDefinition>();
                else if (msg.type == "mini" && LocalId != null) ApplyMini(msg.mini);
                else if (msg.type == "dungeon" && LocalId != null) ApplyDungeon(msg.dungeon);
                else if (msg.type == "pvp" && LocalId != null) ApplyPvp(msg.pvp);
                else if (msg.type == "hero" && LocalId != null) ApplyHero(msg.hero);
                else if (msg.type == "chat" && LocalId != null) ApplyChat(msg.chat);
                else if (msg.type == "fog" && LocalId != null) ApplyFog(msg);
                else if (msg.type == "inventory_state" && LocalId != null) ApplyInventory(msg);
                else if (msg.type == "inventory_revision" && LocalId != null) inventoryRevision = msg.inventoryRevision;
                else if (msg.type == "combat_events" && LocalId != null && !FarmActive && !MiniActive && requiredMap == null) { ApplyTrainingHits(msg.combat); ApplyMobHits(msg.combat); ApplyHarvestHits(msg.combat); ApplySkillEvents(msg.skillEvents); }
                else if (msg.type == "respawn" && LocalId != null)
                {
                    // Resets the damage flash and puts the camera back on the respawn point, with
                    // height taken from the terrain.
                    damageFlashUntil = 0;
                    cameraFocus = new Vector3(msg.x, Height(msg.x, msg.z), msg.z); followPlayer = true;
                }
                else if (msg.type == "sanctuary" && LocalId != null) { worldAudio.Sanctuary(msg.id); status = msg.message; noticeUntil = Time.time + 4; }
                else if (msg.type == "visibility" && LocalId != null) ApplyVisibility(msg.visibleIds);
                else if ((msg.type == "player_trade" || msg.type == "player_trade_closed") && LocalId != null) ApplyPlayerTrade(msg);
                else if (msg.type == "inventory_chest" && LocalId != null) { inventoryChest = msg; if (gearOpen) SetGearOpen(false); }
                else if (msg.type == "chest_closed" && inventoryChest?.id == msg.id) inventoryChest = null;
                else if (msg.type == "trade" && LocalId != null) ApplyTrade(msg);
                else if ((msg.type == "trade_done" || msg.type == "trade_rejected" || msg.type == "trade_closed") && LocalId != null) ApplyTradeResult(msg);
                else if (msg.type == "wallet" && LocalId != null) localGold = msg.gold;
                else if (msg.type == "loot_collected" && LocalId != null) ConfirmGoldPickup(msg.id);
                else if (msg.type == "farm_harvested" && FarmActive) worldAudio.FarmHarvest(shopCatalog.harvestSound);
                else if (msg.type == "farm_sold" && FarmActive) worldAudio.GoldPickup();
                else if (msg.type == "quest_completed" && LocalId != null) worldAudio.QuestCompleted();
                else if (msg.type == "quests" && LocalId != null) ApplyQuests(msg);
                else if (msg.type == "quest_route" && LocalId != null) ApplyQuestRoute(msg);
                else if (msg.type == "dialogue" && LocalId != null) {
                    // menuOpen and questBookOpen close so the dialogue is the only open panel.
                    // inputResumeFrame is set to the next frame number.
                    dialogue = msg; dialogueIndex = 0; menuOpen = false; questBookOpen = false; inputResumeFrame = Time.frameCount + 1;
                    // The greeting sound plays only when an NPC catalog is loaded and holds a
                    // model with the dialogue's npcId.
                    var npc = npcCatalog ? Array.Find(npcCatalog.models, n => n.id == msg.npcId) : null;
                    if (npc != null) worldAudio.NpcGreeting(npc.greetings);
                }
                else if (msg.type == "dialogue_close") { CloseDialogue(); inputResumeFrame = Time.frameCount + 1; }
                else if (msg.type == "notice") { status = msg.message; noticeUntil = Time.time + 3; destination.gameObject.SetActive(false); }
                else if (msg.type == "move_target") { destination.Show(new Vector3(msg.x, Height(msg.x, msg.z) + 0.08f, msg.z)); hudModels?.Speak(worldAudio.Acknowledge(false)); }
                else if (msg.type == "stopped") destination.gameObject.SetActive(false);
                else if (msg.type == "harvest_target") { if (HarvestTree.Instances.TryGetValue(msg.id,out var t)) SelectTree(t); hudModels?.Speak(worldAudio.Acknowledge(true)); destination.gameObject.SetActive(false); }
                else if (msg.type == "attack_target") { hudModels?.Speak(worldAudio.AttackAcknowledgement()); status = "Атака: " + msg.name + ". X — остановиться."; noticeUntil = Time.time + 2; destination.gameObject.SetActive(false); }
                else if (msg.type == "promo_result") ApplyPromoResult(msg);
                else if (msg.type == "error")
                {
                    // Error and offline both end the session the same way, with a non-graceful
                    // close followed by a full scene reset.
                    status = msg.message; busy = false; CloseConnection(); ClearActors();
                }
                else if (msg.type == "offline")
                {
                    status = msg.message; busy = false; CloseConnection(); ClearActors();
                }
                else if (msg.type == "state" && LocalId != null && msg.players != null && !ApplyFarmState(msg))
                {
                    // ApplyFarmState runs first in the condition. When it returns true the
                    // snapshot counts as farm state, and none of the world updates below run.
                    totalPlayers = msg.totalPlayers;
                    ApplyMini(msg.mini);
                    // The order matters. Mini-game state is applied first, and while a mini-game
                    // or the slide map is active, PvP, dungeon and world state are skipped. The
                    // den map gets PvP and dungeon updates but not players, mobs or inventory.
                    if (MiniActive) continue;
                    if (requiredMap == slideMap) continue;
                    ApplyPvp(msg.pvp);
                    ApplyDungeon(msg.dungeon);
                    if (requiredMap == denMap) continue;
                    ApplyVisibility(msg.visibleIds);
                    harvesting = msg.harvesting; harvestFraction = msg.harvestFraction;
                    // Inventory is read from the snapshot only when the server did not enable
                    // splitState at welcome.
                    ApplyState(msg.players); ApplyTraining(msg.targets, msg.combat); ApplyNpcs(msg.npcs); ApplyMobs(msg); ApplyWork(msg); ApplyHero(msg.hero); ApplyHeroVisuals(msg); if (!splitState) ApplyInventory(msg); UpdateInventoryContext(msg); worldAudio.WorldTime(msg.worldTime,msg.daySeconds);
                }
            }
            // Runs after the drain every frame, whether or not any message arrived.
            FinishMapRequest();
            // Keyboard and chat input run only in the world with no map dialog open. Mini-game
            // input replaces hero input, and the farm takes neither.
            if (LocalId != null && MapDialog == null) { UpdateChatInput(); if (MiniActive) UpdateMiniInput(); else if (!FarmActive) UpdateHeroInput(); }
            if (LocalId != null && Mouse.current != null)
            {
                // Screen pixels have their origin at the bottom left, while the layout uses the
                // top left and is scaled by UiScale. With height 1080, UiScale 2 and cursor y
                // 1000, the layout y is (1080-1000)/2 = 40.
                Vector2 screenPoint = Mouse.current.position.ReadValue(), mouse = new Vector2(screenPoint.x / UiScale, (Screen.height - screenPoint.y) / UiScale);
                float layoutWidth = Screen.width / UiScale, layoutHeight = Screen.height / UiScale;
                bool pressed = Mouse.current.leftButton.wasPressedThisFrame || Mouse.current.rightButton.wasPressedThisFrame;
                // seedBed is captured before the click is handled. Any press inside the window
                // gives the seed menu a chance to close itself when the click lands outside it.
                var seed = seedBed; if (seed != null && (pressed || Mouse.current.middleButton.wasPressedThisFrame) && PointerInside()) DismissSeedMenuOutside(BottomHudPoint(mouse, layoutWidth, layoutHeight));
                bool over = OverHud(mouse, layoutWidth, layoutHeight);
                if (!InputBlocked && !over && PointerInside())
                {
                    float wheel = Mouse.current.scroll.ReadValue().y;
                    // Adding 3 modulo 4 is one quarter turn backwards. From 0, scrolling down
                    // gives 3 and scrolling up gives 1.
                    if (FarmActive && CanRotatePlacement) { if (wheel != 0) placementTurns = (placementTurns + (wheel > 0 ? 1 : 3)) % 4; }
                    else zoom = Mathf.Clamp(zoom - wheel * 0.015f, 5.5f, 48f);
                }
                // Clicks are ignored while a skill is being aimed, while input is blocked, or
                // while the pointer is over the HUD or outside the window.
                if (aimingSkill == null && !InputBlocked && !over && PointerInside() && pressed)
                {
                    // A right button press counts as an interact click, a left press as plain
                    // select or move.
                    MoveFromScreen(screenPoint, Mouse.current.rightButton.wasPressedThisFrame);
                    awaitingMove = false;
                    // The seed menu is cleared only if the click left the same one open, so a new
                    // menu opened by this click is kept.
                    if (seed != null && ReferenceEquals(seed, seedBed)) seedBed = null;
                }
                if (!InputBlocked) CameraInput();
            }
            // HUD models are built on first use with the local skin. Without a day/night cycle
            // they get fixed times (450 into a 1200/600 cycle).
            if (LocalId != null && !MiniActive) { if (hudModels == null) hudModels = new WarcraftHudModels(worldCamera, Skin(localSkin)); if (dayNight) hudModels.Update(dayNight.Seconds, dayNight.daySeconds, dayNight.nightSeconds, MapDialog == null, true); else hudModels.Update(450, 1200, 600, MapDialog == null, true); }
            else if (LocalId != null && miniPresentation is SlideNinjaPresentation) { if (miniHudModels == null) miniHudModels = new WarcraftHudModels(worldCamera, Resources.Load<CharacterSkin>("MiniGames/IllidanSkin")); miniHudModels.Update(600, 1200, 600, MapDialog == null, !miniShop); }
            // Runs every frame, even when not logged in.
            UpdateSelection(); UpdateWorkPrompt(); if (!aimPreviewDrawn && aimingRing) aimingRing.gameObject.SetActive(false); UpdateFrameRate();
        }

        /// <summary>
        /// Returns true when the click was used for a selection, move or intent, and false when
        /// input is blocked or nothing usable was hit.
        /// </summary>
        public bool MoveFromScreen(Vector2 mouse, bool interact = false)
        {
            if (InputBlocked) return false;
            if (MiniActive) return MiniMoveFromScreen(mouse);
            Ray ray = worldCamera.ScreenPointToRay(mouse);
            if (FarmActive)
            {
                // On the farm, a right click while placing a building goes back to the shop
                // instead of acting on the world.
                if (interact && placing != null) return FarmShopBack();
                // The wagon is only pickable when nothing is being placed.
                if (placing == null && farmWagon && farmWagon.Pick(ray)) { SetFarmPage(FarmPage.Wagon); return true; }
                // Left clicks pass true here and right clicks false. Crops are checked before
                // plots, and the ground is tried last.
                if (InteractFarmCrop(ray, !interact)) return true;
                if (!interact && SelectFarmPlot(mouse, ray)) return true;
                if (!TryPickGround(ray, out Vector3 farmPoint)) return false;
                selectedFarmBuilding = null;
                MoveTo(farmPoint.x, farmPoint.z); return true;
            }
            var target = PickWorldTarget(ray, interact);
            // Ground inside a work station's radius beats an empty hit or a tree, so the click
            // walks to the station and the selection is cleared.
            if ((!target || target is HarvestTree) && TryPickWorkStationGround(ray, out Vector3 stationPoint)) { SelectTarget(null); MoveTo(stationPoint.x, stationPoint.z); return true; }
            // A quest crop is never kept as the selection. Clicking it sends a gather intent with
            // its node id.
            if (target is QuestCrop crop) { SelectTarget(null); QuestIntent("quest_gather", null, crop.nodeId); return true; }
            // A left click on a tree only selects it, and a right click also sends a harvest
            // intent.
            if (target is HarvestTree tree) { SelectTree(tree); if (interact) QuestIntent("harvest", null, tree.nodeId); return true; }
            if (target is SelectableEntity entity)
            {
                // NPC handling, including the interact flag, is left to SelectNpc.
                if (entity.Kind == TargetKind.Npc) return SelectNpc(entity, interact);
                SelectTarget(entity);
                // Loot whose id starts with "chest_" opens as an inventory chest. Other loot is
                // picked up through a loot intent.
                if (interact && entity.Kind == TargetKind.Loot) { if (entity.Id.StartsWith("chest_")) InventorySend("inv_open", target: entity.Id); else QuestIntent("loot", null, entity.Id); }
                else if (interact && (entity.Kind == TargetKind.TrainingDummy || entity.Kind == TargetKind.Enemy || entity.Kind == TargetKind.Monster || entity.Kind == TargetKind.Player && entity.Id != LocalId)) AttackTraining(entity.Id);
                return true;
            }
            if (!TryPickGround(ray, out Vector3 point)) return false;
            // A plain left click on ground clears the selection. A right click moves but keeps the
            // current target.
            if (!interact) SelectTarget(null);
            MoveTo(point.x, point.z);
            return true;
        }

        /// <summary>
        /// Only terrain or objects with MapGround count as ground. Triggers are ignored and the ray
        /// reaches 600 units, so a click on any other collider fails.
        /// </summary>
        bool TryPickGround(Ray ray, out Vector3 point)
        {
            point = default;
            if (!Physics.Raycast(ray, out RaycastHit hit, 600f, movementMask, QueryTriggerInteraction.Ignore) || !(hit.collider is TerrainCollider || hit.collider.GetComponent<MapGround>())) return false;
            point = hit.point;
            return true;
        }

        /// <summary>
        /// Measures horizontal distance only. With a radius of 3 and an offset of (2, 5, 2), the
        /// squared distance is 4+4 = 8 ≤ 9, so the point counts as inside.
        /// </summary>
        bool TryPickWorkStationGround(Ray ray, out Vector3 point)
        {
            if (!TryPickGround(ray, out point)) return false;
            foreach (var station in FindObjectsByType<WorkStation>())
            {
                Vector3 delta = point - station.transform.position; delta.y = 0;
                if (delta.sqrMagnitude <= station.WorldRadius * station.WorldRadius) return true;
            }
            return false;
        }

        Component PickWorldTarget(Ray ray, bool includeCrop)
        {
            // NPCs come from a separate pick, and its distance is compared with each physics hit.
            SelectableEntity npc = PickNpc(ray, out float npcDistance);
            RaycastHit[] hits = Physics.RaycastAll(ray, 600f, ~0, QueryTriggerInteraction.Collide);
            // RaycastAll gives hits in no fixed order, so they are sorted nearest first.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var hit in hits)
            {
                // An NPC closer than the current hit wins over it.
                if (npc && npcDistance < hit.distance) return npc;
                var crop = includeCrop ? hit.collider.GetComponentInParent<QuestCrop>() : null;
                if (crop && crop.CanPick(hit.collider) && WorldPointVisible(crop.transform.position)) return crop;
                var tree = hit.collider.GetComponentInParent<HarvestTree>();
                // Trees are pickable only while a job with a non-empty id is active.
                if (tree && !string.IsNullOrEmpty(work?.id) && TreeVisible(tree)) return tree;
                var entity = hit.collider.GetComponentInParent<SelectableEntity>();
                if (entity && CanShowEntityLabel(entity.Id, entity.transform.position)) return entity;
                // A solid collider with no target blocks everything behind it, while trigger
                // colliders let the ray pass.
                if (!hit.collider.isTrigger) return null;
            }
            // Reached when every hit was a non-target trigger or there were no hits, so the result
            // is the NPC or null.
            return npc;
        }

        /// <summary>
        /// Treats states as the full player list. Players that are missing are removed after the
        /// loop.
        /// </summary>
        void ApplyState(PlayerState[] states)
        {
            var current = new HashSet<string>();
            foreach (PlayerState state in states)
            {
                current.Add(state.id);
                // PvP flags are stored per player id before the actor is updated.
                playerPvpFlags[state.id] = state;
                var skin = Skin(state.skin);
                if (!actors.TryGetValue(state.id, out VillagerActor actor))
                {
                    var character = new GameObject("Player_" + state.name);
                    character.transform.position = new Vector3(state.x, Height(state.x, state.z), state.z);
                    actor = character.AddComponent<VillagerActor>(); actor.InitializePlayer(this, state, skin); actors.Add(state.id, actor);
                    var selectable = character.AddComponent<SelectableEntity>(); selectable.Id = state.id; selectable.Kind = TargetKind.Player;
                    // A trigger capsule from 0 to 2.2 units tall makes the player clickable
                    // without blocking the movement raycast, which ignores triggers.
                    var collider = character.AddComponent<CapsuleCollider>(); collider.center = Vector3.up * 1.1f; collider.height = 2.2f; collider.radius = 0.5f; collider.isTrigger = true;
                    // The camera jumps to the local player only when its actor is first created.
                    if (state.id == LocalId) cameraFocus = character.transform.position;
                }
                else actor.SetSkin(skin);
                actor.Apply(state); var entity = actor.GetComponent<SelectableEntity>(); entity.Effects = state.effects; entity.DisplayName = state.name; entity.Health = state.stats.health; entity.MaxHealth = state.stats.maxHealth; entity.Mana = state.stats.mana; entity.MaxMana = state.stats.maxMana;
                if (state.id == LocalId)
                {
                    // The death sound plays only when health goes from above zero to zero or
                    // below, so it plays once per death, not on every snapshot.
                    if (localStats != null && localStats.health > 0 && state.stats.health <= 0) worldAudio.PlayerDeath(Skin(localSkin));
                    ApplyLocalSkin(state.skin);
                    localStats = state.stats; localRespawn = state.respawnIn;
                }
            }
            var remove = new List<string>();
            // Removals are collected first because the dictionary cannot change while it is being
            // enumerated.
            foreach (var pair in actors) if (!current.Contains(pair.Key)) remove.Add(pair.Key);
            foreach (string id in remove) { Destroy(actors[id].gameObject); actors.Remove(id); }
        }

        public static LineRenderer MakeRing(string name, float radius, Color color)
        {
            var line = new GameObject(name).AddComponent<LineRenderer>();
            // Local space keeps the ring attached to whatever it is parented to. loop joins the
            // last of the 64 points back to the first.
            line.useWorldSpace = false; line.loop = true; line.positionCount = 64; line.widthMultiplier = 0.055f;
            var marker = Resources.Load<Material>("Marker");
            // A new material is made from the shared Marker asset, or from URP Unlit if Marker is
            // missing, so setting the color touches only this ring.
            line.material = marker ? new Material(marker) : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            line.material.color = color;
            line.startColor = line.endColor = color;
            for (int i = 0; i < 64; i++)
            {
                float angle = i * Mathf.PI * 2f / 64;
                // Points are evenly spaced at 2π/64 radians, each lifted 0.045 to sit just above
                // the ground.
                line.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, 0.045f, Mathf.Sin(angle) * radius));
            }
            return line;
        }

        void ClearActors()
        {
            // The farm is left first, before inventory and world objects are cleared.
            SwitchFarm(null);
            ResetInventory(); ClearMini(); ClearDungeon(); ClearPvp(); playerPvpFlags.Clear(); ClearPlayerTrade(); ClearPromo();
            ClearHero(); ClearFeedback(); ClearChat(); if (destination) destination.gameObject.SetActive(false); SelectTarget(null); visibleEntities.Clear();
            foreach (VillagerActor actor in actors.Values) Destroy(actor.gameObject);
            // Ends with LocalId set to null, which stops the logged-in message handlers until the
            // next welcome.
            actors.Clear(); ClearTraining(); ClearNpcsAndQuests(); ClearMobs(); ClearWork(); trade = null; inventory = Array.Empty<InventoryItemView>(); worldAudio.LeaveWorld(); LocalId = null; localStats = null; localGold = 0; localName = "";
            menuOpen = false; questBookOpen = false; hudModels?.Dispose(); hudModels = null;
        }

        void CloseConnection(bool graceful = false)
        {
            // Pending map requests and the after-load action are cleared so nothing from this
            // session runs after disconnect.
            ClearWaitingMap();
            requestedMap = requiredMap = null; afterMapLoad = null;
            if (socket)
            {
                // The message handler is detached before closing, so closing the socket cannot
                // deliver more messages into this object.
                socket.Message = null;
                socket.Close(graceful);
                Destroy(socket.gameObject);
                socket = null;
            }
            // Throws away messages still queued from the old connection, so they are not read
            // after a reconnect.
            while (incoming.TryDequeue(out _)) {}
        }

        public void Logout()
        {
            // A graceful close, unlike the error and offline paths.
            CloseConnection(true);
            ClearActors();
            busy = false;
            status = "Ты вышел из мира.";
        }

        void OnDestroy()
        {
            windowsRoutes?.Dispose();
            ReleaseMapBundles();
            ReleaseEquipmentPreview();
            ResetAtmosphereCamera();
            ClearFeedback();
            if (destination) Destroy(destination.gameObject);
            ClearFog();
            // Closes non-gracefully because the object itself is going away.
            CloseConnection();
            hudModels?.Dispose(); hudModels = null;
            miniHudModels?.Dispose(); miniHudModels = null;
            ReleaseAimRing();
            // The ring's material is destroyed as well as its GameObject, because Unity does not
            // free runtime-created materials when the object is destroyed.
            if (targetRing) { Destroy(targetRing.material); Destroy(targetRing.gameObject); }
        }
    }
}
