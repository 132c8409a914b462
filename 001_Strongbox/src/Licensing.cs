using System;
using System.Reflection;
using Microsoft.Win32;
using Mint.Client;

namespace Strongbox;

/// <summary>
/// Strongbox's licence state, read through the Mint library. The program keeps its own marks under
/// HKCU\Software\Mint\strongbox: the latest time seen and whether a trial has ended.
/// </summary>
public static class Licensing
{
    public const string LiveServer = "https://licences.example";
    public const string Product = "strongbox";
    const string LicencePublicKey = "UVB1j+gBV3N1b+HFydoLSoglJbXs/1JuZw2ghFX5E3g=";
    const string ReleasePublicKey = "8mbRCyjm3vg641S9pdPJEd0MPu9y5sFVQ1qZavb9Nec=";
    public const int TrialDays = 14;
    const bool Dev = false;
    /// <summary>Active server for the licence library.</summary>
    public const string ServerUrl = "https://licences.example";

    /// <summary>This Strongbox release's product page.</summary>
    public static string StoreUrl => $"{ServerUrl}/p/{Product}";
    /// <summary>The page that shows which PCs hold a licence and lets one be returned.</summary>
    public static string ManageUrl => $"{ServerUrl}/licence";
    public static string Version
    {
        get { var v = Assembly.GetExecutingAssembly().GetName().Version!; return $"{v.Major}.{v.Minor}.{v.Build}"; }
    }

    public static event Action Changed;
    public static MintClient Client => _client ??= new MintClient(new MintOptions
    {
        ServerUrl = ServerUrl,
        Product = Product,
        AppVersion = Version,
        ReleasedOn = ReleasedOn,
        LicencePublicKey = LicencePublicKey,
        ReleasePublicKey = ReleasePublicKey,
        TrialDays = TrialDays,
        DataDirectory = Paths.LicenceDir,
        TrialRegistryKey = null,
    });
    static MintClient _client;
    public static readonly DateOnly ReleasedOn = new(2026, 10, 11);

    /// <summary>
    /// A newer release, when one is known. Null while there is none or the check has not finished.
    /// </summary>
    public static UpdateInfo PendingUpdate { get; set; }

    static LicenceStatus _status = new(LicenceState.Trial, "");
    static long _statusAt;
    /// <summary>
    /// Status, recalculated at most once a minute.
    /// </summary>
    public static LicenceStatus Status
    {
        // TickCount64 is monotonic, so the once-a-minute cache ignores changes to the wall clock.
        get { if (Environment.TickCount64 - _statusAt >= 60_000) Reload(); return _status; }
    }

    /// <summary>True for a licensee and during the trial alike.</summary>
    public static bool Full => Status.CanRun && !Paths.DevExpired;

    public static void Reload()
    {
        // The time is stamped before the attempt, so a failing read is retried at most once a
        // minute and the previous status stays in use meanwhile.
        _statusAt = Environment.TickCount64;
        try
        {
            Paths.EnsureDataDir();
            // The check runs against the program's own marks even when the library's reading
            // succeeds.
            _status = Guard(Client.GetStatus());
        }
        catch (Exception e) { Log.Write("Licence: " + e.Message); }
    }

    /// <summary>Takes a reading obtained elsewhere.</summary>
    public static void Set(LicenceStatus status)
    {
        _status = Guard(status);
        _statusAt = Environment.TickCount64;
        // Only Set raises Changed; a Reload through Status raises nothing.
        Changed?.Invoke();
    }

    /// <summary>
    /// Checks a trial reading against the program's own marks. A trial that has once ended stays ended, and a clock
    /// set more than a day earlier than the latest time seen ends the trial while it stays that way.
    /// </summary>
    static LicenceStatus Guard(LicenceStatus s)
    {
        try
        {
            // The marks are written for every state, including licensed, so a later trial reading
            // is still checked against them.
            using var key = Registry.CurrentUser.CreateSubKey(MarkKey);
            var now = Clock().ToUnixTimeSeconds();
            // With no mark yet, last is 0 and the clock check cannot fire.
            var last = key.GetValue("Seen") is long l ? l : 0;
            var ended = key.GetValue("TrialEnded") != null;
            if (s.State == LicenceState.TrialEnded && !ended)
                key.SetValue("TrialEnded", 1, RegistryValueKind.DWord);
            // Seen only moves forward; a clock set back never lowers it.
            if (now > last) key.SetValue("Seen", now, RegistryValueKind.QWord);
            // Only a trial reading is adjusted; every other state passes through unchanged.
            if (s.State != LicenceState.Trial) return s;
            if (ended)
                // A trial that ended once stays ended, even after the licence data is reset.
                return new LicenceStatus(LicenceState.TrialEnded, "The trial has ended.") { LicenceFileRejected = s.LicenceFileRejected };
            // Up to one day of drift is allowed. For example, with Seen at 1,000,000 and now at
            // 900,000, the gap of 100,000 is over 86,400 and the trial ends; correcting the clock
            // restores it, because no mark is written for this case.
            if (last - now > 86400)
                return new LicenceStatus(LicenceState.TrialEnded,
                    "The PC's clock is set earlier than the last time Strongbox ran, so the trial cannot continue. Correct" +
                    " the clock, or enter a licence key.")
                { LicenceFileRejected = s.LicenceFileRejected };
        }
        catch (Exception e) { Log.Write("Licence marks: " + e.Message); }
        return s;
    }


    static string MarkKey => @"Software\Mint\strongbox";

    static DateTimeOffset Clock() => DateTimeOffset.UtcNow;

    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Licensed => "Licensed",
        LicenceState.Trial => s.TrialDaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {s.TrialDaysLeft} days left",
        LicenceState.TrialEnded => "Trial ended: read-only",
        LicenceState.Revoked => "Licence revoked",
        LicenceState.Offline => "Licence needs a check",
        LicenceState.NotCoveredByLicence => "Version not covered",
        _ => s.State.ToString(),
    };
}
