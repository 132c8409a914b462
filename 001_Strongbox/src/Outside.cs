using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Strongbox.Core;

namespace Strongbox;

/// <summary>
/// Decrypted copies of vault files, open in their usual programs. Each copy sits alone in a private
/// folder under <see cref="Paths.OpenDir"/> with its real name, so that program shows it. A change
/// saved there is encrypted back into the vault. Putting a copy away, or locking, overwrites it and
/// deletes it; a copy another program will not let go of becomes a straggler, tried again every two
/// seconds and at the next start.
/// </summary>
public static class Outside
{
    /// <summary>A vault's file open outside the vault.</summary>
    public sealed class Copy(Session session, Node node, string path, bool viewOnly)
    {
        public Node Node { get; } = node;
        public string Name { get; } = node.Name;

        /// <summary>Opened when the vault could not be written: a read-only file, never saved back.</summary>
        public bool ViewOnly { get; } = viewOnly;

        /// <summary>What became of the last change, as a sentence; empty until there has been one.</summary>
        public string State { get; internal set; } = "";

        internal Session Session { get; } = session;
        internal string Path { get; } = path;

        // The copy as last written out or saved back. Another length or write time is a change to save.
        internal long Length;
        internal DateTime Written;
        internal volatile bool Saving;
    }

    /// <summary>A decrypted copy that could not be removed because another program holds it open.</summary>
    public sealed class Straggler(string name, string path, string folder)
    {
        public string Name { get; } = name;

        /// <summary>The file that is held.</summary>
        public string Path { get; } = path;

        /// <summary>The name, and the programs holding it where Windows can tell.</summary>
        public string Display
        {
            get
            {
                var who = Native.WhoHolds(Path);
                return who.Count > 0 ? Name + "  (open in " + string.Join(", ", who) + ")" : Name;
            }
        }

        // Everything of the copy that is still to go: its private folder, or a lone file.
        internal string Folder { get; } = folder;
    }

    /// <summary>Copies left on disk after their vault locked or they were put away.</summary>
    public static List<Straggler> Stragglers { get; } = new();

    /// <summary>Raised when a copy is opened, saved back, put away or finally removed. May come from a worker thread.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Decrypts a file into a private folder and opens it in its usual program. It opens to view only
    /// unless <paramref name="edit"/> is asked for and the vault can be written. A file already open
    /// is shown again, not written out a second time over changes not yet saved back.
    /// </summary>
    public static void Open(Session s, Node n, bool edit)
    {
        var c = s.Outside.FirstOrDefault(o => o.Node.Id == n.Id);
        bool fresh = c == null;
        if (c == null)
        {
            var folder = Path.Combine(Paths.OpenDir, Convert.ToHexString(RandomNumberGenerator.GetBytes(8)));
            var path = Path.Combine(folder, n.Name);
            Directory.CreateDirectory(folder);
            // ExportFile verifies the whole file and deletes what it wrote if that fails.
            try { s.Vault.ExportFile(n, path); }
            catch { Directory.Delete(folder, true); throw; }
            bool viewOnly = !edit || !App.CanWrite(s);
            if (viewOnly) File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
            c = new Copy(s, n, path, viewOnly);
            var f = new FileInfo(path);
            (c.Length, c.Written) = (f.Length, f.LastWriteTimeUtc);
            s.Outside.Add(c);
            Log.Write("A file was opened outside the vault" + (viewOnly ? ", to view only." : "."));
            Changed?.Invoke();
        }
        // ErrorDialog lets Windows offer its "open with" choice for a kind of file with no program.
        try { Process.Start(new ProcessStartInfo(c.Path) { UseShellExecute = true, ErrorDialog = true })?.Dispose(); }
        catch (Win32Exception)
        {
            // Nothing opened it, and Windows has said so; a new copy is not left on the disk for nothing.
            if (fresh) Close(c);
        }
    }

    /// <summary>
    /// Every two seconds: encrypts changes saved in the copies back into their vaults, in the
    /// background, and tries again to remove the stragglers.
    /// </summary>
    public static void Poll(IEnumerable<Session> sessions)
    {
        int before = Stragglers.Count;
        Stragglers.RemoveAll(x => Clear(x.Folder) == null);
        if (Stragglers.Count != before)
        {
            Log.Write($"{before - Stragglers.Count} held decrypted copies were let go and removed.");
            Changed?.Invoke();
        }

        foreach (var s in sessions)
            foreach (var c in s.Outside)
            {
                if (c.ViewOnly || c.Saving || !Differs(c)) continue;
                c.Saving = true;
                // Busy tells a lock to wait for the save; the session's token stops a long one at lock,
                // after which SaveAll saves it again.
                Interlocked.Increment(ref s.Busy);
                Task.Run(() =>
                {
                    try { Save(c, s.Cancel.Token); }
                    finally { c.Saving = false; Interlocked.Decrement(ref s.Busy); }
                });
            }
    }

    /// <summary>Puts a copy away: saves its last change, then overwrites and deletes it.</summary>
    public static void Close(Copy c)
    {
        if (!c.ViewOnly) Save(c, CancellationToken.None);
        c.Session.Outside.Remove(c);
        PutAway(c);
        Changed?.Invoke();
    }

    /// <summary>At lock, while the vault still has its keys: saves every pending change. Returns the copies to remove.</summary>
    public static List<Copy> SaveAll(Session s)
    {
        // Quietly: the view has let go of the vault's content already, and the lock tells the window itself.
        foreach (var c in s.Outside.Where(c => !c.ViewOnly)) Save(c, CancellationToken.None, tell: false);
        return s.Outside.ToList();
    }

    /// <summary>At lock, after the vault is closed: overwrites and deletes the copies SaveAll returned.</summary>
    public static void RemoveAll(Session s, List<Copy> opened)
    {
        // No Changed here: the vault is already closed, and the lock itself tells the window.
        foreach (var c in opened)
        {
            s.Outside.Remove(c);
            PutAway(c);
        }
    }

    /// <summary>At start: removes whatever copies a crash or a power cut left behind.</summary>
    public static void CleanStart()
    {
        if (!Directory.Exists(Paths.OpenDir)) return;
        foreach (var left in Directory.GetFileSystemEntries(Paths.OpenDir))
            if (Clear(left) is { } held) Stragglers.Add(new Straggler(Path.GetFileName(held), held, left));
        if (Stragglers.Count > 0)
            Log.Write($"Start-up clean: {Stragglers.Count} decrypted copies are held open by another program; trying again.");
    }

    /// <summary>Overwrites a file with zeros, then deletes it. Throws when another program holds it open.</summary>
    public static void Wipe(string path)
    {
        // A view-only copy is marked read-only, which would refuse the overwrite.
        File.SetAttributes(path, FileAttributes.Normal);
        // FileShare.None: a file still open elsewhere is left whole and reported, not zeroed under that program.
        using (var f = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
        {
            var zeros = new byte[64 * 1024];
            for (long left = f.Length; left > 0; left -= zeros.Length)
                f.Write(zeros, 0, (int)Math.Min(left, zeros.Length));
            f.Flush(flushToDisk: true);
        }
        File.Delete(path);
    }

    static bool Differs(Copy c)
    {
        var f = new FileInfo(c.Path);
        // A program that saves by replacing the file can leave it missing for a moment.
        return f.Exists && (f.Length != c.Length || f.LastWriteTimeUtc != c.Written);
    }

    /// <summary>Encrypts a changed copy back into the vault, and says how that went in its State.</summary>
    static void Save(Copy c, CancellationToken ct, bool tell = true)
    {
        if (!Differs(c)) return;
        var f = new FileInfo(c.Path);
        // The stamp is taken before reading. A save landing during the read changes it again, and the
        // next poll picks that up.
        var (length, written) = (f.Length, f.LastWriteTimeUtc);
        string state;
        try
        {
            // The program that has it open may keep it open for writing, so reading has to share.
            using (var input = new FileStream(c.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                c.Session.Vault.ReplaceContent(c.Node, input, new DateTimeOffset(written).ToUnixTimeMilliseconds(), null, ct);
            (c.Length, c.Written) = (length, written);
            state = "Last change saved into the vault at " + DateTime.Now.ToString("t") + ".";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or VaultException)
        {
            // The stamp is left as it was, so the save is tried again at the next poll.
            state = e is VaultException ? "The last change could not be saved yet: " + e.Message
                : "The last change could not be read yet; trying again.";
            if (state != c.State) Log.Write("Saving a copy back into the vault: " + Log.Kind(e));
        }
        if (state == c.State) return;
        c.State = state;
        if (tell) Changed?.Invoke();
    }

    static void PutAway(Copy c)
    {
        var folder = Path.GetDirectoryName(c.Path)!;
        if (Clear(folder) is not { } held) return;
        Stragglers.Add(new Straggler(c.Name, held, folder));
        Log.Write("A decrypted copy is held open by another program; trying again every two seconds.");
    }

    /// <summary>
    /// Overwrites and deletes a copy's folder with everything in it, such as a program's lock file
    /// beside the copy, or a lone file. Returns the first file that would not go, or null.
    /// </summary>
    static string? Clear(string path)
    {
        bool folder = Directory.Exists(path);
        string[] files = folder ? Directory.GetFiles(path, "*", SearchOption.AllDirectories) : File.Exists(path) ? [path] : [];
        string? held = null;
        foreach (var f in files)
        {
            try { Wipe(f); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { held ??= f; }
        }
        if (held != null || !folder) return held;
        try { Directory.Delete(path, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return path; }
        return null;
    }
}
