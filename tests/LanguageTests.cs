/*
 * These tests check the game language switch. --lang-apply copies element/lang/en into element,
 * keeping subfolders, and prints how many files it copied. Clicking in the window stores or
 * removes lang= in IxlaNix.ini and writes the result to the log.
 */
using System;
using System.IO;
using Xunit;

namespace IxlaNix.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void LangApplyCopiesTheEnglishFiles()
        {
            using (var g = new Game())
            {
                g.Write("IxlaNix.ini", "lang=en\n");
                // With lang=en set but no element/lang/en folder, nothing is copied and the
                // launcher prints a hint instead.
                Assert.Equal("English language files are not downloaded yet — press «Check» (F2)", g.Run("--lang-apply").Trim());
                g.Write("element/lang/en/a.txt", "A");
                g.Write("element/lang/en/sub/b.txt", "B");
                Assert.Equal("Game language: English (files: 2)", g.Run("--lang-apply").Trim());
                Assert.Equal("A", File.ReadAllText(g["element/a.txt"]));
                Assert.Equal("B", File.ReadAllText(g["element/sub/b.txt"]));
                // A second run with nothing changed copies nothing, which shows that files already
                // in place are skipped.
                Assert.Equal("Game language: English (files: 0)", g.Run("--lang-apply").Trim());
                // Same size, other content, times half a second apart: copied.
                g.Write("element/lang/en/c.txt", "E");
                g.Write("element/c.txt", "R");
                var t = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(g["element/lang/en/c.txt"], t);
                // Here the target is the newer file, yet it is still overwritten with the language
                // file's content.
                File.SetLastWriteTimeUtc(g["element/c.txt"], t.AddMilliseconds(500));
                Assert.Equal("Game language: English (files: 1)", g.Run("--lang-apply").Trim());
                Assert.Equal("E", File.ReadAllText(g["element/c.txt"]));
            }
        }

        [Fact]
        public void SwitchInTheWindowStoresTheLanguage()
        {
            using (var g = new Game())
            {
                g.Start("--scale 1 --snapshot " + g["s.png"] + " --shot-at 15000");
                g.WaitLog("Ошибка: ");
                Game.Click(757, 523);
                Assert.Contains("lang=en", File.ReadAllText(g["IxlaNix.ini"]));
                g.WaitLog("[Launcher] English language files are not downloaded yet");
                Game.Click(693, 523);
                // Switching back to Russian removes the lang= key entirely instead of writing
                // another value, and the launcher logs a count of zero files.
                Assert.DoesNotContain("lang=", File.ReadAllText(g["IxlaNix.ini"]));
                g.WaitLog("[Лаунчер] Язык игры: русский (файлов: 0)");
            }
        }
    }
}
