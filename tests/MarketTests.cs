/*
 * Tests the market host. It has command-line checks for a packet file and a self-test, a window
 * that lives only as long as a given game process, and a preview mode that captures a chosen
 * section at a given size. Two pure helpers are also tested: one centers a popup inside an area
 * and shrinks it without going below a minimum size, and one answers cursor messages for the
 * market window. Exit code 0 means success and 1 means refusal.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class MarketTests
{
    [Fact]
    public void ValidatePacketAcceptsOnlyAHexNonceInAJsonObject()
    {
        // The packet must be a JSON object whose nonce is 32 lowercase hex digits, and other
        // fields such as "owned" may appear. Upper-case hex, a JSON array, or plain text is
        // refused with 1.
        Assert.Equal(0, MarketApp.Main(new[] { "--validate-packet", Install.TempFile("{\"nonce\":\"0123456789abcdef0123456789abcdef\",\"owned\":[]}") }));
        Assert.Equal(1, MarketApp.Main(new[] { "--validate-packet", Install.TempFile("{\"nonce\":\"0123456789ABCDEF0123456789ABCDEF\"}") }));
        Assert.Equal(1, MarketApp.Main(new[] { "--validate-packet", Install.TempFile("[\"0123456789abcdef0123456789abcdef\"]") }));
        Assert.Equal(1, MarketApp.Main(new[] { "--validate-packet", Install.TempFile("nonce=0123456789abcdef0123456789abcdef") }));
    }

    [Fact]
    public void SelfTestPassesWithMarketFilesAndRuntime()
    {
        Assert.Equal(0, MarketApp.Main(new[] { "--self-test" }));
    }

    [Fact]
    public void WrongSwitchesAreRefused()
    {
        Assert.Equal(1, MarketApp.Main(new[] { "--validate-packet" }));
    }

    [Fact]
    public void MarketWindowFollowsItsGameAndClosesWithIt()
    {
        using (var game = Process.Start(Path.Combine(Install.Build, "Lapis-local.exe")))
        using (var host = Install.Start("GameHost.exe", "--game-pid " + game.Id))
        {
            try
            {
                // The test's own folder is not the game's, so the test itself may not open it.
                Assert.Throws<InvalidOperationException>(() => MarketApp.ResolveGame(game.Id));
                // The host must still be running 4 seconds after start, while the game lives, and
                // must exit by itself with 0 within 15 seconds of the game being killed.
                Assert.False(host.WaitForExit(4000));
                game.Kill();
                Assert.True(host.WaitForExit(15000));
                Assert.Equal(0, host.ExitCode);
            }
            finally
            {
                if (!host.HasExited) host.Kill();
            }
        }
    }

    [Fact]
    public void PreviewCapturesTheChosenSectionAtTheGivenSize()
    {
        var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "market.png");
        var packet = Install.TempFile("{\"nonce\":\"0123456789abcdef0123456789abcdef\",\"owned\":[{\"name\":\"불꽃 검\"}]}");
        using (var host = Install.Start("GameHost.exe", "--preview --preview-packet \"" + packet + "\" --capture-preview \"" + output
            + "\" --preview-size 1024x700 --preview-section owned --preview-detail"))
        {
            host.StandardInput.Close();
            var printed = host.StandardOutput.ReadToEnd();
            Assert.True(host.WaitForExit(60000));
            Assert.Equal(0, host.ExitCode);
            // The packet's owned list reaches the page as given. The market-view message carries
            // both the section and the detail switch, and the picture below takes the
            // --preview-size dimensions.
            Assert.Contains("\"owned\":[{\"name\":\"불꽃 검\"}]", printed);
            Assert.Contains("{\"type\":\"market-view\",\"section\":\"owned\",\"detail\":true}", printed);
        }
        using (var picture = Image.FromFile(output)) Assert.Equal(new Size(1024, 700), picture.Size);
        // Without a packet the chosen section is still shown.
        using (var host = Install.Start("GameHost.exe", "--preview --capture-preview \"" + output + "\" --preview-section owned"))
        {
            host.StandardInput.Close();
            var printed = host.StandardOutput.ReadToEnd();
            Assert.True(host.WaitForExit(60000));
            Assert.Contains("{\"type\":\"market-view\",\"section\":\"owned\",\"detail\":false}", printed);
        }
    }

    [Fact]
    public void PlacementShrinksToTheAreaButNotBelowTheMinimum()
    {
        // An oversized popup is shrunk to the area minus 16 on each side: 800x600 gives 768x568 at
        // (16,16). A popup that fits is centered: 100 + (800-600)/2 = 200. The shrink stops at
        // 640x450, so in a 600x400 area the popup overflows evenly to (-20,-25).
        Assert.Equal(new Rectangle(16, 16, 768, 568), PopupPlacement.Center(new Rectangle(0, 0, 800, 600), new Size(1000, 700)));
        Assert.Equal(new Rectangle(200, 150, 600, 500), PopupPlacement.Center(new Rectangle(100, 100, 800, 600), new Size(600, 500)));
        Assert.Equal(new Rectangle(-20, -25, 640, 450), PopupPlacement.Center(new Rectangle(0, 0, 600, 400), new Size(1000, 700)));
    }

    [Fact]
    public void CursorPolicySetsEdgeCursorsAndStopsOnlyForTheMarketWindow()
    {
        var market = new IntPtr(100);
        Cursor set = null;
        Action<Cursor> remember = cursor => set = cursor;

        // Type 0x20 is WM_SETCURSOR, whose lParam low word is the hit-test code. A code for the
        // left edge sets SizeWE, and when the message names the market window itself the Result is
        // 1.
        var left = Message.Create(market, 0x20, market, new IntPtr(10));
        Assert.True(MarketCursorPolicy.Handle(ref left, market, remember));
        Assert.Equal(Cursors.SizeWE, set);
        Assert.Equal(new IntPtr(1), left.Result);

        // When the message is for another window, the cursor is still set from the low word
        // 0x000E, but the Result stays zero.
        var child = Message.Create(market, 0x20, new IntPtr(200), new IntPtr(0x2000E));
        Assert.True(MarketCursorPolicy.Handle(ref child, market, remember));
        Assert.Equal(Cursors.SizeNESW, set);
        Assert.Equal(IntPtr.Zero, child.Result);

        // An error hit code falls back to the default cursor, and any message type other than 0x20
        // is not handled.
        var error = Message.Create(market, 0x20, market, new IntPtr(0xFFFE));
        Assert.True(MarketCursorPolicy.Handle(ref error, market, remember));
        Assert.Equal(Cursors.Default, set);

        var other = Message.Create(market, 0x200, market, new IntPtr(10));
        Assert.False(MarketCursorPolicy.Handle(ref other, market, remember));
    }
}
