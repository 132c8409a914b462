/*
 * Shows one vault in two states: a locked screen that takes a password, a recovery key or Windows
 * Hello, and a file manager with Files, Bin and Security and tools tabs once App.SessionOf returns
 * a session for the vault. Refresh picks the panel by whether a session exists, then rebuilds the
 * toolbar, the two warning cards and either the tools page or the file list, which Fill builds,
 * sorts and labels. Every unlock goes through Unlocking and then Hook, which resets navigation and
 * subscribes to the session's Locking event so cached rows, thumbnails and search text are dropped
 * on lock. Long operations run through Work, one at a time, cancelled with the session, with
 * progress in the bottom bar and a Refresh afterwards. The methods share the current folder id,
 * tab, sort order, search text and a thumbnail cache keyed by record version.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Win32 = Microsoft.Win32;
using Strongbox.Core;

namespace Strongbox.Ui;

/// <summary>One open vault: locked screen, then the file manager.</summary>
public sealed class VaultView : UserControl
{
    // ---- locked screen

    private readonly Grid _lockedPanel;
    /// <summary>
    /// Cleared as soon as its secure contents are copied for an unlock, and again once an unlock
    /// succeeds, so the typed password does not stay in the box.
    /// </summary>
    private readonly PasswordBox _pw;
    private readonly TextBlock _lockName;
    private readonly TextBlock _lockPath;
    private readonly TextBlock _lockNote;
    private readonly Button _unlock;
    private readonly Button _hello;
    private readonly TextBlock _useRecovery;
    /// <summary>
    /// Guards against a second unlock starting while one is awaited; Refresh and Tick read it so
    /// they do not re-enable the Unlock button in the middle of an attempt.
    /// </summary>
    private bool _unlocking;

    // ---- open

    private readonly DockPanel _openPanel;
    /// <summary>
    /// Rebuilt by BuildCrumbs on every Fill and on the tools page; each crumb but the last
    /// navigates to its folder.
    /// </summary>
    private readonly WrapPanel _crumbs;
    /// <summary>
    /// Non-empty text turns Fill from listing the current folder into a name search over the whole
    /// vault.
    /// </summary>
    private readonly TextBox _search;
    private readonly StackPanel _tabs;
    /// <summary>
    /// Its ItemsSource is a fresh List&lt;Row&gt; on each Fill; selection changes drive
    /// EnableButtons, and Selected and One read the selection back as nodes.
    /// </summary>
    private readonly ListBox _list;
    /// <summary>
    /// Host for the tools page; BuildTools puts it into _body in place of the files area.
    /// </summary>
    private readonly ScrollViewer _tools;
    /// <summary>
    /// Tag keeps the files area, so Fill can put it back after the tools page has replaced Child.
    /// </summary>
    private readonly Border _body;
    private readonly Border _outsideCard;
    /// <summary>
    /// Shown only while the vault reports damaged records; BuildDamage fills it on each Refresh.
    /// </summary>
    private readonly Border _damageCard;
    private readonly Grid _columns;
    private readonly WrapPanel _toolbar;
    private readonly TextBlock _statusText;
    private readonly TextBlock _progressText;
    private readonly ProgressBar _progress;
    private readonly TextBlock _cancel;
    private readonly TextBlock _empty;
    /// <summary>
    /// Toolbar buttons that need write access; cleared and refilled each time BuildToolbar runs.
    /// </summary>
    private readonly List<Button> _writeButtons = new();
    /// <summary>
    /// Toolbar buttons that need at least one selected row; a button may be in this list and in
    /// _writeButtons at once.
    /// </summary>
    private readonly List<Button> _selectionButtons = new();
    /// <summary>
    /// The one operation Work is running, or null when idle; the Cancel link and the session's
    /// Locking handler cancel it.
    /// </summary>
    private CancellationTokenSource? _job;

    /// <summary>
    /// Id of the folder being shown; "" is the vault's root and RecoveredId the pseudo-folder of
    /// recovered items.
    /// </summary>
    private string _folder = "";
    /// <summary>
    /// Set only through SetTab and Hook; Refresh reads it to choose between the tools page and
    /// Fill.
    /// </summary>
    private string _tab = "files"; // files | bin | tools
    /// <summary>
    /// Any value other than "size" or "when" falls back to sorting by name in Fill.
    /// </summary>
    private string _sort = "name";
    /// <summary>
    /// Clicking the header already sorted by flips it; clicking another header resets it. Example:
    /// sorted by name ascending, a click on Name gives descending, a second click ascending, and a
    /// click on Size gives size ascending.
    /// </summary>
    private bool _desc;
    /// <summary>
    /// Set around programmatic clears of _search so its TextChanged handler neither refills the
    /// list nor switches tab.
    /// </summary>
    private bool _quiet;
    /// <summary>
    /// Starts from the saved view setting; the toolbar toggle flips it and saves the new value.
    /// </summary>
    private bool _tiles = App.S.View == "tiles";
    /// <summary>
    /// Generation number for thumbnail loading: each LoadThumbs call and each lock bump it, and
    /// background work stops or discards results once it no longer matches.
    /// </summary>
    private int _thumbRun;
    /// <summary>
    /// Thumbnails keyed by ThumbKey, so an edited picture misses the cache; cleared when the
    /// session locks.
    /// </summary>
    private readonly Dictionary<string, ImageSource?> _thumbs = new();
    /// <summary>
    /// Static, so shared by every VaultView in the process: once "open" is chosen in the traces
    /// dialog, it is not asked again.
    /// </summary>
    private static bool _tracesSaid;

    /// <summary>
    /// Id of the synthetic Recovered items row; it is not a vault record, so rename, delete, export
    /// and move paths check for it.
    /// </summary>
    private const string RecoveredId = "recovered";
    private const string RecoveredName = "Recovered items";

    /// <summary>
    /// Parsed once when the type is first used; its column widths (40, star, 110, 150) match the
    /// header grid built in the constructor so the headers line up with the row cells.
    /// </summary>
    private static readonly DataTemplate ListTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(
        """
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
          <Grid Height="36" Background="Transparent">
            <Grid.ColumnDefinitions><ColumnDefinition Width="40"/><ColumnDefinition Width="*"/><ColumnDefinition Width="110"/><ColumnDefinition Width="150"/></Grid.ColumnDefinitions>
            <TextBlock Text="{Binding Glyph}" FontFamily="Segoe MDL2 Assets" FontSize="16" Foreground="{Binding GlyphBrush}" VerticalAlignment="Center" HorizontalAlignment="Center"/>
            <StackPanel Grid.Column="1" VerticalAlignment="Center">
              <TextBlock Text="{Binding Name}" FontSize="13" Foreground="{DynamicResource Fg}" TextTrimming="CharacterEllipsis"/>
              <TextBlock Text="{Binding Sub}" Visibility="{Binding SubVisibility}" FontSize="11" Foreground="{DynamicResource Faint}" TextTrimming="CharacterEllipsis"/>
            </StackPanel>
            <TextBlock Grid.Column="2" Text="{Binding SizeText}" FontSize="12.5" Foreground="{DynamicResource Dim}" VerticalAlignment="Center" HorizontalAlignment="Right" Margin="0,0,18,0"/>
            <TextBlock Grid.Column="3" Text="{Binding WhenText}" FontSize="12.5" Foreground="{DynamicResource Dim}" VerticalAlignment="Center"/>
          </Grid>
        </DataTemplate>
        """);

    /// <summary>
    /// The glyph and the Thumb image are stacked in one cell; the picture appears once LoadThumbs
    /// sets Row.Thumb.
    /// </summary>
    private static readonly DataTemplate TileTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(
        """
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
          <StackPanel Width="132" Margin="4,6,4,6" Background="Transparent" ToolTip="{Binding Name}">
            <Border Width="120" Height="96" CornerRadius="8" Background="{DynamicResource Panel2}">
              <Grid>
                <TextBlock Text="{Binding Glyph}" Visibility="{Binding GlyphVisibility}" FontFamily="Segoe MDL2 Assets" FontSize="34" Foreground="{Binding GlyphBrush}" VerticalAlignment="Center" HorizontalAlignment="Center"/>
                <Image Source="{Binding Thumb}" Stretch="Uniform" Margin="4"/>
              </Grid>
            </Border>
            <TextBlock Text="{Binding Name}" FontSize="12" Foreground="{DynamicResource Fg}" TextWrapping="Wrap" TextTrimming="CharacterEllipsis" MaxHeight="32" TextAlignment="Center" Margin="2,6,2,0"/>
          </StackPanel>
        </DataTemplate>
        """);

    /// <summary>
    /// Tiles wrap across the width; both panels share the same margin so switching views keeps the
    /// left edge in place.
    /// </summary>
    private static readonly ItemsPanelTemplate TilePanel = (ItemsPanelTemplate)System.Windows.Markup.XamlReader.Parse(
        """<ItemsPanelTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"><WrapPanel Margin="20,0,10,0"/></ItemsPanelTemplate>""");

    /// <summary>
    /// Rows stack vertically for the list view, with the same margin as the tile panel.
    /// </summary>
    private static readonly ItemsPanelTemplate ListPanel = (ItemsPanelTemplate)System.Windows.Markup.XamlReader.Parse(
        """<ItemsPanelTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"><VirtualizingStackPanel Margin="20,0,10,0"/></ItemsPanelTemplate>""");

    public VaultRef Ref { get; }
    /// <summary>
    /// Looked up on every read, so it becomes null as soon as the vault locks; methods copy it into
    /// a local once and re-check it after each await.
    /// </summary>
    private Session? S => App.SessionOf(Ref);

    /// <summary>
    /// Builds both panels once; the closing Refresh decides which one is shown.
    /// </summary>
    public VaultView(VaultRef r)
    {
        Ref = r;

        // ---- locked

        _lockedPanel = new Grid { Background = Kit.Bg };
        _lockName = Kit.T("", 24, bold: true);
        _lockPath = Kit.T("", 12, Kit.Faint, italic: true);
        _lockNote = Kit.T("", 13, Kit.Bad, italic: true);

        (var pwBox, _pw) = Bits.Secret(300);
        // Automation ids give UI automation a stable handle on the password box and the Unlock
        // button.
        AutomationProperties.SetAutomationId(_pw, "VaultPassword");
        _unlock = new Button { Content = "Unlock" };
        AutomationProperties.SetAutomationId(_unlock, "VaultUnlock");
        _unlock.Margin = new Thickness(10, 0, 0, 0);
        // The button and Enter in the box both call UnlockPassword; the _unlocking guard in
        // Unlocking keeps a second attempt from starting while one runs.
        _unlock.Click += async (_, _) => await UnlockPassword();
        _pw.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await UnlockPassword(); };

        // Shown by Refresh only when the vault folder is usable and Hello reports a stored key for
        // this vault.
        _hello = new Button { Content = "Unlock with Windows Hello" };
        _hello.Click += async (_, _) => await UnlockHello();

        // The recovery link is hidden by Refresh while the vault folder is missing.
        _useRecovery = Kit.Link("Forgotten the password? Use the recovery key", () => UnlockRecovery());
        _useRecovery.HorizontalAlignment = _hello.HorizontalAlignment = HorizontalAlignment.Center;
        _hello.Style = (Style)Application.Current.FindResource("Ghost");

        var lockCol = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Orientation = Orientation.Horizontal
        };
        lockCol.Children.Add(pwBox);
        lockCol.Children.Add(_unlock);

        _lockName.TextAlignment = _lockPath.TextAlignment = _lockNote.TextAlignment = TextAlignment.Center;

        // Lock card: icon, name, path, password row, note, Hello button and recovery link stacked
        // with 16 spacing.
        var card = Kit.Card(Kit.Stack(16,
            Bits.Glyph("\uE72E", 44, Kit.Accent),
            (UIElement)_lockName, _lockPath,
            lockCol, _lockNote, _hello, _useRecovery), 36);
        card.MaxWidth = 640;
        card.VerticalAlignment = VerticalAlignment.Center;
        card.Margin = new Thickness(24);
        _lockedPanel.Children.Add(card);

        // ---- open

        _openPanel = new DockPanel { Background = Kit.Bg };

        // The Lock button looks the session up at click time and does nothing if the vault is
        // already locked.
        var topbar = Kit.Bar(_crumbs = new WrapPanel { VerticalAlignment = VerticalAlignment.Center },
            null,
            Kit.Line2(Bits.Glyph("\uE721", 13, Kit.Faint), _search = new TextBox { Width = 220 }),
            Kit.Btn("Lock", () => { var s = S; if (s != null) App.Lock(s, "button"); }, ghost: false));
        topbar.Margin = new Thickness(26, 20, 26, 12);
        _search.ToolTip = "Search this vault by name (Ctrl+F)";
        // Ignored during programmatic clears and while locked. On the Files tab every keystroke
        // refills the list; typing on another tab switches to Files, and SetTab's Refresh then
        // runs Fill with the new text.
        _search.TextChanged += (_, _) =>
        {
            if (_quiet || S == null) return;
            if (_tab != "files") { if (_search.Text.Length > 0) { SetTab("files"); return; } }
            else Fill();
        };

        // Pill index 0 is Files, 1 Bin and 2 Security and tools; SetTab maps back the same way
        // when it highlights a pill.
        _tabs = Kit.Pills([("Files", 0), ("Bin", 1), ("Security and tools", 2)], 0, v => SetTab(v == 1 ? "bin" : v == 0 ? "files" : "tools"));
        _tabs.Margin = new Thickness(26, 0, 26, 12);

        // A width of 0 in this array marks the star column for names; the other widths are fixed
        // to match ListTemplate.
        _columns = new Grid { Margin = new Thickness(26, 0, 22, 4) };
        foreach (var w in new[] { 40d, 0d, 110d, 150d })
            _columns.ColumnDefinitions.Add(new ColumnDefinition { Width = w == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w) });

        // Adds one clickable header text to column i; Fill later rewrites its text to add the sort
        // arrow and the Deleted label in the Bin.
        void Col(int i, string text, string key)
        {
            var t = Kit.T(text, 11.5, Kit.Dim, bold: true);
            t.Cursor = Cursors.Hand;
            t.Margin = new Thickness(i == 2 ? 0 : 0, 0, i == 2 ? 18 : 0, 6);
            if (i == 2) t.HorizontalAlignment = HorizontalAlignment.Right;
            // _desc must be computed before _sort is overwritten, since it compares against the
            // previous key.
            t.MouseLeftButtonUp += (_, _) => { _desc = _sort == key && !_desc; _sort = key; Fill(); };
            Grid.SetColumn(t, i);
            _columns.Children.Add(t);
        }
        Col(1, "Name", "name"); Col(2, "Size", "size"); Col(3, "Changed", "when");

        // Both cards stay collapsed until BuildOutside or BuildDamage finds something to show.
        _outsideCard = new Border { Margin = new Thickness(26, 0, 26, 12), Visibility = Visibility.Collapsed };
        _damageCard = new Border { Margin = new Thickness(26, 0, 26, 12), Visibility = Visibility.Collapsed };

        _toolbar = new WrapPanel { Margin = new Thickness(26, 0, 26, 12) };
        _statusText = Kit.T("", 12, Kit.Dim);
        _progressText = Kit.T("", 12, Kit.Dim);
        // Runs from 0 to 1 because Work sets it to the fraction done rather than to a byte count.
        _progress = new ProgressBar { Height = 6, Width = 240, Minimum = 0, Maximum = 1, Visibility = Visibility.Collapsed, Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        // Cancels only the running Work job; the token is linked, so the session's own token is
        // not touched.
        _cancel = Kit.Link("Cancel", () => _job?.Cancel());
        _cancel.Visibility = Visibility.Collapsed;

        var bottom = new DockPanel { Margin = new Thickness(26, 8, 26, 12) };
        var prog = new StackPanel { Orientation = Orientation.Horizontal };
        prog.Children.Add(_progressText);
        prog.Children.Add(_progress);
        prog.Children.Add(_cancel);
        DockPanel.SetDock(prog, Dock.Right);
        bottom.Children.Add(prog);
        bottom.Children.Add(_statusText);

        _list = new ListBox
        {
            Style = (Style)Application.Current.FindResource("List"),
            ItemContainerStyle = (Style)Application.Current.FindResource("NoteItem"),
            SelectionMode = SelectionMode.Extended,
            AllowDrop = true,
        };

        // Overlay text for an empty list; it ignores hit testing so clicks and drops still reach
        // the list beneath it.
        _empty = Kit.T("", 13.5, Kit.Faint, italic: true);
        _empty.HorizontalAlignment = HorizontalAlignment.Center;
        _empty.VerticalAlignment = VerticalAlignment.Center;
        _empty.TextAlignment = TextAlignment.Center;
        _empty.MaxWidth = 460;
        _empty.IsHitTestVisible = false;

        var listHost = new Grid();
        listHost.Children.Add(_list);
        listHost.Children.Add(_empty);

        var filesArea = new DockPanel();
        DockPanel.SetDock(_columns, Dock.Top);
        filesArea.Children.Add(_columns);
        filesArea.Children.Add(listHost);

        // The files area is kept in Tag so it can be restored after the tools page has taken its
        // place.
        _body = new Border { Child = filesArea, Tag = filesArea };

        _tools = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(26, 0, 14, 20) };

        // Docked bars stack from the top in the order added; _body is added last so it fills the
        // space left between them and the bottom bar.
        foreach (var bar in new FrameworkElement[] { topbar, _tabs, _damageCard, _outsideCard, _toolbar })
        {
            DockPanel.SetDock(bar, Dock.Top);
            _openPanel.Children.Add(bar);
        }
        DockPanel.SetDock(bottom, Dock.Bottom);
        _openPanel.Children.Add(bottom);
        _openPanel.Children.Add(_body);

        // list interaction
        _list.MouseDoubleClick += (_, e) =>
        {
            // Acts only when the double click landed inside a list item, so a double click on
            // empty space under the rows does nothing even if a row is selected.
            if (_list.SelectedItem is Row row && Tree.FindAncestor<ListBoxItem>((DependencyObject)e.OriginalSource) != null)
                Activate(row.Node);
        };
        _list.SelectionChanged += (_, _) => EnableButtons();
        // Marked handled so the right click goes only to RowMenu, which may change the selection
        // before building the menu.
        _list.MouseRightButtonUp += (_, e) => { e.Handled = true; RowMenu(e); };
        _list.PreviewKeyDown += ListKey;

        // Offers a copy only for dropped files, only on the Files tab and only when the session
        // can write; every other drag shows no effect.
        _list.DragOver += (_, e) =>
        {
            e.Effects = S != null && App.CanWrite(S) && _tab == "files" && e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        };
        _list.Drop += async (_, e) =>
        {
            // AddPaths checks again for an unlocked, writable session before adding anything.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) await AddPaths(paths);
        };

        // Ctrl+F and Ctrl+L are handled at the view level so they work whichever child has focus,
        // but only while the vault is open.
        PreviewKeyDown += (_, e) =>
        {
            if (S == null) return;
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.F)
            {
                e.Handled = true;
                _search.Focus();
                _search.SelectAll();
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.L)
            {
                e.Handled = true;
                App.Lock(S, "button");
            }
        };

        // Shows the locked or the open panel from the start, depending on whether a session
        // already exists.
        Refresh();
    }

    /// <summary>
    /// Moves focus to the password box when the view appears locked; the call is queued at Input
    /// priority so it runs after the pending layout.
    /// </summary>
    public void Shown()
    {
        if (S == null)
            Dispatcher.BeginInvoke(new Func<bool>(() => _pw.Focus()), DispatcherPriority.Input);
    }

    private Window? Win => Window.GetWindow(this);

    /// <summary>
    /// Empty text collapses the note; problem chooses the warning brush over the dim one.
    /// </summary>
    private void SayLock(string text, bool problem = true)
    {
        _lockNote.Text = text;
        _lockNote.Foreground = problem ? Kit.Bad : Kit.Dim;
        _lockNote.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>One unlock (any of the three ways), shared by all of them.</summary>
    private async Task Unlocking(Func<Task<Session>> how)
    {
        // A second call while one unlock is awaited returns at once instead of starting another
        // attempt.
        if (_unlocking) return;
        _unlocking = true;
        _unlock.IsEnabled = false;
        // Shown with the dim brush, as information rather than a problem, while the key is
        // derived.
        SayLock("Unlocking… working the password into a key is made slow on purpose, so that guessing is slow too.", false);
        try
        {
            // On success the password box and note are cleared, Hook wires the session's lock
            // handling, and Refresh switches to the open panel.
            var s = await how();
            _pw.Clear();
            SayLock("");
            Hook(s);
            Refresh();

            // Quick unlock is on but nothing is stored yet: store the key so that
            // Windows Hello works the next time.
            if (Ref.Hello && Licensing.Full && !Hello.Armed(Ref) && !Dev.Quiet)
                Hello.Arm(Ref, s.Vault);
        }
        catch (WrongSecretException ex)
        {
            // App.WaitSeconds gives the lockout left for this vault. Example: 1 gives "Wait 1
            // second before trying again.", 5 gives "Wait 5 seconds…"; Tick later clears the note
            // because it contains "before trying again".
            var wait = App.WaitSeconds(Ref);
            SayLock(ex.Message + (wait <= 0 ? "" : $" Wait {wait} second{(wait == 1 ? "" : "s")} before trying again."));
        }
        catch (VaultException ex)
        {
            // Other vault errors are shown with their own message.
            SayLock(ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A drive or permission problem gets one plain message in place of the exception text.
            SayLock("The vault's folder could not be read. Is the drive connected?");
        }
        finally
        {
            // Always runs, so a failed or thrown attempt still frees the guard and the button.
            _unlocking = false;
            _unlock.IsEnabled = true;
        }
    }

    private async Task UnlockPassword()
    {
        // An empty box gets a hint instead of an unlock attempt.
        if (_pw.SecurePassword.Length == 0) { SayLock("Type the vault's password."); return; }
        // The copy is disposed when the method ends, after the awaited unlock has finished; the
        // box is cleared at once so the password does not stay in the control during the slow
        // derivation.
        using var password = Secrets.From(_pw.SecurePassword);
        _pw.Clear();
        await Unlocking(() => App.Unlock(Ref, w => Vault.Open(Ref.Path, password, w), "password"));
    }

    /// <summary>
    /// async void because it runs as the link's callback; a null key means the dialog was closed
    /// without entering one.
    /// </summary>
    private async void UnlockRecovery()
    {
        var d = new RecoveryEntryDialog();
        d.Ask(Win);
        if (d.Key == null) return;
        await Unlocking(() => App.Unlock(Ref, w => Vault.OpenWithRecoveryKey(Ref.Path, d.Key!, w), "recovery key"));
        // S is non-null only if the unlock succeeded, so this advice appears only after a
        // successful recovery unlock on a writable session.
        if (S != null && App.CanWrite(S))
            Dialog.Tell(Win, "Unlocked with the recovery key",
                "The vault is open. If the password is forgotten, set a new one now: "
                + "Security and tools, Change password. (The recovery key stays valid until you replace it.)");
    }

    /// <summary>
    /// Windows Hello gives the vault's master key back, or null when it did not confirm or holds
    /// nothing after a restart.
    /// </summary>
    private async Task UnlockHello()
    {
        var master = await Hello.Unlock(Ref);
        if (master == null)
        {
            SayLock("Windows Hello did not confirm, or quick unlock needs the password once after "
                    + "a restart. Use the password.");
            return;
        }
        await Unlocking(() => App.Unlock(Ref, w => Vault.OpenWithMasterKey(Ref.Path, master, w), "Windows Hello"));
    }

    /// <summary>
    /// Shows a session that was opened somewhere other than this view's own unlock controls.
    /// </summary>
    public void Adopt(Session s)
    {
        Hook(s);
        Refresh();
    }

    /// <summary>
    /// Resets to the root of the Files tab; each call adds one more Locking handler to the session
    /// it is given.
    /// </summary>
    private void Hook(Session s)
    {
        _folder = "";
        _tab = "files";
        Kit.SetPill(_tabs, 0);
        // On lock: cancel any job, bump the thumbnail generation so background decodes are
        // discarded, drop the cache and the rows, clear the search without refilling, and remove
        // the tools page.
        s.Locking += () =>
        {
            _job?.Cancel();
            _thumbRun++;
            _thumbs.Clear();
            _list.ItemsSource = null;
            _quiet = true;
            _search.Clear();
            _quiet = false;
            _tools.Content = null;
        };
    }

    // ---- building

    public void Refresh()
    {
        // Locked: refresh the lock card. Open: check the current folder, rebuild the bars and
        // cards, then fill the tools page or the list.
        var s = S;
        if (s == null)
        {
            if (Content != _lockedPanel) Content = _lockedPanel;
            _lockName.Text = Ref.Name;
            _lockPath.Text = Ref.Path;
            // The unlock controls are disabled unless the folder exists and has a vault header.
            bool usable = Directory.Exists(Ref.Path) && VaultHeader.IsVault(Ref.Path);
            _pw.IsEnabled = _unlock.IsEnabled = usable && !_unlocking;
            _useRecovery.Visibility = usable ? Visibility.Visible : Visibility.Collapsed;
            _hello.Visibility = usable && Hello.Armed(Ref) ? Visibility.Visible : Visibility.Collapsed;

            if (!usable)
                SayLock("This vault's folder is not there. If it is on an external drive, connect the "
                        + "drive; if it was moved, remove it from the list and add it again from its new place.");
            else if (_lockNote.Text.StartsWith("This vault's folder")) SayLock("");
            if (_lockNote.Text.Length == 0) _lockNote.Visibility = Visibility.Collapsed;

            // Applies any lockout countdown over the state just set.
            Tick();
            return;
        }

        if (Content != _openPanel) Content = _openPanel;

        // If the folder shown has disappeared, fall back to the root; the recovered pseudo-folder
        // has no record and is kept.
        if (_folder != "" && _folder != RecoveredId && s.Vault.Get(_folder) == null) _folder = "";

        BuildToolbar(s);
        BuildOutside(s);
        BuildDamage(s);

        // The tools page replaces the list, so Fill is skipped.
        if (_tab == "tools") { BuildTools(s); return; }
        Fill();
    }

    /// <summary>Locked screen: counts down a lockout started elsewhere.</summary>
    public void Tick()
    {
        // Does nothing while open. While a lockout runs it shows the countdown and keeps Unlock
        // disabled; when it ends it clears only lockout messages, both its own and the
        // wrong-password suffix from Unlocking.
        if (S != null) return;
        var w = App.WaitSeconds(Ref);
        if (w > 0)
        {
            SayLock($"Too many wrong tries. Wait {w} more second{(w == 1 ? "" : "s")}.");
            _unlock.IsEnabled = false;
        }
        else if (_lockNote.Text.StartsWith("Too many") || _lockNote.Text.Contains("before trying again"))
        {
            SayLock("");
            _unlock.IsEnabled = !_unlocking;
        }
    }

    /// <summary>Developer aid: point the open vault at a folder and a layout.</summary>
    public void DevOpen(string folder, bool tiles, string tab = "files")
    {
        // Only acts when open. folder is the name of a child of the root; First throws
        // InvalidOperationException if no child has that name.
        var s = S;
        if (s == null) return;
        _tiles = tiles;
        SetTab(tab);
        // SetTab has already refreshed once; this picks the folder and the final Refresh shows it.
        _folder = folder.Length == 0 ? "" : s.Vault.Children("", false).First(n => n.Name == folder).Id;
        Refresh();
    }

    /// <summary>
    /// Leaving Files clears the search quietly, the Bin always starts at its root, and Refresh
    /// redraws the chosen tab.
    /// </summary>
    private void SetTab(string tab)
    {
        _tab = tab;
        Kit.SetPill(_tabs, tab == "files" ? 0 : tab == "bin" ? 1 : 2);
        if (tab != "files" && _search.Text.Length > 0) { _quiet = true; _search.Clear(); _quiet = false; }
        if (tab == "bin") _folder = "";
        Refresh();
    }

    /// <summary>
    /// Rebuilt on every Refresh, so the button set always matches the tab; the tools tab hides the
    /// toolbar and gets only the view toggle.
    /// </summary>
    private void BuildToolbar(Session s)
    {
        _toolbar.Children.Clear();
        _writeButtons.Clear();
        _selectionButtons.Clear();
        _toolbar.Visibility = _tab == "tools" ? Visibility.Collapsed : Visibility.Visible;

        // B registers each button in the write and selection lists according to its flags, so
        // EnableButtons can gate it later.
        Button B(string text, Action act, bool ghost, bool write, bool selection)
        {
            var b = Kit.Btn(text, act, ghost);
            b.Margin = new Thickness(0, 0, 8, 0);
            if (write) _writeButtons.Add(b);
            if (selection) _selectionButtons.Add(b);
            _toolbar.Children.Add(b);
            return b;
        }

        // Flags per button are ghost, write, selection: for example Delete needs both write access
        // and a selection, and Preview only a selection.
        if (_tab == "files")
        {
            B("Add files", async () => await AddFiles(), false, true, false);
            B("Add folder", async () => await AddFolder(), true, true, false);
            B("New folder", () => NewFolder(), true, true, false);
            B("Preview", () => { var n = One(); if (n != null) Preview(n); }, true, false, true);
            B("Open", () => { var n = One(); if (n != null) OpenOutside(n); }, true, false, true);
            B("Export…", async () => await Export(Selected()), true, false, true);
            B("Delete", () => Delete(Selected()), true, true, true);
        }
        else if (_tab == "bin")
        {
            B("Put back", () => Restore(Selected()), false, true, true);
            B("Export…", async () => await Export(Selected()), true, false, true);
            B("Delete for good", () => Purge(Selected()), true, true, true);
            // Passes the whole bin to Purge, which still asks for confirmation and counts the
            // items inside folders.
            B("Empty the bin", () => Purge(s.Vault.Bin()), true, true, false);
        }

        // Flips the view, saves it as the setting for later views, and refreshes so Fill swaps
        // templates and loads thumbnails.
        var tgl = new Bits.IconButton(_tiles ? "\uE8FD" : "\uE80A", _tiles ? "Show as a list" : "Show as tiles with picture thumbnails (made in memory, never written to disk)");
        tgl.Click += () => { _tiles = !_tiles; App.S.View = _tiles ? "tiles" : "list"; App.S.Save(); Refresh(); };
        tgl.Margin = new Thickness(6, 0, 0, 0);
        _toolbar.Children.Add(tgl);

        EnableButtons();
    }

    /// <summary>
    /// Write buttons need a writable session, and a selection too if they are selection buttons;
    /// selection-only buttons need just a selection. Example: read-only with one row selected
    /// enables Preview and Export but leaves Delete disabled with the read-only tooltip.
    /// </summary>
    private void EnableButtons()
    {
        var s = S;
        bool write = s != null && App.CanWrite(s);
        bool any = _list.SelectedItems.Count > 0;
        foreach (var b in _writeButtons)
        {
            b.IsEnabled = write && (!(_selectionButtons.Contains(b)) || any);
            b.Opacity = b.IsEnabled ? 1 : 0.45;
            b.ToolTip = write ? null : "Not available in read-only mode";
        }
        foreach (var b in _selectionButtons.Except(_writeButtons))
        {
            b.IsEnabled = any;
            b.Opacity = any ? 1 : 0.45;
        }
    }

    /// <summary>
    /// Lists every decrypted copy open outside the vault with its state and a Put away button; the
    /// card is hidden when there are none.
    /// </summary>
    private void BuildOutside(Session s)
    {
        if (s.Outside.Count == 0) { _outsideCard.Visibility = Visibility.Collapsed; return; }
        var col = new StackPanel();
        var head = Kit.Caption($"Files currently open outside the vault ({s.Outside.Count})");
        head.Foreground = Kit.Watch;
        col.Children.Add(head);
        col.Children.Add(Kit.T("Each of these is a decrypted copy that another program can read. A change you save in that program is encrypted back into the vault within a few seconds. Put a file away when you have finished with it; locking the vault puts them all away.", 12, Kit.Dim, italic: true));
        // Iterates a snapshot of the open copies; each Put away closes one copy and refreshes,
        // which rebuilds this card.
        foreach (var o in s.Outside.ToList())
        {
            var row = Kit.Bar(Kit.Line2(Bits.Glyph("\uE8A7", 14, Kit.Watch), Kit.T(o.Name, 13, bold: true)),
                Kit.T(o.ViewOnly ? "Open to view only: changes are not saved (read-only mode)."
                      : o.State.Length > 0 ? o.State : "No changes yet.", 12, Kit.Dim),
                Kit.Btn("Put away", () => { Outside.Close(o); Refresh(); }, ghost: true));
            row.Margin = new Thickness(0, 8, 0, 0);
            col.Children.Add(row);
        }
        var card = Kit.Card(col, 14);
        card.BorderBrush = Kit.Watch;
        _outsideCard.Child = card;
        _outsideCard.Visibility = Visibility.Visible;
    }

    /// <summary>Records that could not be read because their stored bytes are damaged or tampered.</summary>
    private void BuildDamage(Session s)
    {
        // Shown only while the vault reports damaged records, with their count.
        if (s.Vault.DamagedRecords.Count == 0) { _damageCard.Visibility = Visibility.Collapsed; return; }
        var card = Kit.Card(Kit.Line2(Bits.Glyph("\uE7BA", 15, Kit.Bad),
            Kit.T(Fmt.Count(s.Vault.DamagedRecords.Count, "item") + " in this vault could not be read: the stored record "
                  + "is damaged or was tampered with. Everything else is intact. Run Check vault "
                  + "(Security and tools) for the details.", 12.5, italic: true)), 12);
        card.BorderBrush = Kit.Bad;
        _damageCard.Child = card;
        _damageCard.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Maps the selected rows to their nodes; empty when nothing is selected.
    /// </summary>
    private List<Node> Selected() => _list.SelectedItems.Cast<Row>().Select(r => r.Node).ToList();

    /// <summary>
    /// Null unless exactly one row is selected, so Enter, F2, Preview and Open do nothing with
    /// several rows selected.
    /// </summary>
    private Node? One() => _list.SelectedItems.Count == 1 ? ((Row)_list.SelectedItem).Node : null;

    /// <summary>
    /// Builds the rows from one of three sources (name search, bin root, folder children), adds the
    /// recovered row where it belongs, sorts, then updates headers, empty text, crumbs and status.
    /// </summary>
    private void Fill()
    {
        var s = S;
        if (s == null) return;
        // Puts the files area back after the tools page had replaced it.
        if (_body.Child != _body.Tag) _body.Child = (UIElement)_body.Tag;

        var v = s.Vault;
        string query = _search.Text.Trim();
        var rows = new List<Row>();
        bool inBin = _tab == "bin";

        if (!inBin && query.Length > 0)
        {
            // Search rows show their location: for a path "Photos/2020/a.jpg" the text is "in
            // Photos/2020", and a path with no slash is at the root, shown as the vault name.
            rows = v.Search(query).Select(n =>
            {
                string path = v.PathOf(n);
                return new Row(n, "in " + (path.Contains('/') ? path.Substring(0, path.LastIndexOf('/')) : Ref.Name));
            }).ToList();
        }
        else if (inBin && _folder == "")
        {
            // Deleted folders at the bin's root show how many items they contain.
            rows = v.Bin().Select(n => new Row(n, n.IsFolder ? Fmt.Count(v.Descendants(n).Count, "item") + " inside" : "")).ToList();
        }
        else
        {
            // Inside a folder the same call serves both tabs; the flag tells the vault whether to
            // list binned children.
            rows = v.Children(_folder, inBin).Select(n => new Row(n, "")).ToList();
        }

        // The recovered row appears only at the root of Files, without a search, and only while
        // the vault reports recovered items.
        if (!inBin && query.Length == 0 && _folder == "" && v.HasRecovered)
            rows.Insert(0, new Row(RecoveredNode, "Items whose folder was lost. Move them back where they belong."));

        // For "when" a deletion time is used if the node has one, otherwise the change time, so
        // the Bin sorts by when items were deleted.
        Comparison<Row> by = _sort switch
        {
            "size" => (a, b) => a.Node.Size.CompareTo(b.Node.Size),
            "when" => (a, b) => (a.Node.Deleted ?? a.Node.Modified).CompareTo(b.Node.Deleted ?? b.Node.Modified),
            _ => (a, b) => string.Compare(a.Node.Name, b.Node.Name, StringComparison.CurrentCultureIgnoreCase),
        };
        // Folders always come before files, whatever the direction; _desc reverses order only
        // within each group. Example: folder "Zoo" and file "Apple" sorted by name descending
        // still give Zoo, then Apple.
        rows.Sort((a, b) => a.Node.IsFolder != b.Node.IsFolder
            ? a.Node.IsFolder ? -1 : 1
            : _desc ? by(b, a) : by(a, b));

        // Template and panel are set on every Fill so the view toggle takes effect; the header row
        // is hidden in tile view.
        _list.ItemTemplate = _tiles ? TileTemplate : ListTemplate;
        _list.ItemsPanel = _tiles ? TilePanel : ListPanel;
        _columns.Visibility = _tiles ? Visibility.Collapsed : Visibility.Visible;

        // sort arrows on the header
        foreach (TextBlock t in _columns.Children.OfType<TextBlock>())
        {
            // Column 1 maps to name, 2 to size and anything else to when; the third header reads
            // Deleted in the Bin.
            string key = Grid.GetColumn(t) switch { 1 => "name", 2 => "size", _ => "when" };
            string name = key == "name" ? "Name" : key == "size" ? "Size" : inBin ? "Deleted" : "Changed";
            t.Text = name + (_sort == key ? (_desc ? "  ▾" : "  ▴") : "");
        }

        _list.ItemsSource = rows;

        // The empty text depends on search, tab and write access, and is blank whenever there are
        // rows.
        _empty.Text = rows.Count > 0 ? ""
            : query.Length > 0 ? "Nothing in this vault has that in its name."
            : inBin ? "The bin is empty."
            : App.CanWrite(s) ? "This folder is empty.\nDrop files and folders here, or use Add files."
            : "This folder is empty.";

        BuildCrumbs(s);

        var totals = v.Totals();
        // The status counts the rows shown and the vault's total files and size, noting read-only
        // mode.
        _statusText.Text = query.Length > 0
            ? Fmt.Count(rows.Count, "match") + " for “" + query + "”"
            : $"{Fmt.Count(rows.Count, "item")} here  ·  the vault holds {Fmt.Count(totals.Files, "file")}, {Fmt.Size(totals.Size)}"
              + (App.CanWrite(s) ? "" : "  ·  read-only");

        EnableButtons();
        // Thumbnails are only loaded for tile view, where the template shows them.
        if (_tiles) LoadThumbs(s, rows);
    }

    /// <summary>
    /// One shared node stands for the recovered pseudo-folder; its Id is RecoveredId so the action
    /// paths can recognise it.
    /// </summary>
    private static readonly Node RecoveredNode = MakeRecovered();
    private static Node MakeRecovered() => new() { Id = RecoveredId, Name = RecoveredName, IsFolder = true };

    /// <summary>
    /// The root crumb has id "" and, in the Bin, names the bin after the vault; the recovered
    /// pseudo-folder is one crumb below the root.
    /// </summary>
    private void BuildCrumbs(Session s)
    {
        _crumbs.Children.Clear();
        var parts = new List<(string id, string name)>();

        if (_folder == RecoveredId) parts.Add((RecoveredId, RecoveredName));
        else
        {
            var f = s.Vault.Get(_folder);
            // The crumbs are built by walking parents up to the root. An empty Parent or a missing
            // record ends the walk, and so does a folder met twice (parents in a cycle); in the Bin
            // tab so does the first folder that is not in the bin.
            while (f != null && !parts.Exists(x => x.id == f.Id) && (_tab != "bin" || s.Vault.InBin(f))) { parts.Insert(0, (f.Id, f.Name)); f = f.Parent.Length > 0 ? s.Vault.Get(f.Parent) : null; }
        }
        parts.Insert(0, ("", _tab == "bin" ? Ref.Name + "  ›  Bin" : Ref.Name));

        for (int i = 0; i < parts.Count; i++)
        {
            bool last = i == parts.Count - 1;
            // The last crumb is the current place: larger, bold and not clickable.
            var t = Kit.T(parts[i].name, last ? 20 : 15, last ? Kit.Fg : Kit.Dim, bold: last);
            t.VerticalAlignment = VerticalAlignment.Bottom;
            t.MaxWidth = 380;
            if (!last)
            {
                t.Cursor = Cursors.Hand;
                // Copied into a local so each click handler keeps its own crumb's id.
                string id = parts[i].id;
                t.MouseLeftButtonUp += (_, _) => { _folder = id; Fill(); };
            }
            _crumbs.Children.Add(t);
            if (!last) _crumbs.Children.Add(new TextBlock { Text = "  ›  ", FontSize = 15, Foreground = Kit.Faint, VerticalAlignment = VerticalAlignment.Bottom });
        }
    }

    // ---- files: actions on selection

    private void Activate(Node n)
    {
        // Opening a folder clears any search so its contents show rather than search results.
        if (n.IsFolder)
        {
            if (_search.Text.Length > 0) _search.Clear();
            _folder = n.Id; Fill(); return;
        }
        // Files open in the built-in preview when their kind allows, otherwise as a decrypted copy
        // in their usual program.
        if (Kinds.CanPreview(n)) Preview(n); else OpenOutside(n);
    }

    private void ListKey(object sender, KeyEventArgs e)
    {
        var s = S;
        if (s == null) return;
        // Enter opens one selected row, Backspace goes up, Delete deletes (purges with a
        // confirmation in the Bin), F2 renames one row and Ctrl+A selects every row.
        if (e.Key == Key.Enter && One() is { } n) { e.Handled = true; Activate(n); return; }
        if (e.Key == Key.Back && _folder != "") { e.Handled = true; Up(s); return; }
        if (e.Key == Key.Delete && _list.SelectedItems.Count > 0)
        {
            e.Handled = true;
            if (_tab == "bin") Purge(Selected()); else Delete(Selected());
            return;
        }
        if (e.Key == Key.F2 && One() is { } r) { e.Handled = true; Rename(r); return; }
        if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control) { e.Handled = true; _list.SelectAll(); }
    }

    /// <summary>
    /// Going up from the recovered pseudo-folder leads to the root. A folder whose record has
    /// vanished also falls back to the root, and so does, in the Bin tab, one whose parent is not in the bin.
    /// </summary>
    private void Up(Session s)
    {
        // The inner lookup yields the current folder's parent id, or "" when the current record is
        // gone; the result is kept only if it exists and, in the Bin, is itself in the bin.
        var p = _folder == RecoveredId ? null : s.Vault.Get(s.Vault.Get(_folder)?.Parent ?? "");
        _folder = p != null && (_tab != "bin" || s.Vault.InBin(p)) ? p.Id : ""; Fill();
    }

    private void RowMenu(MouseButtonEventArgs e)
    {
        // Right-clicking an unselected row selects only that row; right-clicking a selected row
        // keeps the multi-selection; right-clicking empty space clears it, so the menu offers
        // adding instead of item actions.
        var s = S;
        if (s == null) return;
        var item = Tree.FindAncestor<ListBoxItem>((DependencyObject)e.OriginalSource);
        if (item != null && !item.IsSelected) { _list.SelectedItems.Clear(); item.IsSelected = true; }
        else if (item == null) _list.SelectedItems.Clear();

        var sel = Selected();
        bool write = App.CanWrite(s);
        var items = new List<(string, Action)>();

        // The recovered row only offers Open, whatever else is selected with it.
        if (sel.Count == 1 && sel[0].Id == RecoveredId)
        {
            items.Add(("Open", () => Activate(sel[0])));
        }
        else if (_tab == "bin")
        {
            if (sel.Count > 0)
            {
                if (write) items.Add(("Put back", () => Restore(sel)));
                items.Add(("Export…", async () => await Export(sel)));
                if (write) items.Add(("!Delete for good…", () => Purge(sel)));
            }
        }
        else
        {
            // A single item gets open or preview entries first; several selected items share
            // Export, Move and Delete.
            if (sel.Count == 1)
            {
                var n = sel[0];
                if (n.IsFolder) items.Add(("Open", () => Activate(n)));
                else
                {
                    if (Kinds.CanPreview(n)) items.Add(("Preview inside Strongbox", () => Preview(n)));
                    items.Add((write ? "Open in its usual program" : "Open in its usual program, to view", () => OpenOutside(n)));
                }
                items.Add(("", null!));
            }
            if (sel.Count > 0)
            {
                items.Add(("Export…", async () => await Export(sel)));
                if (write)
                {
                    if (sel.Count == 1) items.Add(("Rename…", () => Rename(sel[0])));
                    items.Add(("Move to…", () => Move(sel)));
                    items.Add(("!Delete", () => Delete(sel)));
                }
            }
            else if (write)
            {
                items.Add(("Add files…", async () => await AddFiles()));
                items.Add(("Add folder…", async () => await AddFolder()));
                items.Add(("New folder…", () => NewFolder()));
            }
        }
        // No menu opens when there is nothing to offer, for example in a read-only Bin with
        // nothing selected.
        if (items.Count > 0) Bits.Menu(_list, items);
    }

    /// <summary>
    /// A new modification time or size gives a new key, so a changed picture is decoded again
    /// rather than served from the cache.
    /// </summary>
    private static string ThumbKey(Node n) => n.Id + "|" + n.Modified + "|" + n.Size;

    /// <summary>Thumbnails for pictures, decoded in memory on a background task: encrypted chunks are
    /// read and decrypted but never written out. Cached per record version (id, modified, size).</summary>
    private void LoadThumbs(Session s, List<Row> rows)
    {
        // Takes a new generation; any earlier load still running sees the change and stops.
        int run = ++_thumbRun;
        // Only non-empty image files up to 40 MiB (41,943,040 bytes) get a thumbnail.
        var wanted = rows.Where(r => !r.Node.IsFolder && Kinds.IsImage(r.Node.Name)
                                     && r.Node.Size > 0 && r.Node.Size <= 40 * 1024 * 1024).ToList();
        // Cached thumbnails: some rows already have one, so the list is
        // fully dressed the first time it appears. New ones still come in
        // one by one in the background below.
        foreach (var r in wanted)
            if (_thumbs.TryGetValue(ThumbKey(r.Node), out var hit)) r.Thumb = hit;
        // Rows still without a cached thumbnail; when every wanted row hit the cache, no
        // background task starts.
        var todo = wanted.Where(r => r.Thumb == null).ToList();
        if (todo.Count == 0) return;

        // Decoding runs off the UI thread; before each picture it stops if a newer load began or
        // the vault locked.
        _ = Task.Run(() =>
        {
            foreach (var r in todo)
            {
                if (run != _thumbRun || s.Vault.Locked) return;
                try
                {
                    // Decoded at 240 pixels at most; a null result leaves the tile with its glyph.
                    var img = Strongbox.Ui.Preview.DecodeImage(s, r.Node, 240);
                    if (img == null) continue;
                    string key = ThumbKey(r.Node);
                    // Cache and row are updated back on the UI thread, checking again, since a new
                    // load or a lock can happen between decoding and this callback.
                    Dispatcher.BeginInvoke(() => { if (run == _thumbRun && !s.Vault.Locked) { _thumbs[key] = img; r.Thumb = img; } });
                }
                catch (Exception) { }
            }
        });
    }

    // ---- jobs

    private async Task<T?> Work<T>(string label, long total, Func<IProgress<long>, CancellationToken, T> job)
    {
        var s = S;
        if (s == null) return default;
        // Only one job per view; a second request is refused with a message.
        if (_job != null) { Dialog.Tell(Win, "One thing at a time", "Wait for the operation in progress to finish, or cancel it."); return default; }
        // Linked to the session's token, so locking the vault also cancels the job.
        _job = CancellationTokenSource.CreateLinkedTokenSource(s.Cancel.Token);
        var ct = _job.Token;

        _progress.Visibility = _cancel.Visibility = Visibility.Visible;
        // A total of zero or less shows an indeterminate bar, as removing originals does.
        _progress.IsIndeterminate = total <= 0;
        _progress.Value = 0;
        _progressText.Text = label;
        long last = 0;
        // Created on the UI thread, so its callback runs there. Lower reports are ignored;
        // example: total 200 MiB and 50 MiB done gives a bar value of 0.25, and a count above the
        // total is capped at 1.
        var p = new Progress<long>(done =>
        {
            if (done < last) return;
            last = done;
            if (total > 0)
            {
                _progress.Value = Math.Min(1, (double)done / total);
                _progressText.Text = $"{label}  {Fmt.Size(done)} of {Fmt.Size(total)}";
            }
        });

        // The session's Busy count rises before the job and falls in the background task's
        // finally, so it covers exactly the job's run even if it throws.
        Interlocked.Increment(ref s.Busy);
        try { return await Task.Run(() => { try { return job(p, ct); } finally { Interlocked.Decrement(ref s.Busy); } }); }
        catch (OperationCanceledException) { return default; }
        catch (VaultReadOnlyException)
        {
            Dialog.Tell(Win, "Read-only mode", "Nothing can be added or changed in read-only mode. Enter a licence key to make changes.");
            return default;
        }
        catch (VaultException ex)
        {
            // Errors are reported only while the vault is still unlocked, so a lock during a job
            // ends it without a message.
            if (!s.Vault.Locked)
                Dialog.Tell(Win, "That did not work", ex.Message);
            return default;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dialog.Tell(Win, "That did not work",
                "A file or folder could not be read or written. "
                + (ex is UnauthorizedAccessException ? "Windows refused access to it." : "It may be in use, or the disk may be full."));
            return default;
        }
        finally
        {
            // Frees the slot for the next job, hides progress and redraws if the vault is still
            // open.
            _job.Dispose(); _job = null;
            _progress.Visibility = _cancel.Visibility = Visibility.Collapsed;
            _progressText.Text = "";
            if (S != null) Refresh();
        }
    }

    private async Task AddFiles()
    {
        var d = new Win32.OpenFileDialog { Multiselect = true, Title = "Add files to the vault", CheckFileExists = true };
        if (d.ShowDialog(Win) != true) return;
        await AddPaths(d.FileNames);
    }

    private async Task AddFolder()
    {
        var d = new Win32.OpenFolderDialog { Multiselect = true, Title = "Add folders to the vault" };
        if (d.ShowDialog(Win) != true) return;
        await AddPaths(d.FolderNames);
    }

    /// <summary>
    /// Adds into the current folder on the Files tab, and to the root from the recovered
    /// pseudo-folder or any other tab; the total is measured in the background first so the bar can
    /// show bytes.
    /// </summary>
    public async Task AddPaths(string[] paths)
    {
        var s = S;
        if (s == null || paths.Length == 0) return;
        if (!App.CanWrite(s)) { Dialog.Tell(Win, "Read-only mode", "Files cannot be added in read-only mode. Enter a licence key to add files."); return; }

        string into = _tab == "files" && _folder != RecoveredId ? _folder : "";
        var total = await Task.Run(() => Ops.SizeOf(paths));

        var result = await Work("Encrypting", total, (p, ct) => Ops.Add(s, into, paths, p, ct));
        // Null means cancelled, failed or locked meanwhile; nothing else is asked then.
        if (result == null || S == null) return;

        if (result.Failed > 0)
            Dialog.Tell(Win, "Some files were not added",
                Fmt.Count(result.Failed, "file") + " could not be added. " + result.FirstProblem
                + "\n\nEverything else was added. Nothing was removed from where it came from.");

        // Removing originals is offered only when at least one file was added.
        if (result.Added.Count == 0) return;

        // The originals stay unless removing them is confirmed.
        if (!OriginalsDialog.AskRemove(Win, result.Added.Count)) return;

        // The second job has no byte total, so its bar is indeterminate; originals that cannot be
        // confirmed are counted as left.
        var (removed, left) = await Work("Checking the vault's copies, then removing the originals",
                                         0, (_, ct) => Ops.RemoveOriginals(s, result, ct));
        if (left > 0)
            Dialog.Tell(Win, "Some originals were kept",
                Fmt.Count(removed, "original") + " removed. " + Fmt.Count(left, "original")
                + " kept, because it had changed since it was added, was in use, or its copy in the vault "
                + "could not be confirmed identical.");
    }

    /// <summary>
    /// A new folder goes into the current folder, or the root when the recovered pseudo-folder is
    /// shown.
    /// </summary>
    private void NewFolder()
    {
        var s = S;
        if (s == null) return;
        var name = Dialog.Prompt(Win, "New folder", "Name", "", "Create");
        if (name == null) return;
        Try(() => s.Vault.CreateFolder(_folder == RecoveredId ? "" : _folder, name));
    }

    /// <summary>
    /// Runs a vault change on the UI thread and turns read-only, vault and I/O errors into
    /// messages; it refreshes afterwards whether or not the change worked, as long as the vault is
    /// open.
    /// </summary>
    private void Try(Action act)
    {
        try { act(); }
        catch (VaultReadOnlyException)
        {
            Dialog.Tell(Win, "Read-only mode", "Nothing can be added or changed in read-only mode. Enter a licence key to make changes.");
        }
        catch (VaultException ex) { Dialog.Tell(Win, "That did not work", ex.Message); }
        catch (IOException) { Dialog.Tell(Win, "That did not work", "The vault's folder could not be written. Is the drive connected and not full?"); }
        if (S != null) Refresh();
    }

    private void Rename(Node n)
    {
        var s = S;
        // Renaming needs write access and a real record; an unchanged or cancelled name changes
        // nothing.
        if (s == null || !App.CanWrite(s) || n.Id == RecoveredId) return;
        var name = Dialog.Prompt(Win, "Rename", "New name", n.Name, "Rename");
        if (name != null && name != n.Name) Try(() => s.Vault.Rename(n, name));
    }

    private void Move(List<Node> items)
    {
        var s = S;
        if (s == null || items.Count == 0) return;
        var dest = FolderPicker.Pick(Win, s, items);
        // Items already in the destination are skipped, except from the recovered pseudo-folder,
        // where every chosen item is moved.
        if (dest != null) Try(() => { foreach (var n in items) if (n.Parent != dest || _folder == RecoveredId) s.Vault.Move(n, dest); });
    }

    private void Delete(List<Node> items)
    {
        var s = S;
        // The recovered row cannot be deleted; its presence in the selection cancels the whole
        // deletion.
        if (s == null || items.Count == 0 || items.Any(i => i.Id == RecoveredId)) return;

        // Refused while one of them is still open in another program.
        if (items.Any(i => s.Outside.Any(o => o.Node.Id == i.Id)))
        {
            Dialog.Tell(Win, "Open outside the vault", "One of these is open in another program. Put it away first.");
            return;
        }

        // Deletes one item at a time; an error stops the loop and Try reports it, leaving earlier
        // items deleted.
        Try(() => { foreach (var i in items) s.Vault.Delete(i); });
    }

    private void Restore(List<Node> items)
    {
        var s = S;
        if (s == null) return;
        Try(() => { foreach (var i in items) s.Vault.Restore(i); });
    }

    private void Purge(List<Node> items)
    {
        var s = S;
        if (s == null || items.Count == 0) return;
        // Counts what is inside folders for the warning. Example: a file plus folders holding 3
        // and 5 items gives a count of 3 items and 8 inside.
        int inside = items.Sum(i => i.IsFolder ? s.Vault.Descendants(i).Count : 0);
        if (!Dialog.Confirm(Win, "Delete for good?",
            Fmt.Count(items.Count, "item") + (inside > 0 ? " and the " + Fmt.Count(inside, "item") + " inside" : "")
            + " will be removed from the vault for good. This cannot be undone, and there is no other copy unless you kept one.",
            "Delete for good", danger: true)) return;
        Try(() => { foreach (var i in items) s.Vault.Purge(i); });
    }

    private async Task Export(List<Node> items)
    {
        var s = S;
        if (s == null || items.Count == 0 || items.Any(i => i.Id == RecoveredId)) return;
        // The recovered row cannot be exported; the user then picks the folder that receives the
        // decrypted copies.
        var d = new Win32.OpenFolderDialog { Title = "Export (decrypt) to this folder" };
        if (d.ShowDialog(Win) != true) return;
        string dest = d.FolderName;
        // Exporting into the vault's own folder is refused. This is a case-insensitive prefix
        // check on the full path, by whole folder names, so a sibling "Vault2" is not inside "Vault".
        if ((Path.GetFullPath(dest) + '\\').StartsWith(Ref.Path.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase))
        {
            Dialog.Tell(Win, "Not there", "That is inside the vault's own folder. Choose a folder somewhere else.");
            return;
        }

        // The result lists files that failed their integrity check; null means the job did not
        // finish. Up to 12 damaged names are shown, then an ellipsis.
        var damaged = await Work("Decrypting", Ops.SizeOf(s, items), (p, ct) => Ops.Export(s, items, dest, p, ct));
        if (damaged == null) return;
        if (damaged.Count > 0)
            Dialog.Tell(Win, "Some files are damaged",
                Fmt.Count(damaged.Count, "file") + " failed the integrity check and was not exported:\n\n"
                + string.Join("\n", damaged.Take(12).Select(f => "  " + f.Name)) + (damaged.Count > 12 ? "\n  …" : "")
                + "\n\nEverything else was exported. Nothing is ever written out from data that fails its check.");
        else
            Dialog.Tell(Win, "Exported", "The decrypted copies are in the folder you chose. They are ordinary files "
                                         + "now: anyone who can read that folder can read them.");
    }

    private void Preview(Node n)
    {
        var s = S;
        // Folders and unpreviewable kinds get a message instead of a preview.
        if (s == null || n.IsFolder) return;
        if (!Kinds.CanPreview(n))
        {
            Dialog.Tell(Win, "No preview for this kind of file",
                "Strongbox can show text, pictures and PDF files itself. Other kinds have to be opened in their usual program.");
            return;
        }
        Strongbox.Ui.Preview.Show(Win, s, n);
    }

    /// <summary>Put a decrypted copy in a temporary folder and open it with its own program.</summary>
    private void OpenOutside(Node n)
    {
        var s = S;
        // The first open in the process shows the traces dialog: "preview" switches to the
        // built-in preview, any choice but "open" cancels, and "open" is remembered for the rest
        // of the process.
        if (s == null || n.IsFolder) return;

        if (!_tracesSaid)
        {
            var t = new TracesDialog(Kinds.CanPreview(n), !App.CanWrite(s));
            t.Ask(Win);
            if (t.Choice == "preview") { Preview(n); return; }
            if (t.Choice != "open") return;
            _tracesSaid = true;
        }
        Try(() => Outside.Open(s, n, true));
    }

    // ---- tools

    private void BuildTools(Session s)
    {
        // Builds the whole tools page afresh on every Refresh while the tools tab is shown.
        var v = s.Vault;
        bool write = App.CanWrite(s);
        var t = v.Totals();

        // Gated disables a button in read-only mode with a tooltip; the check button is not gated
        // because checking changes nothing.
        Button Gated(Button b)
        {
            b.IsEnabled = write;
            b.Opacity = write ? 1 : 0.45;
            if (!write) b.ToolTip = "Not available in read-only mode";
            b.Margin = new Thickness(0, 0, 10, 0);
            return b;
        }

        var identity = Kit.Titled("This vault",
            Kit.Facts([
                ["Location", Ref.Path],
                ["Holds", $"{Fmt.Count(t.Files, "file")} in {Fmt.Count(t.Folders, "folder")}, {Fmt.Size(t.Size)}"],
                ["In the bin", Fmt.Count(v.Bin().Count, "item")],
                ["Format", $"Strongbox vault format 1 (docs\\vault-format.md): AES-256-GCM in 64 KiB chunks, {v.Kdf.Describe}"],
                ["State", write ? "Unlocked" : "Unlocked, read-only"],
            ]));

        var unlock = Kit.Titled("Password",
            Kit.Stack(10,
                Kit.T("The password is turned into a key with " + v.Kdf.Describe
                + ". Changing the password, or strengthening these settings, re-wraps one small key; no file is re-encrypted, so it takes a second however large the vault is.",
                    12.5, Kit.Dim, italic: true),
                Kit.Line2(
                    Gated(Kit.Btn("Change password…", () => { new ChangePasswordDialog(s, s.UnlockedBy == "recovery key", false, Win!).Ask(Win); Refresh(); })),
                    Gated(Kit.Btn("Strengthen the settings for this PC…", () => { new ChangePasswordDialog(s, false, strengthenOnly: true, Win!).Ask(Win); Refresh(); }, ghost: true))),
                Kit.T("If someone may already have both a copy of this vault's folder and your old password, changing the password is not enough: the old copy still opens with the old password. Make a new vault and move the files across.", 11.5, Kit.Faint, italic: true)));

        // A forgotten password with no recovery key means nobody can open the vault, ever.
        var recovery = Kit.Titled("Recovery key",
            Kit.Stack(10,
                Kit.T(v.HasRecoveryKey
                        ? "This vault has a recovery key. It opens the vault if the password is forgotten. Anyone who holds it can open the vault, so keep it on paper, away from the PC."
                        : "This vault has no recovery key. If the password is forgotten, the files are gone: nobody, including the makers of Strongbox, can open the vault.",
                    12.5, v.HasRecoveryKey ? Kit.Dim : Kit.Watch, italic: true),
                Kit.Line2(
                    Gated(Kit.Btn(v.HasRecoveryKey ? "Replace the recovery key…" : "Make a recovery key…", () => NewRecovery(s))),
                    v.HasRecoveryKey ? Gated(Kit.Btn("Remove it", () => { if (Dialog.Confirm(Win, "Remove the recovery key?", "After this only the password opens the vault. The recovery key you wrote down stops working.", "Remove", danger: true)) Try(v.RemoveRecoveryKey); }, ghost: true)) : new Border())));

        // Switching off acts at once; switching on checks that Windows Hello is available, asks
        // for confirmation, stores the key with Hello.Arm and refreshes either way.
        var hello = Kit.Titled("Quick unlock with Windows Hello",
            Kit.Stack(10,
                Kit.T((Ref.Hello ? "Quick unlock is ON for this vault on this PC. " : "Quick unlock is off. ")
                + "Quick unlock lets Windows Hello (fingerprint, face or PIN) open this vault instead of the password. "
                + "To do that, Strongbox stores a protected copy of the vault's key on this PC. The copy can only be "
                + "opened with Windows Hello on this Windows account, and is discarded at every restart and sign-out, "
                + "after which the password is needed once. It is still a trade of some security for convenience: the "
                + "vault is then only as safe as Windows Hello and this Windows account, including its PIN. The "
                + "password always works.", 12.5, Kit.Dim, italic: true),
                Gated(Kit.Btn(Ref.Hello ? "Switch quick unlock off" : "Switch quick unlock on…", async () =>
                {
                    if (Ref.Hello) { Hello.Disable(Ref); Refresh(); return; }
                    if (!await Hello.Available())
                    {
                        Dialog.Tell(Win, "Windows Hello is not available",
                            "Windows Hello is not set up on this PC, or is not offered in this session (it is not "
                            + "offered over Remote Desktop). Set up a PIN, fingerprint or face in Windows Settings, "
                            + "Accounts, Sign-in options.");
                        return;
                    }
                    if (!Dialog.Confirm(Win, "Switch quick unlock on?",
                        "Quick unlock lets Windows Hello (fingerprint, face or PIN) open this vault instead of the "
                        + "password. To do that, Strongbox stores a protected copy of the vault's key on this PC. "
                        + "The copy can only be opened with Windows Hello on this Windows account, and is discarded "
                        + "at every restart and sign-out, after which the password is needed once. It is still a "
                        + "trade of some security for convenience: the vault is then only as safe as Windows Hello "
                        + "and this Windows account, including its PIN. The password always works.",
                        "Switch it on")) return;
                    if (!await Hello.Arm(Ref, v)) Dialog.Tell(Win, "Not switched on", "Windows Hello did not confirm, so nothing was stored.");
                    Refresh();
                }, ghost: true))));

        var checkNote = Kit.T("", 12.5, Kit.Dim, italic: true);
        // The check runs through Work, so it shows progress, can be cancelled and ends with a
        // report dialog.
        var check = Kit.Titled("Check vault",
            Kit.Stack(10,
                Kit.T("Reads the whole vault from the disk and verifies every record and every part of every file against its integrity tag. "
                + "Damage, missing data and tampering are reported; nothing is changed.", 12.5, Kit.Dim, italic: true),
                Kit.Line2(Kit.Btn("Check this vault now", async () => await RunCheck(s, checkNote))),
                checkNote));

        var tools = Kit.Stack(14, unlock, recovery, hello, check, identity);
        tools.MaxWidth = 900;
        tools.HorizontalAlignment = HorizontalAlignment.Left;
        _tools.Content = tools;
        // Replaces the files area; Fill restores it from _body.Tag when the user returns to Files
        // or the Bin.
        _body.Child = _tools;

        BuildCrumbs(s);
        _statusText.Text = write ? "" : "Read-only: changing passwords, recovery keys and quick unlock needs a licence. Checking the vault works.";
    }

    private void NewRecovery(Session s)
    {
        // Confirmation is asked only when a key already exists; making a first key goes straight
        // ahead.
        if (s.Vault.HasRecoveryKey && !Dialog.Confirm(Win, "Replace the recovery key?", "A new recovery key will be made and shown once. The one you have now stops working at once.", "Replace it")) return;
        string? key = null;
        // key stays null if Try caught an error, and then no key dialog is shown.
        Try(() => key = s.Vault.NewRecoveryKey());
        if (key != null) new RecoveryKeyDialog(Ref.Name, key).Ask(Win);
    }

    private async Task RunCheck(Session s, TextBlock note)
    {
        // The byte total of the vault's files sizes the progress bar.
        long bytes = s.Vault.Totals().Size;
        var r = await Work("Checking", bytes, (p, ct) =>
        {
            long done = 0;
            // Check reports amounts done, possibly from several threads; Interlocked.Add sums them
            // so Work's progress receives a running total.
            var prog = new Progress<long>(n => p.Report(Interlocked.Add(ref done, n)));
            return s.Vault.Check(prog, ct);
        });
        if (r == null) return;
        // Logs counts only, no names.
        Log.Write($"Check vault: {r.Files} files, {r.Damage.Count} damaged, {r.LeftoverBlobs + r.LeftoverTemp} leftovers, {r.Orphans} recovered.");
        new CheckDialog(s, r).Ask(Win);
        if (S != null) Refresh();
    }
}
