/*
 * Runs Vault.Check over small vaults built with Temp's helpers and damaged by hand. It then
 * asserts on the report: the file count, the damage as kind and name pairs, and the counts of
 * leftover blobs, leftover temporary files and orphans. Progress goes through SyncProgress, so
 * each byte count is summed before the assertions run.
 */
using Strongbox.Core;

namespace Strongbox.Core.Tests;

public class CheckTests : Temp
{
    [Fact]
    public void CleanVaultChecksClean()
    {
        using var v = NewVault();
        // One byte past a chunk, so a.bin fills a second chunk, while b.bin is empty and sits in
        // folder F. The progress total is their sizes summed: ChunkSize + 1 + 0.
        Add(v, "a.bin", Bytes(Crypto.ChunkSize + 1));
        Add(v, "b.bin", Bytes(0), v.CreateFolder(Vault.Root, "F").Id);
        long reported = 0;
        var r = v.Check(new SyncProgress(n => reported += n), default);
        Assert.Equal(2, r.Files);
        Assert.Empty(r.Damage);
        Assert.Equal(Crypto.ChunkSize + 1, reported);
        Assert.Equal((0, 0, 0), (r.LeftoverBlobs, r.LeftoverTemp, r.Orphans));
    }

    [Fact]
    public void EachKindOfDamageIsReported()
    {
        using var v = NewVault();
        var changed = Add(v, "changed.bin", Bytes(5000));
        var missing = Add(v, "missing.bin", Bytes(10));
        var record = Add(v, "record.bin", Bytes(10));
        Flip(BlobPath(changed), 100);
        File.Delete(BlobPath(missing));
        Flip(RecordPath(record), 30);
        // A lone brace does not parse as JSON, so the header is reported as damage with an empty
        // name, as the unreadable record is.
        File.WriteAllText(Path.Combine(VaultDir, "strongbox.vault"), "{");

        var r = v.Check(null, default);
        Assert.Equal(
            [new("data", "changed.bin"), new("data-missing", "missing.bin"), new("header", ""), new("record", "")],
            r.Damage.OrderBy(d => d.Kind).ToList());
        // The damaged record's blob is no longer pointed at.
        Assert.Equal(1, r.LeftoverBlobs);
    }

    [Fact]
    public void LeftoversAndOrphansAreCounted()
    {
        using var v = NewVault();
        var folder = v.CreateFolder(Vault.Root, "lost");
        Add(v, "orphan.txt", Bytes(10), folder.Id);
        // With the folder's record gone, orphan.txt names a parent that no longer exists and is
        // counted as an orphan, not as damage.
        File.Delete(RecordPath(folder));
        // Shaped like a blob's path, but no record points at it, so it is one leftover blob.
        var stray = Path.Combine(VaultDir, "d", "ab", "ab" + new string('0', 30));
        Directory.CreateDirectory(Path.GetDirectoryName(stray)!);
        File.WriteAllText(stray, "x");
        File.WriteAllText(Path.Combine(VaultDir, "strongbox.vault.tmp"), "x");

        var r = v.Check(null, default);
        Assert.Empty(r.Damage);
        Assert.Equal((1, 1, 1), (r.LeftoverBlobs, r.LeftoverTemp, r.Orphans));
    }

    [Fact]
    public void CancelStopsTheCheck()
    {
        using var v = NewVault();
        Add(v, "a.bin", Bytes(10));
        Assert.Throws<OperationCanceledException>(() => v.Check(null, new CancellationToken(true)));
    }

    private sealed class SyncProgress(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
