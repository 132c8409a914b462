/*
 * Keeps an encrypted folder tree on disk: a header with key slots that each wrap one random master
 * key under a password or a recovery key, one encrypted record per file or folder under "m", and
 * one encrypted content blob per file version under "d". Opening a vault unwraps the master key,
 * derives a record key from it bound to the vault id, and reads every record into an in-memory
 * node map. A parent-to-children grouping is built from that map on demand, and each change clears
 * it. Each change checks that the vault is unlocked and writable, writes to disk by
 * temp-then-rename, and puts the in-memory node back if the write fails. Dispose zeroes every key
 * and locks the vault, after which Alive makes calls throw.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Strongbox.Core;

public sealed class Vault : IDisposable
{
    /// <summary>
    /// The parent id of a top-level node, and the key under which Kids groups such nodes.
    /// </summary>
    public const string Root = "";
    /// <summary>
    /// The key under which Kids groups nodes whose parent id names nothing in the map, or names a
    /// file, so such nodes stay reachable.
    /// </summary>
    public const string Recovered = "recovered";

    /// <summary>
    /// When set, Create and ChangePassword accept KDF settings below the floor.
    /// </summary>
    internal static bool AllowWeakKdf;    // tests only

    /// <summary>
    /// Four magic bytes, one version byte and a 12-byte nonce; the ciphertext follows, then a
    /// 16-byte tag.
    /// </summary>
    private const int RecordHead = 17;
    private static readonly byte[] RecordMagic = "SBXM"u8.ToArray();
    private static readonly byte[] BlobMagic = "SBXD"u8.ToArray();

    private readonly string _folder;
    /// <summary>
    /// Guards _nodes, _kids and the swapping of _header; the AES instance has its own lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, Node> _nodes = [];
    private VaultHeader _header;
    private Secret _master, _metaKey;
    private AesGcm? _meta;
    /// <summary>
    /// Null means stale; Kids rebuilds it from _nodes, and every change to the tree sets it back to
    /// null.
    /// </summary>
    private Dictionary<string, List<Node>>? _kids;
    private bool _locked;

    public string Folder => _folder;
    public string Id => _header.VaultId;
    public bool Writable { get; set; }
    public bool HasRecoveryKey => _header.Recovery != null;
    public KdfParams Kdf => _header.Password.Kdf;
    public bool Locked => _locked;
    public IReadOnlyList<string> DamagedRecords { get; private set; } = [];

    /// <summary>
    /// Takes ownership of the master key, which Dispose later disposes. The record key comes from
    /// HKDF over the master key with the vault id as salt, so records are tied to this vault.
    /// Reload runs last, so the node map is filled before the constructor returns.
    /// </summary>
    private Vault(string folder, VaultHeader header, Secret master, bool writable)
    {
        _folder = folder;
        _header = header;
        _master = master;
        _metaKey = Crypto.Hkdf(master.Span, header.IdBytes, "strongbox/v1/meta");
        _meta = new AesGcm(_metaKey.Span, 16);
        Writable = writable;
        Reload();
    }

    // Creation and opening

    public static Vault Create(string folder, Secret password, KdfParams kdf)
    {
        // The folder check refuses even one stray entry. Only then are the "m" and "d" trees made.
        if (!kdf.AtLeastFloor && !AllowWeakKdf) throw new VaultException("Those Argon2 settings are below Strongbox's minimum.");
        // Refuse to treat an existing tree as one of ours, which would plant a header inside someone's documents.
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
            throw new VaultException("That folder is not empty. A new vault needs a folder of its own.");
        Directory.CreateDirectory(Path.Combine(folder, "m"));
        Directory.CreateDirectory(Path.Combine(folder, "d"));
        var header = new VaultHeader { VaultId = Crypto.NewId() };
        // The master key is random and never derived from the password, so changing the password
        // only rewraps it.
        var master = Secret.Random(32);
        header.Slots.Add(Slot.ForPassword(password.Span, kdf, master.Span,
            "strongbox/v1/slot|password", header.VaultId));
        // The header is on disk before the vault is returned, so a vault that is handed back can
        // be opened again.
        SaveHeader(folder, header);
        return new Vault(folder, header, master, true);
    }

    public static Vault Open(string folder, Secret password, bool writable = true)
    {
        var header = VaultHeader.Load(folder);
        // A wrong password makes the slot return null, which becomes WrongSecretException; no
        // vault object is built.
        var master = header.Password.OpenWithPassword(password.Span, "strongbox/v1/slot|password", header.VaultId)
                     ?? throw new WrongSecretException("That password does not open this vault.");
        return new Vault(folder, header, master, writable);
    }

    public static Vault OpenWithRecoveryKey(string folder, string recoveryKey, bool writable = true)
    {
        var header = VaultHeader.Load(folder);
        if (header.Recovery is not { } slot) throw new WrongSecretException("This vault has no recovery key.");
        // Parsing returns null for text that is not a complete key. The parsed secret is disposed
        // when this method returns, since only the slot needs it.
        using var secret = Crypto.ParseRecovery(recoveryKey)
                           ?? throw new WrongSecretException("That is not a complete recovery key. Check it for a mistyped character.");
        var master = slot.OpenWithRecovery(secret.Span, header.VaultId)
                     ?? throw new WrongSecretException("That recovery key does not open this vault.");
        return new Vault(folder, header, master, writable);
    }

    /// Open with the master key itself: there is nothing to prove, the key either is or is not right.
    public static Vault OpenWithMasterKey(string folder, Secret master, bool writable = true)
    {
        // Nothing here tests the key. A wrong key makes every record fail its integrity check in
        // Reload, so the vault opens with every record listed in DamagedRecords and an empty tree.
        var header = VaultHeader.Load(folder);
        return new Vault(folder, header, master, writable);
    }

    /// A copy of the master key, owned by the caller.
    public Secret CopyMasterKey() => Alive()._master.Clone();

    private static void SaveHeader(string folder, VaultHeader header)
    {
        // The main file is written first and then the copy, each by its own atomic write; Check
        // reads both and reports either one that fails.
        var bytes = header.ToJson();
        AtomicWrite(Path.Combine(folder, "strongbox.vault"), bytes, "header");
        AtomicWrite(Path.Combine(folder, "strongbox.vault.bak"), bytes, "header-copy");
    }

    private Vault Alive()
    {
        // Every public entry that touches keys or nodes goes through this, directly or through
        // RequireWritable.
        if (_locked) throw new VaultException("The vault is locked.");
        return this;
    }

    private void RequireWritable()
    {
        Alive();
        if (!Writable) throw new VaultReadOnlyException();
    }

    public bool VerifyPassword(Secret password)
    {
        // Unwraps with the candidate password and compares the result with the held master key in
        // fixed time; a wrong password yields null and so false. The unwrapped copy is disposed on
        // return.
        using var k = _header.Password.OpenWithPassword(password.Span,
            "strongbox/v1/slot|password", Id);
        return k != null && CryptographicOperations.FixedTimeEquals(k.Span, Alive()._master.Span);
    }

    public void ChangePassword(Secret newPassword, KdfParams kdf)
    {
        RequireWritable();
        if (!kdf.AtLeastFloor && !AllowWeakKdf) throw new VaultException("Those Argon2 settings are below Strongbox's minimum.");
        // The new slot, including its key derivation, is built before the lock is taken, so other
        // callers are not held up while it runs.
        var slot = Slot.ForPassword(newPassword.Span, kdf, _master.Span,
            "strongbox/v1/slot|password", Id);
        lock (_gate)
        {
            // Every slot that is not a password slot, such as the recovery slot, is carried over,
            // with the new password slot put first. _header is replaced only after SaveHeader
            // returns, so if it throws, the in-memory header stays the old one.
            var header = new VaultHeader
            {
                VaultId = Id,
                Slots = [slot, .. _header.Slots.Where(s => s.Type != "password")],
            };
            SaveHeader(_folder, header);
            _header = header;
        }
    }

    /// Generates a new recovery key, replacing any existing one, and returns it. The new key is written before
    /// the caller ever sees the text.
    public string NewRecoveryKey()
    {
        RequireWritable();
        using var secret = Secret.Random(32);
        var slot = Slot.ForRecovery(secret.Span, _master.Span, Id);
        lock (_gate)
        {
            // The new header holds exactly the password slot and the new recovery slot, so any
            // earlier recovery slot is gone once this is saved.
            var header = new VaultHeader
            {
                VaultId = Id,
                Slots = [_header.Password, slot],
            };
            SaveHeader(_folder, header);
            _header = header;
        }
        // The text is built while the secret is still alive; the using disposes it after the
        // return value is computed.
        return Crypto.RecoveryText(secret.Span);
    }

    public void RemoveRecoveryKey()
    {
        RequireWritable();
        lock (_gate)
        {
            // Keeps only the password slot; opening by recovery key then throws "has no recovery
            // key".
            var header = new VaultHeader { VaultId = Id, Slots = [_header.Password] };
            SaveHeader(_folder, header);
            _header = header;
        }
    }

    // Records

    string RecordPath(string id) => Path.Combine(_folder, "m", id[..2], id);
    string BlobPath(string id) => Path.Combine(_folder, "d", id[..2], id);

    /// <summary>
    /// Both the vault id and the item id go into the associated data, so a record or blob copied to
    /// another name or another vault fails decryption.
    /// </summary>
    byte[] MetaAad(string id) => Encoding.UTF8.GetBytes("strongbox/v1/meta|" + Id + "|" + id);
    byte[] DataAad(string id) => Encoding.UTF8.GetBytes("strongbox/v1/data|" + Id + "|" + id);

    /// Write to a temporary name, push it to the medium, then replace. After a crash either the old name or the
    /// new one is there, never a half-written one; the temporary names left behind are swept up.
    private static void AtomicWrite(string path, ReadOnlySpan<byte> bytes, string what)
    {
        // The data is written through and flushed to the medium before the rename, so the final
        // name never points at bytes that are not yet stored.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Leftovers recognises this suffix and offers such files for sweeping.
        var tmp = path + ".tmp";
        using (var s = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough))
        {
            s.Write(bytes);
            s.Flush(flushToDisk: true);
        }
        Faults.At(what + "-written");
        File.Move(tmp, path, overwrite: true);
        Faults.At(what + "-renamed");
    }

    /// <summary>
    /// Milliseconds since the Unix epoch, UTC; ExportFile converts them back with
    /// FromUnixTimeMilliseconds.
    /// </summary>
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    void WriteRecord(Node n)
    {
        // Builds [4-byte big-endian length][JSON][zero or more padding bytes] in a pinned buffer,
        // encrypts all of it, and stores it atomically under the node's id.
        using var json = new PinnedWriter(16384);
        // Room for the length, written once the text is known.
        json.Advance(4);
        // The string escaping kept here matters for the key: Parse rejects a key value that
        // contains escapes.
        using (var w = new Utf8JsonWriter(json, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, SkipValidation = true }))
        {
            w.WriteStartObject();
            w.WriteString("type", n.IsFolder ? "folder" : "file");
            w.WriteString("parent", n.Parent);
            w.WriteString("name", n.Name);
            w.WriteNumber("created", n.Created);
            w.WriteNumber("modified", n.Modified);
            // Written only when set; Parse leaves Deleted unset when the property is absent.
            if (n.Deleted is { } d) w.WriteNumber("deleted", d);
            // Parse requires a content id, a 32-byte key and a non-negative size for every file
            // record.
            if (!n.IsFolder)
            {
                w.WriteNumber("size", n.Size);
                w.WriteString("content", n.Content);
                w.WriteBase64String("key", n.Key);
            }
            w.WriteEndObject();
        }
        var jsonLength = json.Written - 4;
        // The prefix and text are rounded up to a multiple of 256, so only that bucket shows in
        // the file size. For example, 300 bytes of JSON plus 4 bytes of prefix is 304, which pads
        // to 512.
        var padded = (json.Written + 255) / 256 * 256;
        // The length is written into the reserved space only now, once the text length is known.
        BinaryPrimitives.WriteUInt32BigEndian(json.All, (uint)jsonLength);

        // Layout: 17 head bytes, then the padded ciphertext, then the 16-byte tag. A padded size
        // of 512 gives a file of 545 bytes.
        var record = new byte[RecordHead + padded + 16];
        RecordMagic.CopyTo(record, 0);
        record[4] = 1;
        var nonce = record.AsSpan(5, 12);
        // A fresh random nonce is used for each write of a record, including rewrites of the same
        // id.
        RandomNumberGenerator.Fill(nonce);
        lock (_meta!)
        {
            _meta.Encrypt(nonce, json.All[..padded], record.AsSpan(RecordHead, padded), record.AsSpan(RecordHead + padded), MetaAad(n.Id));
        }
        AtomicWrite(RecordPath(n.Id), record, "record");
    }

    /// <summary>
    /// Reverses WriteRecord. A 545-byte file gives a capacity of 512. Capacity must be a nonzero
    /// multiple of 256 no larger than 1 MiB, and the magic and version must match, before anything
    /// is decrypted.
    /// </summary>
    private Node ReadRecord(string id, string path)
    {
        var file = File.ReadAllBytes(path);
        var capacity = file.Length - RecordHead - 16;
        if (capacity < 256 || capacity % 256 != 0 || capacity > 1 << 20 || !file.AsSpan(0, 4).SequenceEqual(RecordMagic) || file[4] != 1)
            throw new VaultDamagedException("A record is not in the right form.");
        // The plaintext lives in a pinned buffer that the finally block zeroes, whether parsing
        // succeeds or throws.
        var json = GC.AllocateArray<byte>(capacity, pinned: true);
        try
        {
            try
            {
                lock (_meta!)
                {
                    // A wrong key, tampering, or a record file renamed to another id all fail here
                    // and are reported as damage.
                    _meta.Decrypt(file.AsSpan(5, 12), file.AsSpan(RecordHead, capacity), file.AsSpan(RecordHead + capacity), json, MetaAad(id));
                }
            }
            catch (CryptographicException) { throw new VaultDamagedException("A record failed its integrity check."); }
            // The prefix is clamped to int.MaxValue so that it cannot turn negative as an int. It
            // must then fit within the decrypted bytes after the prefix.
            var length = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(json), int.MaxValue);
            if (length > capacity - 4) throw new VaultDamagedException("A record is not in the right form.");
            return Parse(id, json.AsSpan(4, length));
        }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    /// <summary>
    /// Reads the top-level properties in any order and skips unknown ones. The loop stops at the
    /// first token that is not a property name, normally the closing brace. A property that is
    /// absent keeps whatever the new Node holds.
    /// </summary>
    static Node Parse(string id, ReadOnlySpan<byte> json)
    {
        var n = new Node { Id = id };
        var kind = "";
        try
        {
            var r = new Utf8JsonReader(json);
            r.Read();
            if (r.TokenType != JsonTokenType.StartObject) throw new JsonException();
            while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
            {
                // A JSON null string becomes the empty string, which the validity check below then
                // judges.
                if (r.ValueTextEquals("type")) { r.Read(); kind = r.GetString() ?? ""; }
                else if (r.ValueTextEquals("parent")) { r.Read(); n.Parent = r.GetString() ?? ""; }
                else if (r.ValueTextEquals("name")) { r.Read(); n.Name = r.GetString() ?? ""; }
                else if (r.ValueTextEquals("created")) { r.Read(); n.Created = r.GetInt64(); }
                else if (r.ValueTextEquals("modified")) { r.Read(); n.Modified = r.GetInt64(); }
                else if (r.ValueTextEquals("deleted")) { r.Read(); n.Deleted = r.GetInt64(); }
                else if (r.ValueTextEquals("size")) { r.Read(); n.Size = r.GetInt64(); }
                else if (r.ValueTextEquals("content")) { r.Read(); n.Content = r.GetString() ?? ""; }
                else if (r.ValueTextEquals("key"))
                {
                    r.Read();
                    var key = GC.AllocateArray<byte>(32, pinned: true);
                    // The key must be an unescaped, single-segment base64 string that decodes to
                    // exactly 32 bytes; anything else becomes JsonException and so damage.
                    if (r.TokenType != JsonTokenType.String || r.ValueIsEscaped || r.HasValueSequence ||
                        Base64.DecodeFromUtf8(r.ValueSpan, key, out _, out var w) != OperationStatus.Done || w != 32)
                        throw new JsonException();
                    n.Key = key;
                }
                else { r.Read(); r.Skip(); }
            }
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        { throw new VaultDamagedException("A record is not in the right form."); }
        n.IsFolder = kind == "folder";
        // A record is accepted only if its type is "folder" or "file", its name is non-empty, and
        // its parent is empty or an id. A file also needs a content id, a key and a size of zero
        // or more.
        var valid = kind is "folder" or "file" &&
            n.Name.Length > 0 && (n.Parent.Length == 0 || Crypto.IsId(n.Parent)) &&
            (n.IsFolder || (Crypto.IsId(n.Content) && n.Key != null && n.Size >= 0));
        if (!valid) throw new VaultDamagedException("A record is not in the right form.");
        return n;
    }

    /// Read every record again, so that a record another machine has since changed is seen as it now is. Nodes
    /// already handed out are updated in place rather than replaced.
    public void Reload()
    {
        // Reading and decrypting happen outside the lock; only the merge below holds _gate.
        Alive();
        var found = new Dictionary<string, Node>();
        var damaged = new List<string>();
        var dir = Path.Combine(_folder, "m");
        if (Directory.Exists(dir))
            foreach (var path in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                var id = Path.GetFileName(path);
                // Skips any file whose name is not an id, and any file that is not in the fan-out
                // folder named after the first two characters of that name.
                if (!Crypto.IsId(id) || Path.GetFileName(Path.GetDirectoryName(path)!) != id[..2]) continue;
                try
                {
                    found[id] = ReadRecord(id, path);
                }
                catch (VaultDamagedException) { damaged.Add(id); }
                catch (IOException) { damaged.Add(id); } // a record on a drive that has since gone is unreadable, not absent
            }
        lock (_gate)
        {
            foreach (var (id, old) in _nodes.ToList())
                if (found.TryGetValue(id, out var now))
                {
                    // When the key is unchanged, the duplicate just read is zeroed and the old
                    // array kept. Otherwise the old array is zeroed and replaced. Either way, each
                    // key array ends up either owned by exactly one node or zeroed.
                    if (old.Key != null && now.Key != null && old.Key.AsSpan().SequenceEqual(now.Key))
                        CryptographicOperations.ZeroMemory(now.Key);
                    else
                    {
                        if (old.Key != null) CryptographicOperations.ZeroMemory(old.Key);
                        old.Key = now.Key;
                    }
                    (old.IsFolder, old.Parent, old.Name, old.Size, old.Created, old.Modified, old.Deleted, old.Content) =
                        (now.IsFolder, now.Parent, now.Name, now.Size, now.Created, now.Modified, now.Deleted, now.Content);
                    // The existing object goes back into the map, so references callers already
                    // hold keep tracking the vault.
                    found[id] = old;
                }
                else if (old.Key != null) CryptographicOperations.ZeroMemory(old.Key);
            _nodes.Clear();
            foreach (var (id, n) in found) _nodes[id] = n;
            _kids = null;
            DamagedRecords = damaged;
        }
    }

    /// <summary>
    /// Groups every node, binned or not, under its parent id, under Root if the parent is empty, or
    /// under Recovered if the parent is missing or is not a folder. For example, a node whose
    /// parent id names a file is grouped under Recovered. Callers hold _gate.
    /// </summary>
    private Dictionary<string, List<Node>> Kids()
    {
        if (_kids != null) return _kids;
        var map = new Dictionary<string, List<Node>>();
        foreach (var n in _nodes.Values)
        {
            var into = n.Parent.Length == 0 ? Root :
                       _nodes.TryGetValue(n.Parent, out var p) && p.IsFolder ? n.Parent : Recovered;
            if (!map.TryGetValue(into, out var list)) map[into] = list = [];
            list.Add(n);
        }
        return _kids = map;
    }

    public Node? Get(string id) { lock (_gate) return _nodes.GetValueOrDefault(id); }

    /// <summary>
    /// Filters only on the child's own Deleted mark; a child of a binned folder that was not itself
    /// binned is still returned.
    /// </summary>
    public List<Node> Children(string parent, bool includeBinned = false)
    { lock (_gate) return Kids().TryGetValue(parent, out var l) ? l.Where(n => includeBinned || n.Deleted == null).ToList() : []; }

    public bool HasRecovered { get { lock (_gate) return Kids().ContainsKey(Recovered); } }

    /// Everything directly in the bin, i.e. things thrown away explicitly rather than by being inside a folder
    /// that was thrown away. Restoring one of these does not take back something else.
    public List<Node> Bin() { lock (_gate) return _nodes.Values.Where(n => n.Deleted != null && !AncestorBinned(n)).ToList(); }

    /// <summary>
    /// Walks up the parent chain and stops at a missing parent or after 4096 steps, so a cycle
    /// among records cannot loop forever. Callers hold _gate.
    /// </summary>
    private bool AncestorBinned(Node n)
    {
        for (var i = 0; n.Parent.Length > 0 && _nodes.TryGetValue(n.Parent, out var p) && i < 4096; i++, n = p)
            if (p.Deleted != null) return true;
        return false;
    }

    public bool InBin(Node n) { lock (_gate) return n.Deleted != null || AncestorBinned(n); }

    /// <summary>
    /// Depth first, each folder before its contents, binned items included, and the starting folder
    /// itself excluded; the depth cap is 4096. Purge reverses this order.
    /// </summary>
    public List<Node> Descendants(Node folder)
    {
        var all = new List<Node>();
        lock (_gate)
        {
            var kids = Kids();
            void Walk(string id, int depth)
            {
                if (depth > 4096 || !kids.TryGetValue(id, out var l)) return;
                foreach (var n in l)
                {
                    all.Add(n);
                    if (n.IsFolder) Walk(n.Id, depth + 1);
                }
            }
            Walk(folder.Id, 0);
        }
        return all;
    }

    /// <summary>
    /// Joins names from the top down, for example "Docs/Tax/a.txt". The walk stops at a missing
    /// parent, so an orphan's path starts at its highest known ancestor, not at Recovered.
    /// </summary>
    public string PathOf(Node n)
    {
        List<string> path = [n.Name];
        lock (_gate)
            for (var i = 0; n.Parent.Length > 0 && _nodes.TryGetValue(n.Parent, out var p) && i < 4096; i++, n = p)
                path.Add(p.Name);
        path.Reverse();
        return string.Join('/', path);
    }

    /// <summary>
    /// A culture-aware, case-insensitive substring match on names only. Items inside a binned
    /// folder are excluded as well as binned items.
    /// </summary>
    public List<Node> Search(string text)
    { lock (_gate) return _nodes.Values.Where(n => n.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase) && n.Deleted == null && !AncestorBinned(n)).ToList(); }

    /// <summary>
    /// Counts every node, binned ones included.
    /// </summary>
    public (int Files, int Folders, long Size) Totals()
    { lock (_gate) return (_nodes.Values.Count(n => !n.IsFolder), _nodes.Values.Count(n => n.IsFolder), _nodes.Values.Sum(n => n.Size)); }

    // Naming

    /// The rules Windows itself enforces, so that a name accepted here is one every program can use. Checked in
    /// one place so that renaming and importing cannot produce different answers.
    public static string? NameProblem(string name)
    {
        // A name of only spaces counts as empty. The checks run in order, so only the first
        // problem found is reported.
        if (name.Length == 0 || name.Trim().Length == 0) return "A name cannot be empty.";
        if (name.Length > 255) return "That name is too long.";
        if (name is "." or ".." || name.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) >= 0 || name.Any(char.IsControl))
            return @"A name cannot contain \ / : * ? "" < > |";
        if (name.EndsWith(' ') || name.EndsWith('.')) return "A name cannot end with a space or a full stop.";
        return null;
    }

    /// <summary>
    /// Picks a name not used, ignoring case, by any unbinned sibling other than the item named by
    /// except. It tries " (2)", " (3)" and so on before the extension: with "a.txt" and "a (2).txt"
    /// taken, it gives "a (3).txt". For ".bashrc" the stem comes out empty, so the whole name is
    /// used: ".bashrc (2)". Callers hold _gate.
    /// </summary>
    private string FreeName(string parent, string name, string? except)
    {
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (Kids().TryGetValue(parent, out var siblings))
            foreach (var s in siblings) if (s.Id != except && s.Deleted == null) taken.Add(s.Name);
        if (!taken.Contains(name)) return name;
        var stem = Path.GetFileNameWithoutExtension(name); var ext = Path.GetExtension(name);
        if (stem.Length == 0) { stem = name; ext = ""; }
        for (var i = 2; ; i++)
        {
            var candidate = $"{stem} ({i}){ext}";
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    private void RequireFolder(string parent)
    {
        // The empty parent is the root and always passes. Any other id must name a folder still in
        // the map.
        if (parent.Length > 0 && (!_nodes.TryGetValue(parent, out var p) || !p.IsFolder))
            throw new VaultException("That folder is no longer in the vault.");
    }

    // Files

    /// Write the content of a stream as a new blob, returning its identifier, key and size. The caller turns
    /// these into a record.
    private (string Id, byte[] Key, long Size) WriteBlob(Stream source, IProgress<long>? progress, CancellationToken ct)
    {
        var id = Crypto.NewId();
        var final = BlobPath(id);
        var tmp = final + ".tmp";
        var key = GC.AllocateArray<byte>(32, pinned: true);
        var buffer = GC.AllocateArray<byte>(64 * 1024, pinned: true);
        RandomNumberGenerator.Fill(key);
        Directory.CreateDirectory(Path.GetDirectoryName(final)!);
        try
        {
            long size;
            using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
            {
                output.Write(BlobMagic);
                output.WriteByte(1);
                using var chunks = new SealingStream(output, key, DataAad(id));
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    chunks.Write(buffer.AsSpan(0, read));
                    progress?.Report(read);
                }
                size = chunks.Finish();
                // Flushed to the medium before the rename below, so the final name is only ever a
                // complete blob.
                output.Flush(flushToDisk: true);
            }
            Faults.At("data-written");
            File.Move(tmp, final, overwrite: true);
            Faults.At("data-renamed");
            return (id, key, size);
        }
        catch
        {
            // On any failure the key, which will never be used, is zeroed and the partial temp
            // file removed; the copy buffer is zeroed in every case.
            CryptographicOperations.ZeroMemory(key);
            try { File.Delete(tmp); } catch (IOException) { }
            throw;
        }
        finally { CryptographicOperations.ZeroMemory(buffer); }
    }

    /// <summary>
    /// The parent is checked before the possibly long blob write and again under the lock
    /// afterwards, since it may have been removed in between. The name is only then made free, so a
    /// clash is numbered rather than refused. If the record cannot be written, the new blob is
    /// deleted. On success the node owns the key array.
    /// </summary>
    public Node AddFile(string parent, string name, Stream source, long created, long modified,
                        IProgress<long>? progress = null, CancellationToken ct = default)
    {
        RequireWritable();
        if (NameProblem(name) is { } problem) throw new VaultException(problem);
        lock (_gate) RequireFolder(parent);
        var (id, key, size) = WriteBlob(source, progress, ct);
        Node n;
        try
        {
            n = new Node
            {
                Id = Crypto.NewId(), Parent = parent, Size = size,
                Created = created, Modified = modified, Content = id, Key = key,
            };
            lock (_gate)
            {
                RequireFolder(parent);
                n.Name = FreeName(parent, name, null);
                WriteRecord(n);
                _nodes[n.Id] = n;
                _kids = null;
            }
        }
        catch
        {
            try { File.Delete(BlobPath(id)); } catch (IOException) { }
            throw;
        }
        return n;
    }

    /// <summary>
    /// Unlike AddFile, a name already used by an unbinned sibling, ignoring case, throws instead of
    /// being numbered. Created and modified are both set to now.
    /// </summary>
    public Node CreateFolder(string parent, string name)
    {
        RequireWritable();
        if (NameProblem(name) is { } problem) throw new VaultException(problem);
        lock (_gate)
        {
            RequireFolder(parent);
            if (Kids().TryGetValue(parent, out var existing) &&
                existing.Any(s => s.Deleted == null && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                throw new VaultException("There is already something with that name here.");
            var now = Now;
            var n = new Node { Id = Crypto.NewId(), IsFolder = true, Parent = parent, Name = name, Created = now, Modified = now };
            WriteRecord(n);
            _nodes[n.Id] = n;
            _kids = null;
            return n;
        }
    }

    /// <summary>
    /// Returns an unbinned folder of that name, ignoring case, if one exists. Otherwise
    /// CreateFolder runs, which throws if a file already holds the name.
    /// </summary>
    public Node EnsureFolder(string parent, string name)
    {
        lock (_gate)
            if (Kids().TryGetValue(parent, out var kids) &&
                kids.FirstOrDefault(s => s.IsFolder && s.Deleted == null && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { } hit)
                return hit;
        return CreateFolder(parent, name);
    }

    /// <summary>
    /// The new blob is written first, outside the lock, and swapped in under it. The old blob is
    /// deleted and its key zeroed only after the new record is written. A crash can therefore leave
    /// the old record with the old blob, or the new record with the new blob, plus at most an
    /// unreferenced blob that Leftovers reports.
    /// </summary>
    public void ReplaceContent(Node node, Stream source, long modified, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        RequireWritable();
        if (node.IsFolder) throw new VaultException("That is a folder.");
        var (id, key, size) = WriteBlob(source, progress, ct);
        string old;
        byte[]? oldKey;
        lock (_gate)
        {
            // If the node was purged or reloaded away meanwhile, the blob just written is removed
            // before the error is raised.
            if (!_nodes.ContainsKey(node.Id))
            {
                try { File.Delete(BlobPath(id)); } catch (IOException) { }
                throw new VaultException("That file is no longer in the vault.");
            }
            (old, oldKey) = (node.Content, node.Key);
            var (oldSize, oldModified) = (node.Size, node.Modified);
            (node.Content, node.Key, node.Size, node.Modified) = (id, key, size, modified);
            try { WriteRecord(node); }
            catch
            {
                (node.Content, node.Key, node.Size, node.Modified) = (old, oldKey, oldSize, oldModified);
                try { File.Delete(BlobPath(id)); } catch (IOException) { }
                throw;
            }
        }
        try { File.Delete(BlobPath(old)); } catch (IOException) { }
        Faults.At("old-data-deleted");
        if (oldKey != null) CryptographicOperations.ZeroMemory(oldKey);
    }

    // Names

    /// A change is applied and then written; if the write fails the node is put back as it was, rather than
    /// reporting a change that was never made on disk.
    private void Change(Node n, Action<Node> change)
    {
        RequireWritable();
        lock (_gate)
        {
            if (!_nodes.ContainsKey(n.Id)) throw new VaultException("That item is no longer in the vault.");
            var (oldParent, oldName, oldDeleted) = (n.Parent, n.Name, n.Deleted);
            try
            {
                change(n);
                WriteRecord(n);
            }
            catch
            {
                (n.Parent, n.Name, n.Deleted) = (oldParent, oldName, oldDeleted);
                throw;
            }
            finally { _kids = null; }
        }
    }

    /// <summary>
    /// Clashes, ignoring case and binned items, throw rather than being numbered, as in
    /// CreateFolder.
    /// </summary>
    public void Rename(Node n, string name)
    {
        if (NameProblem(name) is { } problem) throw new VaultException(problem);
        Change(n, x =>
        {
            // An item shown under Recovered is checked against the other items there.
            var parent = Kids().Any(k => k.Key == Recovered && k.Value.Contains(x)) ? Recovered : x.Parent;
            if (Kids().TryGetValue(parent, out var siblings) &&
                siblings.Any(s => s.Id != x.Id && s.Deleted == null && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                throw new VaultException("There is already something with that name here.");
            x.Name = name;
        });
    }

    public void Move(Node n, string newParent)
    {
        Change(n, x =>
        {
            // The target must still be a folder in the map; the empty root always passes.
            RequireFolder(newParent);
            // Following the target's parent chain up and finding this node means the move would
            // create a cycle. The walk has the same cap as AncestorBinned, for a cycle already there.
            for (var (p, i) = (newParent, 0); p.Length > 0 && _nodes.TryGetValue(p, out var f) && i < 4096; i++, p = f.Parent)
                if (p == x.Id) throw new VaultException("A folder cannot be moved into itself.");
            // FreeName then rebuilds the grouping before checking the destination's names.
            _kids = null;
            // The item keeps its name unless the destination already uses it; moving "a.txt" into
            // a folder holding "a.txt" gives "a (2).txt".
            x.Name = FreeName(newParent, x.Name, x.Id);
            x.Parent = newParent;
        });
    }

    /// Throw away. Recoverable: the record is kept, marked deleted, until the vault is emptied.
    public void Delete(Node n) => Change(n, x => x.Deleted = Now);

    /// <summary>
    /// If the old parent is missing, is not a folder, or is itself in the bin, the item goes to the
    /// top level; for example, restoring a file whose folder is still binned puts it at the root.
    /// Its name is then made free where it lands.
    /// </summary>
    public void Restore(Node n)
    {
        Change(n, x =>
        {
            x.Deleted = null;
            if (x.Parent.Length != 0 && (!_nodes.TryGetValue(x.Parent, out var p) || !p.IsFolder || p.Deleted != null || AncestorBinned(p)))
                x.Parent = Root;
            _kids = null;
            x.Name = FreeName(x.Parent, x.Name, x.Id);
        });
    }

    /// Remove the record and, for a file, its data. Children first: a crash can then only leave data that no
    /// record points at, which is swept, and never a record that points at nothing, which would be damage.
    public void Purge(Node n)
    {
        RequireWritable();
        // Reversing the depth-first list puts each item before its parent, for example A, A/x, B,
        // B/y becomes B/y, B, A/x, A; the item itself goes last.
        var all = n.IsFolder ? Descendants(n) : [];
        all.Reverse();
        all.Add(n);
        foreach (var x in all)
        {
            lock (_gate)
            {
                // A failure to delete a record is not caught, so it stops the purge with the
                // remaining items untouched. A failure to delete data is ignored, and that data is
                // left for Leftovers.
                File.Delete(RecordPath(x.Id));
                Faults.At("record-deleted");
                _nodes.Remove(x.Id);
                _kids = null;
            }
            if (!x.IsFolder)
            {
                try { File.Delete(BlobPath(x.Content)); } catch (IOException) { }
                Faults.At("data-deleted");
                if (x.Key != null) CryptographicOperations.ZeroMemory(x.Key);
            }
        }
    }

    public void EmptyBin()
    {
        // Bin lists only items binned directly; purging each one takes its contents with it.
        foreach (var n in Bin()) Purge(n);
    }

    // Reading files out

    /// Decrypts as it is read; the caller must drain it to the end, as the end is what is checked.
    public ChunkReadStream OpenRead(Node n)
    {
        // Opens the blob with shared access. The file must be at least 12 bytes and start with the
        // magic and version 1. The stream is then positioned after those 5 bytes, and the node's
        // key, the content id and the expected plain and padded sizes are passed on. A missing
        // blob or folder becomes damage, and the file is disposed if any check throws.
        Alive();
        if (n.IsFolder || n.Key == null) throw new VaultException("That is a folder.");
        FileStream file;
        try
        {
            file = new FileStream(BlobPath(n.Content), FileMode.Open, FileAccess.Read,
                                  FileShare.Read | FileShare.Write | FileShare.Delete, 1, FileOptions.None);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        { throw new VaultDamagedException("The stored data for this file is missing."); }
        try
        {
            Span<byte> head = stackalloc byte[5];
            if (file.Length < 12 || file.Read(head) != 5 || !head[..4].SequenceEqual(BlobMagic) || head[4] != 1)
                throw new VaultDamagedException("The stored data for this file is not in the right form.");
            return new ChunkReadStream(file, 5, n.Key, DataAad(n.Content), n.Size, Crypto.PaddedLength(n.Size));
        }
        catch { file.Dispose(); throw; }
    }

    /// A verified copy on the normal file system. A file that does not verify is reported, not handed over.
    public void ExportFile(Node n, string dest, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        var buffer = GC.AllocateArray<byte>(64 * 1024, pinned: true);
        bool made = false;
        try
        {
            using (var input = OpenRead(n))
            {
                // CreateNew never overwrites an existing file. The cleanup below deletes only a file
                // this call made, so a file already there is never deleted.
                using var output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024);
                made = true;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                    progress?.Report(read);
                }
                input.VerifyTail();
            }
            // Best effort: a failure to set a timestamp does not make the content wrong.
            try
            {
                File.SetCreationTimeUtc(dest, DateTimeOffset.FromUnixTimeMilliseconds(n.Created).UtcDateTime);
                File.SetLastWriteTimeUtc(dest, DateTimeOffset.FromUnixTimeMilliseconds(n.Modified).UtcDateTime);
            }
            catch (Exception e) when (e is IOException or ArgumentOutOfRangeException or UnauthorizedAccessException) { }
        }
        catch when (made)
        {
            try { File.Delete(dest); } catch (IOException) { }
            throw;
        }
        finally { CryptographicOperations.ZeroMemory(buffer); }
    }

    /// A whole branch, to a destination folder. A damaged file is skipped and reported rather than aborting the
    /// lot: the good files are still worth having.
    public List<Node> Export(Node n, string destFolder, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        List<Node> failed = [];
        void One(Node x, string folder)
        {
            ct.ThrowIfCancellationRequested();
            var dest = FreePath(folder, x.Name);
            if (!x.IsFolder)
            {
                try { ExportFile(x, dest, progress, ct); }
                catch (VaultDamagedException) { failed.Add(x); }
                return;
            }
            Directory.CreateDirectory(dest);
            foreach (var child in Children(x.Id, InBin(x))) One(child, dest);
        }
        Directory.CreateDirectory(destFolder);
        One(n, destFolder);
        return failed;
    }

    /// <summary>
    /// Checks for files and folders alike, trying "a (2).txt", "a (3).txt" and so on until a name
    /// is unused.
    /// </summary>
    private static string FreePath(string folder, string name)
    {
        var candidate = Path.Combine(folder, name);
        var (stem, ext) = (Path.GetFileNameWithoutExtension(name), Path.GetExtension(name));
        for (var i = 2; File.Exists(candidate) || Directory.Exists(candidate); i++)
            candidate = Path.Combine(folder, $"{stem} ({i}){ext}");
        return candidate;
    }

    // File-system leftovers, for checking and for a compact vault

    /// Everything under the vault that is not part of a record or live data. Temporary names from the atomic
    /// writes and data nothing refers to come from an interrupted operation.
    private List<string> Leftovers(HashSet<string> usedContent, out int foreign)
    {
        List<string> unused = [];
        foreign = 0;
        foreach (var tree in new[] { "m", "d" })
        {
            var dir = Path.Combine(_folder, tree);
            if (!Directory.Exists(dir)) continue;
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                var name = Path.GetFileName(f);
                if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) && Crypto.IsId(name.AsSpan()[..^4]))
                    unused.Add(f);                        // an atomic write that never completed
                else if (!Crypto.IsId(name)) foreign++;   // a file some other program put here
                else if (tree == "d" && !usedContent.Contains(name)) unused.Add(f);
            }
        }
        foreach (var f in Directory.EnumerateFiles(_folder))
        {
            var name = Path.GetFileName(f);
            if (name is "strongbox.vault" or "strongbox.vault.bak") continue;
            if (name.StartsWith("strongbox.vault", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) unused.Add(f);
            else foreign++;
        }
        return unused;
    }

    /// Reads the whole vault from the disk and verifies every record and every part of every file against its
    /// integrity tag. Damage, missing data and tampering are reported; nothing is changed. Progress is reported in
    /// bytes, as increments.
    public CheckResult Check(IProgress<long>? progress = null, CancellationToken ct = default)
    {
        var result = new CheckResult();
        var header = Path.Combine(_folder, VaultHeader.FileName);
        // Both header files are parsed; a failure in either is recorded as damage without stopping
        // the check.
        foreach (var (path, kind) in new[] { (header, "header"), (header + ".bak", "header-copy") })
        {
            try { VaultHeader.Read(path); }
            catch (Exception e) when (e is VaultException or IOException) { result.Damage.Add(new CheckIssue(kind, "")); }
        }
        // Reload also refreshes the in-memory tree, so damaged records found now drop out of it.
        Reload();
        // Records are reported by kind only; each damaged record adds one issue with no name.
        foreach (var _ in DamagedRecords) result.Damage.Add(new CheckIssue("record", ""));
        List<Node> files;
        lock (_gate) files = _nodes.Values.Where(n => !n.IsFolder).ToList();
        var buffer = GC.AllocateArray<byte>(64 * 1024, pinned: true);
        try
        {
            foreach (var n in files)
            {
                ct.ThrowIfCancellationRequested();
                result.Files++;
                try
                {
                    using var input = OpenRead(n);
                    int read;
                    while ((read = input.Read(buffer)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        progress?.Report(read);
                    }
                    input.VerifyTail();
                }
                catch (VaultDamagedException)
                { result.Damage.Add(new CheckIssue(File.Exists(BlobPath(n.Content)) ? "data" : "data-missing", n.Name)); }
                catch (IOException) { result.Damage.Add(new CheckIssue("data-unreadable", n.Name)); }
            }
        }
        finally { CryptographicOperations.ZeroMemory(buffer); }
        var leftovers = Leftovers(files.Select(n => n.Content).ToHashSet(), out _);
        // Header temp files count here too, since they also end in ".tmp".
        result.LeftoverTemp = leftovers.Count(f => f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase));
        result.LeftoverBlobs = leftovers.Count - result.LeftoverTemp;
        // Counts only unbinned items grouped under Recovered.
        result.Orphans = Children(Recovered).Count;
        return result;
    }

    /// <summary>
    /// Returns how many files were deleted. Unless all is set, a leftover written within the last
    /// day is kept. Files that cannot be deleted are skipped without error.
    /// </summary>
    public int RemoveLeftovers(bool all = false)
    {
        RequireWritable();
        Reload();
        HashSet<string> used;
        lock (_gate) used = _nodes.Values.Where(n => !n.IsFolder).Select(n => n.Content).ToHashSet();
        // Refuse while there is unreadable damage: whether data is referenced is then not known, and sweeping
        // on guesswork is exactly the thing this function exists to avoid.
        if (DamagedRecords.Count > 0) return 0;
        var removed = 0;
        foreach (var f in Leftovers(used, out _))
        {
            try
            {
                // The age is taken from each file's last write time in UTC.
                if (!all && DateTime.UtcNow - File.GetLastWriteTimeUtc(f) < TimeSpan.FromDays(1)) continue;
                File.Delete(f);
                removed++;
            }
            catch (IOException) { }
        }
        return removed;
    }

    /// <summary>
    /// A second call returns at once. Each node's key is zeroed and the map cleared before the
    /// record cipher and the record and master keys are disposed; every later call through Alive
    /// throws.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_locked) return;
            _locked = true;
            foreach (var n in _nodes.Values)
                if (n.Key != null) CryptographicOperations.ZeroMemory(n.Key);
            _nodes.Clear();
            _kids = null;
            lock (_meta!) _meta.Dispose();
            _metaKey.Dispose();
            _master.Dispose();
        }
    }
}
