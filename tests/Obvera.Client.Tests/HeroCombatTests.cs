/*
 * Hero class, attributes, skills, targets and combat, played through Obvera.exe against the server
 * stand-in. Scripts are written with ' for " . The local hero stands at (0,0); the camera shows it
 * centred, a training dummy at (5,0) at pixel 1123,578, loot at (0,5) at 1123,342 and another player
 * at (0,-5) at 797,550; a scripted wolf at (5,5) is at 1286,450.
 */
using System.Linq;
using Xunit;

namespace Obvera.Client.Tests
{
    /// <summary>
    /// The tests build each server script by joining state, hero and scripted lines. Wait lines
    /// hold the next reply until the client sends a message of that type.
    /// </summary>
    public class HeroCombatTests
    {
        /// <summary>
        /// Settled is the hero label at its resting place once the camera has centred; the others
        /// are the header's click points as "x y" text ready to append to click or rclick.
        /// </summary>
        const string Settled = "label \"Hero\" 860,371", Dummy = "1123 578", Loot = "1123 342", Other = "797 550", Mob = "1286 450";
        /// <summary>
        /// Two classes with two skills each: the knight has the enemy-aimed strike (5 mana, 4
        /// cooldown) and the passive fortitude, and the mage has the ground-aimed fireball (radius
        /// 3, 10 mana) and the self heal (8 mana). Every hero message carries this catalog.
        /// </summary>
        const string Catalog = "'catalog':{'categories':[{'id':'warrior','name':'Воин','damageAttribute':'strength'},{'id':'caster','name':'Маг','damageAttribute':'intellect'}],"
            + "'classes':[{'id':'knight','name':'Рыцарь','description':'Боец.','category':'warrior','skin':'citizen','icon':'knight','skills':['strike','fortitude']},"
            + "{'id':'mage','name':'Чародей','description':'Маг.','category':'caster','skin':'citizen','icon':'mage','skills':['fireball','heal']}],"
            + "'skills':[{'id':'strike','name':'Удар','icon':'strike','kind':'damage','target':'enemy','mana':[5,5,5,5,5],'cooldown':[4,4,4,4,4]},"
            + "{'id':'fortitude','name':'Стойкость','icon':'fortitude','kind':'armor','target':'self','passive':true},"
            + "{'id':'fireball','name':'Огненный шар','icon':'fireball','kind':'damage','target':'ground','radius':3,'mana':[10,10,10,10,10],'cooldown':[6,6,6,6,6]},"
            + "{'id':'heal','name':'Лечение','icon':'heal','kind':'heal','target':'self','mana':[8,8,8,8,8],'cooldown':[5,5,5,5,5]}]}";

        /// <summary>
        /// Every single quote becomes a double quote, so text that itself holds an apostrophe would
        /// be changed too.
        /// </summary>
        static string Q(string json) => json.Replace('\'', '"');

        /// <summary>A state with the local hero, another player, a dummy and loot; fields are added to the state.</summary>
        static string World(int level = 3, int health = 100, int mana = 50, string visible = "'p_other','dummy1','loot1'", string more = "") => Q(
            "{'type':'state','players':[{'id':'p_hero','name':'Hero','skin':'citizen','x':0,'z':0,'respawnIn':5,'stats':{'level':" + level + ",'health':" + health + ",'maxHealth':100,'mana':" + mana + ",'maxMana':50}},"
            + "{'id':'p_other','name':'Other','skin':'citizen','x':0,'z':-5,'stats':{'level':2,'health':80,'maxHealth':100,'mana':10,'maxMana':50}}],"
            + "'targets':[{'id':'dummy1','name':'Чучело','x':5,'z':0,'infiniteHealth':true}],'loot':[{'id':'loot1','name':'Монеты','x':0,'z':5,'gold':7}],"
            + "'visibleIds':[" + visible + "]" + more + "}\n");

        /// <summary>
        /// Builds a hero message at now 1000 with canChange true, progress revision 8 and the
        /// catalog. more goes straight after freePoints, so it must begin with a comma, and skills
        /// is a comma-joined list of skill objects.
        /// </summary>
        static string Hero(string classId = "", bool inCombat = false, int points = 5, double nextChangeAt = 0, string skills = "", string more = "") => Q(
            "{'type':'hero','hero':{'now':1000,'canChange':true,'inCombat':" + (inCombat ? "true" : "false") + ",'freePoints':" + points + more
            + ",'progress':{'classId':'" + classId + "','revision':8,'nextChangeAt':" + nextChangeAt + ",'skills':[" + skills + "]}," + Catalog + "}}\n");

        /// <summary>
        /// Used for one-off lines such as wait directives; World and Hero add their own newline.
        /// </summary>
        static string Line(string json) => Q(json) + "\n";

        [Fact]
        public void TheClassGuideBlocksTheWorldUntilTheListIsOpenedAndAClassIsChosen()
        {
            // The reply to hero_choose is a knight whose next change is 30 × 86400 after now,
            // which the panel must show as 30 days, so these times are in seconds.
            using var run = new ClientRun(script: World() + Hero() + Line("{'wait':'hero_choose'}") + Hero("knight", nextChangeAt: 1000 + 30 * 86400));
            run.Login();
            run.WaitFor("Открыты классы персонажа");
            // The click into the world while the guide is up must not move the hero, which the
            // last assertion checks in the log.
            run.Type("click 900 300", "click \"Персонаж\"");
            run.WaitForLog("\"type\":\"hero_class_list_open\"");
            // Disabled reads the named button's state from the screen dump; choosing is enabled
            // only once the list was opened.
            Assert.False(ClientRun.Disabled(run.WaitFor("Выбрать класс"), "Выбрать класс"));
            run.Type("click \"Выбрать класс\"");
            run.WaitFor("Подтвердить выбор");
            run.Type("click \"Подтвердить выбор\"");
            run.WaitForLog("\"type\":\"hero_choose\",\"classId\":\"knight\"");
            var screen = run.WaitFor("Смена класса через 30 дн.");
            Assert.True(ClientRun.Disabled(screen, "Изменить выбор"));
            Assert.DoesNotContain("\"type\":\"move\"", run.ServerLog);
        }

        [Fact]
        public void PlusOneSpendsAnAttributePointAndPlusFiveWantsFivePoints()
        {
            // Three free points are enough for +1 but not for +5, so +5 is disabled.
            using var run = new ClientRun(script: World() + Hero("mage", points: 3));
            run.Login();
            run.Type("click \"Персонаж\"");
            run.WaitFor("Изменить выбор");
            run.Type("click \"Характеристики\"");
            var screen = run.WaitFor("Вложено: 0");
            Assert.True(ClientRun.Disabled(screen, "+5"));
            // The expected message names intellect, the mage category's damage attribute, with
            // amount 1 and the progress revision 8 as buildRevision; the other fields are empty or
            // zero.
            run.Type("click 1386 515");
            run.WaitForLog("\"type\":\"hero_allocate\",\"classId\":\"\",\"skillId\":\"\",\"attribute\":\"intellect\",\"target\":\"\",\"rank\":0,\"amount\":1,\"buildRevision\":8");
        }

        [Fact]
        public void LearnSendsTheNextRankOfTheInspectedSkill()
        {
            // With 100 gold the 20-gold learn button is enabled, and since no skill is learned yet
            // the message asks for rank 1 of fireball.
            using var run = new ClientRun(script: World() + Line("{'type':'wallet','gold':100}") + Hero("mage"));
            run.Login();
            run.Type("click \"Персонаж\"");
            run.WaitFor("Изменить выбор");
            run.Type("click \"Умения\"");
            Assert.False(ClientRun.Disabled(run.WaitFor("Изучить · 20 зол."), "Изучить · 20 зол."));
            run.Type("click \"Изучить · 20 зол.\"");
            run.WaitForLog("\"type\":\"hero_learn\",\"classId\":\"\",\"skillId\":\"fireball\",\"attribute\":\"\",\"target\":\"\",\"rank\":1");
        }

        /// <summary>
        /// Each row breaks one condition. For attributes the rows have no class, combat, or no free
        /// points; for skills they have level 1, 10 gold against a 20-gold price, or combat.
        /// </summary>
        [Theory]
        [InlineData("", false, 5, 3, 100, "Характеристики", "+1")]
        [InlineData("mage", true, 5, 3, 100, "Характеристики", "+1")]
        [InlineData("mage", false, 0, 3, 100, "Характеристики", "+1")]
        [InlineData("mage", false, 5, 1, 100, "Умения", "Изучить · 20 зол.")]
        [InlineData("mage", false, 5, 3, 10, "Умения", "Изучить · 20 зол.")]
        [InlineData("mage", true, 5, 3, 100, "Умения", "Изучить · 20 зол.")]
        public void SpendingAndLearningAreDisabledWithoutClassPointsLevelGoldOrOutOfCombat(string classId, bool inCombat, int points, int level, int gold, string tab, string button)
        {
            using var run = new ClientRun(script: World(level) + Line("{'type':'wallet','gold':" + gold + "}") + Hero(classId, inCombat, points));
            run.Login();
            run.Type("click \"Персонаж\"");
            run.WaitFor(classId == "" ? "Выбрать класс" : "Изменить выбор");
            // In combat the warning is waited for before the tab is opened.
            if (inCombat) run.WaitFor("Ты в бою. Изменение развития недоступно.");
            run.Type("click \"" + tab + "\"");
            Assert.True(ClientRun.Disabled(run.WaitFor(button), button));
        }

        [Fact]
        public void SkillKeysCastOnlyReadySkillsAndAnAimedSkillCastsOnTheClickedEnemy()
        {
            // Slot 1 lacks mana, slot 2 cools down, slot 3 is passive, slots 4 and Shift+1 hold an aimed strike.
            var bar = "['heal','fireball','fortitude','strike','','','','','','','','','strike','','','','','']";
            // Fireball's readyAt 1030 is past the hero's now of 1000, so it is still cooling, and
            // heal needs 8 mana while the state gives 7.
            var skills = "{'id':'heal','level':1},{'id':'fireball','level':1,'readyAt':1030},{'id':'fortitude','level':1},{'id':'strike','level':1}";
            // The state also carries a fireball area and a projectile event. The hero is mid-cast
            // until 1020, which shows the preparing label and a disabled bar button.
            using var run = new ClientRun(script: World(mana: 7, more: ",'skillAreas':[{'id':'a1','source':'p_hero','skill':'fireball','x':5,'z':0,'expiresAt':2000,'radius':3}],"
                    + "'skillEvents':[{'id':'e1','source':'p_hero','kind':'projectile','skill':'fireball','target':'dummy1','x':5,'z':0,'duration':0.5}]")
                + Hero("mage", skills: skills, more: ",'castEnds':1020,'castSkill':'fireball'")
                + Line("{'type':'inventory_state','inventory':[],'equipment':[],'inventoryRevision':2,'inventoryIntroduced':true,'actionBar':" + bar + "}"));
            run.Login();
            var screen = run.WaitFor("Подготовка выстрела…");
            Assert.Contains("button \"\" 1081,1011 66x66 disabled", screen);
            run.WaitFor(Settled);
            // Keys 1 to 3 cast nothing; Shift+1 holds an enemy-aimed skill, so it starts aiming,
            // and the prompt appears.
            run.Type("key 1", "key 2", "key 3", "key shift+1");
            run.WaitFor("Укажи противника · ЛКМ — применить · ПКМ / Esc — отменить");
            // Escape cancels aiming, and so does the right click below; neither casts.
            run.Type("key Escape", "frames 3");
            Assert.DoesNotContain("Укажи противника", run.Screen());
            run.Type("key 4");
            run.WaitFor("Укажи противника");
            run.Type("rclick 900 300", "frames 3");
            Assert.DoesNotContain("Укажи противника", run.Screen());
            // Only the aimed click on the dummy sends. Single shows that the keys and cancelled
            // aims sent no other skill_cast, and no attack was sent in its place.
            run.Type("key 4", "frames 3", "click " + Dummy);
            var log = run.WaitForLog("\"skillId\":\"strike\",\"attribute\":\"\",\"target\":\"dummy1\"");
            Assert.Single(run.Sent("skill_cast"));
            Assert.DoesNotContain("\"type\":\"attack\"", log);
        }

        [Fact]
        public void ClicksSelectPlayersDummiesAndLootButNotFoggedOnes()
        {
            // The first state leaves p_other out of visibleIds, so clicking its spot only moves
            // the hero. After that move the script sends a state with the player visible, and a
            // second click selects it.
            using var run = new ClientRun(script: World(visible: "'dummy1','loot1'") + Line("{'wait':'move'}") + World());
            run.Login();
            run.WaitFor(Settled);
            run.Type("click " + Dummy);
            // Selecting the dummy opens its panel, which must show its infinite health.
            Assert.Contains("Бесконечное здоровье", run.WaitFor("Тренировочная мишень"));
            run.Type("click " + Loot);
            run.WaitFor("ПКМ — подобрать.");
            run.Type("click " + Other, "frames 5");
            run.WaitForLog("\"type\":\"move\"");
            Assert.DoesNotContain("label \"Игрок\"", run.Screen());
            run.WaitFor("label \"Other\"");
            run.Type("click " + Other);
            Assert.Contains("80 / 100", run.WaitFor("label \"Игрок\""));
        }

        [Fact]
        public void RightClicksAttackAndCombatEventsShowTheHitsUntilXStops()
        {
            // Twenty rounds each wait for a ping, then repeat the same hits at that tick: 37 on
            // the dummy, 45 on the other player, 52 on the wolf, and a miss on the hero.
            using var run = new ClientRun(script: World(visible: "'p_other','dummy1','loot1','wolf1'", more: ",'mobs':[{'id':'wolf1','kind':'wolf','name':'Волк','x':5,'z':5,'health':60,'maxHealth':80}]")
                + Line("{'wait':'attack'}") + Line("{'type':'attack_target','id':'dummy1','name':'Чучело'}")
                + string.Concat(Enumerable.Range(1, 20).Select(tick => Line("{'wait':'ping'}") + Line("{'type':'combat_events','combat':[{'attacker':'p_hero','target':'dummy1','damage':37,'tick':" + tick
                    + "},{'attacker':'p_hero','target':'p_other','damage':45,'tick':" + tick + "},{'attacker':'p_hero','target':'wolf1','damage':52,'tick':" + tick + "},{'attacker':'p_other','target':'p_hero','damage':0,'impactKind':'miss','tick':" + tick + "}]}"))));
            run.Login();
            run.WaitFor(Settled);
            run.Type("click " + Mob);
            // The left click selects the wolf, and its panel shows the 60 / 80 health from the
            // mobs list.
            Assert.Contains("60 / 80", run.WaitFor("label \"Противник\""));
            run.Type("rclick " + Dummy);
            run.WaitFor("Атака: Чучело. X — остановиться.");
            // The hits come again with each ping, as numbers fade within 1.1 s.
            run.WaitFor("label \"37\"");
            run.WaitFor("label \"45\"");
            run.WaitFor("label \"Промах\"");
            run.WaitFor("label \"52\"");
            // Right clicks on the player and the wolf each send an attack for that id. X then
            // sends stopped, and the log still holds the first attack on dummy1.
            run.Type("rclick " + Other);
            run.WaitForLog("{\"type\":\"attack\",\"target\":\"p_other\"}");
            run.Type("rclick " + Mob);
            run.WaitForLog("{\"type\":\"attack\",\"target\":\"wolf1\"}");
            run.Type("key x");
            var log = run.WaitForLog("\"type\":\"stopped\"");
            Assert.Contains("{\"type\":\"attack\",\"target\":\"dummy1\"}", log);
        }

        [Fact]
        public void DeathBlocksInputUntilRespawnPutsTheCameraBack()
        {
            // Pressing X below releases the wait for stop, and the next state drops the hero to 0
            // health. Sending chat then brings respawn at (0,0) and a fresh state.
            using var run = new ClientRun(script: World() + Line("{'wait':'stop'}") + World(health: 0) + Line("{'wait':'chat_send'}") + Line("{'type':'respawn','x':0,'z':0}") + World());
            run.Login();
            run.WaitFor(Settled);
            run.Type("move 900 300", "hold d", "frames 30", "release d", "key x");
            var screen = run.WaitFor("Возрождение у церкви через 5 сек.");
            Assert.Contains("Ты пал в бою", screen);
            // While dead, a world click, a right click on the dummy and chat are tried. Only the
            // chat reaches the server and releases the respawn, and the log must hold no move or
            // attack.
            run.Type("click 900 300", "rclick " + Dummy, "key Return", "frames 3", "type hi", "key Return");
            run.WaitForLog("\"type\":\"respawn\"");
            // After respawn the label is back at the settled point and the death message is gone.
            Assert.DoesNotContain("Ты пал в бою", run.WaitFor(Settled));
            var log = run.ServerLog;
            Assert.DoesNotContain("\"type\":\"move\"", log);
            Assert.DoesNotContain("\"type\":\"attack\"", log);
        }
    }
}
