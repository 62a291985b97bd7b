/*
 * Tests how the launcher behaves at startup. A second start wakes the running instance through a
 * named event, and the WebView2 runtime check separates a missing runtime from other failures. The
 * launcher is driven as a child process: in preview mode it writes page scripts and bridge
 * messages to stdout and reads page messages from stdin, and a normal start must launch the game
 * client with a freshly generated gate token. The process tests block on stdout or poll, and they
 * kill the launcher in finally blocks so that no instance outlives its test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Web.WebView2.Core;
using Xunit;

public class EntryAppTests
{
    [Fact]
    public void SecondStartSignalsTheFirstAndExits()
    {
        // Holding the mutex and the show event under the same Key makes this test look like the
        // first instance, so Main has to take the second-instance path. It must signal the event
        // and return 0, and WaitOne(0) only succeeds if that signal was already set.
        using (new Mutex(false, @"Local\SyleRa-" + EntryApp.Key))
        using (var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\SyleRaShow-" + EntryApp.Key))
        {
            Assert.Equal(0, EntryApp.Main(new string[0]));
            Assert.True(show.WaitOne(0));
        }
    }

    [Fact]
    public void RuntimeCheckTellsMissingFromBrokenRuntime()
    {
        // Any non-blank version string counts as installed and whitespace does not. A
        // WebView2RuntimeNotFoundException counts as "missing" even when it is wrapped as an inner
        // exception, while any other failure, such as the IOException, is thrown on to the caller.
        Assert.True(EntryWebViewRuntime.Available(() => "120.0"));
        Assert.False(EntryWebViewRuntime.Available(() => " "));
        Assert.False(EntryWebViewRuntime.Available(() => { throw new InvalidOperationException("wrapped", new WebView2RuntimeNotFoundException("none")); }));
        Assert.Throws<IOException>(() => EntryWebViewRuntime.Available(() => { throw new IOException(); }));
    }

    [Fact]
    public void PreviewCaptureWritesPictureAndLayout()
    {
        var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "entry.png");
        // The stdin pipe is closed before stdout is read to the end, so the preview can finish and
        // exit by itself. The 60-second wait then only bounds a hung run.
        using (var launcher = Install.Start("Talmelin.exe", "--preview --preview-state signup --capture-preview \"" + output + "\""))
        {
            launcher.StandardInput.Close();
            var printed = launcher.StandardOutput.ReadToEnd();
            Assert.True(launcher.WaitForExit(60000));
            Assert.Equal(0, launcher.ExitCode);
            Assert.Contains("document.getElementById('tab-signup').click()", printed);
        }
        // The first four bytes must be the PNG signature, and a layout file named after the
        // picture plus ".json" is written beside it.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(output).Take(4));
        Assert.True(File.Exists(output + ".json"));
    }

    [Fact]
    public void PageMessagesGetTheirReplies()
    {
        using (var launcher = Install.Start("Talmelin.exe", "--preview"))
        {
            try
            {
                // In preview the stdio pair stands in for the page bridge. The auth-config line
                // comes unasked, the reply carrying previewMode only follows the page's "ready",
                // and a login is answered under the same requestId with code "unavailable" instead
                // of reaching a server.
                Assert.Contains("\"type\":\"auth-config\"", launcher.StandardOutput.ReadLine());
                launcher.StandardInput.WriteLine("{\"type\":\"ready\"}");
                Assert.Contains("\"previewMode\":true", launcher.StandardOutput.ReadLine());
                launcher.StandardInput.WriteLine("{\"type\":\"login\",\"requestId\":\"r1\",\"username\":\"player\",\"password\":\"password1\"}");
                var result = launcher.StandardOutput.ReadLine();
                Assert.Contains("\"type\":\"auth-result\",\"requestId\":\"r1\"", result);
                Assert.Contains("\"code\":\"unavailable\"", result);
            }
            finally { launcher.Kill(); }
        }
    }

    [Fact]
    public void NormalStartRunsTheClientWithAFreshGate()
    {
        using (var launcher = Install.Start("Talmelin.exe", ""))
        {
            string arguments = null;
            try
            {
                // This polls up to 80 times at 250 ms, roughly 20 seconds, for a Lapis-local
                // process started from the build folder, and kills it as soon as its command line
                // is captured.
                for (var i = 0; i < 80 && arguments == null; i++)
                {
                    Thread.Sleep(250);
                    foreach (var game in Process.GetProcessesByName("Lapis-local"))
                    {
                        // In /proc the command line separates arguments with NUL bytes, so
                        // replacing them with spaces leaves one trailing space. That space is why
                        // the pattern below ends in "0 0 0 $".
                        var line = File.ReadAllText("/proc/" + game.Id + "/cmdline").Replace('\0', ' ');
                        if (line.StartsWith(Path.Combine(Install.Build, "Lapis-local.exe"))) { arguments = line; game.Kill(); }
                    }
                }
            }
            finally { launcher.Kill(); }
            // The gate argument must be a fresh 32-digit lowercase hex token that follows the
            // fixed __TALMELIN_GATE__ marker.
            Assert.Matches(new Regex(@"/MGAME LOCAL \S+ \d+ __TALMELIN_GATE__ [0-9a-f]{32} 0 0 0 $"), arguments);
        }
    }
}
