/*
 * End-to-end checks of the personal farm. Each test logs in, enters the farm through the events
 * window with Enter, then clicks map points and command cells. It checks both the frame the client
 * sends and the screen drawn from the next scripted state. Farm builds the shared head of a state
 * line, appended after "farmVisit" or after "type":"state", so the farm states in a test share
 * farm time 1000 and differ only in gold and extra fields. Cell turns a slot number into a command
 * button's point, and LabelAt is used where a button's position depends on the state.
 */
using Xunit;

namespace Obvera.Client.Tests
{
    /// <summary>The personal farm on its placeholder map: entered from the events window, its jobs sent as
    /// farm intents, the server's next scripted state drawn.</summary>
    public class FarmTests
    {
        /// <summary>
        /// Only as much of a PvP state as the events window needs to open and show its PvP tab.
        /// </summary>
        const string Pvp = @"{""type"":""pvp"",""pvp"":{""phase"":""idle"",""now"":1000,""canFight"":true,""leader"":true}}" + "\n";
        /// <summary>
        /// Two plots for sale of the same size, 14.18 apart along x; plot1 costs 120 and plot2 250.
        /// </summary>
        const string Plot1 = @"{""id"":""plot1"",""number"":1,""requiredLevel"":1,""gold"":120,""x"":7.09,""z"":7.09,""size"":11.18}";
        const string Plot2 = @"{""id"":""plot2"",""number"":2,""requiredLevel"":1,""gold"":250,""x"":21.27,""z"":7.09,""size"":11.18}";

        /// <summary>
        /// A shop of six templates, pasted after the gold in Farm so that it lands inside the state
        /// line. Only "field" carries a field number, and the mill turns 2 wheat into flour in 60
        /// seconds.
        /// </summary>
        const string Shop = @",""farmFieldLimit"":6,""farmShop"":[{""id"":""field"",""title"":""Поле"",""level"":1,""gold"":40,""fieldNumber"":1},{""id"":""house"",""title"":""Дом"",""level"":1,""gold"":50,""residents"":5},"
            + @"{""id"":""barn"",""title"":""Амбар"",""level"":1,""gold"":60,""storageCapacity"":20},{""id"":""fountain"",""title"":""Фонтан"",""level"":1,""gold"":30,""decorative"":true},"
            + @"{""id"":""mill"",""title"":""Мельница"",""level"":1,""gold"":80,""production"":{""inputId"":""wheat"",""outputId"":""flour"",""outputTitle"":""Мука"",""inputCount"":2,""seconds"":60,""sellGold"":9}},{""id"":""sand_road"",""title"":""Песчаная дорога"",""level"":1,""gold"":25}]";

        /// <summary>The point of a farm command button (slot 0 is the shop or «Назад»).</summary>
        static string Cell(int slot) => (1129 + 74 * slot) + " 895";

        /// <summary>A farm state line's fields after farmVisit: a layout update at farm time 1000 with this gold (and level).</summary>
        static string Farm(long gold, string more, int level = 1) => @",""farmLayoutUpdated"":true,""farmUtc"":1000,""farmLevel"":" + level + @",""farmGold"":" + gold + more;

        /// <summary>Logs in, enters the farm through the events window and waits for the farm's top strip; the
        /// script's lines run after the farm_enter.</summary>
        static ClientRun Enter(string farm, string script)
        {
            // The PvP state is sent at once, the farm state waits for the client's farm_enter, and
            // the test's own lines follow it.
            var run = new ClientRun(Pvp + "{\"wait\":\"farm_enter\"}\n{\"type\":\"state\",\"farmVisit\":\"visit1\"" + farm + "}\n" + script);
            run.Login();
            run.Type("click \"Ивенты\"");
            run.WaitFor("Режимы PvP");
            run.Type("click \"Войти\"");
            // "Ферма · Ур." is the start of the farm's top strip.
            run.WaitFor("Ферма · Ур.");
            return run;
        }

        [Fact]
        public void WalkStopAndLeaveTheFarm()
        {
            // The leave is answered with an empty farmVisit, which ends the visit.
            using var run = Enter("", "{\"wait\":\"farm_leave\"}\n{\"type\":\"state\",\"farmVisit\":\"\"}\n");
            // Entering is expected to send exactly one farm_enter.
            Assert.Single(run.Sent("farm_enter"));
            run.Type("click 960 300");
            var move = run.WaitForLog("\"type\":\"farm_move\"");
            // Farm frames carry the visit id visit1 in matchId.
            Assert.Contains("\"type\":\"farm_move\",\"matchId\":\"visit1\"", move);
            // Pressing x sends a stop for the same visit.
            run.Type("key x");
            run.WaitForLog("\"type\":\"farm_stop\",\"matchId\":\"visit1\"");
            run.Type("click \"В Странбрад\"");
            run.WaitForLog("\"type\":\"farm_leave\",\"matchId\":\"visit1\"");
            // After the empty visit the world HUD, with its "Ивенты" button, comes back and the
            // farm's strip goes away.
            run.WaitFor("Ивенты");
            run.WaitGone("Ферма · Ур.");
        }

        [Fact]
        public void BuyAPlotFromItsPriceAndNotOneBeyondTheGold()
        {
            // With 150 gold plot1 (120) is affordable; the answer moves it to the owned list and
            // leaves 30 gold.
            using var run = Enter(Farm(150, @",""farmPlots"":[" + Plot1 + "," + Plot2 + "]"),
                "{\"wait\":\"farm_buy\"}\n{\"type\":\"state\"" + Farm(30, @",""farmPlots"":[" + Plot2 + @"],""ownedFarmPlots"":[" + Plot1 + "]") + "}\n");
            // Plots for sale are drawn with their price as a label, so "120" is plot1's button.
            run.WaitFor("label \"120\"");
            run.Type("click \"120\"");
            Assert.Contains("Цена: 120 золотых монет фермы", run.WaitFor("Покупка участка №1"));
            run.Type("frames 3", "click \"Да\"");
            run.WaitForLog("\"type\":\"farm_buy\",\"matchId\":\"visit1\",\"plotId\":\"plot1\"");
            // Once plot1 is owned, its price label is gone.
            run.WaitGone("label \"120\"");
            Assert.Contains("label \"30\"", run.Screen());
            // The gold left does not cover the next plot: its prompt opens with «Да» disabled.
            run.Type("click \"250\"");
            run.WaitFor("Покупка участка №2");
            run.Type("frames 3");
            // 30 gold is below plot2's 250, so the prompt's "Да" is disabled; three frames first
            // let the prompt draw its button.
            Assert.True(ClientRun.Disabled(run.Screen(), "Да"));
            run.Type("click \"Нет\"");
            run.WaitGone("Покупка участка №2");
            // Declining sends nothing, so only the first purchase is logged.
            Assert.Single(run.Sent("farm_buy"));
        }

        /// <summary>
        /// menu and offer are the shop cells clicked in turn; field is the expected field number
        /// (the shop's fieldNumber 1 for "field", 0 otherwise), and turns is 3 only when the wheel
        /// is used.
        /// </summary>
        [Theory]
        [InlineData(2, 1, "house", 0, 3)]
        [InlineData(1, 1, "field", 1, 0)]
        [InlineData(3, 1, "barn", 0, 3)]
        [InlineData(4, 2, "fountain", 0, 3)]
        [InlineData(5, 1, "mill", 0, 3)]
        [InlineData(4, 1, "sand_road", 0, 0)]
        public void BuildFromTheShopMenusOnlyWhereThePlotHasRoom(int menu, int offer, string template, int field, int turns)
        {
            // 1000 gold before and 940 in the answer, with the plot and the shop unchanged.
            using var run = Enter(Farm(1000, Shop + @",""ownedFarmPlots"":[" + Plot1 + "]"),
                "{\"wait\":\"farm_build\"}\n{\"type\":\"state\"" + Farm(940, Shop + @",""ownedFarmPlots"":[" + Plot1 + "]") + "}\n");
            // Cell(0) opens the shop, Cell(menu) a category and Cell(offer) the item; for the
            // "house" row this clicks x 1129, 1277 and 1203 on y 895.
            run.Type("click " + Cell(0), "frames 3", "click " + Cell(menu), "frames 3", "click " + Cell(offer));
            // "ПКМ — отменить" shows that placement mode is on.
            run.WaitFor("ПКМ — отменить");
            // A wheel notch towards the player turns a rotatable building one quarter back (three turns).
            if (turns > 0) run.Type("move 1140 320", "frames 2", "wheel 1");
            // Outside the owned plot and its road ring nothing can be placed: the click asks nothing.
            run.Type("click 1467 320", "frames 5");
            // The click outside the plot must not open the prompt.
            Assert.DoesNotContain("Поставить на выбранное место?", run.Screen());
            // On plot 1 (or the road strip left of it) the prompt asks, and «Да» sends the build.
            run.Type(template == "sand_road" ? "click 977 320" : "click 1140 320");
            run.WaitFor("Поставить на выбранное место?");
            run.Type("frames 3", "click \"Да\"");
            var build = run.WaitForLog("\"type\":\"farm_build\"");
            // bedSlot -1 and amount 0 fill fields that a build does not use.
            Assert.Contains("\"type\":\"farm_build\",\"matchId\":\"visit1\",\"plotId\":\"plot1\",\"templateId\":\"" + template + "\",\"id\":\"\",\"fieldNumber\":" + field + ",\"bedSlot\":-1,\"amount\":0,\"quarterTurns\":" + turns, build);
            // The 940 gold label shows the answering state was drawn before the count of build
            // frames is checked.
            run.WaitFor("label \"940\"");
            Assert.Single(run.Sent("farm_build"));
        }

        [Fact]
        public void PlantHarvestAndSellACrop()
        {
            // One field building, bed1, in slot 4 of plot1, and one seed that costs 5 and sells
            // for 8.
            const string Bed = @",""farmStorageCapacity"":20,""ownedFarmPlots"":[" + Plot1 + @"],""farmBuildings"":[{""plotId"":""plot1"",""templateId"":""field"",""instanceId"":""bed1"",""slot"":4}],""farmSeeds"":[{""id"":""wheat"",""title"":""Пшеница"",""gold"":5,""growthSeconds"":30,""sellGold"":8}]";
            // readyAt 1300 is after farm time 1000, so this plant is still growing.
            const string Growing = @"{""id"":""pl1"",""plotId"":""plot1"",""seedId"":""wheat"",""title"":""Пшеница"",""bedSlot"":4,""seedSlot"":0,""readyAt"":1300}";
            // Planting answers with gold 95 (100 − 5) and a plant pl2 whose readyAt 900 has
            // passed, so it is ripe. Harvesting removes pl2 and stocks 5 wheat. Selling one adds 8
            // for 103 and leaves 4.
            using var run = Enter(Farm(100, Bed + @",""farmPlants"":[" + Growing + "]"),
                "{\"wait\":\"farm_plant\"}\n{\"type\":\"state\"" + Farm(95, Bed + @",""farmPlants"":[" + Growing + @",{""id"":""pl2"",""plotId"":""plot1"",""seedId"":""wheat"",""title"":""Пшеница"",""bedSlot"":4,""seedSlot"":3,""readyAt"":900}]") + "}\n"
                + "{\"wait\":\"farm_harvest\"}\n{\"type\":\"state\"" + Farm(95, Bed + @",""farmPlants"":[" + Growing + @"],""farmStock"":[{""seedId"":""wheat"",""title"":""Пшеница"",""count"":5}]") + "}\n"
                + "{\"wait\":\"farm_sell_crop\"}\n{\"type\":\"state\"" + Farm(103, Bed + @",""farmPlants"":[" + Growing + @"],""farmStock"":[{""seedId"":""wheat"",""title"":""Пшеница"",""count"":4}]") + "}\n");
            // The bed under the growing plant opens the seeds; the first seed plants one.
            run.Type("click 1157 255");
            run.WaitFor("Грядка: 1/4");
            // Cell(1) is the first seed, wheat.
            run.Type("click " + Cell(1));
            // The plant frame names the seed in templateId, the bed instance in id and its slot 4
            // in bedSlot.
            run.WaitForLog("\"type\":\"farm_plant\",\"matchId\":\"visit1\",\"plotId\":\"plot1\",\"templateId\":\"wheat\",\"id\":\"bed1\",\"fieldNumber\":0,\"bedSlot\":4");
            var ripe = ClientRun.LabelAt(run.WaitFor("Собрать"), "Собрать");
            // The click lands 33 and 17 pixels in from the label's top-left corner, inside the
            // button rather than on its edge.
            run.Type("click " + (ripe.x + 33) + " " + (ripe.y + 17));
            // The harvest names only the plant, pl2.
            run.WaitForLog("\"type\":\"farm_harvest\",\"matchId\":\"visit1\",\"plotId\":\"\",\"templateId\":\"\",\"id\":\"pl2\"");
            // The 20 is farmStorageCapacity.
            run.WaitFor("Склад: 1/20");
            run.Type("click \"Склад: 1/20\"");
            run.WaitFor("Склад фермы");
            // The first "Продать" opens the sale of the stock's only stack, showing its price of
            // 8; the second confirms it.
            run.Type("frames 3", "click \"Продать\"");
            run.WaitFor("8 за единицу");
            run.Type("frames 3", "click \"Продать\"");
            // One unit is sold from stack 0.
            run.WaitForLog("\"type\":\"farm_sell_crop\",\"matchId\":\"visit1\",\"plotId\":\"\",\"templateId\":\"wheat\",\"id\":\"\",\"fieldNumber\":0,\"bedSlot\":-1,\"amount\":1,\"quarterTurns\":0,\"stackIndex\":0");
            run.WaitFor("label \"103\"");
        }

        [Fact]
        public void FactoryProducesCollectsUpgradesAndIsDemolished()
        {
            // Mill builds every state of this test: gold 500, farm level 2, four wheat and mill m1
            // on plot1, with the given fields added to the mill.
            string Mill(string fields) => Farm(500, Shop + @",""farmStorageCapacity"":20,""farmStock"":[{""seedId"":""wheat"",""title"":""Пшеница"",""count"":4}],""ownedFarmPlots"":[" + Plot1
                + @"],""farmBuildings"":[{""plotId"":""plot1"",""templateId"":""mill"",""instanceId"":""m1""" + fields + "}]", 2);
            // The answers are one flour whose productAt 900 has passed for produce, a bare mill
            // for collect, rank 2 for upgrade and no buildings for demolish.
            using var run = Enter(Mill(""),
                "{\"wait\":\"farm_produce\"}\n{\"type\":\"state\"" + Mill(@",""outputCount"":1,""outputId"":""flour"",""outputTitle"":""Мука"",""productAt"":900") + "}\n"
                + "{\"wait\":\"farm_collect\"}\n{\"type\":\"state\"" + Mill("") + "}\n"
                + "{\"wait\":\"farm_upgrade\"}\n{\"type\":\"state\"" + Mill(@",""rank"":2") + "}\n"
                + "{\"wait\":\"farm_demolish\"}\n{\"type\":\"state\"" + Farm(500, Shop + @",""farmBuildings"":[]", 2) + "}\n");
            // The tail that every mill frame shares: the visit, the plot and the mill's instance
            // id m1.
            const string Sent = "\",\"matchId\":\"visit1\",\"plotId\":\"plot1\",\"templateId\":\"\",\"id\":\"m1\"";
            run.Type("click 1124 320");
            run.WaitFor("Мельница · ур. 1 · выберите продукцию внизу");
            // Cell(1) starts production while no output is waiting and collects once one is ready,
            // as at the second click.
            run.Type("click " + Cell(1));
            run.WaitForLog("\"type\":\"farm_produce" + Sent);
            run.WaitFor("Мельница · ур. 1 · Мука × 1 · Готово к сбору");
            run.Type("click " + Cell(1));
            run.WaitForLog("\"type\":\"farm_collect" + Sent);
            run.WaitFor("Мельница · ур. 1 · выберите продукцию внизу");
            run.Type("click " + Cell(2));
            // The upgrade also sends amount 1.
            run.WaitForLog("\"type\":\"farm_upgrade" + Sent + ",\"fieldNumber\":0,\"bedSlot\":-1,\"amount\":1");
            run.WaitFor("Мельница · ур. 2 · выберите продукцию внизу");
            run.Type("click " + Cell(3));
            // Demolition asks first; three frames let the prompt draw before "Снести" is clicked.
            run.WaitFor("Снести «Мельница»?");
            run.Type("frames 3", "click \"Снести\"");
            // The demolish frame is expected with bedSlot 0.
            run.WaitForLog("\"type\":\"farm_demolish" + Sent + ",\"fieldNumber\":0,\"bedSlot\":0");
            // With no buildings left, the mill's title disappears.
            run.WaitGone("Мельница · ур. 2");
        }

        [Fact]
        public void WalkToTheWagonStopThenDeliverItsOrder()
        {
            // One order for 2 wheat while 3 are stocked; wagonArrivesAt 900 is before farm time
            // 1000.
            string Wagon(string fields) => Farm(100, @",""farmStorageCapacity"":20,""farmStock"":[{""seedId"":""wheat"",""title"":""Пшеница"",""count"":3}],""farmActivity"":{""firstDeliveryCompleted"":true,""wagonToken"":""w1"",""wagonArrivesAt"":900,"
                + @"""order"":{""title"":""Заказ мельника"",""gold"":50,""experience"":16,""goods"":[{""itemId"":""wheat"",""quantity"":2}]}" + fields + "}");
            // The placeholder's wagon stops at 0.56 of its road, (6.96, -14.18), out of reach of the hero at the origin.
            using var run = Enter(Wagon(""), "{\"wait\":\"farm_move\"}\n{\"type\":\"state\",\"players\":[{\"id\":\"p_hero\",\"name\":\"Hero\",\"x\":6.96,\"z\":-14.18,\"stats\":{\"health\":100,\"maxHealth\":100}}]}\n"
                + "{\"wait\":\"farm_wagon_deliver\"}\n{\"type\":\"state\"" + Wagon(@",""wagonLeftAt"":995,""wagonDueAt"":1600") + "}\n");
            run.Type("click \"Повозка\"");
            Assert.Contains("Пшеница", run.WaitFor("Заказ мельника"));
            // The walk button sends farm_move, and the server answers by placing the hero at the
            // wagon's stop.
            run.Type("frames 3", "click \"Подойти к повозке\"");
            run.WaitForLog("\"type\":\"farm_move\"");
            // x may come out as 6.95 or 6.96 followed by more digits, so the pattern accepts both.
            Assert.Matches("\"type\":\"farm_move\",\"matchId\":\"visit1\".*\"x\":6\\.9[56]\\d*,\"z\":-14\\.18}", run.Sent("farm_move")[0]);
            // With the hero at the stop, the delivery button is expected to appear.
            run.WaitFor("Передать со склада");
            run.Type("click \"Передать со склада\"");
            // The delivery names the wagon token w1.
            run.WaitForLog("\"type\":\"farm_wagon_deliver\",\"matchId\":\"visit1\",\"plotId\":\"\",\"templateId\":\"\",\"id\":\"w1\"");
            // wagonDueAt 1600 minus farm time 1000 leaves 600 seconds, a countdown starting
            // "10:0".
            Assert.Contains("Следующая повозка через 10:0", run.WaitFor("Заказ доставлен"));
        }

        [Fact]
        public void JournalClaimsADailyTaskAndTheLoginReward()
        {
            // Day 9: planting needs 4 (done), harvesting 6; yesterday's claim makes today the streak's third day.
            string Book(int claimed, int lastLogin, int streak) => Farm(100, @",""farmActivity"":{""day"":9,""planted"":4,""harvested"":2,""claimedTasks"":" + claimed
                + @",""lastLoginClaim"":" + lastLogin + @",""loginStreak"":" + streak + "}");
            // The daily claim is answered with claimedTasks 1, and the login reward with
            // lastLoginClaim 9 and streak 3.
            using var run = Enter(Book(0, 8, 2), "{\"wait\":\"farm_daily_claim\"}\n{\"type\":\"state\"" + Book(1, 8, 2) + "}\n"
                + "{\"wait\":\"farm_login_reward\"}\n{\"type\":\"state\"" + Book(1, 9, 3) + "}\n");
            // Cell(1) opens the journal.
            run.Type("click " + Cell(1));
            run.WaitFor("Журнал фермы");
            run.Type("click \"Задания\"");
            var tasks = run.WaitFor("Посадить семена  4 / 4");
            Assert.Contains("Собрать урожай  2 / 6", tasks);
            // Cutting the screen at the harvest row makes Disabled check that row's claim button,
            // whose task stands at 2 of 6.
            Assert.True(ClientRun.Disabled(tasks.Substring(tasks.IndexOf("Собрать урожай", System.StringComparison.Ordinal)), "Получить"));
            // LabelAt over the whole screen finds the first claim label, which belongs to the
            // planting task.
            var claim = ClientRun.LabelAt(tasks, "Получить");
            run.Type("click " + (claim.x + 20) + " " + (claim.y + 10));
            // The claim names the task "plant" and the day 9.
            run.WaitForLog("\"type\":\"farm_daily_claim\",\"matchId\":\"visit1\",\"plotId\":\"\",\"templateId\":\"plant\",\"id\":\"9\"");
            run.WaitFor("Получено");
            run.Type("click \"Ежедневная награда\"");
            run.WaitFor("Награда за вход · день 3");
            // The day-3 reward button is captioned with its 75 coins.
            run.Type("click \"Забрать 75 монет\"");
            // The login reward also carries day 9 in id.
            run.WaitForLog("\"type\":\"farm_login_reward\",\"matchId\":\"visit1\",\"plotId\":\"\",\"templateId\":\"\",\"id\":\"9\"");
            run.WaitFor("Сегодня получено");
        }
    }
}
