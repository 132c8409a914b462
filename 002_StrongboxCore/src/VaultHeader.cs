using System.Text.Json;

namespace Strongbox.Core;

/// <summary>
/// The vault's header, strongbox.vault: the vault's id and its key slots. A copy, strongbox.vault.bak, is
/// written beside it and read when the first is missing or damaged.
/// </summary>
public sealed class VaultHeader
{
    public const string FileName = "strongbox.vault";
    private const string Format = "strongbox-vault";

    public string VaultId { get; set; } = "";
    public List<Slot> Slots { get; set; } = [];

    /// <summary>The id's 16 bytes: the meta key's HKDF salt.</summary>
    public byte[] IdBytes => Convert.FromHexString(VaultId);
    public Slot Password => Slots.First(s => s.Type == "password");
    public Slot? Recovery => Slots.FirstOrDefault(s => s.Type == "recovery");

    public byte[] ToJson()
    {
        using var buffer = new MemoryStream();
        using (var j = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
        {
            j.WriteStartObject();
            j.WriteString("format", Format);
            j.WriteNumber("version", Crypto.FormatVersion);
            j.WriteString("vault_id", VaultId);
            j.WriteStartArray("slots");
            foreach (var s in Slots) s.Write(j);
            j.WriteEndArray();
            j.WriteEndObject();
        }
        return buffer.ToArray();
    }

    /// <summary>A vault's folder holds a file called strongbox.vault and two folders called m and d.</summary>
    public static bool IsVault(string folder) =>
        File.Exists(Path.Combine(folder, FileName)) &&
        Directory.Exists(Path.Combine(folder, "m")) && Directory.Exists(Path.Combine(folder, "d"));

    /// <summary>The header, from strongbox.vault or, when that is missing or does not read, from its copy.</summary>
    public static VaultHeader Load(string folder)
    {
        var path = Path.Combine(folder, FileName);
        try { return Read(path); }
        catch (Exception e) when (e is VaultException or IOException)
        {
            // The copy is only a fallback: when it does not read either, the first file's problem is the one told.
            try { return Read(path + ".bak"); }
            catch (Exception e2) when (e2 is VaultException or IOException) { }
            throw;
        }
    }

    /// <summary>One header file. Damage is a <see cref="VaultDamagedException"/>; a file that is not a header of this format, a <see cref="VaultException"/>.</summary>
    public static VaultHeader Read(string path)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(File.ReadAllBytes(path)); }
        catch (JsonException) { throw new VaultDamagedException("The vault's header is not in the right form."); }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("format", out var format) ||
                format.ValueKind != JsonValueKind.String || format.GetString() != Format)
                throw new VaultException("That is not a Strongbox vault.");
            try
            {
                if (root.GetProperty("version").GetInt32() != Crypto.FormatVersion)
                    throw new VaultException("This vault was made by a version of Strongbox that uses another format.");
                var header = new VaultHeader
                {
                    VaultId = root.GetProperty("vault_id").GetString() ?? "",
                    Slots = root.GetProperty("slots").EnumerateArray().Select(Slot.Read).ToList(),
                };
                if (!Crypto.IsId(header.VaultId) || header.Slots.Count(s => s.Type == "password") != 1 ||
                    header.Slots.Count(s => s.Type == "recovery") > 1)
                    throw new VaultDamagedException("The vault's header is not in the right form.");
                return header;
            }
            catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException or FormatException)
            { throw new VaultDamagedException("The vault's header is not in the right form."); }
        }
    }
}
