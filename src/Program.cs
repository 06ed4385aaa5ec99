/*
 * Starts the launcher and holds its shared settings. Main allows one running instance through a
 * named mutex while letting a relaunch with --updated through, sets DPI awareness before the main
 * window, reads command-line test switches, runs the install dialog unless a switch or an existing
 * element folder shows the game is already here, and finally runs LauncherForm. Game launch
 * settings start from built-in defaults that Apply replaces from a parsed manifest. IniGet and
 * IniSet read and rewrite key=value lines of the ini file beside the exe, which Use64, Lang and
 * UpdateUrls consult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace IxlaNix
{
    static class Program
    {
        public const string VERSION = "3.7.0";
        public const string SITE = "https://ellebex.example/";
        public const string INSTALL_NAME = "ELLEBEX FreePvP 1.5.2 PW";

        // Зеркала обновлений, от лучшего к худшему: свой домен, старый домен,
        // старый домен без TLS. Переопределить можно в IxlaNix.ini (update_url=),
        // если основной адрес окажется недоступен в месте игрока.
        public static readonly string[] UPDATE_URLS = new string[] {
            "https://ellebex.example/update/",          // основное зеркало обновлений
            "https://ellebex-old.example/update/",       // старое имя, активное в переходный период
            "http://ellebex-old.example/update/",        // без TLS
        };

        /// <summary>
        /// Defaults used until Apply copies game settings from a manifest.
        /// </summary>
        public static string GameExe = @"element\elementclient.exe";
        public static string GameArgs = "nocpw console:1";
        public static string Game64Exe;
        public static string Game64Args = "";
        public static string ClientVersion = "1.5.2";
        public static List<ManifestFile> HdFiles = new List<ManifestFile>();
        public static string ListFormat = "145";
        public static bool Use64
        {
            get
            {
                // x64=1 — всегда 64-битный клиент, x64=0 — никогда, иначе по разрядности системы.
                string v = IniGet("x64");
                // Example: x64=1 gives true even on a 32-bit system, x64=0 gives false, and no
                // entry or any other value follows the OS bitness.
                return v == "1" || (v != "0" && Environment.Is64BitOperatingSystem);
            }
        }
        static string lang;
        public static string Lang
        {
            // Read once and cached; anything other than en, including no entry, gives ru.
            get { if (lang == null) lang = IniGet("lang") == "en" ? "en" : "ru"; return lang; }
            set
            {
                lang = value == "en" ? "en" : "ru";
                IniSet("lang", lang == "ru" ? null : lang); // ru — значение по умолчанию, в ini не пишется
            }
        }
        public static string AuthUrl;
        public static string ClientUrl;
        public static long ClientSize;
        public static string GameProcessName
        {
            get { return Path.GetFileNameWithoutExtension(GameExe); }
        }

        /// <summary>
        /// Only fields the manifest set replace the current values, except the HD list and HdSize,
        /// which are always replaced, so a manifest without hdfile lines clears them. Example: two
        /// HD files of 100 and 250 bytes give HdSize 350.
        /// </summary>
        public static void Apply(Manifest m)
        {
            if (m.GameExe != null)
            {
                // Manifest paths use forward slashes; they are turned into Windows separators
                // here.
                GameExe = m.GameExe.Replace('/', '\\');
                GameArgs = m.GameArgs ?? "";
            }
            if (m.Game64Exe != null)
            {
                Game64Exe = m.Game64Exe.Replace('/', '\\');
                Game64Args = m.Game64Args ?? "";
            }
            if (m.AuthUrl != null) AuthUrl = m.AuthUrl;
            if (m.ClientVersion != null)
            {
                ClientVersion = m.ClientVersion;
                ClientUrl = m.ClientUrl;
                ClientSize = m.ClientSize;
            }
            if (m.ListFormat != null) ListFormat = m.ListFormat;
            HdFiles = m.HdFiles;
            HdSize = 0;
            foreach (var f in m.HdFiles) HdSize += f.Size;
        }

        /// <summary>
        /// The file is reread on every call; the first trimmed line starting with key= wins, and a
        /// missing file or a read error gives null.
        /// </summary>
        public static string IniGet(string key)
        {
            try
            {
                string p = Path.Combine(Root, "IxlaNix.ini");
                if (File.Exists(p))
                    foreach (var raw in File.ReadAllLines(p, Encoding.UTF8))
                    {
                        var line = raw.Trim();
                        if (line.StartsWith(key + "=")) return line.Substring(key.Length + 1).Trim();
                    }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Removes every line for the key and appends the new one at the end, while null only
        /// removes; other lines, comments included, keep their order, and errors are ignored.
        /// </summary>
        public static void IniSet(string key, string value)
        {
            try
            {
                string p = Path.Combine(Root, "IxlaNix.ini");
                var keep = new List<string>();
                if (File.Exists(p))
                    foreach (var line in File.ReadAllLines(p, Encoding.UTF8))
                        if (!line.Trim().StartsWith(key + "=")) keep.Add(line);
                if (value != null) keep.Add(key + "=" + value);
                File.WriteAllLines(p, keep.ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        public static long HdSize;

        [STAThread]
        static void Main(string[] args)
        {
            // Enables TLS 1.2 alongside TLS 1.0 for HTTPS mirrors; if the runtime rejects the
            // value, the default stays.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12; }
            catch { }
            ServicePointManager.DefaultConnectionLimit = 16; // параллельная загрузка файлов
            bool first;
            // The mutex is held for the life of Main; first is false when another process already
            // owns the name.
            using (new Mutex(true, "IxlaNixSingleInstance", out first))
            {
                // Второе окно лаунчера запрещено, но перезапуск копии с --updated проходит.
                if (!first && Array.IndexOf(args, "--updated") < 0)
                {
                    MessageBox.Show(L.T("Лаунчер уже запущен."), "Ellebex");
                    return;
                }
                // DPI awareness must be set before any window; the message box above comes first
                // only when the launcher exits right after it.
                Dpi.Aware(); // до первого окна: иначе DPI фиксируется первым окном
                int si = Array.IndexOf(args, "--scale");
                float force;
                // The value is parsed with the invariant culture, so --scale 1.5 works on systems
                // whose decimal separator is a comma.
                if (si >= 0 && si + 1 < args.Length && float.TryParse(args[si + 1],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out force))
                    Dpi.Force = force;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // An existing element folder beside the exe means the game is already here, so the
                // install dialog is skipped.
                bool here = Array.IndexOf(args, "--here") >= 0 || Array.IndexOf(args, "--snapshot") >= 0
                    || Directory.Exists(Path.Combine(Root, "element"));
                if (!here && !InstallDialog.Run()) return; // новая папка перезапущена сама; тихо вышли
                var f = new LauncherForm();
                int si2 = Array.IndexOf(args, "--snapshot");
                // Test switches are applied to the form before it is shown.
                if (si2 >= 0 && si2 + 1 < args.Length) f.SnapshotPath = args[si2 + 1];
                int st = Array.IndexOf(args, "--shot-at");
                int sv;
                if (st >= 0 && st + 1 < args.Length && int.TryParse(args[st + 1], out sv)) f.ShotAt = sv;
                if (Array.IndexOf(args, "--features") >= 0) f.OpenFeatures();
                int sa = Array.IndexOf(args, "--dxvk-apply"); // автотест записи dxvk.conf без окна
                // These two test switches exit without showing the window.
                if (sa >= 0 && sa + 1 < args.Length) { f.DxvkApplyTest(args[sa + 1]); return; }
                if (Array.IndexOf(args, "--lang-apply") >= 0) { f.LangApplyTest(); return; } // автотест языка
                Application.Run(f);
            }
        }

        public static string Root
        {
            // Folder of the running executable; the ini, manifest cache and server info paths are
            // built from it.
            get { return Path.GetDirectoryName(Application.ExecutablePath); }
        }

        // Записи update_url со старым доменом или прежними адресами удаляются из настроек;
        // иначе берётся адрес из настроек, а без него — встроенный список зеркал.
        public static string[] UpdateUrls()
        {
            // Example: an override naming the old domain is deleted from the ini, so the second
            // read returns null and the built-in mirror list is used.
            string o = IniGet("update_url");
            if (o != null &&
                (o.IndexOf("ellebex-old.example", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 o.Contains("203.0.113.10") || o.Contains("203.0.113.11"))) IniSet("update_url", null);
            string u = IniGet("update_url");
            // An empty update_url= also falls back to the built-in list.
            if (u != null && u.Length > 0)
            {
                if (!u.EndsWith("/")) u += "/";
                return new[] { u };
            }
            return UPDATE_URLS;
        }
    }
}
