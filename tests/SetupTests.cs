/*
 * Tests the launcher's setup program, reached through the setup extern alias. Install calls
 * setup's private Install method by reflection, as the wizard's step does, and rethrows the inner
 * exception so Assert.Throws sees its real type. Installed starts from Fixtures.Fresh, installs
 * into a new temporary folder and calls Fixtures.SaveRegistry so that programs started by the test
 * see the values. The tests check the copied files, the shortcut and the uninstall entry, launcher
 * updates staged from the CDN folder and applied by uninstall.exe, and removal. Programs the tests
 * start are found by their command line and killed.
 */
extern alias setup;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.Win32;
using Xunit;

public class SetupTests
{
    static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string SetupExe = Path.Combine(Here, "VALBERIO Setup.exe");
    static readonly string DesktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "VALBERIO Project.lnk");

    /// <summary>What the wizard's install step runs.</summary>
    static void Install(string folder, bool desktopShortcut)
    {
        // ExceptionDispatchInfo rethrows the inner exception with its own stack trace kept.
        try { typeof(setup::Setup).GetMethod("Install", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { SetupExe, folder, desktopShortcut }); }
        catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); }
    }

    static string Installed(bool desktopShortcut = false)
    {
        Fixtures.Fresh();
        string folder = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"), "VALBERIO Launcher");
        // The desktop folder is created here so the shortcut can be written into it.
        Directory.CreateDirectory(Path.GetDirectoryName(DesktopShortcut));
        Install(folder, desktopShortcut);
        Fixtures.SaveRegistry();
        return folder;
    }

    static void Run(string exe, string arguments)
    {
        using (Process process = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false }))
            Assert.True(process.WaitForExit(30000));
    }

    static void StopRunning(params string[] commandLine)
    {
        Process started = Fixtures.Running(commandLine);
        Assert.NotNull(started);
        started.Kill();
    }

    [Fact]
    public void SetupInstallsTheLauncherWithShortcutsAndAnUninstallEntry()
    {
        string folder = Installed(true);
        // The launcher is copied byte for byte and uninstall.exe is added beside it.
        // LauncherUpdates then reports that folder as home, at version 1.0.0.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Here, "VALBERIO Project.exe")), File.ReadAllBytes(Path.Combine(folder, "VALBERIO Project.exe")));
        Assert.True(File.Exists(Path.Combine(folder, "uninstall.exe")));
        Assert.Equal(folder, LauncherUpdates.Home);
        Assert.Equal(new Version(1, 0, 0), LauncherUpdates.Current());
        Assert.Equal(Path.Combine(folder, "VALBERIO Project.exe"), new setup::WScriptShell().CreateShortcut(DesktopShortcut).TargetPath);
        using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(setup::WindowsInstallation.Key))
            Assert.Equal("\"" + Path.Combine(folder, "uninstall.exe") + "\" --uninstall", entry.GetValue("UninstallString"));
    }

    [Fact]
    public void StartCopyStartsTheInstalledLauncherWithoutTheWizard()
    {
        string folder = Installed();
        // A copy of setup named VALBERIO Start.exe starts the installed launcher, which must then
        // be running.
        File.Copy(SetupExe, Path.Combine(folder, "VALBERIO Start.exe"));
        Run(Path.Combine(folder, "VALBERIO Start.exe"), "");
        StopRunning(Path.Combine(folder, "VALBERIO Project.exe"));
    }

    [Fact]
    public void RemovalKeepsTheGameOrRemovesIt()
    {
        string folder = Installed(true);
        Fixtures.Publish("mta/data/a.txt", "alpha");
        string game = Path.Combine(Path.GetDirectoryName(folder), "V7 Game");
        Distribution.Install(game, delegate { });
        // Remove(false) deletes the launcher folder, the shortcut and the uninstall entry, but
        // keeps the game and its registered root.
        setup::WindowsInstallation.Remove(false);
        Assert.False(Directory.Exists(folder));
        Assert.False(File.Exists(DesktopShortcut));
        Assert.Null(Registry.CurrentUser.OpenSubKey(setup::WindowsInstallation.Key));
        Assert.Equal(game, Distribution.Root());
        Assert.True(File.Exists(Path.Combine(game, "data", "a.txt")));

        Install(folder, false);
        // After a reinstall, Remove(true) also deletes the game folder and the whole VALBERIO
        // Project key.
        setup::WindowsInstallation.Remove(true);
        Assert.False(Directory.Exists(folder));
        Assert.False(Directory.Exists(game));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\VALBERIO Project"));
    }

    [Fact]
    public void UninstallerHandsOverToATempHelperThatIsDeletedAfterwards()
    {
        string folder = Installed();
        string[] before = Directory.GetFiles(Path.GetTempPath(), "VALBERIO Uninstall-*.exe");
        Run(Path.Combine(folder, "uninstall.exe"), "");
        // The helper is the only temporary VALBERIO Uninstall-*.exe that was not there before the
        // run.
        string helper = Array.Find(Directory.GetFiles(Path.GetTempPath(), "VALBERIO Uninstall-*.exe"), file => Array.IndexOf(before, file) < 0);
        Assert.NotNull(helper);
        // The helper has PowerShell wait for it, then shows the removal wizard; once the helper is
        // gone, PowerShell deletes its file.
        Assert.NotNull(Fixtures.Running("-EncodedCommand"));
        StopRunning(helper, "--remove");
        // Once the helper is killed, its file is polled for up to 30 seconds, 150 tries of 200 ms,
        // until PowerShell has deleted it.
        for (int attempt = 0; attempt < 150 && File.Exists(helper); attempt++) Thread.Sleep(200);
        Assert.False(File.Exists(helper));
    }

    [Fact]
    public void LauncherUpdateIsStagedThenAppliedByTheUninstaller()
    {
        string folder = Installed();
        byte[] update = File.ReadAllBytes(Path.Combine(Here, "Multi Theft Auto.exe"));
        Directory.CreateDirectory(Path.Combine(Fixtures.Cdn, "launcher", "1.0.1"));
        File.WriteAllBytes(Path.Combine(Fixtures.Cdn, "launcher", "1.0.1", "VALBERIO Project.exe"), update);
        Fixtures.Publish("launcher/release.xml", "<release version='1.0.1' sha256='" + Fixtures.Sha(update) + "'/>");
        // Stage returns the version it staged.
        Assert.Equal(new Version(1, 0, 1), LauncherUpdates.Stage());

        // The launcher hands over its process id, which is gone by the time the update applies.
        Process gone = Process.Start("true");
        gone.WaitForExit();
        // --apply takes the exited process id and the version. uninstall.exe then replaces the
        // launcher, sets DisplayVersion and starts the launcher again with --skip-update.
        Run(Path.Combine(folder, "uninstall.exe"), "--apply " + gone.Id + " 1.0.1");
        Assert.Equal(update, File.ReadAllBytes(Path.Combine(folder, "VALBERIO Project.exe")));
        using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(setup::WindowsInstallation.Key)) Assert.Equal("1.0.1", entry.GetValue("DisplayVersion"));
        StopRunning(Path.Combine(folder, "VALBERIO Project.exe"), "--skip-update");
    }

    [Fact]
    public void SetupRefusesAFolderInsideTheGameAndKeepsANewerInstalledLauncher()
    {
        string folder = Installed();
        string game = Path.Combine(Path.GetDirectoryName(folder), "V7 Game");
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\VALBERIO Project\Launcher")) key.SetValue("InstallPath", game);
        // InstallPath is set to a game folder beside the launcher's, so installing under that game
        // folder throws.
        Assert.Throws<IOException>(() => Install(game + "\\VALBERIO Launcher", false));

        // Activating 2.0.0 and writing a different launcher file makes the next Install keep both
        // that file and that version.
        LauncherUpdates.Activate(new Version(2, 0, 0));
        File.WriteAllText(Path.Combine(folder, "VALBERIO Project.exe"), "newer");
        Install(folder, false);
        Assert.Equal("newer", File.ReadAllText(Path.Combine(folder, "VALBERIO Project.exe")));
        Assert.Equal(new Version(2, 0, 0), LauncherUpdates.Current());
    }

    [Fact]
    public void RemovalRefusesAChangedInstallFolder()
    {
        string folder = Installed();
        // Pointing InstallLocation in the uninstall entry at the temp folder makes Remove throw
        // and leaves the launcher in place.
        using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(setup::WindowsInstallation.Key, true)) entry.SetValue("InstallLocation", Path.GetTempPath());
        Assert.Throws<IOException>(() => setup::WindowsInstallation.Remove(false));
        Assert.True(File.Exists(Path.Combine(folder, "VALBERIO Project.exe")));
    }

    [Fact]
    public void StagingRefusesABadHashAndIgnoresAVersionThatIsNotNewer()
    {
        string folder = Installed();
        Fixtures.Publish("launcher/1.0.1/VALBERIO Project.exe", "update");
        Fixtures.Publish("launcher/release.xml", "<release version='1.0.1' sha256='" + Fixtures.Sha("something else") + "'/>");
        // A hash that does not match the served file throws and leaves no .update file beside the
        // launcher.
        Assert.Throws<InvalidDataException>(() => LauncherUpdates.Stage());
        Assert.False(File.Exists(Path.Combine(folder, "VALBERIO Project.exe.update")));
        // A release no newer than the installed 1.0.0 gives null, even with a matching hash.
        Fixtures.Publish("launcher/release.xml", "<release version='1.0.0' sha256='" + Fixtures.Sha("update") + "'/>");
        Assert.Null(LauncherUpdates.Stage());
    }
}
