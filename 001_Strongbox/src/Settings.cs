using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Strongbox.Core;

namespace Strongbox;

/// <summary>
/// What Strongbox remembers between runs: the vaults on its list and the choices on the settings page, as
/// JSON in <see cref="Paths.SettingsFile"/>. Never a password, a key or a file name from inside a vault.
/// </summary>
public sealed class Settings
{
    // Written readably ("Ctrl+Alt+L", not "Ctrl\u002BAlt\u002BL"): the settings page points people at the file.
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>The vaults on the list, in the order the window shows them.</summary>
    public List<VaultRef> Vaults { get; set; } = new();

    /// <summary>Keep an icon in the notification area, so closing the window hides it rather than quitting.</summary>
    public bool Tray { get; set; } = true;

    /// <summary>"system", "light" or "dark".</summary>
    public string Theme { get; set; } = "system";

    /// <summary>Minutes without keyboard or mouse before every vault locks; 0 never.</summary>
    public int IdleMinutes { get; set; } = 5;

    /// <summary>The shortcut that locks every vault, as "Ctrl+Alt+L"; empty for none.</summary>
    public string LockHotkey { get; set; } = "Ctrl+Alt+L";

    /// <summary>Whether the welcome has been shown.</summary>
    public bool Welcomed { get; set; }

    /// <summary>How a vault's files are shown: "list" or "tiles".</summary>
    public string View { get; set; } = "list";

    /// <summary>Argon2id memory measured on this PC for about half a second, or null before the first measurement.</summary>
    public int? CalibratedMemoryKib { get; set; }

    /// <summary>Argon2id passes measured with <see cref="CalibratedMemoryKib"/>.</summary>
    public int? CalibratedPasses { get; set; }

    /// <summary>The saved measurement, once both halves of it are there.</summary>
    [JsonIgnore]
    public KdfParams? Calibrated => CalibratedMemoryKib is int m && CalibratedPasses is int p ? new KdfParams(m, p) : null;

    /// <summary>The saved settings, or the defaults when there are none or they cannot be read.</summary>
    public static Settings Load()
    {
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(Paths.SettingsFile), Json) ?? new(); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return new(); }
        catch (Exception e) { Log.Write("Settings unreadable, defaults used: " + Log.Kind(e)); return new(); }
    }

    /// <summary>
    /// Writes the settings out. A new file replaces the old in one step, so a crash mid-write leaves the old one
    /// whole. Best effort: callers save in the middle of unlocking and locking, which a full disk must not stop.
    /// </summary>
    public void Save()
    {
        try
        {
            Paths.EnsureDataDir();
            var temp = Paths.SettingsFile + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
            File.Move(temp, Paths.SettingsFile, true);
        }
        catch (Exception e) { Log.Write("Settings not saved: " + Log.Kind(e)); }
    }
}

/// <summary>One vault on the list: its folder, and what this PC keeps about it.</summary>
public sealed class VaultRef
{
    /// <summary>The vault's folder, full and without a trailing backslash.</summary>
    public string Path { get; set; } = "";

    /// <summary>What the vault is called on screen: its folder's name, or the whole path for a drive's root.</summary>
    [JsonIgnore]
    public string Name => System.IO.Path.GetFileName(Path) is { Length: > 0 } n ? n : Path;

    /// <summary>Quick unlock with Windows Hello is switched on for this vault.</summary>
    public bool Hello { get; set; }

    /// <summary>Wrong passwords in a row, for the back-off; saved so a restart does not reset it.</summary>
    public int Failures { get; set; }

    /// <summary>When the next try is allowed, in Unix seconds; 0 at once.</summary>
    public long NextTry { get; set; }
}
