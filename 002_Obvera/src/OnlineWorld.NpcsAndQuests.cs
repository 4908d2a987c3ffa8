/*
 * Keeps the client's copy of server-driven villagers, merchants and quests in step with each
 * server message, and draws the UI that reads that state. ApplyNpcs reconciles the npcActors and
 * npcQuestMarkers dictionaries against each snapshot. It spawns, updates and destroys actors, and
 * closes any trade or dialogue whose NPC went indoors or vanished. ApplyQuests replaces the quest
 * list; ApplyQuestRoute accepts a route only for the trackedQuestId that ApplyQuests last set, and
 * UpdateQuestLine, DrawQuestTracker and DrawQuestJournal read both every frame. Target and tree
 * selection share one ring object, shown through UpdateSelection and gated by fog-of-war
 * visibility.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Obvera
{
    public partial class OnlineWorld : MonoBehaviour
    {
        /// <summary>
        /// Treats the array as a full snapshot: any known NPC id absent from it is destroyed at the
        /// end, so a partial list removes the missing NPCs. A null array is ignored rather than
        /// clearing everything.
        /// </summary>
        void ApplyNpcs(NpcState[] states)
        {
            if (states == null)
            {
                return;
            }
            // The catalog is loaded once, on first use. If loading fails it stays null, and every
            // NPC without an actor is then skipped when its model is looked up below.
            if (!npcCatalog)
            {
                npcCatalog = Resources.Load<NpcModelCatalog>("WorldNpcCatalog");
            }
            // Every id in this snapshot is collected here. A repeated id collapses into one entry
            // and simply updates the same actor twice.
            HashSet<string> present = new HashSet<string>();
            foreach (NpcState n in states)
            {
                present.Add(n.id);
                // Marker text is overwritten on every snapshot; DrawNpcLabels reads it by id for
                // each spawned actor.
                npcQuestMarkers[n.id] = n.questMarker;
                if (!npcActors.TryGetValue(n.id, out VillagerActor actor))
                {
                    // An unknown model id, or a catalog entry with no prefab, skips this NPC. No
                    // actor is recorded, so spawning is tried again on every later snapshot.
                    NpcModelEntry model = npcCatalog ? npcCatalog.models.FirstOrDefault(m => m.id == n.model) : null;
                    if (model == null || !model.prefab) continue;
                    // The root carries the world position, the server yaw and all components. The
                    // model is a child, so the catalog's scale and yaw correction affect only the
                    // body. Height(x, z) sets the spawn height.
                    GameObject root = new GameObject("NPC · " + n.name);
                    root.transform.position = new Vector3(n.x, Height(n.x, n.z), n.z);
                    root.transform.rotation = Quaternion.Euler(0, n.yaw, 0);
                    GameObject body = Instantiate(model.prefab, root.transform);
                    body.transform.localScale = model.scale;
                    body.transform.localRotation = Quaternion.Euler(0, model.yaw, 0);
                    actor = root.AddComponent<VillagerActor>();
                    actor.Initialize(this, body, n.name, false);
                    npcActors.Add(n.id, actor);
                    // Id, name, kind and health are set only when the NPC is created; CanTalk and
                    // Merchant are refreshed on every snapshot below.
                    SelectableEntity sel = root.AddComponent<SelectableEntity>();
                    sel.Id = n.id;
                    sel.DisplayName = n.name;
                    sel.Kind = TargetKind.Npc;
                    sel.Health = sel.MaxHealth = 230;
                    root.AddComponent<NpcClickTarget>().Initialize(body);
                }
                // A hidden NPC keeps its actor and its dictionary entry and is only deactivated,
                // so DrawNpcLabels skips it through activeSelf.
                actor.gameObject.SetActive(!n.hidden);
                // The NPC's position, yaw and moving flag are packed into a PlayerState so the
                // actor can use the same Apply path as players.
                actor.Apply(new PlayerState { x = n.x, z = n.z, yaw = n.yaw, moving = n.moving });
                SelectableEntity actorSelectable = actor.GetComponent<SelectableEntity>();
                actorSelectable.CanTalk = n.canTalk;
                actorSelectable.Merchant = n.merchant;
                // A hidden NPC cannot stay selected; clearing it through SelectTarget(null) also
                // refreshes the selection ring.
                if (n.hidden && selectedTarget && selectedTarget.Id == n.id) SelectTarget(null);
                if (trade != null && trade.npcId == n.id && n.state != "outside")
                {
                    // Merchants follow an authoritative schedule; never leave them open after they leave.
                    CloseTrade();
                    status = "Торговец отправился домой. Вернись утром.";
                    noticeUntil = Time.time + 4;
                }
                // An open dialogue follows the same rule as trade: any state other than "outside"
                // closes it. The notice is shown until noticeUntil, four seconds from now.
                if (dialogue != null && dialogue.npcId == n.id && n.state != "outside")
                {
                    CloseDialogue();
                    status = "Житель отправился домой. Вернись утром.";
                    noticeUntil = Time.time + 4;
                }
            }
            // ToArray copies the keys to remove first, because removing from a Dictionary while
            // enumerating its Keys throws.
            foreach (string key in npcActors.Keys.Where(k => !present.Contains(k)).ToArray())
            {
                Destroy(npcActors[key].gameObject);
                npcActors.Remove(key);
                npcQuestMarkers.Remove(key);
            }
            // Handles a merchant that is missing from the snapshot entirely; a merchant that is
            // present but not outside was already handled inside the loop.
            if (trade != null && !present.Contains(trade.npcId))
            {
                CloseTrade();
                status = "Торговец больше недоступен.";
                noticeUntil = Time.time + 4;
            }
            if (dialogue != null && !present.Contains(dialogue.npcId)) CloseDialogue();
        }
        /// <summary>
        /// wasTutorial must be read before quests is replaced. That way the journal opens only when
        /// tutorial tracking newly starts, not on every quest message.
        /// </summary>
        void ApplyQuests(ServerMessage msg)
        {
            QuestCrop.SetAvailable(msg.availableCrops);
            if (!string.IsNullOrEmpty(msg.openQuest))
            {
                // The open request is kept in pendingAutoQuest instead of being shown at once. It
                // waits through messages while tutorial tracking holds the journal, and is shown
                // once that ends.
                pendingAutoQuest = msg.openQuest;
            }
            bool wasTutorial = RequiresTutorialTracking;
            // A null list becomes an empty array, so the LINQ calls here and in the drawing
            // methods never see null.
            quests = msg.quests ?? System.Array.Empty<QuestInfo>();
            trackedQuestId = msg.trackedId;
            // The journal selection is kept only while it points at an unfinished quest. Otherwise
            // it falls to the first unfinished quest, or null if none. Example: "a" was selected
            // and just completed, quests are [a done, b open], so b is selected.
            if (selectedQuestId == null || !quests.Any(q => q.id == selectedQuestId && !q.completed))
            {
                selectedQuestId = quests.FirstOrDefault(q => !q.completed)?.id;
            }
            // When no quest is tracked, the old route is dropped and the arrow hidden, so a stale
            // path is not drawn.
            if (TrackedQuest == null)
            {
                questPoints = System.Array.Empty<Vector3>();
                if (questArrow) questArrow.gameObject.SetActive(false);
            }
            // A quest that must be tracked first opens the journal once; otherwise a quest the
            // server asks to open is shown.
            if (RequiresTutorialTracking)
            {
                // While tutorial tracking is required, this overrides both the kept selection and
                // any pending open request; the pending request stays stored until tutorial
                // tracking ends.
                selectedQuestId = quests.First(q => q.requireTracking && !q.trackingDone).id;
                if (!wasTutorial)
                {
                    SetQuestBook(true);
                }
            }
            else if (!string.IsNullOrEmpty(pendingAutoQuest))
            {
                // The pending request is used once and cleared, so the journal does not reopen on
                // later messages.
                selectedQuestId = pendingAutoQuest;
                pendingAutoQuest = null;
                SetQuestBook(true);
            }
        }
        void ApplyQuestRoute(ServerMessage msg)
        {
            // Ignore a route that belongs to an older selection which may have finished in response.
            if (msg.trackedId != trackedQuestId) return;
            // The route message is stored even when no route points can be built, so the tracker
            // can still show it.
            questRouteMessage = msg.routeMessage;
            List<Vector3> route = new List<Vector3>();
            // With no local actor, no route or an empty route, questPoints becomes empty, and
            // UpdateQuestLine hides the arrow because it needs at least two points.
            if (LocalId != null && actors.TryGetValue(LocalId, out VillagerActor local) && msg.route != null && msg.route.Length > 0)
            {
                // The path starts at the player's current position, lifted 0.15, so the first
                // drawn segment runs from the player to the first server point.
                Vector3 previous = local.transform.position;
                route.Add(previous + Vector3.up * 0.15f);
                // Subdivide each segment so the drawn path follows the terrain height.
                foreach (QuestRoutePoint point in msg.route)
                {
                    // Server points carry only x and z; the zero y is never drawn, because every
                    // added point gets its height from Height below.
                    Vector3 next = new Vector3(point.x, 0, point.z);
                    float distance = Vector2.Distance(new Vector2(previous.x, previous.z), new Vector2(next.x, next.z));
                    // Each segment is cut into pieces of at most 0.6 units, with at least one
                    // piece. Example: distance 1.5 gives 1.5 / 0.6 = 2.5, rounded up to 3 steps,
                    // adding points at 1/3, 2/3 and the end.
                    int steps = Mathf.Max(1, Mathf.CeilToInt(distance / 0.6f));
                    // The whole path is capped at 4096 points. Once the cap is reached, later
                    // segments add nothing, although the outer loop still runs to the end.
                    for (int step = 1; step <= steps && route.Count < 4096; step++)
                    {
                        Vector3 p = Vector3.Lerp(previous, next, step / (float)steps);
                        p.y = Height(p.x, p.z) + 0.15f;
                        route.Add(p);
                    }
                    previous = next;
                }
            }
            questPoints = route.ToArray();
            // The arrow object is created on the first route and reused for every later one.
            if (!questArrow)
            {
                questArrow = new GameObject("Маршрут задания").AddComponent<QuestRouteArrow>();
                // The authored material carries the path texture.
                questArrow.Initialize(Resources.Load<Material>("QuestRoute"));
            }
            // Refreshes right away, so a new route shows without waiting for the next per-frame
            // call.
            UpdateQuestLine();
        }
        /// <summary>
        /// Shows the arrow only outside arenas and dungeons, with a tracked quest and at least two
        /// route points. It then finds the route segment nearest the player and draws from there.
        /// </summary>
        void UpdateQuestLine()
        {
            if (!questArrow) return;
            bool visible = !ArenaActive && !DungeonActive && LocalId != null && TrackedQuest != null && questPoints.Length > 1;
            questArrow.gameObject.SetActive(visible);
            if (!visible || !actors.TryGetValue(LocalId, out VillagerActor local)) return;

            Vector3 position = local.transform.position;
            // A segment is stored by the index of its end point: 1 means the segment from
            // questPoints[0] to questPoints[1]. That is also the fallback if no distance beats
            // float.MaxValue.
            int nearestSegment = 1;
            float nearest = float.MaxValue;
            for (int i = 0; i < questPoints.Length - 1; i++)
            {
                // Both vectors are flattened to x and z. Example: start (0,0,0), end (4,0,0),
                // player at (1,0,2): dot 4 over squared length 16 gives progress 0.25, the closest
                // point is (1,0,0), and the squared distance is 4.
                Vector3 start = questPoints[i], delta = questPoints[i + 1] - start;
                delta.y = 0;
                Vector3 fromStart = position - start;
                fromStart.y = 0;
                // Project onto the horizontal route. Height noise must not steal the arrow from
                // the nearby segment the authoritative route occupies.
                float progress = delta.sqrMagnitude < 0.0001f ? 0 : Mathf.Clamp01(Vector3.Dot(fromStart, delta) / delta.sqrMagnitude);
                // Squared distances are compared, with no square root needed. A near-zero-length
                // segment counts as its start point, and on a tie the earlier segment wins because
                // only a strictly smaller distance replaces it.
                float distance = (fromStart - delta * progress).sqrMagnitude;
                if (distance < nearest)
                {
                    nearest = distance;
                    nearestSegment = i + 1;
                }
            }
            // The arrival test uses the full 3D distance to the last point, including its 0.15
            // lift. Within 0.8 units the arrow hides for this call and is checked again on the
            // next one.
            if (Vector3.Distance(position, questPoints[questPoints.Length - 1]) < 0.8f)
            {
                questArrow.gameObject.SetActive(false);
                return;
            }
            // The arrow is drawn from the player, lifted 0.18, along the stored points starting at
            // the nearest segment.
            questArrow.Draw(worldCamera, position + Vector3.up * 0.18f, questPoints, nearestSegment);
        }
        /// <summary>
        /// Draws each active NPC's name, and its quest marks when it has any, in screen space.
        /// Nothing is drawn while input is blocked.
        /// </summary>
        void DrawNpcLabels()
        {
            if (InputBlocked) return;
            foreach (KeyValuePair<string, VillagerActor> pair in npcActors)
            {
                VillagerActor actorValue = pair.Value;
                if (!actorValue.gameObject.activeSelf || !CanShowEntityLabel(pair.Key, actorValue.transform.position)) continue;
                Vector3 p = worldCamera.WorldToScreenPoint(actorValue.transform.position + Vector3.up * actorValue.LabelHeight);
                // A non-positive z means the point is behind the camera, where the screen
                // coordinates would be meaningless.
                if (p.z <= 0) continue;
                // WorldToScreenPoint measures y from the bottom and GUI rects measure from the
                // top, so y is flipped. The gold name is centred in a 240-wide box above the NPC.
                WorldLabel(new Rect(p.x - 120, Screen.height - p.y - 22, 240, 26), actorValue.PlayerName, 15,
                    new Color(1f, 0.84f, 0.2f), false, TextAnchor.MiddleCenter);
                if (npcQuestMarkers.TryGetValue(pair.Key, out string marks) && !string.IsNullOrEmpty(marks))
                {
                    // The marks are drawn larger and higher, above the name, in a narrow 30-wide
                    // box centred on the same screen x.
                    WorldLabel(new Rect(p.x - 15, Screen.height - p.y - 65, 30, 40f), marks, 34, Color.yellow, true, TextAnchor.MiddleCenter);
                }
            }
        }
        /// <summary>
        /// Anchored 382 units from the right edge. When a target is selected it sits 12 units below
        /// the target panel; otherwise it starts at y 72. The rect passes through WindowRect under
        /// the same "tracker" key that RegisterWindow uses.
        /// </summary>
        Rect TrackerRect(float w) => WindowRect("tracker", new Rect(w - 382, selectedTarget ? TargetPanel.yMax + 12 : 72, 366, 207));
        void DrawQuestTracker(float w)
        {
            QuestInfo q = TrackedQuest;
            if (q == null || ArenaActive || DungeonActive) return;
            Rect r = TrackerRect(w);
            RegisterWindow("tracker", r, 42, 0);
            ui.Panel(r);
            hud.Text(new Rect(r.x + 15, r.y + 9, r.width - 30, 32), q.title, 22, FantasyGui.LightGold);
            // A ready quest shows only the return hint. Otherwise each objective except those of
            // type "track" gets a line of the form "text: count / required".
            string text = q.ready ? "Вернись к жителю за наградой" :
                string.Join("\n", q.objectives.Where(o => o.type != "track").Select(o => o.text + ": " + o.count + " / " + o.required));
            ui.Label(new Rect(r.x + 15, r.y + 48, r.width - 30, 65), text, 16, Cream);
            if (!string.IsNullOrEmpty(questRouteMessage)) ui.Label(new Rect(r.x + 15, r.y + 112, r.width - 30, 38), questRouteMessage, 13, Muted);
            if (hud.MenuButton(new Rect(r.x + 15, r.yMax - 47, r.width - 30, 34), "Открыть задание", ui))
            {
                // Opening from the tracker selects the tracked quest first, so the journal opens
                // on it.
                selectedQuestId = q.id;
                SetQuestBook(true);
            }
        }
        void DrawQuestJournal(float w, float h)
        {
            // Dims the whole screen behind the journal, which is drawn as a modal.
            FantasyGui.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, 0.45f));
            // Two-pane quest document: a scrollable objective column on the left and a
            // parchment reading page on the right.
            Rect r = DraggableWindow("quests", new Rect(w / 2 - 490, h / 2 - 320, 980, 640), 64, 66);
            Windows.Window(r, RequiresTutorialTracking ? "Добро пожаловать!" : "Журнал заданий", WowWindowKit.Seal.Journal);
            // Only unfinished quests are listed, the same set ApplyQuests draws its selection
            // from.
            QuestInfo[] active = quests.Where(q => !q.completed).ToArray();
            Rect list = new Rect(r.x + 32, r.y + 86, 335, 523);
            Windows.Panel(list);
            ui.Label(new Rect(list.x + 16, list.y + 8, 300, 42), "Задания · " + active.Length, 21, WowWindowKit.Gold, true);
            Rect listView = new Rect(list.x + 8, list.y + 59, list.width - 16, list.height - 67);
            float listWidth = listView.width - 20;
            // The content height is 80 per row but never less than the view. Example: 8 quests
            // need 640 against a 456-high view (523 - 67), so the list scrolls.
            journalScroll = GUI.BeginScrollView(listView, journalScroll, new Rect(0, 0, listWidth, Mathf.Max(listView.height, active.Length * 80)));
            for (int i = 0; i < active.Length; i++)
            {
                QuestInfo q = active[i];
                Rect rowR = new Rect(0, i * 80, listWidth, 75);
                // Clicking a row selects that quest and resets the text scroll, so the new quest
                // opens at its top.
                if (Windows.Row(rowR, q.id == selectedQuestId))
                {
                    selectedQuestId = q.id;
                    questTextScroll = Vector2.zero;
                }
                Windows.Image(new Rect(11, rowR.y + 15, 12, 26), q.ready ? "QuestReady" : "QuestAvailable");
                ui.Label(new Rect(32, rowR.y + 3, rowR.width - 44, 46), q.title, 17, WowWindowKit.Gold, true);
                ui.Label(new Rect(32, rowR.y + 48, rowR.width - 44, 22),
                    q.ready ? "Готово к сдаче" : q.tracked ? "Отслеживается" : "В процессе", 14, Cream);
            }
            if (active.Length == 0) ui.Label(new Rect(10, 5, listWidth - 20, 52), "Пока нет открытых заданий.", 17, Cream);
            GUI.EndScrollView();

            Rect doc = new Rect(r.x + 377, list.y, 576, list.height);
            Windows.Image(doc, "Parchment");
            // If the selected id is not among the unfinished quests, the page stays blank
            // parchment.
            QuestInfo current = active.FirstOrDefault(q => q.id == selectedQuestId);
            if (current != null)
            {
                Color ink = WowWindowKit.Ink;
                ui.Label(new Rect(doc.x + 48, doc.y + 24, doc.width - 96, 66), current.title, 25, ink, true, TextAnchor.MiddleCenter);
                Windows.Image(new Rect(doc.center.x - 105, doc.y + 90, 210, 13), "Divider");
                Rect textView = new Rect(doc.x + 46, doc.y + 119, doc.width - 92, doc.height - 227);
                float width = textView.width - 23;
                // An objective is ticked once its count reaches its required value; otherwise it
                // gets a bullet.
                string objectives = string.Join("\n", current.objectives.Select(o =>
                    (o.count >= o.required ? "✓ " : "• ") + o.text + "  " + o.count + " / " + o.required));
                float descriptionHeight = ui.Text(18).CalcHeight(new GUIContent(current.description), width);
                float objectivesHeight = ui.Text(17).CalcHeight(new GUIContent(objectives), width);
                // Lays out the page as the description, an 18 gap, 32 for the heading and its
                // spacing, the objectives and another 18 gap. The scroll content adds 62 for the
                // reward heading and line only when the quest gives a reward.
                float rewardY = descriptionHeight + 18 + 32 + objectivesHeight + 18;
                bool hasReward = current.rewardExperience > 0 || current.rewardGold > 0;
                questTextScroll = GUI.BeginScrollView(textView, questTextScroll, new Rect(0, 0, width,
                    Mathf.Max(textView.height, hasReward ? rewardY + 62 : rewardY)));
                ui.Label(new Rect(0, 0, width, descriptionHeight), current.description, 18, ink, false, TextAnchor.UpperLeft);
                ui.Label(new Rect(0, descriptionHeight + 18, width, 29), "Цели задания", 19, ink, true);
                ui.Label(new Rect(0, descriptionHeight + 50, width, objectivesHeight), objectives, 17, ink, false, TextAnchor.UpperLeft);
                if (hasReward)
                {
                    ui.Label(new Rect(0, rewardY, width, 28), "Награда", 19, ink, true);
                    ui.Label(new Rect(0, rewardY + 28, width, 30), current.rewardExperience + " опыта · " + current.rewardGold + " золота", 17, ink);
                }
                GUI.EndScrollView();

                Rect trackRect = new Rect(doc.center.x - 116, doc.yMax - 89, 232, 40f);
                // The button only sends a quest_track request; the label switches when the server
                // sends back quests with the new tracked flag.
                if (Windows.Button(trackRect, current.tracked ? "Не отслеживать" : "Отслеживать"))
                {
                    QuestIntent("quest_track", current.id);
                }
                // Point at the Track control while the required first route is not yet tracked.
                if (current.requireTracking && !current.trackingDone)
                {
                    // The arrow texture is loaded on first need. If it is missing, only the hint
                    // text is drawn.
                    if (!tutorialArrow) tutorialArrow = Resources.Load<Texture2D>("UI/TutorialArrow");
                    if (tutorialArrow)
                    {
                        // The arrow slides horizontally up to 4 pixels each way in time with
                        // unscaled time, so it keeps moving even when time scale is changed.
                        float pulse = Mathf.Sin(Time.unscaledTime * 3f) * 4f;
                        // Draw a horizontally mirrored copy of the arrow.
                        GUI.DrawTextureWithTexCoords(new Rect(trackRect.x - 66 + pulse, trackRect.y + 5, 60, 30), tutorialArrow, new Rect(1, 0, -1, 1));
                    }
                    ui.Label(new Rect(doc.x + 24, trackRect.yMax + 2, doc.width - 48, 31), "Нажми «Отслеживать», затем закрой журнал, чтобы идти.", 15, ink, false, TextAnchor.MiddleCenter);
                }
            }
            if (Windows.Close(r, !RequiresTutorialTracking)) SetQuestBook(false);
            // Runs after every control has been drawn, so the journal's own buttons still get the
            // event and only the leftover input is swallowed.
            ConsumeModal();
        }
        /// <summary>
        /// Reads dialogue fields directly, so it may only be called while a dialogue is open.
        /// Offers are browsed one at a time by dialogueIndex.
        /// </summary>
        void DrawNpcDialogue(float w, float h)
        {
            FantasyGui.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, 0.45f));
            Rect r = DraggableWindow("dialogue", new Rect(w / 2 - 365, h / 2 - 315, 730, 630), 64, 66);
            Windows.Window(r, dialogue.name, WowWindowKit.Seal.Dialogue);
            Rect page = new Rect(r.x + 32, r.y + 83, r.width - 58, 400);
            Windows.Image(page, "Parchment");
            Color ink = WowWindowKit.Ink;
            ui.Label(new Rect(page.x + 38, page.y + 18, page.width - 76, 55), dialogue.message, 19, ink);

            QuestOfferInfo[] offers = dialogue.offers ?? System.Array.Empty<QuestOfferInfo>();
            if (offers.Length > 0)
            {
                // The clamp keeps the index valid when the server sends fewer offers than before.
                // Example: index 2 with two offers becomes 1.
                dialogueIndex = Mathf.Clamp(dialogueIndex, 0, offers.Length - 1);
                QuestOfferInfo offer = offers[dialogueIndex];
                if (offers.Length > 1)
                {
                    if (Windows.Button(new Rect(page.x + 36, page.y + 85, 46, 32), "‹", false, true, 17))
                    {
                        // Adding the length before the modulo keeps the index non-negative.
                        // Example: index 0 of 3 gives (0 + 3 - 1) % 3 = 2, which wraps to the last
                        // offer.
                        dialogueIndex = (dialogueIndex + offers.Length - 1) % offers.Length;
                        dialogueScroll = Vector2.zero;
                    }
                    if (Windows.Button(new Rect(page.xMax - 82, page.y + 85, 46, 32), "›", false, true, 17))
                    {
                        dialogueIndex = (dialogueIndex + 1) % offers.Length;
                        dialogueScroll = Vector2.zero;
                    }
                }
                ui.Label(new Rect(page.x + 87, page.y + 68, page.width - 174, 66), offer.title, 23, ink, true, TextAnchor.MiddleCenter);
                Windows.Image(new Rect(page.center.x - 105, page.y + 136, 210, 12), "Divider");
                Rect descriptionView = new Rect(page.x + 42, page.y + 163, page.width - 84, 158);
                float descriptionWidth = descriptionView.width - 22;
                // The text's height is measured at the scroll width and never less than the view,
                // so short descriptions do not scroll.
                float offerHeight = Mathf.Max(descriptionView.height, ui.Text(18).CalcHeight(new GUIContent(offer.description), descriptionWidth));
                dialogueScroll = GUI.BeginScrollView(descriptionView, dialogueScroll, new Rect(0, 0, descriptionWidth, offerHeight));
                ui.Label(new Rect(0, 0, descriptionWidth, offerHeight), offer.description, 18, ink, false, TextAnchor.UpperLeft);
                GUI.EndScrollView();
                string reward = offer.rewardExperience > 0 || offer.rewardGold > 0 ?
                    "Награда: " + offer.rewardExperience + " опыта · " + offer.rewardGold + " золота" : "Продолжение знакомства с городом";
                ui.Label(new Rect(page.x + 36, page.yMax - 67, page.width - 72, 44), reward, 17, ink, true, TextAnchor.MiddleCenter);
                // Only the "complete" and "accept" actions get a button; any other action shows
                // the hint to finish the objectives and come back.
                if (offer.action == "complete" || offer.action == "accept")
                {
                    // A completion with no gold reward gets a different label from one that pays
                    // out.
                    string label = offer.action == "complete" ? (offer.rewardGold > 0 ? "Получить награду" : "Начать тренировку") : "Принять задание";
                    if (Windows.Button(new Rect(r.x + 70, r.y + 501, 280, 42), label))
                    {
                        // The NPC id is sent with the offer id so the request names the villager
                        // being spoken to.
                        QuestIntent(offer.action == "complete" ? "quest_complete" : "quest_accept", offer.id, dialogue.npcId);
                    }
                }
                else
                {
                    ui.Label(new Rect(r.x + 60, r.y + 492, 288, 57), "Выполни цели задания и возвращайся.", 16, Cream);
                }
            }
            else
            {
                ui.Label(new Rect(page.x + 55, page.center.y - 58, page.width - 110, 116), dialogue.merchant ?
                    "Добро пожаловать в лавку. Здесь найдутся припасы и снаряжение для твоих странствий." :
                    "Пусть твой путь будет спокойным. Если понадобится помощь — заходи.", 21, ink, false, TextAnchor.MiddleCenter);
            }
            if (dialogue.merchant)
            {
                // The trade command moves below the quest command when the NPC has offers.
                if (Windows.Button(new Rect(r.x + 70, r.y + (offers.Length > 0 ? 554 : 501), 280, 42), "Торговать"))
                {
                    QuestIntent("trade_open", null, dialogue.npcId);
                }
            }
            // The farewell button and the window's close control both go through CloseDialogue,
            // which also tells the server.
            if (Windows.Button(new Rect(r.xMax - 340, r.y + 501, 270, 42), "До встречи") || Windows.Close(r))
            {
                CloseDialogue();
            }
            ConsumeModal();
        }
        /// <summary>
        /// Sends dialogue_close only when a dialogue was open, then clears it and sets
        /// inputResumeFrame to the next frame.
        /// </summary>
        void CloseDialogue() { if (dialogue != null) QuestIntent("dialogue_close"); dialogue = null; inputResumeFrame = Time.frameCount + 1; }
        // Prevents clicks in a full-screen modal from entering the already-open world UI.
        void ConsumeModal() { if (Event.current.isMouse || Event.current.isKey || Event.current.type == EventType.ScrollWheel) Event.current.Use(); }
        /// <summary>
        /// Empties all NPC and quest state, destroying actors that still exist. It goes through
        /// CloseDialogue, so an open dialogue is reported closed to the server.
        /// </summary>
        void ClearNpcsAndQuests()
        {
            QuestCrop.SetAvailable(null);
            harvesting = false;
            foreach (VillagerActor actor in npcActors.Values)
            {
                if (actor) Destroy(actor.gameObject);
            }
            npcActors.Clear();
            quests = System.Array.Empty<QuestInfo>();
            pendingAutoQuest = null;
            CloseDialogue();
            trackedQuestId = selectedQuestId = null;
            questPoints = System.Array.Empty<Vector3>();
            if (questArrow) questArrow.gameObject.SetActive(false);
        }
        /// <summary>
        /// Right-aligned in UI-scaled units. It moves down when a work item with an id is active
        /// and grows taller when the target has effects; TrackerRect stacks beneath it.
        /// </summary>
        Rect TargetPanel => WindowRect("target", new Rect(Screen.width / UiScale - 396, work != null && !string.IsNullOrEmpty(work.id) ? 104 : 66,
            380, selectedTarget && selectedTarget.Effects != null && selectedTarget.Effects.Length > 0 ? 190 : 145));

        public string SelectedTargetId => selectedTarget ? selectedTarget.Id : null;

        /// <summary>
        /// Passing null clears the selection. A target that fails the label visibility check is
        /// ignored, and the previous selection stays.
        /// </summary>
        public void SelectTarget(SelectableEntity target)
        {
            if (target && !CanShowEntityLabel(target.Id, target.transform.position)) return;
            // Talking to an NPC also selects them, which would otherwise immediately replace the
            // character's target and make the follow-up chat choices belong to a stale target.
            if (target != selectedTarget && chatMenuTargetOnly)
            {
                CloseChatMenu();
            }
            // Selecting the local player speaks an acknowledgement, but only when the selection
            // actually changes.
            if (target && target.Id == LocalId && target != selectedTarget)
            {
                hudModels?.Speak(worldAudio.SelectAcknowledgement());
            }
            // Play the selection cue only when the target changes.
            if (target && target != selectedTarget)
            {
                target.GetComponent<MobVisual>()?.Selected();
            }
            selectedTarget = target;
            // Entity and tree selection are exclusive: choosing an entity clears the tree, and
            // SelectTree does the reverse.
            selectedTree = null;
            // The ring is created on the first non-null selection and reused afterwards.
            if (target && !targetRing) targetRing = MakeRing("Выбранная цель", 1f, Color.yellow);
            UpdateSelection();
        }

        // Resource nodes are world metadata, not SelectableEntity instances, so they are checked
        // against the fog of war explicitly.
        bool TreeVisible(HarvestTree tree)
        {
            return tree && WorldPointVisible(tree.transform.position);
        }

        /// <summary>
        /// Maps world x and z into fog texture UVs, with _WarFogBounds holding the min x, the min
        /// z, the width and the depth. Example: bounds (-50,-50,100,100) and point (0, 25) give u
        /// 0.5 and v 0.75. Points outside 0..1, or with no local player or fog texture, count as
        /// hidden.
        /// </summary>
        bool WorldPointVisible(Vector3 p)
        {
            if (LocalId == null || !fogTexture) return false;
            Vector4 bounds = Shader.GetGlobalVector("_WarFogBounds");
            float u = (p.x - bounds.x) / bounds.z;
            float v = (p.z - bounds.y) / bounds.w;
            return u >= 0 && u <= 1 && v >= 0 && v <= 1 && fogTexture.GetPixelBilinear(u, v).r > 0.35f;
        }

        void SelectTree(HarvestTree tree)
        {
            // A tree hidden by fog is ignored silently, and the current selection stays.
            if (!TreeVisible(tree)) return;
            selectedTarget = null;
            selectedTree = tree;
            if (!targetRing) targetRing = MakeRing("Выбранная цель", 1f, Color.yellow);
            UpdateSelection();
        }

        /// <summary>
        /// A selected tree takes precedence over an entity. A selection that becomes hidden keeps
        /// existing but has its ring hidden, and the ring is updated on every call.
        /// </summary>
        void UpdateSelection()
        {
            if (!targetRing) return;
            if (selectedTree)
            {
                targetRing.gameObject.SetActive(TreeVisible(selectedTree));
                targetRing.transform.position = new Vector3(selectedTree.transform.position.x,
                    Height(selectedTree.transform.position.x, selectedTree.transform.position.z) + 0.08f, selectedTree.transform.position.z);
                // The tree ring sits on the terrain, 0.08 up, and is scaled to the tree's
                // approachRadius.
                targetRing.transform.localScale = Vector3.one * selectedTree.approachRadius;
                targetRing.GetComponent<Renderer>().material.color = Color.yellow;
                targetRing.startColor = targetRing.endColor = Color.yellow;
                return;
            }
            targetRing.gameObject.SetActive(selectedTarget && CanShowEntityLabel(selectedTarget.Id, selectedTarget.transform.position));
            if (!selectedTarget) return;
            // The entity ring follows the entity's own height plus 0.045, instead of the terrain
            // as the tree ring does, and takes its radius and tint.
            targetRing.transform.position = selectedTarget.transform.position + Vector3.up * 0.045f;
            targetRing.transform.localScale = Vector3.one * selectedTarget.Radius;
            targetRing.GetComponent<Renderer>().material.color = selectedTarget.Tint;
            targetRing.startColor = targetRing.endColor = selectedTarget.Tint;
        }
    }
}
