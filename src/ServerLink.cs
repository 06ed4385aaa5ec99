/*
 * Keeps the game server address from the manifest in a small line-based file beside the launcher
 * and writes it into the client's server list and current-server settings. Remember stores name,
 * host, port and fallback. Apply resolves the host with a timeout, falling back to the last
 * resolved address and then to the fallback, and rewrites the two client files only when their
 * content would change. Target gives host and port, with built-in defaults.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IxlaNix
{
    // Адрес игрового сервера из подписанного списка: лаунчер разрешает имя
    // и записывает serverlist.txt и currentserver.ini клиента.
    static class ServerLink
    {
        static string InfoPath { get { return Path.Combine(Program.Root, "IxlaNix.server"); } }

        static string[] Load()
        {
            // 0 имя, 1 хост, 2 порт, 3 запасной адрес, 4 последний адрес, полученный через DNS.
            try
            {
                string[] v = File.ReadAllLines(InfoPath);
                // Fewer than four lines counts as no data; the fifth line is optional.
                return v.Length >= 4 ? v : null;
            }
            catch { return null; }
        }

        static void Store(string name, string host, int port, string fallback, string lastIp)
        {
            try { File.WriteAllLines(InfoPath, new[] { name, host, port.ToString(), fallback ?? "", lastIp ?? "" }); }
            catch { }
        }

        public static void Remember(Manifest m)
        {
            if (m.ServerHost == null) return;
            string[] cur = Load();
            // The saved DNS address is carried over only while the host is unchanged; a new host
            // drops it.
            Store(m.ServerName, m.ServerHost, m.ServerPort, m.ServerFallback,
                cur != null && cur.Length > 4 && cur[1] == m.ServerHost ? cur[4] : null);
        }

        public static void Target(out string host, out int port)
        {
            string[] v = Load();
            // The built-in host and port apply when the file is missing or its fields are empty or
            // non-numeric.
            host = v != null && v[1].Length > 0 ? v[1] : "game.ellebex.example";
            if (v == null || !int.TryParse(v[2], out port)) port = 29000;
        }

        // Разрешает имя через системный DNS с таймаутом; возвращает первый IPv4-адрес или null.
        public static string Resolve(string host, int timeoutMs)
        {
            IPAddress literal;
            // An IP literal is returned in normalized form without a lookup.
            if (IPAddress.TryParse(host, out literal)) return literal.ToString();
            try
            {
                IAsyncResult ar = Dns.BeginGetHostAddresses(host, null, null);
                // A timeout gives null while the lookup may still be running; only the wait is
                // abandoned.
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) return null; // резолвер завис
                foreach (var a in Dns.EndGetHostAddresses(ar))
                    if (a.AddressFamily == AddressFamily.InterNetwork) return a.ToString();
            }
            catch { }
            return null;
        }

        public static string Apply(string root)
        {
            try
            {
                string[] v = Load();
                if (v == null) return null;
                string name = v[0], host = v[1], fallback = v[3], lastIp = v.Length > 4 ? v[4] : "";
                // A non-numeric port throws and is reported through the catch below rather than
                // raised.
                int port = int.Parse(v[2]);
                string ip = Resolve(host, 3000);
                string how = "dns";
                if (ip == null)
                {
                    // Order of preference: fresh DNS result, then the last DNS result, then the
                    // fallback from the manifest.
                    ip = lastIp.Length > 0 ? lastIp : fallback;
                    how = lastIp.Length > 0 ? "saved" : "fallback";
                }
                if (string.IsNullOrEmpty(ip))
                    return "server address: nothing usable";
                if (how == "dns" && ip != lastIp) Store(name, host, port, fallback, ip); // сохраняем только адрес, полученный через DNS
                // The client expects the address as port, colon, address.
                string addr = port + ":" + ip;
                // формат списка серверов задаётся списком файлов
                bool v152 = Program.ListFormat == "152";
                string dir = Path.Combine(root, "element\\userdata\\server");
                Directory.CreateDirectory(dir);
                // UTF-16 LE с BOM
                byte[] bom = new byte[] { 0xFF, 0xFE };
                // Format 152 names the line after the server and ends with a line break; any other
                // format uses the fixed line name LINK-1 and no final break.
                byte[] body = Encoding.Unicode.GetBytes(v152
                    ? name + "\r\n" + name + "\t" + addr + "\t1\r\n"
                    : name + "\r\n" + "LINK-1" + "\t" + addr + "\t1");
                byte[] want = new byte[bom.Length + body.Length];
                Array.Copy(bom, want, bom.Length);
                Array.Copy(body, 0, want, bom.Length, body.Length);
                string listFile = Path.Combine(dir, "serverlist.txt");
                bool changed = true;
                if (File.Exists(listFile))
                {
                    byte[] cur = File.ReadAllBytes(listFile);
                    changed = cur.Length != want.Length;
                    // Byte comparison leaves an identical file untouched, keeping its timestamp.
                    for (int i = 0; !changed && i < cur.Length; i++) if (cur[i] != want[i]) changed = true;
                }
                if (changed) File.WriteAllBytes(listFile, want);
                string lineName = v152 ? name : "LINK-1";
                // currentserver.ini читается и пишется в Latin-1, чтобы прочие байты файла остались как есть.
                string ini;
                string iniBody = "[Server]\r\nCurrentServer=" + lineName + "\r\nCurrentServerAddress=" + addr + "\r\nCurrentLine=" + (v152 ? "0" : "") + "\r\n";
                string iniFile = Path.Combine(root, "element\\userdata\\currentserver.ini");
                Encoding latin1 = Encoding.GetEncoding(28591);
                bool iChanged = false;
                if (File.Exists(iniFile))
                {
                    ini = latin1.GetString(File.ReadAllBytes(iniFile));
                    // The address pattern stops at a space as well as at a line end, so any text
                    // after a space on that line is kept.
                    string iniNext = System.Text.RegularExpressions.Regex.Replace(ini, @"CurrentServerAddress=[^\r\n ]*",
                        "CurrentServerAddress=" + addr);
                    // This pattern does not touch CurrentServerAddress lines, since the character
                    // after CurrentServer there is A, not =.
                    iniNext = System.Text.RegularExpressions.Regex.Replace(iniNext, @"CurrentServer=[^\r\n]*",
                        "CurrentServer=" + lineName);
                    if (ini.IndexOf("CurrentServerAddress=") < 0) iniNext = iniBody; // битый/чужой файл — сбрасываем в исходное
                    if (iniNext != ini) { ini = iniNext; iChanged = true; }
                }
                else { ini = iniBody; iChanged = true; }
                if (iChanged)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(iniFile));
                    File.WriteAllBytes(iniFile, latin1.GetBytes(ini));
                }
                // Returns a one-line status either way; callers get text, never an exception.
                return "server " + host + " -> " + addr + " (" + how + ", list " + Program.ListFormat + (changed || iChanged ? ", files updated" : ", unchanged") + ")";
            }
            catch (Exception e)
            {
                return "server address error: " + e.Message;
            }
        }
    }
}
