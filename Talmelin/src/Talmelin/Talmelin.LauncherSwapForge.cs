/*
 * Plain records for a launcher release swap: release metadata, saved swap state, a journal of old
 * and new hashes, and a result.
 */
namespace Talmelin
{
    // Data-only records for the launcher release swap.
    public sealed class LauncherRelease { public int schema; public string kind; public long version; public string file; public string target; public long bytes; public string sha256; }
    public sealed class LauncherSwapState { public long version; public string sha256; public string updatedAt; public string actor; public string[] history; }
    public sealed class LauncherSwapJournal { public string id; public string target; public string oldSha256; public string newSha256; public long version; }
    /// <summary>
    /// ToString gives Outcome alone, or "Outcome - Detail" when Detail is not empty.
    /// </summary>
    public sealed class LauncherSwapResult { public string Outcome; public string Detail; public LauncherRelease Release; public override string ToString() { return Outcome + (string.IsNullOrEmpty(Detail) ? "" : " - " + Detail); } }
}
