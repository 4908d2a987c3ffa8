/*
 * Drives the client through login against a scripted server and checks its screen text and traffic
 * log: a welcome that reaches the world, refused entries that keep the login form, and an orderly
 * exit from the game menu. Each test owns one ClientRun, which its using declaration disposes.
 */
using Xunit;

namespace Obvera.Client.Tests
{
    public class LoginTests
    {
        [Fact]
        public void WelcomeEntersTheWorldAndTheGroundMovesAndStops()
        {
            using var run = new ClientRun();
            var screen = run.Login();
            Assert.Contains("label \"Hero\"", screen);
            Assert.DoesNotContain("Войти в мир", screen);
            // The ping reads «— мс» until the first pong after the welcome.
            string ping = run.WaitFor(" мс\"");
            // Polls for at most 20 seconds, advancing 10 frames and rereading the screen on each
            // pass, until the label holds digits before « мс».
            for (var until = System.DateTime.UtcNow.AddSeconds(20); !System.Text.RegularExpressions.Regex.IsMatch(ping, "label \"\\d+ мс\"") && System.DateTime.UtcNow < until; ping = run.Screen()) run.Type("frames 10");
            Assert.Matches("label \"\\d+ мс\"", ping);
            // A left click in the world is logged as move_target, and the x key then logs stopped.
            run.Type("click 900 500");
            run.WaitForLog("\"type\":\"move_target\"");
            run.Type("key x");
            run.WaitForLog("\"type\":\"stopped\"");
            Assert.Equal(0, run.Quit());
        }

        /// <summary>A refused login, and a welcome with another action-slot count, leave the form with the message.</summary>
        [Theory]
        [InlineData("", "wrong12", "Неверный логин или пароль.")]
        [InlineData("--action-slots 12", "secret1", "Версии инвентаря клиента и сервера различаются")]
        public void RefusedEntryShowsTheMessageAndTheForm(string serverArguments, string password, string message)
        {
            using var run = new ClientRun(serverArguments: serverArguments);
            var screen = run.Login(password, message);
            Assert.Contains("Войти в мир", screen);
            Assert.DoesNotContain("label \"Hero\"", screen);
        }

        [Fact]
        public void LeavingFromTheGameMenuLogsOutThenQuits()
        {
            using var run = new ClientRun();
            run.Login();
            run.Type("key F10");
            run.WaitFor("Выйти из игры");
            run.Type("click \"Выйти из игры\"");
            Assert.Equal(0, run.Quit());
            // The log is still read after Quit has returned 0, and it must hold an incoming close
            // control frame.
            run.WaitForLog("\"dir\":\"in\",\"control\":\"close\"");
        }
    }
}
