// Stand-in for the Mint licensing library's results and exceptions.
namespace Mint.Client;

public enum CheckOutcome
{
    Refreshed,
    Unreachable,
    Rejected,
}

public sealed record RefreshResult(LicenceStatus Status, CheckOutcome Outcome);

public sealed record ActivationResult(bool Success, LicenceStatus Status, string Message);

public sealed record UpdateCheckResult(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

/// <summary>A newer release; Size is in bytes.</summary>
public sealed record UpdateInfo(string Version, long Size, string Notes);

public sealed class MintUnreachableException() : Exception("The licence server could not be reached.");

public sealed class UpdateVerificationException(string message) : Exception(message);
