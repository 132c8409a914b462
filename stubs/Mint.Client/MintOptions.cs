// Stand-in for the Mint licensing library's options. Only the trial settings are used here.
namespace Mint.Client;

public sealed class MintOptions
{
    public string ServerUrl { get; init; } = "";
    public string Product { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public DateOnly ReleasedOn { get; init; }
    public string LicencePublicKey { get; init; } = "";
    public string ReleasePublicKey { get; init; } = "";
    public int TrialDays { get; init; }
    /// <summary>Where the trial's first-run mark is kept.</summary>
    public string DataDirectory { get; init; } = "";
    /// <summary>Ignored by this stand-in, which keeps its trial mark in <see cref="DataDirectory"/> only.</summary>
    public string? TrialRegistryKey { get; init; }
}
