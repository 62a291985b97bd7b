/*
 * Runs two local launcher checks. Guard loads rule and protection data from an embedded bundle
 * once and can replace the rules with paged server data. It scans a game process against the rules
 * and turns the hits into blocking lists, wire payloads, reports and user messages. All rule state
 * sits behind one lock and is swapped whole, while settings from the bundle or server land,
 * clamped, in volatile switches. MapResourceCheck compares the SGRes folder with a SHA-256
 * manifest beside the game within a time budget, and keeps a stamp cache in Config so unchanged
 * files are not hashed again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// Guard: local anti-cheat rule evaluation (server sends data, client only matches).
// Local behavior is configurable: on|off, close on|off, scan every 5..120s.
internal static class Guard
{
    /// <summary>
    /// These switches are read across threads without the lock; ApplySettings changes them, keeping
    /// ScanSeconds within 5..120 and ReportSeconds within 60..600.
    /// </summary>
    internal static volatile bool Enabled = true;
    internal static volatile bool CloseGame = true;
    internal static volatile int ScanSeconds = 15;
    internal static volatile int ReportSeconds = 120;
    internal const string EntryTag = "r24.1";
    /// <summary>
    /// Guards loaded, rules and protection; RulesVersion is written under it but read without it.
    /// </summary>
    private static readonly object sync = new object();
    private static bool loaded = false;
    private static GuardRule[] rules = new GuardRule[0];
    private static GuardProtection protection = new GuardProtection();
    internal static int RulesVersion = 0;

    /// <summary>
    /// Builds a new serializer on every access, capped at 1 MiB of JSON and 16 levels of nesting,
    /// so no instance is shared between threads.
    /// </summary>
    internal static JavaScriptSerializer Json
    {
        get { var j = new JavaScriptSerializer(); j.MaxJsonLength = 1048576; j.RecursionLimit = 16; return j; }
    }

    /// <summary>
    /// Hands out the current array reference under the lock; loads and fetches assign a new array
    /// instead of editing it, so a caller keeps one consistent set.
    /// </summary>
    internal static GuardRule[] Rules { get { lock (sync) return rules; } }
    internal static GuardProtection Protection { get { lock (sync) return protection; } }

    internal static void EnsureLoaded()
    {
        // The flag is set before the resource is read, so the embedded bundle is tried once per
        // process even when it is missing or malformed; failures are only logged and leave the
        // empty defaults.
        lock (sync) { if (loaded) return; loaded = true; }
        try
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("talmelin-guard-rules.json"))
            {
                if (stream == null) { EntryApp.Log("guard built-in rules missing"); return; }
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    LoadBundle(reader.ReadToEnd());
            }
        }
        catch (Exception e) { EntryApp.Log("guard built-in rules failed: " + e.GetType().Name); }
    }

    /// <summary>
    /// Expects "protected" entries whose image names "i" share one list "c", plus
    /// "protected_modules", "rules" and "rules_version"; a missing key or wrong type throws before
    /// any state changes, and rules ParseRule rejects as null are dropped.
    /// </summary>
    internal static void LoadBundle(string json)
    {
        var d = (IDictionary<string, object>)Json.DeserializeObject(json);
        var prot = new GuardProtection();
        foreach (var o in GuardEngine.Items(d["protected"]))
        {
            var r = (IDictionary<string, object>)o;
            var c = GuardEngine.Items(r["c"]).Select(x => Convert.ToString(x)).ToArray();
            foreach (var i in GuardEngine.Items(r["i"])) prot.AddImage(Convert.ToString(i), c);
        }
        foreach (var m in GuardEngine.Items(d["protected_modules"])) prot.AddModule(Convert.ToString(m));
        var nextRules = GuardEngine.Items(d["rules"]).Select(GuardEngine.ParseRule).Where(r => r != null).ToArray();
        // Rules, protection and version are swapped together so a scan never pairs new rules with
        // old protection.
        lock (sync)
        {
            rules = nextRules;
            protection = prot;
            RulesVersion = Convert.ToInt32(d["rules_version"]);
            loaded = true;
        }
        ApplySettings(d.ContainsKey("settings") ? d["settings"] : null);
    }

    internal static void ApplySettings(object value)
    {
        // Null or non-dictionary settings are ignored, and absent keys keep their current value.
        var d = value as IDictionary<string, object>; if (d == null) return;
        // A conversion error stops at that key, and the settings applied before it stay.
        try
        {
            if (d.ContainsKey("on")) Enabled = Convert.ToInt32(d["on"]) == 1;
            if (d.ContainsKey("close")) CloseGame = Convert.ToInt32(d["close"]) == 1;
            // Example: scan 200 becomes 120, scan 2 becomes 5, report 30 becomes 60.
            if (d.ContainsKey("scan")) ScanSeconds = Math.Max(5, Math.Min(120, Convert.ToInt32(d["scan"])));
            if (d.ContainsKey("report")) ReportSeconds = Math.Max(60, Math.Min(600, Convert.ToInt32(d["report"])));
        }
        catch { }
    }

    /// <summary>
    /// The first page sets the version, settings and page count, and each later page must report
    /// the same version or the fetch returns false with nothing replaced. Only rules and version
    /// change; protection from the bundle stays.
    /// </summary>
    internal static bool Fetch()
    {
        const int maximumPages = 32;
        EnsureLoaded();
        try
        {
            var values = new List<GuardRule>();
            var version = 0;
            var pages = 1;
            object settings = null;
            // pages starts at 1 so page 0 is always requested; afterwards the loop follows the
            // server's count, capped at 32 pages.
            for (var page = 0; page < pages && page < maximumPages; page++)
            {
                var pageRequest = new Dictionary<string, object>
                {
                    { "version", 1 },
                    { "op", "guard_rules" },
                    { "request_id", EntryApp.Token() },
                    { "page", page }
                };
                // Transport errors or missing keys fall to the catch and leave the current rules
                // in place.
                var response = EntryTransport.Request(pageRequest);
                if (!(bool)response["ok"])
                {
                    EntryApp.Log("guard rules refused: " + Convert.ToString(response["code"]));
                    return false;
                }
                var pageVersion = Convert.ToInt32(response["rules_version"]);
                if (page == 0)
                {
                    version = pageVersion;
                    settings = response.ContainsKey("settings") ? response["settings"] : null;
                }
                else if (pageVersion != version) return false;
                pages = Convert.ToInt32(response["pages"]);
                values.AddRange(GuardEngine.Items(response["rules"]).Select(GuardEngine.ParseRule).Where(rule => rule != null));
            }
            // Example: three pages with 10, 10 and 4 usable rules replace the set with 24 rules.
            lock (sync)
            {
                rules = values.ToArray();
                RulesVersion = version;
            }
            ApplySettings(settings);
            return true;
        }
        catch (Exception e)
        {
            EntryApp.Log("guard rules fetch failed: " + EntryTransport.FailureCode(e));
            return false;
        }
    }

    // Evaluate every rule in memory against one snapshot shared by all rules
    // of the scan; modules/debugger state are collected only when a rule needs them.
    internal static List<GuardHit> Scan(Process game)
    {
        EnsureLoaded();
        GuardRule[] rules; GuardProtection protection;
        // Both references are copied under the lock and the scan then works without it, so a
        // concurrent Fetch cannot change the rules mid-scan.
        lock (sync) { rules = Guard.rules; protection = Guard.protection; }
        if (!Enabled || rules.Length == 0) return new List<GuardHit>();
        var timer = Stopwatch.StartNew();
        // Module and debugger data are gathered only if at least one rule has that scope.
        var snapshot = GuardScanner.Collect(game, rules.Any(r => r.Scope == "module"), rules.Any(r => r.Scope == "debugger"));
        var raw = GuardEngine.Evaluate(rules, snapshot, protection);
        // A slow scan still returns its hits; only the duration is logged.
        if (timer.ElapsedMilliseconds > 1500) EntryApp.Log("guard scan slow ms=" + timer.ElapsedMilliseconds);
        return raw;
    }

    // Blocking: only block-action hits with close enabled.
    internal static List<GuardHit> Blocking(List<GuardHit> hits)
    {
        return CloseGame ? hits.Where(h => h.Rule.Action == "block").ToList() : new List<GuardHit>();
    }

    // Hits -> wire shape (at most 8 hits, at most 8 kind labels each).
    internal static object[] Wire(List<GuardHit> hits)
    {
        return hits.Take(8).Select(h => (object)new Dictionary<string, object> { { "rule", h.Rule.Key }, { "kinds", h.Kinds.Take(8).ToArray() } }).ToArray();
    }

    /// <summary>
    /// Field sent with a login: the current rules version, at most 8 hits and the entry tag.
    /// </summary>
    internal static Dictionary<string, object> LoginField(List<GuardHit> hits)
    {
        return new Dictionary<string, object> { { "rules_version", RulesVersion }, { "hits", Wire(hits) }, { "entry", EntryTag } };
    }

    /// <summary>
    /// Returns true once the server accepts, whether or not the follow-up Fetch succeeds.
    /// </summary>
    internal static bool Report(string stage, List<GuardHit> hits, string logoutToken)
    {
        var req = new Dictionary<string, object>
        {
            { "version", 1 }, { "op", "guard_report" }, { "request_id", EntryApp.Token() },
            { "stage", stage }, { "rules_version", RulesVersion }, { "hits", Wire(hits) }, { "entry", EntryTag }
        };
        // The token is added for every stage except "before_start" and removed from the dictionary
        // in finally on every path.
        if (stage != "before_start") req["logout_token"] = logoutToken;
        try
        {
            var res = EntryTransport.Request(req);
            if (!(bool)res["ok"]) { EntryApp.Log("guard report refused: " + Convert.ToString(res["code"])); return false; }
            // Server settings take effect before the version comparison.
            if (res.ContainsKey("settings")) ApplySettings(res["settings"]);
            // The server points out newer rules; catch up outside the scan path.
            if (res.ContainsKey("rules_version") && Convert.ToInt32(res["rules_version"]) != RulesVersion) Fetch();
            return true;
        }
        catch (Exception e) { EntryApp.Log("guard report failed: " + EntryTransport.FailureCode(e)); return false; }
        finally { req.Remove("logout_token"); }
    }

    /// <summary>
    /// Maps a rule category to a display label; unknown or null categories get no label.
    /// </summary>
    private static readonly Dictionary<string, string> Categories = new Dictionary<string, string>
    {
        { "memory", "메모리 변조" }, { "packet", "패킷 변조" }, { "macro", "매크로(자동 입력)" },
        { "speed", "속도 변조" }, { "injector", "프로그램 주입" }, { "debugger", "디버거 연결" }
    };

    /// <summary>
    /// Falls back to the given text, or a generic one when it is null, if there are no hits.
    /// Otherwise it picks a heading by stage ("before_start", "login", anything else meaning
    /// in-game) and a closing hint that asks to disconnect the debugger when any hit is a debugger
    /// rule.
    /// </summary>
    internal static string Message(string stage, List<GuardHit> hits, string fallback = null)
    {
        var lines = new List<string>();
        foreach (var hit in hits)
        {
            Categories.TryGetValue(hit.Rule.Category ?? "", out string label);
            // The label is appended unless the category is debugger or the name already contains
            // it; e.g. rule "A" in category "speed" gives "· A (label)", and two hits of one rule
            // give one line.
            var line = "· " + hit.Rule.Name + (label != null && hit.Rule.Category != "debugger" && hit.Rule.Name.IndexOf(label, StringComparison.Ordinal) < 0 ? " (" + label + ")" : "");
            if (!lines.Contains(line)) lines.Add(line);
        }
        if (lines.Count == 0) return fallback ?? "보안 검사에서 사용할 수 없는 프로그램이 확인되었습니다. 해당 프로그램을 종료한 뒤 카오시아 런처에서 다시 시작해 주세요.";
        var head = stage == "before_start" ? "다음 프로그램이 실행 중이라 게임을 시작할 수 없습니다."
            : stage == "login" ? "다음 프로그램이 실행 중이라 접속할 수 없습니다."
            : "게임 중 다음 프로그램의 실행이 확인되어 게임을 종료했습니다.";
        var tail = hits.Any(h => h.Rule.Category == "debugger") ? "디버거 연결을 끊고" : "해당 프로그램을 완전히 종료한 뒤";
        return head + "\n\n" + string.Join("\n", lines) + "\n\n" + tail + " 카오시아 런처에서 다시 게임을 시작해 주세요.";
    }
}

// Map-resource integrity check performed locally. The manifest next to the
// game feeds SHA-256 comparisons so a substituted/damaged map file cannot
// pass as intact. The verification cache avoids re-hashing unchanged files.
internal static class MapResourceCheck
{
    /// <summary>
    /// Read from the game root.
    /// </summary>
    internal const string ManifestName = "sgres-manifest.json";
    /// <summary>
    /// Stored in the Config folder.
    /// </summary>
    internal const string CacheName = "~sgres-verified.json";
    // Hashing stops after this budget; the remaining files are deferred.
    internal static long BudgetMilliseconds = 60000;
    /// <summary>
    /// A cache of another version is ignored; a manifest with more than 20000 files is rejected.
    /// </summary>
    private const int CacheVersion = 1, MaxFiles = 20000;
    /// <summary>
    /// The two recall attributes and Offline mark files whose data is not local; any one of them
    /// makes a file count as Remote instead of being hashed.
    /// </summary>
    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000, RecallOnDataAccess = (FileAttributes)0x400000;
    private const FileAttributes CloudOnly = FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess;

    /// <summary>
    /// Enabled stays false when there is no manifest or the manifest or folder cannot be read, and
    /// Skipped names the reason in the latter two cases.
    /// </summary>
    internal sealed class Report
    {
        internal bool Enabled;
        internal string Skipped;   // Why the check did not run.
        internal int Total, Hashed, Cached, Locked, Remote, Deferred;
        internal long HashedBytes, Milliseconds;
        internal bool CacheRead, CacheWritten;
        internal string CacheError;
        // Files whose size or hash differs, or that could not be read.
        internal readonly List<string> Damaged = new List<string>();
        internal readonly List<string> Missing = new List<string>();
        internal int Problems { get { return Damaged.Count + Missing.Count; } }
    }

    /// <summary>
    /// One manifest row: lowercase file name, expected length and lowercase hex SHA-256.
    /// </summary>
    private sealed class Want { internal string Name, Sha256; internal long Bytes; }
    /// <summary>
    /// A new serializer on each access, allowing up to 16 MiB of JSON for the manifest and cache.
    /// </summary>
    private static JavaScriptSerializer Json
    {
        get { var j = new JavaScriptSerializer(); j.MaxJsonLength = 16777216; j.RecursionLimit = 16; return j; }
    }

    /// <summary>
    /// Clamps done into 0..total and formats both with invariant grouping, e.g. (1500, 12000) shows
    /// "1,500/12,000"; a total of zero or less omits the count.
    /// </summary>
    internal static string ProgressText(int done, int total)
    {
        var c = System.Globalization.CultureInfo.InvariantCulture;
        return total <= 0 ? "TALMELIN\n지도 파일 확인 중…\n처음 한 번은 시간이 걸릴 수 있습니다."
            : "TALMELIN\n지도 파일 확인 중… (" + Math.Max(0, Math.Min(done, total)).ToString("N0", c) + "/" + total.ToString("N0", c) + ")\n처음 한 번은 시간이 걸릴 수 있습니다.";
    }

    internal static string Notice(Report report)
    {
        // Damaged names come first, then missing ones tagged as absent; seven names give five
        // lines plus one counting the other 2.
        var names = report.Damaged.Concat(report.Missing.Select(n => n + " (없음)")).ToList();
        var lines = new List<string>();
        lines.Add("지도 파일 " + names.Count + "개가 손상되었거나 없습니다.");
        foreach (var n in names.Take(5)) lines.Add("· " + n);
        if (names.Count > 5) lines.Add("· 그 밖 " + (names.Count - 5) + "개");
        lines.Add("");
        lines.Add("이 파일을 쓰는 지역에 들어가면 '메모리가 부족합니다' 오류로 게임이 멈출 수 있습니다.");
        lines.Add("카오시아 클라이언트를 다시 받아 SGRes 폴더를 덮어쓴 뒤 런처로 다시 시작해 주세요.");
        lines.Add("");
        lines.Add("확인을 누르면 게임을 그대로 시작합니다.");
        return string.Join("\n", lines);
    }

    internal static string Summary(Report r)
    {
        // HashedBytes >> 20 gives whole MiB, so 3,500,000 bytes shows mb=3; the cache shows
        // "unchanged" when no write was tried.
        return "map resources checked; files=" + r.Total + " hashed=" + r.Hashed + " cached=" + r.Cached
            + " locked=" + r.Locked + " remote=" + r.Remote + " deferred=" + r.Deferred + " mb=" + (r.HashedBytes >> 20)
            + " ms=" + r.Milliseconds + " damaged=" + r.Damaged.Count
            + " missing=" + r.Missing.Count + " cache=" + (r.CacheWritten ? "saved" : r.CacheError == null ? "unchanged" : "not saved (" + r.CacheError + ")");
    }

    /// <summary>
    /// Any structural problem throws InvalidDataException, which Run turns into Skipped, so a bad
    /// manifest disables the check rather than flagging files.
    /// </summary>
    private static List<Want> ReadManifest(string path)
    {
        var root = Json.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as IDictionary<string, object>;
        var files = root != null && root.ContainsKey("files") ? root["files"] as IDictionary<string, object> : null;
        if (files == null || files.Count == 0 || files.Count > MaxFiles) throw new InvalidDataException("map resource list");
        var result = new List<Want>();
        foreach (var e in files)
        {
            var d = e.Value as IDictionary<string, object>;
            long bytes;
            var sha = d != null && d.ContainsKey("sha256") ? d["sha256"] as string : null;
            // Each row needs a non-negative byte count, 64 lowercase hex digits and a key of
            // 1..128 lowercase characters without invalid file-name characters, so a name cannot
            // reach outside the SGRes folder.
            if (d == null || !d.ContainsKey("bytes") || !long.TryParse(Convert.ToString(d["bytes"], System.Globalization.CultureInfo.InvariantCulture), out bytes) || bytes < 0
                || sha == null || !System.Text.RegularExpressions.Regex.IsMatch(sha, @"\A[0-9a-f]{64}\z")
                || e.Key.Length == 0 || e.Key.Length > 128 || e.Key != e.Key.ToLowerInvariant()
                || e.Key.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException("map resource row");
            result.Add(new Want { Name = e.Key, Bytes = bytes, Sha256 = sha });
        }
        return result;
    }

    /// <summary>
    /// A missing, unreadable, wrongly versioned or malformed cache yields an empty map. CacheRead
    /// is set only after the files section is read, and its absence forces a rewrite.
    /// </summary>
    private static Dictionary<string, string> ReadCache(string path, Report report)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(path)) return result;
            var root = Json.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as IDictionary<string, object>;
            if (root == null || !root.ContainsKey("version") || Convert.ToInt32(root["version"]) != CacheVersion || !root.ContainsKey("files")) return result;
            var files = root["files"] as IDictionary<string, object>;
            if (files == null) return result;
            // Non-string values are skipped.
            foreach (var e in files) { var stamp = e.Value as string; if (stamp != null) result[e.Key] = stamp; }
            report.CacheRead = true;
        }
        catch { result.Clear(); }
        return result;
    }

    private static SHA256 Hasher()
    {
        // The CryptoServiceProvider is preferred, and SHA256.Create is the fallback if it cannot
        // be built.
        try { return new SHA256CryptoServiceProvider(); }
        catch { return SHA256.Create(); }
    }

    private static string Hash(SHA256 sha, string path, byte[] buffer)
    {
        // Resets state left by the previous file, since one hasher serves the whole run.
        sha.Initialize();
        // Sharing ReadWrite and Delete lets it open files that other processes hold open; data
        // streams through the caller's 1 MiB buffer.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 12, FileOptions.SequentialScan))
        {
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) sha.TransformBlock(buffer, 0, read, null, 0);
        }
        // A zero-length final block completes the hash.
        sha.TransformFinalBlock(buffer, 0, 0);
        // Lowercase hex without dashes, matching the manifest format.
        return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
    }

    private static string Stamp(FileInfo info, Want want)
    {
        var c = System.Globalization.CultureInfo.InvariantCulture;
        // Length, write time and expected hash together, so a changed file or a new manifest hash
        // invalidates the entry.
        return info.Length.ToString(c) + ":" + info.LastWriteTimeUtc.Ticks.ToString(c) + ":" + want.Sha256;
    }

    internal static Report Run(string root, Action<int, int> progress)
    {
        return Run(Path.Combine(root, ManifestName), Path.Combine(root, "SGRes"), Path.Combine(root, "Config"), progress);
    }

    /// <summary>
    /// Each file is checked in this order: missing, size mismatch, cache hit, cloud-only, budget,
    /// hash. Only cache hits and freshly verified files enter the new cache, so remote, deferred,
    /// locked and bad files are checked again next run.
    /// </summary>
    internal static Report Run(string manifestPath, string folder, string configFolder, Action<int, int> progress)
    {
        var report = new Report();
        // No manifest means the check is disabled and no reason is given.
        if (!File.Exists(manifestPath)) return report;
        var timer = Stopwatch.StartNew();
        List<Want> want;
        try { want = ReadManifest(manifestPath); }
        catch (Exception e) { report.Skipped = "list " + e.GetType().Name; return report; }
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            // Keys are lowercased to match manifest names whatever the case on disk; a missing
            // folder makes every entry Missing.
            if (Directory.Exists(folder))
                foreach (var path in Directory.GetFiles(folder))
                    files[Path.GetFileName(path).ToLowerInvariant()] = path;
        }
        catch (Exception e) { report.Skipped = "folder " + e.GetType().Name; return report; }
        report.Enabled = true;
        report.Total = want.Count;
        var cachePath = Path.Combine(configFolder, CacheName);
        var cache = ReadCache(cachePath, report);
        var updated = new Dictionary<string, object>(StringComparer.Ordinal);
        var buffer = new byte[1 << 20];
        var sha = Hasher();
        try
        {
            for (var i = 0; i < want.Count; i++)
            {
                // The index is reported before each file, and the full count once at the end.
                if (progress != null) progress(i, want.Count);
                var item = want[i];
                string path;
                if (!files.TryGetValue(item.Name, out path)) { report.Missing.Add(item.Name); continue; }
                try
                {
                    var info = new FileInfo(path);
                    // A size mismatch is damaged without hashing.
                    if (info.Length != item.Bytes) { report.Damaged.Add(item.Name); continue; }
                    // Length, write time and expected hash form the cache stamp.
                    var attributes = info.Attributes & CloudOnly;
                    var stamp = Stamp(info, item);
                    string previous;
                    if (cache.TryGetValue(item.Name, out previous) && previous == stamp)
                    { updated[item.Name] = stamp; report.Cached++; continue; }
                    // Never hash remote/cloud-only files; past the budget, defer the rest to a later session.
                    if ((attributes & CloudOnly) != 0) { report.Remote++; continue; }
                    // Once the budget has passed, each remaining uncached file is deferred.
                    if (timer.ElapsedMilliseconds > BudgetMilliseconds) { report.Deferred++; continue; }
                    var digest = Hash(sha, path, buffer);
                    report.Hashed++;
                    report.HashedBytes += info.Length;
                    if (digest != item.Sha256) { report.Damaged.Add(item.Name); continue; }
                    info.Refresh(); // Cache only verified metadata that was unchanged during the hash.
                    // If length or write time changed during hashing, the file stays out of the
                    // cache and is hashed again next run.
                    if (Stamp(info, item) == stamp) updated[item.Name] = stamp;
                }
                catch (IOException e)
                {
                    // The low 16 bits of the HRESULT give the Win32 code: 32 (sharing violation)
                    // and 33 (lock violation) count as Locked, and any other I/O error as Damaged.
                    var code = System.Runtime.InteropServices.Marshal.GetHRForException(e) & 0xFFFF;
                    if (code == 32 || code == 33) report.Locked++; else report.Damaged.Add(item.Name);
                }
                catch (UnauthorizedAccessException) { report.Damaged.Add(item.Name); }
            }
        }
        finally { if (sha != null) sha.Dispose(); }
        if (progress != null) progress(want.Count, want.Count);
        // Rewrite the cache only when it changed or could not be read.
        if (updated.Count != cache.Count || !updated.All(p => { string value; return cache.TryGetValue(p.Key, out value) && value == (string)p.Value; })
            || !report.CacheRead)
        {
            try
            {
                // A write failure only sets CacheError and does not change the check result.
                Directory.CreateDirectory(configFolder);
                File.WriteAllText(cachePath, Json.Serialize(new Dictionary<string, object>
                {
                    { "version", CacheVersion },
                    { "files", updated }
                }), new UTF8Encoding(false));
                report.CacheWritten = true;
            }
            catch (Exception e) { report.CacheError = e.GetType().Name; }
        }
        // The total includes manifest and cache reading.
        report.Milliseconds = timer.ElapsedMilliseconds;
        return report;
    }
}
