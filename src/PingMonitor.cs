/*
 * Monitors a game server from a background thread: about once a second it pings the resolved
 * address and passes each result to Line as a ChatLine, and every 60 seconds it checks whether the
 * server's TCP port accepts connections. Start launches the loop; Stop only sets a flag that the
 * loop and its sleeps poll. History is locked on every change, while the counters are written
 * without locks.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace IxlaNix
{
    /// <summary>Проверяет связь ровно как команда «ping»: host-имя резолвится заново, ICMP по
    /// реальному адресу, TTL как в TCP/IP. Отдельно раз в минуту дёргает сам сервис — открыт ли порт.</summary>
    class PingMonitor
    {
        /// <summary>
        /// Sent counts every probe, including ones that threw; Received and Sum cover replies only.
        /// World is 0 until the first port check, then 1 for open or -1 for closed.
        /// </summary>
        public int Sent, Received, Sum, Last = -1, World;
        public readonly List<int> History = new List<int>();
        public Action<ChatLine> Line;
        volatile bool stop;

        public void Start()
        {
            Thread t = new Thread(Loop);
            t.IsBackground = true;
            t.Start();
        }

        public void Stop() { stop = true; }

        void Emit(int tone, string text, int ms)
        {
            ChatLine l = new ChatLine();
            l.Src = 0;
            l.Tone = tone;
            l.Text = text;
            l.Ms = ms;
            if (Line != null) Line(l);
        }

        void Hist(int v)
        {
            lock (History)
            {
                History.Add(v);
                // Only the newest 60 samples are kept, with -1 marking a lost one.
                if (History.Count > 60) History.RemoveAt(0);
            }
        }

        void Loop()
        {
            string host;
            int port;
            ServerLink.Target(out host, out port);
            byte[] data = System.Text.Encoding.ASCII.GetBytes("abcdefghijklmnopqrstuvwabcdefghi");
            DateTime nextWorld = DateTime.MinValue;
            string ip = "";
            // Counts failed pings in a row; at 5, the next pass resolves the host again.
            int staleDns = 0;
            while (!stop)
            {
                // адрес обновляется, только когда его ещё нет или сервер долго недоступен
                if (ip.Length == 0 || staleDns >= 5)
                {
                    string resolved = ServerLink.Resolve(host, 3000);
                    if (resolved == null)
                    {
                        Emit(2, L.T("Не удалось найти ") + host + L.T(" — проверьте подключение к интернету"), -1);
                        // Until resolving succeeds, nothing is pinged or counted; the loop retries
                        // after a 5-second pause.
                        Sleep(5000);
                        continue;
                    }
                    if (resolved != ip) Emit(0, L.T("Обмен пакетами с ") + host + " [" + resolved + "]", -1);
                    ip = resolved;
                    staleDns = 0;
                }

                if (DateTime.UtcNow >= nextWorld)
                {
                    int w = PortOpen(ip, port) ? 1 : -1;
                    // A message appears only when the state changes; since World starts at 0, the
                    // first check always reports.
                    if (w != World) Emit(w > 0 ? 1 : 2, w > 0 ? L.T("Сервер открыт, вход в игру доступен")
                        : (L.T("Сервер не принимает игроков (порт ") + port + L.T(" закрыт)")), -1);
                    World = w;
                    nextWorld = DateTime.UtcNow.AddSeconds(60);
                }

                DateTime t0 = DateTime.UtcNow;
                try
                {
                    using (Ping p = new Ping())
                    {
                        PingReply r = p.Send(ip, 2000, data, new PingOptions(128, true));
                        Sent++;
                        if (r.Status == IPStatus.Success)
                        {
                            int ms = (int)r.RoundtripTime;
                            Received++;
                            Sum += ms;
                            Last = ms;
                            staleDns = 0;
                            Hist(ms);
                            Emit(0, L.T("Ответ от сервера: время=") + (ms < 1 ? "<1" : ms.ToString())
                                + L.T("мс") + (r.Options != null ? " TTL=" + r.Options.Ttl : ""), ms);
                        }
                        else
                        {
                            Last = -1;
                            staleDns++;
                            Hist(-1);
                            string why = r.Status == IPStatus.TimedOut ? L.T("Превышен интервал ожидания для запроса")
                                : r.Status == IPStatus.DestinationHostUnreachable ? L.T("Заданный узел недоступен")
                                : (L.T("Ошибка передачи: ") + r.Status);
                            Emit(2, why, -1);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A thrown probe counts as sent and lost, so Loss includes it.
                    Sent++;
                    Last = -1;
                    staleDns++;
                    Hist(-1);
                    Emit(2, L.T("Сбой проверки связи: ") + (ex.InnerException ?? ex).Message, -1);
                }

                // Only the rest of the one-second period is slept, e.g. a 40 ms reply waits about
                // 960 ms, while a 2000 ms timeout waits none.
                int wait = 1000 - (int)(DateTime.UtcNow - t0).TotalMilliseconds;
                if (wait > 0) Sleep(wait);
            }
        }

        void Sleep(int ms)
        {
            // Steps of 100 ms let Stop take effect quickly; the total rounds up to a multiple of
            // 100, e.g. 950 sleeps 1000 ms.
            for (int w = 0; w < ms && !stop; w += 100) Thread.Sleep(100);
        }

        static bool PortOpen(string ip, int port)
        {
            try
            {
                using (TcpClient t = new TcpClient())
                {
                    IAsyncResult ar = t.BeginConnect(ip, port, null, null);
                    // No connection within 3 seconds counts as closed; a refusal throws in
                    // EndConnect, and the catch returns false.
                    if (!ar.AsyncWaitHandle.WaitOne(3000)) return false;
                    t.EndConnect(ar);
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Rounded percentage of lost probes, e.g. 3 of 8 gives 37.5, rounded to 38; Math.Round
        /// rounds halves to even, so 12.5 gives 12.
        /// </summary>
        public int Loss { get { return Sent == 0 ? 0 : (int)Math.Round(100.0 * (Sent - Received) / Sent); } }
        /// <summary>
        /// Integer mean of replies, -1 when there are none, e.g. Sum 101 over 2 replies gives 50.
        /// </summary>
        public int Avg { get { return Received == 0 ? -1 : Sum / Received; } }
    }
}
