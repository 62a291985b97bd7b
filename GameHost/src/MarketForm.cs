/*
 * Shows the market page in a borderless WebView2 window that stays tied to a running game process,
 * or stands alone when there is no game (preview). The constructor reads the optional preview
 * packet, builds the browser and the loading label, and places the window over the game's client
 * area. When the window is shown, the game window becomes its owner, a 250 ms timer starts, and
 * the browser is started. The timer polls the shared show signal and follows the game: it hides
 * the market while the game is minimized, brings it back on restore, and closes it when the game
 * exits. The page and the form talk only through JSON web messages: "ready" makes the form resend
 * its state, "close" hides the window, and "drag" starts a native move or resize.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

internal sealed class MarketForm : Form
{
    /// <summary>
    /// The web-message source check, the resource filter and the navigation filter below all
    /// compare against this one name, so the page only works when loaded from https on this host.
    /// </summary>
    private const string HostName = "jalsaren.local";
    private readonly WebView2 view;
    private readonly Label loading;
    private readonly Process game;
    private readonly EventWaitHandle showSignal;
    private readonly Timer lifecycle;
    /// <summary>
    /// 16777216 characters lifts the serializer's limit for the outgoing packet. Incoming page
    /// messages are capped separately, at 4092 characters, before they reach the serializer.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16777216 };
    private readonly MarketPacket packet;
    /// <summary>
    /// Place refreshes this on every call. It stays zero when there is no game or the game has no
    /// main window yet, and every Win32 call on it checks for zero first.
    /// </summary>
    private IntPtr gameWindow;
    /// <summary>
    /// True only while the market is hidden because the game was minimized. This lets a restore
    /// bring it back, while a market the page closed stays hidden.
    /// </summary>
    private bool hiddenWithGame;

    internal MarketForm(Process gameProcess, EventWaitHandle signal, string instanceKey)
    {
        game = gameProcess;
        showSignal = signal;
        // Read once here, so a bad preview packet fails the start through MarketApp.Main.
        if (MarketApp.PreviewPacket != null) packet = MarketPacket.Read(MarketApp.PreviewPacket);
        Text = "카오시아 마켓";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        BackColor = Color.FromArgb(14, 20, 30);
        MinimumSize = new Size(640, 450);
        view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
        loading = new Label
        {
            Dock = DockStyle.Fill,
            Text = "카오시아 마켓\n마켓을 여는 중입니다.",
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.White,
            Font = new Font("맑은 고딕", 15F)
        };
        Controls.Add(view);
        Controls.Add(loading);
        // This runs before the window handle exists. The gameWindow found here is the one the
        // Shown handler makes the owner.
        Place();
        // A Forms timer ticks on the UI thread, so Tick can call Show, Hide and Close directly.
        lifecycle = new Timer { Interval = 250 };
        lifecycle.Tick += delegate { Tick(); };
        Shown += async delegate
        {
            // Index -8 is GWL_HWNDPARENT: the game window owns the market, so it stays above the
            // game and is minimized with it.
            if (gameWindow != IntPtr.Zero) MarketApp.SetWindowLong(Handle, -8, gameWindow.ToInt32());
            MarketApp.Log("market window opened; " + instanceKey);
            lifecycle.Start();
            // InitializeBrowser catches and logs its own failures, so awaiting it in this async
            // void handler does not throw on the UI thread.
            await InitializeBrowser();
        };
        FormClosed += delegate
        {
            // Stopping the timer here keeps Tick from running against a closed form.
            lifecycle.Stop();
            lifecycle.Dispose();
        };
    }

    /// <summary>
    /// Centers the window over the game's client area, or over the primary screen's working area
    /// when the game has no window (and in preview).
    /// </summary>
    private void Place()
    {
        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        if (game != null)
        {
            // Process caches MainWindowHandle, so without Refresh a handle read before the game
            // created its window would never be updated.
            game.Refresh();
            gameWindow = game.MainWindowHandle;
            MarketApp.RECT rect;
            MarketApp.POINT origin = new MarketApp.POINT();
            // GetClientRect reports a rectangle whose Left and Top are 0, so Right and Bottom are
            // the width and height. ClientToScreen moves the client origin (0,0) to screen
            // coordinates. For example, a 1600x900 client area at screen (100,50) gives the area
            // (100,50,1600,900). If any call fails, the primary screen's working area is kept.
            if (gameWindow != IntPtr.Zero && MarketApp.GetClientRect(gameWindow, out rect) && MarketApp.ClientToScreen(gameWindow, ref origin))
                area = new Rectangle(origin.X, origin.Y, rect.Right, rect.Bottom);
        }
        // The default size is 1240x860. A preview size, when one is set, replaces it.
        Bounds = PopupPlacement.Center(area, MarketApp.PreviewSize.IsEmpty ? new Size(1240, 860) : MarketApp.PreviewSize);
    }

    protected override void WndProc(ref Message m)
    {
        // When the cursor policy reports the message as handled, the base window procedure never
        // sees it.
        if (MarketCursorPolicy.Handle(ref m, Handle, delegate(Cursor cursor) { Cursor.Current = cursor; })) return;
        base.WndProc(ref m);
    }

    private void Tick()
    {
        // Each signal from a second launch for this game opens the market once more.
        if (showSignal.WaitOne(0))
        {
            if (gameWindow != IntPtr.Zero && MarketApp.IsIconic(gameWindow))
            {
                // Command 9 restores the game first. Without this, the minimized check further
                // down in this same tick would hide the market that was just shown.
                MarketApp.ShowWindow(gameWindow, 9);
                MarketApp.SetForegroundWindow(gameWindow);
            }
            hiddenWithGame = false;
            Place();
            Show();
            Activate();
        }
        // In preview there is no process to watch, so only the show signal matters.
        if (game == null) return;
        bool exited;
        try { exited = game.HasExited; }
        catch { exited = true; }
        if (exited)
        {
            Close();
            return;
        }
        // A minimized game takes the market with it; it comes back when the game is restored.
        if (gameWindow != IntPtr.Zero && MarketApp.IsIconic(gameWindow))
        {
            // The flag is set only when the market was actually visible. A market the page had
            // already hidden therefore stays hidden when the game is restored.
            if (Visible) { hiddenWithGame = true; Hide(); }
        }
        else if (hiddenWithGame)
        {
            hiddenWithGame = false;
            Show();
        }
    }

    private void Post(object message)
    {
        // Messages sent before the browser core exists are dropped. SendState is called again on
        // navigation completion and on the page's "ready", so the page still receives the state.
        if (view.CoreWebView2 != null) view.CoreWebView2.PostWebMessageAsJson(json.Serialize(message));
    }

    private void SendState()
    {
        // The packet message is left out when no preview packet was read. The view message is
        // always sent, even when the section and detail are null.
        if (packet != null) Post(new { type = "market-packet", packet = packet.Data });
        Post(new { type = "market-view", section = MarketApp.PreviewSection, detail = MarketApp.PreviewDetail });
    }

    private async Task InitializeBrowser()
    {
        try
        {
            Directory.CreateDirectory(MarketApp.UserRoot);
            // A null browser folder means the installed runtime is used. The profile lives under
            // UserRoot, in a folder named after ProfileKey.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(MarketApp.UserRoot, "WebView2-" + MarketApp.ProfileKey));
            await view.EnsureCoreWebView2Async(environment);
            CoreWebView2 core = view.CoreWebView2;
            core.Settings.IsWebMessageEnabled = true;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            // As on the entry page: the market folder is served under this host name, and every
            // other request and navigation is rejected.
            core.SetVirtualHostNameToFolderMapping(HostName, MarketApp.MarketRoot, CoreWebView2HostResourceAccessKind.DenyCors);
            // The "*" filter with All routes every request, including subresources, through the
            // handler below.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += delegate(object sender, CoreWebView2WebResourceRequestedEventArgs e)
            {
                Uri resource;
                // Only https requests to HostName get no Response set, so the folder mapping
                // serves them. An http request to the same host, or any request to another host,
                // is answered with a 403 instead.
                if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out resource) || resource.Scheme != "https" || resource.Host != HostName)
                    e.Response = environment.CreateWebResourceResponse(null, 403, "Local market resources only", "Content-Type: text/plain");
            };
            core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e)
            {
                Uri target;
                // Cancels every navigation that leaves https on HostName, including a link the
                // page follows.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target) || target.Scheme != "https" || target.Host != HostName)
                    e.Cancel = true;
            };
            // Marking the request handled without supplying a window suppresses pop-ups. Downloads
            // are cancelled and every permission prompt is denied.
            core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
            core.DownloadStarting += delegate(object sender, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
            core.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
            core.WebMessageReceived += delegate(object sender, CoreWebView2WebMessageReceivedEventArgs e)
            {
                // Messages from any other origin, or longer than 4092 characters, are dropped
                // silently before parsing.
                if (!e.Source.StartsWith("https://" + HostName + "/", StringComparison.OrdinalIgnoreCase) || e.WebMessageAsJson.Length > 4092) return;
                try
                {
                    Dictionary<string, object> message = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                    // A message without "type" throws KeyNotFoundException, and the catch below
                    // logs only the exception's type name.
                    string type = Convert.ToString(message["type"]);
                    if (type == "ready") SendState();
                    else if (type == "close")
                    {
                        // Closing only hides the market; the game gets the focus back.
                        Hide();
                        if (gameWindow != IntPtr.Zero) MarketApp.SetForegroundWindow(gameWindow);
                    }
                    else if (type == "drag")
                    {
                        // The page asks the window to move (HTCAPTION, 2) or to resize from an edge
                        // (HTLEFT..HTBOTTOMRIGHT, 10..17) as if the non-client area were pressed.
                        int hit = message.ContainsKey("edge") ? Convert.ToInt32(message["edge"]) : 2;
                        // Any other edge value returns without doing anything, so the page cannot
                        // send an arbitrary hit-test code.
                        if (hit != 2 && (hit < 10 || hit > 17)) return;
                        MarketApp.ReleaseCapture();
                        // The browser holds mouse capture from the click, so it is released first.
                        // Posting 0xA1 (WM_NCLBUTTONDOWN) with the hit code then makes Windows run
                        // its own move or size loop.
                        MarketApp.SendMessage(Handle, 0xA1, new IntPtr(hit), IntPtr.Zero);
                    }
                }
                catch (Exception exception)
                {
                    MarketApp.Log("market message rejected: " + exception.GetType().Name);
                }
            };
            core.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs e)
            {
                if (!e.IsSuccess)
                {
                    // On failure the loading label stays in front with the update message, and no
                    // state is sent.
                    loading.Text = "마켓 화면을 불러오지 못했습니다.\n클라이언트를 업데이트해 주세요.";
                    return;
                }
                loading.Hide();
                view.Focus();
                SendState();
                // Capture mode writes the PNG once the page has settled, then quits.
                if (MarketApp.PreviewCapture != null)
                {
                    // The fixed 1.5 s pause is the only wait for the page to finish rendering.
                    await Task.Delay(1500);
                    Directory.CreateDirectory(Path.GetDirectoryName(MarketApp.PreviewCapture));
                    using (FileStream stream = File.Create(MarketApp.PreviewCapture))
                    {
                        await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
                    }
                    MarketApp.Log("preview captured; " + MarketApp.PreviewCapture);
                    // Closing after the capture ends the preview run.
                    Close();
                }
            };
            // After a browser process failure the label is shown again over the dead view. Nothing
            // reloads the page.
            core.ProcessFailed += delegate { loading.Text = "마켓 화면을 다시 열어 주세요."; loading.Show(); };
            // The preview query flag is added only when there is no game process.
            core.Navigate("https://" + HostName + "/index.html" + (game == null ? "?preview=1" : ""));
        }
        catch (Exception exception)
        {
            MarketApp.Log("browser failed: " + exception.GetType().Name);
            loading.Text = "마켓 화면을 시작하지 못했습니다.\nWebView2 Runtime과 파일을 확인해 주세요.";
        }
    }
}
