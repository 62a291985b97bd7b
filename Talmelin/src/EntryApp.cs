/*
 * Starts the entry launcher: it reads its command-line switches into static preview and
 * verification settings, checks for the WebView2 runtime, and then runs EntryForm. A named mutex
 * and a named auto-reset event, both named from a hash of the install path, allow one launcher per
 * install. A second start only signals the first and exits. The static paths, server settings,
 * native calls and helpers (Token, Log) are shared with the rest of the launcher.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal sealed class GameWindowTimeoutException : TimeoutException { }

internal sealed class GuardBlockedException : Exception
{
    internal GuardBlockedException(string message) : base(message) { }
}

internal static class EntryApp
{
    /// <summary>
    /// Key is hashed from this path, so each install folder gets its own mutex, show event and key.
    /// </summary>
    internal static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    // The entry page is served from this folder of the install.
    internal static readonly string Assets = Path.Combine(Root, "Assets");
    internal static readonly string Client = Path.Combine(Root, "Lapis-local.exe");
    internal static readonly string UserRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talmelin", "Entry");
    // Same key as MarketApp.ProfileKey: the first 12 bytes of the hash of the lower-cased install path.
    internal static readonly string Key = HashKey(Root);
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    // The login server comes from Talmelin.exe.config, so an install is pointed at its server
    // without a rebuild.
    internal static string Host = ConfigurationManager.AppSettings["Host"];
    /// <summary>
    /// A missing Port setting gives 0, because Convert.ToInt32 of a null string returns 0.
    /// </summary>
    internal static int Port = Convert.ToInt32(ConfigurationManager.AppSettings["Port"]);
    internal static string ServerName = ConfigurationManager.AppSettings["ServerName"];
    internal static string Pin = ConfigurationManager.AppSettings["Pin"];

    /// <summary>
    /// These are set only by Main, before the form is created.
    /// </summary>
    internal static bool Preview;
    internal static string PreviewState;
    internal static string Capture;
    internal static Size PreviewSize;
    internal static string VerifyFixture;
    internal static string VerifyReport;
    internal static bool VerifyLogout;

    [DllImport("user32.dll")] internal static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll")] internal static extern bool GetClientRect(IntPtr window, out RECT rect);
    [DllImport("user32.dll")] internal static extern bool ClientToScreen(IntPtr window, ref POINT point);
    [DllImport("user32.dll")] internal static extern int SetWindowLong(IntPtr window, int index, int value);
    [DllImport("user32.dll")] internal static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")] internal static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] internal static extern IntPtr GetWindow(IntPtr window, uint command);
    [DllImport("kernel32.dll")] internal static extern bool ReadProcessMemory(IntPtr process, IntPtr address, byte[] buffer, int size, out IntPtr read);
    [DllImport("kernel32.dll")] internal static extern bool CheckRemoteDebuggerPresent(IntPtr process, out bool present);

    internal struct RECT { public int Left; public int Top; public int Right; public int Bottom; }
    internal struct POINT { public int X; public int Y; }

    [STAThread]
    public static int Main(string[] args)
    {
        // "--preview" counts wherever it appears. Like every switch here, only its first
        // occurrence is looked at.
        Preview = Array.IndexOf(args, "--preview") >= 0;
        try
        {
            var stateIndex = Array.IndexOf(args, "--preview-state");
            if(stateIndex >= 0)
            {
                // State and capture switches with a missing value, or used without --preview,
                // throw. The catch below then shows the message and exits with 1.
                if(!Preview || stateIndex + 1 >= args.Length) throw new ArgumentException("State preview requires preview mode and a state.");
                PreviewState = args[stateIndex + 1];
                if(PreviewState != "signup" && PreviewState != "session") throw new ArgumentException("Unknown preview state.");
            }
            var captureIndex = Array.IndexOf(args, "--capture-preview");
            if(captureIndex >= 0)
            {
                if(!Preview || captureIndex + 1 >= args.Length) throw new ArgumentException("Capture requires preview mode and an output path.");
                // A relative output path is resolved against the current directory at start, not
                // against the install.
                Capture = Path.GetFullPath(args[captureIndex + 1]);
            }
            var sizeIndex = Array.IndexOf(args, "--preview-size");
            // A trailing --preview-size with no value after it is skipped silently, unlike the
            // state and capture switches, which throw.
            if(sizeIndex >= 0 && sizeIndex + 1 < args.Length)
            {
                // Same rules as the market host: WIDTHxHEIGHT within 640x450 to 2560x1440.
                var parts = args[sizeIndex + 1].Split('x');
                // For example, "1280x720" passes. "600x800" fails because the width is under 640,
                // and "1280X720" fails because only a lower-case x splits.
                if(!Preview || parts.Length != 2 || !Int32.TryParse(parts[0], out var width) || !Int32.TryParse(parts[1], out var height) || width < 640 || height < 450 || width > 2560 || height > 1440)
                    throw new ArgumentException("Invalid preview size.");
                PreviewSize = new Size(width, height);
            }
            var fixtureIndex = Array.IndexOf(args, "--verify-fixture");
            if(fixtureIndex >= 0)
            {
                // A verification run signs in for real, so it never mixes with a preview.
                var reportIndex = Array.IndexOf(args, "--verify-report");
                // --verify-report is required with --verify-fixture and is ignored without it.
                if(Preview || fixtureIndex + 1 >= args.Length || reportIndex < 0 || reportIndex + 1 >= args.Length)
                    throw new ArgumentException("Verification requires a fixture, a report path and no preview mode.");
                VerifyFixture = Path.GetFullPath(args[fixtureIndex + 1]);
                VerifyReport = Path.GetFullPath(args[reportIndex + 1]);
                VerifyLogout = Array.IndexOf(args, "--verify-logout") >= 0;
            }
            // This check runs before the mutex, so a machine without the runtime shows the notice
            // and returns 1 even when another launcher is already running.
            if(!EntryWebViewRuntime.Available(CoreWebView2Environment.GetAvailableBrowserVersionString))
            {
                Log("webview2 runtime missing");
                EntryWebViewRuntime.Show(null);
                return 1;
            }
            bool owner;
            // One launcher per install: a second start only asks the first to show its session screen.
            using var messageMutex = new Mutex(false, @"Local\SyleRa-" + Key, out owner);
            if(!owner)
            {
                // The first instance creates the show event after the mutex, so this retries ten
                // times, 50 ms apart, as the market host does.
                for(var attempt = 0; attempt < 10; attempt++)
                {
                    try
                    {
                        // Setting the event wakes the first instance, after which this one stops
                        // retrying. If all ten tries fail, about 500 ms in total, the second start
                        // exits with 0 without showing anything.
                        using(var existingEvent = EventWaitHandle.OpenExisting(@"Local\SyleRaShow-" + Key)) existingEvent.Set();
                        break;
                    }
                    catch(WaitHandleCannotBeOpenedException)
                    {
                        Thread.Sleep(50);
                    }
                }
                return 0;
            }
            // With auto-reset, each Set is consumed by a single wait, so each second launch
            // produces exactly one show.
            using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\SyleRaShow-" + Key);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The form is disposed once Application.Run returns, and the mutex and event handles
            // are released as Main unwinds.
            using(var form = new EntryForm(showEvent)) Application.Run(form);
            return 0;
        }
        catch(Exception ex)
        {
            Log("startup failed: " + ex.GetType().Name + " " + ex.Message);
            // The raw exception message is shown to the user, while the log also gets the
            // exception type.
            MessageBox.Show(ex.Message, "zennoto", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 1;
        }
    }

    /// <summary>
    /// A fresh random value of 32 lower-case hex digits, used for gates and request ids.
    /// </summary>
    internal static string Token()
    {
        var bytes = new byte[16];
        using(var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        // BitConverter writes upper-case pairs joined by dashes, such as "0A-FF". Removing the
        // dashes and lower-casing gives "0aff", so 16 bytes become 32 digits.
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    private static string HashKey(string path)
    {
        // The path is lower-cased before hashing, so installs differing only in letter case share
        // a key. The 24 hex digits stay upper-case.
        using(var hash = SHA256.Create())
            return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(path.ToLowerInvariant()))).Replace("-", "").Substring(0, 24);
    }

    /// <summary>
    /// Logging never throws, so a failure while reporting an error cannot replace it.
    /// </summary>
    internal static void Log(string message)
    {
        try
        {
            // The folder is created on every call, and any exception from either step is
            // swallowed.
            Directory.CreateDirectory(UserRoot);
            File.AppendAllText(Path.Combine(UserRoot, "entry.log"), DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
        }
        catch { }
    }
}
