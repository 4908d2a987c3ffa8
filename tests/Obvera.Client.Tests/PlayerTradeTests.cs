/*
 * Runs trades between players against a server script: an invitation from a chat line through
 * offers, gold, ready and confirm; refused gold and quantity entries; an accepted invitation that
 * is edited and then cancelled; and declined invitations. Trade builds a player_trade message for
 * a trade id, revision and phase, and Closed builds the closing message. Each server line follows
 * a {"wait":…} line that names the request it answers, and the tests check those requests in the
 * client log. The point constants are fixed screen positions inside the trade window.
 */
using Xunit;

namespace Obvera.Client.Tests
{
    public class PlayerTradeTests
    {
        // A sword (slot 0) and 12 herbs (slot 1) in the backpack, 500 gold.
        const string Backpack =
            "{\"type\":\"inventory_state\",\"inventory\":[" + Sword + "," + Herbs + "],\"equipment\":[],\"actionBar\":[],\"inventoryRevision\":2,\"inventoryIntroduced\":true}\n" +
            "{\"type\":\"wallet\",\"gold\":500}\n";
        const string Sword = "{\"instanceId\":\"i1\",\"slot\":0,\"count\":1,\"item\":{\"id\":\"sword\",\"icon\":\"sword\",\"name\":\"Меч\"}}";
        const string Herbs = "{\"instanceId\":\"i2\",\"slot\":1,\"count\":12,\"item\":{\"id\":\"herb\",\"icon\":\"herb\",\"name\":\"Трава\",\"stackable\":true}}";
        const string Shield = "{\"instanceId\":\"m1\",\"count\":1,\"item\":{\"id\":\"shield\",\"icon\":\"shield\",\"name\":\"Щит\"}}";
        // Screen points in the trade window: the first two backpack cells, the first offer cell, the gold field, the quantity field.
        const string SwordCell = "396 343", HerbCell = "473 343", FirstOffer = "806 343", GoldField = "887 673", QuantityField = "960 557";

        /// <summary>
        /// Each test raises revision by one per message, and more is spliced in raw before the
        /// closing braces, so it must begin with a comma.
        /// </summary>
        static string Trade(string id, int revision, string phase, string more = "") =>
            "{\"type\":\"player_trade\",\"playerTrade\":{\"id\":\"" + id + "\",\"phase\":\"" + phase + "\",\"partnerId\":\"p_mira\",\"partnerName\":\"Mira\",\"revision\":" + revision + more + "}}\n";

        /// <summary>
        /// success is written as a bare JSON literal, and message is placed inside quotes without
        /// escaping.
        /// </summary>
        static string Closed(string id, string message, bool success = false) =>
            "{\"type\":\"player_trade_closed\",\"id\":\"" + id + "\",\"success\":" + (success ? "true" : "false") + ",\"message\":\"" + message + "\"}\n";

        [Fact]
        public void WholeTradeRunsFromChatInvitationToConfirmation()
        {
            using var run = new ClientRun(Backpack +
                "{\"type\":\"chat\",\"chat\":{\"kind\":\"message\",\"channel\":\"general\",\"text\":\"Меняемся?\",\"id\":\"c1\",\"senderId\":\"p_mira\",\"senderName\":\"Mira\"}}\n" +
                "{\"wait\":\"player_trade_invite\"}\n" + Trade("t1", 1, "invite", ",\"outgoing\":true,\"expiresIn\":30") +
                "{\"wait\":\"ping\"}\n" + Trade("t1", 2, "editing", ",\"outgoing\":true") +
                "{\"wait\":\"player_trade_item\"}\n" + Trade("t1", 3, "editing", ",\"outgoing\":true,\"mine\":[" + Sword + "]") +
                "{\"wait\":\"player_trade_gold\"}\n" + Trade("t1", 4, "editing", ",\"outgoing\":true,\"mineGold\":100,\"mine\":[" + Sword + "]") +
                "{\"wait\":\"player_trade_ready\"}\n" + Trade("t1", 5, "ready", ",\"outgoing\":true,\"mineGold\":100,\"theirsGold\":40,\"mineReady\":true,\"theirsReady\":true,\"mine\":[" + Sword + "],\"theirs\":[" + Shield + "]") +
                "{\"wait\":\"player_trade_confirm\"}\n" + Closed("t1", "Обмен с Mira завершён.", true));
            run.Login();
            // A right click on the name in the chat line, wherever notices above have pushed the line.
            var line = ClientRun.LabelAt(run.WaitFor("[Общий] Mira: Меняемся?"), "[Общий] Mira: Меняемся?");
            // Adding 13 to the line's y reaches its text row, and x 100 falls on the sender's
            // name.
            run.Type("rclick 100 " + (line.y + 13));
            run.WaitFor("Торг");
            run.Type("click \"Торг\"");
            // The invite has an empty tradeId because no trade exists yet, and it names the
            // partner as target.
            run.WaitForLog("\"type\":\"player_trade_invite\",\"tradeId\":\"\",\"target\":\"Mira\"");
            // An outgoing invite shows the waiting notice in the invitation panel.
            Assert.Contains("Ожидание ответа", run.WaitFor("Приглашение на торг: Mira"));
            run.WaitFor("Обмен с игроком Mira");
            run.Type("rclick " + SwordCell);
            // Right-clicking a backpack cell offers that item, identified by instanceId i1.
            Assert.Contains("\"instanceId\":\"i1\",", run.WaitForLog("\"type\":\"player_trade_item\""));
            // Hovering over the first offer cell shows the sword's name once revision 3 lists it
            // under mine.
            run.Type("move " + FirstOffer);
            run.WaitFor("label \"Меч\"");
            // One Backspace clears the field before 100 is typed, and the amount is sent only when
            // the apply button is pressed.
            run.Type("click " + GoldField, "key Backspace", "type 100", "click \"Указать\"");
            Assert.Contains("\"gold\":100}", run.WaitForLog("\"type\":\"player_trade_gold\""));
            run.WaitFor("Золото в предложении: 100");
            run.Type("click \"Готов\"");
            run.WaitForLog("\"type\":\"player_trade_ready\",\"tradeId\":\"t1\"");
            // The ready phase with theirsGold 40 shows the partner's gold and the confirm button.
            Assert.Contains("Золото: 40", run.WaitFor("Подтвердить обмен"));
            run.Type("click \"Подтвердить обмен\"");
            run.WaitForLog("\"type\":\"player_trade_confirm\",\"tradeId\":\"t1\"");
            // The successful close message replaces the trade window.
            Assert.DoesNotContain("Обмен с игроком", run.WaitFor("Обмен с Mira завершён."));
        }

        [Fact]
        public void BadGoldAndQuantityShowTheirMessagesAndReadyWaitsForTheAppliedGold()
        {
            using var run = new ClientRun(Backpack +
                "{\"wait\":\"ping\"}\n" + Trade("t1", 1, "editing") +
                "{\"wait\":\"player_trade_gold\"}\n" + Trade("t1", 2, "editing", ",\"mineGold\":100") +
                "{\"wait\":\"player_trade_item\"}\n" + Trade("t1", 3, "editing", ",\"mineGold\":100"));
            run.Login();
            run.WaitFor("Обмен с игроком Mira");
            // 600 is more than the 500 in the wallet; while it is typed but not applied, Ready is
            // already disabled, with a hint to apply it.
            run.Type("click " + GoldField, "key Backspace", "type 600");
            Assert.True(ClientRun.Disabled(run.WaitFor("Примени сумму кнопкой «Указать»."), "Готов"));
            run.Type("click \"Указать\"");
            // Applying 600 is refused by the client with the balance message, and Ready stays
            // disabled.
            Assert.True(ClientRun.Disabled(run.WaitFor("Укажи целое количество золота в пределах своего баланса."), "Готов"));
            // Three Backspaces clear the three digits of 600.
            run.Type("click " + GoldField, "key Backspace", "key Backspace", "key Backspace", "type 100", "click \"Указать\"");
            run.WaitForLog("\"gold\":100}");
            // Ready becomes enabled once the server's revision 2 reports mineGold 100.
            Assert.False(ClientRun.Disabled(run.WaitFor("Золото в предложении: 100"), "Готов"));
            run.Type("click " + GoldField, "key Backspace", "key Backspace", "key Backspace", "type -5", "click \"Указать\"");
            // A negative amount gets the same balance message and is not sent.
            run.WaitFor("Укажи целое количество золота в пределах своего баланса.");

            run.Type("rclick " + HerbCell);
            // The herbs are stackable, so right-clicking them asks for a quantity out of the 12
            // available instead of offering the stack at once.
            run.WaitFor("Трава · доступно 12");
            run.Type("click " + QuantityField, "key Backspace", "key Backspace", "type 13", "click \"Добавить\"");
            // 13 is more than the 12 available, so it is refused with the 1 to 12 range.
            run.WaitFor("Укажи количество от 1 до 12.");
            run.Type("click " + QuantityField, "key Backspace", "key Backspace", "type 5", "click \"Добавить\"");
            // A valid 5 sends the herbs' instanceId with a count of 5.
            Assert.Contains("\"instanceId\":\"i2\",", run.WaitForLog("\"count\":5,"));
            Assert.DoesNotContain("доступно 12", run.WaitFor("Золото в предложении: 100"));
            // The refused amounts were never sent.
            Assert.Single(run.Sent("player_trade_gold"));
            Assert.Single(run.Sent("player_trade_item"));
        }

        [Fact]
        public void AcceptedInvitationIsEditedAfterReadyAndEscCancelsIt()
        {
            using var run = new ClientRun(
                "{\"wait\":\"ping\"}\n" + Trade("t2", 1, "invite", ",\"expiresIn\":20") +
                "{\"wait\":\"player_trade_accept\"}\n" + Trade("t2", 2, "editing") +
                "{\"wait\":\"player_trade_ready\"}\n" + Trade("t2", 3, "editing", ",\"mineReady\":true") +
                "{\"wait\":\"player_trade_edit\"}\n" + Trade("t2", 4, "editing") +
                "{\"wait\":\"player_trade_cancel\"}\n" + Closed("t2", "Обмен отменён."));
            run.Login();
            // An incoming invite, without outgoing set, offers accept and decline buttons.
            run.WaitFor("Mira предлагает обмен");
            run.Type("click \"Принять\"");
            run.WaitForLog("\"type\":\"player_trade_accept\",\"tradeId\":\"t2\"");
            run.WaitFor("Обмен с игроком Mira");
            run.Type("click \"Готов\"");
            run.WaitForLog("\"type\":\"player_trade_ready\",\"tradeId\":\"t2\"");
            // mineReady in revision 3 shows the waiting notice.
            run.WaitFor("Ожидаем второго игрока");
            run.Type("click \"Изменить предложение\"");
            run.WaitForLog("\"type\":\"player_trade_edit\",\"tradeId\":\"t2\"");
            // Revision 4 drops mineReady, so the Ready button returns at its place and the notice
            // disappears.
            Assert.DoesNotContain("Ожидаем второго игрока", run.WaitFor("label \"Готов\" 1180,808"));
            // Escape during an open trade sends a cancel for it.
            run.Type("key Escape");
            run.WaitForLog("\"type\":\"player_trade_cancel\",\"tradeId\":\"t2\"");
            Assert.DoesNotContain("Обмен с игроком", run.WaitFor("Обмен отменён."));
        }

        [Fact]
        public void InvitationIsDeclinedByItsButtonAndByItselfWhileTheMenuIsOpen()
        {
            using var run = new ClientRun(
                "{\"wait\":\"ping\"}\n" + Trade("t3", 1, "invite", ",\"expiresIn\":20") +
                "{\"wait\":\"player_trade_decline\"}\n" + Closed("t3", "Приглашение отклонено.") +
                "{\"wait\":\"ping\"}\n{\"wait\":\"ping\"}\n" + Trade("t4", 1, "invite", ",\"expiresIn\":20") +
                "{\"wait\":\"player_trade_decline\"}\n" + Closed("t4", "Mira: приглашение отклонено."));
            run.Login();
            run.WaitFor("Mira предлагает обмен");
            // The game menu is opened three frames after the decline click.
            run.Type("click \"Отклонить\"", "frames 3", "key F10");
            run.WaitForLog("\"type\":\"player_trade_decline\",\"tradeId\":\"t3\"");
            run.WaitFor("Выйти из игры");
            // The second invite arrives while the menu is open, and the client declines it without
            // a click, so its invitation panel never shows.
            run.WaitForLog("\"type\":\"player_trade_decline\",\"tradeId\":\"t4\"");
            var screen = run.WaitFor("Mira: приглашение отклонено.");
            Assert.DoesNotContain("Mira предлагает обмен", screen);
            Assert.Contains("Выйти из игры", screen);
        }
    }
}
