// Stand-in for the ELLEBEX update server, web sign-in and game server port: not the real servers.
// Serves a folder over HTTP on 127.0.0.1 (Range answered 206, 416 past the end, 404 when missing),
// checks POST /login against accounts.txt in that folder, and, given a game port, accepts and
// closes TCP connections there. It cannot sign update lists.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace StubServer
{
    /// <summary>
    /// Start runs each accept loop on its own background thread that stops silently once Stop
    /// closes the listener, hands every HTTP request to the thread pool, and keeps the failed-login
    /// counts in fails shared across those threads under a lock.
    /// </summary>
    public class Server
    {
        readonly string dir;
        readonly HttpListener http = new HttpListener();
        readonly TcpListener game;
        readonly Dictionary<string, int> fails = new Dictionary<string, int>();
        public Action<string> Log = Console.WriteLine;

        public Server(string dir, int port, int gamePort)
        {
            this.dir = Path.GetFullPath(dir);
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            if (gamePort > 0) game = new TcpListener(IPAddress.Loopback, gamePort);
        }

        // StubServer FOLDER PORT [GAME_PORT]
        static void Main(string[] args)
        {
            new Server(args[0], int.Parse(args[1]), args.Length > 2 ? int.Parse(args[2]) : 0).Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            http.Start();
            Loop(delegate { var c = http.GetContext(); ThreadPool.QueueUserWorkItem(delegate { Serve(c); }); });
            if (game == null) return;
            game.Start();
            Loop(delegate { game.AcceptTcpClient().Close(); });
        }

        public void Stop()
        {
            http.Close();
            if (game != null) game.Stop();
        }

        static void Loop(Action step)
        {
            var t = new Thread(delegate ()
            {
                try { while (true) step(); }
                catch (Exception) { }
            });
            t.IsBackground = true;
            t.Start();
        }

        void Serve(HttpListenerContext c)
        {
            var q = c.Request;
            string range = q.Headers["Range"];
            Log(q.HttpMethod + " " + q.Url.AbsolutePath + (range != null ? " " + range : ""));
            try
            {
                if (q.HttpMethod == "POST" && q.Url.AbsolutePath == "/login") Login(c);
                else SendFile(c, range);
            }
            catch (Exception ex) { Log("error: " + ex.Message); }
            try { c.Response.Close(); }
            catch (Exception) { }
        }

        void SendFile(HttpListenerContext c, string range)
        {
            string rel = Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/');
            string path = Path.GetFullPath(Path.Combine(dir, rel));
            if (rel.Length == 0 || !path.StartsWith(dir) || !System.IO.File.Exists(path))
            {
                c.Response.StatusCode = 404;
                return;
            }
            byte[] data = System.IO.File.ReadAllBytes(path);
            long from = 0, to = data.Length - 1;
            Match m = range != null ? Regex.Match(range, @"^bytes=(\d+)-(\d*)$") : Match.Empty;
            if (m.Success)
            {
                from = long.Parse(m.Groups[1].Value);
                if (m.Groups[2].Length > 0) to = Math.Min(to, long.Parse(m.Groups[2].Value));
                if (from >= data.Length || from > to)
                {
                    c.Response.StatusCode = 416;
                    c.Response.AddHeader("Content-Range", "bytes */" + data.Length);
                    return;
                }
                c.Response.StatusCode = 206;
                c.Response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + data.Length);
            }
            c.Response.ContentLength64 = to - from + 1;
            c.Response.OutputStream.Write(data, (int)from, (int)(to - from + 1));
        }

        // Auth's JSON with a login and a password, neither empty: 200 with a new token, 401, 400, 429.
        void Login(HttpListenerContext c)
        {
            string body;
            using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            const string str = "\"((?:[^\"\\\\]|\\\\.)+)\"";
            Match m = Regex.Match(body, "^\\s*\\{\\s*\"login\"\\s*:\\s*" + str + "\\s*,\\s*\"password\"\\s*:\\s*" + str + "\\s*\\}\\s*$");
            if (!m.Success)
            {
                Reply(c, 400, "{\"ok\":false}");
                return;
            }
            string login = Regex.Unescape(m.Groups[1].Value), password = Regex.Unescape(m.Groups[2].Value);
            bool ok = false;
            string accounts = Path.Combine(dir, "accounts.txt");
            if (System.IO.File.Exists(accounts))
                foreach (string line in System.IO.File.ReadAllLines(accounts))
                    if (line.Trim() == login + " " + password) ok = true;
            int n;
            lock (fails)
            {
                fails.TryGetValue(login, out n);
                fails[login] = n = ok ? 0 : n + 1;
            }
            if (n >= 6) Reply(c, 429, "{\"ok\":false}");
            else if (!ok) Reply(c, 401, "{\"ok\":false}");
            else
            {
                var token = new byte[16];
                using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(token);
                Reply(c, 200, "{\"ok\":true,\"token\":\"" + BitConverter.ToString(token).Replace("-", "").ToLowerInvariant() + "\"}");
            }
        }

        static void Reply(HttpListenerContext c, int code, string json)
        {
            byte[] b = Encoding.UTF8.GetBytes(json);
            c.Response.StatusCode = code;
            c.Response.ContentType = "application/json";
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
        }
    }
}
