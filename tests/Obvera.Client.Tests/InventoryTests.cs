/*
 * Checks the equipment window, backpack, action bar and loot chests by driving the client and
 * reading what it sends. Helpers build inventory_state messages from item objects and turn cell
 * indices into screen points, so tests name cells rather than pixels. Each test logs in with a
 * script, acts with clicks, drags and keys, then checks the screen dump and the messages of one
 * type. Single and Empty on those messages prove that refused actions sent nothing.
 */
using System.Linq;
using Xunit;

namespace Obvera.Client.Tests
{
    /// <summary>Equipment and backpack, stack split, action bar and loot chests, through Obvera.exe and the server stand-in.</summary>
    public class InventoryTests
    {
        // Screen points of the 1920x1080 layout: the HUD's backpack button, bag and worn cells of the
        // equipment window, and action-bar cells (0–5 bottom row).
        const string BackpackButton = "1573 895";
        /// <summary>
        /// There are five columns 60 apart and rows 65 apart, so cell 7 is column 2, row 1, at 1431
        /// 398.
        /// </summary>
        static string Bag(int i) => $"{1311 + i % 5 * 60} {333 + i / 5 * 65}";
        /// <summary>
        /// Indices 0 to 4 are the left column at x 735 and 5 to 9 the right at 1185, rows 80 apart:
        /// Worn(6) is 1185 403 and Worn(7) 1185 483.
        /// </summary>
        static string Worn(int i) => $"{(i < 5 ? 735 : 1185)} {323 + i % 5 * 80}";
        /// <summary>
        /// Six cells to a row, 71 apart, and each next row 71 higher: Action(4) is 1399 1045 and
        /// Action(7) 1186 974.
        /// </summary>
        static string Action(int i) => $"{1115 + i % 6 * 71} {1045 - i / 6 * 71}";

        /// <summary>
        /// The item id also serves as instance id and icon, and stackable is true only when count
        /// is over 1.
        /// </summary>
        static string Item(string id, int slot, string name, long count = 1, string type = "", int level = 1) =>
            $"{{\"instanceId\":\"{id}\",\"slot\":{slot},\"count\":{count},\"item\":{{\"id\":\"{id}\",\"name\":\"{name}\",\"icon\":\"{id}\",\"equipmentType\":\"{type}\",\"requiredLevel\":{level},\"stackable\":{(count > 1 ? "true" : "false")}}}}}";
        /// <summary>
        /// The bar always has 18 entries, all empty except index 2, which gets bar (empty by
        /// default).
        /// </summary>
        static string InventoryState(string[] bag, string[] worn = null, string bar = "") =>
            "{\"type\":\"inventory_state\",\"inventoryRevision\":2,\"inventoryIntroduced\":true,\"inventory\":[" + string.Join(",", bag) +
            "],\"equipment\":[" + string.Join(",", worn ?? new string[0]) + "],\"actionBar\":[" +
            string.Join(",", Enumerable.Range(0, 18).Select(i => i == 2 ? "\"" + bar + "\"" : "\"\"")) + "]}\n";
        /// <summary>
        /// Two rings worn in slots 6 and 7, so a third ring needs a choice and removal needs a free
        /// cell.
        /// </summary>
        static readonly string[] Rings = { Item("ringA", 6, "Кольцо А", type: "ring"), Item("ringB", 7, "Кольцо Б", type: "ring") };

        [Fact]
        public void BackpackEquipsRemovesMovesSortsAndSendsTheLatestRevision()
        {
            // After the client's inv_sort the script sends revision 7, which the last equip must
            // carry.
            using var run = new ClientRun(InventoryState(new[] { Item("helm1", 0, "Шлем", type: "head"), Item("ring1", 1, "Медное кольцо", type: "ring"),
                Item("pot1", 2, "Зелье", 5) }, Rings) + "{\"wait\":\"inv_sort\"}\n{\"type\":\"inventory_revision\",\"inventoryRevision\":7}\n");
            run.Login();
            run.WaitForLog("\"type\":\"inv_hint\"");
            run.Type("click " + BackpackButton);
            run.WaitFor("Занято ячеек: 3 / 20");
            run.Type("rclick " + Bag(0));
            run.WaitForLog("\"type\":\"inv_equip\",\"instanceId\":\"helm1\"");
            // Right-clicking the helmet sends one equip into slot 0.
            Assert.EndsWith("\"slot\":0}}", Assert.Single(run.Sent("inv_equip")));
            run.Type("rclick " + Worn(6));
            run.WaitForLog("\"type\":\"inv_remove\",\"instanceId\":\"ringA\"");
            // The first drag moves the 5 potions from cell 2 to cell 7, and the second equips the
            // copper ring onto worn cell 7. The third takes worn cell 7 back to bag cell 9. The
            // frames between drags let each one finish.
            run.Type("drag " + Bag(2) + " " + Bag(7), "frames 3", "drag " + Bag(1) + " " + Worn(7), "frames 3", "drag " + Worn(7) + " " + Bag(9), "frames 3", "click \"Сортировка\"");
            run.WaitForLog("\"type\":\"inv_sort\"");
            Assert.Contains("\"count\":5,\"slot\":7}", Assert.Single(run.Sent("inv_move")));
            Assert.Contains(run.Sent("inv_equip"), l => l.Contains("ring1") && l.EndsWith("\"slot\":7}}"));
            Assert.EndsWith("\"slot\":9}}", run.Sent("inv_remove").Last());
            run.WaitForLog("\"type\":\"inventory_revision\"");
            run.Type("frames 10", "click " + Bag(1));
            run.WaitFor("Надеть · Палец I");
            run.Type("click \"Надеть · Палец I\"");
            // Equipping through the panel into slot 6 must carry revision 7 from the latest
            // revision message.
            run.WaitForLog("\"inventoryRevision\":7,\"count\":0,\"slot\":6}");
        }

        [Fact]
        public void QuickEquipRefusalsShowTheirMessagesAndSendNothing()
        {
            // The bag fills all 20 cells with a level-5 ring, a ring and 18 potion stacks, so
            // removal finds no free cell.
            var bag = new[] { Item("ring5", 0, "Кольцо силы", type: "ring", level: 5), Item("ring1", 1, "Медное кольцо", type: "ring") }
                .Concat(Enumerable.Range(2, 18).Select(i => Item("pot" + i, i, "Зелье", 2))).ToArray();
            using var run = new ClientRun(InventoryState(bag, Rings));
            run.Login();
            run.Type("key b");
            run.WaitFor("Занято ячеек: 20 / 20");
            run.Type("rclick " + Bag(0));
            // Each refusal shows its own message: the level is too low, two rings are worn so a
            // choice is needed, and there is no free cell to remove into.
            run.WaitFor("Требуется уровень 5.");
            run.Type("rclick " + Bag(1));
            run.WaitFor("Выбери ниже, какую надетую вещь заменить.");
            run.Type("rclick " + Worn(6));
            run.WaitFor("Для снятия нужна свободная ячейка.");
            run.Type("click \"Сортировка\"");
            run.WaitForLog("\"type\":\"inv_sort\"");
            // The sort goes out, so input still works, but no equip or remove was sent.
            Assert.Empty(run.Sent("inv_equip").Concat(run.Sent("inv_remove")));
        }

        /// <summary>Also the window kit's test, through the split window: its field takes typed text up to its maximum,
        /// its disabled button sends nothing, the enabled one sends the move, and its close box closes it.</summary>
        [Fact]
        public void AltDragOntoAnEmptyCellSplitsOnlyAWholeAmountFromOneToTheCount()
        {
            using var run = new ClientRun(InventoryState(new[] { Item("pot1", 0, "Зелье", 5) }));
            run.Login();
            run.Type("key b", "frames 5", "hold alt", "drag " + Bag(0) + " " + Bag(1), "release alt");
            Assert.Contains("field \"5\"", run.WaitFor("Разделить стопку"));
            // After the 5 already in the field only 17 digits fit, which caps the field at 18
            // characters.
            run.Type("click 960 485", "type 12345678901234567890");
            run.WaitFor("field \"512345678901234567\"");
            run.Type(Enumerable.Repeat("key Backspace", 18).ToArray());
            // 6 exceeds the stack, 0 is below one, and 3a is not a whole number. Each leaves the
            // button disabled, and the click sends nothing, as Single confirms below.
            foreach (var amount in new[] { "6", "0", "3a" })
            {
                run.Type("key Backspace", "key Backspace", "type " + amount);
                Assert.True(ClientRun.Disabled(run.WaitFor("field \"" + amount + "\""), "Перенести"));
                run.Type("click \"Перенести\"");
            }
            run.Type("key Backspace", "key Backspace", "type 3", "frames 3", "click \"Перенести\"");
            // Three of the five potions go to slot 1 in one move.
            Assert.Contains("\"instanceId\":\"pot1\"", run.WaitForLog("\"count\":3,\"slot\":1}"));
            Assert.Single(run.Sent("inv_move"));
            run.Type("frames 5", "hold alt", "drag " + Bag(0) + " " + Bag(2), "release alt");
            run.WaitFor("Разделить стопку");
            // The × closes the second split window and leaves the equipment window open.
            run.Type("click \"×\"");
            run.WaitGone("Разделить стопку");
            Assert.Contains("Снаряжение и рюкзак", run.Screen());
        }

        [Fact]
        public void ActionBarBindsDraggedSkillsMovesAndClearsCellsWithAltAndAltDropsItemsOnTheGround()
        {
            // A warrior with strike learned, and strike already bound to bar cell 2 by
            // InventoryState.
            using var run = new ClientRun("{\"type\":\"hero\",\"hero\":{\"progress\":{\"classId\":\"warrior\",\"revision\":1,\"skills\":[{\"id\":\"strike\",\"level\":1}]}," +
                "\"catalog\":{\"classes\":[{\"id\":\"warrior\",\"name\":\"Воин\",\"skills\":[\"strike\"]}],\"skills\":[{\"id\":\"strike\",\"name\":\"Удар щитом\",\"icon\":\"strike\",\"kind\":\"melee\",\"target\":\"enemy\"}]}}}\n" +
                InventoryState(new[] { Item("pot1", 0, "Зелье", 5) }, bar: "strike"));
            run.Login();
            run.Type("click \"Персонаж\"", "frames 5", "click \"Умения\"");
            run.WaitFor("Активное · 1 / 5");
            // Dragging from 591 363 onto cell 4 binds the skill, sent with target skill.
            run.Type("drag 591 363 " + Action(4));
            Assert.Contains("\"instanceId\":\"strike\",\"target\":\"skill\"", run.WaitForLog("\"slot\":4}"));
            // Without Alt a bar cell does not drag; with Alt it moves to another cell, or off the bar clears it.
            // Each release holds world input back for a frame, so the next press waits a few frames.
            run.Type("drag " + Action(2) + " " + Action(5), "frames 3", "hold alt", "drag " + Action(2) + " " + Action(7), "frames 3", "drag " + Action(2) + " 900 500");
            run.WaitForLog("\"type\":\"inv_clear\"");
            // Only the Alt drag to cell 7 binds and only the drag off the bar clears cell 2; the
            // plain drag to cell 5 sent neither.
            Assert.EndsWith("\"slot\":7}}", Assert.Single(run.Sent("inv_bind"), l => l.Contains("\"target\":\"action\"")));
            Assert.EndsWith("\"slot\":2}}", Assert.Single(run.Sent("inv_clear")));
            run.Type("frames 3", "key b");
            run.WaitFor("Снаряжение и рюкзак");
            // Alt is still held from the bar drags, so dragging a bag item out of the window drops
            // it on the ground.
            run.Type("drag " + Bag(0) + " 1800 500", "release alt");
            run.WaitForLog("\"type\":\"inv_drop\",\"instanceId\":\"pot1\"");
        }

        [Fact]
        public void RightClickedChestOpensTakesOnlyOnSuccessAndClosesOnChestClosed()
        {
            const string gem = "{\"instanceId\":\"gem1\",\"slot\":0,\"count\":3,\"item\":{\"id\":\"gem\",\"name\":\"Самоцвет\",\"icon\":\"gem\"}}";
            // The first inv_open is answered with a locked chest that still lists the gem and the
            // second with success; a take then closes the chest.
            using var run = new ClientRun("{\"type\":\"state\",\"loot\":[{\"id\":\"chest_1\",\"name\":\"Сундук стража\",\"x\":2,\"z\":0,\"canTake\":true}],\"visibleIds\":[\"chest_1\"]}\n" +
                "{\"wait\":\"inv_open\"}\n{\"type\":\"inventory_chest\",\"id\":\"chest_1\",\"success\":false,\"message\":\"Сундук заперт.\",\"inventory\":[" + gem + "]}\n" +
                "{\"wait\":\"inv_open\"}\n{\"type\":\"inventory_chest\",\"id\":\"chest_1\",\"success\":true,\"inventory\":[" + gem + "]}\n" +
                "{\"wait\":\"inv_take\"}\n{\"type\":\"chest_closed\",\"id\":\"chest_1\"}\n");
            run.Login();
            run.WaitFor("Сундук стража");
            run.Type("frames 40");
            var label = ClientRun.LabelAt(run.Screen(), "Сундук стража");
            // The chest is clicked at a fixed offset from its name label, read after 40 frames of
            // settling.
            string chest = (label.x + 85) + " " + (label.y + 29);
            run.Type("rclick " + chest);
            var refused = run.WaitFor("Сундук заперт.");
            // With the chest refused, both take buttons are disabled, and the clicks on them send
            // nothing, as the single inv_take later shows.
            Assert.True(ClientRun.Disabled(refused, "Забрать"));
            Assert.True(ClientRun.Disabled(refused, "Забрать всё"));
            run.Type("click \"Забрать всё\"", "click \"Забрать\"", "frames 3", "key Escape", "frames 3", "rclick " + chest);
            run.WaitFor("Самоцвет × 3");
            run.Type("click \"Забрать\"");
            run.WaitForLog("\"type\":\"chest_closed\"");
            Assert.Contains("\"instanceId\":\"gem1\",\"target\":\"chest_1\"", Assert.Single(run.Sent("inv_take")));
            // There are two opens, the refused one and the reopen after Escape.
            Assert.Equal(2, run.Sent("inv_open").Count(l => l.Contains("\"target\":\"chest_1\"")));
            run.Type("frames 10");
            // After chest_closed the chest window and its gem are gone from the screen.
            Assert.DoesNotContain("Самоцвет", run.Screen());
        }
    }
}
