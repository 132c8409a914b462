/*
 * Round-trips a folder through SingleFile.Encrypt and Decrypt, and checks how Decrypt handles a
 * wrong password, a flipped byte and hostile archive entries. Seal lets a test write its own tar
 * stream into the encrypted file, which is how entries that no real folder would yield get in.
 */
using System.Formats.Tar;
using Strongbox.Core;

namespace Strongbox.Core.Tests;

public class SingleFileTests : Temp
{
    private string Sent => Path.Combine(Dir, "sent.strongbox");

    /// <summary>
    /// Builds a.bin of 2 × ChunkSize + 5 bytes and sub/b.txt of 3 bytes, 2 × ChunkSize + 8 in all,
    /// plus the empty folder sub/empty. Both the progress total and Extracted's byte count must
    /// reach that sum.
    /// </summary>
    private string Source()
    {
        var source = Path.Combine(Dir, "report");
        Directory.CreateDirectory(Path.Combine(source, "sub", "empty"));
        File.WriteAllBytes(Path.Combine(source, "a.bin"), Bytes(Crypto.ChunkSize * 2 + 5));
        File.WriteAllBytes(Path.Combine(source, "sub", "b.txt"), Bytes(3));
        return source;
    }

    [Fact]
    public void FolderGoesThroughUnchanged()
    {
        var source = Source();
        long reported = 0;
        SingleFile.Encrypt(source, Sent, Pw("pass"), Quick, new SyncProgress(n => reported += n));
        Assert.True(SingleFile.Looks(Sent));
        Assert.False(SingleFile.Looks(Path.Combine(source, "a.bin")));
        Assert.Equal(Crypto.ChunkSize * 2 + 8, reported);

        // Decrypt recreates the folder under its own name, out/report, and reports two files,
        // their bytes and nothing skipped.
        var r = SingleFile.Decrypt(Sent, Path.Combine(Dir, "out"), Pw("pass"));
        Assert.Equal(new Extracted(2, Crypto.ChunkSize * 2 + 8, 0), r);
        var back = Path.Combine(Dir, "out", "report");
        Assert.Equal(File.ReadAllBytes(Path.Combine(source, "a.bin")), File.ReadAllBytes(Path.Combine(back, "a.bin")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(source, "sub", "b.txt")), File.ReadAllBytes(Path.Combine(back, "sub", "b.txt")));
        Assert.True(Directory.Exists(Path.Combine(back, "sub", "empty")));
    }

    [Fact]
    public void WrongPasswordIsRefused()
    {
        SingleFile.Encrypt(Source(), Sent, Pw("pass"), Quick);
        Assert.Throws<WrongSecretException>(() => SingleFile.Decrypt(Sent, Path.Combine(Dir, "out"), Pw("other")));
    }

    [Fact]
    public void ChangedByteLeavesNothingBehind()
    {
        SingleFile.Encrypt(Source(), Sent, Pw("pass"), Quick);
        // Flips a byte 100 from the end, and afterwards the destination folder must not even
        // exist.
        Flip(Sent, new FileInfo(Sent).Length - 100);
        var dest = Path.Combine(Dir, "out");
        Assert.Throws<VaultDamagedException>(() => SingleFile.Decrypt(Sent, dest, Pw("pass")));
        Assert.False(Directory.Exists(dest));
    }

    [Fact]
    public void EntryOutsideTheFolderIsSkipped()
    {
        // A sender with the password can put any names in; these are refused, the rest extracted.
        SingleFile.Seal(Sent, Pw("pass"), Quick, sealing =>
        {
            // leaveOpen keeps the sealing stream open when the tar writer is disposed, so Seal can
            // still finish with it.
            using var tar = new TarWriter(sealing, TarEntryFormat.Pax, leaveOpen: true);
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "../escaped.txt") { DataStream = new MemoryStream([1, 2]) });
            // A link to an absolute path outside the destination.
            tar.WriteEntry(new PaxTarEntry(TarEntryType.SymbolicLink, "link") { LinkName = "/etc/passwd" });
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "fine.txt") { DataStream = new MemoryStream([3]) });
        });
        var r = SingleFile.Decrypt(Sent, Path.Combine(Dir, "out"), Pw("pass"));
        Assert.Equal((1, 2), (r.Files, r.Skipped));
        // Had the ../ been followed from out, escaped.txt would have landed in Dir itself.
        Assert.False(File.Exists(Path.Combine(Dir, "escaped.txt")));
        Assert.False(File.Exists(Path.Combine(Dir, "out", "link")));
        Assert.True(File.Exists(Path.Combine(Dir, "out", "fine.txt")));
    }

    private sealed class SyncProgress(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
