/*
 * Plays the Slide Ninja mini-game against a scripted server: queueing, consent, the world HUD and
 * the result, then movement, casts, learning, items and the vendor inside a running world. InWorld
 * starts a client whose first state message already holds a play snapshot, built from Play plus
 * fields specific to each test, and logs in until the score label appears. Clicks are given in
 * screen pixels and become world metres through the scale in the class comment, and the mini
 * requests carry queueId g1 with runId r1 as matchId.
 */
using Xunit;

namespace Obvera.Client.Tests
{
    /// <summary>Slide Ninja: its map bundle (`slide`), the queue into its world and the jobs inside it. The hero
    /// stands at 0,0 and the camera keeps it at 960,460; a metre is about 38 pixels across and 32 up the screen.</summary>
    public class SlideNinjaTests
    {
        /// <summary>
        /// The idle state the client shows outside the mini-game, sent at the start and again after
        /// leaving.
        /// </summary>
        const string Idle = @"{""type"":""mini"",""mini"":{""phase"":""idle"",""eligible"":true,""leader"":true}}" + "\n";
        /// <summary>
        /// Shared play snapshot: round 2 of 4, score 3, mana 80 of 150, the hero and one grunt at x
        /// 6, z 4.
        /// </summary>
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
            // Searching sends mini_queue with the game id as target and empty queue and match ids.
            run.WaitForLog("\"type\":\"mini_queue\",\"queueId\":\"\",\"matchId\":\"\",\"target\":\"slide_ninja\"");
            run.WaitFor("Группа приглашена в мини-игру");
            run.Type("click \"Участвовать\"");
            // Consent repeats queueId g1 from the consent phase, with enabled true.
            run.WaitForLog("\"type\":\"mini_consent\",\"queueId\":\"g1\",\"matchId\":\"\",\"target\":\"\",\"shopId\":\"\",\"actorId\":\"\",\"enabled\":true");
            var world = run.WaitFor("Счёт: 3");
            Assert.Contains("\"Раунд 2 / 4\"", world);
            Assert.Contains("\"80 / 150\"", world);
            // The usual menu button is hidden inside the world.
            Assert.DoesNotContain("\"Меню\"", world);
            // This point sends the stop that the script waits for before it sends the won outcome.
            run.Type("click 1612 860");
            run.WaitFor("Награда: 10 золота");
            run.Type("click \"Вернуться в Лордерон\"");
            // Leaving sends runId r1 as matchId.
            run.WaitForLog("\"type\":\"mini_leave\",\"queueId\":\"g1\",\"matchId\":\"r1\"");
            run.WaitFor("Меню");
            run.WaitGone("Счёт: 3");
        }

        static ClientRun InWorld(string view)
        {
            // The caller owns the returned run and must dispose it.
            var run = new ClientRun(@"{""type"":""state"",""mini"":{" + Play + "," + view + "}}\n");
            run.Login(until: "Счёт: 3");
            return run;
        }

        [Fact]
        public void MovingStoppingAndCasts()
        {
            using var run = InWorld(@"""skills"":[{""id"":""leap"",""rank"":1,""canCast"":true},{""id"":""thaw"",""rank"":1,""canCast"":true},{""id"":""roots"",""rank"":1,""canCast"":true}]");
            // The camera settles on the hero over the first frames.
            run.Type("frames 30", "rclick 1100 400");
            // Measured from the camera centre 960,460, the click is 140 px right and 60 px up: 140
            // / 38 ≈ 3.7 m and 60 / 32 ≈ 1.9 m, so x is 3 or 4 and z is 1 or 2.
            Assert.Matches("\"type\":\"move\",\"moveId\":0,\"x\":[34]\\.\\d+,\"z\":[12]\\.", run.WaitForLog("\"type\":\"move\""));
            run.Type("click 1612 860");
            run.WaitForLog("\"type\":\"stop\"");
            run.Type("key f");
            run.WaitForLog("\"type\":\"mini_cast\",\"queueId\":\"g1\",\"matchId\":\"r1\",\"target\":\"leap\"");
            // A sent intent holds input back for a frame, as after a player's click.
            run.Type("frames 3", "key t");
            // Thaw needs a point on the ice, so the client asks for a click instead of casting at
            // once.
            run.WaitFor("Оттепель: укажи лёд.");
            run.Type("click 900 400");
            // The click is 60 px left and 60 px up of the centre, which gives x ≈ -1.6 and z ≈
            // 1.9.
            Assert.Matches("\"target\":\"thaw\",\"shopId\":\"\",\"actorId\":\"\",\"enabled\":false,\"x\":-1\\.\\d+,\"z\":[12]\\.", run.WaitForLog("\"target\":\"thaw\""));
            run.Type("frames 3", "key e", "move 1191 333", "frames 3", "click 1191 333");
            // 1191,333 lies near the grunt, drawn at 960 + 6 × 38 = 1188 and 460 − 4 × 32 = 332;
            // the roots cast names actor m1 and sends its coordinates 6.0, 4.0, not the cursor's.
            run.WaitForLog("\"target\":\"roots\",\"shopId\":\"\",\"actorId\":\"m1\",\"enabled\":false,\"x\":6.0,\"z\":4.0");
        }

        [Fact]
        public void EscapeShowsTheGameMenuAndReturningGivesPlayBack()
        {
            using var run = InWorld(@"""skills"":[]");
            run.Type("frames 30", "key Escape");
            run.WaitFor("Вернуться в мир");
            run.Type("rclick 1100 400", "frames 3");
            // While the menu is open, the right click sends no move.
            Assert.Empty(run.Sent("move"));
            run.Type("click \"Вернуться в мир\"", "frames 3", "rclick 1100 400");
            run.WaitForLog("\"type\":\"move\"");
            run.WaitGone("Вернуться в мир");
        }

        [Fact]
        public void LearningUsingAnItemAndARefusedCast()
        {
            // One skill point and aura marked learnable, while leap has no canCast.
            using var run = InWorld(@"""points"":1,""skills"":[{""id"":""leap"",""rank"":1},{""id"":""thaw""},{""id"":""roots""},{""id"":""aura"",""canLearn"":true}],""inventory"":[""pman""],""inventoryIds"":[""i7""],""items"":[{""id"":""pman"",""name"":""Зелье маны"",""consumable"":true}]");
            run.Type("click 1538 934", "frames 3", "click 1760 860");
            run.WaitForLog("\"type\":\"mini_learn\",\"queueId\":\"g1\",\"matchId\":\"r1\",\"target\":\"aura\"");
            // The leap the snapshot does not allow is not cast.
            run.Type("frames 3", "key f", "key 1");
            // Key 1 uses the first inventory item, sent as its inventoryIds entry i7.
            run.WaitForLog("\"type\":\"mini_use\",\"queueId\":\"g1\",\"matchId\":\"r1\",\"target\":\"i7\"");
            Assert.Empty(run.Sent("mini_cast"));
        }

        [Fact]
        public void VendorShopBuysWithItsShopIdAndShowsARefusal()
        {
            // The current shop is vendor_2, with both vendors nearby; shopStock and shopErrors
            // hold four entries each, and only the second entry has an error.
            using var run = InWorld(@"""shopId"":""vendor_2"",""nearbyShopIds"":[""vendor_1"",""vendor_2""],""stockShopIds"":[""vendor_1"",""vendor_2""],""shopStock"":[5,5,5,5],""shopErrors"":["""",""Недостаточно золота."","""",""""],""items"":[{""id"":""I002"",""name"":""Маска"",""price"":50},{""id"":""I001"",""name"":""Посох"",""price"":60}]");
            run.Type("click \"Магазин\"");
            run.WaitFor("Ninja Vendor");
            run.Type("click 1538 860");
            // The first item of the open vendor_2 is bought with that shop's id.
            run.WaitForLog("\"type\":\"mini_buy\",\"queueId\":\"g1\",\"matchId\":\"r1\",\"target\":\"I002\",\"shopId\":\"vendor_2\"");
            run.Type("frames 3", "key F1");
            run.WaitGone("Ninja Vendor");
            // After F1 closes the window, this point reopens it on vendor_1, as the next buy's
            // shop id shows.
            run.Type("click 1421 417");
            run.WaitFor("Ninja Vendor");
            run.Type("click 1538 860");
            run.WaitForLog("\"target\":\"I002\",\"shopId\":\"vendor_1\"");
            run.Type("move 1612 860", "frames 3");
            // Hovering over the staff in vendor_1, the first of stockShopIds, shows the second
            // shopErrors entry.
            Assert.Contains("Недостаточно золота.", run.WaitFor("Посох · 60 золота"));
            run.Type("click 1612 860", "frames 10");
            run.WaitFor("Посох");
            // The refused staff sends no request, so only the two mask purchases were sent.
            Assert.Equal(2, run.Sent("mini_buy").Length);
        }
    }
}
