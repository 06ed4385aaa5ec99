/*
 * Updates a game folder from a signed manifest. Run fetches manifest.txt and manifest.sig and
 * stops on a bad signature or on a serial older than the cached one. If the manifest names a newer
 * launcher, it swaps that in and returns. Otherwise it hashes the listed files, using a HashCache
 * unless FullCheck is set, queues each mismatch, and DownloadAll fetches them on up to PARALLEL
 * threads. Each file arrives as a gzip through GetGz, or through GetSegments in SEGS ranged parts
 * when large; Unpack checks its size and SHA-256, and Replace moves it into place. Progress goes
 * out through Status, Progress, DlDone/DlTotal and FilesText, and the per-thread inflight array
 * holds bytes of files still downloading; Paused, Cancelled and abort are polled throughout.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace IxlaNix {
    class Updater {
        /// <summary>
        /// Called with a main line and a detail line, from the thread running Run and from the
        /// DownloadAll polling loop.
        /// </summary>
        public Action<string, string> Status;
        public Action<double, double> Progress;      // current file 0..1, whole pass 0..1
        /// <summary>
        /// Polled during the check loop and inside every download loop; returning true ends the
        /// pass with an UpdateException.
        /// </summary>
        public Func<bool> Cancelled;
        /// <summary>
        /// When set, cached hashes are ignored and every file that has the right size is hashed
        /// again.
        /// </summary>
        public bool FullCheck;
        public string BaseUrl, FilesBase;        // server that gave the manifest / that has the game files
        public bool SelfUpdated;
        /// <summary>
        /// Volatile because download threads read it while another thread toggles it; the download
        /// loops stop reading and wait in WaitPause, and the data already on disk is kept.
        /// </summary>
        public volatile bool Paused;
        public long DlDone, DlTotal;             // download progress: this pass, bytes
        public Action<List<string[]>> NewsLoaded;
        public bool NeedClient;                  // game exe missing
        public bool Installing;
        public string FilesText;
        /// <summary>
        /// Set by the first worker that hits a fatal error, so the other workers and any segment
        /// threads stop at their next Stopped check.
        /// </summary>
        volatile bool abort;

        readonly string root = Program.Root;
        StreamWriter logw;
        readonly object logLock = new object();
        public void Log(string s) {
            // Download threads log at once: one writer, one line at a time.
            lock (logLock) try {
                // The log is created on first use and overwritten on each run (append is false);
                // AutoFlush writes each line out as soon as it is logged.
                if (logw == null) { logw = new StreamWriter(Path.Combine(root, "IxlaNix.log"), false, Encoding.UTF8); logw.AutoFlush = true; }
                logw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + s);
            } catch { }
        }

        /// <summary>
        /// Every request sends the launcher version as User-Agent and asks for no-cache. The caller
        /// disposes the client.
        /// </summary>
        WebClient Client() {
            var c = new WebClient();
            c.Headers[HttpRequestHeader.UserAgent] = "IxlaNix/" + Program.VERSION;
            c.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            c.Encoding = Encoding.UTF8;
            return c;
        }

        /// <summary>
        /// Tries only BaseUrl once it is known, otherwise each base from Program.UpdateUrls in
        /// order, three times each with a 700 ms pause. With two bases that means up to six
        /// attempts before the UpdateException, which carries the last error message.
        /// </summary>
        byte[] Fetch(string rel) {
            Exception last = null;
            var bases = BaseUrl != null ? new[] { BaseUrl } : Program.UpdateUrls();
            foreach (var b in bases) {
                for (int i = 0; i < 3; i++) {
                    try {
                        using (var c = Client()) {
                            // The tick count makes each URL unique, so an intermediate cache
                            // cannot answer with a stale copy.
                            var data = c.DownloadData(b + rel + "?t=" + DateTime.UtcNow.Ticks);
                            // The first base that answers is pinned, so manifest.sig, news and
                            // game files later come from that same server.
                            if (BaseUrl == null) { BaseUrl = b; Log("using " + b); }
                            return data;
                        }
                    } catch (Exception ex) { last = ex; Log("fetch " + b + rel + ": " + ex.Message); Thread.Sleep(700); }
                }
            }
            throw new UpdateException(L.T("Нет связи с сервером обновлений (") + (last != null ? last.Message : "?") + ")");
        }

        // Game files come from the manifest's mirror (the CDN), but only after proving
        // it serves the very same manifest - the manifest itself stays on the main base.
        // Nothing is detected or cached: the check runs on every update, and a hiccup on
        // the mirror just falls back to the main base for that round.
        string PickFilesBase(Manifest m, byte[] mbytes) {
            if (m.Mirror == null || string.Equals(m.Mirror, BaseUrl, StringComparison.OrdinalIgnoreCase)) return BaseUrl;
            try {
                using (var c = Client()) {
                    var b = c.DownloadData(m.Mirror + "manifest.txt?t=" + DateTime.UtcNow.Ticks);
                    // Byte-for-byte comparison: a mirror copy that differs in length or in any
                    // byte counts as another list.
                    bool same = b.Length == mbytes.Length;
                    for (int i = 0; same && i < b.Length; i++) same = b[i] == mbytes[i];
                    if (same) { Log("game files from " + m.Mirror); return m.Mirror; }
                    Log("mirror " + m.Mirror + ": another list - files from " + BaseUrl);
                }
            } catch (Exception ex) { Log("mirror " + m.Mirror + ": " + ex.Message + " - files from " + BaseUrl); }
            return BaseUrl;
        }

        /// <summary>
        /// Escapes each path segment but keeps the slashes, so "a b/c#d.gz" becomes
        /// "a%20b/c%23d.gz".
        /// </summary>
        static string Url(string rel) {
            var p = rel.Split('/');
            for (int i = 0; i < p.Length; i++) p[i] = Uri.EscapeDataString(p[i]);
            return string.Join("/", p);
        }

        public void Run() {
            Log("IxlaNix " + Program.VERSION + " in " + root + (FullCheck ? " (full check)" : ""));
            Status(L.T("Соединяемся с сервером обновлений..."), "");

            var mbytes = Fetch("manifest.txt");
            var sig = Encoding.ASCII.GetString(Fetch("manifest.sig"));
            // The signature is checked on the raw bytes before anything is parsed or used.
            if (!Crypto.Verify(mbytes, sig)) throw new UpdateException(L.T("Подпись списка обновлений неверна — обновление отменено"));
            var m = Manifest.Parse(Encoding.UTF8.GetString(mbytes));
            Log("manifest serial " + m.Serial + ", " + m.Files.Count + " files" + (m.GameExe != null ? ", game " + m.GameExe : "") + (m.AuthUrl != null ? ", token login" : ""));
            var cached = Manifest.LoadCached();
            // Rollback guard: a serial below the cached one is refused, while an equal serial
            // passes.
            if (cached != null && m.Serial < cached.Serial) throw new UpdateException(L.T("Сервер отдал устаревший список обновлений (") + m.Serial + L.T(" < ") + cached.Serial + L.T(") — обновление пропущено"));
            ServerLink.Remember(m);

            // Applying the settings and caching the manifest happen only after both the signature
            // and serial checks have passed.
            Program.Apply(m);
            Manifest.SaveCached(mbytes);
            FilesBase = PickFilesBase(m, mbytes);

            // News is optional: any failure is only logged, and the update continues.
            try { ParseNews(Encoding.UTF8.GetString(Fetch("news.txt"))); if (NewsLoaded != null) NewsLoaded(News); }
            catch (Exception ex) { Log("news: " + ex.Message); }

            // A newer launcher takes priority over game files; after swapping it, Run returns with
            // SelfUpdated set and checks nothing else.
            if (m.LauncherVersion != null && CompareVersions(m.LauncherVersion, Program.VERSION) > 0) {
                Status(L.T("Обновляем лаунчер до версии ") + m.LauncherVersion + "...", "");
                var exe = Application.ExecutablePath;
                var newExe = exe + ".new";
                // FetchFile reports through inflight[slot], so a single slot is set up here
                // because this runs outside DownloadAll.
                DlTotal = m.LauncherSize; inflight = new long[1];
                FetchFile("files/IxlaNix.exe.gz", exe + ".ellebex-gz", newExe, m.LauncherSha, m.LauncherSize, 0);
                var old = exe + ".old";
                // If an earlier .old copy cannot be deleted, a tick-suffixed name is used so the
                // move below does not collide with it.
                try { if (File.Exists(old)) File.Delete(old); } catch { old = exe + ".old" + DateTime.Now.Ticks; }
                // The current exe is moved aside first, then the new file takes its exact path.
                File.Move(exe, old);
                File.Move(newExe, exe);
                Log("launcher updated to " + m.LauncherVersion);
                SelfUpdated = true;
                return;
            }

            bool upgrade = File.Exists(Path.Combine(root, Program.GameExe));
            string exeRel = Program.GameExe.Replace('\\', '/');
            // First run, or the exe is gone, while the list carries the whole client:
            // install it on the spot instead of asking for an archive.
            Installing = !upgrade && m.Files.Exists(delegate (ManifestFile f) { return string.Equals(f.Path, exeRel, StringComparison.OrdinalIgnoreCase); });
            if (Installing) Log("game exe missing, the list has the whole client: installing " + m.Files.Count + " files");
            // With no exe and no full client in the list, nothing is downloaded; the user is asked
            // to supply the client instead.
            if (!Installing && !File.Exists(Path.Combine(root, Program.GameExe))) {
                NeedClient = true;
                Log("game exe missing: " + Program.GameExe + " -> need client " + Program.ClientVersion);
                Status(L.T("Для игры нужен клиент Perfect World ") + Program.ClientVersion,
                    Program.ClientUrl != null ? L.T("Скачайте архив (") + Gb(Program.ClientSize) + L.T(", кнопка F4), распакуйте и положите лаунчер в папку игры рядом с папкой element.") : L.T("Положите лаунчер в папку игры (рядом с папкой element)."));
                return;
            }

            var cache = new HashCache(Path.Combine(root, "IxlaNix.cache"));
            var need = new List<ManifestFile>();
            long checkTotal = 0;
            // HD files are checked in the same pass, and checkTotal covers their bytes too, so the
            // overall bar spans both lists.
            var checkList = new List<ManifestFile>(m.Files); checkList.AddRange(m.HdFiles);
            foreach (var f in checkList) checkTotal += f.Size;
            long doneBytes = 0;
            for (int i = 0; i < checkList.Count; i++) {
                if (Cancelled()) throw new UpdateException(L.T("Проверка прервана"));
                var f = checkList[i];
                var path = Path.Combine(root, f.Path.Replace('/', '\\'));
                // Status is refreshed only on every 50th file or for files above 8 MiB, which
                // keeps UI updates sparse for many small files.
                if (i % 50 == 0 || f.Size > 8 * 1024 * 1024)
                    Status(L.T("Проверка файлов (") + (i + 1) + L.T(" из ") + checkList.Count + ")...", f.Path);
                var fi = new FileInfo(path);
                bool ok = false;
                // A missing file or a size mismatch goes straight to the download list without
                // hashing.
                if (fi.Exists && fi.Length == f.Size) {
                    string sha = FullCheck ? null : cache.Get(f.Path, fi);
                    if (sha == null) {
                        long baseDone = doneBytes;
                        // baseDone is captured per file so the overall ratio is bytes before this
                        // file plus d. With checkTotal 1000, doneBytes 400 and d 50 of a 100-byte
                        // file, the current bar shows 0.5 and the overall bar 0.45.
                        sha = Crypto.Sha256File(path, delegate (long d) { Progress(f.Size > 0 ? (double)d / f.Size : 1, checkTotal > 0 ? (double)(baseDone + d) / checkTotal : 1); });
                        cache.Put(f.Path, fi, sha);
                    }
                    ok = string.Equals(sha, f.Sha, StringComparison.OrdinalIgnoreCase);
                }
                doneBytes += f.Size;
                Progress(1, checkTotal > 0 ? (double)doneBytes / checkTotal : 1);
                if (!ok) need.Add(f);
            }
            cache.Save();
            Log(need.Count + " files to download");
            if (need.Count > 0) {
                // The running-game check is made only when something must be written.
                if (GameRunning()) throw new UpdateException(L.T("Закройте игру, чтобы установить обновление (") + need.Count + L.T(" файл.)"));
                DownloadAll(need, cache, Installing ? L.T("Установка игры (") : L.T("Загрузка обновлений ("));
            }
            // Deletions run after downloads, and each removed file also loses its cache entry.
            foreach (var d in m.Deletes) {
                var p = Path.Combine(root, d.Replace('/', '\\'));
                if (File.Exists(p)) { File.Delete(p); cache.Remove(d); Log("deleted " + d); }
            }
            cache.Save();
            if (m.HdFiles.Count > 0) {
                Directory.CreateDirectory(Path.GetDirectoryName(HdMarker(root)));
                // The marker records the serial and the HD file count once the HD list has been
                // processed.
                File.WriteAllText(HdMarker(root), "serial " + m.Serial + "\r\nfiles " + m.HdFiles.Count + "\r\n");
            }
            string svMsg = ServerLink.Apply(root);
            if (svMsg != null) Log(svMsg);
            Progress(1, 1);
            FilesText = null;
            Status(Installing ? L.T("Игра установлена и готова к запуску!")
                : need.Count > 0 ? L.T("Обновлено файлов: ") + need.Count + L.T(". Игра готова к запуску!") : L.T("Игра обновлена и готова к запуску!"), L.T("Версия обновлений: ") + m.Serial);
        }

        public static string HdMarker(string root) { return Path.Combine(root, "element\\hd\\ellebex-hd.txt"); }

        /// <summary>
        /// Below 1 GiB the size is shown in MB, otherwise in GB; 1.5 GiB shows as "1,5" followed by
        /// the GB unit.
        /// </summary>
        public static string SizeText(long b) { return b < 1024L * 1024 * 1024 ? Mb(b) : Gb(b); }

        /// <summary>
        /// Stopped covers both a worker's fatal error (abort) and a user cancel.
        /// </summary>
        bool Stopped() { return abort || Cancelled(); }

        /// <summary>
        /// Polls every 200 ms while paused. It always ends in an UpdateException once stopped, so
        /// every download loop leaves through an exception rather than returning early.
        /// </summary>
        void WaitPause() {
            while (Paused && !Stopped()) Thread.Sleep(200);
            if (Stopped()) throw new UpdateException(L.T("Загрузка прервана"));
        }

        void CheckSpace(List<ManifestFile> need) {
            // Needed space is a 200 MiB reserve, plus every queued file, plus twice the largest
            // one. For files of 100 and 300 MiB that gives 200 + 400 + 600 = 1200 MiB.
            long needBytes = 200L * 1024 * 1024, worst = 0;
            foreach (var f in need) { needBytes += f.Size; worst = Math.Max(worst, f.Size); }
            needBytes += worst * 2;
            try {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root)));
                Log("free space on " + drive.Name + ": " + Mb(drive.AvailableFreeSpace) + ", needed " + Mb(needBytes));
                if (drive.AvailableFreeSpace < needBytes)
                    throw new UpdateException(L.T("Недостаточно места на диске ") + drive.Name.TrimEnd('\\').TrimEnd(':') + L.T(": нужно ") + SizeText(needBytes) + L.T(", свободно ") + SizeText(drive.AvailableFreeSpace));
            } catch (UpdateException) { throw; } catch (Exception ex) { Log("free space: " + ex.Message); }
        }

        public List<string[]> News = new List<string[]>();    // [date, subject, body]
        /// <summary>
        /// Entries start at lines beginning "## " with the form "A | B": A becomes the date and B
        /// the subject, and the lines up to the next header form the trimmed body. Text before the
        /// first header is dropped.
        /// </summary>
        void ParseNews(string text) {
            var list = new List<string[]>();
            string[] cur = null;
            var body = new StringBuilder();
            foreach (var line in text.Replace("\r", "").Split('\n')) {
                if (line.StartsWith("## ")) {
                    if (cur != null) { cur[2] = body.ToString().Trim(); list.Add(cur); }
                    // Splitting at the first '|' only lets a subject contain '|'; a header with no
                    // '|' gets an empty subject.
                    var p = line.Substring(3).Split(new[] { '|' }, 2);
                    cur = new[] { p[0].Trim(), p.Length > 1 ? p[1].Trim() : "", "" };
                    body.Length = 0;
                } else if (cur != null) body.AppendLine(line);
            }
            if (cur != null) { cur[2] = body.ToString().Trim(); list.Add(cur); }
            // The list is replaced whole, so readers never see a half-built list.
            News = list;
        }

        public const int PARALLEL = 6;
        const long SEG_MIN = 64L * 1024 * 1024;   // from this size on a file is fetched in SEGS parts at once
        const int SEGS = 4;
        /// <summary>
        /// Each downloader writes only its own slot; the polling loop in DownloadAll adds the slots
        /// to the finished bytes to get the live byte count.
        /// </summary>
        long[] inflight = new long[PARALLEL];     // downloaded bytes of files currently in flight, one slot per downloader
        void DownloadAll(List<ManifestFile> need, HashCache cache, string what) {
            CheckSpace(need);
            long total = 0; foreach (var f in need) total += f.Size;
            long finished = 0;
            DlTotal = total; DlDone = 0; abort = false;
            // next starts at -1, so the first Interlocked.Increment yields 0 and each index is
            // handed to exactly one thread.
            int next = -1, done = 0;
            int nth = Math.Min(PARALLEL, need.Count);
            inflight = new long[PARALLEL];
            string last = "";
            Exception err = null;
            var bad = new List<string>(); string badMsg = null;
            var lk = new object();
            var lastSave = DateTime.UtcNow;
            var threads = new Thread[nth];
            for (int t = 0; t < nth; t++) {
                // The slot is copied per iteration so each thread's delegate keeps its own
                // inflight index.
                int slot = t;
                threads[t] = new Thread(delegate() {
                    while (true) {
                        int i = Interlocked.Increment(ref next);
                        // A thread exits when the list runs out or a stop is seen; with nothing
                        // left, it just ends.
                        if (i >= need.Count || Stopped()) return;
                        var f = need[i];
                        try {
                            var path = Path.Combine(root, f.Path.Replace('/', '\\'));
                            Directory.CreateDirectory(Path.GetDirectoryName(path));
                            last = f.Path;
                            FetchFile("files/" + f.Url + ".gz", path + ".ellebex-gz", path + ".ellebex-part", f.Sha, f.Size, slot);
                            // Moving the file in, recording its hash, adding to finished and
                            // clearing the slot happen together under lk, so the polling loop
                            // never counts a file twice or drops it.
                            lock (lk) {
                                Replace(path + ".ellebex-part", path);
                                cache.Put(f.Path, new FileInfo(path), f.Sha);
                                finished += f.Size; inflight[slot] = 0; done++;
                                // The cache is also saved every few seconds, so an interrupted run
                                // keeps the hashes of files it already verified.
                                if ((DateTime.UtcNow - lastSave).TotalSeconds > 3) { cache.Save(); lastSave = DateTime.UtcNow; }
                            }
                            Log("updated " + f.Path);
                        } catch (FileBadException ex) {
                            lock (lk) { bad.Add(f.Path); if (badMsg == null) badMsg = ex.Message; }
                            Log("skipped " + f.Path + ": " + ex.Message);
                        } catch (Exception ex) {
                            lock (lk) if (err == null) err = ex;
                            abort = true;
                            break;
                        }
                    }
                });
                threads[t].IsBackground = true;
                threads[t].Start();
            }
            bool alive;
            // The polling loop refreshes every 250 ms and runs once more after all threads have
            // ended, so the final counts are shown.
            do {
                alive = false; foreach (var th in threads) if (th.IsAlive) alive = true;
                long cur = finished; for (int i = 0; i < inflight.Length; i++) cur += inflight[i];
                DlDone = cur;
                FilesText = done + " / " + need.Count;
                Progress(need.Count > 0 ? (double)done / need.Count : 1, total > 0 ? (double)cur / total : 1);
                Status(what + done + L.T(" из ") + need.Count + ", " + SizeText(total) + ")" + (Paused ? L.T(" — пауза") : "...") , last);
                if (alive) Thread.Sleep(250);
            } while (alive);
            cache.Save(); FilesText = null;
            // Order of reporting: a fatal error comes first, then cancellation, then the list of
            // skipped files, which are reported only after everything else is in place.
            if (err != null) throw (err is UpdateException) ? err : new UpdateException(L.T("Ошибка загрузки: ") + err.Message);
            if (Cancelled()) throw new UpdateException(L.T("Загрузка прервана"));
            if (bad.Count > 0) throw new UpdateException(L.T("Не скачано файлов: ") + bad.Count + " (" + badMsg + L.T("). Остальное готово — повторите позже (F3)."));
        }

        // Checked and unpacked as one unit: if the download is there but does not
        // decompress to the published hashes, the archived copy on the server is
        // bad. Such an archive is dropped and re-fetched once; a second failure
        // marks the file as damaged on the server.
        void FetchFile(string rel, string gz, string outPath, string sha, long size, int slot) {
            // Runs at most two rounds, attempt 0 and 1; every round downloads again because the
            // previous gzip was deleted.
            for (int attempt = 0; ; attempt++) {
                GetGz(rel, gz, sha, size, slot);
                string err = Unpack(gz, outPath, sha, size);
                if (err == null) { TryDelete(gz); return; }
                Log("unpack " + rel + ": " + err + (attempt == 0 ? " - downloading again" : ""));
                TryDelete(gz); TryDelete(outPath);
                // Leftover segment parts are removed too, so the retry cannot resume from the bad
                // bytes.
                for (int s = 0; s < SEGS; s++) TryDelete(gz + ".s" + s);
                if (attempt >= 1) throw new FileBadException(Path.GetFileName(rel).Replace(".gz", "") + L.T(" — на сервере повреждён"));
            }
        }

        /// <summary>
        /// Asks for bytes 0-0 only and reads the total from a Content-Range such as "bytes 0-0/N".
        /// Anything other than a 206 with a parseable total, or any error, gives -1, and GetGz then
        /// downloads in one stream.
        /// </summary>
        long GzLength(string rel, string sha) {
            try {
                // The query carries the first 12 characters of the hash, so the URL changes
                // whenever the file's content does.
                var req = (HttpWebRequest)WebRequest.Create((FilesBase ?? BaseUrl) + Url(rel) + "?s=" + sha.Substring(0, 12));
                req.UserAgent = "IxlaNix/" + Program.VERSION; req.Timeout = 30000;
                req.AddRange(0, 0);
                using (var resp = (HttpWebResponse)req.GetResponse()) {
                    var cr = resp.Headers["Content-Range"];
                    int slash = cr != null ? cr.LastIndexOf('/') : -1;
                    long len;
                    if (resp.StatusCode == HttpStatusCode.PartialContent && slash > 0 && long.TryParse(cr.Substring(slash + 1), out len))
                        return len;
                }
            } catch (Exception ex) { Log("size of " + rel + ": " + ex.Message); }
            return -1;
        }

        void GetSegments(string rel, string gz, string sha, long size, int slot, long len) {
            var have = new long[SEGS];
            Exception err = null;
            var ts = new Thread[SEGS];
            for (int s = 0; s < SEGS; s++) {
                int seg = s;
                // Each part gets len/SEGS bytes and the last one takes the remainder. For len
                // 100000003 the ranges are 0-24999999, 25000000-49999999, 50000000-74999999 and
                // 75000000-100000002.
                long from = len / SEGS * seg, to = (seg == SEGS - 1) ? len - 1 : len / SEGS * (seg + 1) - 1;
                string part = gz + ".s" + seg;
                ts[s] = new Thread(delegate() {
                    try {
                        GetRange(rel, sha, part, from, to, delegate(long d) {
                            have[seg] = d; long sum = 0; foreach (var x in have) sum += x;
                            // The compressed bytes received so far across all parts are scaled to
                            // the uncompressed size, so the progress total stays in the same units
                            // as DlTotal.
                            inflight[slot] = (long)((double)sum / len * size);
                        });
                    } catch (Exception ex) { lock (have) if (err == null) err = ex; }
                });
                ts[s].IsBackground = true; ts[s].Start();
            }
            // All parts are joined before any error is thrown, so no segment thread is still
            // writing when the caller deletes files.
            foreach (var th in ts) th.Join();
            if (err != null) throw err;
            // The parts are joined in index order to rebuild the compressed stream.
            using (var outf = new FileStream(gz, FileMode.Create, FileAccess.Write, FileShare.None, 1048576)) {
                for (int s = 0; s < SEGS; s++)
                    using (var inf = new FileStream(gz + ".s" + s, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576))
                        inf.CopyTo(outf, 1048576);
            }
            for (int s = 0; s < SEGS; s++) TryDelete(gz + ".s" + s);
        }

        /// <summary>
        /// Downloads bytes from..to into a part file and resumes from whatever length is already on
        /// disk.
        /// </summary>
        void GetRange(string rel, string sha, string part, long from, long to, Action<long> onBytes) {
            long want = to - from + 1;
            int fails = 0;
            while (true) {
                WaitPause();
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                // A part longer than its range cannot be trusted, so it is started over from zero.
                if (have > want) { TryDelete(part); have = 0; }
                onBytes(have);
                if (have == want) return;
                bool progress = false;
                try {
                    var req = (HttpWebRequest)WebRequest.Create((FilesBase ?? BaseUrl) + Url(rel) + "?s=" + sha.Substring(0, 12));
                    req.UserAgent = "IxlaNix/" + Program.VERSION; req.Timeout = 30000; req.ReadWriteTimeout = 30000;
                    req.AddRange(from + have, to);
                    using (var resp = (HttpWebResponse)req.GetResponse()) {
                        // A 200 reply would carry the whole file rather than this range, so it is
                        // treated as a failure and retried.
                        if (resp.StatusCode != HttpStatusCode.PartialContent) throw new IOException("no Range support");
                        using (Stream src = resp.GetResponseStream())
                        using (var dst = new FileStream(part, FileMode.Append, FileAccess.Write, FileShare.None, 1048576)) {
                            var buf = new byte[131072]; int n;
                            while ((n = src.Read(buf, 0, buf.Length)) > 0) {
                                // Bytes past the end of the range are cut off, so the part never
                                // grows beyond want.
                                if (have + n > want) n = (int)(want - have);
                                dst.Write(buf, 0, n); have += n; progress = true;
                                onBytes(have);
                                if (Stopped()) throw new UpdateException(L.T("Загрузка прервана"));
                                if (Paused || have >= want) break;
                            }
                        }
                        // After a pause the loop starts over: WaitPause blocks until resumed, then
                        // the request resumes from the file's length.
                        if (Paused) continue;
                        if (have < want) throw new IOException("connection closed at " + have + " of " + want);
                        return;
                    }
                } catch (UpdateException) { throw;
                } catch (WebException wex) {
                    // The error answer is closed on every way out, so it frees its connection.
                    using (var hr = wex.Response as HttpWebResponse) {
                        if (hr != null && hr.StatusCode == HttpStatusCode.NotFound) throw new FileBadException(Path.GetFileName(rel).Replace(".gz", "") + L.T(" — нет на сервере"));
                        // Any round that moved bytes resets fails to 1; a round with no progress
                        // adds one.
                        fails = progress ? 1 : fails + 1; Log("piece " + rel + " " + from + "-" + to + " (" + have + " kept): " + wex.Message);
                    }
                } catch (Exception ex) { fails = progress ? 1 : fails + 1; Log("piece " + rel + " " + from + "-" + to + " (" + have + " kept): " + ex.Message); }
                // Eight rounds in a row with no progress end the whole pass.
                if (fails >= 8) throw new UpdateException(L.T("Не удалось скачать ") + rel + L.T(" — нет связи с сервером"));
                // Backoff is 500 << fails ms capped at 30 s: fails 1 waits 1 s, 2 waits 2 s, 3
                // waits 4 s and 6 would be 32 s, so it is capped. It sleeps in 100 ms steps so a
                // stop is noticed quickly.
                for (int w = 0; w < Math.Min(30000, 500 << fails) && !Stopped(); w += 100) Thread.Sleep(100);
            }
        }

        void GetGz(string rel, string gz, string sha, long size, int slot) {
            // Segmented download is used only for a fresh file whose size is at least SEG_MIN and
            // whose compressed length on the server is at least SEG_MIN too; a partial gzip on
            // disk is always resumed as one stream.
            if (size >= SEG_MIN && !File.Exists(gz)) {
                long len = GzLength(rel, sha);
                if (len >= SEG_MIN) { GetSegments(rel, gz, sha, size, slot, len); return; }
            }
            int fails = 0;
            while (true) {
                WaitPause();
                long have = File.Exists(gz) ? new FileInfo(gz).Length : 0;
                bool progress = false;
                try {
                    var req = (HttpWebRequest)WebRequest.Create((FilesBase ?? BaseUrl) + Url(rel) + "?s=" + sha.Substring(0, 12));
                    req.UserAgent = "IxlaNix/" + Program.VERSION; req.Timeout = 30000; req.ReadWriteTimeout = 30000;
                    req.KeepAlive = true;
                    // A partial gzip is resumed with an open-ended range from its current length.
                    if (have > 0) req.AddRange(have);
                    using (var resp = (HttpWebResponse)req.GetResponse()) {
                        // If the server ignores the range and sends 200, the file is rewritten
                        // from zero instead of appended to.
                        bool appending = have > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                        long remaining = resp.ContentLength;
                        // ContentLength is -1 when unknown, hence the Math.Max. When resuming at
                        // 10 MB with 30 MB remaining, the total is 40 MB.
                        long total = appending ? have + Math.Max(0, remaining) : remaining;
                        if (!appending) have = 0;
                        using (Stream src = resp.GetResponseStream())
                        using (var dst = new FileStream(gz, appending ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1048576)) {
                            var buf = new byte[131072]; int n;
                            while ((n = src.Read(buf, 0, buf.Length)) > 0) {
                                dst.Write(buf, 0, n); have += n; progress = true;
                                inflight[slot] = total > 0 ? (long)((double)Math.Min(have, total) / total * size) : 0;
                                if (Stopped()) throw new UpdateException(L.T("Загрузка прервана"));
                                if (Paused) break;
                            }
                        }
                        if (Paused) continue;
                        // With an unknown total, the end of the stream is accepted as the end of
                        // the file.
                        if (total > 0 && have < total) throw new IOException("connection closed at " + have + " of " + total);
                        break;
                    }
                } catch (UpdateException) { throw;
                } catch (WebException wex) {
                    using (var hr = wex.Response as HttpWebResponse) {
                        // A 416 while resuming is taken to mean the gzip is already complete;
                        // Unpack then decides whether it is good.
                        if (hr != null && hr.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && have > 0) break;
                        if (hr != null && hr.StatusCode == HttpStatusCode.NotFound) throw new FileBadException(Path.GetFileName(rel).Replace(".gz", "") + L.T(" — нет на сервере"));
                        fails = progress ? 1 : fails + 1; Log("download " + rel + " (" + have + " bytes kept): " + wex.Message);
                    }
                } catch (Exception ex) { fails = progress ? 1 : fails + 1; Log("download " + rel + " (" + have + " bytes kept): " + ex.Message); }
                if (fails >= 8) throw new UpdateException(L.T("Не удалось скачать ") + rel + L.T(" — нет связи с сервером"));
                for (int w = 0; w < Math.Min(30000, 500 << fails) && !Stopped(); w += 100) Thread.Sleep(100);
            }
        }

        // error if the file does not decompress to the published hash and size
        static string Unpack(string gz, string outPath, string sha, long size) {
            try {
                using (var inf = new FileStream(gz, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576))
                using (var gzip = new GZipStream(inf, CompressionMode.Decompress))
                using (var outf = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None, 1048576))
                using (var hasher = SHA256.Create()) {
                    var buf = new byte[262144]; int n; long total = 0;
                    while ((n = gzip.Read(buf, 0, buf.Length)) > 0) {
                        // Stops as soon as the output passes the expected size, without reading
                        // the rest of the stream.
                        total += n; if (total > size) return L.T("файл больше ожидаемого");
                        outf.Write(buf, 0, n);
                        hasher.TransformBlock(buf, 0, n, null, 0);
                    }
                    hasher.TransformFinalBlock(buf, 0, 0);
                    if (total != size) return L.T("размер ") + total + L.T(" вместо ") + size;
                    if (!string.Equals(Crypto.Hex(hasher.Hash), sha, StringComparison.OrdinalIgnoreCase)) return L.T("контрольная сумма не совпала");
                }
                return null;
            } catch (Exception ex) { return ex.Message; }
        }

        static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

        /// <summary>
        /// Uses File.Replace when the target exists, otherwise File.Move. It tries six times, one
        /// second apart, before failing.
        /// </summary>
        void Replace(string tmp, string target) {
            for (int i = 0; ; i++) {
                try {
                    if (File.Exists(target)) File.Replace(tmp, target, null, true);
                    else File.Move(tmp, target);
                    return;
                } catch (Exception ex) {
                    if (i >= 5) throw new UpdateException(L.T("Не удалось заменить ") + target + ": " + ex.Message + L.T(" (закройте игру или запустите лаунчер от имени администратора)"));
                    Thread.Sleep(1000);
                }
            }
        }

        public static bool GameRunning() {
            // Any error while listing processes counts as the game not running.
            try { return Process.GetProcessesByName(Program.GameProcessName).Length > 0; } catch { return false; }
        }

        /// <summary>
        /// One decimal, invariant culture: 1572864 bytes gives "1.5" followed by the MB unit.
        /// </summary>
        public static string Mb(long b) { return (b / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + L.T(" МБ"); }
        /// <summary>
        /// Uses a decimal comma; a size of zero or less gives a fallback text in place of a number.
        /// </summary>
        public static string Gb(long b) { return b > 0 ? (b / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + L.T(" ГБ") : L.T("несколько ГБ"); }

        /// <summary>
        /// Compares as System.Version, so "1.10" is newer than "1.9". If either string does not
        /// parse, it falls back to an ordinal string comparison.
        /// </summary>
        public static int CompareVersions(string a, string b) {
            try { return new Version(a).CompareTo(new Version(b)); } catch { return string.CompareOrdinal(a, b); }
        }
    }
}
