using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// The built launcher run as a user runs it here, in a folder and home of its own; its page
/// messages go through the WebView2 stand-in's standard input and output.
/// </summary>
sealed class LauncherProcess : IDisposable
{
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
    readonly Process process;

    internal LauncherProcess()
    {
        string home = Path.Combine(Folder, "home");
        Directory.CreateDirectory(home);
        // The CDN stand-in's certificate is trusted through the user's Mono settings.
        Fixtures.Link(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".config"), Path.Combine(home, ".config"));
        string exe = Path.Combine(Folder, "VALBERIO Project.exe");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VALBERIO Project.exe"), exe);
        var info = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Folder };
        info.EnvironmentVariables["HOME"] = home;
        process = Process.Start(info);
    }

    internal void Say(string message) { process.StandardInput.WriteLine(message); }

    internal string Next()
    {
        Task<string> line = process.StandardOutput.ReadLineAsync();
        Assert.True(line.Wait(60000), "the launcher posted nothing");
        return line.Result;
    }

    internal void WaitFor(string message) { while (Next() != message) { } }

    /// <summary>Asks the window to close, as its close button does; true once the launcher exited.</summary>
    internal bool Closes()
    {
        Say("close");
        return process.WaitForExit(20000);
    }

    public void Dispose()
    {
        if (!process.HasExited && !Closes()) process.Kill();
        process.Dispose();
        Directory.Delete(Folder, true);
    }
}
