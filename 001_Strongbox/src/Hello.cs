using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Strongbox.Core;
using KeyCredentialManager = Windows.Security.Credentials.KeyCredentialManager;

namespace Strongbox;

/// <summary>
/// Quick unlock with Windows Hello. The blob holds the vault's master key, wrapped under a key derived through HKDF
/// from two halves, and is itself protected with DPAPI. One half is a random session value kept in
/// HKCU\Software\Strongbox\Session, marked volatile and protected to the account, so it is gone at sign-out. The
/// other half is the KeyCredentialManager signature. Both are needed; nothing is stored as a raw key.
/// </summary>
public static class Hello
{
    /// <summary>
    /// Used as HKDF info, DPAPI entropy and part of the signed and associated data; changing it
    /// makes every stored blob unreadable.
    /// </summary>
    const string Info = "strongbox/quick-unlock/v1";

    /// <summary>The session half's location. A dev build keeps its own.</summary>
    static string VolatileKey => @"Software\Strongbox" + (Paths.Scratch ? "-dev" : "") + @"\Session";

    /// <summary>
    /// Only the first eight characters of the id name the credential; an id shorter than eight
    /// characters throws.
    /// </summary>
    static string CredentialName(string vaultId) => "Strongbox quick unlock " + vaultId[..8];
    static string BlobPath(string vaultId) => Path.Combine(Paths.HelloDir, vaultId + ".bin");
    static string IdOf(VaultRef r)
    {
        try { return VaultHeader.Load(r.Path).VaultId; }
        catch (Exception e) when (e is VaultException or IOException) { return null; }
    }

    public static async Task<bool> Available()
    {
        try { return await KeyCredentialManager.IsSupportedAsync(); }
        catch { return false; }
    }

    /// <summary>Quick unlock is ready on this PC for this vault: a blob stored and a session value present.</summary>
    public static bool Armed(VaultRef r)
    {
        if (!r.Hello || !Licensing.Full) return false;
        var id = IdOf(r);
        if (id == null || !File.Exists(BlobPath(id))) return false;
        using var k = Registry.CurrentUser.OpenSubKey(VolatileKey);
        return k?.GetValue(id) is byte[];
    }

    /// <summary>
    /// The Windows Hello signature over a fixed message. With create, a new credential replaces any existing one;
    /// otherwise the existing one is opened. Null when Windows Hello declines.
    /// </summary>
    static async Task<byte[]> Sign(string vaultId, bool create)
    {
        var name = CredentialName(vaultId);
        // With create, any credential under this name is replaced, so a blob armed under the old
        // credential can no longer be unwrapped.
        var opened = await (create
            ? KeyCredentialManager.RequestCreateAsync(name, Windows.Security.Credentials.KeyCredentialCreationOption.ReplaceExisting)
            : KeyCredentialManager.OpenAsync(name));
        if (opened.Status != Windows.Security.Credentials.KeyCredentialStatus.Success) return null;
        // The signed message is fixed per vault, so the same credential returns the same signature
        // each time, which is what lets the wrap key be derived again at unlock.
        var signed = await opened.Credential.RequestSignAsync(Encoding.UTF8.GetBytes(Info + "|" + vaultId).AsBuffer());
        return signed.Status == Windows.Security.Credentials.KeyCredentialStatus.Success
            ? signed.Result.ToArray()
            : null;
    }

    static Secret WrapKey(byte[] signature, byte[] sessionValue, string vaultId)
    {
        // Signature first, then session value; the order must match between arming and unlocking
        // or HKDF yields a different key.
        var both = new byte[signature.Length + sessionValue.Length];
        signature.CopyTo(both, 0);
        sessionValue.CopyTo(both, signature.Length);
        try
        {
            // The vault id is parsed as hex for the salt, so an id that is not hex throws here.
            return Crypto.Hkdf(both, Convert.FromHexString(vaultId), Info);
        }
        finally { CryptographicOperations.ZeroMemory(both); }
    }

    /// <summary>
    /// Arms quick unlock with a vault that is open. False when Windows Hello declines or is absent.
    /// </summary>
    public static async Task<bool> Arm(VaultRef r, Vault vault)
    {
        if (!Licensing.Full) return false;
        var id = vault.Id;
        var mine = await Sign(id, true).ConfigureAwait(false);
        if (mine == null) return false;
        try
        {
            // A fresh session value on every arm replaces the one in the registry, so only the
            // newest blob can be opened.
            var sessionValue = RandomNumberGenerator.GetBytes(32);
            using var master = vault.CopyMasterKey();
            using var wrapKey = WrapKey(mine, sessionValue, id);
            // The blob is laid out as a 12-byte nonce followed by the wrapped key; Unlock splits
            // it at byte 12.
            var nonce = RandomNumberGenerator.GetBytes(12);
            var inner = Crypto.Wrap(wrapKey.Span, nonce, master.Span, Info + "|" + id);
            var blob = new byte[nonce.Length + inner.Length];
            nonce.CopyTo(blob, 0); inner.CopyTo(blob, nonce.Length);
            Directory.CreateDirectory(Paths.HelloDir);
            File.WriteAllBytes(BlobPath(id), ProtectedData.Protect(blob, Encoding.UTF8.GetBytes(Info),
                DataProtectionScope.CurrentUser));
            // A volatile key lives only until sign-out, so after a new sign-in Armed returns false
            // until quick unlock is armed again.
            using var key = Registry.CurrentUser.CreateSubKey(VolatileKey, true, RegistryOptions.Volatile);
            key.SetValue(id, ProtectedData.Protect(sessionValue, Encoding.UTF8.GetBytes(Info),
                DataProtectionScope.CurrentUser), RegistryValueKind.Binary);
            // Cleared only on success; on the failure path these buffers are left as they are.
            CryptographicOperations.ZeroMemory(mine); CryptographicOperations.ZeroMemory(sessionValue);
            r.Hello = true; App.S.Save();
            Log.Write("Quick unlock: a protected copy of a vault's key was stored on this PC.");
            return true;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Disarm(r);
            return false;
        }
    }

    /// <summary>
    /// The vault's secret through Windows Hello: null on a decline, an absence, or a failure, and the caller falls
    /// back to the master password.
    /// </summary>
    public static async Task<Secret> Unlock(VaultRef r)
    {
        if (!Armed(r)) return null;
        var id = IdOf(r);
        if (id == null) return null;
        try
        {
            byte[] session, blob;
            using (var key = Registry.CurrentUser.OpenSubKey(VolatileKey))
                session = ProtectedData.Unprotect((byte[])key.GetValue(id)!, Encoding.UTF8.GetBytes(Info), DataProtectionScope.CurrentUser);
            blob = ProtectedData.Unprotect(File.ReadAllBytes(BlobPath(id)), Encoding.UTF8.GetBytes(Info), DataProtectionScope.CurrentUser);
            var mine = await Sign(id, false);
            if (mine == null) return null;
            // The unwrap also checks the associated data, so a blob written for one vault id fails
            // for another and ends in the catch below.
            var wrapKey = WrapKey(mine, session, id);
            try
            {
                CryptographicOperations.ZeroMemory(mine); CryptographicOperations.ZeroMemory(session);
                return Crypto.Unwrap(wrapKey.Span, blob.AsSpan(0, 12), blob.AsSpan(12), Info + "|" + id);
            }
            finally { wrapKey.Dispose(); }
        }
        catch (Exception e) when (e is CryptographicException or IOException or InvalidCastException or NullReferenceException)
        {
            // A stale session value or a damaged blob ends here: the master password still works.
            return null;
        }
    }

    /// <summary>Removes this vault's blob and its session value. Quietly: a repeat, or a vault that was never armed.</summary>
    public static void Disarm(VaultRef r)
    {
        var id = IdOf(r);
        if (id == null) return;
        try
        {
            if (File.Exists(BlobPath(id))) Outside.Wipe(BlobPath(id));
            using var session = Registry.CurrentUser.OpenSubKey(VolatileKey, true);
            session?.DeleteValue(id, false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Removes this vault's credential from Windows Hello itself, the blob and the session value, and clears the setting.</summary>
    public static void Disable(VaultRef r)
    {
        // Nothing to do for a vault that has no setting and whose header cannot be read.
        if (!r.Hello && IdOf(r) == null) return;
        Disarm(r);
        var id = IdOf(r);
        if (id != null)
            _ = Task.Run(async () =>
            {
                try { await KeyCredentialManager.DeleteAsync(CredentialName(id)); }
                catch { /* already removed */ }
            });
        r.Hello = false; App.S.Save();
    }
}
