// Stand-in for Microsoft Edge WebView2 (Microsoft.Web.WebView2.Core and .WinForms) on machines where
// its runtime cannot run, such as Mono on Linux. It holds only the members the launcher and the
// market host call and renders nothing. The page's side is this process's standard input and
// output: each line read is a message from the page, and each message or script for the page is
// written as one line.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public class CoreWebView2Environment
    {
        public static string GetAvailableBrowserVersionString()
        {
            // A runtime folder named by this variable that does not exist stands for a machine
            // without the runtime.
            string folder = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                throw new WebView2RuntimeNotFoundException("WebView2 runtime not found: " + folder);
            // Apart from that case, this returns a fixed string, unlike the real method, which
            // reports the installed runtime's version or throws when none is installed.
            return "0.0.0.0-stand-in";
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            GetAvailableBrowserVersionString();
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            // The content stream and headers are ignored here, unlike WebView2, which returns them
            // as the response.
            return new CoreWebView2WebResourceResponse { StatusCode = statusCode, ReasonPhrase = reasonPhrase };
        }
    }

    public class CoreWebView2WebResourceResponse { public int StatusCode { get; set; } public string ReasonPhrase { get; set; } }
    public class CoreWebView2WebResourceRequest { public string Uri { get; set; } }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; set; } public bool Cancel { get; set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source { get; set; } public string WebMessageAsJson { get; set; } }

    public class CoreWebView2Settings
    {
        public bool IsWebMessageEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

#pragma warning disable CS0067 // Events a real browser raises and this stand-in never does.
    public class CoreWebView2
    {
        private readonly Control control;
        private string hostName, folder, source;
        private Thread input;

        internal CoreWebView2(Control control) { this.control = control; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// The access kind is ignored, and only one mapping is kept; a later call replaces the
        /// earlier one.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            this.hostName = hostName;
            folder = folderPath;
        }

        /// <summary>
        /// An empty body here: the real filter selects which requests raise WebResourceRequested,
        /// while this stub raises it only for the navigated document.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { }

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            var request = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
            WebResourceRequested?.Invoke(this, request);
            // The document loads only when no handler answered for it and the file behind the
            // virtual host mapping exists.
            Uri target;
            bool ok = request.Response == null && Uri.TryCreate(uri, UriKind.Absolute, out target) && hostName != null
                && string.Equals(target.Host, hostName, StringComparison.OrdinalIgnoreCase)
                && File.Exists(Path.Combine(folder, Uri.UnescapeDataString(target.AbsolutePath).TrimStart('/')));
            if (ok) source = uri;
            // Like the real control, completion arrives after Navigate has returned.
            control.BeginInvoke(new Action(delegate
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = ok });
                if (ok && input == null) ListenToPage();
            }));
        }

        private void ListenToPage()
        {
            input = new Thread(delegate ()
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string message = line.Trim();
                    if (message.Length == 0) continue;
                    try
                    {
                        control.BeginInvoke(new Action(delegate
                        {
                            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = message });
                        }));
                    }
                    catch (InvalidOperationException) { return; }
                }
            }) { IsBackground = true };
            input.Start();
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.Out.WriteLine(javaScript);
            Console.Out.Flush();
            // Always returns "null" after printing the script, unlike WebView2, which runs the
            // script and returns its result as JSON.
            return Task.FromResult("null");
        }

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using (var bitmap = new Bitmap(Math.Max(1, control.Width), Math.Max(1, control.Height)))
            {
                // This draws the control itself, not the page, unlike WebView2, which captures the
                // rendered web content.
                control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                bitmap.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            return Task.FromResult(0);
        }
    }
#pragma warning restore CS0067
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}
