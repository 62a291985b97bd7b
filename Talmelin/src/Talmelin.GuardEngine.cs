using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

// One rule of a bundle: what to look for (Match) and where (Scope: process, module or debugger).
internal sealed class GuardRule
{
    internal string Key, Name, Category, Action, Scope;
    internal string[] Match;
}

// A rule that matched, with the names it matched ("debugger" for a debugger hit).
internal sealed class GuardHit
{
    internal GuardRule Rule;
    internal List<string> Kinds;
}

// The game's own images and modules, which rules must never report.
internal sealed class GuardProtection
{
    private readonly Dictionary<string, HashSet<string>> images = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
    private readonly HashSet<string> modules = new HashSet<string>(StringComparer.Ordinal);

    internal void AddImage(string image, string[] categories)
    {
        // Process names are compared lower-cased and without extension, as the scanner collects them.
        var name = Path.GetFileNameWithoutExtension(image ?? "").ToLowerInvariant();
        HashSet<string> set;
        if (!images.TryGetValue(name, out set)) images[name] = set = new HashSet<string>(StringComparer.Ordinal);
        set.UnionWith(categories);
    }

    internal void AddModule(string name)
    {
        modules.Add((name ?? "").ToLowerInvariant());
    }

    internal bool ProtectsImage(string image, string category)
    {
        HashSet<string> set;
        return category != null && images.TryGetValue(image, out set) && set.Contains(category);
    }

    internal bool ProtectsModule(string name) { return modules.Contains(name); }
}

// What one scan saw; modules and the debugger state only when a rule needs them.
internal sealed class GuardSnapshot
{
    internal readonly List<string> Processes = new List<string>();
    internal readonly List<string> Modules = new List<string>();
    internal bool Debugger;
}

internal static class GuardScanner
{
    internal static GuardSnapshot Collect(Process game, bool modules, bool debugger)
    {
        var snapshot = new GuardSnapshot();
        foreach (var process in Process.GetProcesses())
        {
            // A process that exits while the list is read has no name left; it is skipped.
            try { snapshot.Processes.Add(process.ProcessName.ToLowerInvariant()); }
            catch (InvalidOperationException) { }
            finally { process.Dispose(); }
        }
        if (game == null) return snapshot;
        if (modules)
            foreach (ProcessModule module in game.Modules) snapshot.Modules.Add(module.ModuleName.ToLowerInvariant());
        bool present;
        if (debugger) snapshot.Debugger = EntryApp.CheckRemoteDebuggerPresent(game.Handle, out present) && present;
        return snapshot;
    }
}

internal static class GuardEngine
{
    // JSON arrays come as object[] from DeserializeObject and as ArrayList inside
    // Deserialize<Dictionary>; anything else holds no items.
    internal static IEnumerable<object> Items(object value)
    {
        var list = value as IList;
        return list == null ? Enumerable.Empty<object>() : list.Cast<object>();
    }

    internal static GuardRule ParseRule(object item)
    {
        var d = item as IDictionary<string, object>;
        if (d == null) return null;
        Func<string, string> text = name => d.ContainsKey(name) ? d[name] as string : null;
        var rule = new GuardRule
        {
            Key = text("key"), Name = text("name"), Category = text("category"), Action = text("action"), Scope = text("scope"),
            // An empty match string would match every name, so it is dropped.
            Match = Items(d.ContainsKey("match") ? d["match"] : null).Select(m => Convert.ToString(m).ToLowerInvariant()).Where(m => m.Length > 0).ToArray()
        };
        if (string.IsNullOrEmpty(rule.Key) || string.IsNullOrEmpty(rule.Name)) return null;
        if (rule.Scope == "debugger") return rule;
        return (rule.Scope == "process" || rule.Scope == "module") && rule.Match.Length > 0 ? rule : null;
    }

    internal static List<GuardHit> Evaluate(GuardRule[] rules, GuardSnapshot snapshot, GuardProtection protection)
    {
        var hits = new List<GuardHit>();
        foreach (var rule in rules)
        {
            List<string> kinds;
            if (rule.Scope == "process")
                kinds = snapshot.Processes.Where(p => !protection.ProtectsImage(p, rule.Category) && rule.Match.Any(p.Contains)).Distinct().ToList();
            else if (rule.Scope == "module")
                kinds = snapshot.Modules.Where(m => !protection.ProtectsModule(m) && rule.Match.Any(m.Contains)).Distinct().ToList();
            else
                kinds = snapshot.Debugger ? new List<string> { "debugger" } : new List<string>();
            if (kinds.Count > 0) hits.Add(new GuardHit { Rule = rule, Kinds = kinds });
        }
        return hits;
    }
}
