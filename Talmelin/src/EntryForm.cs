/*
 * Launches a native game client with a one-time gate token and keeps a borderless WebView2 overlay
 * owned by and centered over the game window. It relays login, signup and logout messages between
 * the local entry page and the server transport. After launch, a 250 ms timer drives the
 * lifecycle: it polls show signals, game exit and minimize state, and schedules security scans and
 * heartbeats while a user is signed in. The shared flags busy, loggingOut and guardBusy keep these
 * async paths from overlapping. Logout and expired gates close the current game and relaunch a
 * fresh one. A fixture-driven verification mode fills the form itself, checks the outcome and
 * writes a JSON report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

internal sealed class EntryForm : Form
{
    /// <summary>
    /// Renders the local entry page. Messages reach the page through Post only once CoreWebView2
    /// exists.
    /// </summary>
    private readonly WebView2 view;
    /// <summary>
    /// Full-window label that covers the view until navigation succeeds. It is reused for map-check
    /// progress and for error text.
    /// </summary>
    private readonly Label loading;
    /// <summary>
    /// Named signal supplied by the caller. Tick polls it with a zero timeout and brings the
    /// session screen forward when it is set.
    /// </summary>
    private readonly EventWaitHandle showSignal;
    /// <summary>
    /// Auto-reset event whose name includes the game process id. It is recreated on every launch,
    /// so each set shows the session once.
    /// </summary>
    private EventWaitHandle gameSignal;
    private readonly Timer lifecycle;
    private readonly NotifyIcon tray;
    private Process game;
    private IntPtr gameWindow;
    /// <summary>
    /// Fresh token placed on the client command line at launch and sent with login. It is cleared
    /// after a successful login, so one gate serves one handoff.
    /// </summary>
    private string gate;
    private string username;
    /// <summary>
    /// Non-null while a server session exists that still needs revoking. Authenticate only accepts
    /// it as 32 lowercase hex digits.
    /// </summary>
    private string logoutToken;
    /// <summary>
    /// Set while a login, logout or close is in flight. Authenticate, Logout, FormClosing and the
    /// guard schedule in Tick all refuse to start new work while it is true.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Marks a deliberate game shutdown, so Tick does not handle the exit as an unexpected one and
    /// GuardPeriodic stops acting.
    /// </summary>
    private bool loggingOut;
    /// <summary>
    /// FormClosing cancels every close outside preview until this is set.
    /// </summary>
    private bool allowClose;
    private bool gameStarted;
    /// <summary>
    /// Remembers that the overlay was hidden because the game was minimized, so Tick re-shows it
    /// when the game is restored.
    /// </summary>
    private bool resumeOnRestore;
    private bool verifiedAttempt;
    /// <summary>
    /// Set by FinishVerification; Tick consumes it once to run the scripted logout cycle.
    /// </summary>
    private bool verificationCyclePending;
    private bool verificationCycleRunning;
    /// <summary>
    /// Collected verification results, serialized as the JSON report by FinishVerification and
    /// again by Logout.
    /// </summary>
    private readonly Dictionary<string, object> verification = new Dictionary<string, object>();
    private DateTime launchAt;
    /// <summary>
    /// UTC deadlines for the next full scan and the next report. Tick compares both against the
    /// current time on every tick.
    /// </summary>
    private DateTime guardNextScan;
    private DateTime guardNextReport;
    private bool guardBusy;
    private bool guardFetched;
    /// <summary>
    /// Rule keys already sent to the server, so in-game reports only carry hits not reported
    /// before.
    /// </summary>
    private readonly HashSet<string> guardReported = new HashSet<string>();
    /// <summary>
    /// Limits the map resource check to once per form, even across relaunches.
    /// </summary>
    private bool mapsChecked;

    internal EntryForm(EventWaitHandle signal)
    {
        showSignal = signal;
        Text = "zennoto · 서버 입장";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        BackColor = Color.FromArgb(14, 20, 30);
        MinimumSize = new Size(640, 450);
        // Starts at the preview size; Fit resizes the form to the game window once one exists.
        Bounds = new Rectangle(100, 100, EntryApp.PreviewSize.Width, EntryApp.PreviewSize.Height);
        view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
        loading = new Label
        {
            Dock = DockStyle.Fill,
            Text = "TALMELIN\n게임을 준비하고 있습니다.",
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.White,
            Font = new Font("맑은 고딕", 15F)
        };
        Controls.Add(view);
        Controls.Add(loading);
        tray = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "zennoto 계정",
            Visible = false
        };
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("계정 관리", null, delegate { ShowSession(); });
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += delegate { ShowSession(); };
        // The handler is async, so ticks keep firing while an earlier Tick is still awaiting. Tick
        // relies on the busy, guardBusy and loggingOut flags rather than on timer exclusivity.
        lifecycle = new Timer { Interval = 250 };
        lifecycle.Tick += async delegate
        {
            await Tick();
        };
        Shown += async delegate
        {
            // Preview mode skips the game launch entirely and only shows the page.
            if (!EntryApp.Preview)
            {
                // The form stays hidden during launch, so it appears only after it is owned by and
                // fitted to the game window.
                Hide();
                try
                {
                    await LaunchGame();
                }
                catch (GuardBlockedException guard)
                {
                    EntryApp.Log("game start refused by security check");
                    MessageBox.Show(
                        guard.Message,
                        "zennoto 보안 검사",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    allowClose = true;
                    Close();
                    return;
                }
                catch (Exception exception)
                {
                    EntryApp.Log("game launch failed: " + exception.GetType().Name);
                    MessageBox.Show("게임을 시작하지 못했습니다. 클라이언트 파일을 확인해 주세요.", "zennoto");
                    allowClose = true;
                    Close();
                    return;
                }
                Show();
                Activate();
            }
            // The timer starts before browser setup, so game monitoring runs even if WebView2
            // fails to initialize.
            lifecycle.Start();
            await InitializeBrowser();
        };
        // The handler is async, so e.Cancel is set before any await; a value set later would come
        // too late to stop the close.
        FormClosing += async delegate(object sender, FormClosingEventArgs e)
        {
            if (allowClose || EntryApp.Preview)
            {
                return;
            }
            e.Cancel = true;
            // With a signed-in user, closing only hides the overlay. Without one, the game is
            // asked to close first, and the form closes only once the game has exited.
            if (username != null)
            {
                Hide();
            }
            else if (!busy)
            {
                busy = true;
                bool ok = await CloseOwnGame();
                busy = false;
                if (ok)
                {
                    allowClose = true;
                    Close();
                }
            }
        };
        FormClosed += delegate
        {
            lifecycle.Stop();
            lifecycle.Dispose();
            tray.Dispose();
            if (gameSignal != null) gameSignal.Dispose();
            if (game != null) game.Dispose();
        };
    }

    /// <summary>
    /// Guard rules are fetched once per form. The scan runs with no game process. A scan failure
    /// lets the launch continue. Blocking hits are reported without a session token, and the launch
    /// is aborted with GuardBlockedException.
    /// </summary>
    private async Task GuardBeforeLaunch()
    {
        if (EntryApp.Preview) return;
        if (!guardFetched)
        {
            guardFetched = true;
            await Task.Run(delegate { return Guard.Fetch(); });
        }
        if (!Guard.Enabled) return;
        List<GuardHit> hits;
        try
        {
            hits = await Task.Run(delegate { return Guard.Scan(null); });
        }
        catch (Exception exception)
        {
            EntryApp.Log("guard scan failed: " + exception.GetType().Name);
            return;
        }
        List<GuardHit> blocking = Guard.Blocking(hits);
        if (blocking.Count == 0) return;
        await Task.Run(delegate { return Guard.Report("before_start", hits, null); });
        throw new GuardBlockedException(Guard.Message("before_start", blocking, null));
    }

    /// <summary>
    /// Returns false after a guard refusal, once the warning has been shown and the form closed.
    /// Other launch exceptions propagate to the caller.
    /// </summary>
    private async Task<bool> Relaunch()
    {
        try
        {
            await LaunchGame();
            return true;
        }
        catch (GuardBlockedException guard)
        {
            EntryApp.Log("game restart refused by security check");
            Hide();
            MessageBox.Show(
                guard.Message,
                "zennoto 보안 검사",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            allowClose = true;
            Close();
            return false;
        }
    }

    /// <summary>
    /// Closes the game without giving up. It first asks politely and waits 12 × 250 ms = 3 s, then
    /// kills the process and waits up to 20 × 250 ms = 5 s. Any exception while checking HasExited
    /// ends the wait.
    /// </summary>
    private async Task CloseOwnGameNow()
    {
        if (game == null) return;
        try
        {
            if (game.HasExited) return;
            game.CloseMainWindow();
        }
        catch { }
        for (int i = 0; i < 12; i++)
        {
            await Task.Delay(250);
            try { if (game.HasExited) return; } catch { return; }
        }
        try
        {
            if (!game.HasExited)
            {
                EntryApp.Log("security check closing own game; pid=" + game.Id);
                game.Kill();
            }
        }
        catch (Exception exception)
        {
            EntryApp.Log("own game close failed: " + exception.GetType().Name);
        }
        for (int i = 0; i < 20; i++)
        {
            await Task.Delay(250);
            try { if (game.HasExited) return; } catch { return; }
        }
    }

    /// <summary>
    /// Setting loggingOut and busy first stops Tick and the guard schedule from acting while the
    /// game is torn down. The finally block closes the form even if revocation or the message box
    /// throws.
    /// </summary>
    private async Task GuardShutdown(string message)
    {
        loggingOut = true;
        busy = true;
        try
        {
            await CloseOwnGameNow();
            gameStarted = false;
            if (logoutToken != null)
            {
                await Revoke();
            }
            Hide();
            // Index -8 is the Win32 owner slot; clearing it detaches the form from the game window
            // before the warning is shown.
            EntryApp.SetWindowLong(Handle, -8, 0);
            MessageBox.Show(
                message,
                "zennoto 보안 검사",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        finally
        {
            allowClose = true;
            Close();
        }
    }

    private async Task GuardPeriodic()
    {
        // The next scan is scheduled before anything else, so a failed or skipped scan still waits
        // a full interval.
        guardNextScan = DateTime.UtcNow.AddSeconds(Guard.ScanSeconds);
        if (!Guard.Enabled) return;
        List<GuardHit> hits;
        try
        {
            hits = await Task.Run(delegate { return Guard.Scan(game); });
        }
        catch (Exception exception)
        {
            EntryApp.Log("guard scan failed: " + exception.GetType().Name);
            return;
        }
        // The token is captured after the scan, and the state is rechecked, because a logout may
        // have started while the scan was awaiting.
        string token = logoutToken;
        if (loggingOut || username == null || token == null) return;
        List<GuardHit> blocking = Guard.Blocking(hits);
        if (blocking.Count > 0)
        {
            EntryApp.Log("security check detected blocked program during game");
            // The full hit list is reported before the forced shutdown, not just the blocking
            // hits.
            await Task.Run(delegate { return Guard.Report("in_game", hits, token); });
            await GuardShutdown(Guard.Message("in_game", blocking, null));
            return;
        }
        List<GuardHit> fresh = hits.Where(delegate(GuardHit h) { return !guardReported.Contains(h.Rule.Key); }).ToList();
        if (fresh.Count == 0) return;
        // Keys are marked before sending, so a failed report does not resend those hits on the
        // next scan.
        foreach (GuardHit hit in fresh) guardReported.Add(hit.Rule.Key);
        bool done = await Task.Run(delegate { return Guard.Report("in_game", fresh, token); });
        // Only a successful report pushes the heartbeat deadline back.
        if (done) guardNextReport = DateTime.UtcNow.AddSeconds(Guard.ReportSeconds);
    }

    private async Task GuardHeartbeat()
    {
        string token = logoutToken;
        if (token == null) return;
        bool ok = await Task.Run(delegate { return Guard.Report("heartbeat", new List<GuardHit>(), token); });
        // A failed heartbeat is retried after 30 s instead of the full report interval.
        guardNextReport = DateTime.UtcNow.AddSeconds(ok ? Guard.ReportSeconds : 30);
    }

    private async Task LaunchGame()
    {
        await GuardBeforeLaunch();
        await CheckMapResources();
        gate = EntryApp.Token();
        ProcessStartInfo start = new ProcessStartInfo(EntryApp.Client);
        start.WorkingDirectory = EntryApp.Root;
        start.UseShellExecute = false;
        // The literal marker is followed by the gate token. The caller has already replaced the
        // gate, so the client and the later login share the same value.
        start.Arguments = "/MGAME LOCAL " + EntryApp.Host + " " + EntryApp.Port + " __TALMELIN_GATE__ " + gate + " 0 0 0";
        game = Process.Start(start);
        gameStarted = true;
        launchAt = DateTime.UtcNow;
        gameWindow = IntPtr.Zero;
        // Polls up to 180 × 250 ms = 45 s for a main window. It throws if the client exits first,
        // or if no window appears by then.
        for (int i = 0; i < 180; i++)
        {
            await Task.Delay(250);
            game.Refresh();
            if (game.HasExited) throw new InvalidOperationException("Game closed before login");
            gameWindow = game.MainWindowHandle;
            if (gameWindow != IntPtr.Zero) break;
        }
        if (gameWindow == IntPtr.Zero) throw new GameWindowTimeoutException();
        // Makes the game window the owner of the form, so the overlay stays above it and is what
        // BeginVerification checks as owned_by_game.
        EntryApp.SetWindowLong(Handle, -8, gameWindow.ToInt32());
        if (gameSignal != null) gameSignal.Dispose();
        // One signal per game process, so a relaunched client gets its own show event.
        gameSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\SyleRaShow-" + EntryApp.Key + "-" + game.Id);
        Fit();
        EntryApp.Log("native game window ready; pid=" + game.Id);
        tray.Visible = true;
    }

    private async Task CheckMapResources()
    {
        if (mapsChecked || EntryApp.Preview) return;
        mapsChecked = true;
        MapResourceCheck.Report report = null;
        // Two slots, for done and total. The callback writes them on a pool thread and the UI
        // timer reads them, hence the Volatile accesses.
        int[] progress = new int[2];
        Rectangle oldBounds = Bounds;
        string oldText = loading.Text;
        bool visible = false;
        Timer progressTimer = null;
        try
        {
            Task<MapResourceCheck.Report> result = Task.Run(delegate
            {
                try
                {
                    return MapResourceCheck.Run(
                        EntryApp.Root,
                        delegate(int done, int total)
                        {
                            Volatile.Write(ref progress[0], done);
                            Volatile.Write(ref progress[1], total);
                        });
                }
                catch (Exception exception)
                {
                    EntryApp.Log("map resource check skipped: " + exception.GetType().Name);
                    // Any exception inside the check becomes a null report, which the code after
                    // the finally block treats as nothing to report.
                    return null;
                }
            });
            // Progress UI appears only if the check is still running after 500 ms. Fast checks
            // never flash a window.
            if (await Task.WhenAny(result, Task.Delay(500)) != result)
            {
                try
                {
                    Rectangle work = Screen.PrimaryScreen.WorkingArea;
                    // Centers a minimum-size panel in the primary working area. For a 1920×1040
                    // area, x = (1920 − 640) / 2 = 640 and y = (1040 − 450) / 2 = 295.
                    Bounds = new Rectangle(
                        work.X + Math.Max(0, (work.Width - MinimumSize.Width) / 2),
                        work.Y + Math.Max(0, (work.Height - MinimumSize.Height) / 2),
                        MinimumSize.Width,
                        MinimumSize.Height);
                    loading.Text = MapResourceCheck.ProgressText(Volatile.Read(ref progress[0]), Volatile.Read(ref progress[1]));
                    loading.Show();
                    loading.BringToFront();
                    Show();
                    visible = true;
                    progressTimer = new Timer { Interval = 150 };
                    progressTimer.Tick += delegate
                    {
                        try { loading.Text = MapResourceCheck.ProgressText(Volatile.Read(ref progress[0]), Volatile.Read(ref progress[1])); }
                        catch { }
                    };
                    progressTimer.Start();
                }
                catch (Exception exception)
                {
                    EntryApp.Log("map resource progress unavailable: " + exception.GetType().Name);
                }
            }
            report = await result;
        }
        catch (Exception exception)
        {
            EntryApp.Log("map resource check skipped: " + exception.GetType().Name);
        }
        finally
        {
            // Restoring the bounds, text and view order here returns the form to its hidden
            // pre-launch state, so LaunchGame's Fit and the later Show start from the original
            // layout.
            try
            {
                if (progressTimer != null)
                {
                    progressTimer.Stop();
                    progressTimer.Dispose();
                }
                if (visible)
                {
                    Hide();
                    Bounds = oldBounds;
                    loading.Text = oldText;
                    view.BringToFront();
                }
            }
            catch (Exception exception)
            {
                EntryApp.Log("map resource progress restore failed: " + exception.GetType().Name);
            }
        }
        if (report == null) return;
        if (!report.Enabled)
        {
            if (report.Skipped != null) EntryApp.Log("map resource check skipped: " + report.Skipped);
            return;
        }
        try
        {
            EntryApp.Log(MapResourceCheck.Summary(report));
            // Damaged or missing map files only produce a warning; the launch continues
            // regardless.
            if (report.Problems > 0)
            {
                // Logs at most 20 names, damaged files first and then missing ones.
                EntryApp.Log("map resources damaged: " + string.Join(",", report.Damaged.Concat(report.Missing).Take(20)));
                MessageBox.Show(MapResourceCheck.Notice(report), "zennoto 지도 파일 확인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception exception)
        {
            EntryApp.Log("map resource notice failed: " + exception.GetType().Name);
        }
    }

    private void Fit()
    {
        if (gameWindow == IntPtr.Zero) return;
        EntryApp.RECT rect;
        EntryApp.POINT origin = new EntryApp.POINT();
        if (!EntryApp.GetClientRect(gameWindow, out rect) || !EntryApp.ClientToScreen(gameWindow, ref origin)) return;
        // Skips a client area under 200 pixels in either dimension, such as one reported while the
        // game is minimized.
        if (rect.Right < 200 || rect.Bottom < 200) return;
        Rectangle work = Screen.FromHandle(gameWindow).WorkingArea;
        Rectangle visible = Rectangle.Intersect(new Rectangle(origin.X, origin.Y, rect.Right, rect.Bottom), work);
        // Sizes the overlay to the visible game area minus 24, clamped to 640–1240 by 450–860,
        // then centers it. For a visible area of 1600×900: width = min(1240, 1576) = 1240, height
        // = min(860, 876) = 860, x offset = 180, y offset = 20. If the visible area is narrower
        // than 640, the offset goes negative and the overlay extends past it.
        int width = Math.Min(1240, Math.Max(640, visible.Width - 24));
        int height = Math.Min(860, Math.Max(450, visible.Height - 24));
        Bounds = new Rectangle(
            visible.X + (visible.Width - width) / 2,
            visible.Y + (visible.Height - height) / 2,
            width,
            height);
    }

    private async Task Tick()
    {
        // A pending logout verification runs on its own tick, and only when no other flow is
        // active.
        if (verificationCyclePending && !busy && !loggingOut)
        {
            verificationCyclePending = false;
            await VerifySessionLogout();
            return;
        }
        if (showSignal.WaitOne(0) || (gameSignal != null && gameSignal.WaitOne(0))) ShowSession();
        if (!gameStarted || loggingOut) return;
        bool exited;
        try
        {
            // HasExited can throw once the process handle is unusable; that is treated as an exit.
            exited = game.HasExited;
        }
        catch
        {
            exited = true;
        }
        if (exited)
        {
            gameStarted = false;
            Hide();
            // Without a token there is nothing to revoke. If revocation fails, the form stays open
            // so the user can retry logout; otherwise the whole form closes.
            bool revoked = logoutToken == null || await Revoke();
            if (!revoked)
            {
                gameWindow = IntPtr.Zero;
                EntryApp.SetWindowLong(Handle, -8, 0);
                Show();
                Activate();
                SendState();
                Post(new { type = "auth-session", username = username, authenticated = false, message = "게임은 종료되었습니다. 로그아웃을 눌러 서버 연결을 다시 확인해 주세요." });
                return;
            }
            allowClose = true;
            Close();
            return;
        }
        // Hides the overlay while the game is minimized and brings it back on restore. Otherwise a
        // visible overlay is refitted on every tick, so it follows the game window as it moves.
        if (EntryApp.IsIconic(gameWindow))
        {
            if (Visible)
            {
                resumeOnRestore = true;
                Hide();
            }
        }
        else if (resumeOnRestore)
        {
            resumeOnRestore = false;
            ShowSession();
        }
        else if (Visible) Fit();
        // Scans and heartbeats run only for a signed-in user with no other work in progress. A due
        // scan wins over a due heartbeat.
        if (username != null && !busy && !guardBusy)
        {
            DateTime now = DateTime.UtcNow;
            if (now >= guardNextScan || now >= guardNextReport)
            {
                guardBusy = true;
                try
                {
                    if (now >= guardNextScan) await GuardPeriodic();
                    else await GuardHeartbeat();
                }
                finally { guardBusy = false; }
            }
        }
    }

    private void ShowSession()
    {
        // Outside preview, nothing is shown when there is neither a running game nor an unrevoked
        // session.
        if (!EntryApp.Preview && (game == null || game.HasExited) && logoutToken == null) return;
        if (gameWindow != IntPtr.Zero && EntryApp.IsIconic(gameWindow))
            EntryApp.ShowWindow(gameWindow, 9);
        Fit();
        Show();
        Activate();
        EntryApp.SetForegroundWindow(Handle);
        SendState();
    }

    private void Post(object message)
    {
        // Messages sent before WebView2 finishes initializing are dropped; the page's "ready"
        // message triggers SendState to catch up.
        if (view.CoreWebView2 != null) view.CoreWebView2.PostWebMessageAsJson(EntryApp.Json.Serialize(message));
    }

    private void SendState()
    {
        // These limits match the regular expressions that Authenticate enforces: a 3–32 character
        // username and an 8–32 character password.
        Post(new
        {
            type = "auth-config",
            usernameMin = 3,
            usernameMax = 32,
            passwordMin = 8,
            passwordMax = 32,
            sessionEnabled = true,
            serverName = "zennoto",
            previewMode = EntryApp.Preview
        });
        if (username != null)
        {
            // The session is reported as authenticated only while the game process is still
            // running.
            Post(new { type = "auth-session", username = username, authenticated = game != null && !game.HasExited });
        }
    }

    private async Task InitializeBrowser()
    {
        try
        {
            Directory.CreateDirectory(EntryApp.UserRoot);
            // The profile folder is keyed by EntryApp.Key and gets a separate suffix in
            // verification mode, so fixture runs do not share browser state with normal use.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(EntryApp.UserRoot, "WebView2-" + EntryApp.Key + (EntryApp.VerifyFixture != null ? "-verify" : "")));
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
            // Serves the assets folder under a virtual https host. The filters below let the page
            // load only from that host.
            core.SetVirtualHostNameToFolderMapping("sylera.local", EntryApp.Assets, CoreWebView2HostResourceAccessKind.DenyCors);
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += delegate(object sender, CoreWebView2WebResourceRequestedEventArgs e)
            {
                Uri resource;
                // Any request that is not https on the virtual host gets a 403 response instead of
                // reaching the network.
                if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out resource)
                    || resource.Scheme != "https"
                    || resource.Host != "sylera.local")
                    e.Response = environment.CreateWebResourceResponse(null, 403, "Local entry resources only", "Content-Type: text/plain");
            };
            core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e)
            {
                Uri target;
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target)
                    || target.Scheme != "https"
                    || target.Host != "sylera.local")
                    e.Cancel = true;
            };
            // Popups, downloads and permission prompts are all refused outright.
            core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
            core.DownloadStarting += delegate(object sender, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
            core.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
            core.WebMessageReceived += async delegate(object sender, CoreWebView2WebMessageReceivedEventArgs e)
            {
                // Only messages from the virtual host origin of at most 4092 characters are
                // handled. Parse errors, including a missing type, are logged by exception type
                // only.
                if (!e.Source.StartsWith("https://sylera.local/", StringComparison.OrdinalIgnoreCase)
                    || e.WebMessageAsJson.Length > 4092) return;
                try
                {
                    Dictionary<string, object> message = EntryApp.Json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                    string type = Convert.ToString(message["type"]);
                    if (type == "ready")
                    {
                        SendState();
                    }
                    else if (type == "close")
                    {
                        // With a session, close returns focus to the game. Without one, Close runs
                        // through FormClosing, which closes the game first.
                        if (username != null)
                        {
                            Hide();
                            EntryApp.SetForegroundWindow(gameWindow);
                        }
                        else Close();
                    }
                    else if (type == "login" || type == "signup")
                    {
                        await Authenticate(message, type);
                    }
                    else if (type == "logout")
                    {
                        await Logout(message);
                    }
                }
                catch (Exception exception)
                {
                    EntryApp.Log("entry message rejected: " + exception.GetType().Name);
                }
            };
            core.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs e)
            {
                if (!e.IsSuccess)
                {
                    loading.Text = "입장 화면을 불러오지 못했습니다.\n클라이언트를 업데이트해 주세요.";
                    return;
                }
                loading.Hide();
                view.Focus();
                SendState();
                // Preview states either switch the page to its signup tab or show a fake signed-in
                // session.
                if (EntryApp.Preview && EntryApp.PreviewState == "signup")
                {
                    await core.ExecuteScriptAsync("document.getElementById('tab-signup').click()");
                }
                if (EntryApp.Preview && EntryApp.PreviewState == "session")
                {
                    Post(new { type = "auth-session", username = "Talmelin", authenticated = true });
                }
                // Capture mode waits 1.5 s for rendering, writes a PNG plus a JSON layout dump
                // beside it, and then exits.
                if (EntryApp.Capture != null)
                {
                    await Task.Delay(1500);
                    string output = Path.GetFullPath(EntryApp.Capture);
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                    using (FileStream stream = File.Create(output))
                    {
                        await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
                    }
                    string diagnostic = await core.ExecuteScriptAsync("JSON.stringify({" +
                        "width:innerWidth,height:innerHeight,scrollWidth:document.documentElement.scrollWidth" +
                        ",scrollHeight:document.documentElement.scrollHeight,text:document.body.innerText})");
                    File.WriteAllText(output + ".json", diagnostic);
                    allowClose = true;
                    Close();
                }
                else if (EntryApp.VerifyFixture != null && !verifiedAttempt)
                {
                    await BeginVerification();
                }
            };
            core.ProcessFailed += delegate { loading.Text = "입장 화면을 다시 열어 주세요."; loading.Show(); };
            core.Navigate("https://sylera.local/index.html" + (EntryApp.Preview ? "?preview=1" : ""));
        }
        catch (Exception exception)
        {
            EntryApp.Log("browser failed: " + exception.GetType().Name);
            // A missing WebView2 runtime gets its own message and help window; other failures only
            // change the label text.
            if (EntryWebViewRuntime.IsMissing(exception))
            {
                loading.Text = "접속기 화면에 필요한 마이크로소프트 WebView2 구성 요소가 없습니다. 설치 후 다시 실행해 주세요.";
                EntryWebViewRuntime.Show(this);
            }
            else
                loading.Text = "입장 화면을 시작하지 못했습니다.\nWebView2 Runtime과 파일을 확인해 주세요.";
        }
    }

    private void Result(string id, string action, bool ok, string code, string message, int retryAfter = 0)
    {
        // retryAfter is clamped to 0–3600 seconds, so 7200 becomes 3600 and −5 becomes 0.
        Post(new { type = "auth-result", requestId = id, action = action, ok = ok, code = code, message = message, retryAfter = Math.Max(0, Math.Min(3600, retryAfter)) });
    }

    private async Task Authenticate(Dictionary<string, object> message, string action)
    {
        string id = Convert.ToString(message.ContainsKey("requestId") ? message["requestId"] : null);
        // A malformed request id is dropped without reply, because there is no id the page could
        // match an answer to.
        if (!Regex.IsMatch(id ?? "", @"\A[A-Za-z0-9_-]{1,64}\z")) return;
        if (EntryApp.Preview || busy || username != null)
        {
            Result(id, action, false, "unavailable", "현재 로그인 요청을 처리할 수 없습니다.");
            return;
        }
        string name = Convert.ToString(message.ContainsKey("username") ? message["username"] : null);
        string password = Convert.ToString(message.ContainsKey("password") ? message["password"] : null);
        // The password is removed from the incoming message as soon as it has been copied out.
        message.Remove("password");
        // The password must be 8–32 printable ASCII characters from '!' to '~', which excludes
        // spaces, and must contain no double quote.
        if (!Regex.IsMatch(name ?? "", @"\A[A-Za-z0-9_]{3,32}\z")
            || !Regex.IsMatch(password ?? "", @"\A[!-~]{8,32}\z")
            || password.Contains("\""))
        {
            Result(id, action, false, "invalid_input", "아이디와 비밀번호 형식을 확인해 주세요.");
            return;
        }
        busy = true;
        bool verificationFailed = false;
        List<GuardHit> localHits = new List<GuardHit>();
        // Scan results travel with the login. A scan failure just sends an empty hit list.
        if (Guard.Enabled)
        {
            try
            {
                localHits = await Task.Run(delegate { return Guard.Scan(game); });
            }
            catch (Exception exception)
            {
                EntryApp.Log("guard scan failed: " + exception.GetType().Name);
            }
        }
        Dictionary<string, object> request = new Dictionary<string, object>
        {
            { "version", 1 },
            { "op", action },
            { "request_id", id },
            { "gate", gate },
            { "username", name },
            { "password", password },
            { "guard", Guard.LoginField(localHits) },
            { "channel", "v2" }
        };
        password = null;
        try
        {
            Dictionary<string, object> response = null;
            // Three counted attempts, repeated only while the server answers gate_pending, one
            // second apart. An invalid_input reply first drops the guard field, then the channel
            // field, and neither retry counts. For example, rejections of guard and then channel
            // followed by three gate_pending replies make five requests.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                response = await Task.Run(delegate { return EntryTransport.Request(request); });
                string code = Convert.ToString(response["code"]);
                if (code == "invalid_input" && request.ContainsKey("guard"))
                {
                    request.Remove("guard");
                    attempt--;
                    continue;
                }
                if (code == "invalid_input" && request.ContainsKey("channel"))
                {
                    request.Remove("channel");
                    attempt--;
                    continue;
                }
                if (code != "gate_pending") break;
                await Task.Delay(1000);
            }
            bool ok = (bool)response["ok"];
            if (ok)
            {
                string issuedUser = Convert.ToString(response["username"]);
                string issuedToken = Convert.ToString(response["logout_token"]);
                // The issued name and token are validated before being stored. A mismatch throws
                // into the catch below and is reported as a transport failure.
                if (!Regex.IsMatch(issuedUser ?? "", @"\A[A-Za-z0-9_]{3,32}\z")
                    || !Regex.IsMatch(issuedToken ?? "", @"\A[0-9a-f]{32}\z"))
                    throw new InvalidDataException();
                username = issuedUser;
                logoutToken = issuedToken;
                gate = null;
                Result(id, action, true, Convert.ToString(response["code"]), Convert.ToString(response["message"]));
                // Seeding the reported set with the login hits keeps in-game reports from
                // repeating what the login already sent.
                guardReported.Clear();
                foreach (GuardHit hit in localHits) guardReported.Add(hit.Rule.Key);
                guardNextScan = DateTime.UtcNow.AddSeconds(Guard.ScanSeconds);
                guardNextReport = DateTime.UtcNow.AddSeconds(Guard.ReportSeconds);
                EntryApp.Log("authentication handoff complete; native pid=" + game.Id);
                // The short pause lets the page show the success result before the overlay hides
                // and focus returns to the game.
                await Task.Delay(350);
                Hide();
                EntryApp.SetForegroundWindow(gameWindow);
                if (EntryApp.VerifyFixture != null) await FinishVerification(true, "authenticated");
            }
            else if (Convert.ToString(response["code"]) == "anticheat_blocked")
            {
                Result(id, action, false, "anticheat_blocked", Convert.ToString(response["message"]));
                await GuardShutdown(Guard.Message(
                    "login",
                    localHits.Where(delegate(GuardHit h) { return h.Rule.Action == "block"; }).ToList(),
                    Convert.ToString(response["message"])));
                return;
            }
            else if (Convert.ToString(response["code"]) == "expired_gate")
            {
                // Marks the close as deliberate, so Tick does not handle the game exit while the
                // old client is replaced by a relaunch with a new gate.
                loggingOut = true;
                try
                {
                    bool closed = await CloseOwnGame();
                    if (!closed)
                    {
                        Result(id, action, false, "close_cancelled", "게임 종료가 취소되었습니다. 게임을 종료한 뒤 다시 시작해 주세요.");
                        return;
                    }
                    gameStarted = false;
                    game.Dispose();
                    game = null;
                    gameWindow = IntPtr.Zero;
                    if (!await Relaunch()) return;
                    Post(new { type = "auth-reset", code = "expired_gate", message = "입장 화면을 다시 준비했습니다. 로그인해 주세요." });
                    ShowSession();
                }
                finally
                {
                    loggingOut = false;
                }
            }
            else
            {
                int retryAfter = 0;
                // A missing or unparsable retry_after leaves the value at 0.
                if (response.ContainsKey("retry_after")) int.TryParse(Convert.ToString(response["retry_after"]), out retryAfter);
                Result(id, action, false, Convert.ToString(response["code"]), Convert.ToString(response["message"]), retryAfter);
                if (EntryApp.VerifyFixture != null) await FinishVerification(false, Convert.ToString(response["code"]));
            }
        }
        catch (Exception exception)
        {
            string code = EntryTransport.FailureCode(exception);
            EntryApp.Log("authentication failed: " + code);
            Result(id, action, false, code, EntryTransport.FailureMessage(code));
            verificationFailed = EntryApp.VerifyFixture != null;
        }
        finally
        {
            request.Remove("password");
            busy = false;
        }
        // Runs after the finally block, so busy is already cleared when the failure is recorded.
        if (verificationFailed) await FinishVerification(false, "connection_failed");
    }

    /// <summary>
    /// Waits 1.2 s for layout, then records the game process, ownership (window query 4 returns the
    /// owner) and whether the overlay lies inside the game client area. It also saves a screenshot
    /// and DOM counts of the empty form, including filled password inputs.
    /// </summary>
    private async Task BeginVerification()
    {
        verifiedAttempt = true;
        await Task.Delay(1200);
        verification["game_pid_before"] = game.Id;
        verification["game_window_open"] = gameWindow != IntPtr.Zero;
        verification["owned_by_game"] = EntryApp.GetWindow(Handle, 4u) == gameWindow;
        EntryApp.POINT gameOrigin = new EntryApp.POINT();
        EntryApp.RECT gameRect;
        verification["inside_game"] = EntryApp.GetClientRect(gameWindow, out gameRect)
            && EntryApp.ClientToScreen(gameWindow, ref gameOrigin)
            && new Rectangle(gameOrigin.X, gameOrigin.Y, gameRect.Right, gameRect.Bottom).Contains(Bounds);
        verification["overlay_bounds"] = new { x = Left, y = Top, width = Width, height = Height };
        string output = Path.GetFullPath(EntryApp.VerifyReport);
        Directory.CreateDirectory(Path.GetDirectoryName(output));
        using (FileStream stream = File.Create(output + ".png"))
        {
            await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        }
        verification["empty_form_capture"] = output + ".png";
        verification["dom"] = await view.CoreWebView2.ExecuteScriptAsync(
            "JSON.stringify({width:innerWidth,height:innerHeight,scrollWidth:document.documentElement.scrollWidth"
            + ",scrollHeight:document.documentElement.scrollHeight,forms:document.forms.length,passwordValues"
            + ":Array.from(document.querySelectorAll('input[type=password]')).filter(x=>x.value).length})");
        Dictionary<string, object> fixture = EntryApp.Json.Deserialize<Dictionary<string, object>>(
            File.ReadAllText(EntryApp.VerifyFixture, Encoding.UTF8));
        var account = new { username = Convert.ToString(fixture["username"]), password = Convert.ToString(fixture["password"]) };
        // Credentials are injected as a serializer-built JSON literal. The submitted form then
        // goes through the normal web-message login path.
        await view.CoreWebView2.ExecuteScriptAsync(
            "(()=>{const v="
            + EntryApp.Json.Serialize(account)
            + ";document.getElementById('username').value=v.username;document.getElementById('password').value=v.password;document.getElementById('remember-id').checked=false;document.getElementById('auth-form').requestSubmit();})()");
        fixture.Clear();
    }

    private async Task FinishVerification(bool ok, string code)
    {
        verification["authentication_ok"] = ok;
        verification["result_code"] = code;
        verification["game_pid_after"] = game.Id;
        verification["same_game_process"] = Convert.ToInt32(verification["game_pid_before"]) == game.Id && !game.HasExited;
        bool accountReceived = false;
        if (ok)
        {
            // Polls the game up to 24 × 250 ms = 6 s, reading a 4-byte count and a 64-byte block
            // at fixed offsets from the main module base.
            for (int i = 0; i < 24; i++)
            {
                if (game.HasExited) break;
                byte[] count = new byte[4];
                byte[] account = new byte[64];
                IntPtr read;
                long baseAddress = game.MainModule.BaseAddress.ToInt64();
                if (EntryApp.ReadProcessMemory(game.Handle, new IntPtr(baseAddress + 10201900L), count, count.Length, out read)
                    && read.ToInt32() == count.Length && BitConverter.ToInt32(count, 0) > 0
                    && EntryApp.ReadProcessMemory(game.Handle, new IntPtr(baseAddress + 5896868L), account, account.Length, out read))
                {
                    // Compares the text up to the first NUL with the signed-in name, ignoring
                    // case, and then clears the buffer.
                    string current = Encoding.ASCII.GetString(account).Split('\0')[0];
                    accountReceived = string.Equals(current, username, StringComparison.OrdinalIgnoreCase);
                    Array.Clear(account, 0, account.Length);
                    if (accountReceived) break;
                }
                await Task.Delay(250);
            }
        }
        verification["native_account_received"] = accountReceived;
        File.WriteAllText(Path.GetFullPath(EntryApp.VerifyReport), EntryApp.Json.Serialize(verification), Encoding.UTF8);
        if (ok && accountReceived && EntryApp.VerifyLogout) verificationCyclePending = true;
        // Clearing the fixture path stops verification from starting again.
        EntryApp.VerifyFixture = null;
        EntryApp.Log("own game verification complete; success=" + (ok && accountReceived));
    }

    private async Task VerifySessionLogout()
    {
        verificationCycleRunning = true;
        ShowSession();
        await Task.Delay(600);
        // Records whether the logout button was usable, then clicks it, so the logout flows
        // through Logout, where verificationCycleRunning adds its results.
        string panel = await view.CoreWebView2.ExecuteScriptAsync("!document.getElementById('session-panel').hidden && !document.getElementById('logout').disabled");
        verification["session_panel_available"] = panel == "true";
        await view.CoreWebView2.ExecuteScriptAsync("document.getElementById('logout').click()");
    }

    private async Task<bool> Revoke()
    {
        string token = logoutToken;
        // A missing token counts as already revoked.
        if (token == null) return true;
        Dictionary<string, object> request = new Dictionary<string, object>
        {
            { "version", 1 },
            { "op", "logout" },
            { "request_id", EntryApp.Token() },
            { "logout_token", token }
        };
        try
        {
            Dictionary<string, object> response = await Task.Run(delegate { return EntryTransport.Request(request); });
            // On a refusal or an exception the token is kept, so a later Revoke can try again.
            if (!(bool)response["ok"])
                return false;
            logoutToken = null;
            return true;
        }
        catch (Exception exception)
        {
            EntryApp.Log("logout revocation failed: " + exception.GetType().Name);
            return false;
        }
        finally
        {
            request.Remove("logout_token");
        }
    }

    private async Task Logout(Dictionary<string, object> message)
    {
        string id = Convert.ToString(message.ContainsKey("requestId") ? message["requestId"] : null);
        // Invalid ids and requests made while busy, signed out or in preview are ignored without a
        // reply.
        if (!Regex.IsMatch(id ?? "", @"\A[A-Za-z0-9_-]{1,64}\z") || busy || username == null || EntryApp.Preview) return;
        busy = true;
        loggingOut = true;
        try
        {
            // Order matters: close the game, then revoke, then forget the user and relaunch. A
            // cancelled close keeps the session intact.
            bool closed = await CloseOwnGame();
            if (!closed)
            {
                Result(id, "logout", false, "close_cancelled", "게임 종료가 취소되었습니다. 계정은 계속 로그인되어 있습니다.");
                return;
            }
            gameStarted = false;
            bool revoked = await Revoke();
            // The game is already gone here, but the username is kept, so the page can offer
            // logout again.
            if (!revoked)
            {
                Result(id, "logout", false, "connection_failed", "게임은 종료되었습니다. 로그아웃 확인을 다시 시도해 주세요.");
                return;
            }
            username = null;
            game.Dispose();
            game = null;
            gameWindow = IntPtr.Zero;
            if (!await Relaunch()) return;
            Post(new { type = "auth-reset", code = "signed_out", message = "로그아웃했습니다. 다른 계정으로 입장할 수 있습니다." });
            ShowSession();
            // During the scripted verification cycle, records whether a new process replaced the
            // old one and whether the login form came back empty, then rewrites the report.
            if (verificationCycleRunning)
            {
                verification["logout_old_game_exited"] = true;
                verification["logout_revoked"] = logoutToken == null;
                verification["logout_new_game_pid"] = game.Id;
                verification["logout_new_process"] = game.Id != Convert.ToInt32(verification["game_pid_before"]);
                await Task.Delay(700);
                verification["login_form_after_logout"] = await view.CoreWebView2.ExecuteScriptAsync(
                    "!document.getElementById('auth-panel').hidden && document.getElementById('session-panel').hidden && !document.getElementById('password').value") == "true";
                File.WriteAllText(Path.GetFullPath(EntryApp.VerifyReport), EntryApp.Json.Serialize(verification), Encoding.UTF8);
                verificationCycleRunning = false;
                EntryApp.Log("own logout cycle verification complete");
            }
        }
        catch (Exception exception)
        {
            EntryApp.Log("logout cycle failed: " + exception.GetType().Name);
            Result(id, "logout", false, "server_unavailable", "새 입장을 준비하지 못했습니다. 접속기에서 다시 시작해 주세요.");
        }
        finally
        {
            busy = false;
            loggingOut = false;
        }
    }

    /// <summary>
    /// Requests a normal close and waits up to 60 × 250 ms = 15 s. It returns false if the game is
    /// still running, and never kills it. With no game, or one that has already exited, it returns
    /// true.
    /// </summary>
    private async Task<bool> CloseOwnGame()
    {
        if (game != null && !game.HasExited)
        {
            game.CloseMainWindow();
            for (int i = 0; i < 60; i++)
            {
                await Task.Delay(250);
                if (game.HasExited) return true;
            }
            return false;
        }
        return true;
    }
}
