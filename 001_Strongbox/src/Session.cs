using System;
using System.Collections.Generic;
using System.Threading;
using Strongbox.Core;

namespace Strongbox;

/// <summary>
/// One unlocked vault: the open <see cref="Core.Vault"/> with its keys, the list entry it came from, and what
/// hangs on it until it locks. App.Lock ends it: cancels its work, waits for <see cref="Busy"/>, raises
/// <see cref="Locking"/>, then disposes the vault.
/// </summary>
public sealed class Session
{
    public Session(VaultRef r, Vault vault)
    {
        Ref = r;
        Vault = vault;
    }

    /// <summary>The vault's entry on the list.</summary>
    public VaultRef Ref { get; }

    /// <summary>The unlocked vault.</summary>
    public Vault Vault { get; }

    /// <summary>Decrypted copies of this vault's files open in other programs.</summary>
    public List<Outside.Copy> Outside { get; } = new();

    /// <summary>Cancelled when the vault locks, so every job on it stops.</summary>
    public CancellationTokenSource Cancel { get; } = new();

    /// <summary>Reads in flight on a background thread. A field, for Interlocked; locking waits for it to drain.</summary>
    public int Busy;

    /// <summary>How it was unlocked: "password", "recovery key", "Windows Hello" or "new".</summary>
    public string UnlockedBy { get; init; } = "";

    /// <summary>Raised on the UI thread just before the keys go: everything holding decrypted content lets go of it.</summary>
    public event Action? Locking;

    public void RaiseLocking() => Locking?.Invoke();
}
