using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class MtaInstallPathTests
{
    [Fact]
    public void RegisteringThePathWritesBothValuesAndEnsureThenHasNothingToDo()
    {
        string root = Path.Combine(Path.GetTempPath(), "mta-" + Guid.NewGuid(), "V7 Game");
        // As Ensure starts it: the launcher itself, with the folder for both values.
        var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VALBERIO Project.exe"), "--register-mta-path \"" + root + "\" \"" + root + "\"") { UseShellExecute = false };
        using (Process register = Process.Start(info))
        {
            Assert.True(register.WaitForExit(30000));
            Assert.Equal(0, register.ExitCode);
        }
        using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        {
            using (RegistryKey key = machine.OpenSubKey(@"SOFTWARE\Multi Theft Auto: San Andreas All\Common")) Assert.Equal(root, key.GetValue("GTA:SA Path"));
            using (RegistryKey key = machine.OpenSubKey(@"SOFTWARE\Multi Theft Auto: San Andreas All\1.6")) Assert.Equal(root, key.GetValue("Last Install Location"));
        }
        // Already registered (in any letter case): nothing is started, the task is done at once.
        Assert.True(MtaInstallPath.Ensure(root.ToUpperInvariant()).IsCompleted);
    }
}
