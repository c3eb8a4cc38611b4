/*
 * Tests drive a launcher helper and a setup wizard form. Launcher replies are read one at a time
 * with Next in the order they were queued, so each assertion depends on the messages sent before
 * it. Tests in this assembly run one after another.
 */
extern alias setup;
using System;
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
        using (var launcher = new LauncherProcess())
        {
            launcher.Say("initial");
            launcher.Say("settings");
            Assert.Equal("missing", launcher.Next());
            Assert.Equal("prefs:00", launcher.Next());
            Assert.Equal("folder:Игра ещё не установлена", launcher.Next());
            // The libraries travel inside the launcher and are unpacked under local data.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(launcher.Folder, "home", ".local"), "Microsoft.Web.WebView2.*.dll", SearchOption.AllDirectories));
        }
    }

    [Fact]
    public void LauncherKeepsItsUpdateSwitchesAndAnswersWindowMessages()
    {
        using (var launcher = new LauncherProcess())
        {
            foreach (string message in new[] { "autoLauncherOn", "autoGameOn", "autoGameOff", "settings", "gameStatus", "minimize", "tray" })
                launcher.Say(message);
            // With the launcher switch on and the game switch turned on then off, the preferences
            // reply reads 10, against 00 when no switch was sent.
            Assert.Equal("prefs:10", launcher.Next());
            // This reply is consumed unchecked so that the next read reaches the game status.
            launcher.Next();
            Assert.Equal("game:stopped", launcher.Next());
            // Hidden in the tray, the window still closes on request.
            Assert.True(launcher.Closes());
        }
    }

    [Fact]
    public void SetupWizardOpensOnItsWelcomePage()
    {
        using (var wizard = new setup::SetupWizard(Path.GetTempPath(), delegate { }, false))
        {
            wizard.Show();
            // Processing pending window messages lets the shown form finish displaying before its
            // labels are checked.
            Application.DoEvents();
            Assert.Contains(wizard.Controls.OfType<Label>(), label => label.Visible && label.Text == "Добро пожаловать");
            wizard.Close();
        }
    }
}
