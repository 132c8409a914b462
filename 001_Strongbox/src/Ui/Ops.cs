using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Strongbox.Core;

namespace Strongbox.Ui;

/// <summary>
/// The long file jobs of a vault view, run off the UI thread: adding files and folders, removing the
/// originals afterwards, exporting, and the sizes their progress bars need. Progress goes out as the
/// running total of bytes done.
/// </summary>
public static class Ops
{
    /// <summary>An original as it was when it was read into the vault, and the vault's copy of it.</summary>
    public sealed record Original(string Path, long Length, DateTime Written, Node Node);

    /// <summary>What an add did.</summary>
    public sealed class AddResult
    {
        public List<Original> Added { get; } = new();
        public int Failed { get; set; }

        /// <summary>Why the first file that failed was not added.</summary>
        public string FirstProblem { get; set; } = "";
    }

    // Hidden and system files are part of a folder's tree too; unreadable folders are skipped.
    static readonly EnumerationOptions Everything = new() { RecurseSubdirectories = true, AttributesToSkip = 0 };

    /// <summary>Bytes in these files and folders on disk.</summary>
    public static long SizeOf(IEnumerable<string> paths) =>
        paths.Sum(p => Directory.Exists(p) ? new DirectoryInfo(p).EnumerateFiles("*", Everything).Sum(f => f.Length)
                       : File.Exists(p) ? new FileInfo(p).Length : 0);

    /// <summary>Bytes an export of these items writes: their files, and what is in their folders.</summary>
    public static long SizeOf(Session s, IEnumerable<Node> nodes) =>
        nodes.Sum(n => n.IsFolder
            // A folder exports the binned things inside it only when it is itself in the bin.
            ? s.Vault.Descendants(n).Where(d => !d.IsFolder && (s.Vault.InBin(n) || !s.Vault.InBin(d))).Sum(d => d.Size)
            : n.Size);

    /// <summary>
    /// Encrypts files and folders into the vault folder <paramref name="into"/>. Folders keep their
    /// tree. A file that fails is counted and the rest go on.
    /// </summary>
    public static AddResult Add(Session s, string into, string[] paths, IProgress<long> progress, CancellationToken ct)
    {
        var r = new AddResult();
        var done = new Total(progress);

        void Fail(string name, Exception e)
        {
            if (r.Failed++ > 0) return;
            r.FirstProblem = "“" + name + "”: " + e switch
            {
                VaultException => e.Message,
                UnauthorizedAccessException => "Windows refused access to it.",
                _ => "it could not be read, or not stored. It may be in use, or the disk may be full.",
            };
        }

        void AddFile(string parent, string path)
        {
            ct.ThrowIfCancellationRequested();
            var name = Path.GetFileName(path);
            try
            {
                // FileShare.Read keeps writers out while it is read, so the stamp taken here is the
                // content stored. RemoveOriginals relies on that.
                using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
                var (length, written) = (input.Length, File.GetLastWriteTimeUtc(input.SafeFileHandle));
                var n = s.Vault.AddFile(parent, name, input, Ms(File.GetCreationTimeUtc(input.SafeFileHandle)), Ms(written), done, ct);
                r.Added.Add(new Original(path, length, written, n));
            }
            catch (Exception e) when (IsProblem(e)) { Fail(name, e); }
        }

        void AddFolder(string parent, string path)
        {
            ct.ThrowIfCancellationRequested();
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
            string[] folders, files;
            Node f;
            try
            {
                // An existing folder of that name is added to, as Explorer would merge it.
                f = s.Vault.EnsureFolder(parent, name);
                (folders, files) = (Directory.GetDirectories(path), Directory.GetFiles(path));
            }
            catch (Exception e) when (IsProblem(e)) { Fail(name, e); return; }
            foreach (var d in folders) AddFolder(f.Id, d);
            foreach (var x in files) AddFile(f.Id, x);
        }

        foreach (var p in paths)
            if (Directory.Exists(p)) AddFolder(into, p); else AddFile(into, p);
        return r;
    }

    /// <summary>
    /// Overwrites and deletes the originals of an add, each only if it is unchanged since it was read
    /// and identical to the vault's copy read back. Returns how many went and how many were kept.
    /// </summary>
    public static (int Removed, int Left) RemoveOriginals(Session s, AddResult added, CancellationToken ct)
    {
        int removed = 0;
        foreach (var o in added.Added)
        {
            ct.ThrowIfCancellationRequested();
            try { if (RemoveOriginal(s, o, ct)) removed++; }
            // Changed, in use, or a vault copy that does not read back whole: the original is kept.
            catch (Exception e) when (IsProblem(e)) { }
        }
        return (removed, added.Added.Count - removed);
    }

    static bool RemoveOriginal(Session s, Original o, CancellationToken ct)
    {
        var mine = GC.AllocateArray<byte>(64 * 1024, pinned: true);
        var theirs = GC.AllocateArray<byte>(64 * 1024, pinned: true);
        try
        {
            // FileShare.None: nothing can change it between the comparison and the overwrite.
            using (var file = new FileStream(o.Path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                if (file.Length != o.Length || File.GetLastWriteTimeUtc(file.SafeFileHandle) != o.Written || o.Node.Size != o.Length)
                    return false;
                using (var copy = s.Vault.OpenRead(o.Node))
                {
                    int n;
                    while ((n = copy.ReadAtLeast(theirs, theirs.Length, throwOnEndOfStream: false)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (file.ReadAtLeast(mine.AsSpan(0, n), n, throwOnEndOfStream: false) != n
                            || !mine.AsSpan(0, n).SequenceEqual(theirs.AsSpan(0, n)))
                            return false;
                    }
                    // Throws when the vault's copy fails its final check.
                    copy.VerifyTail();
                }
                file.Position = 0;
                Array.Clear(mine);
                for (long left = file.Length; left > 0; left -= mine.Length)
                    file.Write(mine, 0, (int)Math.Min(left, mine.Length));
                file.Flush(flushToDisk: true);
            }
            File.Delete(o.Path);
            return true;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(mine);
            CryptographicOperations.ZeroMemory(theirs);
        }
    }

    /// <summary>Decrypts items into <paramref name="dest"/>. Returns the damaged files, which are not written out.</summary>
    public static List<Node> Export(Session s, List<Node> nodes, string dest, IProgress<long> progress, CancellationToken ct)
    {
        var done = new Total(progress);
        return nodes.SelectMany(n => s.Vault.Export(n, dest, done, ct)).ToList();
    }

    // A problem with one file. The read-only refusal is not: it is the same for every file, and the view says it once.
    static bool IsProblem(Exception e) =>
        e is IOException or UnauthorizedAccessException || e is VaultException and not VaultReadOnlyException;

    static long Ms(DateTime utc) => new DateTimeOffset(utc).ToUnixTimeMilliseconds();

    /// <summary>Adds up the vault's byte increments into the running total the view's progress bar shows.</summary>
    sealed class Total(IProgress<long> to) : IProgress<long>
    {
        long _done;
        public void Report(long n) => to.Report(_done += n);
    }
}
