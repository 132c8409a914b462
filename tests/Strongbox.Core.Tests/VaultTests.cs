/*
 * Exercises Vault end to end on disk: opening with a password or recovery key, changing the
 * password, and storing and exporting files. It also covers damaged blobs, records and headers,
 * moves, the bin, leftovers, read-only use and native against managed Argon2id. Several tests
 * close a vault and open it again, so what they check is what reached the disk, not only one
 * instance's memory.
 */
using Strongbox.Core;

namespace Strongbox.Core.Tests;

public class VaultTests : Temp
{
    [Fact]
    public void CreatedVaultOpensWithItsPasswordOnly()
    {
        NewVault().Dispose();
        Assert.True(VaultHeader.IsVault(VaultDir));
        // A vault just made has no recovery key, and a wrong password throws WrongSecretException
        // rather than returning.
        using (var v = Vault.Open(VaultDir, Pw("correct horse"))) Assert.False(v.HasRecoveryKey);
        Assert.Throws<WrongSecretException>(() => Vault.Open(VaultDir, Pw("wrong horse")));
    }

    [Fact]
    public void ChangedPasswordReplacesTheOld()
    {
        using (var v = NewVault())
        {
            v.ChangePassword(Pw("new battery"), Quick);
            Assert.True(v.VerifyPassword(Pw("new battery")));
        }
        Assert.Throws<WrongSecretException>(() => Vault.Open(VaultDir, Pw("correct horse")));
        Vault.Open(VaultDir, Pw("new battery")).Dispose();
    }

    [Fact]
    public void RecoveryKeyReadsBackAndOpensTheVault()
    {
        string text;
        byte[] data = Bytes(3000);
        using (var v = NewVault())
        {
            text = v.NewRecoveryKey();
            Add(v, "a.bin", data);
        }
        // The key still parses with its hyphens turned to spaces and its letters lowered. The file
        // added after the key was made is read back through it below.
        var typed = text.Replace("-", " ").ToLowerInvariant();
        using (var parsed = Crypto.ParseRecovery(typed)) Assert.NotNull(parsed);
        // One character changed fails the check, and one left out leaves the key incomplete.
        var wrong = (text[0] == '0' ? "1" : "0") + text[1..];
        // wrong swaps the first character for 0, or for 1 when it already is 0, so it differs from
        // the key in exactly one character.
        Assert.Null(Crypto.ParseRecovery(wrong));
        Assert.Null(Crypto.ParseRecovery(text[..^1]));
        Assert.Throws<WrongSecretException>(() => Vault.OpenWithRecoveryKey(VaultDir, wrong));

        using var opened = Vault.OpenWithRecoveryKey(VaultDir, typed);
        Assert.Equal(data, ReadAll(opened, opened.Children(Vault.Root).Single()));
    }

    /// <summary>
    /// The sizes cover an empty file, one under a chunk, exactly one chunk, and three chunks plus
    /// part of a fourth.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(1500)]
    [InlineData(Crypto.ChunkSize)]
    [InlineData(3 * Crypto.ChunkSize + 17)]
    public void FilesComeBackByteForByte(int size)
    {
        var data = Bytes(size);
        using var v = NewVault();
        var n = Add(v, "f.bin", data);
        Assert.Equal(size, n.Size);
        // The blob's length follows from the padded size alone, so it is checked against the same
        // Crypto helpers rather than against the data.
        Assert.Equal(5 + Crypto.PrefixBytes + Crypto.ChunkAreaLength(Crypto.PaddedLength(size)), new FileInfo(BlobPath(n)).Length);
        Assert.Equal(data, ReadAll(v, n));

        var dest = Path.Combine(Dir, "out.bin");
        v.ExportFile(n, dest);
        Assert.Equal(data, File.ReadAllBytes(dest));
    }

    [Fact]
    public void ChangedByteInBlobIsDamage()
    {
        using var v = NewVault();
        var n = Add(v, "f.bin", Bytes(2 * Crypto.ChunkSize));
        // In the last chunk, beyond what a reader of the data reaches first.
        Flip(BlobPath(n), new FileInfo(BlobPath(n)).Length - 40);
        // ReadAll reads to the end and then calls VerifyTail, so a flipped byte in the last chunk
        // still throws here.
        Assert.Throws<VaultDamagedException>(() => ReadAll(v, n));
        // Exported, the damaged file is reported and not left behind.
        Assert.Equal([n], v.Export(n, Path.Combine(Dir, "out")));
        Assert.False(File.Exists(Path.Combine(Dir, "out", "f.bin")));

        // With its data gone, an export over a file already there fails and leaves that file as it was.
        File.Delete(BlobPath(n));
        var there = Path.Combine(Dir, "there.bin");
        File.WriteAllText(there, "mine");
        Assert.Throws<VaultDamagedException>(() => v.ExportFile(n, there));
        Assert.Equal("mine", File.ReadAllText(there));
    }

    [Fact]
    public void TruncatedBlobIsDamage()
    {
        using var v = NewVault();
        var n = Add(v, "f.bin", Bytes(100));
        using (var f = File.OpenWrite(BlobPath(n))) f.SetLength(f.Length - 1);
        Assert.Throws<VaultDamagedException>(() => ReadAll(v, n));
    }

    [Fact]
    public void ChangedByteInRecordIsDamage()
    {
        // A flipped byte in a record does not stop the vault opening. The record is listed in
        // DamagedRecords and its file drops out of the tree.
        using (var v = NewVault()) Flip(RecordPath(Add(v, "f.bin", Bytes(10))), 40);
        using var opened = Vault.Open(VaultDir, Pw("correct horse"));
        Assert.Single(opened.DamagedRecords);
        Assert.Empty(opened.Children(Vault.Root));
    }

    [Fact]
    public void FoldersAreMadeRenamedMovedBinnedAndPurged()
    {
        using var v = NewVault();
        var a = v.CreateFolder(Vault.Root, "A");
        var b = v.CreateFolder(a.Id, "B");
        var f = Add(v, "f.txt", Bytes(10), b.Id);
        // A folder named a beside A is refused, so folder names are compared without regard to
        // case.
        Assert.Throws<VaultException>(() => v.CreateFolder(Vault.Root, "a"));

        v.Rename(b, "C");
        v.Move(b, Vault.Root);
        Assert.Throws<VaultException>(() => v.Move(a, a.Id));
        Assert.Throws<VaultException>(() => v.Move(b, b.Id));

        // Only b is listed in the bin, but f counts as binned through its parent. EmptyBin then
        // removes both f's record and its blob.
        v.Delete(b);
        Assert.Equal([b], v.Bin());
        Assert.True(v.InBin(f));
        v.Restore(b);
        Assert.False(v.InBin(f));

        v.Delete(b);
        v.EmptyBin();
        Assert.Null(v.Get(f.Id));
        Assert.False(File.Exists(BlobPath(f)));

        // What was done is what another opening reads from the disk.
        using var again = Vault.Open(VaultDir, Pw("correct horse"));
        Assert.Equal(["A"], again.Children(Vault.Root).Select(n => n.Name));
    }

    [Fact]
    public async Task MoveEndsWhenTwoMachinesLeftFoldersInACycle()
    {
        // Not disposed by a using: Dispose would wait on a move that never ends.
        var v = NewVault();
        var (a, b, c) = (v.CreateFolder(Vault.Root, "A"), v.CreateFolder(Vault.Root, "B"), v.CreateFolder(Vault.Root, "C"));
        using (var other = Vault.Open(VaultDir, Pw("correct horse")))
        {
            // Each instance moves one folder into the other without seeing the other's move. On
            // disk, A's parent becomes B and B's parent becomes A.
            v.Move(a, b.Id);
            other.Move(other.Get(b.Id)!, a.Id);
        }
        v.Reload();
        // If the move loops, WaitAsync fails the test with a TimeoutException after 20 seconds,
        // though the task itself keeps running.
        await Task.Run(() => v.Move(c, a.Id)).WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(a.Id, c.Parent);
        v.Dispose();
    }

    [Fact]
    public void RemoveLeftoversSweepsOnlyUnusedPieces()
    {
        using var v = NewVault();
        var kept = Add(v, "kept.bin", Bytes(10));
        var stray = Path.Combine(VaultDir, "d", "ab", "ab" + new string('0', 30));
        var tmp = Path.Combine(VaultDir, "m", "cd", "cd" + new string('1', 30) + ".tmp");
        var foreign = Path.Combine(VaultDir, "d", "readme.txt");
        foreach (var p in new[] { stray, tmp, foreign })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllText(p, "x");
        }
        // Fresh leftovers may be another process's write in progress.
        Assert.Equal(0, v.RemoveLeftovers());
        // all: true also takes fresh leftovers, which here are the stray blob and the record's
        // .tmp file, 2 in all. readme.txt fits neither shape and stays, as does the live blob.
        Assert.Equal(2, v.RemoveLeftovers(all: true));
        Assert.False(File.Exists(stray) || File.Exists(tmp));
        Assert.True(File.Exists(foreign) && File.Exists(BlobPath(kept)));
    }

    [Fact]
    public void HeaderCopyIsUsedWhenTheHeaderIsDamaged()
    {
        NewVault().Dispose();
        File.WriteAllText(Path.Combine(VaultDir, "strongbox.vault"), "{ not json");
        // The vault opens from strongbox.vault.bak. Once that copy is broken too, Load rethrows
        // the first file's VaultDamagedException.
        Vault.Open(VaultDir, Pw("correct horse")).Dispose();
        File.WriteAllText(Path.Combine(VaultDir, "strongbox.vault.bak"), "{ not json");
        Assert.Throws<VaultDamagedException>(() => Vault.Open(VaultDir, Pw("correct horse")));
    }

    [Fact]
    public void ReplacedContentReadsBackAndTheOldDataGoes()
    {
        using var v = NewVault();
        var n = Add(v, "f.txt", Bytes(10));
        var old = BlobPath(n);
        // The old blob is deleted, and a fresh opening reads the new 70000 bytes.
        v.ReplaceContent(n, new MemoryStream(Bytes(70000)), 5);
        Assert.False(File.Exists(old));
        using var again = Vault.Open(VaultDir, Pw("correct horse"));
        Assert.Equal(Bytes(70000), ReadAll(again, again.Get(n.Id)!));
    }

    [Fact]
    public void ReadOnlyVaultReadsButRefusesChanges()
    {
        using (var v = NewVault()) Add(v, "f.txt", Bytes(10));
        using var ro = Vault.Open(VaultDir, Pw("correct horse"), writable: false);
        var n = ro.Search("F.TXT").Single();
        Assert.Equal(Bytes(10), ReadAll(ro, n));
        Assert.Throws<VaultReadOnlyException>(() => Add(ro, "g.txt", Bytes(1)));
        Assert.Throws<VaultReadOnlyException>(() => ro.Delete(n));
        Assert.Throws<VaultReadOnlyException>(() => ro.NewRecoveryKey());
    }

    [Fact]
    public void NativeAndManagedArgon2idAgree()
    {
        Span<byte> salt = stackalloc byte[16], native = stackalloc byte[32], managed = stackalloc byte[32];
        salt.Fill(3);
        Sodium.Argon2id("password"u8, salt, Quick, native);
        // Requires the native library to have loaded, or the comparison would be managed against
        // managed.
        Assert.True(Sodium.Native);
        // ForceManaged is static, so it is reset in finally to keep a failing call from leaving
        // later Argon2id calls on the managed path.
        Sodium.ForceManaged = true;
        try { Sodium.Argon2id("password"u8, salt, Quick, managed); }
        finally { Sodium.ForceManaged = false; }
        Assert.True(native.SequenceEqual(managed));
    }
}
