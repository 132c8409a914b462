using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Strongbox.Core;

namespace Strongbox;

/// <summary>
/// One copy of Strongbox per user. Vaults unlocked by the main window live here, outside of its
/// lifetime, so closing the window leaves them open and a second launch hands over to this one.
///
/// The lock signal is the whole point: every path that should lock - the hotkey, the tray, idle timeout,
/// exit, sign-out, and the system going to sleep - ends in <see cref="LockAll"/>.
/// </summary>
public partial class App : Application
{
    public static Settings S { get; private set; } = new();

    public static Hotkey LockKey { get; private set; } = null!;

    /// <summary>Why vaults were last locked.</summary>
    public static string LastLockReason { get; private set; } = "";

    /// <summary>Vaults currently unlocked. An app-lifetime set, deliberately not window-owned.</summary>
    public static List<Session> Sessions { get; } = new();

    /// <summary>How many times a vault has been locked, by anything.</summary>
    public static int LockCount { get; private set; }

    readonly System.Windows.Threading.DispatcherTimer _fast = new() { Interval = TimeSpan.FromSeconds(2) };
    readonly System.Windows.Threading.DispatcherTimer _slow = new() { Interval = TimeSpan.FromSeconds(30) };
    Mutex? _single;
    System.IO.MemoryMappedFiles.MemoryMappedFile? _ask;
    MainWindow? _window;
    System.Windows.Forms.NotifyIcon? _tray;
    string? _themeOverride;
    long _licenceCheckedAt;

    public static event Action? SessionsChanged;

    /// <summary>Runs an action on the UI thread, whichever thread it is called from.</summary>
    public static void OnUi(Action act)
    {
        if (Current is null) return;
        if (Current.Dispatcher.CheckAccess()) act();
        else Current.Dispatcher.BeginInvoke(act);
    }

    static App Me => (App)Current;

    /// <summary>True while capturing screenshots.</summary>
    public static bool Shooting { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _args = e.Args;
        // With OnExplicitShutdown, closing the main window never ends the process, so unlocked
        // vaults and the tray outlive it. Quit and Screenshots are the only paths that call
        // Shutdown after locking.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        DispatcherUnhandledException += (_, ex) =>
        {
            Log.Write("UI: " + Log.Kind(ex.Exception) + " at " + (ex.Exception.TargetSite?.DeclaringType?.Name ?? "?") + "." + (ex.Exception.TargetSite?.Name ?? "?"));
            // UI exceptions are logged by type and site only, never by message, and then swallowed
            // so a fault cannot bring the app down with vaults open.
            ex.Handled = true;
        };

        // One copy, by default. A second launch hands its arguments to the first and quits.
        string name = @"Local\Strongbox.App" + (Paths.Scratch ? "." + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(Paths.DataDir.ToLowerInvariant()))).Substring(0, 10) : "");

        int i = Array.IndexOf(e.Args, "--shot");
        Shooting = i >= 0;
        // The mutex is created owned; only the first launch gets first = true, and the handle is
        // kept in a field so the name stays claimed for the life of the process.
        _single = new Mutex(true, name, out bool first);

        // A second launch hands its path to the first, and a named file-mapping is how: an event is fired
        // and the path waits in the mapping, because an event carries no string.
        var asked = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, name + ".ask");
        _ask = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateOrOpen(name + ".path", 4096);

        string? fileArg = e.Args.Where(a => !a.StartsWith("--") && (System.IO.File.Exists(a) || System.IO.Directory.Exists(a))).Select(a => System.IO.Path.GetFullPath(a)).FirstOrDefault();

        // A screenshot run skips the hand-over, so it can start beside a running copy without
        // handing itself to it.
        if (!first && !Shooting)
        {
            using (var view = _ask.CreateViewAccessor())
            {
                var b = System.Text.Encoding.UTF8.GetBytes(fileArg ?? "");
                // The mapping holds a four-byte length at offset 0 followed by UTF-8 bytes from
                // offset 4. Paths longer than 4000 bytes are cut short, which can split a
                // multi-byte character.
                view.Write(0, Math.Min(b.Length, 4000));
                view.WriteArray(4, b, 0, Math.Min(b.Length, 4000));
            }
            asked.Set();
            Shutdown();
            return;
        }

        if (first)
        {
            // This waits for the rest of the process's life on a background thread. It is marked
            // background so it never keeps the process alive, and it hands work to the UI thread
            // because the window is not thread-safe.
            new Thread(() =>
            {
                while (true)
                {
                    asked.WaitOne();
                    string path;
                    using (var view = _ask.CreateViewAccessor())
                    {
                        // The length is clamped to 0..4000, so a damaged or hostile length never
                        // sizes the buffer past the mapping.
                        int n = Math.Clamp(view.ReadInt32(0), 0, 4000);
                        var b = new byte[n];
                        view.ReadArray(4, b, 0, n);
                        // The length is reset to zero after reading, so a spurious wake later
                        // reads an empty path and only shows the window.
                        view.Write(0, 0);
                        path = System.Text.Encoding.UTF8.GetString(b);
                    }
                    Dispatcher.BeginInvoke(() =>
                    {
                        ShowMain();
                        if (path.Length > 0) _window!.OpenPath(path);
                    });
                }
            }) { IsBackground = true }.Start();
        }

        // Undelivered copies from last time go first, before anything is shown or unlocked: a crash or a
        // power cut never reaches the lock on exit, and the files are still on disk in full.
        try { Outside.CleanStart(); }
        catch (Exception ex) { Log.Write("Start-up clean: " + Log.Kind(ex)); }

        S = Settings.Load();
        Licensing.Reload();

        int ti = Array.IndexOf(e.Args, "--theme");
        if (ti >= 0 && ti + 1 < e.Args.Length) _themeOverride = e.Args[ti + 1];
        ApplyTheme();
        SystemEvents.UserPreferenceChanged += (_, _) => Dispatcher.BeginInvoke(ApplyTheme);
        #pragma warning restore CA1416

        // Locked when the Windows session does. Win+L lock, remote sign-out and user-switch all count.
        #pragma warning disable CA1416
        SystemEvents.SessionSwitch += (_, a) =>
        {
            // Only these reasons lock. Unlock, logon and reconnect arrive through the same event
            // and are ignored.
            if (a.Reason is SessionSwitchReason.SessionLock or SessionSwitchReason.RemoteDisconnect or SessionSwitchReason.SessionLogoff or SessionSwitchReason.ConsoleDisconnect)
                Dispatcher.Invoke(() => LockAll("windows-" + a.Reason));
        };
        SystemEvents.PowerModeChanged += (_, a) =>
        {
            if (a.Mode == PowerModes.Suspend) Dispatcher.Invoke(() => LockAll("sleep"));
        };
        // Invoke, not BeginInvoke, is used here. The handler must not return until the vaults are
        // locked, because the session or sleep can proceed as soon as it does.
        SystemEvents.SessionEnding += (_, _) => Dispatcher.Invoke(() => LockAll("sign-out"));
        #pragma warning restore CA1416

        LockKey = new Hotkey();
        LockKey.Pressed += () => LockAll("hotkey");
        TakeHotkey();

        // The screenshot run returns before the timers and tray are set up, so idle locking and
        // licence checks never run during it.
        if (Shooting && i + 1 < e.Args.Length)
        {
            Screenshots(e.Args[i + 1]);
            return;
        }

        if (S.Tray) SetupTray();
        Licensing.Changed += () => Dispatcher.BeginInvoke(ApplyLicence);
        ApplyLicence();

        _fast.Tick += (_, _) => Fast();
        _fast.Start();
        _slow.Tick += (_, _) => Slow();
        _slow.Start();

        Outside.Changed += () => OnUi(() => _window?.Refresh());

        bool inTray = e.Args.Contains("--tray") && S.Tray;
        if (!inTray)
        {
            ShowMain();
            if (fileArg is not null)
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () => _window!.OpenPath(fileArg));
        }

        _licenceCheckedAt = Environment.TickCount64;
        _ = LicenceBackground();
    }

    // ------------------------------------------------------------------

    private string[] _args = [];

    void ApplyTheme() => Ui.Kit.ApplyTheme(_themeOverride ?? S.Theme);

    public static void SaveSettings(bool look = false)
    {
        S.Save();
        if (look) Me.ApplyTheme();
        if (S.Tray && Me._tray is null && !Shooting) Me.SetupTray();
        if (!S.Tray && Me._tray is not null) { Me._tray.Visible = false; Me._tray.Dispose(); Me._tray = null; }
    }

    public static string HotkeyInUse => S.LockHotkey;

    /// <summary>(Re)registers the lock hotkey and reports where it fell. An empty value clears it.</summary>
    public static void TakeHotkey() => LockKey.Take(HotkeyInUse);

    /// <summary>Whether a vault may be written: a full licence, a writable vault, and not locked.</summary>
    public static bool CanWrite(Session s) => Licensing.Full && s.Vault.Writable && !s.Vault.Locked;

    public static bool ReadOnly => !Licensing.Full;

    bool? _wasFull;

    void ApplyLicence()
    {
        bool full = Licensing.Full;
        foreach (var s in Sessions)
        {
            // A vault is made read-only on a lapsed licence only when none of its outside copies
            // are editable. This keeps pending edits able to be saved back.
            if (full) s.Vault.Writable = true;
            else if (!s.Outside.Any(o => !o.ViewOnly)) s.Vault.Writable = false;
        }
        // Writable flags are re-applied on every call, but logging and the Hello disarm happen
        // only when the licence state flips. Fast calls this every 2 s while not full.
        if (_wasFull == full) return;
        _wasFull = full;
        Log.Write(full ? "Full use: " + Licensing.ShortLabel(Licensing.Status) + "."
            : "Read-only mode: " + Licensing.ShortLabel(Licensing.Status) +
              ". Vaults still unlock; browsing, preview, export and check work; nothing can be added or changed.");

        if (!full)
            foreach (var r in S.Vaults.Where(v => v.Hello)) Hello.Disarm(r);
        _window?.Refresh();
    }

    async Task LicenceBackground()
    {
        try
        {
            var r = await Licensing.Client.RefreshAsync();
            Licensing.Set(r.Status);
            await Task.Delay(TimeSpan.FromSeconds(20));
            var u = await Licensing.Client.CheckForUpdateAsync();
            if (u.Update is not null)
            {
                Licensing.PendingUpdate = u.Update;
                _tray?.ShowBalloonTip(10000, "Strongbox " + u.Update.Version + " is available",
                    "Open Strongbox and go to Licence to install it.", System.Windows.Forms.ToolTipIcon.Info);
            }
        }
        catch (Mint.Client.MintUnreachableException) { }
        catch (Exception ex) { Log.Write("Licence check: " + Log.Kind(ex)); }
    }

    public static void QuitForUpdate() => Me.Quit();

    public static int WaitSeconds(VaultRef r) => (int)Math.Max(0, r.NextTry - DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    public static Session? SessionOf(VaultRef r) => Sessions.FirstOrDefault(s => s.Ref == r);

    public static async Task<Session> Unlock(VaultRef r, Func<bool, Vault> open, string how)
    {
        if (SessionOf(r) is { } already) return already;
        int wait = WaitSeconds(r);
        if (wait > 0) throw new VaultException($"Too many wrong tries. Wait {wait} more second{(wait == 1 ? "" : "s")}.");

        bool writable = Licensing.Full;
        Vault v;
        // The open callback runs off the UI thread with the writability decided before the await,
        // so a licence change mid-unlock does not alter it.
        try { v = await Task.Run(() => open(writable)); }
        catch (WrongSecretException)
        {
            r.Failures++;
            // The back-off doubles per failure and is capped at 60 s: failures 1, 2, 3 … 7+ give
            // waits of 1, 2, 4, 8, 16, 32, 60 s. The state is saved, so a restart does not reset
            // it.
            r.NextTry = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Math.Min(60, 1 << Math.Min(r.Failures - 1, 6));
            S.Save();
            Log.Write($"Unlock refused ({how}); {r.Failures} wrong in a row.");
            throw;
        }

        r.Failures = 0; r.NextTry = 0;
        S.Save();

        var s = new Session(r, v) { UnlockedBy = how };
        Sessions.Add(s);
        Log.Write($"Vault unlocked ({how}{(writable ? "" : ", read-only")}); {v.DamagedRecords.Count} unreadable records.");
        SessionsChanged?.Invoke();
        return s;
    }

    public static async Task<Session> Create(string folder, Secret password, KdfParams kdf)
    {
        if (!Licensing.Full) throw new VaultReadOnlyException();
        var v = await Task.Run(() => Vault.Create(folder, password, kdf));
        var s = new Session(Know(folder), v) { UnlockedBy = "new" };
        Sessions.Add(s);
        Log.Write("Vault created: " + kdf.Describe + ".");
        SessionsChanged?.Invoke();
        return s;
    }

    /// <summary>The vault on the list for this folder, added there if it is not yet.</summary>
    public static VaultRef Know(string folder)
    {
        // Paths are normalised and trailing backslashes trimmed, but for a drive's root ("E:\"),
        // and matching ignores case, so "C:\V\" and "c:\v" are the same vault.
        folder = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(folder));
        var existing = S.Vaults.FirstOrDefault(v => v.Path.Equals(folder, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing;

        var r = new VaultRef { Path = folder };
        S.Vaults.Add(r);
        S.Save();
        SessionsChanged?.Invoke();
        return r;
    }

    public static void Forget(VaultRef r)
    {
        if (SessionOf(r) is { } s) Lock(s, "removed from the list");
        Hello.Disable(r);
        S.Vaults.Remove(r);
        S.Save();
        SessionsChanged?.Invoke();
    }

    public static void Lock(Session s, string reason)
    {
        // A session already locked, or never added, is ignored, so repeated lock signals are
        // harmless.
        if (!Sessions.Contains(s)) return;
        s.Cancel.Cancel();
        // Decrypted copies must not outlive the vault. Give in-flight reads a moment to drain before
        // their bytes are zeroed.
        for (int drain = 0; drain < 300 && Interlocked.CompareExchange(ref s.Busy, 0, 0) > 0; drain++)
            System.Threading.Thread.Sleep(50);
        try { s.RaiseLocking(); }
        catch (Exception ex) { Log.Write("Closing previews: " + Log.Kind(ex)); }
        // Copies are saved back before the vault is disposed, because saving needs its keys.
        // Removal comes after, with the list of those still open.
        var opened = Outside.SaveAll(s);
        s.Vault.Dispose();
        Outside.RemoveAll(s, opened);
        Sessions.Remove(s);
        LastLockReason = reason;
        LockCount++;
        Log.Write("Vault locked (" + reason + "). Keys overwritten.");

        // A forced collection so key material left on the managed heap goes with the vault.
        GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
        SessionsChanged?.Invoke();
    }

    public static void LockAll(string reason)
    {
        // A snapshot is taken because Lock removes from Sessions while iterating.
        foreach (var s in Sessions.ToList()) Lock(s, reason);
    }

    static double? _devIdle;
    public static void DevSetIdle(double? seconds) => _devIdle = seconds;
    public static double IdleSeconds => _devIdle ?? Native.IdleSeconds();
    public static double IdleLimitSeconds => S.IdleMinutes * 60.0;

    void Fast()
    {
        // A limit of zero minutes turns idle locking off.
        if (Sessions.Count > 0 && IdleLimitSeconds > 0 && IdleSeconds >= IdleLimitSeconds)
            LockAll("idle");
        Outside.Poll(Sessions);
        if (!Licensing.Full) ApplyLicence();
        _window?.Tick();
    }

    void Slow()
    {
        ApplyLicence();
        if (_tray is not null)
        {
            string text = Sessions.Count == 0 ? "Strongbox  ·  all vaults locked" : "Strongbox  ·  " + Fmt.Count(Sessions.Count, "vault") + " unlocked";
            if (_tray.Text != text) _tray.Text = text;
        }
        // A licence refresh runs every 6 hours, measured on the monotonic tick count so clock
        // changes do not affect it.
        if (Environment.TickCount64 - _licenceCheckedAt > 6 * 3_600_000) { _licenceCheckedAt = Environment.TickCount64; _ = LicenceBackground(); }
    }

    // ------------------------------------------------------------------

    void ShowMain()
    {
        _window ??= new MainWindow();
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
        Native.ForceForeground(new System.Windows.Interop.WindowInteropHelper(_window).Handle);
        _window.Refresh();
    }

    public static MainWindow GetMainWindow()
    {
        var a = Me;
        return a._window ?? (a._window = new MainWindow());
    }

    public static void ShowWindow() => Me.ShowMain();

    void SetupTray()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        var open = new System.Windows.Forms.ToolStripMenuItem("Open Strongbox", null, (_, _) => ShowMain());
        var lockAll = new System.Windows.Forms.ToolStripMenuItem("Lock all vaults", null, (_, _) => LockAll("tray"));
        menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { open, lockAll, new System.Windows.Forms.ToolStripSeparator() });
        menu.Items.Add("Exit", null, (_, _) => Quit());
        menu.Opening += (_, _) => { lockAll.Enabled = Sessions.Count > 0; lockAll.ShortcutKeyDisplayString = LockKey.Held ? HotkeyInUse : ""; };

        _tray = new System.Windows.Forms.NotifyIcon
        {
            Text = "Strongbox",
            Visible = true,
            ContextMenuStrip = menu,
        };
        try { _tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!); }
        catch { _tray.Icon = System.Drawing.SystemIcons.Application; }
        _tray.MouseClick += (_, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Left) ShowMain(); };
        _tray.BalloonTipClicked += (_, _) => { ShowMain(); if (Licensing.PendingUpdate is not null) _window!.Go("Licence"); };
    }

    public static void ExitApp() => Me.Quit();

    void Quit()
    {
        _fast.Stop(); _slow.Stop();
        // Locking comes before the tray and window are torn down, and the timers are stopped first
        // so a tick cannot touch disposed state.
        LockAll("exit");
        LockKey.Dispose();

        if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
        if (_window is not null) { _window.Quitting = true; _window.Close(); }

        // Decrypted copies must not outlive the app. Anything that will not go - open elsewhere, held by a
        // security tool for a scan - is remembered and told about on the way out.
        Outside.Poll([]);
        if (Outside.Stragglers.Count > 0)
        {
            Log.Write($"Exit: {Outside.Stragglers.Count} decrypted copies are still held open by another program. They will be removed when Strongbox next starts.");
            if (!Shooting && !Dev.Quiet)
                MessageBox.Show("These decrypted copies are still open in another program, so Strongbox could not remove them:\n\n" +
                    string.Join("\n", Outside.Stragglers.Select(x => "  " + x.Display)) +
                    "\n\nClose them in that program. Strongbox removes them the next time it starts; until then they are readable on this PC.",
                    "Strongbox", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        Shutdown();
    }

    // ------------------------------------------------------------------

    /// <summary>Renders the start page into <paramref name="folder"/>.</summary>
    async void Screenshots(string folder)
    {
        try
        {
            System.IO.Directory.CreateDirectory(folder);

            _window = new MainWindow();
            _window.Go("start");
            await System.Threading.Tasks.Task.Delay(500);
            Strongbox.MainWindow.Shot(_window, System.IO.Path.Combine(folder, "Start.png"));
        }
        catch (Exception ex) { Log.Write("Screenshots: " + Log.Kind(ex)); }

        // Vaults are locked even on a screenshot run before shutting down.
        LockAll("exit");
        Shutdown();
    }

}
