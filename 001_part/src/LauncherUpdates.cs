/*
 * Keeps launcher settings and the installed launcher release under one per-user registry key, and
 * prepares updates to the launcher executable. Stage reads a small release descriptor from the
 * feed, downloads any newer executable to a temporary file, checks its SHA-256 and moves it to the
 * starter path plus ".update". RequestRestart starts the uninstall executable with --apply, the
 * current process id and the version, and Activate records the new version in the registry and in
 * the uninstall entry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

static class LauncherUpdates
{
    const string RegistryPath = @"HKEY_CURRENT_USER\Software\VALBERIO Project\Launcher";
    internal static string Home
    {
        get
        {
            // When no folder is stored, Home falls back to a folder under Programs in local
            // application data.
            return (Registry.GetValue(RegistryPath, "LauncherHome", null) as string) ??
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "VALBERIO Launcher");
        }
    }
    internal static void SetHome(string folder)
    {
        Registry.SetValue(RegistryPath, "LauncherHome", folder);
    }
    internal static string Starter { get { return Path.Combine(Home, "VALBERIO Project.exe"); } }
    /// <summary>
    /// Returns true only for a stored integer 1; a missing value defaults to 0, and a string "1"
    /// does not equal the boxed integer.
    /// </summary>
    internal static bool Enabled(string key) { return Equals(Registry.GetValue(RegistryPath, key, 0), 1); }
    internal static void Set(string key, bool on) { Registry.SetValue(RegistryPath, key, on ? 1 : 0); }
    internal static Version Current()
    {
        Version v;
        // A missing or unparsable release reads as 0.0.0, so any published version counts as
        // newer.
        return Version.TryParse(Registry.GetValue(RegistryPath, "LauncherRelease", "") as string, out v)
            ? v : new Version(0, 0, 0);
    }
    internal static string Maintenance { get { return Path.Combine(Home, "uninstall.exe"); } }
    internal static void Activate(Version v)
    {
        Registry.SetValue(RegistryPath, "LauncherRelease", v.ToString());
        // The uninstall entry is updated only if it already exists; it is never created here.
        using (RegistryKey uninstall = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\V7ProjectLauncher", true))
        {
            if (uninstall != null) uninstall.SetValue("DisplayVersion", v.ToString());
        }
    }

    const string Feed = "https://downloads.example/launcher/";

    static HttpWebResponse Get(string url)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.Timeout = request.ReadWriteTimeout = 12000;
        // With automatic redirects off, a 3xx answer comes back as a non-OK response and is turned
        // into an IOException below.
        request.AllowAutoRedirect = false;
        // Never reuse stale CDN/browser data.
        request.CachePolicy = new System.Net.Cache.RequestCachePolicy(
            System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        HttpWebResponse response = (HttpWebResponse)request.GetResponse();
        if (response.StatusCode == HttpStatusCode.OK) return response;
        response.Close(); throw new IOException("CDN не вернул обновление.");
    }

    // Prepares, but does not expose, a checksum-verified side-by-side update.
    internal static Version Stage()
    {
        XElement release;
        using (HttpWebResponse response = Get(Feed + "release.xml"))
        using (XmlReader xml = XmlReader.Create(response.GetResponseStream(), new XmlReaderSettings {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8192 })) release = XElement.Load(xml);
        Version version = Version.Parse((string)release.Attribute("version"));
        // Returns null when the published version is not newer than the recorded one.
        if (version <= Current()) return null;
        string expected = (string)release.Attribute("sha256"), destination = Starter + ".update";
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        string temporary = destination + Guid.NewGuid() + ".tmp";
        try
        {
            using (HttpWebResponse response = Get(Feed + version + "/VALBERIO%20Project.exe"))
            using (Stream source = response.GetResponseStream())
            using (FileStream output = File.Create(temporary)) source.CopyTo(output);
            using (SHA256 sha = SHA256.Create()) using (FileStream input = File.OpenRead(temporary))
                if (!string.Equals(expected, BitConverter.ToString(sha.ComputeHash(input)).Replace("-", ""),
                    StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Контрольная сумма обновления не совпала.");
            if (File.Exists(destination)) File.Replace(temporary, destination, null); else File.Move(temporary, destination);
            return version;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    // The updater is deliberately a plain external process.
    internal static bool InstalledInstance()
    {
        // True only when the running executable is the starter at Home and the uninstall
        // executable is present.
        return string.Equals(Application.ExecutablePath, Starter, StringComparison.OrdinalIgnoreCase)
            && File.Exists(Maintenance);
    }
    internal static void RequestRestart(Version version)
    {
        // The process id is passed along with the version to the uninstall executable.
        Process.Start(Maintenance, "--apply " + Process.GetCurrentProcess().Id + " " + version);
    }
}
