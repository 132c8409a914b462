using System.Buffers.Binary;
using System.Formats.Tar;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Strongbox.Core;

/// <summary>
/// A .strongbox file: one document, a file or a folder with everything in it, sealed as a vault seals its data.
/// "SBXF", version byte 1, the header's length (4 bytes, big-endian), the header JSON (format, version, id and one
/// password slot), then the sealed content: a nonce prefix and chunks, as <see cref="SealingStream"/> writes them.
/// The content is a tar archive, so the names inside travel sealed too. The slot wraps the content's own key.
/// </summary>
public static class SingleFile
{
    private static readonly byte[] Magic = "SBXF"u8.ToArray();
    private const string Format = "strongbox-file";
    private const string Scope = "strongbox/v1/file|password";

    private static byte[] Aad(string id) => Encoding.UTF8.GetBytes("strongbox/v1/file|" + id);

    /// <summary>Whether the file starts like a .strongbox file.</summary>
    public static bool Looks(string path)
    {
        Span<byte> head = stackalloc byte[5];
        using var file = File.OpenRead(path);
        return file.ReadAtLeast(head, 5, throwOnEndOfStream: false) == 5 && head[..4].SequenceEqual(Magic) && head[4] == 1;
    }

    /// <summary>Seals <paramref name="source"/>, a file or a folder, into <paramref name="dest"/>. Progress reports source bytes, as increments.</summary>
    public static void Encrypt(string source, string dest, Secret password, KdfParams kdf, IProgress<long>? progress = null) =>
        Seal(dest, password, kdf, sealing =>
        {
            using var tar = new TarWriter(sealing, TarEntryFormat.Pax, leaveOpen: true);
            if (File.Exists(source)) AddFile(tar, source, Path.GetFileName(source), progress);
            else
            {
                // The folder keeps its own name and its tree. A drive's root has no parent to be named
                // against, so its entries are named from the root itself.
                var root = Path.GetDirectoryName(Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar));
                var entries = Directory.EnumerateFileSystemEntries(source, "*", SearchOption.AllDirectories);
                foreach (var path in root is null ? entries : entries.Prepend(source))
                {
                    var name = Path.GetRelativePath(root ?? Path.GetFullPath(source), path).Replace('\\', '/');
                    if (File.Exists(path)) AddFile(tar, path, name, progress);
                    else tar.WriteEntry(new PaxTarEntry(TarEntryType.Directory, name + "/"));
                }
            }
        });

    /// <summary>Writes the header and a fresh password slot, then seals what <paramref name="write"/> writes as the content.</summary>
    internal static void Seal(string dest, Secret password, KdfParams kdf, Action<Stream> write)
    {
        if (!kdf.AtLeastFloor && !Vault.AllowWeakKdf) throw new VaultException("Those Argon2 settings are below Strongbox's minimum.");
        var id = Crypto.NewId();
        using var key = Secret.Random(Crypto.KeyBytes);
        var slot = Slot.ForPassword(password.Span, kdf, key.Span, Scope, id);
        try
        {
            using var output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
            output.Write(Magic);
            output.WriteByte(1);
            var header = Header(id, slot);
            Span<byte> length = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(length, (uint)header.Length);
            output.Write(length);
            output.Write(header);
            using (var sealing = new SealingStream(output, key.Span, Aad(id)))
            {
                write(sealing);
                sealing.Finish();
            }
            output.Flush(flushToDisk: true);
        }
        catch
        {
            try { File.Delete(dest); } catch (IOException) { }
            throw;
        }
    }

    private static void AddFile(TarWriter tar, string path, string name, IProgress<long>? progress)
    {
        using var data = File.OpenRead(path);
        tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = data, ModificationTime = File.GetLastWriteTimeUtc(path) });
        progress?.Report(data.Length);
    }

    private static byte[] Header(string id, Slot slot)
    {
        using var buffer = new MemoryStream();
        using (var j = new Utf8JsonWriter(buffer))
        {
            j.WriteStartObject();
            j.WriteString("format", Format);
            j.WriteNumber("version", Crypto.FormatVersion);
            j.WriteString("id", id);
            j.WritePropertyName("slot");
            slot.Write(j);
            j.WriteEndObject();
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Extracts <paramref name="file"/> into <paramref name="destFolder"/>, which is created. An entry that would land
    /// outside it, or is not an ordinary file or folder, is skipped. When any part fails its check, nothing extracted
    /// is left behind.
    /// </summary>
    public static Extracted Decrypt(string file, string destFolder, Secret password)
    {
        var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
        ChunkReadStream content;
        try { content = Open(input, password); }
        catch { input.Dispose(); throw; }
        using (content)
        {
            var (files, bytes, skipped) = (0, 0L, 0);
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destFolder));
            Directory.CreateDirectory(root);
            try
            {
                using var tar = new TarReader(content);
                while (tar.GetNextEntry() is { } entry)
                {
                    var target = Path.GetFullPath(Path.Combine(root, entry.Name));
                    if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                        skipped++;
                    else if (entry.EntryType == TarEntryType.Directory) Directory.CreateDirectory(target);
                    else if (entry.EntryType is TarEntryType.RegularFile or TarEntryType.V7RegularFile)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
                            entry.DataStream?.CopyTo(output);
                        File.SetLastWriteTimeUtc(target, entry.ModificationTime.UtcDateTime);
                        (files, bytes) = (files + 1, bytes + entry.Length);
                    }
                    else skipped++;
                }
                content.VerifyTail();
            }
            catch (Exception e)
            {
                try { Directory.Delete(root, recursive: true); } catch (IOException) { }
                if (e is InvalidDataException) throw new VaultDamagedException("This file is not in the right form.");
                throw;
            }
            return new Extracted(files, bytes, skipped);
        }
    }

    /// <summary>Reads the header, opens the slot with the password and hands back the content.</summary>
    private static ChunkReadStream Open(FileStream input, Secret password)
    {
        Span<byte> head = stackalloc byte[9];
        if (input.ReadAtLeast(head, 9, throwOnEndOfStream: false) != 9 || !head[..4].SequenceEqual(Magic) || head[4] != 1)
            throw new VaultException("That is not a Strongbox file.");
        var length = BinaryPrimitives.ReadUInt32BigEndian(head[5..]);
        if (length > 64 * 1024 || 9 + length + Crypto.PrefixBytes > input.Length)
            throw new VaultDamagedException("This file is not in the right form.");
        var header = new byte[length];
        input.ReadExactly(header);
        string id;
        Slot slot;
        try
        {
            using var doc = JsonDocument.Parse(header);
            var root = doc.RootElement;
            if (root.GetProperty("format").GetString() != Format || root.GetProperty("version").GetInt32() != Crypto.FormatVersion)
                throw new VaultException("This file was made by a version of Strongbox that uses another format.");
            id = root.GetProperty("id").GetString() ?? "";
            slot = Slot.Read(root.GetProperty("slot"));
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        { throw new VaultDamagedException("This file is not in the right form."); }
        using var key = slot.OpenWithPassword(password.Span, Scope, id)
                        ?? throw new WrongSecretException("That password does not open this file.");
        // The chunk area's length gives the padded length: each chunk carries its tag.
        var offset = 9 + length;
        var area = input.Length - offset - Crypto.PrefixBytes;
        var padded = area - Crypto.TagBytes * ((area + Crypto.ChunkSize + Crypto.TagBytes - 1) / (Crypto.ChunkSize + Crypto.TagBytes));
        if (padded <= 0) throw new VaultDamagedException("This file is not in the right form.");
        return new ChunkReadStream(input, offset, key.Span, Aad(id), padded, padded);
    }
}

/// <summary>What <see cref="SingleFile.Decrypt"/> wrote: files and their bytes, and the entries it refused.</summary>
public sealed record Extracted(int Files, long Bytes, int Skipped);
