/*
 * Hosts a borderless, rounded-corner Windows Forms window whose whole interface is an embedded
 * WebView2 page loaded from a manifest resource. It routes string commands from that page to game
 * install, repair, verify, move, remove, launch and launcher-update actions, and answers with
 * state strings posted back to the page, such as "checking", "ready", "missing" or "progress:"
 * lines. A single checking flag keeps verify, install, move, remove and launcher update from
 * overlapping. Long work runs on Task.Run, and UI updates return to the form thread through await
 * or Progress<T>. A notify icon stands in for the window while it is hidden.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
internal sealed class LauncherWindow : Form
{
    private readonly WebView2 view;
    private readonly NotifyIcon tray;
    /// <summary>
    /// Set while any long-running action is in progress. Each of those actions returns at once when
    /// it is already set, and each clears it in a finally block.
    /// </summary>
    private bool checking;
    /// <summary>
    /// Current download session, non-null only while Install runs. Pause, resume and cancel
    /// commands from the page act on it, and Install disposes and clears it when it ends.
    /// </summary>
    private TransferControl transfer;

    public LauncherWindow()
    {
        view = new WebView2();
        tray = new NotifyIcon { Text = "VALBERIO Project", Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) };
        Text = "VALBERIO Project";
        Icon = tray.Icon;
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(1280, 760);

        // Clips the window to a rounded rectangle with 32-pixel corner arc boxes. The region is
        // built from the fixed 1280x760 client size, and nothing here recomputes it on resize.
        using (GraphicsPath path = new GraphicsPath())
        {
            path.AddArc(0, 0, 32, 32, 180, 90);
            path.AddArc(ClientSize.Width - 32, 0, 32, 32, 270, 90);
            path.AddArc(ClientSize.Width - 32, ClientSize.Height - 32, 32, 32, 0, 90);
            path.AddArc(0, ClientSize.Height - 32, 32, 32, 90, 90);
            path.CloseFigure();
            Region = new Region(path);
        }

        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(16, 15, 14);
        // Areas the page has not painted show the same dark color as the form.
        view.DefaultBackgroundColor = BackColor;
        view.Dock = DockStyle.Fill;
        Controls.Add(view);
        tray.ContextMenuStrip = new ContextMenuStrip
        {
            ShowImageMargin = false,
            BackColor = Color.FromArgb(33, 30, 26),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Renderer = new TrayMenuRenderer()
        };
        // The menu region has to follow the menu's current size, so it is rebuilt whenever the
        // size changes and again each time the menu opens.
        tray.ContextMenuStrip.SizeChanged += (s, e) => RoundTrayMenu(tray.ContextMenuStrip);
        tray.ContextMenuStrip.Opened += (s, e) => RoundTrayMenu(tray.ContextMenuStrip);
        tray.ContextMenuStrip.Items.Add("Открыть лаунчер", null, (s, e) => RestoreWindow());
        tray.ContextMenuStrip.Items.Add("Выйти", null, (s, e) => Close());
        foreach (ToolStripItem item in tray.ContextMenuStrip.Items) item.Padding = new Padding(12, 5, 16, 5);
        tray.DoubleClick += (s, e) => RestoreWindow();
        // The tray icon is hidden before it is disposed, so it does not stay in the notification
        // area after the window closes.
        FormClosed += (s, e) => { tray.Visible = false; tray.ContextMenuStrip.Dispose(); tray.Dispose(); };
        // Page loading starts only after the form is first shown.
        Shown += LoadPage;
    }

    /// <summary>
    /// Flat tray menu look: the background is cleared to the strip color, the border is only a
    /// rounded outline, items get no highlight, and the hovered or pressed item's text turns orange
    /// instead.
    /// </summary>
    private sealed class TrayMenuRenderer : ToolStripProfessionalRenderer
    {
        internal TrayMenuRenderer()
        {
            RoundedEdges = false;
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            e.Graphics.Clear(e.ToolStrip.BackColor);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(Color.FromArgb(75, 60, 48)))
            using (GraphicsPath path = TrayOutline(e.ToolStrip.Width - 2, e.ToolStrip.Height - 2))
            {
                // The outline is built two pixels smaller than the strip and shifted by one pixel,
                // which keeps the one-pixel pen inside the clipped region. The saved state undoes
                // the shift for later drawing.
                GraphicsState state = e.Graphics.Save();
                e.Graphics.TranslateTransform(1, 1);
                e.Graphics.DrawPath(pen, path);
                e.Graphics.Restore(state);
            }
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Selected || e.Item.Pressed ? Color.FromArgb(255, 150, 62) : Color.White;
            base.OnRenderItemText(e);
        }
    }

    /// <summary>
    /// Builds a rounded rectangle with 16-pixel arc boxes at each corner. The caller owns the
    /// returned path and must dispose it.
    /// </summary>
    private static GraphicsPath TrayOutline(int width, int height)
    {
        GraphicsPath path = new GraphicsPath();
        path.AddArc(0, 0, 16, 16, 180, 90);
        path.AddArc(width - 16, 0, 16, 16, 270, 90);
        path.AddArc(width - 16, height - 16, 16, 16, 0, 90);
        path.AddArc(0, height - 16, 16, 16, 90, 90);
        path.CloseFigure();
        return path;
    }

    private static void RoundTrayMenu(ContextMenuStrip menu)
    {
        // A menu smaller than one arc box in either direction would give overlapping corners, so
        // the region is left alone until the menu has a real size.
        if (menu.Width < 16 || menu.Height < 16) return;
        // The old region is disposed only after the new one is assigned, so the menu never refers
        // to a disposed region.
        Region old = menu.Region;
        using (GraphicsPath path = TrayOutline(menu.Width, menu.Height))
        {
            menu.Region = new Region(path);
        }
        if (old != null) old.Dispose();
    }

    protected override void WndProc(ref Message message)
    {
        // Swallows message 0x112 when its WParam, masked with 0xFFF0 to drop the low four bits, is
        // one of the two listed commands. Message 0xA3 is always swallowed. Neither reaches
        // default handling.
        if (message.Msg == 0x112 && ((message.WParam.ToInt64() & 0xFFF0) == 0xF010 || (message.WParam.ToInt64() & 0xFFF0) == 0xF000)) return;
        if (message.Msg == 0xA3) return;
        base.WndProc(ref message);
    }

    /// <summary>
    /// Undoes the tray state by showing and restoring the window and hiding the icon. Called from
    /// the tray menu and from a double click on the icon.
    /// </summary>
    internal void RestoreWindow()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        tray.Visible = false;
    }

    /// <summary>
    /// Creates a WebView2 environment with its own user-data folder under local application data,
    /// turns off context menus, dev tools, accelerator keys and zoom, wires the message handler and
    /// navigates to the embedded page. Any failure shows the error and closes the window, since the
    /// window has no other interface.
    /// </summary>
    private async void LoadPage(object sender, EventArgs args)
    {
        try
        {
            string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALBERIO Project", "WebViewProfile");
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile, null);
            await view.EnsureCoreWebView2Async(environment);
            CoreWebView2 core = view.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            // Lets the page mark regions (CSS app-region) that act as the window's non-client
            // area, which the borderless form otherwise lacks.
            core.Settings.IsNonClientRegionSupportEnabled = true;
            core.WebMessageReceived += (source, e) =>
            {
                // Only messages from content loaded through NavigateToString are accepted, because
                // that content reports its source as about:blank. Messages from any page navigated
                // to later are ignored.
                if (e.Source != "about:blank") return;
                string message = e.TryGetWebMessageAsString();
                // installAt: carries a folder typed or chosen in the page. The 10-character prefix
                // is cut and the rest trimmed, so "installAt: D:\Games " yields "D:\Games".
                if (message.StartsWith("installAt:", StringComparison.Ordinal)) { Install(false, message.Substring(10).Trim()); return; }
                switch (message)
                {
                    case "browseGame":
                        using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Выберите папку для игры VALBERIO Project" })
                        {
                            // The page receives Distribution.GameFolder of the chosen path, not
                            // the selected path itself.
                            if (dialog.ShowDialog(this) == DialogResult.OK) core.PostWebMessageAsString("gameFolder:" + Distribution.GameFolder(dialog.SelectedPath));
                        }
                        break;
                    case "pause": ToggleDownload(true); break;
                    case "resume": ToggleDownload(false); break;
                    case "cancelDownload": if (transfer != null) transfer.Cancel(); break;
                    case "checkLauncher": UpdateLauncher(); break;
                    case "autoLauncherOn": LauncherUpdates.Set("AutoLauncher", true); break;
                    case "autoLauncherOff": LauncherUpdates.Set("AutoLauncher", false); break;
                    case "autoGameOn": LauncherUpdates.Set("AutoGame", true); break;
                    case "autoGameOff": LauncherUpdates.Set("AutoGame", false); break;
                    case "tray": tray.Visible = true; Hide(); break;
                    case "repair": Install(true, null); break;
                    case "move": MoveGame(); break;
                    case "remove": RemoveGame(); break;
                    case "install": Install(false, null); break;
                    case "initial":
                        string existing = Distribution.Root();
                        bool installed = existing != null && Directory.Exists(existing);
                        // With no distribution section there is no download source, so a missing
                        // game still goes to the local check instead of being offered for install.
                        if (!installed && Distribution.Config().Element("distribution") == null) installed = true;
                        // A running game skips the check and reports idle. Otherwise the check
                        // runs, with automatic install only when the AutoGame preference is on.
                        if (installed && !GameRunning())
                        {
                            core.PostWebMessageAsString("checking");
                            Verify(false, LauncherUpdates.Enabled("AutoGame"));
                        }
                        else core.PostWebMessageAsString(installed ? "idle" : "missing");
                        break;
                    case "settings":
                        // prefs: is followed by two digits, AutoLauncher then AutoGame. For
                        // example, "prefs:10" means launcher updates are on and game updates are
                        // off.
                        core.PostWebMessageAsString("prefs:" + (LauncherUpdates.Enabled("AutoLauncher") ? "1" : "0") + (LauncherUpdates.Enabled("AutoGame") ? "1" : "0"));
                        core.PostWebMessageAsString("folder:" + (Distribution.Root() ?? "Игра ещё не установлена"));
                        break;
                    case "gameStatus": core.PostWebMessageAsString(GameRunning() ? "game:running" : "game:stopped"); break;
                    case "play": Verify(true); break;
                    // Close is deferred with BeginInvoke, so the form is not closed from inside
                    // the WebView2 event handler that is still running.
                    case "close": BeginInvoke((Action)Close); break;
                    case "minimize": WindowState = FormWindowState.Minimized; break;
                }
            };
            using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher.html")))
            {
                string page = reader.ReadToEnd();
                foreach (string arg in Environment.GetCommandLineArgs())
                    if (arg == "--state=update" || arg == "--state=broken") page = page.Replace("data-game-state=\"ready\"", "data-game-state=\"" + arg.Substring(8) + "\"");
                core.NavigateToString(page);
            }
        }
        catch (Exception error) { MessageBox.Show(this, error.Message, Text); Close(); }
    }

    /// <summary>
    /// Stages a launcher update on a worker thread. A non-null version means an update was staged,
    /// so a restart is requested and the window closes; otherwise the user is told the launcher is
    /// current. Only an instance that LauncherUpdates.InstalledInstance accepts may update.
    /// </summary>
    private async void UpdateLauncher()
    {
        if (checking) return;
        if (!LauncherUpdates.InstalledInstance()) { MessageBox.Show(this, "Для обновлений установите лаунчер через VALBERIO Setup.exe.", Text); return; }
        checking = true;
        try
        {
            Version version = await Task.Run(() => LauncherUpdates.Stage());
            if (version != null) { LauncherUpdates.RequestRestart(version); Close(); }
            else MessageBox.Show(this, "Установлена последняя версия лаунчера.", Text);
        }
        catch (Exception error) { if (!IsDisposed) MessageBox.Show(this, error.Message, "Обновление лаунчера"); }
        finally { checking = false; }
    }

    /// <summary>
    /// Runs Integrity.Check on the launcher's base directory on a worker thread and posts its
    /// result string. With play set, a "verified" result launches the game. An unexpected game file
    /// maps to "extras" and any other failure to "error". With automatic set, an "update" result
    /// starts Install right away.
    /// </summary>
    private async void Verify(bool play, bool automatic = false)
    {
        if (checking) return;
        if (GameRunning()) { view.CoreWebView2.PostWebMessageAsString("game:running"); return; }
        checking = true;
        string result = "missing";
        try
        {
            result = await Task.Run(delegate
            {
                return Integrity.Check(AppDomain.CurrentDomain.BaseDirectory, play);
            });
            if (play && result == "verified" && !IsDisposed)
            {
                try { await StartGame(); }
                catch (Exception error) { if (!IsDisposed) MessageBox.Show(this, error.Message, "Запуск MTA"); }
                // After a launch attempt the page goes back to ready whether or not the launch
                // worked, because launch errors have already been shown in a dialog.
                result = "ready";
            }
        }
        catch (GameRelease.UnexpectedGameFile) { result = "extras"; }
        catch (Exception) { result = "error"; }
        finally { checking = false; }
        // checking is already cleared here, so the automatic Install call below is not turned away
        // by its own checking guard.
        if (!IsDisposed && !Disposing)
        {
            view.CoreWebView2.PostWebMessageAsString(result);
            if (automatic && result == "update") Install(false, null);
        }
    }

    /// <summary>
    /// Counts the game as running only when a process with one of the two names has its main module
    /// in the installed root folder, compared case-insensitively. Processes whose module path
    /// cannot be read are skipped. With no recorded root it returns false.
    /// </summary>
    private static bool GameRunning()
    {
        string root = Distribution.Root();
        if (string.IsNullOrEmpty(root)) return false;
        bool found = false;
        foreach (string name in new[] { "Multi Theft Auto", "gta_sa" })
        {
            foreach (Process process in Process.GetProcessesByName(name))
                using (process)
                {
                    try { if (string.Equals(Path.GetDirectoryName(process.MainModule.FileName), root, StringComparison.OrdinalIgnoreCase)) found = true; }
                    catch (Win32Exception) { }
                    catch (InvalidOperationException) { }
                }
        }
        return found;
    }

    /// <summary>
    /// Checks the root and the executable, runs MtaInstallPath.Ensure, then starts the executable
    /// and polls up to 240 times at 250 ms (about 60 seconds) for a game window. Once a window
    /// appears the launcher hides to the tray; if none appears, a dialog says so.
    /// </summary>
    private async Task StartGame()
    {
        string root = Distribution.Root();
        if (string.IsNullOrEmpty(root)) throw new IOException("Не найдена папка установленной игры.");
        string exe = Distribution.Target(root, "Multi Theft Auto.exe");
        if (!File.Exists(exe)) throw new FileNotFoundException("Не найден Multi Theft Auto.exe", exe);
        await MtaInstallPath.Ensure(root);
        // The game may have been started some other way during Ensure, and in that case this
        // launch is dropped.
        if (IsDisposed || GameRunning()) return;
        // The one-second margin lets a process started in the same moment pass the StartTime >=
        // launched test below.
        DateTime launched = DateTime.Now.AddSeconds(-1);
        ProcessStartInfo info = new ProcessStartInfo(exe) { WorkingDirectory = root, UseShellExecute = false };
        using (Process starter = Process.Start(info))
        {
            view.CoreWebView2.PostWebMessageAsString("launching");
            for (int attempt = 0; attempt < 240 && !IsDisposed; attempt++)
            {
                starter.Refresh();
                // The started process counts only while it is alive and has a main window.
                // Otherwise, processes in the game folder that started after the launch time and
                // have a window are searched instead.
                bool opened = !starter.HasExited && starter.MainWindowHandle != IntPtr.Zero;
                if (!opened)
                {
                    foreach (string name in new[] { "gta_sa", "Multi Theft Auto" })
                        foreach (Process process in Process.GetProcessesByName(name))
                            using (process)
                    {
                        try { if (process.StartTime >= launched && process.MainWindowHandle != IntPtr.Zero && string.Equals(Path.GetDirectoryName(process.MainModule.FileName), root, StringComparison.OrdinalIgnoreCase)) opened = true; }
                        catch (Win32Exception) { }
                        catch (InvalidOperationException) { }
                    }
                }
                if (opened)
                {
                    tray.Visible = true;
                    Hide();
                    return;
                }
                await Task.Delay(250);
            }
            if (!IsDisposed) MessageBox.Show(this, "Не удалось подтвердить появление окна MTA.", Text);
        }
    }

    /// <summary>
    /// Ignored when there is no session or it was cancelled. The page's transfer state is posted
    /// after the call so it matches the request.
    /// </summary>
    private void ToggleDownload(bool pause)
    {
        if (transfer == null || transfer.Cancelled) return;
        if (pause) transfer.Pause(); else transfer.Resume();
        view.CoreWebView2.PostWebMessageAsString(pause ? "transfer:paused" : "transfer:running");
    }

    /// <summary>
    /// Asks for a new parent folder and moves the game there on a worker thread, streaming progress
    /// lines to the page. A non-null result from Distribution.MoveGame is a leftover path, sent as
    /// moveLeftover: with final state movedWithCopy instead of moved. After an error the state
    /// returns to idle.
    /// </summary>
    private async void MoveGame()
    {
        if (checking || GameRunning()) return;
        using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Выберите папку. Игра будет перенесена в её каталог VALBERIO Game." })
        {
            // The running check is repeated because the game could have been started while the
            // dialog was open.
            if (dialog.ShowDialog(this) != DialogResult.OK || GameRunning()) return;
            string destination = dialog.SelectedPath;
            checking = true;
            view.CoreWebView2.PostWebMessageAsString("moving");
            string nextState = "idle";
            // Progress lines are dropped once checking is cleared, so reports queued after the
            // move finished do not reach the page.
            IProgress<string> progress = new Progress<string>(text => { if (!IsDisposed && checking) view.CoreWebView2.PostWebMessageAsString("progress:" + text); });
            try
            {
                string leftover = await Task.Run(() => Distribution.MoveGame(destination, progress.Report));
                nextState = leftover == null ? "moved" : "movedWithCopy";
                if (leftover != null && !IsDisposed) view.CoreWebView2.PostWebMessageAsString("moveLeftover:" + leftover);
            }
            catch (Exception error) { if (!IsDisposed) MessageBox.Show(this, error.Message, "Перенос игры"); }
            finally { checking = false; if (!IsDisposed) view.CoreWebView2.PostWebMessageAsString(nextState); }
        }
    }

    /// <summary>
    /// Asks for confirmation in a dialog whose default button is No, then uninstalls the deletion
    /// target on a worker thread and reports missing. Declining returns early and the finally block
    /// still clears checking. A failure shows the error and posts idle.
    /// </summary>
    private async void RemoveGame()
    {
        if (checking) return;
        if (GameRunning()) { view.CoreWebView2.PostWebMessageAsString("game:running"); return; }
        checking = true;
        try
        {
            string root = Distribution.DeletionTarget();
            if (MessageBox.Show(this, "Полностью удалить игру и все файлы из папки?\n\n" + root, "Удалить игру", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            view.CoreWebView2.PostWebMessageAsString("removing");
            await Task.Run(() => Distribution.Uninstall(root));
            if (!IsDisposed) view.CoreWebView2.PostWebMessageAsString("missing");
        }
        catch (Exception error) { if (!IsDisposed) { MessageBox.Show(this, error.Message, "Удаление игры"); view.CoreWebView2.PostWebMessageAsString("idle"); } }
        finally { checking = false; }
    }

    /// <summary>
    /// Installs or repairs the game through Distribution.Install on a worker thread with a pausable
    /// TransferControl session, then posts transfer:off and a result state: ready, idle, missing,
    /// chooseFolder or retry.
    /// </summary>
    private async void Install(bool repair = false, string destination = null)
    {
        if (checking) return;
        if (GameRunning()) { view.CoreWebView2.PostWebMessageAsString("game:running"); return; }
        checking = true;
        string result = "missing";
        try
        {
            // Repair needs an existing installation; without one the finally block reports
            // missing.
            if (repair && !Directory.Exists(Distribution.Root())) { result = "missing"; return; }
            view.CoreWebView2.PostWebMessageAsString(repair ? "auditing" : "installing");
            XElement config = Distribution.Config();
            // Without a distribution section nothing can be downloaded. A local integrity check
            // sets the reported state, and the user is told to configure the manifest.
            if (config.Element("distribution") == null)
            {
                result = Integrity.Check(AppDomain.CurrentDomain.BaseDirectory, false);
                MessageBox.Show(this, "Для загрузки укажите адрес манифеста в разделе distribution файла verification.xml.", Text);
                return;
            }
            if (!Distribution.Direct(config)) Distribution.Source(config);
            string root = Distribution.Root();
            // fresh marks an install with no existing root. Only a fresh install needs a
            // destination, and only a fresh install has its files deleted on cancel.
            bool fresh = root == null || !Directory.Exists(root);
            if (fresh)
            {
                if (string.IsNullOrWhiteSpace(destination)) { result = "chooseFolder"; return; }
                // The destination must begin with a drive letter, a colon and a slash. For
                // example, C:\Games passes, while Games or \\server\share is rejected.
                if (!Regex.IsMatch(destination, @"^[a-zA-Z]:[\\/]")) throw new IOException("Укажите полный путь к папке на диске.");
                root = Distribution.GameFolder(destination);
                // A non-empty game folder is refused, so a cancelled fresh install, which deletes
                // root, cannot remove files that were already there.
                if (Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length != 0) throw new IOException("Выберите папку, в которой нет непустого каталога VALBERIO Game.");
            }
            transfer = new TransferControl();
            // session pins this install's TransferControl. The progress callback compares it with
            // the field, so reports from a finished or replaced session are dropped, and a paused
            // or cancelled session posts nothing.
            TransferControl session = transfer;
            view.CoreWebView2.PostWebMessageAsString("transfer:running");
            IProgress<string> progress = new Progress<string>(text => { if (!IsDisposed && !Disposing && transfer == session && !session.Paused && !session.Cancelled) view.CoreWebView2.PostWebMessageAsString("progress:" + text); });
            result = await Task.Run(delegate
            {
                // A named Local mutex keeps two launcher processes in the same session from
                // installing at once. WaitOne(0) fails at once instead of waiting. An
                // AbandonedMutexException still grants ownership, so that case carries on and
                // releases the mutex later.
                using (Mutex mutex = new Mutex(false, @"Local\V7ProjectInstallation"))
                {
                    try { if (!mutex.WaitOne(0)) throw new IOException("Установка уже выполняется."); }
                    catch (AbandonedMutexException) { }
                    try
                    {
                        try
                        {
                            Distribution.Install(root, progress.Report, repair, session);
                            // session.Wait runs on the same worker thread after
                            // Distribution.Install returns, and an exception from either call is
                            // handled below.
                            session.Wait();
                        }
                        catch (Exception)
                        {
                            // Only a user cancel turns a failure into cleanup: a new install's
                            // partial files are removed and the game is reported missing, while an
                            // installed game is kept. Any other error propagates as "retry".
                            if (!session.Cancelled) throw;
                            if (!fresh) return "idle";
                            Distribution.Uninstall(root);
                            return "missing";
                        }
                        return "ready";
                    }
                    finally { mutex.ReleaseMutex(); }
                }
            });
            // MtaInstallPath.Ensure runs only after a successful transfer and only when gta_sa.exe
            // is in the root.
            if (result == "ready" && !IsDisposed && File.Exists(Path.Combine(root, "gta_sa.exe")))
            {
                try { await MtaInstallPath.Ensure(root); }
                catch (Exception error) { if (!IsDisposed) MessageBox.Show(this, error.Message, "Настройка пути GTA"); }
            }
        }
        catch (Exception error) { MessageBox.Show(this, error.Message, "Загрузка файлов"); result = "retry"; }
        finally
        {
            // The session is disposed and cleared before checking is reset, so later pause or
            // resume commands find no transfer. transfer:off is posted before the result state.
            if (transfer != null)
            {
                transfer.Dispose();
                transfer = null;
            }
            checking = false;
            if (!IsDisposed && !Disposing)
            {
                view.CoreWebView2.PostWebMessageAsString("transfer:off");
                view.CoreWebView2.PostWebMessageAsString(result);
            }
        }
    }
}
