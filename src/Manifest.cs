/*
 * Parses the text manifest listing files, server, game and client settings into a Manifest,
 * rejecting unsafe relative paths as it goes. Crypto verifies RSA SHA-256 signatures against an
 * embedded public key and hashes files in 1 MiB chunks. HashCache remembers hashes keyed by
 * relative path, size and modification time so unchanged files need not be rehashed. Manifest
 * bytes passed to SaveCached are stored beside the launcher and parsed again later by LoadCached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IxlaNix
{
    class ManifestFile
    {
        /// <summary>
        /// Path is the unescaped, checked relative path with forward slashes; Url keeps the escaped
        /// field exactly as written in the manifest.
        /// </summary>
        public string Path, Url, Sha;
        public long Size;
    }

    class Manifest
    {
        public int Serial;
        public string LauncherVersion, LauncherSha;
        public long LauncherSize;
        public string ServerName, ServerHost, ServerFallback;
        public int ServerPort;
        public string Game64Exe, Game64Args;
        public string GameExe;
        public string GameArgs;
        public string AuthUrl;          // адрес входа на сайте
        public string ClientVersion;    // версия клиента
        public string ClientUrl;
        public string ListFormat;       // формат server address list: 145 или 152
        public string Mirror;           // необязательно: адрес зеркала
        public List<ManifestFile> Files = new List<ManifestFile>();
        public List<ManifestFile> HdFiles = new List<ManifestFile>();
        public List<string> Deletes = new List<string>();
        public long ClientSize;

        /// <summary>
        /// Each line's first word picks the field; unknown keywords and lines with the wrong field
        /// count are ignored, while a malformed number or a serial line without a value throws and
        /// aborts the whole parse.
        /// </summary>
        public static Manifest Parse(string text)
        {
            Manifest m = new Manifest();
            string[] lines = text.Replace("\r", "").Split('\n');
            // The header line itself also goes through the loop below and matches no keyword.
            if (lines.Length == 0 || lines[0].Trim() != "ellebex-manifest 1")
                throw new Exception(L.T("неизвестный формат списка файлов"));
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // p keeps the rest of the line intact as its fourth element, for paths; full
                // splits on every run of spaces, for keywords whose arguments are plain words.
                string[] p = line.Split(new char[] { ' ' }, 4); // 4-е поле может содержать пробелы
                string[] full = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Later lines of the same keyword overwrite earlier values, except file, hdfile
                // and delete lines, which accumulate.
                if (p[0] == "serial") m.Serial = int.Parse(p[1]);
                else if (p[0] == "launcher" && p.Length >= 4)
                {
                    m.LauncherVersion = p[1];
                    m.LauncherSha = p[2];
                    m.LauncherSize = long.Parse(p[3]);
                }
                else if (p[0] == "file" && p.Length == 4)
                    m.Files.Add(new ManifestFile { Sha = p[1], Size = long.Parse(p[2]), Path = SafePath(Unesc(p[3])), Url = p[3] });
                else if (p[0] == "hdfile" && p.Length == 4)
                    m.HdFiles.Add(new ManifestFile { Sha = p[1], Size = long.Parse(p[2]), Path = SafePath(Unesc(p[3])), Url = p[3] });
                else if (p[0] == "file2" && p.Length == 4) // путь в UTF-8
                    m.Files.Add(new ManifestFile { Sha = p[1], Size = long.Parse(p[2]), Path = SafePath(Unesc(p[3], Encoding.UTF8)), Url = p[3] });
                else if (p[0] == "hdfile2" && p.Length == 4)
                    m.HdFiles.Add(new ManifestFile { Sha = p[1], Size = long.Parse(p[2]), Path = SafePath(Unesc(p[3], Encoding.UTF8)), Url = p[3] });
                else if (p[0] == "server")
                {
                    // A server line with fewer than three arguments is ignored; the optional fifth
                    // word becomes the fallback address.
                    if (full.Length >= 4)
                    {
                        m.ServerName = full[1];
                        m.ServerHost = full[2];
                        m.ServerPort = int.Parse(full[3]);
                        m.ServerFallback = full.Length > 4 ? full[4] : null;
                    }
                }
                else if (p[0] == "delete") m.Deletes.Add(SafePath(Unesc(line.Substring(7).Trim())));
                else if (p[0] == "game" && full.Length >= 2)
                {
                    m.GameExe = SafePath(full[1]);
                    m.GameArgs = string.Join(" ", full, 2, full.Length - 2);
                }
                else if (p[0] == "game64" && full.Length >= 2)
                {
                    m.Game64Exe = SafePath(full[1]);
                    m.Game64Args = string.Join(" ", full, 2, full.Length - 2);
                }
                else if (p[0] == "auth" && full.Length >= 2)
                {
                    // Plain http is accepted only for loopback hosts, so any other non-https
                    // address fails the whole parse.
                    if (!full[1].StartsWith("https://") && !full[1].StartsWith("http://127.0.0.1")
                        && !full[1].StartsWith("http://localhost"))
                        throw new Exception(L.T("адрес входа должен быть https"));
                    m.AuthUrl = full[1];
                }
                else if (p[0] == "client" && full.Length >= 3)
                {
                    m.ClientVersion = full[1];
                    m.ClientUrl = full[2];
                    // A missing or non-numeric size leaves ClientSize at 0.
                    if (full.Length > 3) long.TryParse(full[3], out m.ClientSize);
                }
                else if (p[0] == "serverlist" && full.Length >= 2) m.ListFormat = full[1];
                else if (p[0] == "mirror" && full.Length >= 2)
                    if (full[1].StartsWith("https://") || full[1].StartsWith("http://127.0.0.1")) m.Mirror = full[1].EndsWith("/") ? full[1] : full[1] + "/";
            }
            return m;
        }

        static string CachePath { get { return Path.Combine(Program.Root, "IxlaNix.manifest"); } }

        public static void SaveCached(byte[] verified)
        {
            try { File.WriteAllBytes(CachePath, verified); } catch { }
        }

        public static Manifest LoadCached()
        {
            try
            {
                // A corrupt or foreign cache makes Parse throw, which is turned into null just
                // like a missing file.
                if (File.Exists(CachePath)) return Parse(File.ReadAllText(CachePath, Encoding.UTF8));
            }
            catch { }
            return null;
        }

        public static string Unesc(string s)
        {
            return Unesc(s, Encoding.Default);
        }

        /// <summary>
        /// Decodes ~XX hex escapes into raw bytes and reads the result in the given encoding; a
        /// tilde not followed by two hex digits stays a literal byte, and other characters are
        /// taken as single bytes, so only characters up to U+00FF survive unchanged. Example: a~20b
        /// becomes the bytes 61 20 62, an a, a space and a b.
        /// </summary>
        public static string Unesc(string s, Encoding enc)
        {
            // Strings with no tilde return unchanged, skipping the encoding round trip.
            if (s.IndexOf('~') < 0) return s;
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '~' && i + 2 < s.Length && Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2]))
                {
                    bytes.Add(Convert.ToByte(s.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else bytes.Add((byte)s[i]);
            }
            return enc.GetString(bytes.ToArray());
        }

        public static string SafePath(string p)
        {
            p = p.Replace('\\', '/');
            // Rejects empty, absolute and drive-qualified paths and any path containing ..
            // anywhere, even inside a name like a..b, so entries stay under the game folder.
            if (p.Length == 0 || p.StartsWith("/") || p.Contains(":") || p.Contains(".."))
                throw new Exception(L.T("недопустимый путь: ") + p);
            return p;
        }
    }

    static class Crypto
    {
        public const string PUBLIC_KEY =
            "<RSAKeyValue><Modulus>wL6ZK6PJOgE5+KmXgnbNwA+5ypA2yv5rwCHXkBTcO++218dRfG56W1xiLpqEBJp1q"
          + "hxcOn9QCRhiDMj1iP3OfHeJxNm8DbFi1el6+bQFfclvOX+iz7bM412zixUtuoF6MqC8tYCjJ/BAkvOr"
          + "JRvw3xYnzpGXpzrnm+rAd6okorzIoAxp34TO8Lso/uV0DEUd5AK8qs0A5zbrMeI02vP9jXlcUlhM8wV"
          + "PY2koDSniQncoowYqgxDERtzWvL3Ykiz3KVgGsA4i+vh5R/BPNVE2/RlQXUdXCQy7I+7cmq+CGTeDH9"
          + "Z6SV9JBRo/wjiMDjdu0ZnFg4wPh8/5k9SRZ8QsiQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Returns false on a signature mismatch; a signature that is not valid Base64 throws
        /// FormatException instead.
        /// </summary>
        public static bool Verify(byte[] data, string sigBase64)
        {
            using (RSACryptoServiceProvider r = new RSACryptoServiceProvider())
            {
                r.FromXmlString(PUBLIC_KEY);
                return r.VerifyData(data, "SHA256", Convert.FromBase64String(sigBase64.Trim()));
            }
        }

        /// <summary>
        /// progress receives the running byte count after each read, for example 1048576 and then
        /// 2097152 for a large file; ReadWrite sharing lets the file be hashed while another
        /// process has it open for writing.
        /// </summary>
        public static string Sha256File(string path, Action<long> progress)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20))
            {
                byte[] buf = new byte[1 << 20];
                int n;
                long done = 0;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    sha.TransformBlock(buf, 0, n, null, 0);
                    done += n;
                    if (progress != null) progress(done);
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return Hex(sha.Hash);
            }
        }

        public static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            // Lowercase, two digits per byte, so 0x0A becomes 0a.
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }

    // Кэш хешей: файл с тем же размером и временем изменения считается уже проверенным.
    class HashCache
    {
        readonly string file;
        /// <summary>
        /// Each entry holds the four tab-separated fields as read: relative path, size, write time
        /// in UTC ticks, and hash; keys ignore case.
        /// </summary>
        readonly Dictionary<string, string[]> map = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        public HashCache(string file)
        {
            this.file = file;
            try
            {
                foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                {
                    string[] f = line.Split('\t');
                    // Lines with any other field count are dropped, and a later duplicate path
                    // replaces an earlier one; a missing file leaves the cache empty.
                    if (f.Length == 4) map[f[0]] = f;
                }
            }
            catch { }
        }

        public string Get(string rel, FileInfo fi)
        {
            string[] f;
            // Size and timestamp are compared as decimal strings; a change to either makes the
            // entry a miss and returns null.
            if (map.TryGetValue(rel, out f) && f[1] == fi.Length.ToString() && f[2] == fi.LastWriteTimeUtc.Ticks.ToString())
                return f[3];
            return null;
        }

        public void Put(string rel, FileInfo fi, string sha)
        {
            map[rel] = new[] { rel, fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), sha };
        }

        public void Remove(string rel) { map.Remove(rel); }

        public void Save()
        {
            var lines = new List<string>();
            foreach (var f in map.Values) lines.Add(string.Join("\t", f));
            // Rewrites the whole file from memory; write errors are ignored, so a failed save only
            // means rehashing next time.
            try { File.WriteAllLines(file, lines.ToArray(), Encoding.UTF8); } catch { }
        }
    }

    class UpdateException : Exception
    {
        public UpdateException(string m) : base(m) { }
    }

    /// <summary>
    /// Derives from UpdateException, so handlers for that type also catch it.
    /// </summary>
    class FileBadException : UpdateException
    {
        public FileBadException(string m) : base(m) { }
    }
}
