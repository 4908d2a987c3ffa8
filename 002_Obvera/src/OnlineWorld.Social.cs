/*
 * Handles the chat, party and screen-settings parts of the online world, and sends dungeon
 * requests to the server. Server chat events enter through ApplyChat. They update the message
 * list, the party roster or the pending invitation. Player input runs the other way:
 * UpdateChatInput runs each frame, ChatKeys and HandleChatMenuInput handle IMGUI events, and
 * SubmitChat parses slash commands into intents sent over the socket. Drawing and input use the
 * same rectangle helpers, so hit-testing always matches what is drawn. The shared field
 * inputResumeFrame holds back clicks for one frame after input or menus close, so the same click
 * does not act twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvera.Dedicated;
using UnityEngine;
using UnityEngine.InputSystem;
namespace Obvera {
    public partial class OnlineWorld : MonoBehaviour
    {
        /// <summary>
        /// Picks a branch from the event kind. Messages, notices and world-boss lines are added to
        /// the log, "party" replaces the whole roster, and "invite" and "invite_closed" set or
        /// clear the pending invitation. Any other kind is ignored.
        /// </summary>
        void ApplyChat(ChatEventView e) {
            if (e == null) return;
            if (e.kind == "message" || e.kind == "notice" || e.kind == "world_boss") AddChat(e);
            else if (e.kind == "party") {
                // Checked before the roster is replaced. When a party goes from empty to having
                // members, its panel opens expanded.
                if (partyMembers.Length == 0) partyExpanded = true;
                partyMembers = e.members ?? Array.Empty<ChatMemberView>(); partyLeader = e.leaderId;
                // An empty roster means the player left or was removed, so the group panel is
                // hidden along with the roster.
                if (partyMembers.Length == 0) chatGroupPanel = false;
                ChatNotice(partyMembers.Length == 0 ? "Ты не состоишь в группе." : "Группа: " + string.Join(", ", partyMembers.Select(m => m.name)));
            } else if (e.kind == "invite") {
                // Drops any drag offset stored under the prompt's window id, so each new
                // invitation opens at its default centred spot.
                windowOffsets.Remove("party-invite");
                EndChatInput(); CloseChatMenu();
                partyInvite = e;
                // The expiry is measured in unscaled time and limited to 0–60 seconds. For
                // example, expiresIn 90 gives a 60 s prompt. A value of 0 or less expires at the
                // next UpdateChatInput.
                inviteUntil = Time.unscaledTime + Mathf.Clamp(e.expiresIn, 0, 60);
            }
            else if (e.kind == "invite_closed") {
                if (partyInvite?.invitationId == e.invitationId) {
                    partyInvite = null;
                }
            }
        }
        /// <summary>
        /// Does nothing when there is no socket or no local id. Fields the caller leaves out are
        /// serialized as null.
        /// </summary>
        void ChatSendIntent(string type, string channel = null, string text = null, string target = null, string invite = null) {
            if (socket == null || LocalId == null) return;
            socket.Send(JsonUtility.ToJson(new ChatIntent {
                type = type, channel = channel, text = text, target = target, invitationId = invite
            }));
        }
        /// <summary>
        /// Clears typing and keyboard focus, and marks the next frame. UpdateChatInput ignores
        /// clicks until that frame has passed, so the click that ended input cannot end it again.
        /// </summary>
        void EndChatInput() { chatTyping = focusChat = false; GUIUtility.keyboardControl = 0; inputResumeFrame = Time.frameCount + 1; }
        /// <summary>
        /// Runs every frame. It expires the invitation, drops typing and menus while a modal blocks
        /// chat, and stops typing when a click lands outside both the chat and the party panel.
        /// </summary>
        void UpdateChatInput() {
            if (partyInvite != null && Time.unscaledTime >= inviteUntil) { partyInvite = null; }
            if (ChatModalBlocked) { chatTyping = false; chatMenuName = null; chatChannelMenu = false; return; }
            if (chatTyping && Time.frameCount > inputResumeFrame && Mouse.current != null &&
                (Mouse.current.leftButton.wasPressedThisFrame || Mouse.current.rightButton.wasPressedThisFrame)) {
                Vector2 pointer = Mouse.current.position.ReadValue();
                float s = UiScale;
                // Converts the Input System pointer (pixels, origin at bottom-left) into GUI space
                // (origin at top-left, divided by UiScale). Example: height 1080, scale 1.5,
                // pointer (300, 1000) gives (200, 53.3).
                Vector2 scaled = new(pointer.x / s, (Screen.height - pointer.y) / s);
                if (!OverChat(scaled, Screen.width / s, Screen.height / s) && !OverParty(scaled)) EndChatInput();
            }
        }
        void ChatKeys() {
            // Returns early when the trade window's own text field has focus, so Enter and Escape
            // go to that field and not to chat.
            if (ChatModalBlocked || (PlayerTradeActive && GUI.GetNameOfFocusedControl().StartsWith("playerTrade", StringComparison.Ordinal))) return;
            // While a chat menu is open, it takes every event and key handling stops here.
            if (HandleChatMenuInput()) return;
            Event e = Event.current;
            if (e.type != EventType.KeyDown) return;
            if (e.keyCode == KeyCode.Escape && chatTyping) { EndChatInput(); e.Use(); }
            else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) {
                // The first Enter starts typing and asks for focus on the next Repaint. A second
                // Enter sends the draft.
                if (chatTyping) SubmitChat(); else { chatTyping = focusChat = true; }
                e.Use();
            }
        }
        /// <summary>
        /// Sends the trimmed draft. Early returns that show a usage notice keep the draft and
        /// typing state, so the player can correct the line.
        /// </summary>
        void SubmitChat() {
            string text = chatDraft.Trim();
            if (text.Length == 0) { EndChatInput(); return; }
            // Plain text goes to the selected channel and the current recipient. Slash commands
            // below override these values.
            string channel = chatChannel, target = chatTarget.Trim();
            if (text.StartsWith("/")) {
                int split = text.IndexOf(' ');
                // Only the command word is lowercased. For example, "/W Bob hi there" gives
                // command "/w" and body "Bob hi there".
                string command = (split < 0 ? text : text[..split]).ToLowerInvariant();
                string body = split < 0 ? "" : text[(split + 1)..].Trim();
                if (command is "/w" or "/ш") {
                    int nameEnd = body.IndexOf(' ');
                    // The body is already trimmed, so nameEnd can only be -1 here. That happens
                    // when a name has no message after it, such as "/w Bob".
                    if (nameEnd < 1) { ChatNotice("Личное сообщение: /w Имя текст"); return; }
                    channel = "whisper"; target = body[..nameEnd];
                    // Stores the recipient in the recipient field, so it is still filled in there
                    // after this message.
                    text = body[(nameEnd + 1)..].Trim(); chatTarget = target;
                } else if (command is "/p" or "/гр") { channel = "party"; text = body; }
                else if (command is "/d" or "/д") { channel = "dungeon"; text = body; }
                else if (command is "/g" or "/о") { channel = "general"; text = body; }
                else if (command is "/invite" or "/kick") {
                    if (body.Length == 0) { ChatNotice("Укажи имя персонажа после команды."); return; }
                    // The character name goes in the target argument. These commands send an
                    // intent at once and skip the chat_send path.
                    ChatSendIntent(command == "/invite" ? "party_invite" : "party_kick", null, null, body);
                    chatDraft = ""; EndChatInput(); return;
                } else if (command == "/leader") { ChatSendIntent("party_transfer", null, null, body); chatDraft = ""; EndChatInput(); return; }
                else if (command == "/leave") { ChatSendIntent("party_leave"); chatDraft = ""; EndChatInput(); return; }
                else if (command is "/accept" or "/decline") {
                    if (partyInvite == null) { ChatNotice("Нет активного приглашения."); return; }
                    // Answers the invitation shown at the moment, using its id. The target stays
                    // null.
                    ChatSendIntent(command == "/accept" ? "party_accept" : "party_decline", null, null, null, partyInvite.invitationId);
                    chatDraft = ""; EndChatInput(); return;
                } else { ChatNotice("Команды: /g текст · /p текст · /w Имя текст · /invite Имя · /kick Имя · /leave"); return; }
            }
            if (channel == "whisper" && target.Length == 0) { ChatNotice("Укажи имя получателя."); return; }
            // A channel command with no text, such as "/p" alone, returns here silently and keeps
            // the draft.
            if (string.IsNullOrWhiteSpace(text)) return;
            ChatSendIntent("chat_send", channel, text, target);
            // Turning on follow makes the next DrawChat scroll to the bottom, so the sent line is
            // visible.
            chatDraft = ""; chatFollow = true; EndChatInput();
        }
        /// <summary>
        /// Adds a local HH:mm time only when sentAt parses; otherwise the time is left out. Any
        /// channel that is not dungeon, party or whisper gets the general label.
        /// </summary>
        string ChatPrefix(ChatEventView e) {
            string time = DateTimeOffset.TryParse(e.sentAt, out DateTimeOffset sent) ? sent.ToLocalTime().ToString("HH:mm") + " " : "";
            string label = e.channel == "dungeon" ? "Подземелье" : e.channel == "party" ? "Группа" : e.channel == "whisper" ? "Лично" : "Общий";
            return time + "[" + label + "] ";
        }
        string ChatLine(ChatEventView e) {
            if (e.kind == "world_boss") return ChatPrefix(e) + e.text;
            if (e.kind != "message") return e.text ?? "";
            string sender = e.senderName;
            // Own whispers read "Ты → recipient" and incoming ones read "sender → тебе".
            // ChatNameMenu relies on this layout to find the name.
            if (e.channel == "whisper") sender = e.senderId == LocalId ? "Ты → " + e.targetName : e.senderName + " → тебе";
            return ChatPrefix(e) + sender + ": " + e.text;
        }
        /// <summary>
        /// Sits above the chat body: 146 px up and 142 px tall, leaving a 4 px gap. That height
        /// fits four 32 px rows plus padding.
        /// </summary>
        Rect ChatChannelMenuRect(float w, float h) { Rect body = ChatRect(w, h); return new(body.x + 6, body.y - 146, 240, 142); }
        /// <summary>
        /// Keeps the 250×158 menu 4 px inside the screen, and Max guards very small screens.
        /// Example: w 1000 and x 900 clamp x to 746.
        /// </summary>
        Rect ChatMenuRect(float w, float h) => new(Mathf.Clamp(chatMenuPosition.x, 4, Mathf.Max(4, w - 254)), Mathf.Clamp(chatMenuPosition.y, 4, Mathf.Max(4, h - 162)), 250, 158);
        /// <summary>
        /// The three row offsets (36, 76, 116) are shared by HandleChatMenuInput and DrawChatMenu,
        /// so clicks always land on the drawn rows.
        /// </summary>
        static Rect ChatMenuWhisper(Rect r) => new(r.x + 7, r.y + 36, r.width - 14, 34);
        Rect ChatMenuInvite(Rect r) => new(r.x + 7, r.y + 76, r.width - 14, 34);
        Rect ChatMenuTrade(Rect r) => new(r.x + 7, r.y + 116, r.width - 14, 34);
        void CloseChatMenu() { chatChannelMenu = false; chatMenuName = null; chatMenuTargetOnly = false; inputResumeFrame = Time.frameCount + 1; }
        /// <summary>
        /// Returns true whenever a menu is open and uses up mouse, key and scroll events. This
        /// makes the menu modal for ChatKeys and anything drawn later.
        /// </summary>
        bool HandleChatMenuInput() {
            if (!ChatMenuOpen) return false;
            Event e = Event.current;
            if (chatChannelMenu) {
                Rect sector = ChatChannelMenuRect(Screen.width / UiScale, Screen.height / UiScale);
                if (e.type == EventType.MouseDown) {
                    if (e.button == 0 && sector.Contains(e.mousePosition)) {
                        // Row from height: subtract the 7 px top padding, then divide by 32.
                        // Example: 77 px below the top gives 70/32 = 2, which is whisper. The
                        // clamp catches clicks in the bottom padding.
                        int index = Mathf.Clamp((int)((e.mousePosition.y - sector.y - 7) / 32), 0, 3);
                        // This order must match the codes array in DrawChatMenu.
                        chatChannel = new[] { "general", "party", "whisper", "dungeon" }[index];
                        chatTyping = focusChat = true;
                    }
                    // Any mouse-down closes this menu. A click outside the list just dismisses it.
                    CloseChatMenu(); e.Use();
                }
                else if (e.type == EventType.KeyDown) { if (e.keyCode == KeyCode.Escape) CloseChatMenu(); e.Use(); }
                else if (e.isMouse || e.type == EventType.ScrollWheel) e.Use();
                return true;
            }
            if (e.type == EventType.MouseDown) {
                Rect r = ChatMenuRect(Screen.width / UiScale, Screen.height / UiScale);
                if (e.button == 0 && ChatMenuWhisper(r).Contains(e.mousePosition)) {
                    chatTarget = chatMenuName; chatChannel = "whisper"; chatTyping = focusChat = true; CloseChatMenu();
                } else if (e.button == 0 && ChatMenuInvite(r).Contains(e.mousePosition) && CanInvitePlayer(chatMenuName)) {
                    ChatSendIntent("party_invite", null, null, chatMenuName); CloseChatMenu();
                } else if (e.button == 0 && ChatMenuTrade(r).Contains(e.mousePosition)) {
                    SendPlayerTrade("player_trade_invite", chatMenuName, null, 0, 0); CloseChatMenu();
                } else if (!r.Contains(e.mousePosition) || e.button == 1) CloseChatMenu();
                e.Use();
            } else if (e.type == EventType.KeyDown) {
                if (e.keyCode == KeyCode.Escape) CloseChatMenu();
                e.Use();
            } else if (e.isMouse || e.type == EventType.ScrollWheel) e.Use();
            return true;
        }
        /// <summary>
        /// Opens the player menu only when a right click lands on the characters of the name
        /// itself, not anywhere else on the line.
        /// </summary>
        void ChatNameMenu(ChatEventView line, Rect rect, string text, GUIStyle style, Vector2 menuPosition) {
            Event e = Event.current;
            if (ChatModalBlocked || ChatMenuOpen || line.kind != "message" || e.type != EventType.MouseDown || e.button != 1 || !rect.Contains(e.mousePosition)) return;
            bool ownWhisper = line.channel == "whisper" && line.senderId == LocalId;
            string name = ownWhisper ? line.targetName : line.senderName;
            if (string.IsNullOrEmpty(name)) return;
            // The name starts right after the prefix, plus the "Ты → " marker in own whispers. It
            // is measured on the same text that ChatLine builds.
            int start = ChatPrefix(line).Length + (ownWhisper ? "Ты → ".Length : 0);
            GUIContent content = new(text);
            for (int i = start; i < start + name.Length; ++i) {
                Vector2 a = style.GetCursorPixelPosition(rect, content, i);
                Vector2 b = style.GetCursorPixelPosition(rect, content, i + 1);
                // When both cursor positions are on one line, the character width is their x
                // difference. If the next position wraps to a new line, the character is measured
                // on its own.
                float width = Mathf.Abs(a.y - b.y) < .5f ? b.x - a.x : style.CalcSize(new GUIContent(text[i..(i + 1)])).x;
                if (new Rect(a.x, a.y, Mathf.Max(1, width), style.lineHeight).Contains(e.mousePosition)) {
                    EndChatInput(); chatMenuName = name; chatMenuTargetOnly = false;
                    chatMenuPosition = menuPosition; chatHelp = false; e.Use(); break;
                }
            }
        }
        /// <summary>
        /// Draws either the channel list or the player menu, never both. The channel menu wins,
        /// matching HandleChatMenuInput.
        /// </summary>
        void DrawChatMenu(float w, float h) {
            if (!ChatMenuOpen || ChatModalBlocked) return;
            if (chatChannelMenu) {
                Rect sector = ChatChannelMenuRect(w, h);
                WarcraftWidgets.Panel(sector);
                string[] names = { "Общий чат", "Группа", "Личные сообщения", "Подземелье" };
                string[] codes = { "general", "party", "whisper", "dungeon" };
                for (int i = 0; i < 4; ++i) {
                    Rect row = new(sector.x + 8, sector.y + 7 + i * 32, sector.width - 16, 31);
                    // Highlights the active channel and the row under the pointer.
                    WarcraftWidgets.Row(row, chatChannel == codes[i], row.Contains(Event.current.mousePosition));
                    ui.Label(new(row.x + 9, row.y, row.width - 18, row.height), names[i], 16, Cream, false, TextAnchor.MiddleLeft);
                }
                return;
            }
            Rect r = ChatMenuRect(w, h);
            WarcraftWidgets.Panel(r);
            ui.Label(new(r.x + 10, r.y + 6, r.width - 20, 25), chatMenuName, 16, FantasyGui.LightGold, true, TextAnchor.MiddleLeft);
            Rect message = ChatMenuWhisper(r); WarcraftWidgets.Row(message, false, message.Contains(Event.current.mousePosition)); ui.Label(new(message.x + 10, message.y, message.width - 20, message.height), "Написать в ЛС", 16, Cream, false, TextAnchor.MiddleLeft);
            Rect trade = ChatMenuTrade(r); WarcraftWidgets.Row(trade, false, trade.Contains(Event.current.mousePosition)); ui.Label(new(trade.x + 10, trade.y, trade.width - 20, trade.height), "Торг", 16, Cream, false, TextAnchor.MiddleLeft);
            Rect invite = ChatMenuInvite(r);
            // When CanInvitePlayer is false, the invite row shows no hover and its label is muted.
            // HandleChatMenuInput ignores clicks on it then.
            WarcraftWidgets.Row(invite, false, CanInvitePlayer(chatMenuName) && invite.Contains(Event.current.mousePosition));
            ui.Label(new(invite.x + 10, invite.y, invite.width - 20, invite.height), "Пригласить в группу", 16, CanInvitePlayer(chatMenuName) ? Cream : Muted, false, TextAnchor.MiddleLeft);
        }
        void DrawPartyInvitation(float w, float h) {
            if (!PartyInvitePrompt) return;
            // Turns GUI on for the prompt even when the caller drew with GUI disabled, and
            // restores the old state at the end.
            bool oldEnabled = GUI.enabled; GUI.enabled = true;
            Rect prompt = DraggableWindow("party-invite", new(w / 2 - 310, h / 2 - 110, 620, 220), 80, 0);
            // Dims the whole screen to 35 % black before the panel is drawn, so the panel sits
            // above the shade.
            FantasyGui.Fill(new(0, 0, w, h), new(0, 0, 0, .35f));
            ui.Panel(prompt, false);
            ui.Label(new(prompt.x + 28, prompt.y + 24, 564, 55), partyInvite.senderName + " приглашает в группу", 23, FantasyGui.LightGold, true, TextAnchor.MiddleCenter);
            // Rounds the remaining time up and never shows less than 0. For example, 4.2 s left
            // shows 5.
            ui.Label(new(prompt.x + 28, prompt.y + 91, 564, 28), "Осталось " + Mathf.Max(0, Mathf.CeilToInt(inviteUntil - Time.unscaledTime)) + " с", 16, Muted, false, TextAnchor.MiddleCenter);
            if (ui.Button(new(prompt.x + 28, prompt.y + 148, 270, 44), "Принять", false, false, true, 18)) AnswerPartyInvite(true);
            if (ui.Button(new(prompt.x + 322, prompt.y + 148, 270, 44), "Отклонить", false, false, true, 18)) AnswerPartyInvite(false);
            GUI.enabled = oldEnabled;
            // Uses up any leftover mouse or scroll event, so nothing drawn afterwards reacts while
            // the prompt is shown.
            if (Event.current.isMouse || Event.current.type == EventType.ScrollWheel) Event.current.Use();
        }
        /// <summary>
        /// Clears the prompt locally as soon as the answer is sent, without waiting for the
        /// server's invite_closed.
        /// </summary>
        void AnswerPartyInvite(bool accept) {
            if (partyInvite == null) return;
            ChatSendIntent(accept ? "party_accept" : "party_decline", null, null, null, partyInvite.invitationId);
            partyInvite = null; inputResumeFrame = Time.frameCount + 1;
        }
        void DrawChat(float w, float h) {
            bool oldEnabled = GUI.enabled;
            // Chat controls are off while a modal is up or the pointer is over another window.
            GUI.enabled = !ChatModalBlocked && !PointerOverOtherWindow("chat");
            Rect body = ChatRect(w, h);
            // The entire channel/member bar is draggable; the two small controls keep their own clicks.
            RegisterWindow("chat", body, 35, 50, new Rect(body.x + 214, body.y, 32, 38), new Rect(body.x + 460, body.y, 32, 38));
            Event e = Event.current;
            Vector2 pointer = e.mousePosition;
            FantasyGui.Fill(body, new(.015f, .020f, .025f, .78f));
            FantasyGui.Fill(new(body.x, body.y, body.width, 1), FantasyGui.Gold);
            string channelLabel = chatChannel == "dungeon" ? "Подземелье" : chatChannel == "party" ? "Группа" : chatChannel == "whisper" ? "Личные сообщения" : "Общий чат";
            // Toggling the channel list also closes the player menu and holds back input for one
            // frame.
            if (WarcraftWidgets.Dropdown(new(body.x + 6, body.y + 3, 240, 32), channelLabel, chatChannelMenu, ui, 14)) {
                chatChannelMenu = !chatChannelMenu; chatMenuName = null; inputResumeFrame = Time.frameCount + 1;
            }
            // With no party, the button toggles the empty group panel. With members, it expands or
            // collapses the roster list.
            if (WarcraftWidgets.Dropdown(new(body.x + 252, body.y + 3, 240, 32), "Состав · " + partyMembers.Length + " / 6", PartyPanelVisible && partyExpanded, ui, 14)) {
                if (partyMembers.Length == 0) { chatGroupPanel = !chatGroupPanel; partyExpanded = true; }
                else {
                    partyExpanded = !partyExpanded;
                }
            }
            if (ui.Button(new(body.x + 498, body.y + 5, 34, 28), "?", chatHelp, false, !ChatModalBlocked, 14)) chatHelp = !chatHelp;
            float contentTop = body.y + 39;
            // Only the whisper channel has a recipient row, which takes 34 px from the message
            // area.
            float targetHeight = chatChannel == "whisper" ? 34 : 0;
            Rect content = new(body.x + 8, contentTop, body.width - 16, body.yMax - 44 - targetHeight - contentTop);
            GUIStyle style = ui.Text(16, false, TextAnchor.UpperLeft);
            float textWidth = content.width - 20;
            float height = MeasureChat(style, textWidth);
            // Largest scroll offset. It is 0 while all lines fit.
            float max = Mathf.Max(0, height - content.height);
            // Scrolling the wheel over the log stops auto-follow, so new lines don't pull the view
            // away.
            if (e.type == EventType.ScrollWheel && content.Contains(e.mousePosition)) chatFollow = false;
            if (chatFollow) chatScroll.y = max;
            Vector2 oldScroll = chatScroll;
            chatScroll = GUI.BeginScrollView(content, chatScroll, new(0, 0, textWidth, Mathf.Max(content.height, height)), false, false);
            float y = 0;
            foreach (ChatRow row in chatLines) {
                // Only visible rows are drawn. Rows above the view are skipped, and the loop stops
                // once y passes the bottom edge.
                if (y > chatScroll.y + content.height) break;
                if (y + row.height >= chatScroll.y) {
                    ChatEventView line = row.message;
                    Color color = line.kind == "world_boss" ? new(1, .30f, .24f) : line.kind != "message" ? FantasyGui.LightGold
                        : line.channel == "party" ? new(.48f, .79f, 1f) : line.channel == "whisper" ? new(1f, .57f, .85f) : Cream;
                    Rect labelRect = new(0, y, textWidth, row.height);
                    ui.Label(labelRect, row.content.text, 16, color, false, TextAnchor.UpperLeft);
                    // Checks the pointer in outer coordinates against the log area, and passes it
                    // as the menu position. Inside the scroll view, the label rect is in scrolled
                    // coordinates, the same space as the event.
                    if (content.Contains(pointer)) ChatNameMenu(line, labelRect, row.content.text, style, pointer);
                }
                y += row.height;
            }
            GUI.EndScrollView();
            // After any scroll change, following turns back on only if the view is within 2 px of
            // the bottom.
            if (chatScroll != oldScroll) chatFollow = chatScroll.y >= max - 2;
            if (chatLines.Count == 0) ui.Label(new(content.x + 4, content.y + 8, content.width - 8, 50), "Enter — написать сообщение", 16, Muted, false, TextAnchor.MiddleLeft);
            if (targetHeight > 0) {
                ui.Label(new(body.x + 10, body.yMax - 76, 58, 30), "Кому:", 14, Cream, false, TextAnchor.MiddleLeft);
                Rect targetRect = new(body.x + 66, body.yMax - 77, body.width - 76, 30);
                // Clicking the recipient field counts as typing, so Enter then sends instead of
                // reopening input.
                if (GUI.enabled && e.type == EventType.MouseDown && targetRect.Contains(e.mousePosition)) chatTyping = true;
                chatTarget = ui.Field(targetRect, chatTarget, "chatTarget", 12, false);
            }
            Rect input = new(body.x + 8, body.yMax - 38, body.width - 105, 32);
            if (GUI.enabled && e.type == EventType.MouseDown && input.Contains(e.mousePosition)) chatTyping = true;
            chatDraft = ui.Field(input, chatDraft, "chatInput", 1200, false);
            if (chatDraft.Length == 0 && !chatTyping) ui.Label(new(input.x + 10, input.y, input.width - 20, input.height), "Enter — чат", 14, Muted, false, TextAnchor.MiddleLeft);
            if (ui.Button(new(body.xMax - 91, body.yMax - 38, 83, 32), "Отправить", false, false, !ChatModalBlocked && !string.IsNullOrWhiteSpace(chatDraft), 12)) SubmitChat();
            // Focus is set only during Repaint, after the field has been named and drawn in this
            // frame.
            if (focusChat && e.type == EventType.Repaint) { GUI.FocusControl("chatInput"); focusChat = false; }
            if (chatHelp) {
                Rect help = new(body.x, body.y - 111, body.width, 105); ui.Panel(help, false);
                ui.Label(new(help.x + 12, help.y + 8, help.width - 24, help.height - 16), "ПКМ по нику — ЛС, приглашение в группу или торг.\n/g текст — общий · /p текст — группа · /w Имя текст — лично\n/invite Имя · /leave — выйти · /kick Имя — исключить\nEnter — отправить · Esc — закончить ввод", 14, Cream, false, TextAnchor.MiddleLeft);
            }
            DrawChatMenu(w, h);
            // Uses up mouse and scroll events over the chat, so later handlers don't act on clicks
            // into the log.
            if (GUI.enabled && OverChat(e.mousePosition, w, h) && (e.isMouse || e.type == EventType.ScrollWheel)) e.Use();
            GUI.enabled = oldEnabled;
        }
        static Vector2Int DesktopSize => new(Screen.currentResolution.width, Screen.currentResolution.height);
        /// <summary>
        /// Merges the supported modes with the desktop and current sizes, removes duplicates, and
        /// sorts by width then height. Because the current size is always in the list,
        /// OpenScreenTab's IndexOf finds it.
        /// </summary>
        static Vector2Int[] AvailableSizes(Vector2Int current) => Screen.resolutions.Select(mode => new Vector2Int(mode.width, mode.height))
            .Append(DesktopSize).Append(current).Distinct().OrderBy(mode => mode.x).ThenBy(mode => mode.y).ToArray();
        /// <summary>
        /// Skips everything when a screen size or window mode is given on the command line.
        /// </summary>
        void ApplySavedDisplay() {
            if (Array.Exists(Environment.GetCommandLineArgs(), arg =>
                arg == "-screen-fullscreen" || arg == "-screen-width" || arg == "-screen-height" || arg == "-window-mode")) return;
            Vector2Int desktop = DesktopSize;
            Vector2Int saved = new(PlayerPrefs.GetInt(DisplayPrefix + "Width", desktop.x), PlayerPrefs.GetInt(DisplayPrefix + "Height", desktop.y));
            // A saved size that is no longer available falls back to the desktop size. Fullscreen
            // is on when no choice was saved.
            if (!AvailableSizes(new(Screen.width, Screen.height)).Contains(saved)) saved = desktop;
            SetDisplay(saved, PlayerPrefs.GetInt(DisplayPrefix + "Fullscreen", 1) != 0);
        }
        /// <summary>
        /// Fullscreen uses the borderless FullScreenWindow mode, not exclusive fullscreen.
        /// </summary>
        static void SetDisplay(Vector2Int size, bool fullscreen) =>
            Screen.SetResolution(size.x, size.y, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        /// <summary>
        /// Records the current size and mode so SaveScreenTab can tell whether anything changed.
        /// Must run before DrawScreenTab, which reads displaySizes.
        /// </summary>
        void OpenScreenTab() {
            originalSize = new(Screen.width, Screen.height); displaySizes = AvailableSizes(originalSize);
            displayIndex = Array.IndexOf(displaySizes, originalSize);
            fullscreenSelection = originalFullscreen = Screen.fullScreen;
        }
        void DrawScreenTab(Rect body) {
            fullscreenSelection = SettingChoice(body, 0, "Режим экрана", fullscreenSelection ? 1 : 0, new[] { "В окне", "На весь экран" }) == 1;
            Rect resolution = SettingLine(body, 1, "Разрешение");
            // The arrows are disabled at either end of the list, which keeps displayIndex in
            // range.
            if (Windows.Button(new(resolution.x, resolution.y, 56, resolution.height), "‹", false, displayIndex > 0, 17)) displayIndex--;
            if (Windows.Button(new(resolution.xMax - 56, resolution.y, 56, resolution.height), "›", false, displayIndex + 1 < displaySizes.Length, 17)) displayIndex++;
            Vector2Int size = displaySizes[displayIndex];
            ui.Label(resolution, $"{size.x} × {size.y}", 20, WowWindowKit.Gold, true, TextAnchor.MiddleCenter);
        }
        /// <summary>
        /// Applies and saves only when the size or the mode differs from the values recorded when
        /// the tab opened.
        /// </summary>
        void SaveScreenTab() {
            Vector2Int selected = displaySizes[displayIndex];
            if (selected == originalSize && fullscreenSelection == originalFullscreen) return;
            SetDisplay(selected, fullscreenSelection);
            PlayerPrefs.SetInt(DisplayPrefix + "Width", selected.x);
            PlayerPrefs.SetInt(DisplayPrefix + "Height", selected.y);
            PlayerPrefs.SetInt(DisplayPrefix + "Fullscreen", fullscreenSelection ? 1 : 0);
        }
        bool DungeonActive => dungeon?.map == "den_of_the_lost";
        bool DungeonPrompt => dungeon != null && (dungeon.phase == "consent" || dungeon.phase == "ready") && !dungeon.accepted;
        /// <summary>
        /// Estimates the server clock by adding the unscaled time passed since the dungeon state
        /// arrived.
        /// </summary>
        double DungeonNow => (dungeon?.now ?? 0) + Time.unscaledTime - dungeonReceived;
        // Wait for the dungeon map to load, then resend if the queue state has not changed meanwhile.
        void DungeonSend(string type, bool enabled=false, string target=null, string role=null, int page=0) {
            // Declining ready or consent (enabled false) and other requests go out right away. The
            // deferred call checks the prefab again when it runs.
            if ((type is "dungeon_queue" or "dungeon_enter" || (type is "dungeon_ready" or "dungeon_consent") && enabled) && !denMap.prefab) {
                string queue = dungeon?.queueId, phase = dungeon?.phase;
                WithMap(denMap, () => { if (dungeon?.queueId == queue && dungeon?.phase == phase) DungeonSend(type, enabled, target, role, page); });
                return;
            }
            // The page is sent as the bracket. Queue and match ids come from the current dungeon
            // state, or null when there is none.
            if (socket != null && LocalId != null)
                socket.Send(JsonUtility.ToJson(new DungeonIntent {
                    type = type, enabled = enabled, bracket = page, target = target, role = role,
                    queueId = dungeon?.queueId, matchId = dungeon?.runId
                }));
            // Holds back input for one frame even when nothing was sent because there is no
            // socket.
            inputResumeFrame = Time.frameCount + 1;
        }
    }
}
