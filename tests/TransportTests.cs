/*
 * Tests the client's framed connection to the server, as run by ServerRun. The tests cover account
 * requests, how failures are classed, frame size limits, and adding the device MAC to a copy of
 * the payload. They also cover how the guard fetches rules in pages, scans, and reports back. Each
 * request carries a version, an op and a fresh request_id. Guard and EntryApp keep static state
 * that these tests change, so the constructor resets the guard flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

public class TransportTests
{
    private static readonly string BuiltInBundle = Path.Combine(Install.Build, "..", "Talmelin", "talmelin-guard-rules.json");

    public TransportTests()
    {
        Guard.Enabled = true;
        Guard.CloseGame = true;
    }

    private static Dictionary<string, object> Ask(string op, params object[] fields)
    {
        var request = new Dictionary<string, object> { { "version", 1 }, { "op", op }, { "request_id", EntryApp.Token() } };
        // The trailing arguments are read as name/value pairs, so an odd count would index past
        // the end.
        for (var i = 0; i < fields.Length; i += 2) request[(string)fields[i]] = fields[i + 1];
        return EntryTransport.Request(request);
    }

    // A bundle whose rules need several frames, with the given rules version and scan interval.
    private static string Bundle(int version, int scan, int rules = 40)
    {
        // Each name holds 30 Hangul characters, at three bytes each in UTF-8. Forty such rules
        // cannot fit one frame, so the fetch has to take several pages. The match texts are chosen
        // so that no real process matches them.
        var items = Enumerable.Range(0, rules).Select(i => "{\"key\":\"k" + i + "\",\"name\":\"" + new string('가', 30) + i
            + "\",\"category\":\"memory\",\"action\":\"report\",\"scope\":\"process\",\"match\":[\"zz-never-" + i + "\"]}");
        return "{\"rules_version\":" + version + ",\"protected\":[],\"protected_modules\":[],\"rules\":[" + string.Join(",", items)
            + "],\"settings\":{\"scan\":" + scan + "}}";
    }

    [Fact]
    public void SignupLoginAndLogoutRoundTrip()
    {
        using (var server = new ServerRun(BuiltInBundle))
        {
            var gate = EntryApp.Token();
            var signup = Ask("signup", "gate", gate, "username", "player_1", "password", "password!1", "channel", "v2");
            Assert.True((bool)signup["ok"]);
            Assert.Equal("player_1", signup["username"]);
            Assert.Matches("^[0-9a-f]{32}$", (string)signup["logout_token"]);
            // The server log shows device_mac=none for this request.
            Assert.Contains("device_mac=none", server.WaitFor("op=signup"));

            var wrong = Ask("login", "gate", gate, "username", "player_1", "password", "password!2");
            Assert.False((bool)wrong["ok"]);
            Assert.Equal("invalid_credentials", wrong["code"]);

            // A logout token works once, and the same token is refused the second time.
            Assert.True((bool)Ask("logout", "logout_token", signup["logout_token"])["ok"]);
            Assert.False((bool)Ask("logout", "logout_token", signup["logout_token"])["ok"]);
        }
    }

    [Fact]
    public void ConnectionFailuresHaveTheirCodes()
    {
        using (new ServerRun(BuiltInBundle))
        {
            // With a different pin the handshake fails and is classed secure_connection_failed.
            // After the server is gone, a free port with no listener gives server_unreachable.
            // Both settings stay in place for later tests.
            EntryApp.Pin = new string('0', 64);
            var pinned = Assert.ThrowsAny<Exception>(() => Ask("logout", "logout_token", "x"));
            Assert.Equal("secure_connection_failed", EntryTransport.FailureCode(pinned));
        }
        EntryApp.Port = Install.FreePort();
        var refused = Assert.ThrowsAny<Exception>(() => Ask("logout", "logout_token", "x"));
        Assert.Equal("server_unreachable", EntryTransport.FailureCode(refused));
    }

    [Fact]
    public void SendKeepsEachFrameWithin4096Bytes()
    {
        var stream = new MemoryStream();
        // A frame is a four-byte head plus at most 4092 payload bytes, 4096 in all. A payload one
        // byte larger throws before anything is written, which is why the stream stays empty.
        Assert.Throws<InvalidDataException>(() => EntryTransport.Send(stream, 33010, new byte[4093]));
        Assert.Equal(0, stream.Length);
        EntryTransport.Send(stream, 33010, new byte[4092]);
        Assert.Equal(new byte[] { 0xF2, 0x80, 0xFC, 0x0F }, stream.ToArray().Take(4));
        stream.Position = 0;
        Assert.Equal(4092, EntryTransport.Receive(stream, 33010).Length);
    }

    [Fact]
    public void PayloadAddsTheMacToACopy()
    {
        // Payload returns a new dictionary. Removing the password from it leaves the request's
        // keys untouched, and a null MAC adds no device_mac key at all.
        var request = new Dictionary<string, object> { { "op", "login" }, { "password", "secret" } };
        var payload = EntryDeviceMac.Payload(request, "00-11-22-33-44-55");
        payload.Remove("password");
        Assert.Equal("00-11-22-33-44-55", payload["device_mac"]);
        Assert.Equal(new[] { "op", "password" }, request.Keys);
        Assert.False(EntryDeviceMac.Payload(request, null).ContainsKey("device_mac"));
    }

    [Fact]
    public void SecurityCheckBeforeStartReportsAndRefuses()
    {
        // A copy of sleep, run under a file name that the built-in rules block, gives the scan a
        // real process to find for 60 seconds.
        var cheat = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "cheatengine");
        Directory.CreateDirectory(Path.GetDirectoryName(cheat));
        File.Copy("/bin/sleep", cheat);
        using (var server = new ServerRun(BuiltInBundle))
        using (var program = Process.Start(cheat, "60"))
        {
            try
            {
                Assert.True(Guard.Fetch());
                var hits = Guard.Scan(null);
                var blocking = Guard.Blocking(hits);
                Assert.Equal(new[] { "memory-editor" }, blocking.Select(h => h.Rule.Key));
                // The report reaches the server as a before_start stage that lists the process
                // name among its kinds.
                Assert.True(Guard.Report("before_start", hits, null));
                Assert.Contains("\"kinds\":[\"cheatengine\"]", server.WaitFor("stage=before_start"));
                Assert.StartsWith("다음 프로그램이 실행 중이라 게임을 시작할 수 없습니다.", Guard.Message("before_start", blocking));
            }
            finally { program.Kill(); }
        }
    }

    [Fact]
    public async Task FetchTakesEveryPageAndRefusesAMixedVersion()
    {
        using (var server = new ServerRun(Install.TempFile(Bundle(5, 30))))
        {
            Assert.True(Guard.Fetch());
            // More than one guard_rules request proves that paging happened. The bundle's version
            // and its scan setting are applied together with the rules.
            Assert.True(server.Lines.Count(l => l.StartsWith("op=guard_rules")) > 1);
            Assert.Equal(40, Guard.Rules.Length);
            Assert.Equal(5, Guard.RulesVersion);
            Assert.Equal(30, Guard.ScanSeconds);
        }
        // The bundle is a pipe, so the second page is read from a newer bundle than the first.
        var pipe = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Process.Start("mkfifo", pipe).WaitForExit();
        using (new ServerRun(pipe))
        {
            var rules = Guard.Rules;
            // Each open of the FIFO reads the next write, so the pages come from bundles 6 and 7.
            // Fetch refuses the mix and keeps the earlier rules, version and interval. The writer
            // has to finish within 15 seconds, which shows that both bundles were read.
            var writer = Task.Run(() => { File.WriteAllText(pipe, Bundle(6, 40)); File.WriteAllText(pipe, Bundle(7, 40)); });
            Assert.False(Guard.Fetch());
            Assert.Same(writer, await Task.WhenAny(writer, Task.Delay(15000)));
            Assert.Same(rules, Guard.Rules);
            Assert.Equal(5, Guard.RulesVersion);
            Assert.Equal(30, Guard.ScanSeconds);
        }
    }

    [Fact]
    public void ReportAppliesSettingsAndCatchesUpWithNewerRules()
    {
        Guard.LoadBundle(Bundle(1, 15, 1));
        using (var server = new ServerRun(Install.TempFile(Bundle(8, 45))))
        {
            // A heartbeat with no hits is still sent. The server's answer carries a newer rules
            // version, so the report also fetches version 8 and applies its settings, replacing
            // the single local rule with 40.
            Assert.True(Guard.Report("heartbeat", new List<GuardHit>(), new string('a', 32)));
            Assert.Contains("stage=heartbeat", server.WaitFor("guard report"));
            Assert.Equal(8, Guard.RulesVersion);
            Assert.Equal(40, Guard.Rules.Length);
            Assert.Equal(45, Guard.ScanSeconds);
        }
    }
}
