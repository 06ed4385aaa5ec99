/*
 * These tests check updating. Whole-launcher runs test the signature check and a missing server.
 * Updater's private DownloadAll and ParseNews are called through reflection against a Site, and
 * Manifest.Parse, CompareVersions and HashCache are called directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace IxlaNix.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// A minimal list: header, serial and a server line. The server line would rewrite
        /// IxlaNix.server if the list were applied.
        /// </summary>
        const string LIST = "ellebex-manifest 1\nserial 5\nserver ELLEBEX 127.0.0.1 29000\n";

        [Fact]
        public void UnsignedListIsRefusedAndNothingApplied()
        {
            using (var site = new Site())
            using (var g = new Game())
            {
                site.Write("manifest.txt", LIST);
                site.Write("manifest.sig", Convert.ToBase64String(new byte[256]));
                g.Write("IxlaNix.ini", "update_url=" + site.Url + "\n");
                // IxlaNix.server is removed first, so its absence at the end shows the list's
                // server line was not applied.
                File.Delete(g["IxlaNix.server"]);
                g.Run("--snapshot " + g["s.png"] + " --shot-at 3000");
                Assert.Contains("Ошибка: Подпись списка обновлений неверна — обновление отменено", g.Log());
                Assert.Contains("GET /manifest.txt", site.Requests);
                Assert.Contains("GET /manifest.sig", site.Requests);
                Assert.False(File.Exists(g["IxlaNix.manifest"]));
                Assert.False(File.Exists(g["IxlaNix.server"]));
            }
        }

        [Fact]
        public void NoServerIsReported()
        {
            using (var g = new Game())
            {
                // Game's default update_url points at a closed port.
                g.Run("--snapshot " + g["s.png"] + " --shot-at 4000");
                Assert.Contains("Ошибка: Нет связи с сервером обновлений", g.Log());
            }
        }

        static string Sha(byte[] b)
        {
            using (var s = SHA256.Create()) return Crypto.Hex(s.ComputeHash(b));
        }

        [Fact]
        public void DownloadStepFetchesRetriesAndResumes()
        {
            using (var site = new Site())
            using (var g = new Game())
            {
                var files = new Dictionary<string, byte[]>
                {
                    { "a.txt", Encoding.UTF8.GetBytes("alpha") },
                    { "sub/b.bin", new byte[300000] },
                    { "part.bin", Encoding.UTF8.GetBytes(new string('x', 5000) + Guid.NewGuid()) },
                };
                // A fixed seed makes the 300000 bytes the same on every run.
                new Random(1).NextBytes(files["sub/b.bin"]);
                var need = new List<ManifestFile>();
                foreach (var f in files)
                {
                    site.Write("files/" + f.Key + ".gz", Site.Gz(f.Value));
                    need.Add(new ManifestFile { Path = f.Key, Url = f.Key, Sha = Sha(f.Value), Size = f.Value.Length });
                }
                byte[] partGz = Site.Gz(files["part.bin"]);
                // Only the first 20 bytes of part.bin's gzip are placed as a partial download.
                // Resuming must then ask for bytes=20-, which the stub answers with 206.
                Array.Resize(ref partGz, 20);
                File.WriteAllBytes(g["part.bin.ellebex-gz"], partGz);
                site.Write("files/bad.txt.gz", Site.Gz(Encoding.UTF8.GetBytes("other")));
                // "other" and "right" are both 5 bytes, so the size matches but the hash does not.
                // The log must show one more attempt and then a skip.
                need.Add(new ManifestFile { Path = "bad.txt", Url = "bad.txt", Sha = Sha(Encoding.UTF8.GetBytes("right")), Size = 5 });
                // No gone.txt.gz exists on the site, so the stub answers 404.
                need.Add(new ManifestFile { Path = "gone.txt", Url = "gone.txt", Sha = Sha(new byte[1]), Size = 1 });

                var u = new Updater { BaseUrl = site.Url, Status = delegate { }, Progress = delegate { }, Cancelled = () => false };
                // root is private, so it is set by reflection to make DownloadAll write into the
                // game folder.
                typeof(Updater).GetField("root", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(u, g.Dir);
                var cache = new HashCache(g["IxlaNix.cache"]);
                // Reflection wraps the exception DownloadAll throws, and its message counts the 2
                // files that failed.
                var ex = Assert.Throws<TargetInvocationException>(() => typeof(Updater)
                    .GetMethod("DownloadAll", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(u, new object[] { need, cache, "" }));
                Assert.StartsWith("Не скачано файлов: 2 (", ex.InnerException.Message);

                // A fresh HashCache reads the saved file, so the three good files' hashes must
                // have been saved even though DownloadAll threw.
                var saved = new HashCache(g["IxlaNix.cache"]);
                foreach (var f in files)
                {
                    Assert.Equal(f.Value, File.ReadAllBytes(g[f.Key]));
                    Assert.Equal(Sha(f.Value), saved.Get(f.Key, new FileInfo(g[f.Key])));
                }
                string log = g.Log();
                Assert.Contains("unpack files/bad.txt.gz: контрольная сумма не совпала - downloading again", log);
                Assert.Contains("skipped bad.txt: bad.txt — на сервере повреждён", log);
                Assert.Contains("skipped gone.txt: gone.txt — нет на сервере", log);
                Assert.False(File.Exists(g["bad.txt"]));
                Assert.Contains("GET /files/part.bin.gz bytes=20-", site.Requests);
            }
        }

        [Fact]
        public void ManifestParse()
        {
            // "~" followed by two hex digits is a byte. The bytes decode as UTF-8 in Path while
            // Url keeps them encoded, so ~20 becomes a space. CRLF line endings and # lines are
            // accepted, file2 entries land in Files, and hdfile entries land in HdFiles.
            var m = Manifest.Parse("ellebex-manifest 1\r\nserial 7\n# note\nfile ab 12 dir/a~20b.txt\n"
                + "file2 cd 3 ~D0~BF.txt\nhdfile ef 5 hd/x.pck\nauth https://ellebex.example/login\n"
                + "client 1.5.2 https://ellebex.example/c.zip 1234\nmirror http://127.0.0.1:1/m\ndelete old~20one.txt\n");
            Assert.Equal(7, m.Serial);
            Assert.Equal("dir/a b.txt", m.Files[0].Path);
            Assert.Equal("dir/a~20b.txt", m.Files[0].Url);
            Assert.Equal(12, m.Files[0].Size);
            Assert.Equal("п.txt", m.Files[1].Path);
            Assert.Equal("hd/x.pck", m.HdFiles[0].Path);
            Assert.Equal("https://ellebex.example/login", m.AuthUrl);
            Assert.Equal(1234, m.ClientSize);
            Assert.Equal("http://127.0.0.1:1/m/", m.Mirror);
            Assert.Equal("old one.txt", m.Deletes[0]);

            // A mirror on another host is dropped without an error.
            Assert.Null(Manifest.Parse("ellebex-manifest 1\nmirror http://other.example/\n").Mirror);
            // A size that is not a number gives 0 instead of an exception.
            Assert.Equal(0, Manifest.Parse("ellebex-manifest 1\nclient 1 u big\n").ClientSize);
            Assert.ThrowsAny<Exception>(() => Manifest.Parse("ellebex-manifest 2\n"));
            // An auth URL over plain http makes the whole list fail to parse.
            Assert.ThrowsAny<Exception>(() => Manifest.Parse("ellebex-manifest 1\nauth http://ellebex.example/login\n"));
            // Each path that would leave the game folder makes the list fail to parse: parent
            // steps, a rooted path, a drive letter, or backslashes with "..".
            foreach (var bad in new[] { "../x", "/etc/x", "C:/x", "a\\..\\b" })
                Assert.ThrowsAny<Exception>(() => Manifest.Parse("ellebex-manifest 1\nfile ab 1 " + bad + "\n"));
        }

        [Fact]
        public void NewsFormat()
        {
            var u = new Updater();
            // Text before the first "## " heading is dropped.
            typeof(Updater).GetMethod("ParseNews", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(u, new object[] { "ignored\n## 01.12 | Open | now\nline 1\r\nline 2\n\n## 02.12\nbody\n" });
            Assert.Equal(2, u.News.Count);
            // The heading splits at the first " | " into date and title, and the title keeps its
            // later " | ". Body lines lose their CR, are joined with Environment.NewLine, and the
            // trailing blank line is dropped.
            Assert.Equal(new[] { "01.12", "Open | now", "line 1" + Environment.NewLine + "line 2" }, u.News[0]);
            // A heading with no " | " gives an empty title.
            Assert.Equal(new[] { "02.12", "", "body" }, u.News[1]);
        }

        [Fact]
        public void CompareVersions()
        {
            // Parts compare as numbers, so 10 > 9, and a letter suffix ranks above no suffix.
            Assert.True(Updater.CompareVersions("3.10.0", "3.9.1") > 0);
            Assert.Equal(0, Updater.CompareVersions("3.7.0", "3.7.0"));
            Assert.True(Updater.CompareVersions("3.7.0b", "3.7.0") > 0);
        }

        [Fact]
        public void HashCacheNeedsSizeAndTime()
        {
            using (var g = new Game())
            {
                g.Write("f.txt", "abc");
                var fi = new FileInfo(g["f.txt"]);
                var c = new HashCache(g["IxlaNix.cache"]);
                c.Put("f.txt", fi, "hash");
                c.Save();
                // The saved cache, read back into a new instance, finds the entry under "F.TXT",
                // so key lookup ignores case.
                Assert.Equal("hash", new HashCache(g["IxlaNix.cache"]).Get("F.TXT", fi));
                File.SetLastWriteTimeUtc(g["f.txt"], fi.LastWriteTimeUtc.AddSeconds(5));
                // A write time 5 s later invalidates the entry.
                Assert.Null(c.Get("f.txt", new FileInfo(g["f.txt"])));
                g.Write("f.txt", "abcd");
                // fi still holds the time it first read, so this restores the original time. Only
                // the size changed, from 3 to 4 bytes, and that alone invalidates the entry.
                File.SetLastWriteTimeUtc(g["f.txt"], fi.LastWriteTimeUtc);
                Assert.Null(c.Get("f.txt", new FileInfo(g["f.txt"])));
            }
        }
    }
}
