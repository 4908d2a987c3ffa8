/*
 * Turns server updates into scene objects and UI for enemies, ground loot, hit feedback, the death
 * notice, map loading and player-to-player trade. ApplyMobs diffs each update against the mobs and
 * groundLoot dictionaries and then hands combat hits to ApplyMobHits, which queues floating texts
 * that DrawMobLabels renders and expires. While a server-required map package loads,
 * WaitForMapAssets holds back matching messages in mapEvents and mapPose, and ReadMapMessage
 * replays them ahead of the live incoming queue once the prefab exists. Trade state lives in
 * playerTrade: SendPlayerTrade marks a request as pending, and ApplyPlayerTrade clears that flag
 * when the server answers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Obvera
{
    public partial class OnlineWorld
    {
    private void ApplyMobs(ServerMessage message)
    {
        // The settings lookup is cached, so the scene search runs only until an instance has been
        // found once.
        if (!nightSettings) nightSettings = FindAnyObjectByType<NightWorldSettings>();
        // Ids seen in this update; any mob or loot key missing from this set is destroyed after
        // the loop.
        var present = new HashSet<string>();
        foreach (var state in message.mobs ?? Array.Empty<MobState>())
        {
            present.Add(state.id);
            // A mob whose kind changed under the same id is torn down here and rebuilt below with
            // the new model.
            if (mobs.TryGetValue(state.id, out var visual) && visual.Kind != state.kind)
            {
                Destroy(visual.gameObject);
                mobs.Remove(state.id);
                visual = null;
            }
            if (!visual)
            {
                if (!mobCatalog) mobCatalog = Resources.Load<MobModelCatalog>("NightWorld/MobModels");
                MobArchetype archetype = mobCatalog ? mobCatalog.mobs.FirstOrDefault(t => t.id == state.kind) : null;
                if (!archetype && state.kind == "sea_elemental")
                    archetype = Resources.Load<MobArchetype>("CreepSummons/sea_elemental");
                // Without a usable archetype no visual is created, so the mob stays invisible
                // until a later update can resolve it.
                if (!archetype || !archetype.model) continue;

                var root = new GameObject("Моб · " + state.name);
                root.transform.SetPositionAndRotation(
                    new Vector3(state.x, Height(state.x, state.z), state.z),
                    Quaternion.Euler(0f, state.yaw, 0f));
                var model = Instantiate(archetype.model, root.transform);
                model.transform.localScale = archetype.modelScale;
                model.transform.localRotation = Quaternion.Euler(0f, archetype.modelYaw, 0f);
                visual = root.AddComponent<MobVisual>();
                visual.Initialize(this, model, archetype);
                mobs.Add(state.id, visual);

                var selectable = root.AddComponent<SelectableEntity>();
                selectable.Id = state.id;
                selectable.Kind = TargetKind.Enemy;
                selectable.DisplayName = state.name;
                // The selection radius is 0.2 larger than the collider radius set below.
                selectable.Radius = archetype.selectionRadius + 0.2f;

                var capsule = root.AddComponent<CapsuleCollider>();
                capsule.isTrigger = true;
                capsule.radius = archetype.selectionRadius;
                capsule.height = archetype.selectionHeight;
                // Centering at half the height puts the capsule's base at the root, which stands
                // on the terrain height.
                capsule.center = Vector3.up * (capsule.height * 0.5f);
            }
            var entity = visual.GetComponent<SelectableEntity>();
            entity.Effects = state.effects;
            entity.Health = state.health;
            entity.MaxHealth = state.maxHealth;
            // Dead mobs keep their visual but lose their collider, and DrawMobLabels hides their
            // label and bar.
            visual.GetComponent<Collider>().enabled = state.health > 0;
            // The cleave hazard is matched to this mob by its source id and passed along with the
            // dungeon clock, or 0 outside a dungeon.
            var cleave = message.dungeon?.hazards?.FirstOrDefault(h => h.kind == "cleave" && h.source == state.id);
            visual.Apply(state, cleave, message.dungeon?.now ?? 0d);
        }
        // Keys are copied with ToArray because the dictionary is modified inside the loop.
        foreach (var gone in mobs.Keys.Where(key => !present.Contains(key)).ToArray())
        {
            Destroy(mobs[gone].gameObject);
            mobs.Remove(gone);
        }

        // The same set is reused for loot ids, so mob ids no longer matter from here on.
        present.Clear();
        foreach (var loot in message.loot ?? Array.Empty<GroundLootState>())
        {
            present.Add(loot.id);
            if (!groundLoot.TryGetValue(loot.id, out var holder))
            {
                holder = new GameObject("Добыча");
                holder.transform.position = new Vector3(loot.x, Height(loot.x, loot.z) + 0.035f, loot.z);
                // Ids starting with pk_ or chest_ get the chest model; every other id is drawn as
                // coins with a gold ring.
                if (loot.id.StartsWith("pk_", StringComparison.Ordinal) || loot.id.StartsWith("chest_", StringComparison.Ordinal))
                {
                    var chest = Resources.Load<GameObject>("WorldModels/GroundItemChest");
                    if (chest) Instantiate(chest, holder.transform);
                }
                else
                {
                    if (nightSettings && nightSettings.goldModel)
                    {
                        var coins = Instantiate(nightSettings.goldModel, holder.transform);
                        coins.transform.localScale = Vector3.one * 0.7f;
                        var anim = coins.GetComponentInChildren<Animation>();
                        if (anim && anim.GetClip("Stand"))
                        {
                            anim["Stand"].wrapMode = WrapMode.Loop;
                            anim.Play("Stand");
                        }
                    }
                    MakeRing("Свет золота", 0.6f, new Color(1f, 0.7f, 0.12f)).transform.SetParent(holder.transform, false);
                }
                var selectable = holder.AddComponent<SelectableEntity>();
                selectable.Id = loot.id;
                selectable.Kind = TargetKind.Loot;
                selectable.Radius = 0.65f;
                var sphere = holder.AddComponent<SphereCollider>();
                sphere.isTrigger = true;
                sphere.radius = 0.85f;
                sphere.center = Vector3.up * 0.5f;
                groundLoot.Add(loot.id, holder);
            }
            var entity = holder.GetComponent<SelectableEntity>();
            entity.CanTake = loot.canTake;
            // Named loot (pk_, chest_, bossloot_) shows its name, and other loot shows its amount;
            // for example gold 35 with canTake false reads "35 золота · чужая добыча".
            entity.DisplayName = (loot.id.StartsWith("pk_") || loot.id.StartsWith("chest_") || loot.id.StartsWith("bossloot_")
                    ? loot.name
                    : loot.gold.ToString() + " золота")
                + (loot.canTake ? "" : " · чужая добыча");
        }
        foreach (var gone in groundLoot.Keys.Where(key => !present.Contains(key)).ToArray())
        {
            Destroy(groundLoot[gone]);
            groundLoot.Remove(gone);
        }
        // Hits run after the mob diff, so targets created in this same update can already be
        // found.
        ApplyMobHits(message.combat);
    }

    private void ApplyMobHits(TrainingHit[] hits)
    {
        foreach (var hit in hits ?? Array.Empty<TrainingHit>())
        {
            // Hits on training targets are skipped here.
            if (trainingTargets.ContainsKey(hit.target)) continue;
            string key = hit.attacker + ":" + hit.target + ":" + hit.impactKind;
            // A hit is shown only when its tick is strictly newer than the last one for this
            // attacker, target and impact kind; with tick 40 already seen, a repeat of 40 is
            // dropped and 41 is shown.
            if (lastMobImpact.TryGetValue(key, out var last) && hit.tick <= last) continue;
            lastMobImpact[key] = hit.tick;

            // Mobs are looked up before other actors; if neither dictionary has the id, the hit is
            // ignored.
            Transform target = mobs.TryGetValue(hit.target, out var mob) ? mob.transform
                : actors.TryGetValue(hit.target, out var actor) ? actor.transform : null;
            if (!target) continue;

            damageTexts.Add(new DamageText
            {
                position = target.position + Vector3.up * (mob ? mob.LabelHeight - 0.1f : 2.7f),
                text = hit.damage > 0 ? hit.damage.ToString() : hit.impactKind == "miss" ? "Промах" : "Уклонение",
                time = Time.unscaledTime,
                color = hit.target == LocalId ? new Color(1f, 0.25f, 0.15f) : new Color(1f, 0.8f, 0.2f)
            });
            // Hits on the local player also set the screen flash for 0.8 seconds of unscaled time.
            if (hit.target == LocalId) damageFlashUntil = Time.unscaledTime + 0.8f;
            // Misses, periodic damage and spell damage get a floating text but no impact sound.
            if (hit.damage <= 0 || hit.impactKind == "periodic" || hit.impactKind == "spell") continue;

            // A mob attacker plays its own impact. A non-mob attacker falls back to a random
            // generic hit clip when it is not an actor or when its weapon impact returns false.
            if (mobs.TryGetValue(hit.attacker, out var attacker)) attacker.Impact();
            else if (!actors.TryGetValue(hit.attacker, out var villager) || !villager.PlayWeaponImpact(target.position, false))
            {
                // The 2D effects source and its clips are created lazily on the first hit that
                // needs them.
                if (!battleAudio)
                {
                    battleAudio = gameObject.AddComponent<AudioSource>();
                    battleAudio.playOnAwake = false;
                    battleAudio.spatialBlend = 0f;
                    battleAudio.volume = 0.45f;
                    ClientSound.Bind(battleAudio, ClientSound.Channel.Effects);
                    battleHits = Resources.LoadAll<AudioClip>("Audio/Combat/PeasantHit");
                }
                if (battleHits.Length != 0)
                    battleAudio.PlayOneShot(battleHits[UnityEngine.Random.Range(0, battleHits.Length)]);
            }
        }
        // The dedup table is emptied once it passes 1024 keys, which bounds its size; after that,
        // the next hit for any key is accepted regardless of its tick.
        if (lastMobImpact.Count > 1024) lastMobImpact.Clear();
    }

    private void DrawMobLabels()
    {
        // No world labels are drawn while input is blocked, and the floating damage texts are
        // neither drawn nor expired then either.
        if (InputBlocked) return;
        foreach (var pair in mobs)
        {
            var entity = pair.Value.GetComponent<SelectableEntity>();
            if (entity.Health <= 0 || !CanShowEntityLabel(pair.Key, entity.transform.position)) continue;
            // GUI coordinates have their origin at the top left, so the screen y from the camera
            // is flipped with Screen.height.
            var screen = worldCamera.WorldToScreenPoint(entity.transform.position + Vector3.up * pair.Value.LabelHeight);
            WorldLabel(new Rect(screen.x - 110, Screen.height - screen.y - 19, 220, 22), entity.DisplayName, 14,
                new Color(1f, 0.4f, 0.26f), false, TextAnchor.MiddleCenter);
            // The health bar is drawn only if a taller rect, which covers name plus bar, passes
            // the fit check.
            if (WorldLabelFits(new Rect(screen.x - 110, Screen.height - screen.y - 19, 220, 32)))
                ui.Bar(new Rect(screen.x - 36, Screen.height - screen.y + 6, 72, 7), entity.Health, entity.MaxHealth,
                    new Color(0.8f, 0.08f, 0.03f), "");
        }
        foreach (var pair in groundLoot)
        {
            if (!CanShowEntityLabel(pair.Key, pair.Value.transform.position)) continue;
            var screen = worldCamera.WorldToScreenPoint(pair.Value.transform.position + Vector3.up * 1.2f);
            WorldLabel(new Rect(screen.x - 85, Screen.height - screen.y, 170, 22),
                pair.Value.GetComponent<SelectableEntity>().DisplayName, 13, Color.yellow, false, TextAnchor.MiddleCenter);
        }
        // Texts live 1.1 seconds. In that time they fade linearly and rise 35 pixels per second;
        // at age 0.55, alpha is 0.5 and the text is about 19 pixels higher.
        damageTexts.RemoveAll(t => Time.unscaledTime - t.time > 1.1f);
        foreach (var damage in damageTexts)
        {
            float age = Time.unscaledTime - damage.time;
            var screen = worldCamera.WorldToScreenPoint(damage.position);
            // Points behind the camera project with a non-positive z and are skipped.
            if (screen.z <= 0) continue;
            var color = damage.color;
            color.a = 1f - age / 1.1f;
            WorldLabel(new Rect(screen.x - 70, Screen.height - screen.y - age * 35, 140, 30), damage.text, 22,
                color, true, TextAnchor.MiddleCenter);
        }
    }

    private void ClearMobs()
    {
        // Entries may already be destroyed, hence the null checks before Destroy.
        foreach (var mob in mobs.Values)
            if (mob) Destroy(mob.gameObject);
        foreach (var loot in groundLoot.Values)
            if (loot) Destroy(loot);
        mobs.Clear();
        groundLoot.Clear();
        damageTexts.Clear();
        lastMobImpact.Clear();
        ClearFog();
    }

    private void DrawDeath(float w, float h)
    {
        // Only a dead local player sees this; in the arena a plain banner replaces the respawn
        // window.
        if (localStats == null || localStats.health > 0) return;
        if (ArenaActive)
        {
            ui.Label(new Rect(w / 2 - 300, h / 2 - 20, 600, 60), "Ты выбыл из раунда. Наблюдай за командой.", 24,
                Cream, true, TextAnchor.MiddleCenter);
            return;
        }
        var rect = DraggableWindow("death", new Rect(w / 2 - 330, h / 2 - 95, 660, 190), 80f, 0f);
        ui.Panel(rect, false);
        ui.Label(new Rect(rect.x + 30, rect.y + 25, 600, 55), "Ты пал в бою", 32,
            new Color(0.92f, 0.36f, 0.28f), true, TextAnchor.MiddleCenter);
        // The countdown rounds up, so 2.1 seconds left displays as 3.
        ui.Label(new Rect(rect.x + 30, rect.y + 90, 600, 65),
            (DungeonActive ? "Возрождение у входа в подземелье через " : "Возрождение у церкви через ")
            + Mathf.CeilToInt(localRespawn).ToString() + " сек.\nОпыт и золото сохраняются.", 20,
            Cream, false, TextAnchor.MiddleCenter);
    }

    /// <summary>
    /// A map the server requires takes precedence over one the player asked for.
    /// </summary>
    private ModeMap MapDialog => requiredMap ?? requestedMap;

    private void ClearWaitingMap()
    {
        // requiredMap is released only when it is the map being waited on, so another required map
        // survives.
        if (requiredMap == waitingMap) requiredMap = null;
        waitingMap = null;
        waitingInstance = null;
        mapPose = null;
        mapEvents.Clear();
        waitingCharacters = 0;
    }

    /// <summary>
    /// Once the awaited prefab exists, held messages are replayed first in arrival order, then the
    /// latest pose, and only then does reading fall back to the live queue.
    /// </summary>
    private bool ReadMapMessage(out string raw)
    {
        if (waitingMap != null && waitingMap.prefab)
        {
            requiredMap = null;
            if (mapEvents.Count > 0)
            {
                raw = mapEvents.Dequeue();
                // The running character total is kept in step so the limit check in
                // WaitForMapAssets stays accurate.
                waitingCharacters -= raw.Length;
                return true;
            }
            raw = mapPose;
            // Clearing after taking the pose ends the replay, so the next call reads from
            // incoming.
            ClearWaitingMap();
            if (raw != null) return true;
        }
        return incoming.TryDequeue(out raw);
    }

    /// <summary>
    /// Returns true when the message has been held back or rejected and must not be processed now,
    /// and false when it can be handled right away.
    /// </summary>
    private bool WaitForMapAssets(ServerMessage message, string raw)
    {
        bool isState = message.type == "state";
        if (isState || message.type == "pvp")
        {
            // A farm visit picks the farm map and an outland_arena match picks the arena; the
            // instance is the visit id or the match id.
            ModeMap map = !string.IsNullOrEmpty(message.farmVisit) ? farmMap
                : message.pvp?.map == "outland_arena" ? arenaMap : null;
            string instance = map == farmMap ? message.farmVisit : message.pvp?.matchId;
            // A different map or instance cancels the current wait, but a pvp message can only
            // cancel a wait for the arena.
            if (waitingMap != null && (map != waitingMap || instance != waitingInstance)
                && (isState || waitingMap == arenaMap))
                ClearWaitingMap();
            if (map == null || map.prefab) return false;
            waitingMap = map;
            waitingInstance = instance;
            // Loading starts here; if the prefab is already present, the message is processed
            // normally.
            if (ServerMapReady(map, true)) return false;
            requestedMap = null;
            afterMapLoad = null;
        }
        else if (waitingMap == null || waitingMap.prefab
                 || (message.type != "combat_events" && message.type != "visibility" && message.type != "respawn"
                     && message.type != "farm_harvested" && message.type != "farm_sold"))
            return false;

        // A state message with no layout change, combat or skill events is pose-only. Only the
        // newest pose is kept, and it replaces the previous one.
        bool poseOnly = isState && !message.farmLayoutUpdated
            && (message.combat == null || message.combat.Length == 0)
            && (message.skillEvents == null || message.skillEvents.Length == 0);
        // A non-pose message will also push the pending pose into the queue, so that pose is
        // counted as one more entry.
        int queued = mapEvents.Count + (poseOnly || mapPose == null ? 0 : 1);
        // A pose-only message replaces the stored pose, so the old pose's length is taken off
        // before the check. For example, with 500 characters held, of which 200 are the pose, a
        // new 250-character pose leaves 550.
        int characters = waitingCharacters - (poseOnly ? mapPose?.Length ?? 0 : 0);
        if (queued >= MaxWaitingMessages || raw.Length > MaxWaitingCharacters - characters)
        {
            // When the limit is exceeded, the connection is closed and a synthetic error message
            // is queued, so the normal message path reports it.
            CloseConnection(true);
            incoming.Enqueue("{\"type\":\"error\",\"message\":\"За время загрузки карты накопилось слишком много обновлений. Войди в мир снова.\"}");
            return true;
        }
        waitingCharacters = characters + raw.Length;
        if (poseOnly) mapPose = raw;
        else
        {
            // The pending pose is queued before the new event, so replay keeps the order the
            // messages arrived in.
            if (mapPose != null)
            {
                mapEvents.Enqueue(mapPose);
                mapPose = null;
            }
            mapEvents.Enqueue(raw);
        }
        return true;
    }

    private void LoadMap(ModeMap map)
    {
        // Loaded, loading or failed maps are not restarted; a retry has to clear error first, as
        // DrawMapDownload does.
        if (map.prefab || map.loading || map.error != null) return;
        StartCoroutine(ReadMap(map));
    }

    private IEnumerator ReadMap(ModeMap map)
    {
        map.loading = true;
        map.progress = 0f;
        AssetBundle bundle = null;
        try
        {
            string path = Application.streamingAssetsPath + "/Modes/" + Application.version + "/" + map.file;
            var read = AssetBundle.LoadFromFileAsync(path);
            while (!read.isDone)
            {
                // Reading the file fills progress up to 90 percent.
                map.progress = 0.9f * read.progress;
                yield return null;
            }
            bundle = read.assetBundle;
            if (!bundle)
            {
                map.error = "Пакет карты не открылся.";
                yield break;
            }
            var asset = bundle.LoadAssetAsync<GameObject>(map.asset);
            yield return asset;
            // The bundle is kept on the map only when the named prefab was found in it.
            map.prefab = asset.asset as GameObject;
            if (!map.prefab) map.error = "В пакете отсутствует карта.";
            else map.bundle = bundle;
        }
        finally
        {
            // Unload(false) frees a bundle that was opened but not kept, leaving any loaded assets
            // alive.
            if (bundle && !map.bundle) bundle.Unload(false);
            map.loading = false;
            // Any exit that leaves neither a prefab nor a message, such as an exception, still
            // gets an error so the dialog can offer a retry.
            if (!map.prefab && map.error == null) map.error = "Загрузка прервалась.";
        }
    }

    private void ReleaseMapBundles()
    {
        // Each bundle is unloaded with false, so objects already loaded from it stay in place.
        if (slideMap.bundle) slideMap.bundle.Unload(false);
        if (denMap.bundle) denMap.bundle.Unload(false);
        if (arenaMap.bundle) arenaMap.bundle.Unload(false);
        if (farmMap.bundle) farmMap.bundle.Unload(false);
    }

    /// <summary>
    /// Runs the action at once if the map is loaded; otherwise only the latest request and its
    /// action are remembered for FinishMapRequest.
    /// </summary>
    private void WithMap(ModeMap map, Action action)
    {
        LoadMap(map);
        if (map.prefab)
        {
            action();
            return;
        }
        requestedMap = map;
        afterMapLoad = action;
    }

    private bool ServerMapReady(ModeMap map, bool entering)
    {
        // Leaving a map, or entering one that is already loaded, needs no wait and releases the
        // requirement if it pointed at this map.
        if (!entering || map.prefab)
        {
            if (requiredMap == map) requiredMap = null;
            return true;
        }
        requiredMap = map;
        LoadMap(map);
        // Returns whether the prefab is present once the load has been started.
        return map.prefab;
    }

    private void FinishMapRequest()
    {
        if (requestedMap == null || !requestedMap.prefab) return;
        // The fields are cleared before the call, so the action can start a new request without it
        // being wiped. The action is skipped when no local player is logged in.
        var action = afterMapLoad;
        requestedMap = null;
        afterMapLoad = null;
        if (LocalId != null && action != null) action();
    }

    private void DrawMapDownload(float w, float h)
    {
        var map = MapDialog;
        var rect = new Rect(w / 2 - 275, h / 2 - 108, 550, 216);
        Windows.Window(rect, map.title, WowWindowKit.Seal.Event, false);
        string text = map.error == null
            ? "Загрузка карты · " + Mathf.RoundToInt(map.progress * 100f).ToString() + "%"
            : "Не удалось загрузить карту. " + map.error;
        ui.Label(new Rect(rect.x + 24, rect.y + 82, rect.width - 48, 57), text, 18, Cream, false, TextAnchor.MiddleCenter);
        // The retry button appears only after a failure and restarts the load.
        if (map.error != null && Windows.Button(new Rect(rect.x + 48, rect.y + 150, 205, 40), "Повторить", false, true, 17))
        {
            map.error = null;
            LoadMap(map);
        }
        if (Windows.Button(new Rect(rect.xMax - 250, rect.y + 150, 205, 40),
                requiredMap != null ? "Выйти из мира" : "Отмена", false, true, 17))
        {
            // A map the server requires cannot be dismissed; the only way out is logging out.
            if (requiredMap != null)
            {
                Logout();
                return;
            }
            requestedMap = null;
            afterMapLoad = null;
        }
    }

    /// <summary>
    /// An open invite does not count as an active trade; only later phases do.
    /// </summary>
    private bool PlayerTradeActive => playerTrade is not null && playerTrade.phase != "invite";
    /// <summary>
    /// Editing is locked once this side is ready or while a sent change awaits the server's reply.
    /// </summary>
    private bool PlayerTradeEditable => PlayerTradeActive
        && playerTrade.phase == "editing" && !playerTrade.mineReady && !playerTradePending;

    private void ClearPlayerTrade()
    {
        playerTrade = null;
        playerTradePending = false;
        tradeQuantityId = tradeDragId = null;
        playerTradeError = null;
    }

    private void SendPlayerTrade(string op, string target = null,
                                 string instance = null, long count = 0, long gold = 0)
    {
        // Nothing is sent without a socket and a logged-in player. Only invites may be sent
        // without a current trade.
        if (socket == null || LocalId is null) return;
        if (op != "player_trade_invite" && playerTrade is null) return;
        // The current trade id and revision go with every request, alongside the operation's own
        // target, item, count and gold.
        socket.Send(JsonUtility.ToJson(new PlayerTradeIntent
        {
            type = op, target = target, tradeId = playerTrade?.id,
            revision = playerTrade?.revision ?? 0, instanceId = instance,
            count = count, gold = gold
        }));
        // Any request other than an invite locks editing until ApplyPlayerTrade receives the next
        // trade state.
        if (op != "player_trade_invite") playerTradePending = true;
        playerTradeError = null;
        // Input resumes on the next frame, so the click that sent this request is not handled
        // again as world input.
        inputResumeFrame = Time.frameCount + 1;
    }

    private void ApplyPlayerTrade(ServerMessage msg)
    {
        if (msg.type == "player_trade_closed")
        {
            // A close notice for a different trade id than the one shown is ignored.
            if (playerTrade is not null && playerTrade.id != msg.id) return;
            ClearPlayerTrade();
            ChatNotice(msg.message);
            status = msg.message;
            noticeUntil = Time.time + 5f;
            if (msg.success) worldAudio.WorkPayment();
            return;
        }

        if (msg.playerTrade is null) return;
        // A different id, no previous trade, or a move out of the invite phase counts as a new
        // exchange. Any revision change counts as revised.
        bool newExchange = playerTrade is null || playerTrade.id != msg.playerTrade.id
            || (playerTrade.phase == "invite" && msg.playerTrade.phase != "invite");
        bool revised = playerTrade is null || playerTrade.revision != msg.playerTrade.revision;
        playerTrade = msg.playerTrade;
        playerTradePending = false;
        playerTradeError = null;
        if (playerTrade.phase == "invite")
        {
            tradeInviteExpires = Time.unscaledTime + playerTrade.expiresIn;
            // An incoming invite is declined automatically while a chat modal blocks input.
            // playerTrade is already set, so the decline carries this trade's id.
            if (!playerTrade.outgoing && ChatModalBlocked)
            {
                SendPlayerTrade("player_trade_decline");
                return;
            }
        }
        if (newExchange)
        {
            // Saved drag offsets are dropped, so a new exchange opens its windows at the default
            // positions.
            windowOffsets.Remove("trade-invite");
            windowOffsets.Remove("player-trade");
        }
        if (newExchange || revised)
        {
            // The gold field is reset from the server's value on every revision, which discards
            // any text typed but not sent.
            playerTradeGold = playerTrade.mineGold.ToString(CultureInfo.InvariantCulture);
            tradeQuantityId = tradeDragId = null;
        }
        // Entering an active trade closes chat, menus, books, dialogue, move orders and skill
        // aiming.
        if (newExchange && PlayerTradeActive)
        {
            EndChatInput();
            CloseChatMenu();
            menuOpen = questBookOpen = heroOpen = professionsOpen = promoOpen = false;
            CloseDialogue();
            awaitingMove = false;
            aimingSkill = null;
            if (aimingRing) aimingRing.gameObject.SetActive(false);
        }
    }

    private static string TradeNumber(long n)
    {
        // Digits are grouped in threes with the ru-RU separator.
        return n.ToString("N0", CultureInfo.GetCultureInfo("ru-RU"));
    }

    private static string TradeState(bool ready, bool confirmed)
    {
        // Confirmed takes precedence over ready.
        return confirmed ? "Обмен подтверждён" : ready ? "Готов" : "Выбирает предложение";
    }

    private void ChooseTradeItem(string id)
    {
        var item = inventory.FirstOrDefault(i => i.instanceId == id);
        if (item is null || !PlayerTradeEditable) return;
        // A single item is offered at once; a stack opens the quantity prompt, filled with the
        // full count and with keyboard focus cleared.
        if (item.count == 1) SendPlayerTrade("player_trade_item", instance: id, count: 1);
        else
        {
            tradeQuantityId = id;
            playerTradeQuantity = item.count.ToString(CultureInfo.InvariantCulture);
            GUIUtility.keyboardControl = 0;
        }
    }

    private Rect PlayerTradeInviteRect(float w, float h)
    {
        // The key names the saved window offset that ApplyPlayerTrade clears for a new exchange.
        return WindowRect("trade-invite", new Rect(w / 2 - 310, h / 2 - 110, 620, 220));
    }

    private bool OverPlayerTrade(Vector2 p, float w, float h)
    {
        // The hit test uses the invite rect during the invite phase and the full trade window
        // afterwards.
        return playerTrade is not null
            && (PlayerTradeActive ? PlayerTradeRect(w, h) : PlayerTradeInviteRect(w, h)).Contains(p);
    }

    private Rect PlayerTradeRect(float w, float h)
    {
        return WindowRect("player-trade", new Rect(w / 2 - 660, h / 2 - 370, 1320, 740));
    }
    }
}
