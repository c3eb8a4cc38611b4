using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class MtaInstallPathTests
{
    [Fact]
    public void RegisterWritesBothValuesAndEnsureThenHasNothingToDo()
    {
        string root = Path.Combine(Path.GetTempPath(), "V7 Game");
        MtaInstallPath.Register(root, root);
        using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        {
            using (RegistryKey key = machine.OpenSubKey(@"SOFTWARE\Multi Theft Auto: San Andreas All\Common")) Assert.Equal(root, key.GetValue("GTA:SA Path"));
            using (RegistryKey key = machine.OpenSubKey(@"SOFTWARE\Multi Theft Auto: San Andreas All\1.6")) Assert.Equal(root, key.GetValue("Last Install Location"));
        }
        // Already registered (in any letter case): nothing is started, the task is done at once.
        Assert.True(MtaInstallPath.Ensure(root.ToUpperInvariant()).IsCompleted);
    }
}
