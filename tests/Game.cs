/*
 * Game builds a throwaway launcher folder per test. Tests either run IxlaNix.exe under Mono as a
 * command-line tool (Run) or start its window and drive it with xdotool (Start, X, Click),
 * watching IxlaNix.log through Log and WaitLog. Parallel test runs are turned off for the
 * assembly, since Click targets the first window titled Ellebex, and a second launcher open at the
 * same time could receive those clicks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxlaNix.Tests
{
    /// <summary>
    /// A temporary game folder with the built IxlaNix.exe, run under Mono; the update server and
    /// the game server point at closed ports on this machine unless a test says otherwise.
    /// </summary>
    sealed class Game : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ixlanix-" + Guid.NewGuid().ToString("N"));
        Process proc;

        public Game(bool element = true)
        {
            Directory.CreateDirectory(Dir);
            File.Copy(Path.Combine(Bin, "IxlaNix.exe"), Path.Combine(Dir, "IxlaNix.exe"));
            if (element) Directory.CreateDirectory(Path.Combine(Dir, "element"));
            // Both ports come from FreePort, which releases its port at once. Nothing listens on
            // them, so by default the update check and the game server check fail.
            Write("IxlaNix.ini", "update_url=http://127.0.0.1:" + FreePort() + "/\n");
            Server("127.0.0.1", FreePort());
        }

        public string this[string rel] { get { return Path.Combine(Dir, rel); } }

        public void Write(string rel, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this[rel]));
            File.WriteAllText(this[rel], text);
        }

        public void Server(string host, int port)
        {
            Write("IxlaNix.server", "ELLEBEX\n" + host + "\n" + port + "\n\n\n");
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the system pick an unused port. The listener is stopped
            // before returning, so the port is free again but not reserved for the caller.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public Process Start(string args)
        {
            var si = new ProcessStartInfo("mono", "IxlaNix.exe " + args)
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // MONO_IOMAP=all makes Mono match file paths regardless of case and of backslashes, as
            // Windows code expects.
            si.EnvironmentVariables["MONO_IOMAP"] = "all";
            // proc holds only the latest process, so Dispose kills only the last one started
            // through this Game.
            proc = Process.Start(si);
            return proc;
        }

        // Runs the launcher to its end and returns what it printed.
        public string Run(string args)
        {
            var p = Start(args);
            // Output is read to its end before waiting. ReadToEnd returns only once the launcher
            // closes its output, and reading first means a full pipe never blocks it.
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000), "the launcher did not end");
            return output;
        }

        public string Log()
        {
            try
            {
                // FileShare.ReadWrite lets this read the log while the launcher still holds it
                // open for writing. A missing log throws FileNotFoundException, an IOException,
                // and gives "".
                using (var s = new FileStream(this["IxlaNix.log"], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
            }
            catch (IOException) { return ""; }
        }

        public void WaitLog(string text, int seconds = 20)
        {
            // Polls ten times a second, at most seconds*10 times (200 tries, about 20 s, by
            // default). The final Assert then fails with the log's text if the line never
            // appeared.
            for (int i = 0; i < seconds * 10 && Log().IndexOf(text) < 0; i++) Thread.Sleep(100);
            Assert.Contains(text, Log());
        }

        // xdotool on the launcher's window; coordinates are the window's own at --scale 1.
        public static void X(string args)
        {
            using (var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false }))
                p.WaitForExit(20000);
        }

        public static void Click(int x, int y)
        {
            // %1 is the first window whose name is exactly Ellebex, and the mouse moves relative
            // to it. The half-second pause lets the launcher handle the click before the test goes
            // on.
            X("search --sync --name ^Ellebex$ mousemove --window %1 " + x + " " + y + " click 1");
            Thread.Sleep(500);
        }

        public void Dispose()
        {
            try { if (proc != null && !proc.HasExited) proc.Kill(); }
            catch (InvalidOperationException) { }
            // A short pause after Kill, before deleting the folder the process was using. An
            // IOException while deleting is ignored, so a leftover folder does not fail the test.
            Thread.Sleep(300);
            try { Directory.Delete(Dir, true); }
            catch (IOException) { }
        }
    }
}
