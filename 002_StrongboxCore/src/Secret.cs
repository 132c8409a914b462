using System.Runtime;

namespace Strongbox.Core;

/// <summary>
/// A piece of key material kept in an array allocated with <see cref="GC.AllocateArray{T}(int, bool)"/> and
/// pinning, so it never moves. <see cref="Dispose"/> zeroes it with
/// <see cref="System.Security.Cryptography.CryptographicOperations.ZeroMemory"/>. There is no finaliser: key
/// material is always wiped deliberately.
/// </summary>
public sealed class Secret : IDisposable
{
    private byte[]? _bytes;

    /// <summary>
    /// Pinned so the GC never moves the array and leaves an unwiped copy of the key behind.
    /// </summary>
    public Secret(int length) => _bytes = GC.AllocateArray<byte>(length, pinned: true);

    public static Secret Random(int length)
    {
        var s = new Secret(length);
        System.Security.Cryptography.RandomNumberGenerator.Fill(s.Span);
        return s;
    }

    public static Secret From(ReadOnlySpan<byte> source)
    {
        var s = new Secret(source.Length);
        source.CopyTo(s.Span);
        return s;
    }

    /// <summary>
    /// The password the user typed, as the exact bytes Strongbox derives from. An ASCII password is used byte
    /// for byte. Any other password is first NFC-normalised and then encoded as UTF-8. Because composed text
    /// comes first, a keyboard that picks the other composition of the same word still opens the vault.
    /// </summary>
    public static Secret FromPassword(ReadOnlySpan<char> chars)
    {
        var ascii = true;
        // One character at or above 128 sends the whole password through normalisation; pure ASCII
        // is already NFC and its UTF-8 is one byte per char.
        foreach (var c in chars) if (c >= 128) { ascii = false; break; }
        if (ascii)
        {
            var s = new Secret(chars.Length);
            // Safe narrowing: every char here is below 128, so its byte equals its UTF-8 encoding.
            for (int i = 0; i < chars.Length; i++) s.Span[i] = (byte)chars[i];
            return s;
        }
        // The normalised string and the text it was typed into are as secret as what they encode.
        var typed = new string(chars);
        var normalized = typed.Normalize(System.Text.NormalizationForm.FormC);
        // Sized by the byte count so the Secret holds exactly the encoded password, with no
        // trailing zeros that would change the derived key.
        var bytes = new Secret(System.Text.Encoding.UTF8.GetByteCount(normalized));
        System.Text.Encoding.UTF8.GetBytes(normalized, bytes.Span);
        Wipe(typed);
        // Normalize may return the same instance when the text is already NFC, so it is wiped only
        // when it is a separate string.
        if (!ReferenceEquals(typed, normalized)) Wipe(normalized);
        return bytes;
    }

    /// <summary>
    /// Overwrites a string's characters in place, unless the string is empty or interned. It is used for the
    /// password text, which an immutable string would otherwise keep until it is collected.
    /// </summary>
    public static unsafe void Wipe(string s)
    {
        // Interned strings are shared across the process, so overwriting one would change every
        // use of that literal.
        if (s.Length == 0 || string.IsInterned(s) is not null) return;
        fixed (char* p = s) new Span<char>(p, s.Length).Clear();
    }

    /// <summary>
    /// Any use after Dispose throws instead of reading a nulled or zeroed key.
    /// </summary>
    public Span<byte> Span => _bytes ?? throw new ObjectDisposedException(nameof(Secret));
    public int Length => _bytes?.Length ?? 0;
    public bool Alive => _bytes is not null;

    /// <summary>A copy that needs its own <see cref="Dispose"/>.</summary>
    public Secret Clone() => From(Span);

    public void Dispose()
    {
        var b = _bytes;
        // Dispose can run more than once; the second call finds the array already released and
        // does nothing.
        if (b is null) return;
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(b);
        _bytes = null;
    }
}
