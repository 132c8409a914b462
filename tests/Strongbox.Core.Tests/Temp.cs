/*
 * Base for the test classes. Each instance, one per test under xUnit, gets its own temporary
 * folder, deleted in Dispose, along with helpers that make a vault there, add files, read them
 * back and flip bytes in place.
 */
using Strongbox.Core;

namespace Strongbox.Core.Tests;

/// <summary>A folder of its own for each test, removed afterwards, and a quick Argon2id so tests run fast.</summary>
public abstract class Temp : IDisposable
{
    protected static readonly KdfParams Quick = new(1024, 1);
    protected readonly string Dir = Directory.CreateTempSubdirectory("strongbox-test-").FullName;

    static Temp() => Vault.AllowWeakKdf = true;

    protected static Secret Pw(string text) => Secret.FromPassword(text);

    protected string VaultDir => Path.Combine(Dir, "vault");

    protected Vault NewVault(string password = "correct horse") => Vault.Create(VaultDir, Pw(password), Quick);

    /// <summary>
    /// Byte i is i × 7 + i / 251 cut to a byte, so Bytes(3) is 0, 7, 14.
    /// </summary>
    protected static byte[] Bytes(int n) => Enumerable.Range(0, n).Select(i => (byte)(i * 7 + i / 251)).ToArray();

    protected static Node Add(Vault v, string name, byte[] data, string parent = Vault.Root) =>
        v.AddFile(parent, name, new MemoryStream(data), 1, 2);

    protected static byte[] ReadAll(Vault v, Node n)
    {
        using var s = v.OpenRead(n);
        var copy = new MemoryStream();
        s.CopyTo(copy);
        s.VerifyTail();
        return copy.ToArray();
    }

    /// <summary>
    /// Blobs and records sit in folders named for their id's first two characters, so content ab…
    /// lives at d/ab/ab….
    /// </summary>
    protected string BlobPath(Node n) => Path.Combine(VaultDir, "d", n.Content[..2], n.Content);
    protected string RecordPath(Node n) => Path.Combine(VaultDir, "m", n.Id[..2], n.Id);

    protected static void Flip(string path, long at)
    {
        var bytes = File.ReadAllBytes(path);
        bytes[at] ^= 1;
        File.WriteAllBytes(path, bytes);
    }

    public void Dispose() => Directory.Delete(Dir, recursive: true);
}
