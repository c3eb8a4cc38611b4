using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

/// <summary>The CDN stand-in's folder, which tests/run.sh serves, and a clean launcher state.</summary>
static class Fixtures
{
    internal static readonly string Cdn = Environment.GetEnvironmentVariable("VALBERIO_CDN") ?? "/tmp/valberio-cdn";

    /// <summary>Empties the CDN and the launcher's registry values, and gives a new game folder.</summary>
    internal static string Fresh()
    {
        if (Directory.Exists(Cdn)) foreach (string folder in Directory.GetDirectories(Cdn)) Directory.Delete(folder, true);
        // The directory walk is reused for 30 seconds; each test publishes its own content.
        typeof(CdnDirectory).GetField("recent", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\VALBERIO Project", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\V7ProjectLauncher", false);
        string root = Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N"), "V7 Game");
        Directory.CreateDirectory(Path.GetDirectoryName(root));
        return root;
    }

    /// <summary>The launcher's check of the game, as run from the folder the tests run in.</summary>
    internal static string Check(bool play) { return Integrity.Check(AppDomain.CurrentDomain.BaseDirectory, play); }

    /// <summary>Writes a file under the CDN folder and returns its SHA-256 as the manifests give it.</summary>
    internal static string Publish(string relative, string content)
    {
        string path = Path.Combine(Cdn, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
        return Sha(content);
    }

    internal static string Sha(string content) { return Sha(Encoding.UTF8.GetBytes(content)); }

    internal static string Sha(byte[] data)
    {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }

    /// <summary>Writes out the launcher values this process changed, for the programs it starts.</summary>
    internal static void SaveRegistry()
    {
        using (Registry.CurrentUser.OpenSubKey(@"Software\VALBERIO Project\Launcher")) { }
    }

    /// <summary>
    /// The running program whose command line holds every given part, waited for up to ten
    /// seconds; null when none comes.
    /// </summary>
    internal static Process Running(params string[] parts)
    {
        for (int attempt = 0; attempt < 100; attempt++, Thread.Sleep(100))
            foreach (Process process in Process.GetProcesses())
            {
                try { if (Array.TrueForAll(parts, File.ReadAllText("/proc/" + process.Id + "/cmdline").Contains)) return process; }
                catch (IOException) { }
            }
        return null;
    }

    internal static void Link(string target, string link)
    {
        using (Process ln = Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"")) ln.WaitForExit();
    }
}
