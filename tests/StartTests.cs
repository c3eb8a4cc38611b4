extern alias setup;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartTests
{
    [Fact]
    public void LauncherOpensItsPageAndAnswersSettings()
    {
        string folder = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid());
        Directory.CreateDirectory(folder);
        string exe = Path.Combine(folder, "VALBERIO Project.exe");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VALBERIO Project.exe"), exe);
        var info = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = folder };
        // A home of its own gives the launcher an empty registry and local data.
        info.EnvironmentVariables["HOME"] = folder;
        using (Process launcher = Process.Start(info))
        {
            launcher.StandardInput.WriteLine("initial");
            launcher.StandardInput.WriteLine("settings");
            Assert.Equal("missing", launcher.StandardOutput.ReadLine());
            Assert.Equal("prefs:00", launcher.StandardOutput.ReadLine());
            Assert.Equal("folder:Игра ещё не установлена", launcher.StandardOutput.ReadLine());
            launcher.StandardInput.WriteLine("close");
            Assert.True(launcher.WaitForExit(20000));
        }
        // The libraries travel inside the launcher and are unpacked under local data.
        Assert.NotEmpty(Directory.GetFiles(folder, "Microsoft.Web.WebView2.*.dll", SearchOption.AllDirectories));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void SetupWizardOpensOnItsWelcomePage()
    {
        using (var wizard = new setup::SetupWizard(Path.GetTempPath(), delegate { }, false))
        {
            wizard.Show();
            Application.DoEvents();
            Assert.Contains(wizard.Controls.OfType<Label>(), label => label.Visible && label.Text == "Добро пожаловать");
            wizard.Close();
        }
    }
}
