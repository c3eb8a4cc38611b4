/*
 * Starts a single-instance WinForms launcher. Main either handles a path-registration command or
 * claims a named event, and a second process only sets that event and exits. Start may stage an
 * update and ask for a restart instead of opening a window; otherwise it unpacks embedded DLLs
 * into a per-build folder, resolves assemblies from there, and Run shows the window while a timer
 * polls the shared events.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal static class Launcher
{
    /// <summary>
    /// NoInlining keeps the WebView2 and window types used here from loading until Run is compiled,
    /// which happens after Start has extracted the DLLs and attached the resolver.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Run(string libs, EventWaitHandle signal)
    {
        CoreWebView2Environment.SetLoaderDllFolderPath(libs);
        Application.EnableVisualStyles();
        using (var window = new LauncherWindow())
        {
            using (var waitExit = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\V7Project.ExitLauncher"))
            using (var timer = new System.Windows.Forms.Timer { Interval = 250 })
            {
                // Each 250 ms tick checks the exit event first, so an exit request wins over a
                // show request; WaitOne(0) never blocks and consumes an auto-reset signal.
                timer.Tick += delegate
                {
                    if (waitExit.WaitOne(0))
                        window.Close();
                    else if (signal.WaitOne(0))
                        window.RestoreWindow();
                };
                timer.Start();
                Application.Run(window);
            }
        }
    }

    private static void Start(EventWaitHandle signal)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        if (LauncherUpdates.InstalledInstance()
            && LauncherUpdates.Enabled("AutoLauncher")
            && Array.IndexOf(Environment.GetCommandLineArgs(), "--skip-update") < 0)
        {
            try
            {
                Version staged = LauncherUpdates.Stage();
                // A non-null version means an update is staged, so this process requests a restart
                // and exits without a window; any update exception is swallowed and the current
                // build starts.
                if (staged != null)
                {
                    LauncherUpdates.RequestRestart(staged);
                    return;
                }
            }
            catch (Exception) { }
        }
        var self = Assembly.GetExecutingAssembly();
        string libs = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VALBERIO Project", "Launcher", self.ManifestModule.ModuleVersionId.ToString());
        Directory.CreateDirectory(libs);
        foreach (string resource in self.GetManifestResourceNames())
        {
            if (!resource.EndsWith(".dll"))
                continue;
            string path = Path.Combine(libs, resource);
            if (File.Exists(path))
                continue;
            // A unique temp name lets concurrent instances extract at once; if Move fails because
            // another process already placed the file, the error is ignored.
            string temp = path + Guid.NewGuid() + ".tmp";
            try
            {
                using (Stream source = self.GetManifestResourceStream(resource))
                using (FileStream target = File.Create(temp))
                    source.CopyTo(target);
                try
                {
                    File.Move(temp, path);
                }
                catch (IOException)
                {
                    if (!File.Exists(path))
                        throw;
                }
            }
            finally
            {
                File.Delete(temp);
            }
        }
        AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs e)
        {
            // The simple name from the requested identity plus ".dll" is looked up; null lets
            // loading fail normally.
            string path = Path.Combine(libs, new AssemblyName(e.Name).Name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        };
        Run(libs, signal);
    }

    [STAThread]
    private static void Main(string[] args)
    {
        try
        {
            // Exactly three arguments are expected: the flag and two values for Register; failure
            // sets exit code 1.
            if (args.Length == 3 && args[0] == "--register-mta-path")
            {
                try { MtaInstallPath.Register(args[1], args[2]); }
                catch (Exception e)
                {
                    Environment.ExitCode = 1;
                    MessageBox.Show(e.Message, "Регистрация MTA");
                }
                return;
            }
            bool createdNew;
            using (var signal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\V7Project.ShowLauncher", out createdNew))
            {
                // Another instance owns the event, so setting it makes that instance's timer
                // restore its window.
                if (!createdNew)
                {
                    signal.Set();
                    return;
                }
                Start(signal);
            }
        }
        catch (Exception e)
        {
            MessageBox.Show(e.Message, "VALBERIO Project");
        }
    }
}
