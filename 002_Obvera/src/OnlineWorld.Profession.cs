/*
 * Applies the server's lumber-job state and draws the job HUD, the start-work prompt and the
 * professions journal. ApplyWork stores the job and the learned professions and plays the payment
 * sound when a bundle is delivered. When the player stands in a station zone by day with no job,
 * it arms a pending offer, and it passes chop hits on to ApplyHarvestHits. UpdateWorkPrompt turns
 * that pending offer into the modal prompt once nothing else blocks it, and DrawWorkPrompt sends
 * the start intent. ClearWork resets all of this state and the skin.
 */
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using static WowWindowKit;

namespace Obvera
{
    public partial class OnlineWorld
    {
        void ApplyWork(ServerMessage msg)
        {
            // The payment sound plays only when the old and new state share the same non-empty job
            // id and the bundle count grew. For example, bundles going from 3 to 4 on the same job
            // plays it, while a first message or a job change never does.
            if (work != null && msg.profession != null && work.id == msg.profession.id && !string.IsNullOrEmpty(work.id) && msg.profession.bundles > work.bundles) worldAudio.WorkPayment();
            work = msg.profession;
            // A null list becomes an empty array, so the journal can read Length without null
            // checks.
            learnedProfessions = msg.learnedProfessions ?? Array.Empty<WorkState>();
            if (work != null)
            {
                // An empty id means no job is running, and an offer is armed only by day and
                // inside the zone.
                if (string.IsNullOrEmpty(work.id) && work.dayAvailable && work.inZone)
                {
                    // Comparing against enteredWorkStation arms the offer once per entry into a
                    // station. Later messages while the player stays in the same zone leave
                    // pendingWorkOffer alone, so a dismissed prompt returns only after the else
                    // branch clears the station on leaving.
                    if (enteredWorkStation != work.offerStation) { pendingWorkOffer = work.offerStation; enteredWorkStation = work.offerStation; }
                }
                else { enteredWorkStation = null; pendingWorkOffer = null; workPrompt = false; }
            }
            // Hits are processed even when the message carries no job.
            ApplyHarvestHits(msg.combat);
        }

        void ApplyHarvestHits(TrainingHit[] hits)
        {
            if (hits == null) return;
            foreach (TrainingHit hit in hits)
            {
                // Only hits on a registered HarvestTree count, and a null target is looked up as
                // an empty string.
                if (!HarvestTree.Instances.TryGetValue(hit.target ?? "", out HarvestTree tree)) continue;
                string key = hit.attacker + ":" + hit.target;
                // Each attacker and tree pair keeps the last tick it handled, so a hit repeated in
                // later messages animates only once. If the last tick is 120, hits at 118 or 120
                // are skipped and a hit at 121 is applied.
                if (lastHarvest.TryGetValue(key, out long tick) && tick >= hit.tick) continue;
                lastHarvest[key] = hit.tick;
                bool localHit = hit.attacker == LocalId;
                if (localHit) worldAudio.Chop();
                // Hit receives true for other players' hits, and the chop sound plays only for the
                // local player's hits.
                tree.Hit(!localHit);
            }
        }

        void UpdateWorkPrompt()
        {
            // While any other window or a dialogue is open, or the player is dead or has no stats
            // yet, pendingWorkOffer stays set, so the prompt appears once these clear.
            if (pendingWorkOffer == null || heroOpen || menuOpen || questBookOpen || professionsOpen || dialogue != null || localStats == null || localStats.health <= 0) return;
            workPrompt = true;
            // Clearing the offer makes the prompt show once per arming.
            pendingWorkOffer = null;
            // Sets inputResumeFrame one frame ahead, the same step SetProfessions and
            // CloseWorkPrompt take when a window opens or closes.
            inputResumeFrame = Time.frameCount + 1;
        }

        void CloseWorkPrompt()
        {
            workPrompt = false;
            inputResumeFrame = Time.frameCount + 1;
        }

        /// <summary>
        /// The panel is 490 wide and centered, with its left edge at w/2 - 245. WindowRect looks it
        /// up under the key "work".
        /// </summary>
        Rect WorkPanel(float w) => WindowRect("work", new Rect(w / 2 - 245, 118, 490, 116));
        Rect WorkEndButton(float w) => new Rect(w - 260, 52, 248, 38);

        void DrawWork(float w, float h)
        {
            if (work == null) return;
            if (!string.IsNullOrEmpty(work.id))
            {
                if (hud.MenuButton(WorkEndButton(w), "Завершить работу", ui)) QuestIntent("profession_end");
                Rect panel = WorkPanel(w);
                RegisterWindow("work", panel, 36, 0);
                ui.Panel(panel);
                hud.Text(new Rect(panel.x + 12, panel.y + 6, panel.width - 24, 30), work.name + " · Древесина " + work.wood + " / " + work.capacity, 23, FantasyGui.LightGold);
                // The status picks the first match: busy saving, then a full bundle carried, then
                // the chopping hint. With bundleSize 10 and wood 12, the player is told to return
                // to the sawmill.
                string status = work.busy ? "Сохраняем сдачу древесины…" : work.wood >= work.bundleSize ? "Вернись в красный круг лесопилки." : "ПКМ по дереву — рубить. За удар: " + work.woodPerHit + " древесины.";
                hud.Text(new Rect(panel.x + 10, panel.y + 39, panel.width - 20, 28), status, 16, Cream);
                // The delivery button appears only inside the zone while carrying at least one
                // bundle's worth of wood.
                if (work.inZone && work.wood >= work.bundleSize)
                {
                    // GUI.enabled is saved and restored, so disabling the button while busy does
                    // not spread to later controls.
                    bool enabled = GUI.enabled;
                    GUI.enabled = enabled && !work.busy;
                    if (hud.MenuButton(new Rect(panel.x + 55, panel.y + 73, panel.width - 110, 34), "Сдать " + work.bundleSize + " древесины · +" + work.bundleGold + " монеты", ui)) QuestIntent("profession_deliver", station: work.offerStation);
                    GUI.enabled = enabled;
                }
                else hud.Text(new Rect(panel.x + 10, panel.y + 76, panel.width - 20, 24), "Связка: " + work.bundleSize + " древесины → " + work.bundleGold + " монеты", 16, Muted);
            }
        }

        void DrawWorkPrompt(float w, float h)
        {
            if (!workPrompt || work == null) return;
            FantasyGui.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, .50f));
            Rect panel = DraggableWindow("work-prompt", new Rect(w / 2 - 290, h / 2 - 185, 580, 370), 64, 66);
            Windows.Window(panel, "Лесопилка", Seal.Profession, false);
            ui.Label(new Rect(panel.x + 45, panel.y + 86, panel.width - 90, 166), "Хотите начать работать?\n\nРубите деревья и приносите связки по " + work.bundleSize + " древесины. За каждую — " + work.bundleGold + " монеты.\nЛесопилка работает только днём.", 19, WowWindowKit.Cream, align: TextAnchor.MiddleCenter);
            // The start intent carries the offered station, and the prompt closes right away
            // without waiting for the reply.
            if (Windows.Button(new Rect(panel.x + 51, panel.y + 277, 228, 42), "Начать работу", false, true, 17)) { QuestIntent("profession_start", station: work.offerStation); CloseWorkPrompt(); }
            if (Windows.Button(new Rect(panel.x + 301, panel.y + 277, 228, 42), "Не сейчас", false, true, 17) || Windows.Close(panel, true)) CloseWorkPrompt();
            ConsumeModal();
        }

        void SetProfessions(bool open)
        {
            professionsOpen = open;
            // Opening or closing the journal also closes the main menu, the quest book and any
            // dialogue.
            menuOpen = questBookOpen = false;
            CloseDialogue();
            inputResumeFrame = Time.frameCount + 1;
        }

        void DrawProfessions(float w, float h)
        {
            FantasyGui.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, .45f));
            Rect panel = DraggableWindow("professions", new Rect(w / 2 - 470, h / 2 - 294, 940, 588), 64, 66);
            Windows.Window(panel, "Профессии", Seal.Profession, false);
            Rect list = new Rect(panel.x + 32, panel.y + 85, 298, 425);
            Rect page = new Rect(list.xMax + 12, list.y, panel.xMax - list.xMax - 37, list.height);
            Windows.Panel(list);
            Windows.Image(page, "Parchment");
            ui.Label(new Rect(list.x + 16, list.y + 9, list.width - 32, 41), "Освоено · " + learnedProfessions.Length, 21, WowWindowKit.Gold, true);
            // The selection is kept by id, not by index, so it survives changes to the list.
            int selected = Array.FindIndex(learnedProfessions, p => p.id == selectedProfessionId);
            // When the stored id is missing, as on first open, selection falls back to the first
            // row and the scroll resets. An empty list leaves it at -1.
            if (selected < 0 && learnedProfessions.Length > 0) { selected = 0; professionScroll = Vector2.zero; }
            Rect scroll = new Rect(list.x + 8, list.y + 59, list.width - 16, list.height - 67);
            float rowW = scroll.width - 18;
            // Rows take 86 pixels each, and the content is never shorter than the view. For
            // example, 6 professions give 516 against a 358-pixel view, so the list scrolls.
            professionScroll = GUI.BeginScrollView(scroll, professionScroll, new Rect(0, 0, rowW, Mathf.Max(scroll.height, learnedProfessions.Length * 86)));
            for (int i = 0; i < learnedProfessions.Length; i++)
            {
                WorkState profession = learnedProfessions[i];
                Rect row = new Rect(0, i * 86, rowW, 80);
                // A click changes selected during the loop, and the new id is stored after the
                // scroll view ends.
                if (Windows.Row(row, selected == i)) selected = i;
                Windows.Image(new Rect(10, row.y + 19, 42, 42), profession.id == "woodcutter" ? "ProfessionSeal" : "JournalSeal");
                ui.Label(new Rect(62, row.y + 4, rowW - 72, 49), profession.name, 17, WowWindowKit.Gold, true);
                ui.Label(new Rect(62, row.y + 51, rowW - 72, 24), "Уровень " + profession.level + " / " + profession.maxLevel, 15, WowWindowKit.Secondary);
            }
            GUI.EndScrollView();
            if (selected >= 0) { WorkState profession = learnedProfessions[selected]; selectedProfessionId = profession.id; DrawProfessionPage(page, profession); }
            else
            {
                // With nothing selected, the stored id is cleared and the page shows the
                // empty-journal text.
                selectedProfessionId = null;
                ui.Label(new Rect(page.x + 38, page.center.y - 66, page.width - 76, 132), "Ты пока не освоил профессии. Начни работу на лесопилке днём, чтобы стать лесорубом.", 20, WowWindowKit.Ink, align: TextAnchor.MiddleCenter);
            }
            if (Windows.Button(new Rect(panel.center.x - 105, panel.yMax - 58, 210, 37), "Закрыть", false, true, 17) || Windows.Close(panel, true)) SetProfessions(false);
            ConsumeModal();
        }

        void DrawProfessionPage(Rect page, WorkState profession)
        {
            float pad = page.x + 42, width = page.width - 84;
            Color ink = WowWindowKit.Ink;
            ui.Label(new Rect(pad, page.y + 18, width, 62), profession.name, 25, ink, true, align: TextAnchor.MiddleCenter);
            Windows.Image(new Rect(page.center.x - 100, page.y + 83, 200, 12), "Divider");
            string description = profession.id == "woodcutter" ? "Лесоруб заготавливает древесину. Днём руби деревья и приноси полные связки на лесопилку." : "Сдавай связки, чтобы получать оплату и развивать мастерство.";
            ui.Label(new Rect(pad, page.y + 110, width, 70), description, 18, ink, align: TextAnchor.UpperLeft);
            ui.Label(new Rect(pad, page.y + 192, width, 29), "Добыча за удар: " + profession.woodPerHit, 17, ink);
            // The bundle size part of the label is left out when the size is not positive.
            string bundle = profession.bundleSize > 0 ? " из " + profession.bundleSize + " ед." : "";
            ui.Label(new Rect(pad, page.y + 224, width, 29), "Золото за связку" + bundle + ": " + profession.bundleGold, 17, ink);
            ui.Label(new Rect(pad, page.y + 274, width, 32), "Мастерство · уровень " + profession.level + " / " + profession.maxLevel, 19, ink, true);
            // A bundlesForNextLevel of zero or less is drawn as a full bar (1 of 1) with the
            // max-level text. Otherwise, with 7 bundles out of 10 the bar shows 7/10 and 3 remain.
            // Math.Max keeps the remainder from going negative.
            bool max = profession.bundlesForNextLevel <= 0;
            Windows.Progress(new Rect(pad, page.y + 317, width, 18), max ? 1 : profession.bundles, max ? 1 : profession.bundlesForNextLevel);
            string remaining = max ? "Максимальный уровень" : "Связок до уровня " + (profession.level + 1) + ": " + Math.Max(0, profession.bundlesForNextLevel - profession.bundles);
            ui.Label(new Rect(pad, page.y + 345, width, 63), "Сдано связок: " + profession.bundles + "\n" + remaining, 16, ink, align: TextAnchor.UpperLeft);
        }

        /// <summary>
        /// Resets every job and journal field and sets the skin back to "citizen".
        /// </summary>
        void ClearWork()
        {
            work = null;
            learnedProfessions = Array.Empty<WorkState>();
            professionsOpen = false;
            selectedProfessionId = null;
            professionScroll = Vector2.zero;
            workPrompt = false;
            enteredWorkStation = pendingWorkOffer = null;
            localSkin = "citizen";
            // Emptying the tick history lets hits from a fresh state pass the per-pair tick check.
            lastHarvest.Clear();
            worldAudio.SetSkin(Skin("citizen"));
        }
    }
}
