/*
 * Tests the rules applied to game files and names: stray-file cleanup, checks on manifest entries,
 * and the mapping of manifest paths onto the game folder.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

public class GameRulesTests
{
    [Fact]
    public void StrayCleanupDeletesExecutablesKeepsUserAndStateFilesAndRefusesLinks()
    {
        string root = Path.Combine(Path.GetTempPath(), "strays-" + Guid.NewGuid());
        Directory.CreateDirectory(Path.Combine(root, "MTA", "logs"));
        // Only gta_sa.exe is expected. The state file and MTA/logs are kept, while the unlisted
        // .asi and .dll files are deleted.
        foreach (string name in new[] { "gta_sa.exe", "cheat.asi", GameRelease.State, Path.Combine("MTA", "logs", "client.log"), Path.Combine("MTA", "stray.dll") })
            File.WriteAllText(Path.Combine(root, name), "x");
        GameRelease.RemoveExtras(root, new[] { "gta_sa.exe" });
        Assert.True(File.Exists(Path.Combine(root, "gta_sa.exe")));
        Assert.True(File.Exists(Path.Combine(root, GameRelease.State)));
        Assert.True(File.Exists(Path.Combine(root, "MTA", "logs", "client.log")));
        Assert.False(File.Exists(Path.Combine(root, "cheat.asi")));
        Assert.False(File.Exists(Path.Combine(root, "MTA", "stray.dll")));

        // A symbolic link at an expected entry makes the cleanup throw UnexpectedGameFile.
        Fixtures.Link(Path.GetTempPath(), Path.Combine(root, "models"));
        Assert.Throws<GameRelease.UnexpectedGameFile>(() => GameRelease.RemoveExtras(root, new[] { "gta_sa.exe", "models" }));
        Directory.Delete(root, true);
    }

    [Fact]
    public void ManifestsWithUnsafePathsBadHashesOrNoFilesAreRefused()
    {
        string sha = new string('A', 64);
        // An absolute path, a path that climbs out with .., a hash ending in a non-hex character
        // and a release with no files are each refused. A lowercase 64-character hash is accepted.
        foreach (string file in new[] { "<file path='/etc/passwd' sha256='" + sha + "'/>", "<file path='data/../../x' sha256='" + sha + "'/>",
            "<file path='a.txt' sha256='" + sha.Substring(1) + "Z'/>", "" })
            Assert.Throws<InvalidDataException>(() => Integrity.Files(XElement.Parse("<release version='1'>" + file + "</release>")));
        Assert.Single(Integrity.Files(XElement.Parse("<release version='1'><file path='data/a.txt' sha256='" + sha.ToLowerInvariant() + "'/></release>")));
    }

    [Fact]
    public void TargetRefusesNamesWindowsWouldChange()
    {
        // Device names, a trailing dot or space and COM followed by a superscript digit are
        // refused; console.txt is accepted.
        foreach (string name in new[] { @"data\CON", @"nul.txt", @"data\name.", "name ", "COM¹" })
            Assert.Throws<InvalidDataException>(() => Distribution.Target("/games/V7 Game", name));
        Assert.Equal(Path.Combine("/games/V7 Game", "data", "console.txt"), Distribution.Target("/games/V7 Game", @"data\console.txt"));
    }
}
