using System;
using System.IO;

namespace Strongbox;

/// <summary>
/// Where Strongbox keeps its own things: %LOCALAPPDATA%\Strongbox, or the folder STRONGBOX_DATA names for a
/// scratch copy that leaves the real settings, log and quick-unlock blobs alone.
/// </summary>
public static class Paths
{
    /// <summary>The normal place, whatever STRONGBOX_DATA says.</summary>
    static readonly string Normal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Strongbox");

    /// <summary>Settings, log, quick-unlock blobs and temporary copies: STRONGBOX_DATA when set, else the normal place.</summary>
    public static string DataDir { get; } =
        Environment.GetEnvironmentVariable("STRONGBOX_DATA") is { Length: > 0 } d ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(d)) : Normal;

    /// <summary>Running on a data folder other than the normal one: a separate copy with its own single-instance name.</summary>
    public static bool Scratch { get; } = !DataDir.Equals(Normal, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The licence client's folder. It stays in the normal place even for a scratch data folder, so a fresh
    /// folder never starts a fresh trial.
    /// </summary>
    public static string LicenceDir { get; } = Path.Combine(Normal, "Licence");

    public static string SettingsFile { get; } = Path.Combine(DataDir, "settings.json");
    public static string LogFile { get; } = Path.Combine(DataDir, "strongbox.log");

    /// <summary>The private folder for decrypted copies open in other programs.</summary>
    public static string OpenDir { get; } = Path.Combine(DataDir, "Open");

    /// <summary>The DPAPI-protected quick-unlock blobs, one per vault.</summary>
    public static string HelloDir { get; } = Path.Combine(DataDir, "Hello");

    /// <summary>STRONGBOX_EXPIRED=1 makes the program act as if its trial had ended. It can only take away, never grant.</summary>
    public static bool DevExpired { get; } = Environment.GetEnvironmentVariable("STRONGBOX_EXPIRED") == "1";

    /// <summary>Creates the data folder, and the licence folder the licence client reads, if they are not there yet.</summary>
    public static void EnsureDataDir()
    {
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(LicenceDir);
    }
}

/// <summary>Switches for trying the program out, read once from the environment.</summary>
public static class Dev
{
    /// <summary>STRONGBOX_QUIET=1 runs without stopping for a person: no welcome, no message to dismiss, no question (each takes its harmless answer), no Windows Hello prompt.</summary>
    public static bool Quiet { get; } = Environment.GetEnvironmentVariable("STRONGBOX_QUIET") == "1";
}
