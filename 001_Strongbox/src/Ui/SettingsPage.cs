/*
 * Lets the user edit the application settings held in App.S: idle-lock delay, a global lock
 * shortcut, tray behaviour and colour theme. Each control writes its value straight into App.S and
 * calls App.SaveSettings at once. There is no separate save step. Shown copies App.S back into the
 * controls. While it does so, _loading stops the theme callback from writing the value it is being
 * given. The shortcut box records key presses rather than typed text, and Set re-registers the
 * shortcut before refreshing the page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Strongbox.Core;

namespace Strongbox.Ui;

public sealed class SettingsPage : PageBase
{
    readonly Picker _idle;
    readonly TextBox _hotkey;
    readonly TextBlock _hotkeyNote;
    readonly CheckBox _tray;
    readonly StackPanel _theme;
    /// <summary>
    /// True only inside Shown. The theme handler is the one that checks it.
    /// </summary>
    bool _loading;

    public override string Title => "Settings";

    public SettingsPage()
    {
        _idle = new Picker(220);
        _idle.SetOptions([("1 minute", 1L), ("2 minutes", 2L), ("5 minutes", 5L), ("10 minutes", 10L),
                          ("15 minutes", 15L), ("30 minutes", 30L), ("1 hour", 60L), ("Never (not advised)", 0L)],
                         null);
        _idle.Picked += v => { App.S.IdleMinutes = (int)v; App.SaveSettings(); };
        _hotkey = new TextBox { Width = 220, IsReadOnly = true, TextAlignment = TextAlignment.Left, HorizontalAlignment = HorizontalAlignment.Left };
        _hotkeyNote = Kit.T("", 12, Kit.Dim, false, true);
        _tray = Kit.Check("Keep Strongbox in the notification area when its window is closed");
        // Pill index 1 saves "light", 2 saves "dark", and any other index saves "system". Shown
        // maps the strings back the same way.
        _theme = Kit.Pills([("Follow Windows", 0), ("Light", 1), ("Dark", 2)], 0,
            v => { if (_loading) return; App.S.Theme = v == 1 ? "light" : v == 2 ? "dark" : "system"; App.SaveSettings(true); });

        _tray.Click += (_, _) => { App.S.Tray = _tray.IsChecked == true; App.SaveSettings(); };
        _hotkey.PreviewKeyDown += (_, e) =>
        {
            // Marking every key as handled keeps characters and navigation keys from reaching the
            // box. Its text is only ever set by Shown.
            e.Handled = true;
            // Alt combinations arrive as Key.System with the real key in SystemKey. For example,
            // Alt+L is read as L here.
            var k = e.Key == Key.System ? e.SystemKey : e.Key;
            var clear = k == Key.Back || k == Key.Delete;
            // Backspace or Delete clears the shortcut only when no modifier is held. With a
            // modifier they go to Hotkey.Describe like any other key.
            if (clear && Keyboard.Modifiers == ModifierKeys.None) { Set(""); return; }
            var combo = Hotkey.Describe(k, Keyboard.Modifiers);
            // A null description leaves the current shortcut unchanged.
            if (combo is not null) Set(combo);
        };

        // A single text column with an empty heading, listing fixed lock triggers. Every row uses
        // the normal foreground brush.
        var triggers = new Table([("", 1, false)]);
        triggers.SetRows([
            ["When Windows is locked (Win+L, or the screen locks by itself)"],
            ["When the PC goes to sleep or hibernates"],
            ["When the user is switched, signs out, or a Remote Desktop session is disconnected"],
            ["When Strongbox's window is closed, and when Strongbox exits"],
            ["With the Lock button, the notification-area menu, and the shortcut below"],
        ], (_, _) => Kit.Fg);

        Content = Kit.Stack(14,
            Kit.Titled("Locking", Kit.Stack(12,
                Kit.Field("Lock every vault after this long without keyboard or mouse", _idle),
                Kit.T("Vaults also lock at once, always:", 12.5, Kit.Dim),
                triggers,
                Kit.T("Locking overwrites the keys in memory, closes previews, encrypts back any file changed in another program, and removes the decrypted copies. If another program still holds one of those copies open, Strongbox says which, by name, and keeps trying until it is gone.", 12, Kit.Faint, false, true))),
            Kit.Titled("Shortcut to lock every vault", Kit.Stack(10,
                Kit.Field("Click the box and press the keys (Backspace for none)", _hotkey),
                _hotkeyNote)),
            Kit.Titled("Window", Kit.Stack(12, _tray,
                Kit.Field("Colours", _theme))),
            Kit.Titled("Where Strongbox keeps its own things", Kit.Facts([
                ["Settings", Paths.SettingsFile + "  (where your vaults are and the choices on this page; no password, key or file name)"],
                ["Log", Paths.LogFile + "  (what happened and how many; never a password, key, file name or content)"],
                ["Temporary copies", Paths.OpenDir + "  (files open in another program; emptied on lock and at every start)"],
                ["Network", "Only the licence check and the update check with https://vendor.example. Nothing about your vaults is ever sent anywhere."]])));
    }

    /// <summary>
    /// Order matters. The setting is saved, App.TakeHotkey registers it, and Shown then reads
    /// App.LockKey so the note reports the outcome of that registration. An empty combo removes the
    /// shortcut.
    /// </summary>
    void Set(string combo)
    {
        App.S.LockHotkey = combo;
        App.SaveSettings();
        App.TakeHotkey();
        Shown();
    }

    /// <summary>
    /// Called whenever the page appears, and by Set, so the controls always reflect App.S rather
    /// than their last state.
    /// </summary>
    public override void Shown()
    {
        _loading = true;
        _idle.Select(App.S.IdleMinutes);
        Kit.SetPill(_theme, App.S.Theme == "light" ? 1 : App.S.Theme == "dark" ? 2 : 0);
        _tray.IsChecked = App.S.Tray;
        // An empty shortcut is shown as "(none)".
        _hotkey.Text = App.S.LockHotkey.Length > 0 ? App.S.LockHotkey : "(none)";
        // A registration problem takes precedence and is coloured Kit.Bad. Otherwise the note
        // confirms a held shortcut or stays empty.
        _hotkeyNote.Text = App.LockKey.Problem.Length > 0 ? App.LockKey.Problem + " Choose another." : App.LockKey.Held ? "Works from any program while Strongbox is running." : "";
        _hotkeyNote.Foreground = App.LockKey.Problem.Length > 0 ? Kit.Bad : Kit.Dim;
        _loading = false;
    }
}
