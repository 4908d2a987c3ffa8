/*
 * Drives the chat box and the party panel of a logged-in client. Chat and Party build the scripted
 * server lines, with {"wait":...} entries sitting after the points where the test makes the client
 * send a message. The tests click or type in the client and then check the messages the client
 * sent in the server log. They also check the screen text and whether the send and invite buttons
 * are disabled. The coordinates in these tests assume a 1920x1080 screen.
 */
using System.Linq;
using Xunit;

namespace Obvera.Client.Tests
{
    public class ChatTests
    {
        // The chat box at 1920x1080: the channel dropdown's arrow, the message field and the «Кому:» field.
        const string ChannelArrow = "click 244 539", MessageField = "click 200 756", TargetField = "click 300 716";

        /// <summary>
        /// Wraps fields into a chat message, turns ' into " and ends the line. For example
        /// Chat("'kind':'notice'") gives {"type":"chat","chat":{"kind":"notice"}} and a newline.
        /// </summary>
        static string Chat(string fields) => "{\"type\":\"chat\",\"chat\":{" + fields.Replace('\'', '"') + "}}\n";

        /// <summary>
        /// Ids come from the lowercased names, so "Bob" becomes p_bob. Party("") with no names
        /// sends an empty party, which the tests use after leaving.
        /// </summary>
        static string Party(string leader, params string[] names) =>
            Chat("'kind':'party','leaderId':'" + leader + "','members':[" + string.Join(",", names.Select(n => "{'id':'p_" + n.ToLowerInvariant() + "','name':'" + n + "'}")) + "]");

        [Fact]
        public void ChannelLinesShowAndMessagesGoToTheChosenChannel()
        {
            using var run = new ClientRun(script:
                Chat("'kind':'message','channel':'general','id':'m1','senderId':'p_bob','senderName':'Bob','text':'привет всем','sentAt':'2024-05-01T10:00:00Z'") +
                Chat("'kind':'notice','text':'Сервер перезапустится'") +
                Chat("'kind':'world_boss','channel':'general','id':'b1','text':'Босс проснулся'"));
            run.Login();
            var screen = run.WaitFor("[Общий] Bob: привет всем");
            // The label starts with a two-digit hour:minute time before the channel tag.
            Assert.Matches("label \"\\d\\d:\\d\\d \\[Общий\\] Bob: привет всем\"", screen);
            Assert.Contains("label \"Сервер перезапустится\"", screen);
            Assert.Contains("label \"[Общий] Босс проснулся\"", screen);
            // With the message field empty, "Отправить" is disabled.
            Assert.True(ClientRun.Disabled(screen, "Отправить"));
            // Return focuses the field and a second Return sends the line on the default general
            // channel.
            run.Type("key Return", "type привет", "key Return");
            run.WaitForLog("\"type\":\"chat_send\",\"channel\":\"general\",\"text\":\"привет\"");
            run.Type(ChannelArrow);
            run.WaitFor("Подземелье");
            // After "Группа" is chosen, three spaces are typed. Whitespace alone keeps sending
            // disabled.
            run.Type("click \"Группа\"", MessageField, "type \"   \"");
            Assert.True(ClientRun.Disabled(run.WaitFor("field \"   \" 22,740"), "Отправить"));
            run.Type("type для своих");
            // The field shows "   для своих", but the log expects "для своих", so the leading
            // spaces are trimmed before the party line goes out.
            Assert.False(ClientRun.Disabled(run.WaitFor("field \"   для своих\""), "Отправить"));
            run.Type("click \"Отправить\"");
            run.WaitForLog("\"channel\":\"party\",\"text\":\"для своих\"");
        }

        [Fact]
        public void WhisperNeedsARecipientFromTheFieldOrTheCommand()
        {
            using var run = new ClientRun();
            run.Login();
            run.Type(ChannelArrow);
            run.WaitFor("Личные сообщения");
            run.Type("click \"Личные сообщения\"", MessageField, "type тайна", "click \"Отправить\"");
            // Without a recipient the whisper is held back and the notice is shown.
            run.WaitFor("Укажи имя получателя.");
            run.Type(TargetField, "type Bob", MessageField, "click \"Отправить\"");
            run.WaitForLog("\"channel\":\"whisper\",\"text\":\"тайна\",\"target\":\"Bob\"");
            // "/ш Ann тише" gives both the recipient and the text, and it also fills the «Кому:»
            // field with Ann.
            run.Type("key Return", "type /ш Ann тише", "key Return");
            run.WaitForLog("\"text\":\"тише\",\"target\":\"Ann\"");
            Assert.Contains("field \"Ann\"", run.Screen());
        }

        [Fact]
        public void SlashCommandsPickTheChannelOrSendPartyIntents()
        {
            using var run = new ClientRun();
            run.Login();
            // /о, /гр and /д pick the general, party and dungeon channels. /invite, /kick, /leader
            // and /leave become party messages with empty channel and text. /leave goes last, so
            // waiting for party_leave comes after the lines typed before it.
            foreach (var line in new[] { "/о всем", "/гр своим", "/д в подземелье", "/invite Bob", "/kick Bob", "/leader Bob", "/leave" })
                run.Type("key Return", "type " + line, "key Return");
            run.WaitForLog("\"type\":\"party_leave\"");
            var log = run.ServerLog;
            foreach (var sent in new[] {
                "\"channel\":\"general\",\"text\":\"всем\"", "\"channel\":\"party\",\"text\":\"своим\"", "\"channel\":\"dungeon\",\"text\":\"в подземелье\"",
                "\"type\":\"party_invite\",\"channel\":\"\",\"text\":\"\",\"target\":\"Bob\"", "\"type\":\"party_kick\",\"channel\":\"\",\"text\":\"\",\"target\":\"Bob\"",
                "\"type\":\"party_transfer\",\"channel\":\"\",\"text\":\"\",\"target\":\"Bob\"" })
                Assert.Contains(sent, log);
        }

        [Theory]
        [InlineData("/invite", "Укажи имя персонажа после команды.")]
        [InlineData("/accept", "Нет активного приглашения.")]
        [InlineData("/dance", "Команды: /g текст")]
        public void AMistakenCommandShowsItsNoticeAndKeepsTheDraft(string command, string notice)
        {
            using var run = new ClientRun();
            run.Login();
            run.Type("key Return", "type " + command, "key Return");
            Assert.Contains("field \"" + command + "\"", run.WaitFor(notice));
            // Nothing of any party type may reach the server, so the bad command was only reported
            // locally.
            Assert.DoesNotContain("\"dir\":\"in\",\"msg\":{\"type\":\"party", run.ServerLog);
        }

        [Fact]
        public void PartyFromTheChatMenuThePanelAndTheInvitationPrompt()
        {
            // Script order: Bob's message, a party after the invite, an empty party and Ann's
            // invite after leaving, Vera's invite after accepting, Olga's invite after declining,
            // and inv9 closed after a ping.
            using var run = new ClientRun(script:
                Chat("'kind':'message','channel':'general','id':'m1','senderId':'p_bob','senderName':'Bob','text':'привет всем'") +
                "{\"wait\":\"party_invite\"}\n" + Party("p_hero", "Hero", "Bob") +
                "{\"wait\":\"party_leave\"}\n" + Party("") + Chat("'kind':'invite','invitationId':'inv7','senderName':'Ann','expiresIn':30") +
                "{\"wait\":\"party_accept\"}\n" + Chat("'kind':'invite','invitationId':'inv8','senderName':'Vera','expiresIn':30") +
                "{\"wait\":\"party_decline\"}\n" + Chat("'kind':'invite','invitationId':'inv9','senderName':'Olga','expiresIn':30") +
                "{\"wait\":\"ping\"}\n" + Chat("'kind':'invite_closed','invitationId':'inv9'"));
            run.Login();
            // A right click on the name itself: "[Общий] " takes 8 characters of 8.8 px before it.
            var at = ClientRun.LabelAt(run.WaitFor("[Общий] Bob: привет всем"), "[Общий] Bob: привет всем");
            // 8 × 8.8 = 70.4 px, so +80 lands about a character into "Bob", and +10 lands inside
            // the line's height.
            run.Type("rclick " + (at.x + 80) + " " + (at.y + 10));
            run.WaitFor("Пригласить в группу");
            run.Type("click \"Пригласить в группу\"");
            run.WaitForLog("\"type\":\"party_invite\",\"channel\":\"\",\"text\":\"\",\"target\":\"Bob\"");
            var screen = run.WaitFor("★ Hero (ты)");
            Assert.Contains("label \"Группа · 2 / 6\"", screen);
            Assert.Contains("label \"Группа: Hero, Bob\"", screen);
            // The star next to Bob hands leadership to him.
            run.Type("click \"★\"");
            run.WaitForLog("\"type\":\"party_transfer\",\"channel\":\"\",\"text\":\"\",\"target\":\"Bob\"");
            run.Type("click \"Выйти из группы\"");
            run.WaitForLog("\"type\":\"party_leave\"");
            screen = run.WaitFor("Ann приглашает в группу");
            Assert.Contains("Ты не состоишь в группе.", screen);
            // expiresIn 30 brings up a countdown line on the invitation prompt.
            Assert.Contains("label \"Осталось ", screen);
            run.Type("click \"Принять\"");
            run.WaitForLog("\"type\":\"party_accept\",\"channel\":\"\",\"text\":\"\",\"target\":\"\",\"invitationId\":\"inv7\"");
            run.WaitFor("Vera приглашает в группу");
            run.Type("click \"Отклонить\"");
            run.WaitForLog("\"type\":\"party_decline\",\"channel\":\"\",\"text\":\"\",\"target\":\"\",\"invitationId\":\"inv8\"");
            run.WaitFor("Olga приглашает в группу");
            // The invite_closed for inv9 removes Olga's prompt without an answer from the client.
            run.WaitGone("приглашает в группу");
        }

        [Fact]
        public void InviteIsOnlyForANewNameByTheLeaderOfAPartyWithRoom()
        {
            // Script order: Hero leads Bob, after the invite Bob becomes leader, and after leaving
            // a full party of six comes in.
            using var run = new ClientRun(script: Party("p_hero", "Hero", "Bob") +
                "{\"wait\":\"party_invite\"}\n" + Party("p_bob", "Hero", "Bob") +
                "{\"wait\":\"party_leave\"}\n" + Party("p_hero", "Hero", "Bob", "Cid", "Dan", "Eva", "Fox"));
            run.Login();
            // An empty name keeps "Пригласить" disabled, and so do the hero's own name and Bob's,
            // who is already a member.
            Assert.True(ClientRun.Disabled(run.WaitFor("★ Hero (ты)"), "Пригласить"));
            run.Type("click 150 254", "type Hero");
            Assert.True(ClientRun.Disabled(run.WaitFor("field \"Hero\""), "Пригласить"));
            run.Type("key Backspace", "key Backspace", "key Backspace", "key Backspace", "type Bob");
            Assert.True(ClientRun.Disabled(run.WaitFor("field \"Bob\""), "Пригласить"));
            run.Type("key Backspace", "key Backspace", "key Backspace", "type Ann");
            Assert.False(ClientRun.Disabled(run.WaitFor("field \"Ann\""), "Пригласить"));
            run.Type("click \"Пригласить\"");
            run.WaitForLog("\"type\":\"party_invite\",\"channel\":\"\",\"text\":\"\",\"target\":\"Ann\"");
            // Once Bob leads, the hero may no longer invite.
            Assert.True(ClientRun.Disabled(run.WaitFor("★ Bob"), "Пригласить"));
            run.Type("click \"Выйти из группы\"");
            // At six of six members, inviting stays disabled even for the leader.
            Assert.True(ClientRun.Disabled(run.WaitFor("Группа · 6 / 6"), "Пригласить"));
        }
    }
}
