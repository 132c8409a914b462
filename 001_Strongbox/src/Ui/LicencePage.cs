/*
 * Shows where the licence stands and offers the licence and update actions. Render reads
 * Licensing.Status, sets the status texts and chooses whether the key panel or the owner panel is
 * visible. It runs at construction, whenever Licensing.Changed fires and each time the page is
 * shown. Every button action goes through Busy, which lets only one run at a time and turns
 * unexpected exceptions into a red note. Licence actions pass the client's resulting status to
 * Licensing.Set. The update actions share Licensing.PendingUpdate: CheckUpdate fills it,
 * ShowPendingUpdate displays it and Install downloads and launches it before the app quits.
 */
using Mint.Client;
using Strongbox;
using Strongbox.Core;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Strongbox.Ui;

/// <summary>
/// Where the licence stands, and what a paid licence actually changes.
///
/// That last part is worth saying plainly, because it is the whole of the product, and because a
/// sentence of fine print would not convince anyone of it. After the trial, without a licence,
/// Strongbox is read only. Every vault still unlocks with its password or recovery key, and
/// everything inside can still be browsed, previewed, exported and checked. What it will not do
/// is add files or save changes. A paid licence gives that back, and nothing else is held apart.
///
/// The update check lives here from the start, so that it is already proven when updates become
/// urgent, rather than being learned in a hurry the first time one is needed.
/// </summary>
public sealed class LicencePage : PageBase
{
    readonly TextBlock _state = Kit.T("", 24, null, bold: true);
    readonly TextBlock _message = Kit.T("", 13.5, null, wrap: true);
    readonly TextBlock _detail = Kit.T("", 12.5, Kit.Dim, wrap: true);
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, wrap: true);

    /// <summary>
    /// CharacterCasing upper-cases what is typed, so a key typed in lower case reaches
    /// ActivateAsync in capitals.
    /// </summary>
    readonly TextBox _key = new()
    {
        Width = 330,
        TextAlignment = TextAlignment.Left,
        CharacterCasing = CharacterCasing.Upper,
    };

    readonly Button _activate = Btn("Activate");
    readonly Button _buy = Btn("Buy a licence");
    readonly Button _check = Btn("Check licence now");
    readonly Button _deactivate = Btn("Deactivate this PC");
    readonly Button _manage = Btn("Manage licence online");

    /// <summary>
    /// Visible only while there is no licence record; Render switches it against _ownerPanel.
    /// </summary>
    readonly StackPanel _keyPanel;
    /// <summary>
    /// Visible only while a licence record exists, holding the actions that need one.
    /// </summary>
    readonly StackPanel _ownerPanel;
    readonly TextBlock _updateText = Kit.T("", 13.0, null, wrap: true);
    readonly Button _updateCheck = Btn("Check for updates");
    readonly Button _install = Btn("Download and install");
    /// <summary>
    /// Set by Busy for the length of one action; clicks and Enter presses during that time are
    /// ignored, not queued.
    /// </summary>
    bool _busy;

    public override string Title => "Licence";

    static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };

    /// <summary>
    /// Builds a horizontal row and centres each element vertically, so the key box and the buttons
    /// beside it line up.
    /// </summary>
    static StackPanel Line(params UIElement[] kids)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var k in kids)
        {
            if (k is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(k);
        }

        return panel;
    }

    public LicencePage()
    {
        _key.Margin = new Thickness(0, 0, 10, 0);

        _keyPanel = Kit.Stack(12,
            Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.", 13, Kit.Dim, wrap: true),
            Line(_key, _activate, _buy));

        _ownerPanel = Kit.Stack(0,
            Line(_check, _deactivate, _manage));

        // Exceptions from these actions are caught inside Busy, so the async lambdas do not let
        // them escape to the dispatcher.
        _activate.Click += async (_, _) => await Activate();
        _key.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        var included = new Table(("", 1, false));
        included.SetRows(new[]
        {
            new[] { "Full use after the 14-day trial: new vaults, adding and changing files, saving edits back in, .strongbox files, password changes, quick unlock" },
            new[] { "One PC, one payment, no subscription" },
            new[] { "Every version released in the following 12 months; the version you have keeps working after that" },
            new[] { "Every vault you made during the trial, carried straight on" },
        }, (_, _) => Kit.Fg, "Nothing to show yet.");

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail)),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note)),
            Kit.Titled("What a licence includes", Kit.Stack(12,
                included,
                Kit.T("Strongbox is free to try for 14 days with every feature. After that, without a licence, it is read-only, and that is all: your files are never held back. Every vault still unlocks with its password or recovery key, and you can browse, preview, open files to view, export anything or everything, check a vault and open a .strongbox file you were sent. This works with no internet connection and would work if the licence server no longer existed. Full use returns the moment a key is entered.",
                    12, Kit.Faint, wrap: true))),
            Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

        // Stays as the update text until a check or a pending update replaces it.
        _updateText.Text = $"You have version {Licensing.Version}.";
        _install.Visibility = Visibility.Collapsed;

        // Subscribing means a status change made anywhere else, such as a background refresh,
        // redraws this page.
        Licensing.Changed += Render;
        Render();
    }

    public override void Shown()
    {
        // Clears the note left from an earlier visit; Render, which runs next, then hides the
        // empty note.
        _note.Text = "";
        Render();
        // PendingUpdate is held on Licensing, so an update found before the page was opened still
        // appears here.
        ShowPendingUpdate();
    }

    /// <summary>Everything here reads Licensing.Status, which is always usable offline.</summary>
    void Render()
    {
        var status = Licensing.Status;
        _state.Text = Licensing.ShortLabel(status);
        // Green for licensed, the accent colour while the app can still run fully, and the warning
        // colour otherwise.
        _state.Foreground = status.State == LicenceState.Licensed ? Kit.Good
            : status.CanRun ? Kit.Accent : Kit.Watch;

        // The last arm covers every state not named, appending the read-only explanation to the
        // server's own message.
        _message.Text = status.State switch
        {
            LicenceState.Trial => "Everything works during the trial. When it ends, Strongbox becomes read-only until a licence key is entered; your vaults still unlock and everything in them can still be exported.",
            LicenceState.TrialEnded => "The trial has ended, so Strongbox is read-only. Your vaults still unlock, and you can browse, preview, export and check them. Enter a licence key to add and change files again.",
            LicenceState.Licensed => status.Message,
            _ => status.Message + " Strongbox is read-only until this is sorted out; your vaults still unlock and can be exported.",
        };

        var lines = new System.Collections.Generic.List<string>();
        var licence = status.Licence;
        if (licence is not null)
        {
            // These two detail lines only appear when a licence record exists; a null OfflineUntil
            // means there is no offline deadline.
            lines.Add($"Covers versions released until {licence.UpdatesUntil:d MMM yyyy}.");
            lines.Add(licence.OfflineUntil is { } until
                ? $"Works without reaching the licence server until {until.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        // Added whether or not a licence is present, so this warning can be the only detail shown.
        if (status.LicenceFileRejected) lines.Add("A licence file on this PC was not genuine and was ignored.");
        _detail.Text = string.Join(" ", lines);
        // With no lines the detail block is hidden, so no empty gap is left in the card.
        _detail.Visibility = lines.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // The panels follow whether a licence record exists, not the State value, so a licence
        // whose status is a problem still gets the owner actions.
        var licensed = status.Licence is not null;
        _keyPanel.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        // Render never sets the note text; it only keeps the note visible while Say has left text
        // in it.
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    // ------------------------------------------------------------------ actions

    static void Open(string url)
    {
        // UseShellExecute hands the URL to the system's default handler. A failure is only logged
        // by exception type name, and the user sees nothing.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) { Log.Write("Open link: " + e.GetType().Name); }
    }

    async System.Threading.Tasks.Task Busy(Func<System.Threading.Tasks.Task> action)
    {
        // A second action started while one is running returns at once.
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (Exception e)
        {
            Log.Write("Licence action: " + e.GetType().Name);
            // Any exception not handled inside the action ends here, with its message shown as a
            // red note.
            Say("Something went wrong: " + e.Message, problem: true);
        }
        finally { _busy = false; }
    }

    async System.Threading.Tasks.Task Activate() => await Busy(async () =>
    {
        var key = _key.Text.Trim();
        // An empty or all-space key stops here, before any call to the licence server.
        if (key == "") { Say("Enter your licence key first.", problem: true); return; }

        // Clears the previous note so an old result is not shown while activation runs.
        Say("");
        var result = await Licensing.Client.ActivateAsync(key);
        // The key box is cleared only on success, so a mistyped key stays there to be corrected.
        if (result.Success) _key.Clear();
        // The status is set on failure too, so a rejected key is reflected in the status card.
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, problem: !result.Success);
    });

    async System.Threading.Tasks.Task Check() => await Busy(async () =>
    {
        var result = await Licensing.Client.RefreshAsync(force: true);
        Licensing.Set(result.Status);
        // Any outcome not listed leaves the note as it was; the status has still been updated
        // above.
        switch (result.Outcome)
        {
            case CheckOutcome.Refreshed: Say("Confirmed with the licence server just now."); break;
            case CheckOutcome.Unreachable: Say("The licence server could not be reached, so nothing changed.", problem: true); break;
            case CheckOutcome.Rejected: Say(result.Status.Message, problem: true); break;
        }
    });

    async System.Threading.Tasks.Task Deactivate() => await Busy(async () =>
    {
        // Confirmation comes before any network call; Cancel returns with nothing changed.
        var ok = MessageBox.Show(Window.GetWindow(this),
            "Deactivate this PC so the licence can be used on another one? Strongbox becomes read-only here.",
            "Strongbox", MessageBoxButton.OKCancel) == MessageBoxResult.OK;
        if (!ok) return;

        var removed = await Licensing.Client.DeactivateAsync();
        // Reload re-reads the local licence state, which is then passed to Set as the current
        // status.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(removed ? "This PC is deactivated. The licence can now be used on another PC."
                    : "The licence server could not be reached, so this PC is still activated.",
            problem: !removed);
    });

    void ShowPendingUpdate()
    {
        var update = Licensing.PendingUpdate;
        if (update is null) return;

        // Size is in bytes: 5,242,880 / 1,048,576 shows "5.0 MB". TrimEnd drops the trailing
        // newline when Notes is empty.
        _updateText.Text =
            $"Version {update.Version} is available ({update.Size / 1_048_576.0:0.0} MB). You have {Licensing.Version}.\n{update.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    async System.Threading.Tasks.Task CheckUpdate() => await Busy(async () =>
    {
        // Cleared before the request, so a failed or unentitled check leaves no stale install
        // button.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try
        {
            var result = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = result.Update;
            if (result.Update is not null) { ShowPendingUpdate(); return; }

            // An update period that has ended gets its own message naming the newest version and
            // the renewal URL.
            _updateText.Text = !result.Entitled
                ? $"Version {result.LatestVersion} is out, but your licence's update period has ended. Renew at {result.RenewUrl} to get it. Version {Licensing.Version} keeps working."
                : "You have the latest version (" + Licensing.Version + ").";
        }
        catch (UpdateVerificationException e)
        {
            // Verification failures carry their own user-facing message, shown as it is.
            _updateText.Text = e.Message;
        }
        catch (MintUnreachableException)
        {
            _updateText.Text = "The update server could not be reached.";
        }
    });

    async System.Threading.Tasks.Task Install() => await Busy(async () =>
    {
        var update = Licensing.PendingUpdate;
        // With nothing pending there is nothing to download.
        if (update is null) return;

        try
        {
            // The value reported is a fraction: 0.42 shows "42%". The Progress is created on the
            // UI thread, so the text is updated there.
            var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");
            var installer = await Licensing.Client.DownloadUpdateAsync(update, progress);

            _updateText.Text = "Verified. Installing…";
            // Strongbox quits so that it is not running when the installer replaces its files.
            Licensing.Client.LaunchInstaller(installer, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART", false);
            // The app quits right after the installer is launched, so it is not running when its
            // files are replaced.
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException e)
        {
            _updateText.Text = e.Message;
        }
        catch (MintUnreachableException)
        {
            _updateText.Text = "The update could not be downloaded. Nothing was installed.";
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Starting a process throws Win32Exception when it is refused, for example when
            // elevation is declined.
            _updateText.Text = "The installer was not allowed to start. Nothing was installed.";
        }
    });
}
