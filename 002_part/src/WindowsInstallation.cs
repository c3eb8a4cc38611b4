/*
 * Registers and removes the per-user launcher installation. Register writes an Add/Remove Programs
 * entry pointing at LauncherUpdates' Home and Starter, plus uninstall.exe with "--uninstall".
 * UninstallFrom copies that uninstall.exe to a uniquely named file in the temp folder and starts
 * it with "--remove" and the current process id. ScheduleHelperCleanup has PowerShell delete such
 * a copy once the current process exits. Remove verifies the recorded location, optionally removes
 * the game through Distribution, and deletes launcher files, versioned subfolders and shortcuts.
 * CleanRegistry and CleanLocalData then clear settings and local data, keeping game-related pieces
 * when the game folder still exists.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

static class WindowsInstallation {
    /// <summary>
    /// Settings is the same HKCU path that LauncherUpdates reads through RegistryPath.
    /// </summary>
    internal const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\V7ProjectLauncher";
    internal const string Settings = @"Software\VALBERIO Project\Launcher";

    internal static void Register() {
        var maintenance = Path.Combine(LauncherUpdates.Home, "uninstall.exe");
        using (var uninstall = Registry.CurrentUser.CreateSubKey(Key)) {
            uninstall.SetValue("DisplayName", "VALBERIO Project");
            uninstall.SetValue("Publisher", "VALBERIO Project");
            uninstall.SetValue("DisplayVersion", LauncherUpdates.Current().ToString());
            uninstall.SetValue("InstallLocation", LauncherUpdates.Home);
            uninstall.SetValue("DisplayIcon", LauncherUpdates.Starter);
            // The path is quoted because the install folder can contain spaces.
            uninstall.SetValue("UninstallString", "\"" + maintenance + "\" --uninstall");
            uninstall.SetValue("NoModify", 1); uninstall.SetValue("NoRepair", 1);
        }
    }

    internal static void Remove(bool includeGame) {
        using (var uninstall = Registry.CurrentUser.OpenSubKey(Key)) {
            // With no uninstall entry the method returns before any deletion, including the
            // registry and local-data cleanup at the end.
            if (uninstall == null) return;
            string home = (string)uninstall.GetValue("InstallLocation");
            // If the settings value now points Home elsewhere, removal stops before touching any
            // file.
            if (!string.Equals(home, LauncherUpdates.Home, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Папка установки изменилась.");
            var root = new DirectoryInfo(home);
            // Walks from the install folder up to the drive root; a junction or symbolic link
            // anywhere on that path aborts removal.
            for (var item = root; item != null; item = item.Parent)
                if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("В пути установки обнаружена ссылка.");
            if (includeGame && Directory.Exists(Distribution.Root())) {
                string target = Distribution.DeletionTarget();
                // The trailing separators prevent sibling matches: home C:\Games\V\Launcher
                // against target C:\Games\V throws, while C:\Games\V2 does not match.
                if ((home.TrimEnd('\\') + @"\").StartsWith(target + @"\", StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Папка лаунчера находится внутри папки игры.");
                Distribution.Uninstall(target);
            }
            // Only subfolders whose names parse as a Version and are not links are touched; each
            // is deleted only if its executable was its last entry.
            foreach (var directory in root.GetDirectories()) {
                Version version;
                if (!Version.TryParse(directory.Name, out version) || (directory.Attributes & FileAttributes.ReparsePoint) != 0)
                    continue;
                DeleteWhenReleased(Path.Combine(directory.FullName, "VALBERIO Project.exe"));
                if (directory.GetFileSystemInfos().Length == 0) directory.Delete();
            }
            DeleteWhenReleased(LauncherUpdates.Starter);
            DeleteWhenReleased(Path.Combine(home, "VALBERIO Start.exe"));
            DeleteWhenReleased(Path.Combine(home, "VALBERIO Uninstall.exe"));
            // The staged update is deleted without retrying; File.Delete ignores a missing file.
            File.Delete(LauncherUpdates.Starter + ".update");
            DeleteWhenReleased(Path.Combine(home, "uninstall.exe"));
            // A shortcut is deleted only if it targets Starter or "VALBERIO Start.exe", so a
            // same-named shortcut pointing elsewhere survives.
            foreach (var special in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs }) {
                string shortcut = Path.Combine(Environment.GetFolderPath(special), "VALBERIO Project.lnk");
                if (!File.Exists(shortcut)) continue;
                dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
                var link = shell.CreateShortcut(shortcut);
                if (string.Equals((string)link.TargetPath, LauncherUpdates.Starter, StringComparison.OrdinalIgnoreCase)
                    || string.Equals((string)link.TargetPath, Path.Combine(home, "VALBERIO Start.exe"), StringComparison.OrdinalIgnoreCase))
                    File.Delete(shortcut);
            }
            // The install folder is removed only when empty, and the few listed error codes leave
            // it in place instead of failing.
            if (root.GetFileSystemInfos().Length == 0) {
                try { root.Delete(); }
                catch (IOException ex) {
                    int code = Marshal.GetHRForException(ex) & 0xffff;
                    if (code != 32 && code != 33 && code != 145) throw;
                }
            }
        }
        // Runs after the using block has closed the uninstall key that CleanRegistry deletes. The
        // game check runs after game removal, so a removed game folder counts as gone.
        CleanRegistry(includeGame); CleanLocalData(!includeGame && Directory.Exists(Distribution.Root()));
    }

    static void CleanRegistry(bool includeGame) {
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        bool keepGame = !includeGame && Directory.Exists(Distribution.Root());
        // When the game is kept, only InstallPath and InstalledVersion survive among the values;
        // subkeys are left alone.
        if (!keepGame) Registry.CurrentUser.DeleteSubKeyTree(Settings, false);
        else using (var settings = Registry.CurrentUser.OpenSubKey(Settings, true))
            if (settings != null)
                foreach (string value in settings.GetValueNames())
                    if (value != "InstallPath" && value != "InstalledVersion") settings.DeleteValue(value, false);
        // The parent product key goes only if nothing at all remains under it.
        using (var products = Registry.CurrentUser.OpenSubKey(@"Software\VALBERIO Project"))
            if (products != null && products.SubKeyCount == 0 && products.ValueCount == 0)
                Registry.CurrentUser.DeleteSubKey(@"Software\VALBERIO Project", false);
    }

    static void CleanLocalData(bool keepGame) {
        var data = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALBERIO Project"));
        if (!data.Exists || (data.Attributes & FileAttributes.ReparsePoint) != 0) return;
        // When the game is kept, Receipts and any child folder that contains the game root are
        // skipped.
        string gameLocation = keepGame ? Path.GetFullPath(Distribution.Root()).TrimEnd('\\') + @"\" : "";
        foreach (string child in new[] { "WebViewProfile", "Launcher", "Receipts" }) {
            if (keepGame && child == "Receipts") continue;
            string target = Path.Combine(data.FullName, child);
            if (gameLocation.StartsWith(target + @"\", StringComparison.OrdinalIgnoreCase)) continue;
            // Up to 21 attempts 250 ms apart. A link is deleted non-recursively, so only the link
            // goes and never the contents of its target.
            for (int attempt = 0; Directory.Exists(target); attempt++) {
                try {
                    bool isLink = (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0;
                    Directory.Delete(target, !isLink); break;
                }
                catch (IOException) { if (attempt >= 20) throw; System.Threading.Thread.Sleep(250); }
                catch (UnauthorizedAccessException) { if (attempt >= 20) throw; System.Threading.Thread.Sleep(250); }
            }
        }
        // The data folder itself is removed only once empty.
        if (data.GetFileSystemInfos().Length == 0) data.Delete();
    }

    /// <summary>
    /// Retries up to 21 times, 250 ms apart (about 5 seconds), but only for sharing or lock
    /// violations and the access denial that a running image gives; a missing file is not an
    /// error for File.Delete.
    /// </summary>
    static void DeleteWhenReleased(string path) {
        for (int attempt = 0; ; attempt++) {
            try { File.Delete(path); return; }
            catch (IOException ex) {
                int code = Marshal.GetHRForException(ex) & 0xffff;
                if (attempt >= 20 || (code != 32 && code != 33)) throw;
                System.Threading.Thread.Sleep(250);
            }
            catch (UnauthorizedAccessException) { if (attempt >= 20) throw; System.Threading.Thread.Sleep(250); }
        }
    }

    internal static void ScheduleHelperCleanup(string helper) {
        // Normalised without a trailing separator so it compares equal to what GetDirectoryName
        // returns.
        string temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
        // Only a file directly in the temp folder, named like UninstallFrom's helper with a
        // 36-character GUID, is scheduled; anything else returns silently.
        if (!string.Equals(Path.GetDirectoryName(helper), temp, StringComparison.OrdinalIgnoreCase)
            || !System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(helper), @"^VALBERIO Uninstall-[0-9a-f-]{36}\.exe$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return;
        // Single quotes are doubled to stay inside the PowerShell literal string.
        string script = "Wait-Process -Id " + Process.GetCurrentProcess().Id + " -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '"
            + helper.Replace("'", "''") + "' -Force";
        // EncodedCommand takes base64 of UTF-16LE text, which Encoding.Unicode produces.
        string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
            "-NoProfile -NonInteractive -EncodedCommand " + encoded) {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = temp });
    }

    internal static void UninstallFrom(string self) {
        if (!string.Equals(self, Path.Combine(LauncherUpdates.Home, "uninstall.exe"), StringComparison.OrdinalIgnoreCase)) return;
        // Guid.ToString() gives 36 characters, matching the pattern ScheduleHelperCleanup accepts.
        string helper = Path.Combine(Path.GetTempPath(), "VALBERIO Uninstall-" + Guid.NewGuid() + ".exe");
        File.Copy(self, helper);
        Process.Start(new ProcessStartInfo(helper, "--remove " + Process.GetCurrentProcess().Id) {
            WorkingDirectory = Path.GetDirectoryName(helper), UseShellExecute = false });
    }
}
