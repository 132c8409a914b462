using System.Runtime.InteropServices;
using System.Security;
using Strongbox.Core;

namespace Strongbox.Ui;

/// <summary>Turns what a PasswordBox holds into a <see cref="Secret"/>.</summary>
public static class Secrets
{
    /// <summary>
    /// The typed password as the bytes Strongbox derives from (<see cref="Secret.FromPassword"/>). The
    /// characters are read in place from an unmanaged copy of the protected buffer, which is zeroed and
    /// freed straight after, so no managed string of the password is made here.
    /// </summary>
    public static unsafe Secret From(SecureString typed)
    {
        var copy = Marshal.SecureStringToGlobalAllocUnicode(typed);
        try { return Secret.FromPassword(new ReadOnlySpan<char>((void*)copy, typed.Length)); }
        finally { Marshal.ZeroFreeGlobalAllocUnicode(copy); }
    }
}
