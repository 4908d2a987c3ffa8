/*
 * End-to-end checks of the client's events window. Each test starts the client against the
 * scripted game server through ClientRun, drives it with typed clicks and keys, and reads back
 * either the drawn screen record or the server's frame log. The script constants are JSON lines
 * the server sends in order. A {"wait":...} line holds the lines after it until the client has
 * sent a frame of that type, so each click is answered by the next scripted state. Most steps wait
 * for screen or log text instead of sleeping, since the client answers within frames.
 */
using Xunit;

namespace Obvera.Client.Tests
{
    /// <summary>The events window, PvP, arena, dungeon, stored rewards, mini-games and the mode maps: a mode whose
    /// map bundle is missing from the build shows the load error.</summary>
    public class EventsTests
    {
        /// <summary>
        /// An idle arena state with ratings for two formats and one top-10 entry in bracket 2,
        /// which the 2 × 2 table is expected to list as "Arkan".
        /// </summary>
        const string Pvp = @"{""type"":""pvp"",""pvp"":{""phase"":""idle"",""now"":1000,""canFight"":true,""leader"":true,""ratings"":[1500,1400],""standings"":[{""id"":""p_x"",""name"":""Arkan"",""bracket"":2,""level"":5,""rating"":1600}]}}" + "\n";
        /// <summary>
        /// An idle dungeon state for an eligible leader, carrying two stored rewards out of a
        /// rewardCount of 8; the backpack test expects these to span pages ("1 / 2").
        /// </summary>
        const string Dungeon = @"{""type"":""dungeon"",""dungeon"":{""phase"":""idle"",""eligible"":true,""leader"":true,""now"":1000,""rewardCount"":8,""rewards"":[{""id"":""r1"",""name"":""Меч стража"",""source"":""Логово заблудших""},{""id"":""r2"",""name"":""Щит стража"",""source"":""Логово заблудших""}]}}" + "\n";
        /// <summary>
        /// One mini-game with capacity 4, which the games list is expected to show as "До 4
        /// игроков".
        /// </summary>
        const string Catalog = @"{""type"":""mini_catalog"",""games"":[{""id"":""ice_race"",""name"":""Ледяная гонка"",""description"":""Гонка по льду"",""capacity"":4,""searchSeconds"":60,""rewardGold"":7}]}" + "\n";
        /// <summary>
        /// An idle mini-game state in which the hero may start a search.
        /// </summary>
        const string Mini = @"{""type"":""mini"",""mini"":{""phase"":""idle"",""eligible"":true,""leader"":true}}" + "\n";

        /// <summary>
        /// Logs in, opens the events window and waits for its PvP tab. withoutMap is a file pattern
        /// under StreamingAssets/Modes, and exactly one file must match it or the ClientRun
        /// constructor throws from Single.
        /// </summary>
        static ClientRun Open(string script, string withoutMap = null)
        {
            var run = new ClientRun(script, withoutMap: withoutMap);
            run.Login();
            run.Type("click \"Ивенты\"");
            run.WaitFor("Режимы PvP");
            return run;
        }

        [Fact]
        public void EventsWindowAsksForInfoAndShowsArenaAndGames()
        {
            // The four states come with no wait lines between them, so the window finds them
            // already loaded.
            using var run = Open(Pvp + Dungeon + Catalog + Mini);
            // Opening the window is expected to request dungeon and mini-game info by itself,
            // before any tab is clicked.
            run.WaitForLog("\"type\":\"dungeon_info\"");
            run.WaitForLog("\"type\":\"mini_info\"");
            run.Type("click \"Режимы PvP\"", "click \"Открыть арену\"", "click \"2 × 2\"");
            var arena = run.WaitFor("Топ-10 · 2 × 2");
            Assert.Contains("\"Arkan\"", arena);
            // With no party state, the hero alone fills one of the two places in a 2 × 2 group.
            Assert.Contains("Группа: 1 / 2", arena);
            // The window asks for pvp_info again every five seconds while it is open.
            var until = System.DateTime.UtcNow.AddSeconds(20);
            while (run.Sent("pvp_info").Length < 2 && System.DateTime.UtcNow < until) System.Threading.Thread.Sleep(100);
            Assert.True(run.Sent("pvp_info").Length >= 2);
            // Each back step is followed by three frames so the next click meets the redrawn page;
            // two steps lead from the table back to the tabs before the games list is opened.
            run.Type("click \"← Назад\"", "frames 3", "click \"← Назад\"", "frames 3", "click \"К списку игр\"");
            Assert.Contains("До 4 игроков", run.WaitFor("Ледяная гонка"));
        }

        [Fact]
        public void PvpToggleSendsOutsideMenusAndPromptsAndShowsTheTimer()
        {
            // The consent prompt arrives right after login, outside the events window; declining
            // it releases the idle state that carries pkUntil.
            using var run = new ClientRun(@"{""type"":""pvp"",""pvp"":{""phase"":""consent"",""queueId"":""q1"",""bracket"":2,""now"":1000,""deadline"":1030,""pkUntil"":1100,""canFight"":true}}
{""wait"":""pvp_consent""}
{""type"":""pvp"",""pvp"":{""phase"":""idle"",""now"":1000,""pkUntil"":1100,""canFight"":true,""leader"":true}}
");
            run.Login();
            run.WaitFor("Согласие на поиск");
            // The raw point is clicked while the consent prompt is open, and the single-frame
            // assertion below expects this click to send nothing.
            run.Type("click 299 970", "frames 3", "click \"Отклонить\"");
            // pkUntil 1100 against now 1000 leaves 100 seconds, drawn as a timer starting "1:".
            Assert.Contains("ПК · 1:", run.WaitFor("ПК · "));
            run.Type("click \"Ивенты\"");
            run.WaitFor("Режимы PvP");
            // The same point is clicked with the window open, then again after "×" closes it; only
            // the last click is expected to produce the one pvp_toggle.
            run.Type("click 299 970", "frames 3", "click \"×\"", "frames 3", "click 299 970");
            var log = run.WaitForLog("\"type\":\"pvp_toggle\"");
            Assert.Single(run.Sent("pvp_toggle"));
            // Fields that the toggle does not use are sent as empty strings or zero.
            Assert.Contains("\"type\":\"pvp_toggle\",\"queueId\":\"\",\"matchId\":\"\",\"bracket\":0,\"enabled\":true", log);
        }

        [Fact]
        public void ArenaQueueCancelPromptsAndResult()
        {
            // Each wait line pairs a click with its answer: search after queueing, consent after
            // cancelling, ready after declining consent, then idle with a match result.
            using var run = Open(Pvp + Dungeon + @"{""wait"":""pvp_queue""}
{""type"":""pvp"",""pvp"":{""phase"":""search"",""queueId"":""q1"",""bracket"":2,""found"":1,""required"":4,""now"":1000,""searchStarted"":990,""canFight"":true,""leader"":true}}
{""wait"":""pvp_cancel""}
{""type"":""pvp"",""pvp"":{""phase"":""consent"",""queueId"":""q1"",""bracket"":2,""now"":1000,""deadline"":1030,""canFight"":true}}
{""wait"":""pvp_consent""}
{""type"":""pvp"",""pvp"":{""phase"":""ready"",""queueId"":""q1"",""matchId"":""m1"",""bracket"":2,""now"":1000,""deadline"":1030,""canFight"":true}}
{""wait"":""pvp_ready""}
{""type"":""pvp"",""pvp"":{""phase"":""idle"",""now"":1000,""canFight"":true,""leader"":true,""result"":{""matchId"":""m1"",""outcome"":""win"",""bracket"":2,""delta"":12,""rating"":1412,""ownScore"":2,""enemyScore"":1}}}
");
            run.Type("click \"Режимы PvP\"", "click \"Открыть арену\"", "click \"2 × 2\"");
            run.WaitFor("Топ-10 · 2 × 2");
            // Queueing loads the arena map first, then sends pvp_queue.
            run.Type("click \"Начать поиск 2 × 2\"");
            // The queue frame carries bracket 2 from the chosen format and an empty queue id,
            // since none has been assigned yet.
            run.WaitForLog("\"type\":\"pvp_queue\",\"queueId\":\"\",\"matchId\":\"\",\"bracket\":2");
            // found 1 and required 4 come from the search state.
            Assert.Contains("1 / 4", run.WaitFor("Поиск 2 × 2"));
            run.Type("click \"Отменить\"");
            // The cancel names q1, the queue id taken from the search state.
            run.WaitForLog("\"type\":\"pvp_cancel\",\"queueId\":\"q1\"");
            Assert.Contains("Лидер приглашает в очередь 2 × 2", run.WaitFor("Согласие на поиск"));
            run.Type("click \"Отклонить\"");
            // Declining consent sends enabled false with the queue id but no match id.
            run.WaitForLog("\"type\":\"pvp_consent\",\"queueId\":\"q1\",\"matchId\":\"\",\"bracket\":0,\"enabled\":false");
            Assert.Contains("Подтверди вход на арену 2 × 2", run.WaitFor("Матч найден"));
            run.Type("click \"Отклонить\"");
            // Declining the ready check carries both the queue id and the match id m1.
            run.WaitForLog("\"type\":\"pvp_ready\",\"queueId\":\"q1\",\"matchId\":\"m1\",\"bracket\":0,\"enabled\":false");
            var result = run.WaitFor("Победа");
            // The screen record writes label line breaks as a literal backslash-n, hence the
            // escaped separators; score 2 : 1, delta 12 and rating 1412 come from the result
            // object.
            Assert.Contains("Счёт 2 : 1\\nВам начислено +12\\nРейтинг 2 × 2: 1412", result);
            run.Type("click \"OK · Вернуться\"");
            var log = run.WaitForLog("\"type\":\"pvp_result_ok\"");
            // Acknowledging the result names the match but no queue.
            Assert.Contains("\"type\":\"pvp_result_ok\",\"queueId\":\"\",\"matchId\":\"m1\"", log);
        }

        /// <summary>
        /// Each row leaves one condition failing and expects its hint. The format checked is 1 × 1,
        /// so the two-member party in the second row is too large for it.
        /// </summary>
        [Theory]
        [InlineData(@"""canFight"":false,""leader"":true", "", "Сначала выбери класс")]
        [InlineData(@"""canFight"":true,""leader"":true", @"{""type"":""chat"",""chat"":{""kind"":""party"",""leaderId"":""p_hero"",""members"":[{""id"":""p_hero"",""name"":""Hero""},{""id"":""p_bob"",""name"":""Bob""}]}}", "Группа больше выбранного формата")]
        [InlineData(@"""canFight"":true,""leader"":false", "", "Поиск запускает лидер группы")]
        [InlineData(@"""canFight"":true,""leader"":true,""deserterUntil"":1100", "", "Ограничение поиска: 1:")]
        public void ArenaHintShowsTheFirstFailingCondition(string fields, string party, string hint)
        {
            // With an empty party argument the script begins with a blank line; a party line, when
            // given, comes before the arena state.
            using var run = Open(party + "\n" + @"{""type"":""pvp"",""pvp"":{""phase"":""idle"",""now"":1000," + fields + "}}\n" + Dungeon);
            run.Type("click \"Режимы PvP\"", "click \"Открыть арену\"");
            var screen = run.WaitFor(hint);
            // No format is clicked here, so the 1 × 1 search button is the one checked. In the
            // deserter row, 1100 minus 1000 leaves 100 seconds, a timer starting "1:".
            Assert.True(ClientRun.Disabled(screen, "Начать поиск 1 × 1"));
        }

        [Fact]
        public void DungeonRoleQueueCancelAndConsent()
        {
            // The three waits answer the role pick, the queue and the cancel; the cancel is
            // answered by a consent prompt in which Bob has already accepted.
            using var run = Open(Pvp + Dungeon + @"{""wait"":""dungeon_role""}
{""type"":""dungeon"",""dungeon"":{""phase"":""idle"",""role"":""healer"",""eligible"":true,""leader"":true,""now"":1000}}
{""wait"":""dungeon_queue""}
{""type"":""dungeon"",""dungeon"":{""phase"":""search"",""queueId"":""d1"",""role"":""healer"",""found"":3,""now"":1000,""searchStarted"":990,""leader"":true}}
{""wait"":""dungeon_cancel""}
{""type"":""dungeon"",""dungeon"":{""phase"":""consent"",""queueId"":""d1"",""role"":""healer"",""now"":1000,""deadline"":1030,""members"":[{""id"":""p_hero"",""name"":""Hero""},{""id"":""p_bob"",""name"":""Bob"",""accepted"":true}]}}
");
            // Three frames let the PvE tab draw before its dungeon entry is clicked.
            run.Type("click \"Режимы PvE\"", "frames 3", "click \"Подземелья\"");
            run.WaitFor("Выбери свою роль:");
            run.Type("click \"Лекарь\"");
            // The "Лекарь" button is expected to send role "healer".
            run.WaitForLog("\"type\":\"dungeon_role\",\"queueId\":\"\",\"matchId\":\"\",\"role\":\"healer\"");
            // Five frames pass so that the state answering the role pick is taken in before the
            // queue click.
            run.Type("frames 5", "click \"Очередь\"");
            run.WaitForLog("\"type\":\"dungeon_queue\"");
            // The search state carries found 3 but no total, so the 6 comes from the client.
            run.WaitFor("Логово заблудших · 3 / 6");
            run.Type("click \"Отменить\"");
            run.WaitForLog("\"type\":\"dungeon_cancel\",\"queueId\":\"d1\"");
            var prompt = run.WaitFor("Поиск подземелья с группой");
            Assert.Contains("Твоя роль: Лекарь", prompt);
            // Only Bob's entry has accepted true, so only his name is marked.
            Assert.Contains("Hero · Bob (готов)", prompt);
            run.Type("click \"Отказаться\"");
            // Refusing sends enabled false with queue id d1 and every other text field empty.
            run.WaitForLog("\"type\":\"dungeon_consent\",\"queueId\":\"d1\",\"matchId\":\"\",\"role\":\"\",\"target\":\"\",\"enabled\":false");
        }

        [Theory]
        [InlineData(@"""phase"":""search"",""eligible"":true,""leader"":true", "Ты уже в очереди или подземелье.")]
        [InlineData(@"""phase"":""idle"",""eligible"":true,""leader"":false", "Вход и поиск запускает лидер группы.")]
        [InlineData(@"""phase"":""idle"",""eligible"":false,""leader"":true", "Нужен 2 уровень")]
        public void DungeonPageShowsWhyGroupEntryIsClosed(string fields, string refusal)
        {
            // The dungeon state holds only the row's fields, so every other field takes the
            // client's default.
            using var run = Open(Pvp + @"{""type"":""dungeon"",""dungeon"":{" + fields + "}}\n");
            run.Type("click \"Режимы PvE\"", "frames 3", "click \"Подземелья\"");
            var screen = run.WaitFor(refusal);
            // Every row is expected to show its refusal and leave the queue button disabled.
            Assert.True(ClientRun.Disabled(screen, "Очередь"));
        }

        [Fact]
        public void StoredRewardsFromTheBackpackClaimAndPage()
        {
            // The stored rewards are reached through the backpack (key b), not the events window,
            // so the test builds the run itself.
            using var run = new ClientRun(Pvp + Dungeon);
            run.Login();
            run.Type("key b");
            run.WaitFor("Забрать позже");
            run.Type("click \"Забрать позже\"");
            var page = run.WaitFor("Забрать позже · без срока хранения");
            // The reward's name and source form one label, split by an escaped line break in the
            // screen record.
            Assert.Contains("Меч стража\\nЛогово заблудших", page);
            // Eight stored rewards, of which two are sent, are expected to show as page 1 of 2.
            Assert.Contains("\"1 / 2\"", page);
            run.WaitForLog("\"type\":\"dungeon_info\"");
            run.Type("click \"Забрать\"");
            // The expected claim targets r2, the second reward in the state.
            run.WaitForLog("\"type\":\"pve_claim\",\"queueId\":\"\",\"matchId\":\"\",\"role\":\"\",\"target\":\"r2\"");
            run.Type("frames 3", "click \"Забрать всё\"");
            run.WaitForLog("\"type\":\"pve_claim_all\"");
            run.Type("frames 3", "click \"→\"");
            // Paging forward asks for dungeon info again with bracket 1, the second page counted
            // from zero.
            run.WaitForLog("\"type\":\"dungeon_info\",\"queueId\":\"\",\"matchId\":\"\",\"role\":\"\",\"target\":\"\",\"enabled\":false,\"bracket\":1");
        }

        [Fact]
        public void MiniGameQueueCancelAndConsent()
        {
            using var run = Open(Pvp + Catalog + Mini + @"{""wait"":""mini_queue""}
{""type"":""mini"",""mini"":{""phase"":""search"",""gameId"":""ice_race"",""queueId"":""g1"",""found"":1,""capacity"":4,""now"":1000,""deadline"":1060,""eligible"":true,""leader"":true}}
{""wait"":""mini_cancel""}
{""type"":""mini"",""mini"":{""phase"":""consent"",""gameId"":""ice_race"",""queueId"":""g1"",""capacity"":4,""now"":1000,""deadline"":1030}}
");
            run.Type("click \"К списку игр\"");
            run.WaitFor("Ледяная гонка");
            run.Type("click \"Поиск игры\"");
            // The queue frame names the game id in target.
            run.WaitForLog("\"type\":\"mini_queue\",\"queueId\":\"\",\"matchId\":\"\",\"target\":\"ice_race\"");
            // found 1 and capacity 4 come from the search state.
            run.WaitFor("Мини-игра: 1 / 4");
            run.Type("click \"Отмена\"");
            // The cancel names g1, the queue id from the search state.
            run.WaitForLog("\"type\":\"mini_cancel\",\"queueId\":\"g1\"");
            run.WaitFor("Группа приглашена в мини-игру");
            run.Type("click \"Участвовать\"");
            // Joining sends enabled true, with the frame's shopId and actorId left empty.
            run.WaitForLog("\"type\":\"mini_consent\",\"queueId\":\"g1\",\"matchId\":\"\",\"target\":\"\",\"shopId\":\"\",\"actorId\":\"\",\"enabled\":true");
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void MiniGameSearchNeedsAnEligibleLeader(bool eligible, bool leader)
        {
            // The flags are written into the JSON as true/false literals, and each row clears one
            // of them.
            using var run = Open(Pvp + Catalog + @"{""type"":""mini"",""mini"":{""phase"":""idle"",""eligible"":" + (eligible ? "true" : "false") + @",""leader"":" + (leader ? "true" : "false") + "}}\n");
            run.Type("click \"К списку игр\"");
            // The search button is expected to stay disabled when either flag is false.
            Assert.True(ClientRun.Disabled(run.WaitFor("Ледяная гонка"), "Поиск игры"));
        }

        [Fact]
        public void FarmEntryWaitsForItsMapThenRetriesAndCancels()
        {
            // The "farm" pattern removes the farm mode's map bundle, so entering has to fail at
            // the map load.
            using var run = Open(Pvp, withoutMap: "farm");
            run.Type("click \"Войти\"");
            var dialog = run.WaitFor("Не удалось загрузить карту. Пакет карты не открылся.");
            Assert.Contains("\"Ферма\"", dialog);
            Assert.Contains("\"Повторить\"", dialog);
            // Retrying while the bundle is still gone brings the same error back.
            run.Type("click \"Повторить\"", "frames 3");
            Assert.Contains("Пакет карты не открылся.", run.WaitFor("Ферма"));
            run.Type("click \"Отмена\"");
            run.WaitFor("Режимы PvP");
            // The map is loaded before farm_enter would be sent, so a failed load is expected to
            // send no entry at all.
            Assert.Empty(run.Sent("farm_enter"));
        }

        [Fact]
        public void RequiredMapDialogRetriesAndLeavesTheWorld()
        {
            // A state carrying farmVisit at login makes the farm map required, so the login ends
            // at the dialog offering to leave the world instead of at the HUD.
            using var run = new ClientRun(@"{""type"":""state"",""farmVisit"":""visit1""}" + "\n", withoutMap: "farm");
            Assert.Contains("label \"Ферма\"", run.Login(until: "Выйти из мира"));
            run.Type("click \"Повторить\"", "frames 3");
            run.WaitFor("Пакет карты не открылся.");
            run.Type("click \"Выйти из мира\"");
            run.WaitFor("Ты вышел из мира.");
            // Leaving the world closes the connection, which the log records as an incoming close
            // control.
            run.WaitForLog("\"dir\":\"in\",\"control\":\"close\"");
        }

        [Fact]
        public void TooManyMessagesWhileTheMapWaitsEndTheSession()
        {
            var script = @"{""type"":""state"",""farmVisit"":""visit1""}" + "\n";
            // 300 visibility updates are queued up while the farm map cannot load.
            for (int i = 0; i < 300; i++) script += @"{""type"":""visibility"",""visibleIds"":[""p_hero""]}" + "\n";
            using var run = new ClientRun(script, withoutMap: "farm");
            // The login waits for this message instead of the HUD, and the screen is expected to
            // be back at the login form.
            var screen = run.Login(until: "За время загрузки карты накопилось слишком много обновлений. Войди в мир снова.");
            Assert.Contains("Войти в мир", screen);
            run.WaitForLog("\"dir\":\"in\",\"control\":\"close\"");
        }
    }
}
