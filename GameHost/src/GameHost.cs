/*
 * Starts a market window that runs beside a game client. Main reads the command-line switches,
 * checks that the bundled market page and the WebView2 runtime are present, and then either exits
 * early for packet validation or self-test, or shows a MarketForm. Outside preview mode it needs a
 * game process id, and it accepts that id only if the process runs from the host's own directory
 * under an allowed name. A named mutex keyed by a hash of the install path plus the game id or
 * "preview" keeps one instance per key; a second launch signals the first through a named event
 * and exits. Startup failures are appended to a log file under local application data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class PopupPlacement
{
    /// <summary>
    /// Clamps the requested size to the area minus a 32-pixel margin, but that cap never drops
    /// below 640x450. For example, an area 1000 wide with a requested width of 1200 gives min(1200,
    /// max(640, 968)) = 968 and an x offset of (1000-968)/2 = 16. If the area is narrower than 640,
    /// the width can still be 640, so the offset goes negative and the rectangle spills past the
    /// area.
    /// </summary>
    internal static Rectangle Center(Rectangle area, Size requested)
    {
        var width = Math.Min(requested.Width, Math.Max(640, area.Width - 32));
        var height = Math.Min(requested.Height, Math.Max(450, area.Height - 32));
        return new Rectangle(area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2, width, height);
    }
}

internal static class MarketCursorPolicy
{
    /// <summary>
    /// Returns false for every message except WM_SETCURSOR, so the caller can pass those on. For
    /// WM_SETCURSOR it always sets a cursor and reports the message as handled.
    /// </summary>
    internal static bool Handle(ref Message message, IntPtr marketWindow, Action<Cursor> setCursor)
    {
        const int WM_SETCURSOR = 0x20;
        const int HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
        if(message.Msg != WM_SETCURSOR) return false;
        // The hit-test code is in the low 16 bits of LParam; the cast to short keeps negative
        // codes negative.
        var hitTest = unchecked((short)(message.LParam.ToInt64() & 0xffff));
        switch(hitTest)
        {
            case HTLEFT: case HTRIGHT: setCursor(Cursors.SizeWE); break;
            case HTTOP: case HTBOTTOM: setCursor(Cursors.SizeNS); break;
            case HTTOPLEFT: case HTBOTTOMRIGHT: setCursor(Cursors.SizeNWSE); break;
            case HTTOPRIGHT: case HTBOTTOMLEFT: setCursor(Cursors.SizeNESW); break;
            // Every other hit-test code, such as the client area or the caption, gets the arrow
            // cursor.
            default: setCursor(Cursors.Default); break;
        }
        // The result is nonzero only when WParam names the market window itself; for child windows
        // it stays zero.
        message.Result = message.WParam == marketWindow ? new IntPtr(1) : IntPtr.Zero;
        return true;
    }
}

internal static class MarketApp
{
    internal static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Holds index.html, which Main requires before it starts.
    /// </summary>
    internal static readonly string MarketRoot = Path.Combine(Root, "market");
    internal static readonly string UserRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talmelin", "Market");

    /// <summary>
    /// Preview settings are set once by Main before the form is created; null, false or Size.Empty
    /// means the switch was absent.
    /// </summary>
    internal static string PreviewCapture;
    internal static Size PreviewSize;
    /// <summary>
    /// Holds the first 24 hex characters of the SHA-256 of the lower-cased base directory, so each
    /// install location gets its own key.
    /// </summary>
    internal static string ProfileKey;
    internal static string PreviewPacket;
    internal static string PreviewSection;
    internal static bool PreviewDetail;

    [DllImport("user32.dll")] internal static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll")] internal static extern bool GetClientRect(IntPtr window, out RECT rect);
    [DllImport("user32.dll")] internal static extern bool ClientToScreen(IntPtr window, ref POINT point);
    [DllImport("user32.dll")] internal static extern int SetWindowLong(IntPtr window, int index, int value);
    [DllImport("user32.dll")] internal static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")] internal static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] internal static extern bool ReleaseCapture();
    [DllImport("user32.dll")] internal static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

    [STAThread]
    public static int Main(string[] args)
    {
        // Packet validation counts as self-test, so its failures are only logged and no dialog is
        // shown.
        var validateIndex = Array.IndexOf(args, "--validate-packet");
        var selfTest = Array.IndexOf(args, "--self-test") >= 0 || validateIndex >= 0;
        var preview = Array.IndexOf(args, "--preview") >= 0;
        try
        {
            // Validation runs before the file and runtime checks; any read failure reaches the
            // catch and returns 1.
            if(validateIndex >= 0)
            {
                if(validateIndex + 1 >= args.Length) throw new ArgumentException("Packet path missing");
                var packet = MarketPacket.Read(args[validateIndex + 1]);
                Log("packet validated; nonce=" + packet.Nonce);
                return 0;
            }
            if(!File.Exists(Path.Combine(MarketRoot, "index.html"))) throw new FileNotFoundException("마켓 파일이 없습니다. 클라이언트를 업데이트해 주세요.");
            var runtime = CoreWebView2Environment.GetAvailableBrowserVersionString();
            // An empty version string is treated as a missing runtime.
            if(String.IsNullOrEmpty(runtime)) throw new InvalidOperationException("Microsoft Edge WebView2 Runtime이 필요합니다.");
            if(selfTest)
            {
                Log("self-test passed; runtime=" + runtime);
                return 0;
            }
            var packetIndex = Array.IndexOf(args, "--preview-packet");
            if(packetIndex >= 0)
            {
                // Each value switch takes the following argument as its value, and each is
                // rejected outside preview mode.
                if(!preview || packetIndex + 1 >= args.Length) throw new ArgumentException("Packet preview requires preview mode and an input path.");
                PreviewPacket = Path.GetFullPath(args[packetIndex + 1]);
            }
            var captureIndex = Array.IndexOf(args, "--capture-preview");
            if(captureIndex >= 0)
            {
                if(!preview || captureIndex + 1 >= args.Length) throw new ArgumentException("Capture requires preview mode and an output path.");
                PreviewCapture = Path.GetFullPath(args[captureIndex + 1]);
                var sizeIndex = Array.IndexOf(args, "--preview-size");
                // The size is optional, and it is silently ignored if the switch is the last
                // argument. For example, "1280x720" passes, while "600x450" fails because 600 <
                // 640.
                if(sizeIndex >= 0 && sizeIndex + 1 < args.Length)
                {
                    var parts = args[sizeIndex + 1].Split('x');
                    if(parts.Length != 2 || !Int32.TryParse(parts[0], out var width) || !Int32.TryParse(parts[1], out var height) || width < 640 || height < 450 || width > 2560 || height > 1440)
                        throw new ArgumentException("Invalid preview size.");
                    PreviewSize = new Size(width, height);
                }
            }
            var sectionIndex = Array.IndexOf(args, "--preview-section");
            if(sectionIndex >= 0)
            {
                // A section can only be chosen together with --capture-preview, because it needs
                // PreviewCapture to be set.
                if(!preview || PreviewCapture == null || sectionIndex + 1 >= args.Length) throw new ArgumentException("Section selection requires captured preview mode.");
                PreviewSection = args[sectionIndex + 1];
                var sections = new HashSet<string>{"catalog","growth","starter","story","repairs","crafting","quests","skills","equipment","sources","supplies","owned","effects","usability","conflicts","pets","weez","battles"};
                if(!sections.Contains(PreviewSection)) throw new ArgumentException("Unknown preview section.");
            }
            PreviewDetail = Array.IndexOf(args, "--preview-detail") >= 0;
            if(PreviewDetail && (!preview || PreviewCapture == null)) throw new ArgumentException("Detail selection requires captured preview mode.");
            Process gameProcess = null;
            if(!preview)
            {
                // Outside preview mode, a positive --game-pid value is required.
                var pidIndex = Array.IndexOf(args, "--game-pid");
                int pid;
                if(pidIndex < 0 || pidIndex + 1 >= args.Length || !Int32.TryParse(args[pidIndex + 1], out pid) || pid <= 0)
                    throw new InvalidOperationException("게임에서 F12 또는 선물의집 버튼으로 마켓을 열어 주세요.");
                gameProcess = ResolveGame(pid);
            }
            using(var profileHash = SHA256.Create())
                ProfileKey = BitConverter.ToString(profileHash.ComputeHash(Encoding.UTF8.GetBytes(Root.ToLowerInvariant()))).Replace("-", "").Substring(0, 24);
            // For example, pid 4321 gives "<ProfileKey>-4321", so each game process and the
            // preview get separate instances.
            var instanceKey = ProfileKey + "-" + (gameProcess == null ? "preview" : gameProcess.Id.ToString());
            bool owner;
            // The using declaration holds the mutex until Main returns. If owner is false, another
            // host with the same key already holds it.
            using var messageMutex = new Mutex(false, @"Local\JalsaRen-" + instanceKey, out owner);
            if(!owner)
            {
                // Tries up to 10 times, 50 ms apart, to open the show event, because the first
                // instance may own the mutex before it has created the event. Returns 0 whether or
                // not the signal got through.
                for(var attempt = 0; attempt < 10; attempt++)
                {
                    try
                    {
                        using(var existingEvent = EventWaitHandle.OpenExisting(@"Local\JalsaRenShow-" + instanceKey)) existingEvent.Set();
                        break;
                    }
                    catch(WaitHandleCannotBeOpenedException)
                    {
                        Thread.Sleep(50);
                    }
                }
                return 0;
            }
            // With AutoReset, each Set from a later launch releases a single wait; the event is
            // handed to MarketForm.
            using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\JalsaRenShow-" + instanceKey);
            // DPI awareness is declared before any window is created.
            SetProcessDPIAware();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using(var form = new MarketForm(gameProcess, showEvent, instanceKey)) Application.Run(form);
            return 0;
        }
        catch(Exception ex)
        {
            Log("startup failed: " + ex.GetType().Name + " " + ex.Message);
            // In self-test and validation modes no dialog is shown, so the process exits without
            // waiting on input.
            if(!selfTest)
                MessageBox.Show(ex.Message, "카오시아 마켓", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 1;
        }
    }

    /// <summary>
    /// Prefixes each entry with a sortable local timestamp and swallows every exception, so logging
    /// never makes its caller fail.
    /// </summary>
    internal static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(UserRoot);
            File.AppendAllText(Path.Combine(UserRoot, "host.log"), DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Field layouts match the Win32 structures passed to GetClientRect and ClientToScreen.
    /// </summary>
    internal struct RECT { public int Left; public int Top; public int Right; public int Bottom; }
    internal struct POINT { public int X; public int Y; }

    /// <summary>
    /// Accepts the pid only if its executable sits directly in the host's base directory, compared
    /// case-insensitively with trailing separators trimmed, and its process name is in the allowed
    /// set. If there is no such process, GetProcessById throws, and Main's catch handles it.
    /// </summary>
    internal static Process ResolveGame(int pid)
    {
        var process = Process.GetProcessById(pid);
        var executable = Path.GetFullPath(process.MainModule.FileName);
        var executableDir = Path.GetFullPath(Path.GetDirectoryName(executable)).TrimEnd(Path.DirectorySeparatorChar);
        var expectedRoot = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase){"Lapis-local","Lapis-tormenix","Lapis-lan"};
        if(!String.Equals(executableDir, expectedRoot, StringComparison.OrdinalIgnoreCase) || !names.Contains(process.ProcessName))
            throw new InvalidOperationException("카오시아 클라이언트에서 마켓을 열어 주세요.");
        return process;
    }
}
