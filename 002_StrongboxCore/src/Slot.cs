using System.Text.Json;

namespace Strongbox.Core;

/// <summary>One key slot: how to recover one vault's key.</summary>
public sealed class Slot
{
    /// <summary>
    /// Read refuses any other value, so Aad's default branch applies only to recovery slots.
    /// </summary>
    public string Type = "";                                       // "password" | "recovery"
    public KdfParams Kdf;                                          // password slots: Argon2id parameters
    public byte[] Salt = [];
    public byte[] Nonce = [];
    public byte[] Wrapped = [];

    /// <summary>
    /// The AAD that names this slot. It holds the scope and the id, then the KDF name, then Argon2id's own
    /// parameters for a password slot, and last the salt. These strings never change once data has been
    /// written, since decryption recomputes them from what is on disk.
    /// </summary>
    public string Aad(string scope, string id) => Type switch
    {
        "password" => $"{scope}|{id}|{65536}|argon2id|19|{Kdf.MemoryKib}|{Kdf.Passes}|{Kdf.Lanes}|{Crypto.Hex(Salt)}",
        _ => $"{scope}|{id}|{65536}|hkdf-sha256|{Crypto.Hex(Salt)}",
    };

    /// <summary>
    /// Wraps <paramref name="key"/> under an Argon2-derived KEK with a fresh salt and nonce. A password <em>wraps</em>
    /// the vault rather than being its name: the key inside it is what every file is keyed by.
    /// </summary>
    public static Slot ForPassword(ReadOnlySpan<byte> password, KdfParams kdf, ReadOnlySpan<byte> key, string scope, string id)
    {
        // Fresh salt and nonce on every wrap, so rewrapping the same key with the same password
        // never repeats a nonce under one KEK.
        var slot = new Slot { Type = "password", Kdf = kdf, Salt = Crypto.RandomBytes(16), Nonce = Crypto.RandomBytes(12) };
        using var kek = new Secret(Crypto.KeyBytes);
        Sodium.Argon2id(password, slot.Salt, kdf, kek.Span);
        // The AAD carries the KDF settings and salt, so editing them on disk fails the tag check
        // instead of quietly deriving a different key.
        slot.Wrapped = Crypto.Wrap(kek.Span, slot.Nonce, key, slot.Aad(scope, id));
        return slot;
    }

    /// <summary>The vault key, or null if the password is wrong or the slot was tampered with; the two are not distinguishable.</summary>
    public Secret OpenWithPassword(ReadOnlySpan<byte> password, string scope, string id)
    {
        // Checked before Argon2id runs, so damaged settings are reported as unusable rather than
        // as a wrong password.
        if (Type != "password" || Kdf is not { Sane: true } || Salt.Length != 16)
            throw new VaultException("This vault's password settings are not ones Strongbox can use.");
        using var kek = new Secret(Crypto.KeyBytes);
        Sodium.Argon2id(password, Salt, Kdf, kek.Span);
        return Crypto.Unwrap(kek.Span, Nonce, Wrapped, Aad(scope, id));
    }

    /// <summary>Wraps <paramref name="key"/> under a KEK derived by HKDF-SHA-256 from the recovery key with a fresh 32-byte salt.</summary>
    public static Slot ForRecovery(ReadOnlySpan<byte> recoveryKey, ReadOnlySpan<byte> key, string id)
    {
        // A recovery key needs no memory-hard stretching, so only HKDF with a random 32-byte salt
        // separates its KEK per slot.
        var slot = new Slot { Type = "recovery", Salt = Crypto.RandomBytes(32), Nonce = Crypto.RandomBytes(12) };
        using var kek = Crypto.Hkdf(recoveryKey, slot.Salt, "strongbox/v1/recovery-kek");
        // The recovery scope is fixed here, while password slots take theirs from the caller.
        slot.Wrapped = Crypto.Wrap(kek.Span, slot.Nonce, key, slot.Aad("strongbox/v1/slot|recovery", id));
        return slot;
    }

    public Secret OpenWithRecovery(ReadOnlySpan<byte> recoveryKey, string id)
    {
        using var kek = Crypto.Hkdf(recoveryKey, Salt, "strongbox/v1/recovery-kek");
        return Crypto.Unwrap(kek.Span, Nonce, Wrapped, Aad("strongbox/v1/slot|recovery", id));
    }

    public void Write(Utf8JsonWriter j)
    {
        j.WriteStartObject();
        j.WriteString("type", Type);
        if (Type == "password")
        {
            j.WriteString("kdf", "argon2id");
            // 19 is Argon2 version 1.3; Read accepts no other value.
            j.WriteNumber("argon2_version", 19);
            j.WriteNumber("memory_kib", Kdf.MemoryKib);
            j.WriteNumber("passes", Kdf.Passes);
            j.WriteNumber("lanes", Kdf.Lanes);
        }
        else j.WriteString("kdf", "hkdf-sha256");
        j.WriteBase64String("salt", Salt);
        j.WriteBase64String("nonce", Nonce);
        j.WriteBase64String("wrapped_key", Wrapped);
        j.WriteEndObject();
    }

    public static Slot Read(JsonElement e)
    {
        var s = new Slot
        {
            Type = e.GetProperty("type").GetString() ?? "",
            Salt = e.GetProperty("salt").GetBytesFromBase64(),
            Nonce = e.GetProperty("nonce").GetBytesFromBase64(),
            Wrapped = e.GetProperty("wrapped_key").GetBytesFromBase64(),
        };
        string kdf = e.GetProperty("kdf").GetString() ?? "";
        if (s.Type == "password")
        {
            // A password slot must name argon2id version 19 exactly; the numeric settings are
            // checked later, against Sane, when it is opened.
            if (kdf != "argon2id" || e.GetProperty("argon2_version").GetInt32() != 19)
                throw new VaultException("This vault uses a password method Strongbox does not know.");
            s.Kdf = new KdfParams(
                e.GetProperty("memory_kib").GetInt32(),
                e.GetProperty("passes").GetInt32(),
                e.GetProperty("lanes").GetInt32());
        }
        else if (s.Type != "recovery" || kdf != "hkdf-sha256") throw new VaultException("This vault has a key slot of a kind Strongbox does not know.");
        return s;
    }
}
