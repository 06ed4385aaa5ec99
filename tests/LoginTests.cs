/*
 * These tests check sign-in. The first drives the window: an empty login is refused, then a typed
 * login and password start GameClient.exe in place of elementclient.exe, and the test reads the
 * arguments it recorded. The second calls Auth.Login against the stub's /login, which returns null
 * on success and a message otherwise.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace IxlaNix.Tests
{
    public class LoginTests
    {
        [Fact]
        public void EnterInThePasswordBoxStartsTheGame()
        {
            using (var g = new Game())
            {
                // The copied client is expected to write elementclient.args, holding its arguments
                // on the first line and its folder on the second.
                File.Copy(Path.Combine(Game.Bin, "GameClient.exe"), g["element/elementclient.exe"]);
                g.Start("--scale 1 --snapshot " + g["s.png"] + " --shot-at 25000");
                g.WaitLog("Ошибка: ");
                Game.Click(600, 180);
                Game.X("key Return");
                g.WaitLog("Введите логин");
                // Return with no login only asks for one, and no client is started.
                Assert.False(File.Exists(g["element/elementclient.args"]));

                Game.Click(510, 212);
                Game.Click(600, 132);
                Game.X("type hero");
                Game.Click(600, 180);
                Game.X("type pw1");
                Game.X("key Return");
                // The check failed, so the launcher asks whether to play anyway.
                Thread.Sleep(1500);
                // Focuses the launcher's window and presses Return to answer the question in the
                // comment above.
                Game.X("search --name ^Ellebex$ windowfocus --sync %@ key Return");
                g.WaitLog("Игра запущена. Удачной охоты!");
                g.WaitLog("Игра закрыта. Для нового входа введите пароль.");
                string[] run = File.ReadAllLines(g["element/elementclient.args"]);
                // The login and password must reach the client unchanged, in the form user:hero
                // pwd:pw1.
                Assert.Equal("nocpw console:1 user:hero pwd:pw1", run[0]);
                Assert.Equal(Path.GetFullPath(g["element"]), Path.GetFullPath(run[1]));
                Assert.Contains("login=hero", File.ReadAllText(g["IxlaNix.ini"]));
            }
        }

        [Fact]
        public void SignInAgainstTheServer()
        {
            using (var site = new Site())
            {
                // The second account has a quote and a backslash in its login. It passes only if
                // the JSON escaping in Auth.Login is undone by the stub's Regex.Unescape.
                site.Write("accounts.txt", "hero right\nhe\"r\\o right\n");
                string url = site.Url + "login", token;
                Assert.Null(Auth.Login(url, "hero", "right", out token));
                Assert.Matches("^[0-9a-f]{32}$", token);
                Assert.Null(Auth.Login(url, "he\"r\\o", "right", out token));
                // An empty login does not match the stub's pattern, which needs at least one
                // character, so the stub answers 400.
                Assert.Equal("Сервер входа не принял запрос", Auth.Login(url, "", "right", out token));
                // The successful sign-in above reset hero's count to 0. These five wrong passwords
                // raise it to 1 through 5, each under 6, so each gets 401.
                for (int i = 1; i < 6; i++) Assert.Equal("Неверный логин или пароль", Auth.Login(url, "hero", "wrong", out token));
                // The sixth failure makes the count 6, so the stub answers 429, and no token is
                // set.
                Assert.Equal("Слишком много попыток входа — подождите минуту", Auth.Login(url, "hero", "wrong", out token));
                Assert.Null(token);
                // A port from FreePort has no listener, so the connection itself fails.
                Assert.StartsWith("Нет связи с сервером входа (", Auth.Login("http://127.0.0.1:" + Game.FreePort() + "/login", "hero", "right", out token));
            }
        }
    }
}
