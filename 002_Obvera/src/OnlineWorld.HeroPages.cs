/*
 * Draws the hero screens and keeps the chat box's state, all as immediate-mode GUI code that runs
 * on every OnGUI pass. The class carousel, current-hero view, class sheet, confirmation dialog,
 * attribute page and skill pages read the shared heroCatalog, heroState and localStats, and draw
 * from them again on every frame. Player actions do not change that state here: the buttons send
 * HeroIntent messages through HeroSend. Scroll positions and the inspected skill are stored in
 * fields so they persist across frames, and each resets only when the class or skill it belongs to
 * changes. The chat part keeps a bounded, de-duplicated line buffer whose line heights are
 * measured incrementally and cached.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Obvera;
using Obvera.Dedicated;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Obvera
{
    public partial class OnlineWorld : MonoBehaviour
    {
        /// <summary>
        /// Lays out a looping carousel of class cards inside a clipped group, then handles clicks
        /// on that group before the prev/next buttons and the hint below it are drawn.
        /// </summary>
        void DrawClassCarousel(Rect stage)
        {
            ui.Label(new Rect(stage.x + 14f, stage.y + 12f, stage.width - 28f, 40f), "Выбор класса", 23, WowWindowKit.Gold, true);
            var area = new Rect(stage.x + 12f, stage.y + 63f, stage.width - 24f, 328f);
            var e = Event.current;
            // The wheel moves the target one card: a positive delta.y goes forward, and any other
            // delta, zero included, goes back. The event is consumed so the same scroll does not
            // reach other controls, and the GUI.enabled check ignores input while a modal has
            // disabled the GUI.
            if (GUI.enabled && e.type == EventType.ScrollWheel && area.Contains(e.mousePosition)) { SelectHeroCard(heroCarouselTarget + (e.delta.y > 0 ? 1 : -1)); e.Use(); }
            GUI.BeginGroup(area);
            var classCount = heroCatalog.classes.Length;
            // The offset wraps each index around heroCarousel into the range [-count/2, count/2).
            // For example, with 5 classes and heroCarousel 0, index 4 gets Repeat(6.5,5)-2.5 = -1
            // and index 3 gets -2. Sorting by descending |offset| draws the farthest cards first,
            // so the nearest card is painted on top.
            var cardsToDraw = Enumerable.Range(0, classCount).Select(i => new { index = i, offset = Mathf.Repeat(i - heroCarousel + classCount * 0.5f, classCount) - classCount * 0.5f }).OrderByDescending(card => Mathf.Abs(card.offset)).ToArray();
            foreach (var cardToDraw in cardsToDraw)
            {
                var card = HeroCarouselCard(area, cardToDraw.offset);
                var heroClass = heroCatalog.classes[cardToDraw.index];
                var chosen = cardToDraw.index == heroCard;
                Windows.Panel(card, chosen);
                var picture = new Rect(card.x + 4f, card.y + 4f, card.width - 8f, card.height - 52f);
                Windows.Image(picture, "DressingRoom");
                DrawHeroModel(picture, heroClass);
                ui.Label(new Rect(card.x + 4f, picture.yMax, card.width - 8f, 44f), heroClass.name, chosen ? 21 : 16, chosen ? WowWindowKit.Gold : WowWindowKit.Secondary, true);
            }
            // Click the visually frontmost picture frame.
            if (GUI.enabled && e.type == EventType.MouseDown && e.button == 0)
            {
                // Inside BeginGroup the mouse position is group-local, so the hit test uses a rect
                // at the origin rather than area itself.
                var local = new Rect(0f, 0f, area.width, area.height);
                if (local.Contains(e.mousePosition))
                {
                    // Walking the draw order in reverse tests the topmost card first, and the
                    // break ensures that only one overlapping card reacts to a click.
                    foreach (var cardToDraw in Enumerable.Reverse(cardsToDraw))
                    {
                        var card = HeroCarouselCard(area, cardToDraw.offset);
                        if (!card.Contains(e.mousePosition)) continue;
                        // The value passed is a carousel position, not an array index. With
                        // heroCarousel 0, card 4 at offset -1 selects -1 rather than 4. Rounding
                        // absorbs a heroCarousel value that may be fractional.
                        SelectHeroCard(Mathf.RoundToInt(heroCarousel + cardToDraw.offset));
                        e.Use();
                        break;
                    }
                }
            }
            GUI.EndGroup();
            var buttonY = area.yMax + 16f;
            if (Windows.Button(new Rect(stage.center.x - 105f, buttonY, 48f, 35f), "‹", fontSize: 22)) SelectHeroCard(heroCarouselTarget - 1);
            ui.Label(new Rect(stage.center.x - 48f, buttonY, 96f, 35f), $"{heroCard + 1} / {classCount}", 17, WowWindowKit.Gold, true);
            if (Windows.Button(new Rect(stage.center.x + 57f, buttonY, 48f, 35f), "›", fontSize: 22)) SelectHeroCard(heroCarouselTarget + 1);
            // The hint text depends only on the level: below level 2 it says that class choice
            // unlocks at level 2.
            ui.Label(new Rect(stage.x + 20f, buttonY + 49f, stage.width - 40f, 54f), localStats.level < HeroProgress.ClassUnlockLevel
                ? "Выбор класса откроется на 2-м уровне."
                : "Выбери класс мышью или прокрути колесо.", 16, WowWindowKit.Secondary, false);
        }

        void DrawCurrentHero(Rect stage, HeroClass cls)
        {
            ui.Label(new Rect(stage.x + 14f, stage.y + 8f, stage.width - 28f, 36f), localName + " · уровень " + localStats.level, 21, WowWindowKit.Gold, true);
            var panel = new Rect(stage.center.x - 166f, stage.y + 54f, 332f, 327f);
            Windows.Image(panel, "DressingRoom");
            DrawHeroModel(panel, cls);
            // The remaining cooldown is clamped at zero, so an already expired nextChangeAt shows
            // the "can change anywhere out of combat" text instead of a negative countdown.
            var remaining = Math.Max(0, heroState.progress.nextChangeAt - HeroNow);
            // nextChangeAt is treated as Unix seconds, so the label shows both the countdown and
            // the local wall-clock time of the change.
            string cooldown = remaining > 0 ? $"Смена класса через {Countdown(remaining)} · {DateTimeOffset.FromUnixTimeSeconds((long)heroState.progress.nextChangeAt).ToLocalTime():dd.MM.yyyy HH:mm}" : "Можно изменить класс в любом месте вне боя.";
            ui.Label(new Rect(stage.x + 18f, panel.yMax + 7f, stage.width - 36f, 65f), cooldown, 16, WowWindowKit.Secondary, false);
            // heroTab 2 opens the skills page and heroTab 1 opens the attributes page.
            if (Windows.Button(new Rect(stage.x + 24f, stage.yMax - 63f, 250f, 39f), "Развивать умения", fontSize: 17)) heroTab = 2;
            if (Windows.Button(new Rect(stage.xMax - 274f, stage.yMax - 63f, 250f, 39f), "Характеристики", fontSize: 17)) heroTab = 1;
        }

        /// <summary>
        /// Measures with the same style that ui.Label gets for this size and weight, then rounds up
        /// to whole pixels so wrapped text is not clipped by a fractional height.
        /// </summary>
        float CharacterTextHeight(string value, float width, int size, bool bold = false) => Mathf.Ceil(ui.Text(size, bold).CalcHeight(new GUIContent(value), width));

        void DrawClassSheet(Rect page, HeroClass cls)
        {
            // Switching to another class resets the scroll, so a new sheet never opens halfway
            // down.
            if (sheetClassId != cls.id) { sheetClassId = cls.id; classSheetScroll = Vector2.zero; }
            var ink = WowWindowKit.Ink;
            var left = page.x + 38f;
            var width = page.width - 76f;
            ui.Label(new Rect(left, page.y + 18f, width, 58f), cls.name, 27, ink, true);
            Windows.Image(new Rect(page.center.x - 104f, page.y + 82f, 208f, 12f), "Divider");
            var viewport = new Rect(left, page.y + 113f, width, page.height - 206f);
            // The viewport keeps the full width, but the content is 20 px narrower to leave room
            // for the vertical scrollbar.
            width -= 20f;
            var descriptionHeight = CharacterTextHeight(cls.description, width, 18);
            var attributeY = descriptionHeight + 14f;
            var skillsHeaderY = attributeY + 48f;
            // The content height is at least the viewport height. Example: a description 100 px
            // tall gives attributeY 114 and skillsHeaderY 162, and three skills then give 162+30+3*58 =
            // 366.
            classSheetScroll = GUI.BeginScrollView(viewport, classSheetScroll, new Rect(0f, 0f, width, Mathf.Max(viewport.height, skillsHeaderY + 30 + cls.skills.Length * 58)));
            ui.Label(new Rect(0f, 0f, width, descriptionHeight), cls.description, 18, ink, false, TextAnchor.UpperLeft);
            ui.Label(new Rect(0f, attributeY, width, 39f), "Основная характеристика: " + PrimaryAttribute(cls), 17, ink, true, TextAnchor.MiddleLeft);
            ui.Label(new Rect(0f, skillsHeaderY, width, 27f), "Умения класса", 19, ink, true, TextAnchor.MiddleLeft);
            for (var i = 0; i < cls.skills.Length; i++)
            {
                var skill = HeroSkillDefinition(cls.skills[i]);
                if (skill == null) continue;
                // Rows are placed by array position, so a skill id with no definition leaves an
                // empty 58 px gap instead of closing it up.
                var rowY = skillsHeaderY + 34f + i * 58;
                var iconRect = new Rect(0, rowY, 43, 43);
                DrawCharacterIcon(iconRect, skill.icon);
                // Ranks apply only to the class the hero currently has. Browsing any other class
                // shows every skill as not learned.
                var level = CurrentClass?.id == cls.id ? SkillRank(skill.id) : 0;
                var state = level > 0 ? $"Ранг {level} / {MaxSkillRank}" : "Не изучено";
                ui.Label(new Rect(55, rowY - 3f, width - 55, 27), skill.name, 17, ink, true, TextAnchor.MiddleLeft);
                ui.Label(new Rect(55, rowY + 23f, width - 55, 22f), state + (skill.passive ? " · пассивное" : ""), 14, ink, false, TextAnchor.MiddleLeft);
            }
            GUI.EndScrollView();
        }

        void DrawCharacterIcon(Rect icon, string id)
        {
            Windows.Slot(icon);
            hud.Image(new Rect(icon.x + 3, icon.y + 3, icon.width - 6, icon.height - 6), id);
        }

        /// <summary>
        /// Draws a modal over a dimmed full-screen overlay. If confirmedClassId matches no catalog
        /// class, the dialog closes itself and draws nothing.
        /// </summary>
        void DrawClassConfirmation(float w, float h)
        {
            var heroClass = heroCatalog.classes.FirstOrDefault(c => c.id == confirmedClassId);
            if (heroClass == null) { confirmClass = false; return; }
            FantasyGui.Fill(new Rect(0f, 0f, w, h), new Color(0f, 0f, 0f, 0.66f));
            var box = DraggableWindow("class-confirm", new Rect(w / 2f - 350f, h / 2f - 207f, 700f, 414f), 64f, 66f);
            Windows.Window(box, "Выбрать класс", WowWindowKit.Seal.Character, false);
            var paper = new Rect(box.x + 28f, box.y + 83f, box.width - 53f, 238f);
            Windows.Image(paper, "Parchment");
            ui.Label(new Rect(paper.x + 33f, paper.y + 15f, paper.width - 66f, 47f), heroClass.name, 25, WowWindowKit.Ink, true);
            string warning = CurrentClass == null
                ? "Следующая смена — через 30 суток.\nПервый уровень каждого умения изучается отдельно за золото."
                : "Очки характеристик вернутся, умения будут обнулены. Потраченное на обучение золото не возвращается.\n\nИмя, уровень, опыт, предметы, задания и профессии сохраняются. Следующая смена — через 30 суток.";
            ui.Label(new Rect(paper.x + 36f, paper.y + 68f, paper.width - 72f, paper.height - 86f), warning, 17, WowWindowKit.Ink);
            // Cancel and the window's close button both clear hotControl, so no control stays
            // captured after the dialog disappears.
            if (Windows.Button(new Rect(box.x + 45f, box.yMax - 67f, 284f, 40f), "Отмена") || Windows.Close(box, true)) { confirmClass = false; GUIUtility.hotControl = 0; }
            // Confirm is enabled only when the server allows a change, no request is busy, and the
            // client throttle heroRequestUntil has passed. Sending also leaves class-change mode.
            if (Windows.Button(new Rect(box.xMax - 329f, box.yMax - 67f, 284f, 40f), "Подтвердить выбор", enabled: heroState.canChange && !heroState.busy && Time.unscaledTime >= heroRequestUntil)) { HeroSend(new HeroIntent { type = "hero_choose", classId = heroClass.id }); confirmClass = changingClass = false; GUIUtility.hotControl = 0; }
        }

        /// <summary>
        /// Shows the hero rail on the left and, on the right, one row per attribute with +1 and +5
        /// buttons that send allocation requests, followed by an attack-speed summary.
        /// </summary>
        void DrawHeroAttributes(Rect body, HeroClass cls)
        {
            var rail = new Rect(body.x, body.y, 300f, body.height);
            Windows.Panel(rail);
            ui.Label(new Rect(rail.x + 12f, rail.y + 12f, rail.width - 24f, 41f), localName, 22, WowWindowKit.Gold, true);
            var portrait = new Rect(rail.x + 16f, rail.y + 70f, rail.width - 32f, 265f);
            Windows.Image(portrait, "DressingRoom");
            // Portrait fallback order: the class model if there is a class, otherwise the HUD
            // portrait texture, otherwise a fixed villager image.
            if (cls != null) DrawHeroModel(portrait, cls);
            else if (hudModels != null) GUI.DrawTexture(portrait, hudModels.Portrait, ScaleMode.ScaleToFit, true);
            else hud.Image(portrait, "villagerman");
            ui.Label(new Rect(rail.x + 12, portrait.yMax + 8f, rail.width - 24, 42f), (cls != null ? cls.name : "Без класса") + " · ур. " + localStats.level, 19, WowWindowKit.Gold, true);
            ui.Label(new Rect(rail.x + 23f, portrait.yMax + 71f, rail.width - 46f, 75f), $"Здоровье: {localStats.health} / {localStats.maxHealth}\nМана: {localStats.mana} / {localStats.maxMana}", 17, WowWindowKit.Cream, false, TextAnchor.MiddleLeft);
            var rows = new Rect(rail.xMax + 14f, body.y, body.xMax - (rail.xMax + 14f), body.height);
            var rowLeft = rows.x + 8;
            var rowWidth = rows.width - 16f;
            ui.Label(new Rect(rowLeft, rows.y + 1, rowWidth, 38), "Каждый полученный уровень даёт 5 очков характеристик.", 17, WowWindowKit.Cream, false, TextAnchor.MiddleLeft);
            var progress = heroState.progress;
            // values holds the points invested and current holds the resulting totals. Both are
            // fixed in the order strength, endurance, intellect, agility, and the loop indexes
            // them in parallel with AttributeKeys, AttributeIcons, AttributeNames and
            // AttributeEffects, so all of these must share that order.
            var values = new[] { progress.strength, progress.endurance, progress.intellect, progress.agility };
            var current = new[] { localStats.strength, localStats.endurance, localStats.intellect, localStats.agility };
            // The primary attribute is the damageAttribute of the class's category. It is null
            // when there is no class or no matching category, and then no row is highlighted.
            var primary = heroCatalog.categories.FirstOrDefault(c => c.id == cls?.category)?.damageAttribute;
            // Spending needs a class, no combat and at least one free point, and +5 additionally
            // needs five free points.
            var canSpend = cls != null && !heroState.inCombat && heroState.freePoints > 0;
            for (var i = 0; i < AttributeKeys.Length; i++)
            {
                // Rows are 87 px apart, so four rows end at 46+3*87+80 = 387, just above the
                // status panel at 401.
                var row = new Rect(rows.x, rows.y + 46 + i * 87, rows.width, 80);
                var isPrimary = primary == AttributeKeys[i];
                Windows.Panel(row, isPrimary);
                var iconBox = new Rect(row.x + 12f, row.y + 14f, 52f, 52f);
                Windows.Slot(iconBox);
                Windows.Image(new Rect(iconBox.x + 3, iconBox.y + 3, 46f, 46f), AttributeIcons[i]);
                var textX = iconBox.xMax + 13f;
                ui.Label(new Rect(textX, row.y + 5, 295, 34), AttributeNames[i] + "   " + current[i], 21, isPrimary ? WowWindowKit.Gold : WowWindowKit.Cream, true, TextAnchor.MiddleLeft);
                ui.Label(new Rect(textX, row.y + 37f, row.width - 250, 40f), AttributeEffects[i] + (isPrimary ? " Увеличивает урон." : ""), 15, WowWindowKit.Secondary, false, TextAnchor.MiddleLeft);
                ui.Label(new Rect(row.xMax - 303f, row.y + 7, 136, 30), "Вложено: " + values[i], 15, WowWindowKit.Secondary, false, TextAnchor.MiddleRight);
                if (Windows.Button(new Rect(row.xMax - 153f, row.y + 20, 62, 39), "+1", fontSize: 17, enabled: canSpend)) HeroSend(new HeroIntent { type = "hero_allocate", attribute = AttributeKeys[i], amount = 1 });
                if (Windows.Button(new Rect(row.xMax - 80f, row.y + 20, 65, 39), "+5", fontSize: 17, enabled: canSpend && heroState.freePoints >= 5)) HeroSend(new HeroIntent { type = "hero_allocate", attribute = AttributeKeys[i], amount = 5 });
            }
            var status = new Rect(rows.x, rows.y + 401, rows.width, 66);
            Windows.Panel(status);
            DrawCharacterIcon(new Rect(status.x + 13, status.y + 11, 44, 44), "attack-speed");
            ui.Label(new Rect(status.x + 71, status.y + 3f, rows.width - 85, 30), "Скорость атаки: " + localStats.attackSpeed.ToString("0.##") + " уд/с", 18, WowWindowKit.Gold, true, TextAnchor.MiddleLeft);
            // The three-part format gives an explicit sign to nonzero bonuses and a plain 0
            // otherwise. For example, 12.5 shows as "+12.5".
            ui.Label(new Rect(status.x + 71, status.y + 31f, rows.width - 85, 28), "Интервал: " + localStats.attackInterval.ToString("0.##") + " с   ·   Бонус: " + localStats.attackSpeedBonus.ToString("+0.#;-0.#;0") + "%", 15, WowWindowKit.Cream, false, TextAnchor.MiddleLeft);
            // evasionCap is a fraction, so 0.4 displays as "40%".
            ui.Label(new Rect(rowLeft, status.yMax + 9f, rowWidth, 49), "Очки возвращаются при смене класса. Предел уклонения: " + (heroCatalog.evasionCap * 100F).ToString("0.#") + "%.", 15, WowWindowKit.Secondary, false, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// A skill that is absent from the progress list counts as rank 0, which means not learned.
        /// </summary>
        int SkillRank(string id) => heroState.progress.skills.FirstOrDefault(s => s.id == id)?.level ?? 0;

        /// <summary>
        /// The scroll resets only when a different skill is inspected, so re-selecting the same
        /// skill on each frame keeps the reader's position.
        /// </summary>
        void InspectSpell(string id)
        {
            if (inspectedSkillId == id) return;
            inspectedSkillId = id;
            spellPageScroll = Vector2.zero;
        }

        void DrawHeroSkills(Rect body, HeroClass cls)
        {
            if (cls == null || cls.skills.Length == 0)
            {
                Windows.Image(body, "Parchment");
                ui.Label(new Rect(body.x + 54, body.center.y - 50, body.width - 108, 100), cls == null ? "Выбери класс со 2-го уровня, чтобы изучать его умения." : "У этого класса пока нет умений.", 22, WowWindowKit.Ink);
                return;
            }
            // If the inspected skill does not belong to this class, for example after a class
            // change, the first skill is inspected and the list scroll resets.
            if (Array.IndexOf(cls.skills, inspectedSkillId) < 0) { InspectSpell(cls.skills[0]); spellListScroll = Vector2.zero; }
            var list = new Rect(body.x, body.y, 377f, body.height);
            Windows.Panel(list);
            ui.Label(new Rect(list.x + 18f, list.y + 12f, list.width - 36f, 39f), "Умения · " + cls.name, 21, WowWindowKit.Gold, true, TextAnchor.MiddleLeft);
            var scrollArea = new Rect(list.x + 9f, list.y + 65f, list.width - 18f, list.height - 150f);
            var listWidth = scrollArea.width - 18f;
            // The mouse position is captured before BeginScrollView, so it and dragStart are in
            // outer coordinates. Inside the scroll view, Event.current.mousePosition is
            // content-local, which is why the row test reads it again.
            var mousePosition = Event.current.mousePosition;
            var hoveringList = scrollArea.Contains(mousePosition);
            spellListScroll = GUI.BeginScrollView(scrollArea, spellListScroll, new Rect(0f, 0, listWidth, Mathf.Max(scrollArea.height, cls.skills.Length * 92)));
            for (var i = 0; i < cls.skills.Length; i++)
            {
                var skill = HeroSkillDefinition(cls.skills[i]);
                if (skill == null) continue;
                var row = new Rect(0, i * 92, listWidth, 85);
                var rank = SkillRank(skill.id);
                if (hoveringList && row.Contains(Event.current.mousePosition))
                {
                    // Marks rangeHoverFrame as the next frame while a ranged skill is hovered,
                    // unless the confirmation dialog is open.
                    if (skill.kind == "range" && !confirmClass) rangeHoverFrame = Time.frameCount + 1;
                    // Only learned active skills can be dragged, and starting a drag also inspects
                    // the dragged skill.
                    if (rank > 0 && !skill.passive && StartInventoryDrag(row, skill.id, skill.icon, "skill")) { dragStart = mousePosition; InspectSpell(skill.id); }
                }
                if (Windows.Row(row, skill.id == inspectedSkillId)) InspectSpell(skill.id);
                DrawCharacterIcon(new Rect(11, row.y + 16, 53, 53), skill.icon);
                ui.Label(new Rect(76, row.y + 3, listWidth - 86, 47), skill.name, 18, WowWindowKit.Gold, true, TextAnchor.MiddleLeft);
                ui.Label(new Rect(76, row.y + 49f, listWidth - 86, 29), (skill.passive ? "Пассивное" : "Активное") + " · " + rank + " / " + MaxSkillRank, 15, WowWindowKit.Secondary, false, TextAnchor.MiddleLeft);
            }
            GUI.EndScrollView();
            ui.Label(new Rect(list.x + 17, list.yMax - 75, list.width - 34, 56), "Изученное активное умение можно перетащить на панель команд.", 16, WowWindowKit.Secondary, false, TextAnchor.MiddleLeft);
            var detail = Rect.MinMaxRect(list.xMax + 12f, body.y, body.xMax, body.yMax);
            var selected = HeroSkillDefinition(inspectedSkillId);
            if (selected != null) DrawSpellPage(detail, selected);
        }

        /// <summary>
        /// Shows one skill's parchment page: header, a scrollable description and effects, the
        /// requirement line and the learn/upgrade button. Ranks run from 0 to 5.
        /// </summary>
        void DrawSpellPage(Rect page, HeroSkill skill)
        {
            Windows.Image(page, "Parchment");
            var rank = SkillRank(skill.id);
            var maxed = rank >= MaxSkillRank;
            var left = page.x + 42;
            var width = page.width - 84;
            var icon = new Rect(left, page.y + 27, 65, 65);
            DrawCharacterIcon(icon, skill.icon);
            if (rank > 0 && !skill.passive) StartInventoryDrag(icon, skill.id, skill.icon, "skill");
            if (skill.kind == "range" && !confirmClass && page.Contains(Event.current.mousePosition)) rangeHoverFrame = Time.frameCount + 1;
            var ink = WowWindowKit.Ink;
            ui.Label(new Rect(icon.xMax + 15, page.y + 13f, width - 80, 62), skill.name, 24, ink, true, TextAnchor.MiddleLeft);
            ui.Label(new Rect(icon.xMax + 15, page.y + 71f, width - 80, 29), (skill.passive ? "Пассивное умение" : "Активное умение") + " · ранг " + rank + " / " + MaxSkillRank, 16, ink, false, TextAnchor.MiddleLeft);
            Windows.Image(new Rect(page.center.x - 104f, page.y + 109f, 208f, 12f), "Divider");
            // One tracked scroll area keeps descriptions and effects readable.
            var content = new Rect(left, page.y + 140, width, page.height - 279f);
            var textWidth = content.width - 20f;
            // An unlearned skill previews its rank-1 numbers under the "on learning" title. The
            // next-rank text stays empty when the skill is unlearned or already at rank 5.
            var currentEffect = SkillNumbers(skill, Math.Max(1, rank));
            var nextEffect = rank > 0 && !maxed ? SkillNumbers(skill, rank + 1) : "";
            var descriptionHeight = CharacterTextHeight(skill.description, textWidth, 18);
            // Layout example: a description 90 px tall puts the current title at 108 and its body
            // at 140. A current body 60 px tall puts the next title at 216 and its body at 248.
            var currentTitleY = descriptionHeight + 18;
            var currentBodyY = currentTitleY + 32;
            var currentBodyHeight = CharacterTextHeight(currentEffect, textWidth, 17);
            var nextTitleY = currentBodyY + currentBodyHeight + 16f;
            var nextBodyY = nextTitleY + 32f;
            var nextBodyHeight = nextEffect.Length > 0 ? CharacterTextHeight(nextEffect, textWidth, 17) : 0f;
            // The scroll height ends at whichever block is last, so no blank next-rank space is
            // added when that block is absent.
            var totalHeight = nextEffect.Length > 0 ? nextBodyY + nextBodyHeight : currentBodyY + currentBodyHeight;
            spellPageScroll = GUI.BeginScrollView(content, spellPageScroll, new Rect(0f, 0f, textWidth, Mathf.Max(content.height, totalHeight + 3)));
            ui.Label(new Rect(0f, 0f, textWidth, descriptionHeight), skill.description, 18, ink, false, TextAnchor.UpperLeft);
            ui.Label(new Rect(0f, currentTitleY, width - 20, 28), rank == 0 ? "При изучении" : "Текущий ранг", 18, ink, true, TextAnchor.MiddleLeft);
            ui.Label(new Rect(0f, currentBodyY, width - 20, currentBodyHeight), currentEffect, 17, ink, false, TextAnchor.UpperLeft);
            if (nextEffect.Length > 0)
            {
                ui.Label(new Rect(0f, nextTitleY, width - 20, 28), "Следующий ранг · " + (rank + 1), 18, ink, true, TextAnchor.MiddleLeft);
                ui.Label(new Rect(0f, nextBodyY, width - 20, nextBodyHeight), nextEffect, 17, ink, false, TextAnchor.UpperLeft);
            }
            GUI.EndScrollView();
            // requiredLevels and prices are indexed by the current rank, which gives the cost of
            // the next rank, so each needs at least five entries. maxed skips the lookup at index
            // 5.
            var requirement = maxed ? "Достигнут максимальный ранг" : "Требуется уровень " + heroCatalog.requiredLevels[rank];
            ui.Label(new Rect(left, page.yMax - 123, width, 46), requirement + "   ·   Золото: " + TradeNumber(localGold), 16, ink);
            // The && order checks maxed before any array lookup, so a rank-5 skill never reads
            // past the tables.
            bool can = !maxed && !heroState.inCombat && localStats.level >= heroCatalog.requiredLevels[rank] && localGold >= heroCatalog.prices[rank];
            var label = maxed ? "Максимальный ранг" : (rank == 0 ? "Изучить" : "Улучшить") + " · " + heroCatalog.prices[rank] + " зол.";
            if (Windows.Button(new Rect(page.center.x - 135f, page.yMax - 69f, 270f, 40f), label, enabled: can)) HeroSend(new HeroIntent { type = "hero_learn", skillId = skill.id, rank = rank + 1 });
        }

        bool ChatMenuOpen => chatChannelMenu || !string.IsNullOrEmpty(chatMenuName);
        bool PartyInvitePrompt => partyInvite != null && !PlayerTradeActive && playerTrade == null && !MiniPrompt && !DungeonPrompt && !PvpPrompt;
        /// <summary>
        /// True while any modal window, prompt, trade or dialogue is open.
        /// </summary>
        bool ChatModalBlocked => selectedFarmPlot != null || farmStockOpen || FarmBookOpen || MiniPrompt || PartyInvitePrompt || eventsOpen || DungeonPrompt || PvpPrompt || heroOpen || menuOpen || questBookOpen || professionsOpen || trade != null || workPrompt || dialogue != null;
        Rect ChatRect(float w, float h) => WindowRect("chat", new Rect(14f, h - HudHeight - 266f, 540f, 258f));
        /// <summary>
        /// The hit area also covers the 111 px help strip above the chat box while help is shown,
        /// and whichever chat menu is currently open.
        /// </summary>
        bool OverChat(Vector2 p, float w, float h) { var r = ChatRect(w, h); return r.Contains(p) || (chatHelp && new Rect(r.x, r.y - 111f, r.width, 111f).Contains(p)) || (ChatMenuOpen && (chatChannelMenu ? ChatChannelMenuRect(w, h) : ChatMenuRect(w, h)).Contains(p)); }
        /// <summary>
        /// Resets chat, party and input state together, and restores the default general channel
        /// with auto-follow turned on.
        /// </summary>
        void ClearChat() { measuredChatLines = 0; chatContentHeight = 0f; chatLines.Clear(); chatIds.Clear(); partyMembers = Array.Empty<ChatMemberView>(); partyLeader = null; partyInvite = null; chatDraft = chatTarget = partyTarget = ""; chatChannel = "general"; chatTyping = focusChat = chatGroupPanel = chatHelp = false; chatFollow = true; chatScroll = Vector2.zero; chatMenuName = null; chatMenuTargetOnly = chatChannelMenu = false; partyExpanded = true; }
        void AddChat(ChatEventView line)
        {
            // Lines with an id that has already been seen are dropped. Lines without an id, such
            // as notices, are always added.
            if (!string.IsNullOrEmpty(line.id) && !chatIds.Add(line.id)) return;
            chatLines.Add(new ChatRow { message = line, content = new GUIContent(ChatLine(line)) });
            if (chatLines.Count <= ChatBufferLimit) return;
            // Trims the oldest line once the buffer exceeds ChatBufferLimit. Measurement runs in
            // order from the front, so the first line is measured whenever any line is, and its
            // cached height is then subtracted so the total stays consistent.
            var removed = chatLines[0]; chatIds.Remove(removed.message.id ?? ""); if (measuredChatLines > 0) { chatContentHeight -= removed.height; measuredChatLines--; } chatLines.RemoveAt(0);
        }
        float MeasureChat(GUIStyle style, float width)
        {
            // A change in width or UI scale throws away every cached height, so the next loop
            // measures all lines again.
            var scale = UiScale; if (chatLineWidth != width || chatLayoutScale != scale) { chatLineWidth = width; chatLayoutScale = scale; chatContentHeight = 0f; measuredChatLines = 0; }
            // Only lines added since the last call are measured, with 5 px spacing each, and their
            // heights are added to the running total.
            while (measuredChatLines < chatLines.Count) { var row = chatLines[measuredChatLines]; row.height = style.CalcHeight(row.content, width) + 5f; chatContentHeight += row.height; measuredChatLines++; }
            return chatContentHeight;
        }
        /// <summary>
        /// Notices carry no id, so they bypass de-duplication.
        /// </summary>
        void ChatNotice(string text) => AddChat(new ChatEventView { kind = "notice", text = text });
    }
}
