/*
 * Draws three parts of the OnlineWorld immediate-mode GUI, each pass: the selected-target panel,
 * the client settings window and the mini-game HUD. Settings use a draft pattern.
 * LoadClientSettings reads saved JSON from PlayerPrefs, clamps it and applies it.
 * OpenClientSettings seeds the video, sound and connection drafts from the saved preferences.
 * DrawClientSettings edits only those drafts. CloseClientSettings either commits and saves them or
 * drops them and reapplies the saved sound. SettingLine, SettingChoice and SettingSwitch lay out
 * numbered rows inside the settings body and return the value picked in the current pass.
 */
using System;
using UnityEngine;
namespace Obvera {
public partial class OnlineWorld : MonoBehaviour {
        /// <summary>
        /// Returns early in four cases: nothing is selected, the close button clears the selection,
        /// or the target is loot or an NPC. Loot and NPC targets get a hint line instead of health
        /// and mana bars.
        /// </summary>
        private void DrawSelectedTarget() {
        if (!selectedTarget) return;
        var target = selectedTarget;
        var rect = TargetPanel;
        RegisterWindow("target", rect, 38, 48);
        ui.Panel(rect, false);
        DrawTargetEffects(target, rect);
        TargetPartyContext();
        hud.Text(new Rect(rect.x+14, rect.y+7, rect.width-55, 30), target.DisplayName, 23,
            FantasyGui.LightGold, TextAnchor.MiddleLeft);
        // Returning right after SelectTarget(null) keeps the rest of the panel from drawing for a
        // target that is no longer selected.
        if (WarcraftWidgets.Close(
            new Rect(rect.xMax-42, rect.y+8, 34, 34), ui)) {
            SelectTarget(null);
            return;
        }
        // Kinds not listed here, including Loot, fall through to the generic last label.
        var kind = target.Kind == TargetKind.Player ? "Игрок"
            : target.Kind == TargetKind.TrainingDummy ? "Тренировочная мишень"
            : target.Kind == TargetKind.Npc ? "Житель"
            : target.Kind == TargetKind.Monster ? "Монстр" : "Противник";
        ui.Label(new Rect(rect.x+15, rect.y+38, rect.width-30, 22), kind, 14, Muted,
            false, TextAnchor.MiddleLeft);
        if (target.Kind == TargetKind.Loot) {
            // The hint text depends on the id prefix. "bossloot_" is checked first, then "chest_",
            // and any other loot id gets the generic pickup text.
            ui.Label(new Rect(rect.x+15, rect.y+65, rect.width-30, 60), target.Id.StartsWith("bossloot_")
                ? "ПКМ — подобрать эту кучку. Добыча принадлежит группе победителя."
                : target.Id.StartsWith("chest_")
                    ? "ПКМ — открыть сундук. Для подбора подойди ближе."
                    : "ПКМ — подобрать. Первые 30 секунд —\nпобедитель и его группа. Кто взял — того и золото.", 15, Cream,
                false, TextAnchor.MiddleLeft);
            return;
        }
        if (target.Kind == TargetKind.Npc) {
            ui.Label(new Rect(rect.x+15, rect.y+65, rect.width-30, 27),
                "Мирный житель · ПКМ — поговорить", 16, Cream, false, TextAnchor.MiddleLeft);
            return;
        }
        // For infinite health, value and maximum are both 1 so the bar draws full, and the numbers
        // are replaced by text. Otherwise, for example, Health 40 and MaxHealth 100 draw a bar 40%
        // full labelled "40 / 100".
        ui.Bar(new Rect(rect.x+15, rect.y+65, rect.width-30, 25), target.InfiniteHealth ? 1 : target.Health, target.InfiniteHealth ? 1 : target.MaxHealth,
            new Color(.26f, .55f, .16f), target.InfiniteHealth ? "Бесконечное здоровье" : target.Health + " / " + target.MaxHealth);
        // The mana bar is drawn only when MaxMana is above zero. Without mana, a training dummy
        // shows its control hint in that row instead, and other kinds leave the row empty.
        if (target.MaxMana > 0)
            ui.Bar(new Rect(rect.x+15, rect.y+96, rect.width-30, 23), target.Mana, target.MaxMana,
                new Color(.12f, .28f, .7f), target.Mana + " / " + target.MaxMana);
        else if (target.Kind == TargetKind.TrainingDummy)
            ui.Label(new Rect(rect.x+15, rect.y+99, rect.width-30, 24),
                "ПКМ — атаковать · X — остановиться", 14, Cream, false, TextAnchor.MiddleLeft);
    }
    /// <summary>
    /// Starts from default preferences and overlays the saved JSON, so fields missing from the JSON
    /// keep their defaults. If the JSON makes FromJsonOverwrite throw ArgumentException, everything
    /// is reset to defaults. The stored values are then clamped into the ranges the settings tabs
    /// index with, and only after that are they applied.
    /// </summary>
    private void LoadClientSettings() {
        preferences = new ClientPreferences();
        string json = PlayerPrefs.GetString(SettingsKey, "");
        if (!string.IsNullOrEmpty(json)) {
            try { JsonUtility.FromJsonOverwrite(json, preferences); }
            catch (ArgumentException) { preferences = new ClientPreferences(); }
        }
        // Lighting 0–2 and shadows 0–3 match the three lighting choices and four shadow choices
        // offered in DrawVideoOptions.
        preferences.video.lighting = Mathf.Clamp(preferences.video.lighting, 0, 2);
        preferences.video.shadows = Mathf.Clamp(preferences.video.shadows, 0, 3);
        // scenePercent must equal one of the SceneScales entries exactly; any other stored value
        // becomes 100.
        if (Array.IndexOf(SceneScales, preferences.video.scenePercent) < 0)
            preferences.video.scenePercent = 100;
        preferences.sound.Clamp();
        // connectionMode indexes ConnectionChoices. An out-of-range value falls back to 0, which
        // is also what "Сбросить вкладку" sets on the connection tab.
        if (preferences.connectionMode < 0 || preferences.connectionMode >= ConnectionChoices.Length)
            preferences.connectionMode = 0;
        preferences.video.Apply();
        worldAudio.ApplySound(preferences.sound);
    }
    /// <summary>
    /// Edits happen on the draft fields, and preferences change only when CloseClientSettings(true)
    /// runs. settingsFromMenu records whether LocalId is set; DrawClientSettings uses it to decide
    /// whether the fourth tab is shown.
    /// </summary>
    private void OpenClientSettings() {
        videoDraft = preferences.video;
        soundDraft = preferences.sound;
        settingsTab = 0;
        settingsFromMenu = LocalId != null;
        OpenScreenTab();
        connectionDraft = preferences.connectionMode;
        displayOpen = true;
        // Clearing keyboardControl and hotControl drops any focus or press held by a control from
        // before the window opened.
        GUIUtility.keyboardControl = 0;
        GUIUtility.hotControl = 0;
    }
    /// <summary>
    /// Graphics are reapplied only when the video draft differs from the saved one. Sound is always
    /// reapplied from preferences: on cancel this undoes the volume changes previewed live while
    /// the window was open. inputResumeFrame receives the next frame number.
    /// </summary>
    private void CloseClientSettings(bool save) {
        if (save) {
            if (!preferences.video.Equals(videoDraft))
                videoDraft.Apply();
            preferences.video = videoDraft;
            preferences.sound = soundDraft;
            SaveScreenTab();
            preferences.connectionMode = connectionDraft;
            PlayerPrefs.SetString(SettingsKey, JsonUtility.ToJson(preferences));
            PlayerPrefs.Save();
        }
        worldAudio.ApplySound(preferences.sound);
        displayOpen = false;
        GUIUtility.keyboardControl = 0;
        GUIUtility.hotControl = 0;
        inputResumeFrame = Time.frameCount + 1;
    }
    /// <summary>
    /// Dims the whole screen, then draws a draggable 780×698 window that starts centred. Closing
    /// via the window's close button behaves like "Отмена".
    /// </summary>
    private void DrawClientSettings(float w, float h) {
        FantasyGui.Fill(new Rect(0,0,w,h), new Color(0,0,0,.6f));
        Rect rect = DraggableWindow("settings",
            new Rect(w/2-390, h/2-349, 780, 698), 60, 66);
        Windows.Window(rect, "Настройки", WowWindowKit.Seal.Equipment, true);
        if (Windows.Close(rect, true)) {
            CloseClientSettings(false);
            return;
        }
        Rect body = new Rect(rect.x+30, rect.y+127, rect.width-60, 422);
        // The fourth tab is dropped when settingsFromMenu is set or windowsRoutes.Dual is false.
        // In that case tab 3 is never offered.
        bool hideConnectionTab = settingsFromMenu || !windowsRoutes.Dual;
        const float spacing = 6;
        int tabs = hideConnectionTab ? 3 : 4;
        // Adding one spacing before dividing makes the tabs, each one spacing narrower than
        // tabWidth, end exactly at the body's right edge. With body width 720 and 4 tabs, tabWidth
        // is 726/4 = 181.5, so each tab is 175.5 wide and the last ends at 3×181.5+175.5 = 720.
        float tabWidth = (body.width+spacing)/tabs;
        for (int tab = 0; tab < tabs; tab++) {
            Rect area = new Rect(body.x+tab*tabWidth, rect.y+73,
                tabWidth-spacing, 43);
            string name = tab == 0 ? "Графика"
                : tab == 1 ? "Звук"
                : tab == 2 ? "Экран" : "Подключение";
            if (Windows.Tab(area, name, tab == settingsTab)) {
                settingsTab = tab;
                GUIUtility.keyboardControl = 0;
            }
        }
        Windows.Panel(body, false);
        // Snapshot taken before the tab is drawn, so the live preview below runs only in a pass
        // where a slider, switch or the reset button changed the sound draft.
        SoundOptions soundBefore = soundDraft;
        string note;
        // Tab 0 is graphics, 2 is screen and 3 is connection. Any other value, meaning tab 1,
        // shows sound.
        if (settingsTab == 0) {
            DrawVideoOptions(body);
            note = "Масштаб 3D влияет только на игровой мир. Интерфейс остаётся чётким.\n"
                + "Нажми «Применить», чтобы сохранить настройки.";
        } else if (settingsTab == 2) {
            DrawScreenTab(body);
            note = "Режим экрана и разрешение сохраняются на этом компьютере.";
        } else if (settingsTab == 3) {
            connectionDraft = SettingChoice(body, 0, "Адрес подключения", connectionDraft,
                ConnectionChoices);
            ui.Label(new Rect(body.x+30, body.y+104, body.width-60, 90),
                "В режиме «Авто» игра проверяет качество связи перед входом. Если подключение медленное, игра сравнит оба адреса.",
                18, WowWindowKit.Cream, false, TextAnchor.MiddleLeft);
            ui.Label(new Rect(body.x+30, body.y+210, body.width-60, 120),
                "Если выбрать .ru или .fun вручную, вход и регистрация пойдут только через этот адрес. При проблемах вернись в режим «Авто».",
                18, WowWindowKit.Secondary, false, TextAnchor.MiddleLeft);
            note = "На обоих адресах один мир. Твой персонаж и прогресс сохраняются.\n"
                + "Лаунчер выбирает источник обновлений самостоятельно.";
        } else {
            DrawSoundOptions(body);
            note = "Громкость меняется сразу. Кнопка «Отмена» вернёт прежние значения.";
        }
        ui.Label(new Rect(body.x+5, body.yMax+6, body.width-10, 58), note, 16,
            WowWindowKit.Secondary, false, TextAnchor.MiddleCenter);
        float by = rect.yMax-79;
        // Resets only the active tab's draft: the video draft becomes preset 2, sound its
        // defaults, connection choice 0. The screen tab selects the desktop size, falling back to
        // originalSize when the desktop size is not listed, and turns fullscreen on.
        if (Windows.Button(new Rect(body.x, by, 222, 46), "Сбросить вкладку", false, true, 17)) {
            if (settingsTab == 0)
                videoDraft = VisualOptions.Preset(2);
            if (settingsTab == 1)
                soundDraft = SoundOptions.Default;
            if (settingsTab == 2) {
                displayIndex = Array.IndexOf(displaySizes, DesktopSize);
                if (displayIndex < 0) displayIndex = Array.IndexOf(displaySizes, originalSize);
                fullscreenSelection = true;
            }
            if (settingsTab == 3) connectionDraft = 0;
        }
        if (!soundDraft.Equals(soundBefore))
            worldAudio.ApplySound(soundDraft);
        if (Windows.Button(new Rect(body.xMax-376, by, 182, 46), "Отмена",
                false, true, 17))
            CloseClientSettings(false);
        if (Windows.Button(new Rect(body.xMax-182, by, 182, 46), "Применить", true,
                true, 17))
            CloseClientSettings(true);
        // Marks any remaining mouse, key or scroll event as used, so GUI code handled after the
        // window in this pass does not act on it.
        Event current = Event.current;
        if (current.isMouse || current.isKey || current.type == EventType.ScrollWheel)
            current.Use();
    }
    /// <summary>
    /// Lays out one numbered row and returns the control area to the right of its label. On the
    /// graphics tab rows are 44 apart, so nine rows end at 14+8×44+40 = 406, inside the 422-high
    /// body. Other tabs use 50-high steps. Row 0 is a gold bold header, and on the graphics tab its
    /// label column narrows to 166.
    /// </summary>
    private Rect SettingLine(Rect body, int line, string name) {
        bool compact = settingsTab == 0;
        float rowH = compact ? 44 : 50;
        float y = body.y + 14 + line * rowH;
        float height = compact ? 40 : 42;
        float labelW = compact && line == 0 ? 166 : 275;
        ui.Label(new Rect(body.x+21, y, labelW-23, height), name, 17,
            line == 0 ? WowWindowKit.Gold : WowWindowKit.Cream, line == 0, TextAnchor.MiddleLeft);
        return new Rect(body.x+labelW, y, body.width-labelW-19, height);
    }
    /// <summary>
    /// Splits the row into equal segments with 4 px gaps and returns the clicked index, or current
    /// unchanged. When current matches no index (for example −1), nothing is highlighted. The last
    /// option stretches to the row's right edge, and for GraphicsPresets (compared by reference)
    /// one extra segment is reserved, so the last preset button is about twice as wide.
    /// </summary>
    private int SettingChoice(Rect body, int row, string label, int current,
            params string[] choices) {
        Rect area = SettingLine(body, row, label);
        int segments = choices == GraphicsPresets ? choices.Length+1 : choices.Length;
        const float choiceGap = 4;
        float width = (area.width+choiceGap)/segments;
        for (int index = 0; index < choices.Length; index++) {
            float x = area.x + index*width;
            Rect option = new Rect(x, area.y, index == choices.Length-1
                ? area.xMax-x : width-choiceGap, area.height);
            bool selected = current == index;
            if (Windows.Row(option, selected)) current = index;
            ui.Label(option, choices[index], 16, selected ? WowWindowKit.Gold : WowWindowKit.Secondary,
                selected, TextAnchor.MiddleCenter);
        }
        return current;
    }
    /// <summary>
    /// Maps false and true to choice indices 0 and 1.
    /// </summary>
    private bool SettingSwitch(Rect body, int row, string label, bool current) =>
        SettingChoice(body, row, label, current ? 1 : 0, "Выкл.", "Вкл.") == 1;
    /// <summary>
    /// A profile counts as current only when the whole draft equals that preset; if several presets
    /// match, the last one wins. Picking a different profile replaces the entire draft, and the
    /// rows below read the new values in the same pass.
    /// </summary>
    private void DrawVideoOptions(Rect body) {
        int currentProfile = -1;
        for (int profile = 0; profile < GraphicsPresets.Length; profile++)
            if (videoDraft.Equals(VisualOptions.Preset(profile))) currentProfile = profile;
        int profileChoice = SettingChoice(body, 0, currentProfile < 0 ? "Свой профиль" : "Профиль",
            currentProfile, GraphicsPresets);
        if (profileChoice != currentProfile)
            videoDraft = VisualOptions.Preset(profileChoice);
        // The chosen label index is mapped back to a percentage through SceneScales, which is kept
        // in the same order as SceneScaleLabels.
        int sceneChoice = SettingChoice(body, 1, "Масштаб 3D", Array.IndexOf(SceneScales,
            videoDraft.scenePercent), SceneScaleLabels);
        videoDraft.scenePercent = SceneScales[sceneChoice];
        videoDraft.lighting = SettingChoice(body, 2, "Освещение",
            videoDraft.lighting, "Базовое", "Среднее", "Полное");
        videoDraft.shadows = SettingChoice(body, 3, "Тени",
            videoDraft.shadows, "Выкл.", "Низкие", "Средние", "Высокие");
        // Greys out the shadow-range row while shadows are off, then restores whatever GUI.enabled
        // was before.
        bool wasEnabled = GUI.enabled;
        GUI.enabled = wasEnabled && videoDraft.shadows > 0;
        videoDraft.nearShadows = SettingChoice(body, 4, "Дальность теней",
            videoDraft.nearShadows ? 1 : 0, ShadowRanges) == 1;
        GUI.enabled = wasEnabled;
        videoDraft.ao = SettingSwitch(body, 5, "Затенение в углах (SSAO)", videoDraft.ao);
        videoDraft.bloom = SettingSwitch(body, 6, "Свечение", videoDraft.bloom);
        videoDraft.aa = SettingSwitch(body, 7, "Сглаживание", videoDraft.aa);
        videoDraft.sharp = SettingSwitch(body, 8, "Повышение резкости", videoDraft.sharp);
    }
    /// <summary>
    /// The slider leaves 80 px at the right for the percentage label, which shows the value
    /// returned by this pass.
    /// </summary>
    private int SoundSlider(Rect body, int row, string name, int volume) {
        Rect area = SettingLine(body, row, name);
        volume = Windows.Slider(new Rect(area.x, area.y, area.width-80, area.height), volume);
        ui.Label(new Rect(area.xMax-78, area.y, 74, area.height), volume + " %",
            17, WowWindowKit.Gold, true, TextAnchor.MiddleRight);
        return volume;
    }
    private void DrawSoundOptions(Rect body) {
        soundDraft.master = SoundSlider(body, 0, "Общая громкость", soundDraft.master);
        soundDraft.music = SoundSlider(body, 1, "Музыка", soundDraft.music);
        soundDraft.voice = SoundSlider(body, 2, "Реплики", soundDraft.voice);
        soundDraft.effects = SoundSlider(body, 3, "Звуки действий", soundDraft.effects);
        soundDraft.ambience = SoundSlider(body, 4, "Окружение", soundDraft.ambience);
        soundDraft.notifications = SoundSlider(body, 5, "Уведомления и награды", soundDraft.notifications);
        soundDraft.muted = SettingSwitch(body, 6, "Выключить весь звук", soundDraft.muted);
        soundDraft.muteInBackground = SettingSwitch(body, 7, "Выключать звук в фоне", soundDraft.muteInBackground);
    }
    /// <summary>
    /// Disables the command through GUI.enabled and restores the prior state afterwards. A disabled
    /// cell is dimmed with 50% black, but its tooltip is still set on hover.
    /// </summary>
    private bool SlideCommand(Rect cell, string icon, string tooltip,
            bool enabled = true, bool selected = false) {
        bool was = GUI.enabled;
        GUI.enabled = was && enabled;
        bool clicked = hud.Command(cell, icon, selected);
        GUI.enabled = was;
        if (!enabled) FantasyGui.Fill(cell, new Color(0,0,0,.5f));
        if (cell.Contains(Event.current.mousePosition))
            slideTooltip = tooltip;
        return clicked;
    }
    /// <summary>
    /// Draws the badge text on a black square in the cell's bottom-right corner.
    /// </summary>
    private void SlideBadge(Rect cell, string text, Color color) {
        FantasyGui.Fill(new Rect(cell.xMax-25,cell.yMax-22,24,21), Color.black);
        hud.Text(new Rect(cell.xMax-25,cell.yMax-23,24,22), text, 17, color,
            TextAnchor.MiddleCenter);
    }

    /// <summary>
    /// slideTooltip is cleared at the start of each pass and set again by whichever element the
    /// mouse is over. The shop toggle draws always but acts only while there is no outcome.
    /// </summary>
    public void DrawSlideHud(float w, float h) {
        hud ??= new WarcraftHudSkin();
        hud.TopStrip(w);
        slideTooltip = null;
        DrawHudClock(w, miniHudModels.Clock);
        if (hud.MenuButton(TopMenuButtonRect(8, 0), "К герою", ui))
            FocusHero();
        if (hud.MenuButton(TopMenuButtonRect(8, 1), miniShop ? "Герой" : "Магазин", ui)
                && mini.outcome == null)
            SetSlideShop(!miniShop, null);
        if (hud.MenuButton(TopMenuButtonRect(8, 2), "Выйти", ui))
            MiniSend("mini_leave");
        hud.Text(new Rect(556,3,110,32), "Раунд " + mini.round + " / " + mini.rounds, 16, Cream, TextAnchor.MiddleLeft);
        DrawPerformanceCounters();
        hud.Text(new Rect(w/2+150,3,320,32), "Точки: " + mini.checkpoint + " / " + mini.checkpoints,
            20, Cream, TextAnchor.MiddleCenter);
        ui.Frame(new Rect(w-268,1,260,38), Color.black, FantasyGui.Gold);
        hud.Image(new Rect(w-259,5,30,30), "gold");
        hud.Text(new Rect(w-222,3,204,32), mini.gold.ToString(), 20, FantasyGui.LightGold, TextAnchor.MiddleRight);
        if (new Rect(w-268,1,260,38).Contains(Event.current.mousePosition))
            slideTooltip = "Золото мини-игры\nДля покупок у Ninja Vendor. Награда за четыре раунда — 10 золота персонажу.";

        // The bottom HUD is drawn under the matrix from BeginBottomHud, and the finally block
        // restores the prior matrix even if drawing throws.
        Matrix4x4 prior = BeginBottomHud(true);
        try { DrawSlideBottomHud(ConsoleWidth, ConsoleHeight); } finally {
            GUI.matrix = prior;
        }

        // Only one notice is shown, in priority order: downed, aiming a spell, choosing a
        // direction, then status until noticeUntil passes.
        if (mini.outcome == "downed")
            Notice(w, h, "Жди союзника. Он может воскресить тебя, войдя в твой круг.");
        else if (miniAim != null)
            Notice(w, h, miniAim == "thaw" ? "Оттепель: укажи лёд. Esc / ПКМ — отмена."
                : "Корни: укажи бугая. Esc / ПКМ — отмена.");
        else if (awaitingMove)
            Notice(w, h, "Укажи направление движения");
        else if (Time.time < noticeUntil)
            Notice(w, h, status);
        // The tooltip is hidden once an outcome exists, so it never overlaps the result dialog.
        if (slideTooltip != null && mini.outcome == null) {
            Rect box = new Rect(w-470,h-HudHeight-152,450,138);
            ui.Panel(box, false);
            ui.Label(new Rect(box.x+16,box.y+12,box.width-32,box.height-24),
                slideTooltip, 18, Cream, false, TextAnchor.MiddleLeft);
        }
        // The result dialog appears for every outcome except "downed". A won round shows the
        // reward only when rewardGold is 10, and "Сохраняем победу…" otherwise.
        if (mini.outcome != null && mini.outcome != "downed") {
            Rect panel = new Rect(w/2f-290, h/2f-130, 580, 250);
            string title = mini.outcome == "won" ? "Четыре раунда пройдены!"
                : mini.outcome == "dead" ? "Ты погиб" : "Участие завершено";
            Windows.Window(panel, title, WowWindowKit.Seal.Event, false);
            ui.Label(new Rect(panel.x+20,panel.y+90,540,55), mini.outcome == "won"
                ? (mini.rewardGold == 10 ? "Награда: 10 золота" : "Сохраняем победу…")
                : mini.outcome == "dead" ? "В этом раунде не осталось живых союзников." : "Награды за выход нет.",
                20, Cream, false, TextAnchor.MiddleCenter);
            if (Windows.Button(new Rect(panel.x+90,panel.y+170f,400,45), "Вернуться в Лордерон",
                    false, true, 20))
                MiniSend("mini_leave");
        }
        if (menuOpen) DrawGameMenu(w, h);
    }
}
}
