/*
 * Draws the main-world heads-up display each GUI pass and decides whether clicks may reach the
 * world. DrawHud is the entry point: in farm or mini mode it hands off entirely to that mode's
 * HUD; otherwise it draws the top strip, switches GUI.matrix into the scaled bottom console for
 * DrawBottomHud, restores the matrix, and shows one tooltip string that later hover checks
 * overwrite. Stat text is cached in label fields and rebuilt only when the values differ from
 * those last shown. World input reads OverHud and InputBlocked, and ClearHero tears down all hero
 * visuals and state.
 */
using System;
using System.Globalization;
using System.Linq;
using Obvera.Dedicated;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Obvera
{
public partial class OnlineWorld : MonoBehaviour
{
    /// <summary>
    /// Scans the catalog skills in order and returns the first id match. It returns null when the
    /// catalog or its skill list is missing or nothing matches, and DrawTargetEffects treats that
    /// null as "not a hero skill".
    /// </summary>
    public HeroSkill HeroSkillDefinition(string skill) {
        if (heroCatalog?.skills != null) foreach (var entry in heroCatalog.skills) if (entry.id == skill) return entry;
        return null;
    }
    /// <summary>
    /// Searches only actors, unlike HeroTargetTransform. The null check keeps a null id away from
    /// the dictionary lookup.
    /// </summary>
    public VillagerActor HeroSourceActor(string id) { return id != null && actors.TryGetValue(id, out var actor) ? actor : null; }
    /// <summary>
    /// Returns the world-space centre of the first collider found, checking capsule, then box, then
    /// sphere. TransformPoint is needed because a collider's centre is local. A missing or
    /// destroyed target gives the fallback, and a target with none of these colliders gives its
    /// pivot.
    /// </summary>
    public static Vector3 HeroAimPoint(Transform target, Vector3 fallback) {
        if (!target) return fallback;
        var capsule = target.GetComponent<CapsuleCollider>();
        if (capsule) return target.TransformPoint(capsule.center);
        var box = target.GetComponent<BoxCollider>();
        if (box) return target.TransformPoint(box.center);
        var sphere = target.GetComponent<SphereCollider>();
        if (sphere) return target.TransformPoint(sphere.center);
        return target.position;
    }
    /// <summary>
    /// Lookup order is actors, mobs, training targets, then a scan of every SelectableEntity in the
    /// scene by Id. That last step searches the whole scene on each call, so it is the slow path.
    /// </summary>
    public Transform HeroTargetTransform(string id) {
        if (string.IsNullOrEmpty(id)) return null;
        if (actors.TryGetValue(id, out var actor)) return actor.transform;
        if (mobs.TryGetValue(id, out var mob)) return mob.transform;
        if (trainingTargets.TryGetValue(id, out var training)) return training.transform;
        return UnityEngine.Object.FindObjectsByType<SelectableEntity>().FirstOrDefault(s => s.Id == id)?.transform;
    }
    /// <summary>
    /// Lays effect icons in one row 44 px apart, starting 15 px in and 135 px down the panel. Index
    /// i also counts skipped effects, so an unknown effect leaves a gap; for example the third
    /// entry sits at panel.x + 103.
    /// </summary>
    void DrawTargetEffects(SelectableEntity target, Rect panel) {
        if (heroCatalog == null || target.Effects == null) return;
        for (var i = 0; i < target.Effects.Length; i++) {
            var effect = target.Effects[i]; var skill = HeroSkillDefinition(effect.id); var creepName = CreepEffectName(effect.id);
            if (skill == null && creepName == null) continue;
            var r = new Rect(panel.x + 15 + i * 44, panel.y + 135, 38, 38);
            hud.Image(r, creepName != null ? "creep-" + effect.id : EffectIcon(skill, effect));
            // Remaining seconds are rounded up and clamped at zero. With expiresAt 12.3 and
            // HeroNow 10 the icon shows 3.
            hud.Text(new Rect(r.x, r.yMax - 15f, r.width, 18f), Math.Ceiling(Math.Max(0, effect.expiresAt - HeroNow)).ToString(), 13, Color.white, TextAnchor.MiddleCenter);
            if (r.Contains(Event.current.mousePosition)) {
                // The tooltip height comes from the wrapped text measured at the 246 px label
                // width, plus 8 px padding above and below.
                var tip = (creepName ?? HeroEffectTitle(skill, effect)) + "\n" + (effect.harmful ? "Отрицательный эффект" : "Положительный эффект"); var height = CharacterTextHeight(tip, 246f, 15, false) + 16f;
                // The tooltip sits to the left of the target panel; 280 px left with a 270 px
                // width leaves a 10 px gap.
                var box = new Rect(panel.x - 280f, panel.y + 130f, 270f, height);
                ui.Panel(box, false);
                ui.Label(new Rect(box.x + 12f, box.y + 8f, 246f, height - 16f), tip, 15, Cream, false, TextAnchor.MiddleLeft);
            }
        }
    }
    /// <summary>
    /// Returns every hero field, visual and cache to its state before hero data arrived. Unity
    /// objects are checked before Destroy because dictionary entries may already be destroyed.
    /// Previews are disposed before the map is cleared so their resources are released. The final
    /// scene sweep destroys any HeroEffectVisual the dictionaries did not track.
    /// </summary>
    void ClearHero() {
        classListVisited = false; nextClassListReport = 0f;
        rangeHoverFrame = -1;
        if (attackRangeRing) Destroy(attackRangeRing.gameObject);
        foreach (var visual in heroAuras.Values) if (visual) Destroy(visual.gameObject); heroAuras.Clear();
        heroOpen = false; heroCarousel = heroCarouselTarget = heroCard = 0; heroState = null; heroCatalog = null; aimingSkill = null; heroRequestUntil = 0;
        seenSkillEvents.Clear(); skillEventOrder.Clear();
        foreach (var preview in heroPreviews.Values) preview.Dispose(); heroPreviews.Clear();
        foreach (var ring in skillAreaRings.Values) if (ring) Destroy(ring.gameObject); skillAreaRings.Clear(); ReleaseAimRing();
        foreach (var visual in FindObjectsByType<HeroEffectVisual>()) Destroy(visual.gameObject);
    }
    /// <summary>
    /// The bottom HUD shrinks when UiScale is below 1 but never grows past native size.
    /// </summary>
    float BottomScale => Mathf.Min(1f, UiScale);
    /// <summary>
    /// Converts the 294.3-unit console height into UI units. With UiScale 1.5, BottomScale is 1 and
    /// the height is 196.2.
    /// </summary>
    float HudHeight => 294.3f * BottomScale / UiScale;
    /// <summary>
    /// Maps a point given in w×h UI space into console space. It measures the offset from the
    /// bottom-centre, undoes the scale ratio, and re-adds the console centre and bottom, so (w/2,
    /// h) maps to (ConsoleWidth/2, ConsoleHeight).
    /// </summary>
    Vector2 BottomHudPoint(Vector2 point, float w, float h) { var scale = BottomScale / UiScale; return new((point.x - w * .5f)/scale + ConsoleWidth*.5f, (point.y - h)/scale + ConsoleHeight); }
    /// <summary>
    /// Scales the console by BottomScale, centres it horizontally and anchors its bottom to the
    /// screen bottom. The caller must restore the returned matrix, which DrawHud does in a finally
    /// block.
    /// </summary>
    Matrix4x4 BeginBottomHud(bool matchInventory) {
        var previous = GUI.matrix; var scale = BottomScale;
        var centerOffset = (Screen.width / scale - ConsoleWidth) * .5f;
        GUI.matrix = Matrix4x4.TRS(new(centerOffset * scale, Screen.height - ConsoleHeight * scale, 0), Quaternion.identity, Vector3.one * scale); hud.Console(ConsoleWidth, ConsoleHeight, centerOffset, matchInventory, FarmActive); return previous;
    }
    /// <summary>
    /// Top-strip buttons sit at y = 1, spaced by the button width plus an 8 px gap.
    /// </summary>
    static Rect TopMenuButtonRect(float startX, int index) => new(startX + index * (TopMenuButtonWidth + TopMenuButtonGap), 1f, TopMenuButtonWidth, TopMenuButtonHeight);
    /// <summary>
    /// True while any window, prompt, drag or chat typing is active, while known stats show zero or
    /// less health, or until the frame count passes inputResumeFrame. SetMenuOpen sets that value
    /// to the next frame, so the toggling click is blocked for the current and following frame.
    /// </summary>
    bool OtherInputBlocked => !(!displayOpen && demolitionTarget == null && selectedFarmPlot == null && !farmStockOpen && !FarmBookOpen && MapDialog == null && !gearOpen && inventoryDrag == null && inventoryChest == null && !MiniPrompt && draggedWindow == null && !PartyInvitePrompt && !eventsOpen && !DungeonPrompt && !PvpPrompt && !PlayerTradeActive && !heroOpen && !ChatMenuOpen && !chatTyping && (localStats == null || localStats.health > 0) && !menuOpen && !questBookOpen && !professionsOpen && trade == null && !workPrompt && dialogue == null && Time.frameCount > inputResumeFrame);
    bool InputBlocked => OtherInputBlocked || NeedsClassListClick;
    /// <summary>
    /// Closes settings, the quest book, professions and dialogue whatever the open flag is, and
    /// cancels a pending move order. Clearing hot and keyboard control stops a held IMGUI control
    /// from carrying over into the newly shown window.
    /// </summary>
    void SetMenuOpen(bool open) { if (displayOpen) CloseClientSettings(false); menuOpen = open; promoOpen = false; questBookOpen = false; professionsOpen = false; CloseDialogue(); awaitingMove = false; inputResumeFrame = Time.frameCount + 1; GUIUtility.hotControl = 0; GUIUtility.keyboardControl = 0; }
    Rect MapRect(float w, float h) => new(14f, h - 219f - 44f, 252f, 252f);
    Rect CharacterInfoRect(float w, float h) => new(551f, h - 246f, WarcraftHudSkin.InventoryLeft(w) - 567f, 246f);
    /// <summary>
    /// Farm and mini modes test only their own widgets. Normal mode tests: blocked input, each
    /// overlay, the work panel when work has an id, the top 52 px, the bottom HUD band, the clock
    /// area, the target panel, and the quest tracker outside arena and dungeon.
    /// </summary>
    bool OverHud(Vector2 p, float w, float h) { if (FarmActive) return InputBlocked || p.y < 52f || p.y > h - HudHeight || OverFarmMeters(p, w) || OverFarmBookMarkers(p, w) || OverChat(p, w, h) || OverParty(p); return !MiniActive ? InputBlocked || OverMini(p, w, h) || OverDungeon(p, w, h) || OverPvp(p, w, h) || OverPlayerTrade(p, w, h) || OverParty(p) || OverChat(p, w, h) || (work != null && !String.IsNullOrEmpty(work.id) && (WorkPanel(w).Contains(p) || WorkEndButton(w).Contains(p))) || p.y < 52f || p.y > h - HudHeight || new Rect(w / 2 - 85f, 0f, 170f, 110f).Contains(p) || (selectedTarget && TargetPanel.Contains(p)) || (!ArenaActive && !DungeonActive && TrackedQuest != null && TrackerRect(w).Contains(p)) : (InputBlocked || OverMini(p, w, h) || p.y < 52f || p.y > h - HudHeight || new Rect(w / 2 - 85f, 0f, 170f, 110f).Contains(p)); }
    /// <summary>
    /// The ru-RU "N0" format groups thousands without decimals. The dollars flag replaces the gold
    /// icon with green "$" text and colours the amount green.
    /// </summary>
    void DrawWallet(Rect rect, long balance, bool dollars = false) { ui.Frame(rect, Color.black, FantasyGui.Gold); var green = new Color(.49f, .94f, .39f); var icon = new Rect(rect.x + 9, rect.y + 2, 30, 34); if (dollars) hud.Text(icon, "$", 29, green, TextAnchor.MiddleCenter); else hud.Image(new Rect(icon.x, rect.y + 4, 30, 30), "gold"); hud.Text(new Rect(rect.x + 44, rect.y + 2, rect.width - 54, 32), balance.ToString("N0", CultureInfo.GetCultureInfo("ru-RU")), 20, dollars ? green : FantasyGui.LightGold, TextAnchor.MiddleRight); }
    /// <summary>
    /// Drawing order sets layering, since later calls paint over earlier ones. The tooltip box is
    /// drawn after all hover checks, so the last matching rectangle wins.
    /// </summary>
    void DrawHud(float w, float h) {
        UpdateInventoryDrag(w, h);
        if (FarmActive) { DrawFarmHud(w, h); return; }
        if (MiniActive) { DrawMiniHud(w, h); return; }
        if (hud == null) hud = new WarcraftHudSkin();
        hud.TopStrip(w);
        var guiEnabled = GUI.enabled;
        // Top menus are disabled while input is blocked or the pointer is over another window. The
        // original GUI.enabled is kept so it can be restored later.
        var normalMenusEnabled = guiEnabled && !InputBlocked && !PointerOverOtherWindow();
        GUI.enabled = normalMenusEnabled;
        if (hud.MenuButton(TopMenuButtonRect(8f, 0), "Меню", ui)) SetMenuOpen(true);
        if (hud.MenuButton(TopMenuButtonRect(8f, 1), "Задания", ui)) SetQuestBook(true);
        if (hud.MenuButton(TopMenuButtonRect(8f, 2), "Ивенты", ui)) OpenEvents();
        hud.Text(new Rect(556f, 3f, 110f, 32f), "Игроков: " + totalPlayers, 16, Cream, TextAnchor.MiddleLeft);
        DrawPerformanceCounters();
        if (hudModels != null) DrawHudClock(w, hudModels.Clock);
        if (hud.MenuButton(TopMenuButtonRect(w / 2f + 130f, 0), "Профессии", ui)) SetProfessions(true);
        var menusEnabled = GUI.enabled; var classGuide = ShowingClassGuide;
        // The character button stays usable while the class guide is showing, even when other
        // menus are disabled. Opening it from the guide resets the window to tab 0.
        GUI.enabled = menusEnabled || guiEnabled && classGuide;
        if (hud.MenuButton(CharacterMenuRect(w), "Персонаж", ui)) { if (classGuide) heroTab = 0; SetHeroOpen(true); }
        // The crafting button is always drawn disabled.
        GUI.enabled = false; hud.MenuButton(TopMenuButtonRect(w / 2f + 130f, 2), "Ремесло", ui);
        GUI.enabled = menusEnabled;
        DrawWallet(new Rect(w - 268f, 1f, 260f, 38f), localGold);
        // The finally block restores GUI.matrix even if bottom drawing throws; otherwise the later
        // top-level widgets would draw in console space.
        string tooltip = null; var hudMatrix = BeginBottomHud(false);
        try { DrawBottomHud(ConsoleWidth, ConsoleHeight, ref tooltip); }
        finally { GUI.matrix = hudMatrix; }
        // The hover rectangle matches the ping counter from DrawPerformanceCounters. A negative
        // response time is shown as a dash.
        if (new Rect(675f, 2f, 110f, 18f).Contains(Event.current.mousePosition) && socket)
            tooltip = "Пинг до шлюза\nПоследний ответ на команду движения: " + (socket.LastMoveResponseMilliseconds >= 0
                ? socket.LastMoveResponseMilliseconds + " мс" : "—");
        if (new Rect(w - 268f, 1f, 260f, 38f).Contains(Event.current.mousePosition)) tooltip = "Золото\nДеньги твоего персонажа.";
        if (dayNight && new Rect(w / 2f - 70f, 0f, 140f, 110f).Contains(Event.current.mousePosition)) tooltip = dayNight.ClockLabel;
        // The move prompt takes precedence over the timed status notice.
        if (awaitingMove) Notice(w, h, "Укажи место назначения на земле");
        else if (Time.time < noticeUntil) Notice(w, h, status);
        // The harvest bar sits above the bottom HUD and shows harvestFraction as a percentage of
        // 100. For example, 0.456 rounds to 46.
        if (harvesting && !ArenaActive && !DungeonActive && !InputBlocked) { var bar = new Rect(w / 2f - 140f, h - HudHeight - 108f, 280f, 30f); Windows.Progress(bar, Mathf.RoundToInt(harvestFraction * 100f), 100); hud.Text(bar, "Сбор", 17, Cream, TextAnchor.MiddleCenter); }
        // No tooltip is shown while the game menu is open.
        if (tooltip != null && !menuOpen) { var box = new Rect(w - 400f, h - HudHeight - 115f, 380f, 98f); ui.Panel(box, false); ui.Label(new Rect(box.x + 16f, box.y + 10f, box.width-32, box.height-20), tooltip, 15, Cream, false, TextAnchor.MiddleLeft); }
        // Target, tracker and work layers are disabled while input is blocked. Party, chat and the
        // windows below are drawn with the original enabled state.
        GUI.enabled = guiEnabled && !InputBlocked;
        DrawWindowLayer("target", DrawSelectedTarget);
        DrawWindowLayer("tracker", () => DrawQuestTracker(w));
        DrawWindowLayer("work", () => DrawWork(w, h));
        GUI.enabled = guiEnabled; DrawParty(); DrawChat(w, h);
        // Only the first open window in this priority order is drawn each frame; the others stay
        // open but are not drawn.
        if (gearOpen) DrawEquipment(w, h);
        else if (inventoryChest != null) DrawInventoryChest(w, h);
        else if (heroOpen) DrawHeroWindow(w, h);
        else if (menuOpen) DrawGameMenu(w, h);
        else if (questBookOpen) DrawQuestJournal(w, h);
        else if (trade != null) DrawTrade(w, h);
        else if (professionsOpen) DrawProfessions(w, h);
        else if (dialogue != null) DrawNpcDialogue(w, h);
        DrawPlayerTrade(w, h); DrawDeath(w, h); DrawWorkPrompt(w, h); DrawPvp(w, h); DrawDungeon(w, h); DrawMini(w, h);
        // The class guide is drawn only on Repaint events, so it never receives input events.
        DrawPartyInvitation(w, h); DrawInventoryDrag(); if (classGuide && !heroOpen && Event.current.type == EventType.Repaint) DrawClassGuide(w);
    }
    /// <summary>
    /// Rebuilds each cached label only when its source fields differ from the stats stored last,
    /// which avoids building strings on every repaint. A null previous value rebuilds all of them.
    /// </summary>
    void UpdateHudLabels(CharacterStats stats, string role) {
        var previous = displayedStats;
        if (previous == null || previous.health != stats.health || previous.maxHealth != stats.maxHealth) healthLabel = stats.health + " / " + stats.maxHealth;
        if (previous == null || previous.mana != stats.mana || previous.maxMana != stats.maxMana) manaLabel = stats.mana + " / " + stats.maxMana;
        if (previous == null || previous.level != stats.level || displayedRole != role) levelLabel = "Уровень " + stats.level + ", " + role;
        // At or above the maximum level, the fraction text is replaced by a maximum-level label.
        if (previous == null || previous.level != stats.level || previous.maxLevel != stats.maxLevel || previous.experienceIntoLevel != stats.experienceIntoLevel || previous.experienceForNextLevel != stats.experienceForNextLevel)
            experienceLabel = stats.level >= stats.maxLevel ? "Максимальный уровень"
                : "Опыт: " + stats.experienceIntoLevel + " / " + stats.experienceForNextLevel;
        if (previous == null || previous.damageMin != stats.damageMin || previous.damageMax != stats.damageMax)
            damageLabel = stats.damageMin.ToString("0.##") + "–" + stats.damageMax.ToString("0.##");
        if (previous == null || previous.armor != stats.armor) armorLabel = stats.armor.ToString("0.##");
        if (previous == null || previous.attackSpeed != stats.attackSpeed) speedLabel = stats.attackSpeed.ToString("0.##") + " уд/с";
        // Evasion is a fraction, so 0.125 shows as "12.5%".
        if (previous == null || previous.evasion != stats.evasion) evasionLabel = (stats.evasion * 100f).ToString("0.#") + "%";
        // Only move speed is formatted with ru-RU, which uses a decimal comma; the other values
        // use the current culture.
        if (previous == null || previous.moveSpeed != stats.moveSpeed) moveSpeedLabel = stats.moveSpeed.ToString("0.##", CultureInfo.GetCultureInfo("ru-RU")) + " м/с";
        displayedStats = stats; displayedRole = role;
    }
    /// <summary>
    /// Runs inside the console matrix, so w and h are the console dimensions and all rectangles are
    /// in console units.
    /// </summary>
    void DrawBottomHud(float w, float h, ref string tooltip) {
        DrawMinimap(w, h);
        var portrait = new Rect(382f, h - 202f, 141f, 146f);
        if (hudModels != null) GUI.DrawTexture(portrait, hudModels.Portrait, ScaleMode.StretchToFill, false);
        // The mask frame is drawn over the portrait texture. The transparent button after it makes
        // the portrait clickable to focus the hero.
        hud.Crop(new Rect(358.5f, h - 225.5f, 179.4f, 222.2f), "portrait-mask", new Rect(0f, 95f, 130f, 161f));
        if (GUI.Button(portrait, GUIContent.none, GUIStyle.none)) FocusHero();
        var info = CharacterInfoRect(w, h); var panelLeft = info.x; var panelWidth = info.width;
        hud.Text(new Rect(panelLeft, h - 244f, panelWidth, 30f), localName, 26, Color.white, TextAnchor.MiddleCenter);
        // Labels are updated and drawn only during Repaint, so layout and input events skip the
        // string work.
        if (localStats != null && Event.current.type == EventType.Repaint) {
            var stats = localStats; var atMaxLevel = stats.level >= stats.maxLevel;
            // The role text is the active work's name when the work has an id, otherwise the class
            // name, otherwise a fixed default.
            var role = work != null && !string.IsNullOrEmpty(work.id) ? work.name : CurrentClass?.name ?? "Житель Лордерона";
            UpdateHudLabels(stats, role);
            FantasyGui.Fill(new Rect(382f, h - 51f, 141f, 19f), Color.black);
            FantasyGui.Fill(new Rect(382f, h - 27f, 141f, 19f), Color.black);
            hud.Text(new Rect(382f, h - 53f, 141f, 24f), healthLabel, 23, new Color(.1f, 1f, 0f), TextAnchor.MiddleCenter);
            hud.Text(new Rect(382f, h - 29f, 141f, 24f), manaLabel, 23, new Color(.65f, .82f, 1f), TextAnchor.MiddleCenter);
            // At the level cap the bar gets 1 of 1, so it draws full.
            hud.Experience(new Rect(panelLeft + 10f, h - 215f, panelWidth - 20f, 27f), atMaxLevel ? 1 : stats.experienceIntoLevel, atMaxLevel ? 1 : stats.experienceForNextLevel);
            hud.Text(new Rect(panelLeft + 10f, h - 215f, panelWidth - 20f, 26f), levelLabel, 18, Color.white, TextAnchor.MiddleCenter);
            // The panel width minus 24 px of margin is split into two equal stat columns.
            var column = (panelWidth - 24f) / 2f;
            hud.Text(new Rect(panelLeft + 10f, h - 187f, panelWidth - 20f, 22f), experienceLabel, 17, Color.white, TextAnchor.MiddleCenter);
            Attribute(new Rect(panelLeft + 12f, h - 163f, column, 49f), "attack-melee", "Урон", damageLabel);
            Attribute(new Rect(panelLeft + 12f + column, h - 163f, column, 49f), "armor-shield", "Защита", armorLabel);
            Attribute(new Rect(panelLeft + 12f, h - 111f, column, 49f), "attack-speed", "Скорость атаки", speedLabel);
            Attribute(new Rect(panelLeft + 12f + column, h - 111f, column, 49f), "evasion", "Уклонение", evasionLabel);
            Attribute(new Rect(panelLeft + 12f, h - 59f, column, 49f), "boots", "Скорость", moveSpeedLabel);
        }
        if (!FarmActive) DrawSkillBar(w, h);
        // This hover rectangle matches the attack-speed attribute cell. The "+0.#;-0.#;0" format
        // signs the bonus and shows zero as plain 0.
        if (localStats != null && new Rect(panelLeft + 12f, h - 111f, (panelWidth - 24f) / 2f, 49f).Contains(Event.current.mousePosition))
            tooltip = "Скорость атаки: " + localStats.attackSpeed.ToString("0.##") + " уд/с\nОдна атака каждые " + localStats.attackInterval.ToString("0.##") + " с. Бонус скорости: " + localStats.attackSpeedBonus.ToString("+0.#;-0.#;0") + "%.";
        var camera = new Rect(279f, h - 262f, 40f, 40f);
        if (hud.Command(camera, "villagerman", followPlayer)) FocusHero();
        var edgeScroll = new Rect(279f, h - 218f, 40f, 40f);
        if (hud.Command(edgeScroll, "move", edgeScrolling)) edgeScrolling = !edgeScrolling;
        if (edgeScroll.Contains(Event.current.mousePosition)) tooltip = "Камера у края экрана\n" + (edgeScrolling ? "Включена. Нажми, чтобы отключить." : "Выключена. Нажми, чтобы включить.");
        // Farm mode swaps in its own command grid and skips the rest.
        if (FarmActive) { DrawFarmCommands(w, h, ref tooltip); return; }
        var move = WarcraftHudSkin.CommandCell(w, h, 1, 0);
        var stop = WarcraftHudSkin.CommandCell(w, h, 2, 0);
        var heroFocus = WarcraftHudSkin.CommandCell(w, h, 3, 0);
        // The move command only arms itself when input is not blocked. The destination is taken
        // from the next ground click.
        if (hud.Command(move, "move", awaitingMove) && !InputBlocked) awaitingMove = true;
        if (hud.Command(stop, "stop", false)) StopMoving();
        // This cell repeats the camera-focus action of the button above.
        if (hud.Command(heroFocus, "villagerman", followPlayer)) FocusHero();
        if (move.Contains(Event.current.mousePosition)) tooltip = "Двигаться\nНажми на свободную землю. ПКМ также отдаёт приказ идти.";
        if (stop.Contains(Event.current.mousePosition)) tooltip = "Остановиться (X)\nПрервать текущий путь персонажа.";
        if (heroFocus.Contains(Event.current.mousePosition)) tooltip = "К герою (Пробел)\nВернуть камеру к персонажу и следовать за ним.";
        DrawPvpMinimapButtons(h, ref tooltip);
        // Column 0, row 0 opens the equipment and backpack window.
        var bag = WarcraftHudSkin.CommandCell(w, h, 0, 0);
        if (hud.Command(bag, "backpack", false)) SetGearOpen(true);
        if (bag.Contains(Event.current.mousePosition)) tooltip = "Снаряжение и рюкзак (B)";
    }
    void Attribute(Rect r, string icon, string label, string value) { hud.Image(new Rect(r.x, r.y+4, 40, 40), icon); hud.Text(new Rect(r.x+50, r.y, r.width-53, 24), label, 19, new Color(1f,.83f,.07f), TextAnchor.MiddleLeft); hud.Text(new Rect(r.x+50, r.y+24, r.width-53, 24), value, 18, Color.white, TextAnchor.MiddleLeft); }
    /// <summary>
    /// Counts frames and, once at least 0.75 s of real time has passed, stores the average and
    /// restarts. For example, 45 frames over 0.75 s gives 60. Real time is used so the time scale
    /// does not skew it, and a zero start marks an unstarted sample.
    /// </summary>
    void UpdateFrameRate() { var now = Time.realtimeSinceStartupAsDouble; if (fpsSampleStart == 0) fpsSampleStart = now; frameCount++; var elapsed = now - fpsSampleStart; if (elapsed < .75) return; fps = Mathf.RoundToInt((float)(frameCount/elapsed)); frameCount = 0; fpsSampleStart = now; }
    void DrawPerformanceCounters() {
        // A negative ping is shown as a dash.
        var ping = socket && socket.PingMilliseconds >= 0 ? socket.PingMilliseconds + " мс" : "— мс";
        hud.Text(new Rect(675f, 2f, 110f, 18f), ping, 13, Cream, TextAnchor.MiddleLeft);
        hud.Text(new Rect(675f, 20f, 110f, 18f), fps + " FPS", 13, Cream, TextAnchor.MiddleLeft);
    }
    /// <summary>
    /// The group clips the clock art: the 170 px texture is drawn from y = −8 inside a 136 px
    /// group, so 8 px at the top and 26 px at the bottom are cut off.
    /// </summary>
    static void DrawHudClock(float width, Texture clock) { GUI.BeginGroup(new Rect(width/2f - 170f, 0, 340, 136)); GUI.DrawTexture(new Rect(0f, -8f, 340f, 170f), clock, ScaleMode.StretchToFill, true); GUI.EndGroup(); }
    /// <summary>
    /// The notice is centred 50 px above the bottom HUD band.
    /// </summary>
    void Notice(float w, float h, string text) { ui.Panel(new Rect(w/2-300, h-HudHeight-50f, 600, 39), false); ui.Label(new Rect(w/2-285, h-HudHeight-47f, 570, 32), text, 15, Cream, false, TextAnchor.MiddleCenter); }
    /// <summary>
    /// Maps world X and Z onto the minimap, so mapMin and mapMax hold X/Z bounds in their x and y.
    /// Z is flipped because GUI y grows downward, and clamping pins off-map positions to the edge;
    /// an x halfway between the bounds lands at the horizontal centre.
    /// </summary>
    Vector2 MinimapPoint(Rect map, Vector3 p) { return new(map.x + Mathf.Clamp01(Mathf.InverseLerp(mapMin.x, mapMax.x, p.x)) * map.width, map.yMax - Mathf.Clamp01(Mathf.InverseLerp(mapMin.y, mapMax.y, p.z)) * map.height); }
}
}
