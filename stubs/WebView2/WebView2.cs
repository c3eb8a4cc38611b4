// Stand-in for the WebView2 runtime (a renderer that only runs on Windows), with just the members
// the launcher calls. It draws nothing: once a page is navigated, each line on standard input is
// one message from the page, raised on the UI thread, and each message posted to the page is
// written as one line to standard output.
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2EnvironmentOptions { }

    public sealed class CoreWebView2Environment
    {
        public static void SetLoaderDllFolderPath(string folderPath) { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // Every argument is ignored and no browser process starts, whereas the real call
            // builds an environment from the given folders.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsNonClientRegionSupportEnabled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        /// <summary>
        /// This stub gives a fixed value, while the real property gives the URI of the document
        /// that posted the message.
        /// </summary>
        public string Source { get { return "about:blank"; } }
        public string TryGetWebMessageAsString() { return message; }
    }

    public sealed class CoreWebView2
    {
        readonly Control host;
        internal CoreWebView2(Control host) { this.host = host; Settings = new CoreWebView2Settings(); }

        public CoreWebView2Settings Settings { get; private set; }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// The HTML is ignored here, while the real control renders it.
        /// </summary>
        public void NavigateToString(string htmlContent)
        {
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string message = line;
                    try
                    {
                        host.BeginInvoke((Action)(() =>
                        {
                            var received = WebMessageReceived;
                            if (received != null) received(this, new CoreWebView2WebMessageReceivedEventArgs(message));
                        }));
                    }
                    catch (InvalidOperationException) { return; } // the window is gone
                }
            }) { IsBackground = true }.Start();
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            Console.Out.WriteLine(webMessageAsString);
            Console.Out.Flush();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}
