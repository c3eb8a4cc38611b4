/*
 * Tests the launcher's game download and check against the CDN folder that Fixtures fills. Files
 * are published, Distribution.Install copies them into a fresh game folder, and Integrity.Check
 * names the state as missing, idle, ready, verified, broken or update. Content comes in three
 * shapes: a plain directory listing under mta, a versioned release with its own files.xml, and a
 * manifest named by a verification.xml placed beside the tests. Tests that use the CDN call
 * Fixtures.Fresh first, because it clears the CDN folder, the registry values and the cached
 * listing. Pausing and cancelling are driven both in process, with TransferControl, and through a
 * running launcher that talks over standard input and output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

public class GameFilesTests
{
    static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

    [Fact]
    public void DirectoryListingInstallsAndComparesFilesOnPlay()
    {
        string root = Fixtures.Fresh();
        Fixtures.Publish(@"mta/data/a.txt", "alpha");
        Fixtures.Publish(@"mta/readme.txt", "read me");
        // Before Install the check reports missing, even though the CDN already serves both files.
        Assert.Equal("missing", Fixtures.Check(false));
        Distribution.Install(root, delegate { });
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(root, "data", "a.txt")));
        // For a listing install the check without play stops at idle; only the play check compares
        // the files and reports verified.
        Assert.Equal("idle", Fixtures.Check(false));
        Assert.Equal("verified", Fixtures.Check(true));
        File.WriteAllText(Path.Combine(root, "readme.txt"), "damaged");
        // Only the readme differs on disk, so the play check reports broken.
        Assert.Equal("broken", Fixtures.Check(true));
        // A changed served file outranks a damaged one.
        Fixtures.Publish(@"mta/data/a.txt", "alpha, second edition");
        Assert.Equal("update", Fixtures.Check(true));
    }

    [Fact]
    public void RepairFetchesOnlyTheDamagedFile()
    {
        string root = Fixtures.Fresh();
        Fixtures.Publish(@"mta/data/a.txt", "alpha");
        Fixtures.Publish(@"mta/big.img", new string('x', 100000));
        Distribution.Install(root, delegate { });
        File.WriteAllText(Path.Combine(root, "data", "a.txt"), "beta");
        var reports = new List<string>();
        // Install runs again with true as its third argument. The expected report "5|5|-1" carries
        // two 5s that match the 5 bytes of "alpha", not the 100000 bytes of big.img.
        Distribution.Install(root, reports.Add, true);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(root, "data", "a.txt")));
        Assert.Contains("5|5|-1", reports);
        Assert.Equal("verified", Fixtures.Check(true));
    }

    static void PublishRelease(string version, string mode, string content)
    {
        // Writes release.xml with the version and, when a mode is given, a mode attribute. In
        // shared mode the file goes into the plain listing; otherwise it goes under
        // releases/<version>/content with a files.xml giving its SHA-256 and size. The size is
        // content.Length, which equals the byte count only for ASCII text such as these strings.
        Fixtures.Publish("mta/release.xml", "<release version='" + version + "'" + (mode == null ? "" : " mode='" + mode + "'") + "/>");
        if (mode == "shared") { Fixtures.Publish("mta/data/a.txt", content); return; }
        string sha = Fixtures.Publish("mta/releases/" + version + "/content/data/a.txt", content);
        Fixtures.Publish("mta/releases/" + version + "/files.xml", "<release version='" + version + "'><file path='data/a.txt' sha256='" + sha + "' size='" + content.Length + "'/></release>");
    }

    [Fact]
    public void PublishedReleaseInstallsAndNewerVersionIsAnUpdate()
    {
        string root = Fixtures.Fresh();
        PublishRelease("1.0.0", null, "alpha");
        Distribution.Install(root, delegate { });
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(root, "data", "a.txt")));
        // A release install reports ready without play, where a listing install reports idle.
        Assert.Equal("ready", Fixtures.Check(false));
        Assert.Equal("verified", Fixtures.Check(true));
        PublishRelease("1.1.0", null, "beta");
        // Once 1.1.0 is published, the installed 1.0.0 counts as an update even without play.
        Assert.Equal("update", Fixtures.Check(false));
    }

    [Fact]
    public void SharedReleaseInstallsFromTheListing()
    {
        string root = Fixtures.Fresh();
        PublishRelease("2.0.0", "shared", "alpha");
        Distribution.Install(root, delegate { });
        Assert.Equal("ready", Fixtures.Check(false));
        // The GameRelease.State file in the game folder records the installed release version,
        // here 2.0.0.
        Assert.Equal("2.0.0", (string)XElement.Load(Path.Combine(root, GameRelease.State)).Attribute("version"));
    }

    [Fact]
    public void SharedReleaseChangedDuringDownloadIsNotRecorded()
    {
        string root = Fixtures.Fresh();
        PublishRelease("2.0.0", "shared", "alpha");
        // The first progress report comes once the downloads start: a newer release appears then.
        var error = Assert.Throws<IOException>(() => Distribution.Install(root, delegate { PublishRelease("2.1.0", "shared", "alpha"); }));
        Assert.Contains("новый релиз", error.Message);
        // The failed install writes no state file, so 2.0.0 is never recorded.
        Assert.False(File.Exists(Path.Combine(root, GameRelease.State)));
    }

    [Fact]
    public void ManifestModeInstallsChecksAndSeesNewVersions()
    {
        string root = Fixtures.Fresh();
        // A verification.xml beside the test binaries switches the distribution to manifest mode.
        // The files are published under manifest/, the path part of the configured URL. The
        // finally block deletes the file so later tests use the listing again.
        string config = Path.Combine(Here, "verification.xml");
        File.WriteAllText(config, "<verification><distribution manifest='https://downloads.example/manifest/manifest.xml'/></verification>");
        try
        {
            string sha = Fixtures.Publish("manifest/data/a b.txt", "alpha");
            // The manifest path uses a backslash and contains a space, and the file ends up at
            // data/a b.txt.
            Fixtures.Publish("manifest/manifest.xml", "<release version='1'><file path='data\\a b.txt' sha256='" + sha + "'/></release>");
            Distribution.Install(root, delegate { });
            Assert.Equal("ready", Fixtures.Check(false));
            File.WriteAllText(Path.Combine(root, "data", "a b.txt"), "beta");
            // Unlike the listing, manifest mode finds the damaged file without play.
            Assert.Equal("broken", Fixtures.Check(false));
            // The hash is unchanged and only the version number goes up, and that alone gives
            // update.
            Fixtures.Publish("manifest/manifest.xml", "<release version='2'><file path='data\\a b.txt' sha256='" + sha + "'/></release>");
            Assert.Equal("update", Fixtures.Check(false));
        }
        finally { File.Delete(config); }
    }

    [Fact]
    public void PausedDownloadWaitsAndCancelledOneIsRemoved()
    {
        string root = Fixtures.Fresh();
        Fixtures.Publish(@"mta/data/a.txt", "alpha");
        using (var control = new TransferControl())
        {
            // Paused from the start, the install must neither finish within 1.5 seconds nor write
            // the file.
            control.Pause();
            Task install = Task.Run(() => Distribution.Install(root, delegate { }, false, control));
            Assert.False(install.Wait(1500));
            Assert.False(File.Exists(Path.Combine(root, "data", "a.txt")));
            control.Cancel();
            // Cancel wakes the paused wait, and Task.Wait rethrows the failure wrapped in
            // AggregateException.
            Assert.Throws<AggregateException>(() => install.Wait(10000));
            // As the launcher does after a cancel: the partial install goes.
            Distribution.Uninstall(root);
        }
        Assert.False(Directory.Exists(root));
        Assert.Equal("missing", Fixtures.Check(false));

        root = Fixtures.Fresh();
        Fixtures.Publish(@"mta/data/a.txt", "alpha");
        using (var control = new TransferControl())
        {
            control.Pause();
            Task install = Task.Run(() => Distribution.Install(root, delegate { }, false, control));
            // The same setup, resumed after half a second, finishes within 20 seconds and writes
            // the file.
            Thread.Sleep(500);
            control.Resume();
            Assert.True(install.Wait(20000));
        }
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(root, "data", "a.txt")));

        // A cancelled update leaves the installed game in place.
        using (var launcher = new LauncherProcess())
        {
            launcher.Say("installAt:C:/Games");
            launcher.WaitFor("ready");
            Fixtures.Publish(@"mta/data/a.txt", "alpha, second edition");
            foreach (string message in new[] { "install", "pause", "cancelDownload" }) launcher.Say(message);
            launcher.WaitFor("transfer:off");
            // The message right after transfer:off is idle, and the old alpha file is still in
            // place.
            Assert.Equal("idle", launcher.Next());
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(launcher.Folder, "C:", "Games", "V7 Game", "data", "a.txt")));
        }
    }

    /// <summary>
    /// Builds a folder with a game root and a server root, and a verification.xml naming an
    /// installed list and a latest list for each. The game's latest list differs from the installed
    /// one only through the given version and content; the server uses one list for both. It then
    /// returns the check without play.
    /// </summary>
    static string LocalLists(string folder, string latestVersion, string latestContent)
    {
        Directory.CreateDirectory(Path.Combine(folder, "game", "sub"));
        File.WriteAllText(Path.Combine(folder, "game", "sub", "a.txt"), "alpha");
        Directory.CreateDirectory(Path.Combine(folder, "server"));
        File.WriteAllText(Path.Combine(folder, "server", "s.cfg"), "port");
        File.WriteAllText(Path.Combine(folder, "game.xml"), "<release version='1'><file path='sub\\a.txt' sha256='" + Fixtures.Sha("alpha") + "'/></release>");
        File.WriteAllText(Path.Combine(folder, "game-latest.xml"), "<release version='" + latestVersion + "'><file path='sub\\a.txt' sha256='" + Fixtures.Sha(latestContent) + "'/></release>");
        File.WriteAllText(Path.Combine(folder, "server.xml"), "<release version='1'><file path='s.cfg' sha256='" + Fixtures.Sha("port") + "'/></release>");
        File.WriteAllText(Path.Combine(folder, "verification.xml"), "<verification>" +
            "<game root='game' installed='game.xml' latest='game-latest.xml'/>" +
            "<server root='server' installed='server.xml' latest='server.xml'/></verification>");
        return Integrity.Check(folder, false);
    }

    [Fact]
    public void LocalListsSayReadyUpdateOrBroken()
    {
        string folder = Path.Combine(Path.GetTempPath(), "lists-" + Guid.NewGuid());
        // A latest list with the same version and hash gives ready; a newer version with a new
        // hash gives update.
        Assert.Equal("ready", LocalLists(folder, "1", "alpha"));
        Assert.Equal("update", LocalLists(folder, "2", "alpha, second edition"));
        File.Delete(Path.Combine(folder, "server", "s.cfg"));
        // A server file missing from disk gives broken, even though the game's latest list still
        // names version 2.
        Assert.Equal("broken", Integrity.Check(folder, false));
        Directory.Delete(folder, true);
    }
}
