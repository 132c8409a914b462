// Stand-in for the Mint licensing library's client. It counts a trial from the first run on this PC
// and never reaches the licence server: it never answers Licensed, refuses every key, and has no updates.
using System.Globalization;

namespace Mint.Client;

public sealed class MintClient(MintOptions options)
{
    const string MarkFile = "first-run";

    /// <summary>
    /// The trial, counted from the first time this ran, a mark kept in the data directory: Trial
    /// while days remain, TrialEnded after. An unreadable mark counts as an ended trial.
    /// </summary>
    public LicenceStatus GetStatus()
    {
        if (FirstRun() is not { } first)
            return new LicenceStatus(LicenceState.TrialEnded, "The trial has ended.");
        // A clock set before the first run counts as no time used.
        var used = Math.Max(0, (int)(DateTimeOffset.UtcNow - first).TotalDays);
        var left = options.TrialDays - used;
        return left > 0
            ? new LicenceStatus(LicenceState.Trial, left == 1 ? "1 day of the trial left." : $"{left} days of the trial left.") { TrialDaysLeft = left }
            : new LicenceStatus(LicenceState.TrialEnded, "The trial has ended.");
    }

    /// <summary>The server is never reached, so the answer is always Unreachable with the local status.</summary>
    public Task<RefreshResult> RefreshAsync(bool force = false) =>
        Task.FromResult(new RefreshResult(GetStatus(), CheckOutcome.Unreachable));

    /// <summary>Refuses every key, since the server that would accept one is never reached.</summary>
    public Task<ActivationResult> ActivateAsync(string key) =>
        Task.FromResult(new ActivationResult(false, GetStatus(),
            "The licence server could not be reached, so the key was not activated."));

    /// <summary>Answers false: there is nothing activated and no server to tell.</summary>
    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheckResult> CheckForUpdateAsync() =>
        Task.FromException<UpdateCheckResult>(new MintUnreachableException());

    /// <summary>Throws MintUnreachableException; returns the installer's path in the real library.</summary>
    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) =>
        Task.FromException<string>(new MintUnreachableException());

    /// <summary>Nothing is ever downloaded here, so there is never a verified installer to start.</summary>
    public void LaunchInstaller(string installer, UpdateInfo update, string arguments, bool elevate) =>
        throw new UpdateVerificationException("There is no verified installer for this update. Nothing was installed.");

    /// <summary>The first-run time, written now when there is no mark yet; null when the mark is unreadable.</summary>
    DateTimeOffset? FirstRun()
    {
        Directory.CreateDirectory(options.DataDirectory);
        var path = Path.Combine(options.DataDirectory, MarkFile);
        if (!File.Exists(path))
        {
            var now = DateTimeOffset.UtcNow;
            File.WriteAllText(path, now.ToString("O", CultureInfo.InvariantCulture));
            return now;
        }
        return DateTimeOffset.TryParse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var first) ? first : null;
    }
}
