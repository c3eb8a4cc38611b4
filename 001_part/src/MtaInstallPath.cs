using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Keeps the registry values the game client reads to find GTA:SA and the MTA folder. They live in
/// the machine-wide 32-bit view, so writing them needs an elevated copy of the launcher.
/// </summary>
internal static class MtaInstallPath
{
    const string Common = @"SOFTWARE\Multi Theft Auto: San Andreas All\Common";
    const string Client = @"SOFTWARE\Multi Theft Auto: San Andreas All\1.6";

    internal static void Register(string gtaPath, string mtaPath)
    {
        using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        {
            using (RegistryKey key = machine.CreateSubKey(Common)) key.SetValue("GTA:SA Path", gtaPath);
            using (RegistryKey key = machine.CreateSubKey(Client)) key.SetValue("Last Install Location", mtaPath);
        }
    }

    static string Read(RegistryKey machine, string path, string name)
    {
        using (RegistryKey key = machine.OpenSubKey(path)) return key == null ? null : key.GetValue(name) as string;
    }

    internal static async Task Ensure(string root)
    {
        using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            if (string.Equals(Read(machine, Common, "GTA:SA Path"), root, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Read(machine, Client, "Last Install Location"), root, StringComparison.OrdinalIgnoreCase)) return;
        // The elevated copy of this launcher writes the values; the wait runs off the UI thread.
        ProcessStartInfo info = new ProcessStartInfo(Application.ExecutablePath,
            "--register-mta-path \"" + root + "\" \"" + root + "\"") { Verb = "runas", UseShellExecute = true };
        using (Process process = Process.Start(info))
        {
            await Task.Run(() => process.WaitForExit());
            if (process.ExitCode != 0) throw new IOException("Не удалось записать путь к игре для MTA.");
        }
    }
}
