/*
 * These tests check how the launcher starts. Snapshot runs write a PNG of the window and exit, and
 * PngSize reads its size. Started without an element folder, the launcher opens a dialog titled
 * "Ellebex ..." whose result is checked on disk.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace IxlaNix.Tests
{
    public class StartTests
    {
        static int[] PngSize(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            // PNG starts with an 8-byte signature, then the IHDR chunk's 4-byte length and 4-byte
            // type. Width and height follow as big-endian 32-bit values at bytes 16-19 and 20-23.
            return new[] { b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23] };
        }

        [Fact]
        public void SnapshotIsTheWindowAtItsScaleAndEnds()
        {
            using (var g = new Game())
            {
                g.Run("--scale 1 --snapshot " + g["a.png"] + " --shot-at 1500");
                g.Run("--scale 1.5 --snapshot " + g["b.png"] + " --shot-at 1500");
                // At scale 1.5, 960×600 becomes 1440×900.
                Assert.Equal(new[] { 960, 600 }, PngSize(g["a.png"]));
                Assert.Equal(new[] { 1440, 900 }, PngSize(g["b.png"]));
            }
        }

        [Fact]
        public void InstallCopiesTheLauncherAndStartsTheCopy()
        {
            using (var g = new Game(false))
            {
                string to = Path.Combine(g.Dir, "new folder");
                g.Start("");
                // The ^Ellebex . pattern matches the dialog's title, not the main window's title,
                // which is exactly Ellebex.
                Game.X("search --sync --name \"^Ellebex .\" mousemove --window %1 100 80 click 1");
                Game.X("key ctrl+a");
                Game.X("type --delay 20 \"" + to + "\"");
                Game.X("key Return");
                // The copy runs from the new folder and is not Game's proc, so Dispose would not
                // kill it. pkill -f on the folder's path ends it in the finally block.
                try
                {
                    // Waits up to 20 s (200 × 100 ms). A log in the new folder is taken as proof
                    // that the copy started.
                    for (int i = 0; i < 200 && !File.Exists(Path.Combine(to, "IxlaNix.log")); i++) Thread.Sleep(100);
                    Assert.True(File.Exists(Path.Combine(to, "IxlaNix.log")), "the copy did not start");
                    Assert.Equal(File.ReadAllBytes(g["IxlaNix.exe"]), File.ReadAllBytes(Path.Combine(to, "IxlaNix.exe")));
                    Assert.Equal(File.ReadAllText(g["IxlaNix.ini"]), File.ReadAllText(Path.Combine(to, "IxlaNix.ini")));
                }
                finally { Process.Start("pkill", "-f \"" + to + "\"").WaitForExit(); }
            }
        }

        [Fact]
        public void CancelEndsWithoutAWindow()
        {
            using (var g = new Game(false))
            {
                var p = g.Start("");
                Game.X("search --sync --name \"^Ellebex .\" mousemove --window %1 100 80 click 1");
                Game.X("key Escape");
                Assert.True(p.WaitForExit(20000));
                // No IxlaNix.log means the launcher did not get as far as its main window.
                Assert.False(File.Exists(g["IxlaNix.log"]));
            }
        }
    }
}
