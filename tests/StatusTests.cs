/*
 * These tests check the game server status. The launcher is pointed at an open port
 * (Site.GamePort), a closed port, or a host that does not resolve, and its log is read.
 * PingMonitor's figures are checked directly.
 */
using Xunit;

namespace IxlaNix.Tests
{
    public class StatusTests
    {
        [Fact]
        public void OpenServerIsPinged()
        {
            using (var site = new Site())
            using (var g = new Game())
            {
                // The stub accepts and closes connections on this port, which is enough for the
                // launcher to report the server as open and to measure a response time.
                g.Server("127.0.0.1", site.GamePort);
                g.Run("--snapshot " + g["s.png"] + " --shot-at 2500");
                Assert.Contains("[Система] Обмен пакетами с 127.0.0.1 [127.0.0.1]", g.Log());
                Assert.Contains("[Система] Сервер открыт, вход в игру доступен", g.Log());
                Assert.Contains("[Система] Ответ от сервера: время=", g.Log());
            }
        }

        [Fact]
        public void ClosedPortAndUnknownHost()
        {
            using (var g = new Game())
            {
                int port = Game.FreePort();
                g.Server("127.0.0.1", port);
                g.Run("--snapshot " + g["s.png"] + " --shot-at 1500");
                Assert.Contains("Сервер не принимает игроков (порт " + port + " закрыт)", g.Log());
                // The .invalid top-level domain is reserved and never resolves.
                g.Server("nowhere.invalid", port);
                g.Run("--snapshot " + g["s.png"] + " --shot-at 1500");
                Assert.Contains("[Система] Не удалось найти nowhere.invalid", g.Log());
            }
        }

        [Fact]
        public void Figures()
        {
            var p = new PingMonitor { Sent = 3, Received = 2, Sum = 9 };
            // Both expected values agree with integer division: loss (3−2)·100/3 = 33, and average
            // 9/2 = 4.
            Assert.Equal(33, p.Loss);
            Assert.Equal(4, p.Avg);
            p = new PingMonitor();
            Assert.Equal(0, p.Loss);
            // With nothing sent, loss is 0 rather than a division by zero, and the average is −1.
            Assert.Equal(-1, p.Avg);
        }
    }
}
