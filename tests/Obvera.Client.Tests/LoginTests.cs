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
            Assert.Matches("label \"\\d+ мс\"", screen);
            run.Type("click 900 500");
            run.WaitForLog("\"type\":\"move_target\"");
            run.Type("key x");
            run.WaitForLog("\"type\":\"stopped\"");
            Assert.Equal(0, run.Quit());
        }

        [Fact]
        public void RegistrationEntersTheWorld()
        {
            using var run = new ClientRun();
            run.WaitFor("Войти в мир");
            run.Type("click \"Регистрация\"");
            run.WaitFor("Создать героя");
            run.Type("click 342 428", "type newbie", "click 342 502", "type secret9", "click 342 576", "type secret9",
                "click 342 650", "type Newbie", "click 342 724", "type newbie@example.test", "click \"Создать героя\"");
            Assert.Contains("label \"Newbie\"", run.WaitFor("Меню"));
            Assert.Contains("newbie\tsecret9\tNewbie", System.IO.File.ReadAllText(System.IO.Path.Combine(run.Folder, "accounts.txt")));
        }

        [Fact]
        public void RefusedLoginShowsTheServersMessageAndTheForm()
        {
            using var run = new ClientRun();
            run.WaitFor("Войти в мир");
            run.Type("type hero", "click 342 596", "type wrong12", "click \"Войти в мир\"");
            var screen = run.WaitFor("Неверный логин или пароль.");
            Assert.Contains("Войти в мир", screen);
        }

        [Fact]
        public void WelcomeWithAnotherSlotCountShowsTheVersionMessage()
        {
            using var run = new ClientRun(serverArguments: "--action-slots 12");
            run.WaitFor("Войти в мир");
            run.Type("type hero", "click 342 596", "type secret1", "click \"Войти в мир\"");
            var screen = run.WaitFor("Версии инвентаря клиента и сервера различаются");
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
            run.WaitForLog("\"dir\":\"in\",\"control\":\"close\"");
        }
    }
}
