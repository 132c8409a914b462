// Stand-in for the Mint licensing library's status types. The stand-in never holds a licence.
namespace Mint.Client;

public enum LicenceState
{
    Licensed,
    Trial,
    TrialEnded,
    Revoked,
    Offline,
    NotCoveredByLicence,
}

public sealed class LicenceStatus(LicenceState state, string message)
{
    public LicenceState State { get; } = state;
    public string Message { get; } = message;
    public int TrialDaysLeft { get; init; }
    /// <summary>The licence held, if any; always null on this stand-in.</summary>
    public Licence? Licence { get; init; }
    public bool LicenceFileRejected { get; init; }
    /// <summary>True while licensed, or during a trial with days left.</summary>
    public bool CanRun => State == LicenceState.Licensed || (State == LicenceState.Trial && TrialDaysLeft > 0);
}

/// <summary>A held licence. This stand-in never makes one.</summary>
public sealed class Licence
{
    /// <summary>The last release date the licence covers.</summary>
    public DateOnly UpdatesUntil { get; init; }
    /// <summary>Until when it works without reaching the server; null for no limit.</summary>
    public DateTimeOffset? OfflineUntil { get; init; }
}
