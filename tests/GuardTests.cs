/*
 * Tests the guard that scans running processes, loaded modules and an attached debugger against a
 * rule bundle. Rules are parsed one by one and incomplete ones are refused. A snapshot is
 * evaluated against them while protected images and modules are skipped per category. The hits are
 * then reduced to the ones that block, capped for sending, or turned into a user message for each
 * stage. Guard keeps its settings and rules in static state, so the constructor resets Enabled and
 * CloseGame before each test, and the last test puts the scan intervals back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class GuardTests
{
    public GuardTests()
    {
        // Other tests switch these static flags off, so they are reset here to keep Blocking and
        // scanning from depending on test order.
        Guard.Enabled = true;
        Guard.CloseGame = true;
    }

    internal static GuardRule Rule(string key, string category, string action = "block", string scope = "process", params string[] match)
    {
        return new GuardRule { Key = key, Name = key + " 프로그램", Category = category, Action = action, Scope = scope, Match = match };
    }

    private static GuardHit Hit(GuardRule rule, int kinds = 1)
    {
        // Kinds are filled with placeholder names p0, p1 and so on, which lets the caps on kinds
        // per hit be counted.
        return new GuardHit { Rule = rule, Kinds = Enumerable.Range(0, kinds).Select(i => "p" + i).ToList() };
    }

    [Fact]
    public void BuiltInBundleLoadsAndABrokenBundleKeepsTheRules()
    {
        using (var reader = new StreamReader(typeof(Guard).Assembly.GetManifestResourceStream("talmelin-guard-rules.json")))
            Guard.LoadBundle(reader.ReadToEnd());
        var rules = Guard.Rules;
        // The embedded bundle holds one rule per category, in this order, and at least one rule
        // only reports.
        Assert.Equal(new[] { "memory", "packet", "macro", "speed", "injector", "debugger" }, rules.Select(r => r.Category));
        Assert.Contains(rules, r => r.Action == "report");
        Assert.True(Guard.Protection.ProtectsImage("lapis-local", "memory"));

        // The second bundle parses but is rejected. The earlier rule array stays the very same
        // instance and the version stays at 1, so a failed load never replaces rules that are
        // already loaded.
        Assert.ThrowsAny<Exception>(() => Guard.LoadBundle("{\"rules_version\":9,\"rules\":[]}"));
        Assert.Same(rules, Guard.Rules);
        Assert.Equal(1, Guard.RulesVersion);
    }

    [Fact]
    public void ParseRuleRefusesIncompleteRules()
    {
        Func<string, GuardRule> parse = json => GuardEngine.ParseRule(Guard.Json.DeserializeObject(json));
        // Rules are refused when they are not an object, have no key, have an empty name, name an
        // unknown scope, or give a process or module scope an empty or absent match list. A
        // debugger scope needs no match list, a missing category stays null, and match texts are
        // lowercased.
        Assert.Null(parse("[1]"));
        Assert.Null(parse("{\"name\":\"a\",\"scope\":\"process\",\"match\":[\"x\"]}"));
        Assert.Null(parse("{\"key\":\"k\",\"name\":\"\",\"scope\":\"process\",\"match\":[\"x\"]}"));
        Assert.Null(parse("{\"key\":\"k\",\"name\":\"a\",\"scope\":\"registry\",\"match\":[\"x\"]}"));
        Assert.Null(parse("{\"key\":\"k\",\"name\":\"a\",\"scope\":\"module\",\"match\":[]}"));
        Assert.Null(parse("{\"key\":\"k\",\"name\":\"a\",\"scope\":\"process\"}"));
        var debugger = parse("{\"key\":\"k\",\"name\":\"a\",\"scope\":\"debugger\"}");
        Assert.Null(debugger.Category);
        Assert.Equal(new[] { "cheat" }, parse("{\"key\":\"k\",\"name\":\"a\",\"scope\":\"process\",\"match\":[\"Cheat\"]}").Match);
    }

    [Fact]
    public void EvaluateSkipsProtectedImagesAndModules()
    {
        var protection = new GuardProtection();
        // Image protection is stored per category. The process named "lapis-local" counts as this
        // "Lapis-Local.exe", and the module is compared without regard to case.
        protection.AddImage("Lapis-Local.exe", new[] { "memory" });
        protection.AddModule("D3D9.DLL");
        var snapshot = new GuardSnapshot { Debugger = true };
        snapshot.Processes.AddRange(new[] { "lapis-local", "lapis-trainer", "notepad" });
        snapshot.Modules.AddRange(new[] { "d3d9.dll", "injector.dll" });
        var rules = new[]
        {
            Rule("mem", "memory", match: "lapis"), Rule("spd", "speed", match: "lapis"),
            Rule("mod", "injector", scope: "module", match: new[] { "d3d9", "inject" }), Rule("dbg", "debugger", scope: "debugger"),
            Rule("none", "macro", match: "autohotkey")
        };
        var hits = GuardEngine.Evaluate(rules, snapshot, protection);
        // Hits come back in rule order and only for rules that matched something, so "none" drops
        // out. Memory loses lapis-local to its protection, while speed, which is not protected for
        // that image, keeps both processes. The debugger rule reports the single kind "debugger".
        Assert.Equal(new[] { "mem", "spd", "mod", "dbg" }, hits.Select(h => h.Rule.Key));
        Assert.Equal(new[] { "lapis-trainer" }, hits[0].Kinds);
        Assert.Equal(new[] { "lapis-local", "lapis-trainer" }, hits[1].Kinds);
        Assert.Equal(new[] { "injector.dll" }, hits[2].Kinds);
        Assert.Equal(new[] { "debugger" }, hits[3].Kinds);
    }

    [Fact]
    public void BlockingFollowsCloseAndWireCapsHitsAndKinds()
    {
        // Of the 12 rules, the even-numbered ones block and the odd ones only report, so 6 block
        // while CloseGame is on and none block once it is off. Wire still sends only the first 8
        // hits, each with 8 of its 10 kinds.
        var hits = Enumerable.Range(0, 12).Select(i => Hit(Rule("r" + i, "memory", i % 2 == 0 ? "block" : "report"), 10)).ToList();
        Assert.Equal(6, Guard.Blocking(hits).Count);
        Guard.CloseGame = false;
        Assert.Empty(Guard.Blocking(hits));

        var wire = Guard.Wire(hits);
        Assert.Equal(8, wire.Length);
        var first = (Dictionary<string, object>)wire[0];
        Assert.Equal("r0", first["rule"]);
        Assert.Equal(8, ((string[])first["kinds"]).Length);
    }

    [Fact]
    public void MessageNamesEachRuleOnceUnderTheStageHead()
    {
        var memory = Hit(Rule("mem", "memory"));
        var labelled = Hit(new GuardRule { Key = "spd", Name = "속도 변조 도구", Category = "speed", Action = "block" });
        // The same hit given twice is listed once, under the stage's own opening line. The memory
        // rule gets its category label in parentheses and the speed rule with its own name is
        // listed bare. Each stage ends with its own advice, and for login an empty hit list
        // returns the supplied text unchanged.
        var before = Guard.Message("before_start", new List<GuardHit> { memory, memory, labelled });
        Assert.StartsWith("다음 프로그램이 실행 중이라 게임을 시작할 수 없습니다.", before);
        Assert.Contains("· mem 프로그램 (메모리 변조)\n· 속도 변조 도구\n", before);
        Assert.Contains("해당 프로그램을 완전히 종료한 뒤", before);

        var debugger = Guard.Message("in_game", new List<GuardHit> { Hit(Rule("dbg", "debugger", scope: "debugger")) });
        Assert.StartsWith("게임 중 다음 프로그램의 실행이 확인되어", debugger);
        Assert.Contains("· dbg 프로그램\n", debugger);
        Assert.Contains("디버거 연결을 끊고", debugger);

        Assert.StartsWith("다음 프로그램이 실행 중이라 접속할 수 없습니다.", Guard.Message("login", new List<GuardHit> { memory }));
        Assert.Equal("서버 안내", Guard.Message("login", new List<GuardHit>(), "서버 안내"));
    }

    [Fact]
    public void ApplySettingsClampsIntervals()
    {
        // Zero turns both flags off and the intervals are clamped: scan to 5 through 120 seconds
        // and report to 60 through 600. For example, scan 0 becomes 5 and report 9999 becomes 600.
        // A value that is not a number leaves the previous value in place.
        Guard.ApplySettings(Guard.Json.DeserializeObject("{\"on\":0,\"close\":0,\"scan\":0,\"report\":30}"));
        Assert.False(Guard.Enabled);
        Assert.False(Guard.CloseGame);
        Assert.Equal(5, Guard.ScanSeconds);
        Assert.Equal(60, Guard.ReportSeconds);
        Guard.ApplySettings(Guard.Json.DeserializeObject("{\"scan\":300,\"report\":9999}"));
        Assert.Equal(120, Guard.ScanSeconds);
        Assert.Equal(600, Guard.ReportSeconds);
        Guard.ApplySettings(Guard.Json.DeserializeObject("{\"scan\":\"x\"}"));
        Assert.Equal(120, Guard.ScanSeconds);
        // This restores the intervals, since Guard is shared static state.
        Guard.ApplySettings(Guard.Json.DeserializeObject("{\"scan\":15,\"report\":120}"));
    }
}
