/*
 * Starts the client through ClientRun, types input commands and waits for text on its screen dump.
 * Without a server, the login form shows its fields and buttons, an empty login is refused with a
 * hint, and quitting exits with code 0. With a server, each registration either fails a field
 * check with its message or shows the new hero's name.
 */
using Xunit;

namespace Obvera.Client.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoginFormShowsAndQuitEndsTheProgram()
        {
            using var run = new ClientRun(withServer: false);
            var screen = run.WaitFor("Войти в мир");
            Assert.Contains("\"Логин\"", screen);
            Assert.Contains("password \"\"", screen);
            Assert.Contains("Регистрация", screen);
            Assert.Contains("Настройки игры", screen);
            run.Type("click \"Войти в мир\"");
            run.WaitFor("Проверь логин и пароль.");
            Assert.Equal(0, run.Quit());
        }

        /// <summary>The form's checks, then a registration that passes them enters the world.</summary>
        [Theory]
        [InlineData("newbie", "secret9", "secret9", "Newbie", "newbie@example.test", "label \"Newbie\"")]
        [InlineData("hero", "short", "", "", "", "Проверь логин и пароль.")]
        [InlineData("hero", "secret1", "secret2", "Hero", "hero@example.test", "Пароли не совпадают.")]
        [InlineData("hero", "secret1", "secret1", "", "hero@example.test", "Заполни имя персонажа и почту.")]
        public void RegistrationChecksItsFieldsThenEntersTheWorld(string login, string password, string repeat, string name, string mail, string message)
        {
            using var run = new ClientRun();
            run.WaitFor("Войти в мир");
            run.Type("click \"Регистрация\"");
            run.WaitFor("Создать героя");
            // Each click at x 342 focuses the next field down the form, in 74-pixel steps from 428
            // to 724, and the type command after it fills that field; the last click submits the
            // form.
            run.Type("click 342 428", "type " + login, "click 342 502", "type " + password, "click 342 576", "type " + repeat,
                "click 342 650", "type " + name, "click 342 724", "type " + mail, "click \"Создать героя\"");
            run.WaitFor(message);
        }
    }
}
