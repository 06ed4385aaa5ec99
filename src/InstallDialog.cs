/*
 * Shows a first-run dialog that picks a game folder and compares its drive's free space with what
 * the game needs. When the chosen folder differs from the launcher's own, it copies the running
 * executable and any settings file there, can add a desktop shortcut, and starts that copy with
 * switches that skip this dialog and pass the single-instance check; the caller then exits.
 * Choosing the launcher's own folder lets the current process carry on instead.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace IxlaNix
{
    static class InstallDialog
    {
        /// <summary>
        /// 11 × 1024³ bytes, used both as the figure shown to the player and as the threshold for
        /// the low-space warning.
        /// </summary>
        const long CLIENT_HINT = 11811160064L; // клиент + HD пак + запас на обновления (11 ГБ)

        // Строка свободного места на диске выбранной папки и сколько нужно игре.
        static string SpaceText(string dir)
        {
            try
            {
                // Any path is reduced to its drive root before the query; an invalid path or a
                // missing drive throws and falls to the catch below.
                var di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir)));
                // The drive name loses its trailing backslash and colon, so a root of C:\ is shown
                // as C.
                string m = L.T("Свободно на диске ") + di.Name.TrimEnd('\\').TrimEnd(':') + ": " + Updater.SizeText(di.AvailableFreeSpace)
                    + L.T(" · игре нужно около ") + Updater.SizeText(CLIENT_HINT);
                return di.AvailableFreeSpace < CLIENT_HINT ? m + L.T(" — мало места") : m;
            }
            catch { return L.T("Папка недоступна"); }
        }

        // Ярлык на рабочем столе через WScript.Shell; ошибки молча пропускаются.
        static void Shortcut(string exe)
        {
            // The calls are late-bound through COM; if the scripting host cannot be created or any
            // call fails, the catch skips the whole step.
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object sh = Activator.CreateInstance(t);
                string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Program.INSTALL_NAME + ".lnk");
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
                Type w = sc.GetType();
                w.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { exe });
                w.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(exe) });
                // The ,0 suffix selects the first icon inside the executable.
                w.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { exe + ",0" });
                w.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            }
            catch { }
        }

        // false — диалог закрыт (установка начата в новой папке или окно отменено)
        public static bool Run()
        {
            // Под Mono системной папки нет: тогда берётся корень папки лаунчера.
            string sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // For a system folder on drive C this gives C:\Games\ followed by the install name.
            string defaultDir = Path.Combine(Path.Combine(Path.GetPathRoot(sys.Length > 0 ? sys : Program.Root), "Games"), Program.INSTALL_NAME);
            Color back = Color.FromArgb(24, 16, 9), fore = Color.FromArgb(241, 230, 207), backBox = Color.FromArgb(14, 9, 5), gold = Color.FromArgb(255, 217, 138);
            using (var f = new Form())
            {
                f.Text = "Ellebex — " + L.T("установка игры");
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false; f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.AutoScaleMode = AutoScaleMode.Dpi; f.ClientSize = new Size(560, 196);
                f.BackColor = back; f.ForeColor = fore;
                f.Font = new Font("Segoe UI", 10f);
                try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

                var msg = new Label { Text = Program.INSTALL_NAME, Location = new Point(16, 12), AutoSize = true, ForeColor = gold, Font = new Font("Segoe UI", 12f, FontStyle.Bold) };
                var dirLbl = new Label { Text = L.T("Папка игры:"), Location = new Point(16, 46), AutoSize = true };
                var box = new TextBox { Text = defaultDir, Location = new Point(16, 70), Width = 420, BackColor = backBox, ForeColor = fore, BorderStyle = BorderStyle.FixedSingle };
                var browse = new Button { Text = L.T("Обзор…"), Location = new Point(444, 68), Size = new Size(100, 28), FlatStyle = FlatStyle.Flat, ForeColor = gold };
                var space = new Label { Location = new Point(16, 102), AutoSize = true, ForeColor = Color.FromArgb(156, 139, 108) };
                var shortcut = new CheckBox { Text = L.T("Ярлык на рабочем столе"), Checked = true, Location = new Point(16, 128), AutoSize = true };
                var install = new Button { Text = L.T("Установить"), Location = new Point(318, 156), Size = new Size(120, 30), FlatStyle = FlatStyle.Flat, ForeColor = gold, DialogResult = DialogResult.OK };
                var cancel = new Button { Text = L.T("Отмена"), Location = new Point(444, 156), Size = new Size(100, 30), FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };

                // Recomputes the free-space line on every edit, so each keystroke in the path box
                // queries the drive again.
                box.TextChanged += delegate { space.Text = SpaceText(box.Text); };
                browse.Click += delegate
                {
                    // Непустая папка без игры получает подпапку с именем установки.
                    using (var dlg = new FolderBrowserDialog { ShowNewFolderButton = true, Description = dirLbl.Text })
                    {
                        if (dlg.ShowDialog(f) != DialogResult.OK) return;
                        string p = dlg.SelectedPath;
                        // Example: picking an existing non-empty folder with no element subfolder
                        // yields that folder plus the install name as a subfolder; an empty
                        // folder, a folder already holding a game, or a path that does not exist
                        // is used as chosen.
                        box.Text = (Directory.Exists(p) && Directory.GetFileSystemEntries(p).Length > 0 && !Directory.Exists(Path.Combine(p, "element")))
                            ? Path.Combine(p, Program.INSTALL_NAME) : p;
                    }
                };

                f.Controls.AddRange(new Control[] { msg, dirLbl, box, browse, space, shortcut, install, cancel });
                // Enter triggers install and Esc cancels; both buttons close the dialog through
                // their DialogResult.
                f.AcceptButton = install; f.CancelButton = cancel;
                // The TextChanged handler was attached after the box got its default text, so the
                // initial line is filled here.
                space.Text = SpaceText(box.Text);
                // Closing the window or pressing Cancel returns false, so Main exits without
                // installing.
                if (f.ShowDialog() != DialogResult.OK) return false;

                try
                {
                    string dir = Path.GetFullPath(box.Text.Trim());
                    // Trailing backslashes are stripped on both sides and case is ignored, so
                    // C:\Games\X\ matches C:\Games\x.
                    if (string.Equals(dir.TrimEnd('\\'), Program.Root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                        return true; // выбрали ту же папку (диск уже распакован): продолжаем
                    Directory.CreateDirectory(dir);
                    string exe = Path.Combine(dir, "IxlaNix.exe");
                    // Overwrites any launcher already in the target folder.
                    File.Copy(Application.ExecutablePath, exe, true);
                    string ini = Path.Combine(Program.Root, "IxlaNix.ini"), ini2 = Path.Combine(dir, "IxlaNix.ini");
                    // An existing settings file in the target is left untouched.
                    if (File.Exists(ini) && !File.Exists(ini2)) File.Copy(ini, ini2);
                    if (shortcut.Checked) Shortcut(exe);
                    // --here makes the new copy skip this dialog; --updated lets it past the
                    // single-instance mutex this process still holds.
                    Process.Start(new ProcessStartInfo(exe, "--here --updated") { WorkingDirectory = dir });
                    return false; // новая копия установит игру в выбранную папку
                }
                catch (Exception ex)
                {
                    // Any failure in creating the folder, copying or starting the process ends
                    // here, and the launcher then exits.
                    MessageBox.Show(L.T("Не удалось подготовить папку игры: ") + ex.Message, "Ellebex");
                    return false;
                }
            }
        }
    }
}
