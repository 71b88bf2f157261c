/*
 * Runs a borderless Windows Forms installer that unpacks an embedded zip into a chosen folder (by
 * default under LocalApplicationData), adds Start menu and optional desktop shortcuts, and
 * registers an uninstall entry for the current user. The form moves through a stage string.
 * SetStage and Relayout decide which controls show and what they say, while OnPaint draws that
 * stage's text. Install copies the options on the UI thread and runs DoInstall on a background
 * thread. DoInstall sends progress back through Report, which hands it to the UI thread with
 * BeginInvoke. Program.Main can instead run DoInstall with no window (--silent) or render four
 * stage screenshots (--preview).
 */
namespace Velribex;

using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal class SetupForm : Form
{
    /// <summary>
    /// Layout size in logical units; the Place calls and the paint code use this 720×440 space, and
    /// ToPixels turns it into the real client size.
    /// </summary>
    const float W = 720, H = 440;
    /// <summary>
    /// Hit areas for the custom close and minimize buttons, in the same logical space; Logical
    /// divides mouse positions by UiToolkit.Scale before they are tested against these.
    /// </summary>
    static readonly RectangleF CloseR = new(674, 10, 36, 30), MinR = new(636, 10, 36, 30);
    readonly Image? logo;
    bool dragging;
    Point dragFrom;
    bool overClose, overMin;

    /// <summary>
    /// Default target; the browse handler replaces it, while Silent builds the same path itself
    /// instead of reading this field.
    /// </summary>
    string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Velribex");
    string stage = "welcome"; // welcome | options | installing | done | error
    string status = "";
    string error = "";

    /// <summary>
    /// One primary button serves every stage; Relayout rewrites its text, and OnPrimary picks the
    /// action from the current stage.
    /// </summary>
    readonly KButton primary = new("Установить", true, 16);
    readonly KLink secondary = new("Параметры установки");
    readonly KProgress progress = new();
    readonly KSwitch desktopShortcut = new("Ярлык на рабочем столе");
    readonly KSwitch launchAfter = new("Запустить после установки");
    readonly KButton browse = new("Изменить", false, 13);

    public SetupForm()
    {
        // The logo and the icon are both optional: when the resource lookup returns null, the form
        // paints without a logo and keeps the default icon.
        var lg = UiToolkit.Res("logo.png"); if (lg is not null) logo = Image.FromStream(lg);
        Text = "Установка Velribex";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(UiToolkit.ToPixels(W), UiToolkit.ToPixels(H));
        BackColor = UiToolkit.Background;
        DoubleBuffered = true;
        var ic = UiToolkit.Res("icon.ico"); if (ic is not null) Icon = new Icon(ic);
        // Clips the window to a rounded rectangle with a 16-unit corner radius, scaled to pixels,
        // because the form has no system border.
        using (var p = UiToolkit.Rounded(new RectangleF(0, 0, UiToolkit.ToPixels(W), UiToolkit.ToPixels(H)), UiToolkit.ToPixels(16))) Region = new Region(p);

        progress.Place(150, 300, 420, 6);
        browse.Place(474, 200, 96, 36);
        desktopShortcut.Place(150, 252, 420, 30);
        launchAfter.Place(150, 286, 420, 30);
        Controls.AddRange(new Control[] { primary, secondary, progress, desktopShortcut, launchAfter, browse });

        primary.Click += (_, _) => OnPrimary();
        secondary.Click += (_, _) => OnSecondary();
        browse.Click += (_, _) =>
        {
            // The dialog opens at the parent of the current folder, so with the default path it
            // starts in the Programs folder.
            using var dlg = new FolderBrowserDialog { Description = "Куда установить Velribex", SelectedPath = Path.GetDirectoryName(installDir)! };
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                var p = dlg.SelectedPath;
                // If the chosen folder is not already named Velribex, a Velribex subfolder is
                // appended. This keeps the wipe in DoInstall confined to the program's own folder.
                installDir = Path.GetFileName(p).Equals("Velribex", StringComparison.OrdinalIgnoreCase) ? p : Path.Combine(p, "Velribex");
                Invalidate();
            }
        };
        Relayout();
    }

    /// <summary>
    /// Use this for stage changes that should show; it lays out the controls again and repaints,
    /// which assigning the field alone does not.
    /// </summary>
    public void SetStage(string s) { stage = s; Relayout(); Invalidate(); }

    void Relayout()
    {
        // Worked cases: "installing" hides both buttons and shows only the progress bar, "done"
        // shows only the primary button, and "options" also shows the folder button and both
        // switches.
        bool options = stage == "options";
        primary.Visible = stage != "installing";
        secondary.Visible = stage == "welcome" || options || stage == "error";
        progress.Visible = stage == "installing";
        desktopShortcut.Visible = launchAfter.Visible = browse.Visible = options;
        // The options stage pushes both buttons down (296→340, 356→394) to make room for the
        // switches at 252 and 286.
        primary.Place(240, options ? 340 : 296, 240, 50);
        secondary.Place(240, options ? 394 : 356, 240, 30);
        if (stage == "welcome") { primary.Text = "Установить"; secondary.Text = "Параметры установки"; }
        if (options) { primary.Text = "Установить"; secondary.Text = "Назад"; }
        if (stage == "done") primary.Text = "Запустить Velribex";
        if (stage == "error") { primary.Text = "Повторить"; secondary.Text = "Закрыть"; }
        primary.Invalidate(); secondary.Invalidate();
    }

    void OnPrimary()
    {
        // On the done stage a click launches the program and closes the window; on welcome,
        // options and error it starts the install, or retries it.
        if (stage == "done") { Launch(); Close(); return; }
        Install();
    }

    void OnSecondary()
    {
        // Secondary toggles between welcome and options; on the error stage it closes the window.
        if (stage == "welcome") SetStage("options");
        else if (stage == "options") SetStage("welcome");
        else Close();
    }

    void Launch()
    {
        // Launch failures are swallowed, so a missing executable just leaves nothing running.
        try { Process.Start(new ProcessStartInfo { FileName = Path.Combine(installDir, "Velribex.exe"), WorkingDirectory = installDir }); } catch { }
    }

    void Install()
    {
        // While the stage is "installing", OnFormClosing and the custom close button both refuse
        // to close the window until the worker reports back.
        SetStage("installing");
        status = "Подготовка…";
        progress.Snap(0);
        // Both options are read on the UI thread before the worker starts, so DoInstall touches no
        // controls; launchAfter is read later inside BeginInvoke, back on the UI thread.
        bool shortcut = desktopShortcut.Checked;
        string dir = installDir;
        new Thread(() =>
        {
            // Any exception from DoInstall, such as the missing-payload message, becomes the error
            // stage's text, and the primary button then runs Install again.
            try
            {
                DoInstall(dir, shortcut);
                // Keeps the finished progress on screen for half a second before the stage
                // changes.
                Thread.Sleep(500);
                BeginInvoke((MethodInvoker)(() =>
                {
                    if (launchAfter.Checked)
                    {
                        // The field is set without SetStage, so the final screen is never laid
                        // out. It must still move off "installing" first, or OnFormClosing would
                        // cancel the Close below.
                        stage = "done"; // не показываем финал
                        Launch();
                        Close();
                    }
                    else SetStage("done");
                }));
            }
            catch (Exception ex) { BeginInvoke((MethodInvoker)(() => { error = ex.Message; SetStage("error"); })); }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Installs to the default folder with a desktop shortcut and no visible window, returning 0 on
    /// success and 1 on failure as the process exit code; Report drops its updates whenever no
    /// window handle exists.
    /// </summary>
    public static int Silent()
    {
        try { new SetupForm().DoInstall(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Velribex"), true); return 0; }
        catch (Exception e)
        {
            // Writes the full exception text to a log in the temp folder; a failure to write it is
            // ignored, so the exit code still comes back.
            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "velribex-setup.log"), e.ToString()); } catch { }
            return 1;
        }
    }

    void Report(float v, string s)
    {
        // BeginInvoke needs a window handle, so without one the update is simply dropped.
        if (!IsHandleCreated) return;
        // Invalidates only the band from logical y 310 to 360, where the status line is drawn at
        // 322.
        BeginInvoke((MethodInvoker)(() => { progress.Value = v; status = s; Invalidate(Rectangle.Round(new RectangleF(0, UiToolkit.ToPixels(310), UiToolkit.ToPixels(W), UiToolkit.ToPixels(50)))); }));
    }

    void DoInstall(string dir, bool shortcut)
    {
        // Progress moves in fixed steps: 2% and 4% for preparation, 6–92% for copying via Frac,
        // then 93%, 97% and 100%.
        Report(0.02f, "Закрываем Velribex, если она открыта…");
        // Running copies are killed so their files can be replaced; each gets up to five seconds
        // to exit, and any error is ignored.
        foreach (var p in Process.GetProcessesByName("Velribex"))
            try { p.Kill(); p.WaitForExit(5000); } catch { }

        Report(0.04f, "Подготовка папки…");
        // The old contents are wiped only when Velribex.exe is already present. A folder chosen by
        // the user that holds other files is never emptied. Deletion failures are ignored, and the
        // copy overwrites whatever remains.
        if (Directory.Exists(dir) && File.Exists(Path.Combine(dir, "Velribex.exe")))
        {
            foreach (var f in Directory.GetFiles(dir)) TryDelete(f);
            foreach (var d in Directory.GetDirectories(dir))
                try { Directory.Delete(d, true); } catch { }
        }
        // Creates the folder when it is new or was just emptied; content kept outside the wipe
        // case is overwritten file by file.
        Directory.CreateDirectory(dir);

        // Entries are kept only if their full path starts with baseDir. The trailing separator
        // stops a sibling such as "Velribex2" from matching "Velribex" as a prefix. The comparison
        // ignores case because Windows paths are case-insensitive.
        var baseDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // A missing embedded payload stops the install with a message that Install shows on the
        // error stage.
        using (var payload = UiToolkit.Res("payload.zip") ?? throw new Exception("Установщик повреждён: внутри нет файлов программы."))
        using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
        {
            long total = 0, done = 0;
            // The total is the sum of uncompressed entry lengths, and the copy loop counts done up
            // against it.
            foreach (var e in zip.Entries) total += e.Length;
            // A single 128 KB buffer is reused for every entry.
            var buf = new byte[128 * 1024];
            foreach (var e in zip.Entries)
            {
                // Не даём файлам во весь компьютер: путь только внутри папки.
                var target = Path.GetFullPath(Path.Combine(dir, e.FullName));
                // Entries that resolve outside the folder, for example through "..", are skipped
                // without error.
                if (!target.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) continue;
                // Names ending in a slash are directory entries and only create a folder.
                if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\")) { Directory.CreateDirectory(target); continue; }

                // Parent folders are created for each file, because a zip archive does not have to
                // list its directory entries.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using (var src = e.Open())
                using (var outFile = File.Create(target))
                {
                    int n, tick = 0;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        outFile.Write(buf, 0, n);
                        done += n;
                        // Reports at most once every 32 reads; with full 128 KB reads that is once
                        // per 4 MB, which limits BeginInvoke calls on large files.
                        if (++tick % 32 == 0) Report(Frac(done, total), Pct(done, total));
                    }
                }
                // Also reports after each file, so small files that never reach 32 reads still
                // move the bar.
                Report(Frac(done, total), Pct(done, total));
            }
        }

        Report(0.93f, "Создаём ярлыки…");
        // Свой деинсталлятор — кладём рядом, чтобы был в меню «Установка и удаление программ».
        var uninstaller = Path.Combine(dir, "Uninstall Velribex.exe");
        // The uninstaller is written only when the resource exists; a copy from an earlier install
        // is overwritten.
        using (var src = UiToolkit.Res("uninstall.exe")) if (src is not null)
            using (var dst = File.Create(uninstaller)) src.CopyTo(dst);

        var exe = Path.Combine(dir, "Velribex.exe");
        // The Start menu shortcut is made in every run, in the current user's Programs folder.
        CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Velribex.lnk"), exe, dir);
        var desk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Velribex.lnk");
        // When the option is off, a desktop shortcut left by an earlier install is removed.
        if (shortcut) CreateShortcut(desk, exe, dir); else TryDelete(desk);

        Report(0.97f, "Регистрируем программу…");
        // The key sits under HKEY_CURRENT_USER, so the program is listed for this user only.
        // CreateSubKey opens the key if it already exists, so a reinstall overwrites the values.
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Velribex"))
        {
            k.SetValue("DisplayName", "Velribex");
            k.SetValue("DisplayVersion", "0.2.0");
            k.SetValue("Publisher", "Velribex");
            // The ",0" suffix selects the first icon in the executable.
            k.SetValue("DisplayIcon", exe + ",0");
            k.SetValue("InstallLocation", dir);
            // The path is quoted because the file name contains spaces.
            k.SetValue("UninstallString", "\"" + uninstaller + "\"");
            k.SetValue("URLInfoAbout", "https://app-home.example");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in kilobytes: a 150 MB folder gives 157286400 / 1024 = 153600.
            k.SetValue("EstimatedSize", (int)(DirSize(dir) / 1024), RegistryValueKind.DWord);
        }

        // Запись прошлого установщика под другим именем — дубль в меню, убираем.
        using (var root = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
            if (root is not null)
                foreach (var sub in root.GetSubKeyNames())
                    if (!sub.Equals("Velribex", StringComparison.OrdinalIgnoreCase))
                    {
                        // Each other entry is opened read-only just to read DisplayName; the
                        // "Velribex" key written above is excluded by name, so only duplicates are
                        // deleted.
                        using var k = root.OpenSubKey(sub);
                        if (k?.GetValue("DisplayName") as string == "Velribex")
                            try { root.DeleteSubKeyTree(sub, false); } catch { }
                    }

        Report(1, "Готово");
    }

    /// <summary>
    /// Maps copy progress onto 0.06–0.92: 50 of 100 bytes gives 0.06 + 0.86 × 0.5 = 0.49, and an
    /// empty archive counts as complete at 0.92.
    /// </summary>
    static float Frac(long done, long total) => 0.06f + 0.86f * (total > 0 ? (float)done / total : 1);
    /// <summary>
    /// Whole percent of bytes copied; Math.Max keeps an empty archive from dividing by zero, so it
    /// shows 0%.
    /// </summary>
    static string Pct(long done, long total) => "Копируем файлы… " + (int)(100.0 * done / Math.Max(1, total)) + "%";

    static long DirSize(string dir)
    {
        long n = 0;
        // Walks every subfolder; a file that can't be read is left out of the sum.
        foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            try { n += new FileInfo(f).Length; } catch { }
        return n;
    }

    /// <summary>
    /// Best-effort delete; a missing or locked file is ignored.
    /// </summary>
    static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }

    static void CreateShortcut(string lnk, string target, string workDir)
    {
        // Falls back to the Windows Script Host shell COM class by ProgID when no .NET type has
        // that name, then drives it through late-bound InvokeMember calls.
        var t = Type.GetType("WScript.Shell") ?? Type.GetTypeFromProgID("WScript.Shell")!;
        var shell = Activator.CreateInstance(t)!;
        var sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk })!;
        var st = sc.GetType();
        st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
        st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
        st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
        st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "Velribex — фильмы и сериалы" });
        // Nothing is written to disk until Save; a COM exception from here passes up through
        // DoInstall and fails the install.
        st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        // Releases the COM objects right away instead of waiting for garbage collection.
        if (Marshal.IsComObject(sc)) { Marshal.FinalReleaseComObject(sc); Marshal.FinalReleaseComObject(shell); }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = UiToolkit.Prep(e.Graphics);
        using (var b = new SolidBrush(UiToolkit.Background)) g.FillRectangle(b, 0, 0, W, H);
        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        {
            // The ellipse is centered at (360, −33), just above the top edge, so the lighter
            // center fades into the background toward the lower window.
            path.AddEllipse(-180, -374, 1080, 682);
            using var pg = new System.Drawing.Drawing2D.PathGradientBrush(path)
            {
                CenterColor = Color.FromArgb(36, 36, 36),
                SurroundColors = new[] { UiToolkit.Background },
                FocusScales = new PointF(0.1f, 0.1f),
            };
            g.FillPath(pg, path);
        }
        using (var pen = new Pen(Color.FromArgb(46, 46, 46)))
        using (var path = UiToolkit.Rounded(new RectangleF(0.5f, 0.5f, W - 1, H - 1), 16)) g.DrawPath(pen, path);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = UiToolkit.Prep(e.Graphics);
        DrawWindowButtons(g);
        bool options = stage == "options";
        if (logo is not null)
        {
            // The logo keeps its aspect ratio at a fixed height: a 200×50 image drawn 56 high is
            // 224 wide and starts at x = (720 − 224) / 2 = 248.
            float lh = options ? 30 : 56, lw = logo.Width * lh / logo.Height;
            g.DrawImage(logo, (W - lw) / 2, options ? 52 : 118, lw, lh);
        }
        using var title = UiToolkit.CreateFont(19, true);
        using var body = UiToolkit.CreateFont(15, false);
        using var small = UiToolkit.CreateFont(13, false);
        if (stage == "welcome")
        {
            UiToolkit.Center(g, "Фильмы и сериалы — у тебя на компьютере.", body, UiToolkit.Muted, 196);
            UiToolkit.Center(g, "Версия 0.2.0  ·  app-home.example", small, UiToolkit.Dim, 404);
        }
        else if (options)
        {
            UiToolkit.Center(g, "Параметры установки", title, UiToolkit.Text, 104);
            using (var t = new SolidBrush(UiToolkit.Muted)) g.DrawString("Папка установки", small, t, 148, 176);
            // Path box sized to end at x 464, just left of the browse button at 474.
            var f = new RectangleF(150, 200, 314, 36);
            using (var p = UiToolkit.Rounded(f, 10)) { using var b = new SolidBrush(UiToolkit.Surface); using var pen = new Pen(UiToolkit.Line); g.FillPath(b, p); g.DrawPath(pen, p); }
            // EllipsisPath cuts the middle of a long path, so its start and last folder stay
            // visible.
            using (var t = new SolidBrush(UiToolkit.Text))
            using (var fmt = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisPath, FormatFlags = StringFormatFlags.NoWrap })
                g.DrawString(installDir, small, t, new RectangleF(f.X + 12, f.Y, f.Width - 20, f.Height), fmt);
        }
        else if (stage == "installing")
        {
            UiToolkit.Center(g, "Устанавливаем Velribex", title, UiToolkit.Text, 222);
            UiToolkit.Center(g, status, small, UiToolkit.Muted, 322);
        }
        else if (stage == "done")
        {
            UiToolkit.Center(g, "Готово! Velribex установлена", title, UiToolkit.Text, 200);
            // Only the desktop part depends on the switch, since DoInstall makes the Start menu
            // shortcut in every run.
            UiToolkit.Center(g, "Ярлык есть в меню «Пуск»" + (desktopShortcut.Checked ? " и на рабочем столе" : ""), small, UiToolkit.Muted, 236);
        }
        else if (stage == "error")
        {
            UiToolkit.Center(g, "Не получилось установить", title, UiToolkit.Text, 196);
            // Shows the worker's exception message, wrapped inside a centered box 540 units wide
            // and 50 high.
            using (var t = new SolidBrush(UiToolkit.Muted))
            using (var fmt = new StringFormat { Alignment = StringAlignment.Center })
                g.DrawString(error, small, t, new RectangleF(90, 232, W - 180, 50), fmt);
        }
    }

    void DrawWindowButtons(Graphics g)
    {
        // During installation the close button gets no hover fill and its cross is dimmed,
        // matching OnMouseUp and OnFormClosing, which refuse to close then.
        if (overClose && stage != "installing")
            using (var p = UiToolkit.Rounded(CloseR, 8)) { using var b = new SolidBrush(Color.FromArgb(196, 43, 28)); g.FillPath(b, p); }
        if (overMin)
            using (var p = UiToolkit.Rounded(MinR, 8)) { using var b = new SolidBrush(UiToolkit.Surface); g.FillPath(b, p); }
        using (var p = new Pen(stage == "installing" ? UiToolkit.Dim : (overClose ? UiToolkit.Text : UiToolkit.Muted), 1.4f))
        {
            g.DrawLine(p, CloseR.X + 13, CloseR.Y + 10, CloseR.Right - 13, CloseR.Bottom - 10);
            g.DrawLine(p, CloseR.Right - 13, CloseR.Y + 10, CloseR.X + 13, CloseR.Bottom - 10);
        }
        using (var p = new Pen(overMin ? UiToolkit.Text : UiToolkit.Muted, 1.4f))
            g.DrawLine(p, MinR.X + 12, MinR.Y + 15, MinR.Right - 12, MinR.Y + 15);
    }

    /// <summary>
    /// Turns a client pixel position into layout space: at Scale 1.5, pixel (1020, 30) becomes
    /// (680, 20), inside CloseR.
    /// </summary>
    PointF Logical(Point p) => new(p.X / UiToolkit.Scale, p.Y / UiToolkit.Scale);

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var q = Logical(e.Location);
        bool c = CloseR.Contains(q), m = MinR.Contains(q);
        // Repaints only when the hover state changes, not on every move.
        if (c != overClose || m != overMin) { overClose = c; overMin = m; Invalidate(); }
        // Moves the form by the cursor's offset from the grab point; because the window follows
        // the cursor, the offset stays small.
        if (dragging) Location = new Point(Location.X + e.X - dragFrom.X, Location.Y + e.Y - dragFrom.Y);
        base.OnMouseMove(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        var q = Logical(e.Location);
        // A drag can start anywhere except on the two window buttons.
        if (e.Button == MouseButtons.Left && !CloseR.Contains(q) && !MinR.Contains(q)) { dragging = true; dragFrom = e.Location; }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        dragging = false;
        var q = Logical(e.Location);
        // Acts on release, so a press made elsewhere and released over a button still triggers it.
        if (CloseR.Contains(q) && stage != "installing") Close();
        else if (MinR.Contains(q)) WindowState = FormWindowState.Minimized;
        base.OnMouseUp(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        if (overClose || overMin) { overClose = overMin = false; Invalidate(); }
        base.OnMouseLeave(e);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancels any close request while the stage is "installing", whatever its source.
        if (stage == "installing") e.Cancel = true;
        base.OnFormClosing(e);
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ClassStyle |= 0x0002_0000;
            return cp;
        }
    }

    /// <summary>
    /// Renders the stages to PNG files without a message loop: the form is shown off-screen at
    /// (−4000, −4000), kept out of the taskbar, and each Shot sets the stage by hand.
    /// </summary>
    public void Preview(string outDir)
    {
        Directory.CreateDirectory(outDir);
        StartPosition = FormStartPosition.Manual;
        Location = new Point(-4000, -4000);
        ShowInTaskbar = false;
        Show();
        Application.DoEvents();
        Shot(outDir, "1-start", "welcome");
        Shot(outDir, "2-options", "options");
        // Status is set once before the progress shot, because Report is never called here.
        status = "Копируем файлы… 47%";
        Shot(outDir, "3-progress", "installing", 0.47f);
        Shot(outDir, "4-done", "done");
    }

    void Shot(string dir, string name, string s, float? p = null)
    {
        stage = s;
        Relayout();
        // Applies the same 0.06 + 0.86 mapping as Frac, so 0.47 is drawn as 0.4642.
        if (p is { } v) progress.Snap(0.06f + 0.86f * v);
        Invalidate(true);
        // Processes pending messages so the form and its controls are painted before capture.
        Application.DoEvents();
        using var bmp = new Bitmap(ClientSize.Width, ClientSize.Height);
        DrawToBitmap(bmp, new Rectangle(Point.Empty, ClientSize));
        bmp.Save(Path.Combine(dir, name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
    }
}

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        try { UiToolkit.SetProcessDPIAware(); } catch { }
        // Scale comes from the screen's horizontal DPI and never drops below 1: 144 DPI gives 1.5.
        using (var g = Graphics.FromHwnd(IntPtr.Zero)) UiToolkit.Scale = Math.Max(1f, g.DpiX / 96f);

        // Тихая установка без окна по флагу --silent.
        if (args.Length == 1 && args[0] == "--silent") Environment.Exit(SetupForm.Silent());

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var form = new SetupForm();
        // Preview takes exactly two arguments, the second being the output folder; Main returns
        // afterwards without calling Application.Run.
        if (args.Length == 2 && args[0] == "--preview") { form.Preview(args[1]); return; }
        Application.Run(form);
    }
}
