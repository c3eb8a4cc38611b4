/*
 * Keeps the launcher's per-user settings in the registry and stages self-updates from a fixed
 * feed. Home resolves the install folder from the registry, falling back to a folder under
 * LocalApplicationData, and Starter, Maintenance and the staged file are all derived from it.
 * Stage reads release.xml and compares its version with Current. It downloads a newer executable
 * to a temporary file, checks its SHA-256 against the metadata, and moves it to Starter +
 * ".update". Activate records a release in the settings key and the uninstall entry, and
 * RequestRestart starts the maintenance executable with "--apply", this process id and the
 * version.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

static class LauncherUpdates {
    const string RegistryPath = @"HKEY_CURRENT_USER\Software\VALBERIO Project\Launcher";
    const string Feed = "https://updates.example/launcher/";
    internal static string Home { get { return Registry.GetValue(RegistryPath, "LauncherHome", null) as string ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "VALBERIO Launcher"); } }
    internal static void SetHome(string folder) { Registry.SetValue(RegistryPath, "LauncherHome", folder); }
    internal static string Starter { get { return Path.Combine(Home, "VALBERIO Project.exe"); } }
    /// <summary>
    /// True only when the stored value is the boxed integer 1; a missing value gives the default 0,
    /// and a string "1" compares false.
    /// </summary>
    internal static bool Enabled(string key) { return Equals(Registry.GetValue(RegistryPath, key, 0), 1); }
    internal static void Set(string key, bool on) { Registry.SetValue(RegistryPath, key, on ? 1 : 0); }
    /// <summary>
    /// A missing key, missing value or unparsable text gives 0.0.0, so any published version counts
    /// as newer in Stage.
    /// </summary>
    internal static Version Current() { Version v; return Version.TryParse(Registry.GetValue(RegistryPath, "LauncherRelease", "") as string, out v) ? v : new Version(0, 0, 0); }
    internal static string Maintenance { get { return Path.Combine(Home, "uninstall.exe"); } }
    internal static void Activate(Version v) {
        Registry.SetValue(RegistryPath, "LauncherRelease", v.ToString());
        // The uninstall entry is opened writable and updated only if it already exists; otherwise
        // only the settings value changes.
        using (RegistryKey uninstall = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\V7ProjectLauncher", true))
            if (uninstall != null) uninstall.SetValue("DisplayVersion", v.ToString());
    }
    static HttpWebResponse Get(string url) {
        var request = (HttpWebRequest)WebRequest.Create(url);
        // Redirects are not followed, so a 3xx response reaches the status check and throws;
        // GetResponse itself throws WebException for error statuses.
        request.Timeout = request.ReadWriteTimeout = 12000; request.AllowAutoRedirect = false;
        // Bypasses caches so every check sees the feed as it is now.
        request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        var response = (HttpWebResponse)request.GetResponse();
        if (response.StatusCode == HttpStatusCode.OK) return response;
        response.Close(); throw new IOException("CDN не вернул обновление.");
    }
    internal static Version Stage() {
        // The metadata document is capped at 8192 characters, with DTDs prohibited and no
        // resolver.
        XElement metadata; using (var response = Get(Feed + "release.xml"))
        using (var reader = XmlReader.Create(response.GetResponseStream(), new XmlReaderSettings {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8192 })) metadata = XElement.Load(reader);
        // A missing or malformed version attribute throws here, before anything is written to
        // disk.
        Version version = Version.Parse((string)metadata.Attribute("version"));
        // Compares with Version semantics, where absent parts count lower: feed "1.2" against
        // installed 1.2.0 gives 1.2 < 1.2.0, so null is returned.
        if (version <= Current()) return null;
        string expected = (string)metadata.Attribute("sha256");
        string staged = Starter + ".update";
        Directory.CreateDirectory(Path.GetDirectoryName(staged));
        // The random name keeps concurrent stagings apart, and the same folder keeps Replace and
        // Move on one volume.
        string draft = staged + Guid.NewGuid() + ".tmp";
        try {
            using (var response = Get(Feed + version + "/VALBERIO%20Project.exe"))
            using (var stream = response.GetResponseStream()) using (var file = File.Create(draft)) stream.CopyTo(file);
            // The hash becomes uppercase hex without dashes and is compared case-insensitively; a
            // missing sha256 attribute never matches and throws.
            using (var sha = SHA256.Create()) using (var file = File.OpenRead(draft))
                if (!string.Equals(expected, BitConverter.ToString(sha.ComputeHash(file)).Replace("-", ""), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Контрольная сумма обновления не совпала.");
            // File.Replace requires an existing destination, hence the Move branch for the first
            // staging.
            if (File.Exists(staged)) File.Replace(draft, staged, null); else File.Move(draft, staged);
            return version;
        } finally { if (File.Exists(draft)) File.Delete(draft); }
    }
    /// <summary>
    /// True only when running from the exact Starter path and uninstall.exe is present beside it.
    /// </summary>
    internal static bool InstalledInstance() { return string.Equals(Application.ExecutablePath, Starter, StringComparison.OrdinalIgnoreCase) && File.Exists(Maintenance); }
    internal static void RequestRestart(Version version) { Process.Start(Maintenance, "--apply " + Process.GetCurrentProcess().Id + " " + version); }
}
