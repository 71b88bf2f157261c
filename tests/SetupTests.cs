namespace Velribex;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// One class, so that xunit runs these one at a time: they share the home folder, its registry and
// the default install folder.
public class SetupTests
{
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    static T Get<T>(SetupForm f, string field) => (T)typeof(SetupForm).GetField(field, Private)!.GetValue(f)!;
    static void Click(Control c) => typeof(Control).GetMethod("OnClick", Private)!.Invoke(c, new object[] { EventArgs.Empty });
    static string NewHome() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    static string Desktop() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Velribex.lnk");

    // Mono's default for LocalApplicationData under a home folder, where the installer puts the app.
    static string ProgramDir(string home) => Path.Combine(home, ".local", "share", "Programs", "Velribex");

    // The installer as a user starts it, with a home and temp folder of its own.
    static int Run(string args, string home)
    {
        var psi = new ProcessStartInfo("mono", $"\"{typeof(SetupForm).Assembly.Location}\" {args}") { UseShellExecute = false };
        psi.EnvironmentVariables["HOME"] = psi.EnvironmentVariables["TMPDIR"] = home;
        using var p = Process.Start(psi)!;
        // A run that opens the window instead of leaving on its own is ended after a minute.
        if (!p.WaitForExit(60000)) { p.Kill(); p.WaitForExit(); }
        return p.ExitCode;
    }

    // Clicks the primary button and pumps messages until the install thread has reported its end.
    static string InstallFromWindow(SetupForm f)
    {
        Click(Get<KButton>(f, "primary"));
        for (var until = DateTime.Now.AddSeconds(30); Get<string>(f, "stage") == "installing" && DateTime.Now < until; Thread.Sleep(20)) Application.DoEvents();
        return Get<string>(f, "stage");
    }

    [Fact]
    public void PreviewWritesFourPictures()
    {
        var home = NewHome();
        Assert.Equal(0, Run($"--preview \"{home}\"", home));
        foreach (var n in new[] { "1-start", "2-options", "3-progress", "4-done" }) Assert.True(File.Exists(Path.Combine(home, n + ".png")), n);
    }

    [Fact]
    public void LinkOpensOptionsAndBackReturnsToWelcome()
    {
        using var f = new SetupForm();
        f.Show();
        var link = Get<KLink>(f, "secondary");
        Click(link);
        Assert.Equal("options", Get<string>(f, "stage"));
        Assert.True(Get<KButton>(f, "browse").Visible && Get<KSwitch>(f, "desktopShortcut").Visible && Get<KSwitch>(f, "launchAfter").Visible);
        Assert.Equal("Назад", link.Text);
        Click(link);
        Assert.Equal("welcome", Get<string>(f, "stage"));
        Assert.False(Get<KButton>(f, "browse").Visible);
    }

    [Fact]
    public void CloseIsRefusedWhileInstalling()
    {
        using var f = new SetupForm();
        f.Show();
        f.SetStage("installing");
        f.Close();
        Assert.True(f.Visible);
        f.SetStage("welcome");
        f.Close();
        Assert.False(f.Visible);
    }

    [Fact]
    public void SilentInstallsIntoDefaultFolder()
    {
        var home = NewHome();
        Assert.Equal(0, Run("--silent", home));
        var dir = ProgramDir(home);
        Assert.True(File.Exists(Path.Combine(dir, "Velribex.exe")) && File.Exists(Path.Combine(dir, "Uninstall Velribex.exe")));
        Assert.Equal(Path.Combine(dir, "Velribex.exe"), File.ReadLines(Path.Combine(home, "Desktop", "Velribex.lnk")).First());
        // Mono keeps the registry keys this process has read in memory, so a key written by
        // another process is read back from Mono's file.
        var values = File.ReadAllText(Path.Combine(home, ".mono/registry/CurrentUser", UninstallKey.ToLowerInvariant().Replace('\\', '/'), "velribex/values.xml"));
        Assert.Contains($">{dir}</value>", values);
        Assert.Contains("name=\"EstimatedSize\"", values);
    }

    [Fact]
    public void WindowInstallEndsOnDoneScreen()
    {
        using var f = new SetupForm();
        f.Show();
        Click(Get<KSwitch>(f, "launchAfter"));
        Assert.Equal("done", InstallFromWindow(f));
        Assert.True(File.Exists(Path.Combine(Get<string>(f, "installDir"), "Velribex.exe")));
    }

    [Fact]
    public void FolderTakenByFileShowsErrorThenRetrySucceeds()
    {
        using var f = new SetupForm();
        f.Show();
        Click(Get<KSwitch>(f, "launchAfter"));
        var dir = Get<string>(f, "installDir");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(Path.GetDirectoryName(dir)!);
        File.WriteAllText(dir, "");
        Assert.Equal("error", InstallFromWindow(f));
        Assert.Contains(dir, Get<string>(f, "error"));
        File.Delete(dir);
        Assert.Equal("done", InstallFromWindow(f));

        var home = NewHome();
        Directory.CreateDirectory(Path.GetDirectoryName(ProgramDir(home))!);
        File.WriteAllText(ProgramDir(home), "");
        Assert.Equal(1, Run("--silent", home));
        Assert.Contains("IOException", File.ReadAllText(Path.Combine(home, "velribex-setup.log")));
    }

    [Fact]
    public void ReinstallWipesOnlyItsOwnFolderAndDropsStaleShortcutAndEntries()
    {
        var dir = Path.Combine(NewHome(), "Velribex");
        var stray = Path.Combine(dir, "stray.txt");
        using var form = new SetupForm();
        void Install(bool shortcut) => typeof(SetupForm).GetMethod("DoInstall", Private)!.Invoke(form, new object[] { dir, shortcut });
        Directory.CreateDirectory(dir);
        File.WriteAllText(stray, "");
        Install(true);
        Assert.True(File.Exists(stray) && File.Exists(Desktop()));

        using (var old = Registry.CurrentUser.CreateSubKey(UninstallKey + @"\OldVelribex")) old.SetValue("DisplayName", "Velribex");
        Install(false);
        Assert.False(File.Exists(stray) || File.Exists(Desktop()));
        using var root = Registry.CurrentUser.OpenSubKey(UninstallKey)!;
        Assert.Null(root.OpenSubKey("OldVelribex"));
        Assert.Equal(dir, root.OpenSubKey("Velribex")?.GetValue("InstallLocation"));
    }
}
