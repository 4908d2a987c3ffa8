/*
 * The arena match and the dungeon instance, played through Obvera.exe against the server stand-in on
 * their placeholder maps (Modes/OutlandArena, Modes/DenOfTheLost). Scripts are written with ' for " .
 * The tooltip beside the minimap (pointer at 299,926) names the mode the hero is in.
 */
using Xunit;

namespace Obvera.Client.Tests
{
    public class ArenaDungeonTests
    {
        const string Safety = "move 299 926";
        static string Q(string json) => json.Replace('\'', '"') + "\n";
        static readonly string Pvp = Q("{'type':'pvp','pvp':{'phase':'idle','now':1000,'canFight':true,'leader':true}}");
        static readonly string Dungeon = Q("{'type':'dungeon','dungeon':{'phase':'idle','eligible':true,'leader':true,'now':1000}}");
        static string Fight(string more = "") => Q("{'type':'pvp','pvp':{'phase':'fight','map':'outland_arena','matchId':'m1','bracket':1,'team':1,'now':1000,'canFight':true,"
            + "'members':[{'id':'p_hero','name':'Hero','team':1},{'id':'p_mate','name':'Mate','team':1},{'id':'p_foe','name':'Foe','team':2}]" + more + "}}");
        static string Den(string more = "") => Q("{'type':'dungeon','dungeon':{'phase':'fight','map':'den_of_the_lost','runId':'d1','leader':true,'now':1000,'total':60,'killed':12,'requiredRemaining':3,"
            + "'members':[{'id':'p_hero','name':'Hero','role':'tank','leader':true,'connected':true,'health':100,'maxHealth':100},{'id':'p_bob','name':'Bob','role':'healer','connected':true,'health':90,'maxHealth':100}]" + more + "}}");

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
            using var run = Open(Q("{'wait':'pvp_queue'}") + Fight() + Q("{'wait':'pvp_info'}")
                + Q("{'type':'pvp','pvp':{'phase':'idle','now':1000,'canFight':true,'leader':true,'result':{'matchId':'m1','outcome':'loss','bracket':1,'delta':-7,'rating':1493,'ownScore':0,'enemyScore':2}}}"));
            run.Type("click \"Режимы PvP\"", "click \"Открыть арену\"", "frames 3", "click \"Начать поиск 1 × 1\"");
            run.WaitForLog("\"type\":\"pvp_queue\",\"queueId\":\"\",\"matchId\":\"\",\"bracket\":1");
            run.Type(Safety);
            run.WaitFor("Можно атаковать только соперников своего матча.");
            run.Type("click \"Ивенты\"");
            run.WaitFor("Поражение");
            run.Type(Safety);
            run.WaitFor("Опасная зона");
        }

        // Dungeon

        [Fact]
        public void DungeonQueueEntersTheDenAndLeavingRestoresTheWorld()
        {
            using var run = Open(Q("{'wait':'dungeon_queue'}") + Den() + Q("{'wait':'dungeon_leave'}") + Dungeon);
            run.Type("click \"Режимы PvE\"", "frames 3", "click \"Подземелья\"", "frames 3", "click \"Очередь\"");
            run.WaitForLog("\"type\":\"dungeon_queue\",\"queueId\":\"\",\"matchId\":\"\"");
            Assert.Contains("Стражи: 12 / 60 · Босс: закрыт", run.WaitFor("Подземелье · 2 / 6"));
            run.Type(Safety);
            run.WaitFor("Подземелье · PvP отключено");
            run.Type("click \"Выйти\"");
            run.WaitForLog("\"type\":\"dungeon_leave\",\"queueId\":\"\",\"matchId\":\"d1\"");
            run.WaitGone("Подземелье · 2 / 6");
            run.Type(Safety);
            run.WaitFor("Опасная зона");
        }
    }
}
