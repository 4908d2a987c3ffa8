using Xunit;

namespace Obvera.Client.Tests
{
    /// <summary>The personal farm on its placeholder map: entered from the events window, its jobs sent as
    /// farm intents, the server's next scripted state drawn.</summary>
    public class FarmTests
    {
        const string Pvp = @"{""type"":""pvp"",""pvp"":{""phase"":""idle"",""now"":1000,""canFight"":true,""leader"":true}}" + "\n";

        /// <summary>Logs in, enters the farm through the events window and waits for the farm's top strip; the
        /// script's lines run after the farm_enter.</summary>
        static ClientRun Enter(string farm, string script)
        {
            var run = new ClientRun(Pvp + "{\"wait\":\"farm_enter\"}\n{\"type\":\"state\",\"farmVisit\":\"visit1\",\"farmLayoutUpdated\":true" + farm + "}\n" + script);
            run.Login();
            run.Type("click \"Ивенты\"");
            run.WaitFor("Режимы PvP");
            run.Type("click \"Войти\"");
            run.WaitFor("Ферма · Ур.");
            return run;
        }

        [Fact]
        public void WalkStopAndLeaveTheFarm()
        {
            using var run = Enter("", "{\"wait\":\"farm_leave\"}\n{\"type\":\"state\",\"farmVisit\":\"\"}\n");
            Assert.Single(run.Sent("farm_enter"));
            run.Type("click 960 300");
            var move = run.WaitForLog("\"type\":\"farm_move\"");
            Assert.Contains("\"type\":\"farm_move\",\"matchId\":\"visit1\"", move);
            run.Type("key x");
            run.WaitForLog("\"type\":\"farm_stop\",\"matchId\":\"visit1\"");
            run.Type("click \"В Странбрад\"");
            run.WaitForLog("\"type\":\"farm_leave\",\"matchId\":\"visit1\"");
            run.WaitFor("Ивенты");
            run.WaitGone("Ферма · Ур.");
        }
    }
}
