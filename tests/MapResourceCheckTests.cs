/*
 * Tests the map resource check against a manifest that lists each map file's byte count and
 * lowercase SHA-256. The check finds files whose hash differs and files that are absent. It keeps
 * a cache of files that passed, so a later run hashes only what still needs it, and it turns
 * itself off when the manifest is rejected.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class MapResourceCheckTests
{
    private static string Row(string name, byte[] data)
    {
        // This builds one manifest entry in the form the check reads: the name, the length, and
        // the hex digest without dashes, in lower case.
        var sha = BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        return "\"" + name + "\":{\"bytes\":" + data.Length + ",\"sha256\":\"" + sha + "\"}";
    }

    [Fact]
    public void FindsDamagedAndMissingFilesAndCachesIntactOnes()
    {
        var root = Path.Combine(Path.GetTempPath(), "sgres-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "SGRes"));
        var intact = Encoding.ASCII.GetBytes("intact map");
        var damaged = Encoding.ASCII.GetBytes("damaged map");
        File.WriteAllBytes(Path.Combine(root, "SGRes", "A.MAP"), intact);
        // The damaged file has the same 11-byte length as the listed content but different bytes,
        // so only the hash can catch it. A.MAP on disk is still matched by the listed name
        // "a.map".
        File.WriteAllBytes(Path.Combine(root, "SGRes", "b.map"), Encoding.ASCII.GetBytes("DAMAGED MAP"));
        File.WriteAllText(Path.Combine(root, MapResourceCheck.ManifestName),
            "{\"files\":{" + Row("a.map", intact) + "," + Row("b.map", damaged) + "," + Row("c.map", intact) + "}}");

        var first = MapResourceCheck.Run(root, null);
        Assert.True(first.Enabled);
        Assert.Equal(new[] { "b.map" }, first.Damaged);
        Assert.Equal(new[] { "c.map" }, first.Missing);
        // Both files present are hashed. The missing c.map is reported with an "(없음)" marker in
        // the notice.
        Assert.Equal(2, first.Hashed);
        Assert.True(first.CacheWritten);
        Assert.Contains("· c.map (없음)", MapResourceCheck.Notice(first));

        var second = MapResourceCheck.Run(root, null);
        // On the rerun, only the intact file comes from the cache. The damaged file is hashed
        // again, and because nothing new passed, the cache is not rewritten.
        Assert.Equal(1, second.Cached);
        Assert.Equal(1, second.Hashed);
        Assert.False(second.CacheWritten);

        // A manifest whose only entry has an upper-case name is rejected, which disables the check
        // and records the exception type in Skipped.
        File.WriteAllText(Path.Combine(root, MapResourceCheck.ManifestName), "{\"files\":{" + Row("A.map", intact) + "}}");
        var bad = MapResourceCheck.Run(root, null);
        Assert.False(bad.Enabled);
        Assert.Equal("list InvalidDataException", bad.Skipped);
        Directory.Delete(root, true);
    }
}
