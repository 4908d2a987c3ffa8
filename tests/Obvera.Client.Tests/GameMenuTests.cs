/*
 * Drives the running client through ClientRun to check the in-game menu, the promo-code dialog,
 * saved sound and display settings, the minimap and the camera. A test either logs in against a
 * scripted server or starts without one, then feeds input commands through Type and waits for
 * screen text. Its assertions read the screen dump WaitFor returns, the server log, or the
 * messages of one type the client sent. Screen text is matched literally, so labels are written in
 * the client's language and the quotes inside expected lines are escaped. The settings test reads
 * the prefs file the first run left in its folder and hands it to a second run.
 */
using System.IO;
using Xunit;

namespace Obvera.Client.Tests
{
    public class GameMenuTests
    {
        /// <summary>Where the hero's name label over the world stands (x, y).</summary>
        static (int x, int y) Hero(string screen) => ClientRun.LabelAt(screen, "Hero");

        [Fact]
        public void MenuOpensWithF10AndEscapeClosesTheTopmostLayerFirst()
        {
            using var run = new ClientRun();
            run.Login();
            run.Type("key F10");
            run.WaitFor("Вернуться в мир");
            run.Type("click \"Промокод\"");
            run.WaitFor("\"ОК\"");
            // The promo dialog is opened over the menu so that one Escape can be seen to close
            // only the dialog, while the menu text is still found.
            run.Type("key Escape");
            Assert.DoesNotContain("\"ОК\"", run.WaitFor("Вернуться в мир"));
            // The three frames give the client time to redraw, since Screen reads the current dump
            // without waiting.
            run.Type("key F10", "frames 3");
            Assert.DoesNotContain("Вернуться в мир", run.Screen());
        }

        [Fact]
        public void PromoCodeIsCheckedThenSentAndTheServersAnswerShows()
        {
            // The script holds its reply until the client sends promo_redeem, so the success
            // message can only appear after the code was sent.
            using var run = new ClientRun(script: "{\"wait\":\"promo_redeem\"}\n{\"type\":\"promo_result\",\"success\":true,\"message\":\"Награда получена.\"}\n");
            run.Login();
            run.Type("key F10");
            run.WaitFor("Вернуться в мир");
            run.Type("click \"Промокод\"");
            run.WaitFor("\"ОК\"");
            // ab-12 fails the check named in the message, which happens before anything is sent;
            // the field already shows the text upper-cased.
            run.Type("click 960 455", "type ab-12", "click \"ОК\"");
            Assert.Contains("field \"AB-12\"", run.WaitFor("Введите от 5 до 32 латинских букв и цифр."));
            // Five Backspaces clear the five characters of AB-12, and the quoted text puts spaces
            // round gift2025. The field then shows GIFT2025, so the spaces are dropped and the
            // letters upper-cased, and Return submits it.
            run.Type("key Backspace", "key Backspace", "key Backspace", "key Backspace", "key Backspace", "type \" gift2025 \"", "key Return");
            Assert.Contains("field \"GIFT2025\"", run.WaitFor("Награда получена."));
            run.WaitForLog("\"code\":\"GIFT2025\",\"type\":\"promo_redeem\"");
            // Single proves that the refused first attempt never reached the server.
            Assert.Single(run.Sent("promo_redeem"));
        }

        [Fact]
        public void SoundAndDisplayChoicesSurviveARestart()
        {
            // The prefs text is read inside the using block, after Quit returned 0, and kept for
            // the second run.
            string prefs;
            using (var run = new ClientRun(withServer: false))
            {
                run.WaitFor("Настройки игры");
                run.Type("click \"Настройки игры\"");
                run.WaitFor("Применить");
                run.Type("click \"Звук\"", "click 1013 353", "click \"Экран\"");
                Assert.Contains("1920 × 1080", run.WaitFor("Разрешение"));
                // With windowed mode chosen, one step with the ‹ arrow from 1920 × 1080 gives the
                // 1600x900 that the screen line then reports.
                run.Type("click \"В окне\"", "click \"‹\"", "click \"Применить\"");
                run.WaitFor("screen 1600x900");
                Assert.Equal(0, run.Quit());
                prefs = File.ReadAllText(Path.Combine(run.Folder, "game", "Obvera_Data", "Persistent", "PlayerPrefs.json"));
            }
            Assert.Contains("\"Lorderon.Display.Fullscreen\": 0", prefs);
            // The sound settings are stored as a JSON string inside the prefs JSON, so their
            // quotes show up escaped in the file, hence the extra backslashes.
            Assert.Contains("\\\"master\\\":40,", prefs);
            // The second run starts from the saved prefs, and its first screen reports 1600x900
            // before any setting is opened.
            using var again = new ClientRun(withServer: false, playerPrefs: prefs);
            Assert.StartsWith("screen 1600x900", again.WaitFor("Настройки игры"));
            again.Type("click \"Настройки игры\"");
            again.WaitFor("Применить");
            again.Type("click \"Звук\"");
            Assert.Contains("label \"40 %\"", again.WaitFor("Общая громкость"));
        }

        /// <summary>A saved size no longer offered gives way to the desktop's, and the command line's size to the saved
        /// one; saved sound levels out of range are clamped at the start.</summary>
        [Theory]
        [InlineData(1234, 567, "", "screen 1920x1080")]
        [InlineData(1600, 900, "-screen-width 1280 -screen-height 720", "screen 1280x720")]
        public void SavedSettingsGiveWayAtTheStart(int width, int height, string arguments, string expected)
        {
            // The sound settings sit as an escaped JSON string inside the prefs object, the same
            // shape the restart test found in the saved file. Master 250 and music -5 are out of
            // range, so the Sound tab must show 100 %, 0 % and the untouched 60 %.
            var prefs = "{\"Lorderon.Display.Width\":" + width + ",\"Lorderon.Display.Height\":" + height + ",\"Lorderon.Display.Fullscreen\":0,"
                + "\"Lorderon.ClientSettings.v1\":\"{\\\"sound\\\":{\\\"master\\\":250,\\\"music\\\":-5,\\\"voice\\\":60}}\"}";
            using var run = new ClientRun(withServer: false, arguments: arguments, playerPrefs: prefs);
            Assert.StartsWith(expected, run.WaitFor("Настройки игры"));
            run.Type("click \"Настройки игры\"");
            run.WaitFor("Применить");
            run.Type("click \"Звук\"");
            var screen = run.WaitFor("Общая громкость");
            Assert.Contains("label \"100 %\"", screen);
            Assert.Contains("label \"0 %\"", screen);
            Assert.Contains("label \"60 %\"", screen);
        }

        [Fact]
        public void MinimapPansOnALeftClickAndSendsAMoveOnARightClick()
        {
            using var run = new ClientRun();
            run.Login();
            // The pointer rests at the centre of 1920x1080 for 60 frames so the camera settles
            // before the label's position is taken.
            run.Type("move 960 540", "frames 60");
            var before = Hero(run.Screen());
            // A left click at this point pans the camera and moves the label, but must put no move
            // in the server log; the right click below must send one.
            run.Type("click 140 940", "frames 60");
            Assert.NotEqual(before, Hero(run.Screen()));
            Assert.DoesNotContain("\"type\":\"move\"", run.ServerLog);
            run.Type("rclick 200 900");
            run.WaitForLog("\"type\":\"move\"");
        }

        [Fact]
        public void CameraPansZoomsDragsScrollsAtTheEdgeAndComesBackToTheHero()
        {
            using var run = new ClientRun();
            run.Login();
            run.Type("move 960 540", "frames 60");
            var home = Hero(run.Screen());
            // Holding d for 20 frames pans the view, so the label moves left by at least 100
            // pixels.
            run.Type("hold d", "frames 20", "release d", "frames 60");
            Assert.InRange(Hero(run.Screen()).x, 0, home.x - 100);
            // Space re-centres, and the label comes back to exactly the same point.
            run.Type("key space", "frames 60");
            Assert.Equal(home, Hero(run.Screen()));
            // Three wheel steps zoom out, which leaves the label lower on screen than at home.
            run.Type("wheel 3", "frames 60");
            var zoomed = Hero(run.Screen());
            Assert.True(zoomed.y > home.y, "zooming out brings the name nearer the hero");
            // The middle drag goes 200 pixels left, and the label must move by the same 200, give
            // or take 20.
            run.Type("mdrag 900 500 700 500", "frames 60");
            Assert.InRange(Hero(run.Screen()).x, zoomed.x - 220, zoomed.x - 180);
            // After re-centring, the pointer rests at the right edge (x 1919) for 20 frames, and
            // the view scrolls far enough to move the label at least 50 pixels left.
            run.Type("key space", "frames 60", "move 1919 540", "frames 20", "move 960 540", "frames 60");
            Assert.InRange(Hero(run.Screen()).x, 0, zoomed.x - 50);
            // After the click at 299 882 the same edge rest leaves the label where it was, so that
            // click must turn edge scrolling off.
            run.Type("key space", "frames 60", "click 299 882", "move 1919 540", "frames 20", "move 960 540", "frames 60");
            Assert.Equal(zoomed, Hero(run.Screen()));
        }
    }
}
