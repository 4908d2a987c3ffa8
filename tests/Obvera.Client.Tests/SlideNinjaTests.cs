using Xunit;

namespace Obvera.Client.Tests
{
    /// <summary>Slide Ninja: its map bundle (`slide`), the queue into its world and the jobs inside it. The hero
    /// stands at 0,0 and the camera keeps it at 960,460; a metre is about 38 pixels across and 32 up the screen.</summary>
    public class SlideNinjaTests
    {
        const string Idle = @"{""type"":""mini"",""mini"":{""phase"":""idle"",""eligible"":true,""leader"":true}}" + "\n";
        const string Play = @"""phase"":""play"",""gameId"":""slide_ninja"",""queueId"":""g1"",""runId"":""r1"",""worldPrefab"":""MiniGames/SlideNinja"",""now"":1000,""round"":2,""rounds"":4,""score"":3,""mana"":80,""maxMana"":150,""actors"":[{""id"":""p_hero"",""kind"":""ninja""},{""id"":""m1"",""kind"":""grunt"",""x"":6,""z"":4}]";

        [Fact]
        public void SearchAndConsentLoadTheMapThenTheWorldShowsItsHudAndTheResultLeaves()
        {
            using var run = new ClientRun(@"{""type"":""pvp"",""pvp"":{""phase"":""idle"",""now"":1000,""canFight"":true,""leader"":true}}
{""type"":""mini_catalog"",""games"":[{""id"":""slide_ninja"",""name"":""Slide Ninja"",""capacity"":5}]}
" + Idle + @"{""wait"":""mini_queue""}
{""type"":""mini"",""mini"":{""phase"":""consent"",""gameId"":""slide_ninja"",""queueId"":""g1"",""now"":1000,""deadline"":1030}}
{""wait"":""mini_consent""}
{""type"":""mini"",""mini"":{" + Play + @"}}
{""wait"":""stop""}
{""type"":""mini"",""mini"":{" + Play + @",""outcome"":""won"",""rewardGold"":10}}
{""wait"":""mini_leave""}
" + Idle);
            run.Login();
            run.Type("click \"Ивенты\"", "frames 3", "click \"К списку игр\"");
            run.WaitFor("Slide Ninja");
            run.Type("click \"Поиск игры\"");
            run.WaitForLog("\"type\":\"mini_queue\",\"queueId\":\"\",\"matchId\":\"\",\"target\":\"slide_ninja\"");
            run.WaitFor("Группа приглашена в мини-игру");
            run.Type("click \"Участвовать\"");
            run.WaitForLog("\"type\":\"mini_consent\",\"queueId\":\"g1\",\"matchId\":\"\",\"target\":\"\",\"shopId\":\"\",\"actorId\":\"\",\"enabled\":true");
            var world = run.WaitFor("Счёт: 3");
            Assert.Contains("\"Раунд 2 / 4\"", world);
            Assert.Contains("\"80 / 150\"", world);
            Assert.DoesNotContain("\"Меню\"", world);
            run.Type("click 1612 860");
            run.WaitFor("Награда: 10 золота");
            run.Type("click \"Вернуться в Лордерон\"");
            run.WaitForLog("\"type\":\"mini_leave\",\"queueId\":\"g1\",\"matchId\":\"r1\"");
            run.WaitFor("Меню");
            run.WaitGone("Счёт: 3");
        }
    }
}
