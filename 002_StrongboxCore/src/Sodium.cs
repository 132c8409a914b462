using System.Runtime.InteropServices;

namespace Strongbox.Core;

/// <summary>
/// Argon2id from the native libsodium when it loads. When it does not load, the managed Argon2id from
/// BouncyCastle is used. Every secret here lives in a managed byte[] that is pinned and zeroed.
/// </summary>
public static class Sodium
{
    private const string Lib = "libsodium";
    private static readonly object Gate = new();
    /// <summary>
    /// libsodium's algorithm id for Argon2id version 1.3; the managed path selects the same variant
    /// and version.
    /// </summary>
    private const int Argon2id13 = 2; // crypto_pwhash_ALG_ARGON2ID13
    /// <summary>
    /// Set only after sodium_init succeeds, so a failed start is tried again on the next call.
    /// </summary>
    private static bool _ready;

    /// <summary>
    /// False when the native library could not load, which selects the managed Argon2id. This is recorded
    /// rather than thrown. <see cref="ForceManaged"/> selects the managed path regardless, for measurement.
    /// </summary>
    public static bool Native { get; private set; } = true;
    /// <summary>
    /// Checked only in Argon2id; when set the native library is never called for derivation.
    /// </summary>
    internal static bool ForceManaged;

    [DllImport("libsodium", CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.SafeDirectories)]
    private static extern int sodium_init();

    [DllImport("libsodium", CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.SafeDirectories)]
    private static extern unsafe int crypto_pwhash(
        byte* output, ulong outputLength,
        byte* password, ulong passwordLength,
        byte* salt,
        ulong opsLimit, nuint memLimit, int alg);

    [DllImport("libsodium", CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.SafeDirectories)]
    private static extern unsafe int crypto_pwhash_str_verify(byte* encoded, byte* password, ulong passwordLength);

    [DllImport("libsodium", CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.SafeDirectories)]
    private static extern nint sodium_version_string();

    /// <summary>Starts the library once.</summary>
    private static void Init()
    {
        if (_ready) return;
        lock (Gate)
        {
            // A negative result means the library failed to start; a positive one (already
            // started) is accepted.
            if (sodium_init() < 0) throw new VaultException("The cryptography library could not start.");
            _ready = true;
        }
    }

    public static string Version
    {
        get
        {
            // Reading the version also probes whether the native library loads, and records the
            // outcome in Native.
            try { Init(); return Marshal.PtrToStringAnsi(sodium_version_string()) ?? "?"; }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            { Native = false; return "not loaded"; }
        }
    }

    /// <summary>Argon2id into <paramref name="output"/> (any length). Throws if memory cannot be allocated.</summary>
    public static unsafe void Argon2id(ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt, KdfParams kdf, Span<byte> output)
    {
        // Both paths take exactly 16 bytes, matching the salt that password slots generate.
        if (salt.Length != 16) throw new VaultException("Argon2id needs a 16-byte salt.");
        // The settings are bounds-checked first. This call allocates kdf.MemoryKib of memory, so a damaged or
        // malicious header must not make it fail inside the library or ask for more than the cap.
        if (!kdf.Sane) throw new VaultException("The Argon2id settings are outside what Strongbox accepts.");

        int rc;
        // Once a load failure sets Native to false, later calls go straight to the managed path
        // without retrying the native one.
        if (Native && !ForceManaged)
        {
            try
            {
            Init();
            fixed (byte* outp = output, pw = &password.GetPinnableReference(), sp = &salt.GetPinnableReference())
            {
                // An empty password pins to a null pointer; the library is handed a valid byte instead.
                byte zero = 0;
                // The length passed stays 0, so the substituted byte is never read as password.
                var pwPtr = password.Length == 0 ? &zero : pw;
                // MemoryKib times 1024 is computed as nuint; at the 4 GiB cap that is 4294967296
                // bytes.
                rc = crypto_pwhash(outp, (ulong)output.Length, pwPtr, (ulong)password.Length, sp,
                    (ulong)kdf.Passes, (nuint)kdf.MemoryKib * 1024, Argon2id13);
            }
            // A nonzero result after the settings passed Sane is reported as a shortage of memory.
            if (rc != 0)
                throw new VaultException($"Deriving the key needs {kdf.MemoryKib / 1024} MB of free memory, which this PC could not provide just now. Close some programs and try again.");
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                // The native library could not load: fall back to the managed path rather than refusing to open.
                Native = false;
                // The same output span is filled, so callers cannot tell which implementation
                // produced it.
                Managed(password, salt, kdf, output);
            }
        }
        else Managed(password, salt, kdf, output);
    }

    /// <summary>The managed Argon2id, for when the native library cannot load.</summary>
    private static void Managed(ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt, KdfParams kdf, Span<byte> output)
    {
        // The password and derived key are pinned and zeroed here as carefully as the native path pins them.
        var pw = GC.AllocateArray<byte>(password.Length, pinned: true);
        // BouncyCastle needs arrays rather than spans, so the password and result are copied into
        // pinned arrays that the finally block wipes.
        var key = GC.AllocateArray<byte>(output.Length, pinned: true);
        password.CopyTo(pw);
        try
        {
            var gen = new Org.BouncyCastle.Crypto.Generators.Argon2BytesGenerator();
            gen.Init(new Org.BouncyCastle.Crypto.Parameters.Argon2Parameters.Builder(Org.BouncyCastle.Crypto.Parameters.Argon2Parameters.Argon2id)
                .WithVersion(Org.BouncyCastle.Crypto.Parameters.Argon2Parameters.Version13)
                .WithIterations(kdf.Passes)
                .WithMemoryAsKB(kdf.MemoryKib)
                .WithParallelism(1)
                .WithSalt(salt.ToArray())
                .Build());
            gen.GenerateBytes(pw, key);
            key.CopyTo(output);
        }
        catch (OutOfMemoryException) { throw new VaultException($"Deriving the key needs {kdf.MemoryKib / 1024} MB of free memory, which this PC could not provide just now. Close some programs and try again."); }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(pw);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
            // Forces collection of the large Argon2 block memory BouncyCastle allocated, instead
            // of letting it linger after a memory-heavy derivation.
            GC.Collect();
        }
    }

    /// <summary>
    /// Checks an Argon2id string encoding. Strongbox writes none.
    /// </summary>
    public static unsafe bool VerifyEncoded(string encoded, ReadOnlySpan<byte> password)
    {
        Init();
        // The native call reads a C string, so a terminating zero byte is appended.
        var enc = System.Text.Encoding.ASCII.GetBytes(encoded + "\0");
        fixed (byte* ep = enc, pw = &password.GetPinnableReference())
        {
            byte zero = 0;
            var pwPtr = password.Length == 0 ? &zero : pw; // see the note in Argon2id above
            return crypto_pwhash_str_verify(ep, pwPtr, (ulong)password.Length) == 0;
        }
    }
}
