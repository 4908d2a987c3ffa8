/*
 * The arena match and the dungeon instance, played through Obvera.exe against the server stand-in on
 * their placeholder maps (Modes/OutlandArena, Modes/DenOfTheLost). Scripts are written with ' for " .
 * The tooltip beside the minimap (pointer at 299,926) names the mode the hero is in. The hero stands at
 * (0,0) in the middle of the screen; a player at (0,-5) shows at 797,550 and one at (5,0) at 1123,578.
 */
using Xunit;

namespace Obvera.Client.Tests
{
    /// <summary>
    /// Every test builds the server's side as one script of newline-ended JSON lines, played in
    /// order. Each {'wait':'x'} entry sits right after the point where the test makes the client
    /// send a message of type x, so what follows it belongs to the next step. The test then checks
    /// that message with WaitForLog and reads the result on the screen.
    /// </summary>
    public class ArenaDungeonTests
    {
        /// <summary>
        /// Typed just before a WaitFor on a mode text, so the tooltip shows which mode the client
        /// thinks the hero is in: the arena, the den or the open world ("Опасная зона").
        /// </summary>
        const string Safety = "move 299 926";
        /// <summary>
        /// Each ' becomes " and a newline ends the line, so Q("{'a':1}") gives {"a":1} and a
        /// newline. Message text cannot hold an apostrophe of its own.
        /// </summary>
        static string Q(string json) => json.Replace('\'', '"') + "\n";
        /// <summary>
        /// Idle views in which the hero may fight, is eligible and is leader. Open puts both ahead
        /// of every script, so the events window has the state of both modes before any test step.
        /// </summary>
        static readonly string Pvp = Q("{'type':'pvp','pvp':{'phase':'idle','now':1000,'canFight':true,'leader':true}}");
        static readonly string Dungeon = Q("{'type':'dungeon','dungeon':{'phase':'idle','eligible':true,'leader':true,'now':1000}}");
        /// <summary>
        /// By default a pvp message. Passing InState turns the same fight into a state snapshot.
        /// The members put Hero and Mate on team 1 and Foe on team 2, which the skill test relies
        /// on when it tells ally from enemy.
        /// </summary>
        static string Fight(string type = "'type':'pvp','pvp'") => Q("{" + type + ":{'phase':'fight','map':'outland_arena','matchId':'m1','bracket':1,'team':1,'now':1000,'canFight':true,"
            + "'members':[{'id':'p_hero','name':'Hero','team':1},{'id':'p_mate','name':'Mate','team':1},{'id':'p_foe','name':'Foe','team':2}]}}");
        // Snapshots that enter a mode carry its view in every state, as a view sent alone is dropped or
        // held while the map loads.
        const string InState = "'type':'state','pvp'", DenState = "'type':'state','dungeon'";
        /// <summary>
        /// more is spliced in after members, so it must begin with a comma, e.g.
        /// ",'voteTarget':'p_bob'". The two members give "2 / 6". killed 12 and total 60 give
        /// "Стражи: 12 / 60", and requiredRemaining 3 gives the count of guards still to beat.
        /// </summary>
        static string Den(string more = "", string type = "'type':'dungeon','dungeon'") => Q("{" + type + ":{'phase':'fight','map':'den_of_the_lost','runId':'d1','leader':true,'now':1000,'total':60,'killed':12,'requiredRemaining':3,"
            + "'members':[{'id':'p_hero','name':'Hero','role':'tank','leader':true,'connected':true,'health':100,'maxHealth':100},{'id':'p_bob','name':'Bob','role':'healer','connected':true,'health':90,'maxHealth':100}]" + more + "}}");

        /// <summary>
        /// Puts the three players at the positions the screen coordinates in these tests rely on.
        /// health 0 makes the hero dead, and respawnIn 5 gives the "через 5 сек." countdown.
        /// </summary>
        static string Hero(int health = 100, string more = "") => Q("{'type':'state','players':[{'id':'p_hero','name':'Hero','skin':'citizen','x':0,'z':0,'respawnIn':5,'stats':{'level':3,'health':" + health + ",'maxHealth':100,'mana':50,'maxMana':50}}"
            + ",{'id':'p_mate','name':'Mate','skin':'citizen','x':0,'z':-5,'stats':{'level':3,'health':100,'maxHealth':100}},{'id':'p_foe','name':'Foe','skin':'citizen','x':5,'z':0,'stats':{'level':3,'health':100,'maxHealth':100}}],'visibleIds':['p_mate','p_foe']" + more + "}");

        /// <summary>
        /// Every script starts with the Pvp and Dungeon views. The test waits until the events
        /// window lists its PvP entry, so callers begin from the mode menu.
        /// </summary>
        static ClientRun Open(string script)
        {
            var run = new ClientRun(Pvp + Dungeon + script);
            run.Login();
            run.Type("click \"Ивенты\"");
            run.WaitFor("Режимы PvP");
            return run;
        }

        // Arena

        [Fact]
        public void ArenaSearchEntersTheArenaAndAResultLeavesIt()
        {
            // The fight arrives after the queue request. The idle view with a loss result arrives
            // only after pvp_info, which the test provokes by reopening the events window.
            using var run = Open(Q("{'wait':'pvp_queue'}") + Fight() + Q("{'wait':'pvp_info'}")
                + Q("{'type':'pvp','pvp':{'phase':'idle','now':1000,'canFight':true,'leader':true,'result':{'matchId':'m1','outcome':'loss','bracket':1,'delta':-7,'rating':1493,'ownScore':0,'enemyScore':2}}}"));
            run.Type("click \"Режимы PvP\"", "click \"Открыть арену\"", "frames 3", "click \"Начать поиск 1 × 1\"");
            // A fresh search has no queue or match yet, so both ids are empty, and bracket 1 comes
            // from the "1 × 1" button.
            run.WaitForLog("\"type\":\"pvp_queue\",\"queueId\":\"\",\"matchId\":\"\",\"bracket\":1");
            run.Type(Safety);
            run.WaitFor("Можно атаковать только соперников своего матча.");
            run.Type("click \"Ивенты\"");
            // The loss result is shown in the reopened window, and the tooltip then reports the
            // world again.
            run.WaitFor("Поражение");
            run.Type(Safety);
            run.WaitFor("Опасная зона");
        }

        [Fact]
        public void AcceptingConsentAndReadySendsThemAndTheMatchOpens()
        {
            // Each offer has its deadline 30 after now (1000 to 1030). Login waits for the consent
            // prompt, so the first "Принять" answers consent and the second answers ready.
            using var run = new ClientRun(Q("{'type':'pvp','pvp':{'phase':'consent','queueId':'q1','bracket':2,'now':1000,'deadline':1030,'canFight':true}}") + Q("{'wait':'pvp_consent'}")
                + Q("{'type':'pvp','pvp':{'phase':'ready','queueId':'q1','matchId':'m1','bracket':2,'now':1000,'deadline':1030,'canFight':true}}") + Q("{'wait':'pvp_ready'}") + Fight());
            run.Login(until: "Согласие на поиск");
            run.Type("click \"Принять\"");
            // The reply names the queue by the offer's id q1 and leaves matchId empty and bracket
            // 0.
            run.WaitForLog("\"type\":\"pvp_consent\",\"queueId\":\"q1\",\"matchId\":\"\",\"bracket\":0,\"enabled\":true");
            run.WaitFor("Подтверди вход на арену 2 × 2");
            run.Type("click \"Принять\"");
            // The ready reply now carries both ids from the ready phase.
            run.WaitForLog("\"type\":\"pvp_ready\",\"queueId\":\"q1\",\"matchId\":\"m1\",\"bracket\":0,\"enabled\":true");
            run.Type(Safety);
            run.WaitFor("Можно атаковать только соперников своего матча.");
        }

        [Fact]
        public void TheMinimapMovesOnTheArenaRectangle()
        {
            using var run = new ClientRun(Fight(InState));
            run.Login();
            run.Type(Safety);
            run.WaitFor("Можно атаковать только соперников своего матча.");
            // A quarter into the 252 px map from its top-left corner is (-20, 20) on the -40..40 arena.
            run.Type("rclick 77 880");
            run.WaitForLog("\"x\":-20.0,\"z\":20.0");
        }

        [Fact]
        public void SkillsAimOnlyAtTheOtherTeamAndAttacksGoOut()
        {
            // The catalog gives strike an 'enemy' target, 5 mana and a cooldown of 4. The action
            // bar puts it in the first slot, which "key 1" selects.
            using var run = new ClientRun(Fight(InState) + Hero() + Q("{'type':'hero','hero':{'now':1000,'progress':{'classId':'knight','revision':8,'skills':[{'id':'strike','level':1}]},"
                + "'catalog':{'classes':[{'id':'knight','name':'Рыцарь','skin':'citizen','skills':['strike']}],'skills':[{'id':'strike','name':'Удар','icon':'strike','kind':'damage','target':'enemy','mana':[5],'cooldown':[4]}]}}}")
                + Q("{'type':'inventory_state','inventory':[],'equipment':[],'inventoryRevision':2,'inventoryIntroduced':true,'actionBar':['strike']}"));
            run.Login();
            // Waiting for Foe's label makes sure the players are drawn before the clicks aim at
            // them.
            run.WaitFor("label \"Foe\" 1023,489");
            // Clicking the teammate at 797,550 keeps the skill armed and shows the prompt instead
            // of casting.
            run.Type("key 1", "frames 3", "click 797 550", "frames 3");
            Assert.Contains("Укажи противника", run.Screen());
            run.Type("click 1123 578");
            run.WaitForLog("\"skillId\":\"strike\",\"attribute\":\"\",\"target\":\"p_foe\"");
            // Only the cast on Foe was sent, so the click on the teammate sent nothing.
            Assert.Single(run.Sent("skill_cast"));
            // A right click on the same enemy sends a plain attack rather than a skill.
            run.Type("frames 3", "rclick 1123 578");
            run.WaitForLog("{\"type\":\"attack\",\"target\":\"p_foe\"}");
        }

        [Fact]
        public void AnEliminatedHeroSeesTheBannerInsteadOfTheRespawnWindow()
        {
            // In an arena fight a dead hero gets the elimination banner, and the ordinary respawn
            // text must not appear.
            using var run = new ClientRun(Fight(InState) + Hero(health: 0));
            run.Login();
            Assert.DoesNotContain("Ты пал в бою", run.WaitFor("Ты выбыл из раунда. Наблюдай за командой."));
        }

        // Dungeon

        [Fact]
        public void EnteringWithTheCurrentPartyAndReadyOpenTheDen()
        {
            // Script order: entry request, then the ready phase (role tank, Bob already accepted),
            // then the ready reply, then the den fight.
            using var run = Open(Q("{'wait':'dungeon_enter'}") + Q("{'type':'dungeon','dungeon':{'phase':'ready','queueId':'d1','role':'tank','direct':true,'now':1000,'deadline':1030,'members':[{'id':'p_hero','name':'Hero'},{'id':'p_bob','name':'Bob','accepted':true}]}}")
                + Q("{'wait':'dungeon_ready'}") + Den());
            run.Type("click \"Режимы PvE\"", "frames 3", "click \"Подземелья\"", "frames 3", "click \"Войти текущей группой\"");
            run.WaitForLog("\"type\":\"dungeon_enter\",\"queueId\":\"\",\"matchId\":\"\"");
            Assert.Contains("Твоя роль: Танк", run.WaitFor("Логово заблудших · группа готова"));
            run.Type("click \"Готов\"");
            // The ready reply takes queueId d1 from the ready phase.
            run.WaitForLog("\"type\":\"dungeon_ready\",\"queueId\":\"d1\",\"matchId\":\"\",\"role\":\"\",\"target\":\"\",\"enabled\":true");
            // "2 / 6" comes from Den's two members, which shows the den view has replaced the
            // ready prompt.
            run.WaitFor("Подземелье · 2 / 6");
        }

        [Fact]
        public void TheTeamPanelTransfersLeadershipVotesAndBackfills()
        {
            // The den arrives as a state snapshot. After the kick request the same den comes back
            // with a vote on Bob open until 1030, which brings up the vote line.
            using var run = new ClientRun(Pvp + Den(type: DenState) + Q("{'wait':'dungeon_kick'}") + Den(",'voteTarget':'p_bob','voteUntil':1030", DenState));
            run.Login(until: "Подземелье · 2 / 6");
            run.Type("click \"Управление\"");
            run.WaitFor("Команда подземелья");
            run.Type("click \"Передать лидерство\"");
            // Bob is the only other member, so he is the target. The den's runId d1 travels as
            // matchId.
            run.WaitForLog("\"type\":\"dungeon_transfer\",\"queueId\":\"\",\"matchId\":\"d1\",\"role\":\"\",\"target\":\"p_bob\"");
            run.Type("frames 3", "click \"Исключить голосованием\"");
            run.WaitForLog("\"type\":\"dungeon_kick\",\"queueId\":\"\",\"matchId\":\"d1\",\"role\":\"\",\"target\":\"p_bob\"");
            run.WaitFor("Исключить Bob? · ");
            run.Type("click \"Голосовать за\"");
            run.WaitForLog("\"type\":\"dungeon_vote\",\"queueId\":\"\",\"matchId\":\"d1\",\"role\":\"\",\"target\":\"p_bob\",\"enabled\":true");
            run.Type("frames 3", "click \"Добрать игроков\"");
            run.WaitForLog("\"type\":\"dungeon_backfill\"");
        }

        [Fact]
        public void WhereIsTheBossTellsWhatStillGuardsIt()
        {
            // Hazards near the boss (one circle arming at 1005 and one cleave) go along with
            // requiredRemaining 3, which the boss answer reports.
            using var run = new ClientRun(Pvp + Den(",'hazards':[{'id':'h1','kind':'circle','x':0,'z':40,'radius':6,'activatesAt':1005},{'id':'h2','kind':'cleave','x':0,'z':40,'yaw':90,'radius':8}]", DenState));
            run.Login(until: "Подземелье · 2 / 6");
            run.Type("click \"Где босс?\"");
            run.WaitFor("Сшитый пожиратель · сначала победите оставшихся стражей: 3");
            // The camera goes to the boss arena, whose label shows once it is on the screen.
            run.WaitFor("label \"Осталось стражей: 3\"");
        }

        [Fact]
        public void TheDungeonChatButtonWritesToTheDungeonChannel()
        {
            // The button selects the dungeon channel, so the typed line is sent there without a
            // slash command.
            using var run = new ClientRun(Pvp + Den(type: DenState));
            run.Login(until: "Подземелье · 2 / 6");
            run.Type("click \"Чат подземелья\"", "frames 3", "type вперёд", "key Return");
            run.WaitForLog("\"type\":\"chat_send\",\"channel\":\"dungeon\",\"text\":\"вперёд\"");
        }

        [Fact]
        public void ARespawnPutsTheHeroAtTheEntrance()
        {
            // The hero starts dead. A chat_send releases the respawn to (0,-30), followed by the
            // same Hero state with its coordinates rewritten to match.
            using var run = new ClientRun(Pvp + Den(type: DenState) + Hero(health: 0) + Q("{'wait':'chat_send'}") + Q("{'type':'respawn','x':0,'z':-30}") + Hero().Replace("'x':0,'z':0", "'x':0,'z':-30"));
            run.Login(until: "Возрождение у входа в подземелье через 5 сек.");
            // Return opens the chat and the second Return sends "hi", which is the chat_send the
            // script waits for.
            run.Type("key Return", "frames 3", "type hi", "key Return");
            run.WaitGone("Ты пал в бою");
            // The label's new position is how the test sees the hero moved to the entrance.
            run.WaitFor("label \"Hero\" 860,371");
        }

        [Fact]
        public void DungeonQueueEntersTheDenAndLeavingRestoresTheWorld()
        {
            // Script order: queue request, den, leave request, then the idle Dungeon view that
            // returns the hero to the world.
            using var run = Open(Q("{'wait':'dungeon_queue'}") + Den() + Q("{'wait':'dungeon_leave'}") + Dungeon);
            run.Type("click \"Режимы PvE\"", "frames 3", "click \"Подземелья\"", "frames 3", "click \"Очередь\"");
            run.WaitForLog("\"type\":\"dungeon_queue\",\"queueId\":\"\",\"matchId\":\"\"");
            Assert.Contains("Стражи: 12 / 60 · Босс: закрыт", run.WaitFor("Подземелье · 2 / 6"));
            run.Type(Safety);
            // Inside the den the tooltip reports that PvP is off.
            run.WaitFor("Подземелье · PvP отключено");
            run.Type("click \"Выйти\"");
            // Leaving names the run by its id d1 as matchId.
            run.WaitForLog("\"type\":\"dungeon_leave\",\"queueId\":\"\",\"matchId\":\"d1\"");
            run.WaitGone("Подземелье · 2 / 6");
            run.Type(Safety);
            run.WaitFor("Опасная зона");
        }
    }
}
