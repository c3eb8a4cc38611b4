/*
 * Installs, uninstalls or applies updates for the launcher, picking a mode from the command-line
 * arguments and its own executable path. Running as uninstall.exe or with --uninstall goes to
 * WindowsInstallation.UninstallFrom. --remove waits for a parent process and then shows the wizard
 * in removal mode. --apply runs only from LauncherUpdates.Maintenance, swaps in a staged launcher
 * and restarts it. Otherwise the setup wizard may call Install, and then the launcher is woken or
 * started. A shared Local mutex stops the removal and setup paths from running at the same time,
 * and any exception ends in a message box.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using System.Xml.Linq;
internal static class Setup
{
    [STAThread]
    private static void Main(string[] args)
    {
        try {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        string self = Application.ExecutablePath;
        // && binds tighter than ||, so this matches exactly one "--uninstall" argument, or no
        // arguments when the file is named uninstall.exe.
        if (args.Length == 1 && args[0] == "--uninstall" || args.Length == 0 && string.Equals(Path.GetFileName(self), "uninstall.exe", StringComparison.OrdinalIgnoreCase)) { WindowsInstallation.UninstallFrom(self); return; }
        if (args.Length == 2 && args[0] == "--remove") {
            WindowsInstallation.ScheduleHelperCleanup(self);
            // args[1] is a process id. If that process is still running after 15 seconds, the run
            // ends silently. ArgumentException means the process is already gone, so removal goes
            // on.
            try { using (Process parent = Process.GetProcessById(int.Parse(args[1]))) if (!parent.WaitForExit(15000)) return; }
            catch (ArgumentException) {}
            // WaitOne(0) does not block, and an abandoned mutex still counts as acquired. The
            // throw comes before the inner try, so the finally only releases a mutex this process
            // holds.
            using (Mutex mutex = new Mutex(false, @"Local\V7Project.Bootstrap")) {
                try { if (!mutex.WaitOne(0)) throw new IOException("Дождитесь завершения установки или обновления."); }
                catch (AbandonedMutexException) {}
                try {
                    Application.EnableVisualStyles();
                    using (var wizard = new SetupWizard(LauncherUpdates.Home, delegate(string folder, bool game) {
                        EventWaitHandle exit;
                        if (EventWaitHandle.TryOpenExisting(@"Local\V7Project.ExitLauncher", out exit)) using (exit) exit.Set();
                        // The launcher counts as running while its ShowLauncher event can still be
                        // opened. Polling every 200 ms, the throw comes on attempt 60, after 60
                        // sleeps, or about 12 seconds.
                        for (int attempt = 0; EventWaitHandle.TryOpenExisting(@"Local\V7Project.ShowLauncher", out EventWaitHandle visible); attempt++) {
                            visible.Dispose();
                            if (attempt == 60) throw new IOException("Закройте лаунчер, включая значок в трее, и повторите удаление.");
                            Thread.Sleep(200);
                        }
                        WindowsInstallation.Remove(game);
                    }, true)) wizard.ShowDialog();
                }
                finally { mutex.ReleaseMutex(); }
            }
            return;
        }
        // The exact three-argument form is required, and only the maintenance copy may replace the
        // starter, since the starter itself is overwritten here.
        if (args.Length == 3 && args[0] == "--apply" && string.Equals(self, LauncherUpdates.Maintenance, StringComparison.OrdinalIgnoreCase)) {
            try { using (Process parent = Process.GetProcessById(int.Parse(args[1]))) if (!parent.WaitForExit(15000)) throw new IOException("Лаунчер ещё работает."); }
            catch (ArgumentException) {}
            Version launcher = Version.Parse(args[2]);
            // The staged file is swapped in only when args[2] is newer than the active version.
            // The launcher is restarted with --skip-update in either case.
            if (launcher > LauncherUpdates.Current()) {
                File.Replace(LauncherUpdates.Starter + ".update", LauncherUpdates.Starter, null);
                LauncherUpdates.Activate(launcher);
            }
            Process.Start(LauncherUpdates.Starter, "--skip-update"); return;
        }
        // When running as VALBERIO Start.exe from Home, the wizard is skipped and control goes
        // straight to showing or starting the launcher.
        bool interactive = !string.Equals(self, Path.Combine(LauncherUpdates.Home, "VALBERIO Start.exe"), StringComparison.OrdinalIgnoreCase);
        using (Mutex mutex = new Mutex(false, @"Local\V7Project.Bootstrap")) {
        try { if (!mutex.WaitOne(0)) return; }
        catch (AbandonedMutexException) {}
        try {
        if (interactive) {
            Application.EnableVisualStyles();
            using (SetupWizard wizard = new SetupWizard(LauncherUpdates.Home, delegate(string folder, bool shortcut) { Install(self, folder, shortcut); }, false)) if (wizard.ShowDialog() != DialogResult.OK || !wizard.LaunchAfterSetup) return;
        }
        EventWaitHandle show;
        // If a launcher is already running, it is signalled to show itself, so no second copy
        // starts.
        if (EventWaitHandle.TryOpenExisting(@"Local\V7Project.ShowLauncher", out show)) { using (show) show.Set(); return; }
        Process.Start(LauncherUpdates.Starter);
        }
        finally { mutex.ReleaseMutex(); }
        }
        } catch (Exception e) { MessageBox.Show(e.Message, "VALBERIO Project"); }
    }
    private static void Install(string self, string folder, bool desktopShortcut)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        Version packaged = assembly.GetName().Version;
        Version launcher = new Version(packaged.Major, packaged.Minor, packaged.Build);
        string gameFolder = Registry.GetValue(@"HKEY_CURRENT_USER\Software\VALBERIO Project\Launcher", "InstallPath", null) as string;
        // Adding a trailing backslash to both paths stops "C:\Game" from matching "C:\Game2" but
        // still catches the game folder itself and its subfolders.
        if (!string.IsNullOrEmpty(gameFolder) && (folder.TrimEnd('\\') + "\\").StartsWith(gameFolder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Выберите папку вне каталога установленной игры.");
        Version active = LauncherUpdates.Current();
        string installedStarter = LauncherUpdates.Starter;
        // A newer launcher that is already installed is kept instead of the packaged one, as long
        // as its file exists.
        if (active > launcher && File.Exists(installedStarter)) launcher = active;
        string starter = Path.Combine(folder, "VALBERIO Project.exe");
        Directory.CreateDirectory(folder);
        // The starter is rewritten when the version changes, the install location moves or the
        // file is missing.
        if (launcher != active || !string.Equals(installedStarter, starter, StringComparison.OrdinalIgnoreCase) || !File.Exists(starter)) {
            // The temporary file sits next to the target, so Replace or Move stays on one volume.
            // The finally removes any leftover copy after a failure.
            string update = starter + Guid.NewGuid() + ".tmp";
            try {
                // If the version is unchanged, the installed starter is copied to the new folder.
                // Otherwise the embedded launcher.exe resource is written.
                using (Stream source = launcher == active && File.Exists(installedStarter) ? (Stream)File.OpenRead(installedStarter) : assembly.GetManifestResourceStream("launcher.exe"))
                using (FileStream output = File.Create(update)) source.CopyTo(output);
                if (File.Exists(starter)) File.Replace(update, starter, null);
                else File.Move(update, starter);
            }
            finally { if (File.Exists(update)) File.Delete(update); }
        }
        // This copy later takes the uninstall branch because of its file name.
        File.Copy(self, Path.Combine(folder, "uninstall.exe"), true);
        File.Delete(Path.Combine(folder, "VALBERIO Uninstall.exe"));
        LauncherUpdates.SetHome(folder);
        LauncherUpdates.Activate(launcher);
        dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        foreach (Environment.SpecialFolder special in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs }) {
            string shortcutPath = Path.Combine(Environment.GetFolderPath(special), "VALBERIO Project.lnk");
            // With the desktop option off, an existing desktop shortcut is rewritten only when it
            // targets VALBERIO Start.exe in this folder. The Programs shortcut is always written.
            if (special == Environment.SpecialFolder.DesktopDirectory && !desktopShortcut) {
                if (!File.Exists(shortcutPath)) continue;
                dynamic existing = shell.CreateShortcut(shortcutPath);
                if (!string.Equals((string)existing.TargetPath, Path.Combine(folder, "VALBERIO Start.exe"), StringComparison.OrdinalIgnoreCase)) continue;
            }
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = LauncherUpdates.Starter;
            shortcut.IconLocation = LauncherUpdates.Starter + ",0";
            shortcut.WorkingDirectory = LauncherUpdates.Home;
            shortcut.Save();
        }
        WindowsInstallation.Register();
        File.Delete(Path.Combine(folder, "VALBERIO Start.exe"));
        foreach (DirectoryInfo directory in new DirectoryInfo(folder).GetDirectories()) {
            Version old;
            // Only folders named like versions are cleaned, and reparse points are skipped so that
            // links are not followed. A folder is deleted only once it is empty.
            if (!Version.TryParse(directory.Name, out old) || (directory.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            File.Delete(Path.Combine(directory.FullName, "VALBERIO Project.exe"));
            if (directory.GetFileSystemInfos().Length == 0) directory.Delete();
        }
    }
}
