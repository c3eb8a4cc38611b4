/*
 * Tests where the installed game lives and how it is played, moved and removed. Installed returns
 * a game folder filled from the CDN with a data file and gta_sa.exe. The tests drive
 * Distribution.MoveGame, DeletionTarget and Uninstall directly, or run a whole launcher through
 * LauncherProcess for play. These calls read the InstallPath value under the current user's
 * launcher key, so the tests change that value to simulate a moved or altered install.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class GameFolderTests
{
    static string Installed()
    {
        string root = Fixtures.Fresh();
        Fixtures.Publish("mta/data/a.txt", "alpha");
        Fixtures.Publish("mta/gta_sa.exe", "gta");
        Distribution.Install(root, delegate { });
        return root;
    }

    [Fact]
    public void PlayRegistersTheGamePathAndStartsTheGame()
    {
        Fixtures.Fresh();
        Fixtures.Publish("mta/gta_sa.exe", "gta");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Multi Theft Auto.exe"), Path.Combine(Fixtures.Cdn, "mta", "Multi Theft Auto.exe"));
        using (var launcher = new LauncherProcess())
        {
            launcher.Say("install");
            launcher.WaitFor("chooseFolder");
            // Mono starts no program from a path with a backslash, so the drive path is given with "/".
            launcher.Say("installAt:C:/Games");
            launcher.WaitFor("ready");
            string root = Path.Combine(launcher.Folder, "C:", "Games", "V7 Game");
            // This file is not in the listing, and play is expected to delete it before launching.
            File.WriteAllText(Path.Combine(root, "stray.exe"), "x");
            launcher.Say("play");
            launcher.WaitFor("launching");
            Assert.False(File.Exists(Path.Combine(root, "stray.exe")));
            // Play has written the game folder into the 32-bit machine view, the same value
            // MtaInstallPath writes.
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey key = machine.OpenSubKey(@"SOFTWARE\Multi Theft Auto: San Andreas All\1.6"))
                Assert.Equal(root, key.GetValue("Last Install Location"));
            // The started game is found by its path in a command line and killed, so it does not
            // outlive the test.
            Process game = Fixtures.Running(Path.Combine(root, "Multi Theft Auto.exe"));
            Assert.NotNull(game);
            game.Kill();
        }
    }

    [Fact]
    public void MoveCopiesTheGameSwitchesTheRegistryAndKeepsReceipts()
    {
        string root = Installed();
        string parent = Path.Combine(Path.GetTempPath(), "moved-" + Guid.NewGuid());
        Directory.CreateDirectory(parent);
        // A successful move returns null, removes the old folder and points Root at the new one.
        Assert.Null(Distribution.MoveGame(parent, delegate { }));
        string target = Path.Combine(parent, "V7 Game");
        Assert.False(Directory.Exists(root));
        Assert.Equal(target, Distribution.Root());
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "data", "a.txt")));
        // The receipts moved along, so the files still count as the served ones.
        Assert.Equal("verified", Fixtures.Check(true));
    }

    [Fact]
    public void MoveRefusesATargetInsideTheGameOrAnExistingOneAndRollsBackWhenTheRegistryChanged()
    {
        string root = Installed();
        // Moving into the game folder itself, or into a folder under it, throws.
        Assert.Throws<IOException>(() => Distribution.MoveGame(root, delegate { }));
        Assert.Throws<IOException>(() => Distribution.MoveGame(Path.Combine(root, "data"), delegate { }));
        string parent = Path.Combine(Path.GetTempPath(), "moved-" + Guid.NewGuid());
        Directory.CreateDirectory(Path.Combine(parent, "V7 Game"));
        // An existing V7 Game folder in the target parent also makes the move throw.
        Assert.Throws<IOException>(() => Distribution.MoveGame(parent, delegate { }));
        Directory.Delete(Path.Combine(parent, "V7 Game"));

        string elsewhere = Path.Combine(Path.GetTempPath(), "V7 Game");
        // The progress callback changes InstallPath during the move. The move then throws, the
        // original file stays, and the target parent is left empty.
        Assert.Throws<IOException>(() => Distribution.MoveGame(parent, delegate
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\VALBERIO Project\Launcher", true)) key.SetValue("InstallPath", elsewhere);
        }));
        Assert.True(File.Exists(Path.Combine(root, "data", "a.txt")));
        Assert.Empty(Directory.GetFileSystemEntries(parent));
    }

    [Fact]
    public void RemoveDeletesTheGameAndItsRegistryValues()
    {
        string root = Installed();
        Distribution.Uninstall(Distribution.DeletionTarget());
        Assert.False(Directory.Exists(root));
        Assert.Null(Distribution.Root());
        Assert.Equal("missing", Fixtures.Check(false));
    }

    [Fact]
    public void RemoveRefusesARenamedFolderAChangedValueOrALinkInside()
    {
        string root = Installed();
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\VALBERIO Project\Launcher", true))
        {
            // With InstallPath pointing at the parent of the game folder, DeletionTarget refuses.
            key.SetValue("InstallPath", Path.GetDirectoryName(root));
            Assert.Throws<IOException>(() => Distribution.DeletionTarget());
            key.SetValue("InstallPath", root);
        }
        // Uninstall refuses a folder that is not the registered one, even when it has the same
        // name.
        Assert.Throws<IOException>(() => Distribution.Uninstall(Path.Combine(Path.GetTempPath(), "V7 Game")));
        // A symbolic link inside the game makes removal throw, and the data file is left in place.
        Fixtures.Link(Path.GetTempPath(), Path.Combine(root, "data", "elsewhere"));
        Assert.Throws<IOException>(() => Distribution.Uninstall(Distribution.DeletionTarget()));
        Assert.True(File.Exists(Path.Combine(root, "data", "a.txt")));
    }
}
