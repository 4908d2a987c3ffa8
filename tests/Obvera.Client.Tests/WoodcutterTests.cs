/*
 * Plays the sawmill woodcutting job against a scripted server and checks what the client shows and
 * sends. A script is a run of JSON lines holding the messages the client receives, and a
 * {"wait":...} line stands before each reply the test expects only after the client has sent a
 * message of that type. Work builds the job's state line and Fog opens the map for tree targeting.
 * WaitUntilStill reads the server log so that clicks given as screen pixels come only after the
 * hero and camera have stopped.
 */
using System;
using System.Threading;
using Xunit;

namespace Obvera.Client.Tests
{
    public class WoodcutterTests
    {
        /// <summary>One fog cell over the whole map, seen now: trees are picked only where the fog is lifted.</summary>
        const string Fog = "{\"type\":\"fog\",\"fogWidth\":1,\"fogHeight\":1,\"fog\":\"AQ==\",\"fogLeft\":-100,\"fogBottom\":-100,\"fogSpacing\":200}\n";

        /// <summary>A state line carrying the sawmill job (id "" while no work runs) and its extra fields.</summary>
        static string Work(string id, bool inZone, int wood, string more = "", bool day = true) =>
            "{\"type\":\"state\"" + more + ",\"profession\":{\"id\":\"" + id + "\",\"name\":\"Лесоруб\",\"offerStation\":\"sawmill\",\"dayAvailable\":" + (day ? "true" : "false")
            + ",\"bundleSize\":10,\"bundleGold\":5,\"capacity\":20,\"woodPerHit\":2,\"inZone\":" + (inZone ? "true" : "false") + ",\"wood\":" + wood + "}}\n";

        /// <summary>Waits until the hero, sent walking, has stopped and the camera has caught up.</summary>
        static void WaitUntilStill(ClientRun run)
        {
            var until = DateTime.UtcNow.AddSeconds(20);
            while (true)
            {
                var log = run.ServerLog;
                // The search starts at the last move_target, so a stop from an earlier walk is not
                // taken for this one; with no move_target yet, LastIndexOf gives -1 and Math.Max
                // starts the search at 0.
                int moving = log.IndexOf("\"moving\":true", Math.Max(0, log.LastIndexOf("move_target", StringComparison.Ordinal)), StringComparison.Ordinal);
                if (moving >= 0 && log.IndexOf("\"moving\":false", moving, StringComparison.Ordinal) >= 0) break;
                if (DateTime.UtcNow > until) throw new TimeoutException("the hero did not stop");
                Thread.Sleep(50);
            }
            // The extra frames let the camera finish following before the caller clicks screen
            // coordinates.
            run.Type("frames 60");
        }

        [Fact]
        public void WorkRunsFromThePromptToDeliveryAndEnd()
        {
            // The script follows one shift: nothing learned and outside the zone, inside it after
            // the first move, then the job started. A harvest of tree_1 leaves 10 wood outside the
            // zone, the next move brings the hero back inside, delivery leaves 0 wood, and at the
            // end there is no job and woodcutter is learned at level 1 with one bundle.
            using var run = new ClientRun(script: Fog + Work("", false, 0, ",\"learnedProfessions\":[]")
                + "{\"wait\":\"move\"}\n" + Work("", true, 0)
                + "{\"wait\":\"profession_start\"}\n" + Work("woodcutter", true, 0)
                + "{\"wait\":\"harvest\"}\n{\"type\":\"harvest_target\",\"id\":\"tree_1\"}\n" + Work("woodcutter", false, 10, ",\"harvesting\":true,\"harvestFraction\":0.5")
                + "{\"wait\":\"move\"}\n" + Work("woodcutter", true, 10, ",\"harvesting\":false")
                + "{\"wait\":\"profession_deliver\"}\n" + Work("woodcutter", true, 0)
                + "{\"wait\":\"profession_end\"}\n{\"type\":\"state\",\"profession\":null,\"learnedProfessions\":[{\"id\":\"woodcutter\",\"name\":\"Лесоруб\",\"level\":1,\"maxLevel\":10,\"bundles\":1,\"bundlesForNextLevel\":5,\"woodPerHit\":2,\"bundleSize\":10,\"bundleGold\":5}]}\n");
            Assert.DoesNotContain("Хотите начать работать?", run.Login());
            // The hero stands at the origin; once the view has settled, the sawmill's zone lies left of it.
            run.Type("frames 90", "click 699 460");
            run.WaitFor("Хотите начать работать?");
            run.Type("click \"Начать работу\"");
            run.WaitForLog("{\"type\":\"profession_start\",\"questId\":\"\",\"target\":\"\",\"station\":\"sawmill\"}");
            // Inside the zone without a full bundle there is nothing to deliver.
            Assert.DoesNotContain("Сдать", run.WaitFor("Древесина 0 / 20"));
            WaitUntilStill(run);
            // From the hero's stop at (-4, -4), the tree at (12, 4) is right of it on the screen.
            run.Type("rclick 1742 650");
            run.WaitForLog("{\"type\":\"harvest\",\"questId\":\"\",\"target\":\"tree_1\"");
            var screen = run.WaitFor("Древесина 10 / 20");
            // A full bundle outside the zone is not delivered either.
            Assert.Contains("Вернись в красный круг лесопилки.", screen);
            Assert.Contains("label \"Сбор\"", screen);
            Assert.DoesNotContain("Сдать", screen);
            // Walking back toward the hero's start sends the second move, whose reply puts the
            // hero in the zone with 10 wood, so the delivery button appears.
            run.Type("click 830 460");
            run.WaitFor("Сдать 10 древесины · +5 монеты");
            run.Type("click \"Сдать 10 древесины · +5 монеты\"");
            run.WaitForLog("{\"type\":\"profession_deliver\",\"questId\":\"\",\"target\":\"\",\"station\":\"sawmill\"}");
            run.WaitFor("Древесина 0 / 20");
            run.Type("click \"Завершить работу\"");
            run.WaitForLog("\"type\":\"profession_end\"");
            run.Type("click \"Профессии\"");
            screen = run.WaitFor("Освоено · 1");
            Assert.Contains("Уровень 1 / 10", screen);
            // Five bundles are needed for level 2 and one has been delivered, leaving 4; the
            // screen dump writes the line break as \n.
            Assert.Contains("Сдано связок: 1\\nСвязок до уровня 2: 4", screen);
            Assert.DoesNotContain("Древесина", screen);
        }

        [Fact]
        public void PromptComesByDayOncePerEntryIntoTheZone()
        {
            // Each key x answers a stop. At night in the zone only a notice comes, and by day the
            // prompt appears. A further stop still inside the zone brings no new entry and so no
            // prompt, while leaving and then re-entering the zone brings the prompt back.
            using var run = new ClientRun(script: "{\"wait\":\"stop\"}\n" + Work("", true, 0, day: false) + "{\"type\":\"notice\",\"message\":\"Ночная смена закрыта\"}\n"
                + "{\"wait\":\"stop\"}\n" + Work("", true, 0)
                + "{\"wait\":\"stop\"}\n{\"type\":\"notice\",\"message\":\"Всё ещё в зоне\"}\n"
                + "{\"wait\":\"stop\"}\n" + Work("", false, 0) + Work("", true, 0));
            run.Login();
            run.Type("move 1500 300", "key x");
            Assert.DoesNotContain("Хотите начать работать?", run.WaitFor("Ночная смена закрыта"));
            run.Type("key x");
            run.WaitFor("Хотите начать работать?");
            run.Type("click \"Не сейчас\"");
            Thread.Sleep(600);
            run.Type("key x");
            Assert.DoesNotContain("Хотите начать работать?", run.WaitFor("Всё ещё в зоне"));
            run.Type("key x");
            run.WaitFor("Хотите начать работать?");
        }

        [Fact]
        public void DeliveryWhileTheLastIsSavingIsNotSent()
        {
            using var run = new ClientRun(script: "{\"type\":\"state\",\"profession\":{\"id\":\"woodcutter\",\"name\":\"Лесоруб\",\"offerStation\":\"sawmill\",\"dayAvailable\":true,\"bundleSize\":10,\"bundleGold\":5,\"capacity\":20,\"inZone\":true,\"wood\":10,\"busy\":true}}\n");
            run.Login();
            var screen = run.WaitFor("Сохраняем сдачу древесины…");
            // The busy flag keeps the delivery button drawn but disabled while the previous
            // delivery is being saved.
            Assert.Contains("Сдать 10 древесины · +5 монеты\" 770,189 380x34 disabled", screen);
            run.Type("click \"Сдать 10 древесины · +5 монеты\"", "key x");
            // The key press adds a later log entry to wait on; once it is logged, a delivery sent
            // by the earlier click would already be logged too.
            Assert.DoesNotContain("profession_deliver", run.WaitForLog("\"type\":\"stopped\""));
        }
    }
}
