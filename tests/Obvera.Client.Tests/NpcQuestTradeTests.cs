/*
 * Plays NPC talk, quest offers and tracking, crop gathering, loot pickup and merchant trade
 * against a server script, and checks the rendered screen text and the requests the client logs.
 * Start builds each script from single-quoted JSON lines, and several tests share the fixed state,
 * dialogue, shop and bag fragments. TalkTo finds an NPC's name label and right-clicks the body
 * below it, so it needs Login and the NPC's state line to have run first. The scripts pair
 * scripted server messages with {'wait':…} lines, and each test checks the request sent at that
 * point.
 */
using System.Linq;
using Xunit;

namespace Obvera.Client.Tests
{
    /// <summary>NPCs, dialogue, quests, gathering, loot and merchants, played against scripted server messages.</summary>
    public class NpcQuestTradeTests
    {
        const string Elder = "{'type':'state','npcs':[{'id':'npc_elder','name':'Староста','model':'villager','state':'outside','x':3,'z':3,'canTalk':true}],'visibleIds':['npc_elder']}";
        /// <summary>
        /// Same shape as Elder, but flagged as a merchant; the last test replaces its 'outside'
        /// state with 'home' to send the trader away.
        /// </summary>
        const string Trader = "{'type':'state','npcs':[{'id':'npc_trader','name':'Марта','model':'villager','state':'outside','x':3,'z':3,'canTalk':true,'merchant':true}],'visibleIds':['npc_trader']}";
        const string TraderDialogue = "{'type':'dialogue','npcId':'npc_trader','name':'Марта','message':'Чего желаешь?','merchant':true}";
        const string Bread = "{'id':'bread','name':'Хлеб','description':'Свежий.','icon':'bread','stackable':true,'maxStack':20}";
        /// <summary>
        /// Three offers: bread at 5, which sells back for 2, a sword at 500 and a shield at 50, so
        /// a purse of 100 covers only the bread and the shield by price.
        /// </summary>
        const string Shop = "'shop':[{'item':" + Bread + ",'buyPrice':5,'sellPrice':2},{'item':{'id':'sword','name':'Меч','icon':'sword'},'buyPrice':500},{'item':{'id':'shield','name':'Щит','icon':'shield'},'buyPrice':50}]";
        /// <summary>
        /// Two backpack items, and only the pelt in slot 1 has a sellPrice (7), which the sale in
        /// the merchant test depends on.
        /// </summary>
        const string Bag = "'inventory':[{'instanceId':'i1','slot':0,'item':{'id':'stone','name':'Камень','icon':'stone'}},{'instanceId':'i2','slot':1,'item':{'id':'pelt','name':'Шкура','icon':'pelt'},'sellPrice':7}]";

        /// <summary>
        /// Joins the lines with newlines, ends with one more, and turns every single quote into a
        /// double quote, so scripted text cannot contain an apostrophe.
        /// </summary>
        static ClientRun Start(params string[] lines) => new ClientRun(script: string.Join("\n", lines).Replace('\'', '"') + "\n");

        /// <summary>Right-clicks the NPC's body, below its name label in the world.</summary>
        static void TalkTo(ClientRun run, string name)
        {
            run.WaitFor("label \"" + name + "\"");
            // The camera settles on the hero after entering: the label is read once it stays put.
            (int x, int y) label = (-1, -1), last;
            // Repeats 10-frame steps until two reads in a row agree and neither is (-1, -1), the
            // starting value, so a label that is still moving or not yet found is never clicked.
            do { last = label; run.Type("frames 10"); label = ClientRun.LabelAt(run.Screen(), name); }
            while (last != label || label == (-1, -1));
            // The body is taken to be 100 pixels right of and 60 pixels below the label's reported
            // point.
            run.Type("rclick " + (label.x + 100) + " " + (label.y + 60));
        }

        [Fact]
        public void RightClickOnAnNpcTalksAndFarewellClosesTheDialogue()
        {
            using var run = Start(Elder, "{'wait':'talk'}", "{'type':'dialogue','npcId':'npc_elder','name':'Староста','message':'Здравствуй, путник.'}");
            run.Login();
            TalkTo(run, "Староста");
            // Talking sends the NPC id as target, with an empty questId.
            run.WaitForLog("{\"type\":\"talk\",\"questId\":\"\",\"target\":\"npc_elder\"");
            // The screen that carries the scripted greeting must also carry a farewell line that
            // the script never sends.
            Assert.Contains("Пусть твой путь будет спокойным.", run.WaitFor("Здравствуй, путник."));
            run.Type("click \"До встречи\"");
            run.WaitForLog("\"type\":\"dialogue_close\"");
            run.WaitGone("Здравствуй, путник.");
        }

        [Fact]
        public void QuestIsAcceptedTrackedAndTurnedIn()
        {
            // One set of title, description and reward fields, reused for the accept offer, the
            // tracked entry and the complete offer.
            const string offer = "'title':'Первое поручение','description':'Собери урожай.','rewardExperience':10,'rewardGold':5";
            using var run = Start(Elder, "{'wait':'talk'}",
                "{'type':'dialogue','npcId':'npc_elder','name':'Староста','message':'Здравствуй.','offers':[{'id':'q_first','action':'accept'," + offer + "}]}",
                "{'wait':'quest_accept'}",
                "{'type':'quests','trackedId':'q_first','quests':[{'id':'q_first','tracked':true," + offer + ",'objectives':[{'id':'o','text':'Собрать урожай','type':'gather','required':1}]}]}",
                "{'type':'dialogue_close'}", "{'wait':'talk'}",
                "{'type':'dialogue','npcId':'npc_elder','name':'Староста','message':'Ну как?','offers':[{'id':'q_first','action':'complete'," + offer + "}]}",
                "{'wait':'quest_complete'}", "{'type':'quest_completed','id':'q_first'}",
                "{'type':'quests','quests':[{'id':'q_first','title':'Первое поручение','completed':true}]}", "{'type':'dialogue_close'}");
            run.Login();
            TalkTo(run, "Староста");
            // The reward line is built from rewardExperience 10 and rewardGold 5, joined by ' · '.
            Assert.Contains("Награда: 10 опыта · 5 золота", run.WaitFor("Принять задание"));
            run.Type("click \"Принять задание\"");
            run.WaitForLog("{\"type\":\"quest_accept\",\"questId\":\"q_first\",\"target\":\"npc_elder\"");
            // Once the quests message arrives, the tracker shows the objective as progress /
            // required, 0 / 1 here because no progress is sent, and the accept button is gone.
            Assert.DoesNotContain("Принять задание", run.WaitFor("Собрать урожай: 0 / 1"));
            TalkTo(run, "Староста");
            run.WaitFor("Получить награду");
            run.Type("click \"Получить награду\"");
            run.WaitForLog("{\"type\":\"quest_complete\",\"questId\":\"q_first\",\"target\":\"npc_elder\"");
            // The last quests list marks q_first completed, and its title leaves the screen.
            run.WaitGone("Первое поручение");
        }

        [Fact]
        public void TutorialJournalStaysOpenUntilTrackedThenShowsTheRoute()
        {
            // requireTracking keeps the journal from closing until the quest is tracked.
            const string quest = "'id':'q_walk','title':'Дорога в город','description':'Дойди до старосты.','requireTracking':true";
            using var run = Start("{'type':'quests','quests':[{" + quest + ",'objectives':[{'id':'w','text':'Дойти до старосты','type':'reach','required':1}]}]}",
                "{'wait':'quest_track'}",
                "{'type':'quests','trackedId':'q_walk','quests':[{" + quest + ",'trackingDone':true,'tracked':true,'objectives':[{'id':'w','text':'Дойти до старосты','type':'reach','required':1}]}]}",
                "{'type':'quest_route','trackedId':'q_walk','route':[{'x':5,'z':5},{'x':10,'z':8}],'routeMessage':'Иди по стрелке к площади'}");
            run.Login();
            run.WaitFor("Нажми «Отслеживать», затем закрой журнал, чтобы идти.");
            // The point that later closes the journal has no effect yet: five frames on, the
            // welcome text is still shown.
            run.Type("click 1419 254", "frames 5");
            Assert.Contains("Добро пожаловать!", run.Screen());
            run.Type("click \"Отслеживать\"");
            run.WaitForLog("{\"type\":\"quest_track\",\"questId\":\"q_walk\"");
            // After tracking, the route message's text appears inside the journal, which is still
            // open.
            Assert.Contains("Журнал заданий", run.WaitFor("Иди по стрелке к площади"));
            run.Type("click 1419 254");
            run.WaitGone("Журнал заданий");
            // With the journal closed, the tracked objective shows 0 / 1.
            Assert.Contains("Дойти до старосты: 0 / 1", run.Screen());
            run.Type("click \"Задания\"");
            // Reopening the journal through the quests button offers to untrack the tracked quest.
            Assert.Contains("Не отслеживать", run.WaitFor("Журнал заданий"));
        }

        [Fact]
        public void QuestCropIsGatheredAndOwnLootPickedUpButForeignLootMarked()
        {
            // availableCrops names crop_1 as gatherable for the tracked quest, and only gold_1 has
            // canTake.
            using var run = Start("{'type':'fog','fog':'//8=','fogWidth':4,'fogHeight':4,'fogLeft':-40,'fogBottom':-40,'fogSpacing':20}",
                "{'type':'quests','trackedId':'q_wheat','availableCrops':['crop_1'],'quests':[{'id':'q_wheat','title':'Урожай','tracked':true,'objectives':[{'id':'g','text':'Собрать пшеницу','type':'gather','required':1}]}]}",
                "{'type':'state','loot':[{'id':'gold_1','x':-4,'z':2,'gold':35,'canTake':true},{'id':'gold_2','x':4,'z':-3,'gold':12}],'visibleIds':['gold_1','gold_2']}",
                "{'wait':'quest_gather'}",
                "{'type':'quests','trackedId':'q_wheat','quests':[{'id':'q_wheat','title':'Урожай','tracked':true,'ready':true,'objectives':[]}]}",
                "{'wait':'loot'}", "{'type':'loot_collected','id':'gold_1'}",
                "{'type':'state','loot':[{'id':'gold_2','x':4,'z':-3,'gold':12}],'visibleIds':['gold_2']}");
            run.Login();
            // gold_2 lacks canTake, so its label adds the foreign-loot marker, while gold_1 shows
            // only its amount.
            var screen = run.WaitFor("12 золота · чужая добыча");
            Assert.Contains("label \"35 золота\"", screen);
            // The camera follows the hero at the origin: the scene's crop_1 (-8, 0, 6) is drawn here.
            run.Type("frames 20", "rclick 895 128");
            // Gathering sends the crop id as target, with an empty questId.
            run.WaitForLog("{\"type\":\"quest_gather\",\"questId\":\"\",\"target\":\"crop_1\"");
            // A ready quest with no objectives left asks the player to return for the reward.
            run.WaitFor("Вернись к жителю за наградой");
            var label = ClientRun.LabelAt(run.Screen(), "35 золота");
            // The coin is right-clicked 85 pixels right of and 20 pixels below its label's point.
            run.Type("rclick " + (label.x + 85) + " " + (label.y + 20));
            run.WaitForLog("{\"type\":\"loot\",\"questId\":\"\",\"target\":\"gold_1\"");
            // loot_collected, followed by a state without gold_1, removes its label.
            run.WaitGone("35 золота");
        }

        [Fact]
        public void MerchantSellsAndBuysAndTheRefusalIsShown()
        {
            using var run = Start(Trader, "{'wait':'talk'}", TraderDialogue, "{'wait':'trade_open'}",
                "{'type':'trade','id':'t1','npcId':'npc_trader','name':'Лавка Марты','quote':'q1','gold':100," + Shop + "," + Bag + "}",
                "{'wait':'trade_buy'}", "{'type':'trade_done','id':'t1'}", "{'type':'wallet','gold':95}",
                "{'type':'trade','id':'t1','npcId':'npc_trader','name':'Лавка Марты','quote':'q2','gold':95," + Shop + "," + Bag + "}",
                "{'wait':'trade_sell'}", "{'type':'trade_rejected','id':'t1','quote':'q2','message':'Торговец не берёт этот товар.'}",
                "{'wait':'trade_close'}", "{'type':'trade_closed','id':'t1'}");
            run.Login();
            TalkTo(run, "Марта");
            run.WaitFor("Торговать");
            run.Type("click \"Торговать\"");
            run.WaitForLog("{\"type\":\"trade_open\",\"questId\":\"\",\"target\":\"npc_trader\"");
            // The gold of 100 from the trade message is shown once the shop window opens.
            Assert.Contains("Золото: 100", run.WaitFor("Лавка Марты"));
            run.Type("click \"Хлеб\"", "frames 5", "click \"Купить · 5\"");
            // The buy request repeats the trade's quote q1 and tradeId t1, along with the item id.
            run.WaitForLog("{\"type\":\"trade_buy\",\"target\":\"npc_trader\",\"tradeId\":\"t1\",\"quote\":\"q1\",\"itemId\":\"bread\"");
            run.WaitFor("Золото: 95");
            // After wallet 95, the server sends a new trade with quote q2; the pelt is then
            // selected, and its button shows its sellPrice of 7.
            run.Type("click 1118 364", "frames 5", "click \"Продать · 7\"");
            // The sale carries quote q2, the pelt's item id and its instanceId i2.
            run.WaitForLog("{\"type\":\"trade_sell\",\"target\":\"npc_trader\",\"tradeId\":\"t1\",\"quote\":\"q2\",\"itemId\":\"pelt\",\"instanceId\":\"i2\"");
            // The refusal message appears while the shop window stays open.
            Assert.Contains("Лавка Марты", run.WaitFor("Торговец не берёт этот товар."));
            run.Type("click \"Закрыть\"");
            run.WaitGone("Лавка Марты");
        }

        [Fact]
        public void MerchantRefusesWithoutGoldSpaceOrPriceRunsOneRequestAndLeavesForHome()
        {
            // Twenty occupied slots: slot 0 holds 3 bread with a maxStack of 20, and slots 1 to 19
            // hold one stone each, so only bread still has room.
            string full = string.Join(",", Enumerable.Range(0, 20).Select(i => i == 0
                ? "{'instanceId':'b0','slot':0,'count':3,'item':" + Bread + "}" : "{'instanceId':'s" + i + "','slot':" + i + ",'item':{'id':'stone','name':'Камень','icon':'stone'}}"));
            using var run = Start(Trader, "{'type':'inventory_state','inventoryRevision':2,'inventoryIntroduced':true,'inventory':[" + full + "]}", "{'wait':'talk'}", TraderDialogue, "{'wait':'trade_open'}",
                "{'type':'trade','id':'t1','npcId':'npc_trader','name':'Лавка Марты','quote':'q1','gold':100," + Shop + "," + Bag + "}",
                "{'wait':'trade_buy'}", "{'wait':'ping'}", "{'wait':'ping'}",
                Trader.Replace("'outside'", "'home'"));
            run.Login();
            TalkTo(run, "Марта");
            run.WaitFor("Торговать");
            run.Type("click \"Торговать\"");
            run.WaitFor("Лавка Марты");
            run.Type("click \"Меч\"", "frames 5");
            // The sword at 500 costs more than the 100 gold, so its buy button is disabled.
            Assert.Contains("label \"Купить · 500\" 505,805 270x42 disabled", run.Screen());
            run.Type("click \"Щит\"", "frames 5");
            // The shield at 50 is affordable, but its button is disabled because the full bag has
            // no slot for it.
            Assert.Contains("label \"Купить · 50\" 505,805 270x42 disabled", run.Screen());
            run.Type("click 1036 364", "frames 5");
            // The item in this backpack cell has no sellPrice, so selling offers 0 and is
            // disabled.
            Assert.Contains("label \"Продать · 0\" 825,805 270x42 disabled", run.Screen());
            // Two quick buy clicks on bread, which can still stack into slot 0.
            run.Type("click \"Хлеб\"", "frames 5", "click \"Купить · 5\"", "frames 5", "click \"Купить · 5\"");
            var screen = run.WaitFor("Закрыть · сохранение…");
            // While the first buy is unanswered, the close button reads as saving and the buy
            // button is disabled.
            Assert.Contains("label \"Купить · 5\" 505,805 270x42 disabled", screen);
            // The script waits for the buy and two pings, then moves the trader home, which brings
            // this message and a trade_close request.
            run.WaitFor("Торговец отправился домой. Вернись утром.");
            run.WaitForLog("\"type\":\"trade_close\"");
            // The two clicks produced exactly one trade_buy.
            Assert.Single(run.Sent("trade_buy"));
        }
    }
}
