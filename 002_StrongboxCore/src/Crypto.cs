using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Strongbox.Core;

/// <summary>
/// The primitives Strongbox uses.
/// </summary>
public static class Crypto
{
    /// <summary>
    /// AES-256 key, wrapped-key and HKDF output length alike.
    /// </summary>
    public const int KeyBytes = 32;
    /// <summary>
    /// The 96-bit nonce AES-GCM takes; Unwrap refuses any other length.
    /// </summary>
    public const int NonceBytes = 12;
    public const int TagBytes = 16;
    public const int ChunkSize = 65536;
    public const int PrefixBytes = 7;
    public const int FormatVersion = 1;

    private const string Crockford = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static byte[] RandomBytes(int n) => RandomNumberGenerator.GetBytes(n);

    /// <summary>Generates a 128-bit file id as lowercase hex.</summary>
    public static string NewId() => Convert.ToHexString(RandomBytes(TagBytes)).ToLowerInvariant();

    public static string Hex(ReadOnlySpan<byte> b) => Convert.ToHexString(b).ToLowerInvariant();

    /// <summary>Recognises a well-formed file id: exactly <see cref="KeyBytes"/> lowercase hex digits.</summary>
    public static bool IsId(ReadOnlySpan<char> s) =>
        s.Length == KeyBytes && s.ToArray().All(c => char.IsAsciiHexDigitLower(c));

    /// <summary>
    /// HKDF-SHA-256 of <paramref name="key"/> with <paramref name="salt"/> and the <paramref name="info"/> label,
    /// into a fresh <see cref="KeyBytes"/>-byte secret.
    /// </summary>
    public static Secret Hkdf(ReadOnlySpan<byte> key, ReadOnlySpan<byte> salt, string info)
    {
        var output = new Secret(KeyBytes);
        // The info label separates keys derived from the same input for different purposes.
        HKDF.DeriveKey(HashAlgorithmName.SHA256, key, output.Span, salt, Encoding.UTF8.GetBytes(info));
        return output;
    }

    /// <summary>Padded size: 1 KiB minimum; above that, rounded up to a multiple of a power-of-two step that grows with the length.</summary>
    public static long PaddedLength(long length)
    {
        // Everything up to 1024 bytes, including 0, pads to the same size.
        if (length <= 1024) return 1024;
        // msb is the index of the highest set bit: for 1500 it is 10.
        int msb = 63 - System.Numerics.BitOperations.LeadingZeroCount((ulong)length);
        // log2 is the bit width of msb: 10 needs 4 bits, so the step is 2^(10-4) = 64 bytes.
        int log2 = 31 - System.Numerics.BitOperations.LeadingZeroCount((uint)msb) + 1;
        long mask = (1L << msb - log2) - 1;
        // Rounds up to the step: 1500 + 63 = 1563, masked down to 1536. The step grows with the
        // length, so waste stays a bounded fraction.
        return length + mask & ~mask;
    }

    /// <summary>Total encrypted length: the padded length plus one tag per chunk.</summary>
    public static long ChunkAreaLength(long padded) =>
        padded + (long)TagBytes * ((padded + ChunkSize - 1) / ChunkSize);

    /// <summary>
    /// AES-GCM-wraps <paramref name="key"/> under <paramref name="kek"/> with the given nonce. The result is the
    /// ciphertext followed by the <see cref="TagBytes"/>-byte tag. Callers must pass an AAD that names the wrapped
    /// item's kind and identity.
    /// </summary>
    public static byte[] Wrap(ReadOnlySpan<byte> kek, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> key, string aad)
    {
        var wrapped = new byte[key.Length + TagBytes];
        // The tag size is given explicitly so it matches the TagBytes split Unwrap relies on.
        using var gcm = new AesGcm(kek, TagBytes);
        // The AAD binds the wrapped key to its slot's scope, id and parameters, so a slot copied
        // elsewhere fails the tag check.
        gcm.Encrypt(nonce, key, wrapped.AsSpan(0, key.Length), wrapped.AsSpan(key.Length), Encoding.UTF8.GetBytes(aad));
        return wrapped;
    }

    /// <summary>Unwraps to null if the wrapped bytes fail the check (wrong KEK, wrong AAD, or tampering).</summary>
    public static Secret Unwrap(ReadOnlySpan<byte> kek, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> wrapped, string aad)
    {
        // A malformed slot returns the same null as a wrong key, rather than throwing.
        if (wrapped.Length != KeyBytes + TagBytes || nonce.Length != NonceBytes) return null; //- no exception for "wrong shape"
        var key = new Secret(KeyBytes);
        try
        {
            using var gcm = new AesGcm(kek, TagBytes);
            gcm.Decrypt(nonce, wrapped[..KeyBytes], wrapped[KeyBytes..], key.Span, Encoding.UTF8.GetBytes(aad));
            return key;
        }
        catch (CryptographicException)
        {
            // Decrypt can write plaintext before the tag check fails, so the partial key is wiped
            // before returning.
            key.Dispose();
            return null;
        }
    }

    /// <summary>
    /// The 2-byte check Strongbox appends to the vault key in the recovery text. It is the first 2 bytes of
    /// SHA-256(<c>"strongbox/v1/recovery-check" || vault key</c>). <paramref name="check2"/> receives exactly
    /// 2 bytes. The 59-byte SHA-256 input lives in stack space only.
    /// </summary>
    private static void RecoveryCheck(ReadOnlySpan<byte> key, Span<byte> check2)
    {
        // 27 is the length of the ASCII label below; the vault key follows it.
        Span<byte> check = stackalloc byte[27 + KeyBytes]; //- stack-only: exactly 59 bytes, and the hash is one-shot
        Span<byte> digest = stackalloc byte[KeyBytes];
        Encoding.ASCII.GetBytes("strongbox/v1/recovery-check", check);
        key.CopyTo(check[27..]);
        SHA256.HashData(check, digest);
        digest[..2].CopyTo(check2);
        // digest is not wiped here; only the buffer holding the key is cleared.
        CryptographicOperations.ZeroMemory(check);
    }

    /// <summary>The recovery encoding: the vault key plus its 2-byte check, in unpadded Crockford Base32, written in groups of five joined by hyphens.</summary>
    public static string RecoveryText(ReadOnlySpan<byte> key)
    {
        // 32 key bytes plus the 2 check bytes make 34 bytes, or 272 bits.
        Span<byte> bytes = stackalloc byte[KeyBytes + 2];
        key.CopyTo(bytes);
        RecoveryCheck(key, bytes[KeyBytes..]);

        // 272 bits give 55 Base32 characters plus 10 hyphens, so 65 characters fit the capacity.
        var sb = new StringBuilder(66);
        int bits = 0, acc = 0, count = 0;
        void Put(int i)
        {
            // A hyphen goes before every fifth character except the first, giving groups of five.
            if (count > 0 && count % 5 == 0) sb.Append('-');
            sb.Append(Crockford[i]);
            count++;
        }
        foreach (var b in bytes)
        {
            acc = (acc << 8) | b;
            bits += 8;
            // Emits the top 5 pending bits each time at least 5 are buffered.
            while (bits >= 5) { Put(acc >> bits - 5 & 31); bits -= 5; }
            // Keeps only the unread bits so acc never grows beyond 12 bits.
            acc &= (1 << bits) - 1;
        }
        // The last 2 bits are left-aligned and zero-filled into a final character; no padding
        // characters follow.
        if (bits > 0) Put(acc << 5 - bits & 31);
        CryptographicOperations.ZeroMemory(bytes);
        return sb.ToString();
    }

    /// <summary>
    /// The inverse of <see cref="RecoveryText"/>: hyphens, spaces and capitals do not matter, and Crockford's
    /// O, I and L read as 0, 1 and 1. The vault key, or null when the text is not complete or its check does not match.
    /// </summary>
    public static Secret? ParseRecovery(string text)
    {
        Span<byte> bytes = stackalloc byte[KeyBytes + 2];
        Span<byte> check = stackalloc byte[2];
        int bits = 0, acc = 0, count = 0;
        try
        {
            foreach (var ch in text)
            {
                if (ch is '-' or ' ') continue;
                var c = char.ToUpperInvariant(ch) switch { 'O' => '0', 'I' or 'L' => '1', var other => other };
                var i = Crockford.IndexOf(c);
                // 55 characters carry the 34 bytes; anything more or anything else is not a recovery key.
                if (i < 0 || count == bytes.Length) return null;
                acc = (acc << 5) | i;
                bits += 5;
                if (bits >= 8) { bytes[count++] = (byte)(acc >> bits - 8); bits -= 8; }
                acc &= (1 << bits) - 1;
            }
            if (count != bytes.Length) return null;
            RecoveryCheck(bytes[..KeyBytes], check);
            return check.SequenceEqual(bytes[KeyBytes..]) ? Secret.From(bytes[..KeyBytes]) : null;
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>Times one Argon2id derivation with <paramref name="kdf"/>, in ms.</summary>
    public static double Measure(KdfParams kdf)
    {
        // A zero password and salt are enough for timing; the result is thrown away.
        Span<byte> pw = stackalloc byte[16], salt = stackalloc byte[16], key = stackalloc byte[32];
        var sw = System.Diagnostics.Stopwatch.StartNew();
        Sodium.Argon2id(pw, salt, kdf, key);
        return sw.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// The memory-hard setting a new vault gets on this PC. It is sized to take about <paramref name="targetMs"/>
    /// here and is never below the floor. Its memory is at most a quarter of what is available, and at most 1 GiB.
    /// </summary>
    public static KdfParams Calibrate(double targetMs = 500)
    {
        // The first probe pays the library's one-time bring-up and is not believed. The best of the next two
        // establishes what a repeat costs.
        Measure(new KdfParams(8192, 1));
        // The faster of two runs at the floor setting gives the cost of one KiB for one pass, in
        // ms.
        double perMiBHalfPass = Math.Min(Measure(KdfParams.Floor), Measure(KdfParams.Floor))
            / ((double)KdfParams.Floor.MemoryKib * KdfParams.Floor.Passes);
        // A quarter of the memory available, in KiB, kept between the floor's 64 MiB and 1 GiB
        // (1048576 KiB).
        long memory = Math.Clamp(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 4, KdfParams.Floor.MemoryKib, 1024 * 1024);
        // Memory is sized as if the floor's 3 passes were used: at 0.0005 ms per KiB-pass and 500
        // ms, about 333333 KiB.
        long kib = (long)(targetMs / (perMiBHalfPass * KdfParams.Floor.Passes));
        // Rounded down to a multiple of 8 MiB and clamped: 333333 becomes 327680 KiB, provided the
        // memory cap allows it.
        kib = Math.Clamp(kib / 8192 * 8192, KdfParams.Floor.MemoryKib, memory);
        // Passes spend whatever time the chosen memory leaves, but never fewer than 3 or more than
        // 64.
        int passes = (int)Math.Clamp(Math.Floor(targetMs / (perMiBHalfPass * kib)), KdfParams.Floor.Passes, KdfParams.MaxPasses);

        // The estimate is checked once at the chosen setting; if it is much too slow, step down.
        var kdf = new KdfParams((int)kib, passes);
        double ms = Measure(kdf);
        // Only a setting more than 1.5 times over target is stepped down, and the floor is never
        // stepped below.
        if (ms > targetMs * 1.5 && kdf != KdfParams.Floor)
        {
            // Memory shrinks in proportion to the overshoot, keeping the 8 MiB rounding and the
            // floor.
            long smaller = Math.Max(KdfParams.Floor.MemoryKib, (long)(kib * targetMs / ms) / 8192 * 8192);
            // When the rounding leaves memory unchanged, one pass is dropped instead, but never
            // below 3.
            kdf = new KdfParams((int)smaller, smaller == kib ? Math.Max(KdfParams.Floor.Passes, passes - 1) : passes);
        }
        return kdf;
    }
}

/// <summary>
/// A writer over a pinned byte[] that is zeroed when it is disposed. A <see cref="System.IO.MemoryStream"/>'s
/// growth copy would leave its old buffer unpinned and unwiped.
/// </summary>
internal sealed class PinnedWriter : System.Buffers.IBufferWriter<byte>, IDisposable
{
    private readonly byte[] _buf;
    public PinnedWriter(int capacity) => _buf = GC.AllocateArray<byte>(capacity, pinned: true);
    public int Written { get; private set; }
    public Span<byte> All => _buf;
    public ReadOnlySpan<byte> WrittenSpan => _buf.AsSpan(0, Written);
    public void Advance(int count) => Written += count;
    public Memory<byte> GetMemory(int sizeHint = 0) => Need(sizeHint) ? _buf.AsMemory(Written) : throw new VaultException("A record is too large.");
    public Span<byte> GetSpan(int sizeHint = 0) => Need(sizeHint) ? _buf.AsSpan(Written) : throw new VaultException("A record is too large.");
    private bool Need(int hint) => _buf.Length - Written >= Math.Max(hint, 1);
    public void Dispose() => CryptographicOperations.ZeroMemory(_buf);
}

/// <summary>
/// Failure injection for tests; when unset it does nothing. <see cref="Step"/> is called with a step name and may throw.
/// </summary>
public static class Faults
{
    public static Action<string> Step;
    internal static void At(string step) => Step?.Invoke(step);
}
