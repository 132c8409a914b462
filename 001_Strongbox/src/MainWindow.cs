/*
 * The app's main window: a sidebar lists the saved vaults and the Send, Settings, Help and Licence
 * pages, and the right side shows the chosen page. Every view change goes through Go, which
 * remembers the current key in _key, checks the matching rail button and puts the page into the
 * content area. Refresh rebuilds the vault list, the licence label and the two banners from App,
 * Licensing and Outside state, and Tick keeps the status line current. Vault keys are "vault:"
 * plus an index into App.S.Vaults, so Refresh and Go both check that the index is still in range.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Strongbox.Core;
using Strongbox.Ui;

namespace Strongbox;

public sealed class MainWindow : Window
{
    /// <summary>
    /// Fixed pages by key; vault pages are kept apart, in _views.
    /// </summary>
    private readonly Dictionary<string, PageBase> _pages = new();
    /// <summary>
    /// Rail buttons by key, both fixed pages and "vault:N" entries; Refresh replaces the vault
    /// entries on each call.
    /// </summary>
    private readonly Dictionary<string, RadioButton> _nav = new();
    /// <summary>
    /// One VaultView per vault, created on demand by ViewOf and dropped by Refresh once its vault
    /// leaves the list.
    /// </summary>
    private readonly Dictionary<VaultRef, VaultView> _views = new();
    private readonly StackPanel _vaults = new();
    private readonly ScrollViewer _scroll = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Padding = new Thickness(26, 0, 14, 0),
    };
    private readonly TextBlock _title = Kit.T("", 22, null, true, false);
    private readonly TextBlock _status = Kit.T("", 12, Kit.Dim, false, true);
    private readonly TextBlock _licence = Kit.T("", 12, Kit.Dim, true, false);
    private readonly Ellipse _statusDot = Kit.Dot(Kit.Grey, 9);
    /// <summary>
    /// Title line over the scrolling area; shown for fixed pages only, since a vault view takes the
    /// whole content area.
    /// </summary>
    private readonly DockPanel _page;
    /// <summary>
    /// The content area; Go swaps its child between _page, a VaultView and the start page.
    /// </summary>
    private readonly Border _content = new();
    /// <summary>
    /// Banner shown while the app is read-only, with buttons to enter a key or buy one.
    /// </summary>
    private readonly Border _readOnly;
    /// <summary>
    /// Banner shown while a decrypted copy is still held open by another program.
    /// </summary>
    private readonly Border _held;
    private readonly TextBlock _readOnlyText = Kit.T("", 13, null, false, true);
    private readonly TextBlock _heldText = Kit.T("", 13, null, false, true);

    /// Set by Exit, so closing the window is a quit rather than a hide to tray.
    public bool Quitting;

    public MainWindow()
    {
        Title = "Strongbox";
        Width = 1240;
        Height = 820;
        MinWidth = 940;
        MinHeight = 560;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        // Registers a fixed page and its rail button under one key, so Go(key) finds both.
        void Page(string key, string glyph, PageBase page)
        {
            _pages[key] = page;
            Nav(key, glyph, page.Title, () => Go(key));
        }

        Page("Send", "\uE724", new SendPage());          // letter
        Page("Settings", "\uE713", new SettingsPage());
        Page("Help", "\uE897", new HelpPage());           // help
        Page("Licence", "\uE8D7", new LicencePage());     // vpn key

        // Lets code outside this window switch pages through Kit.
        Kit.Navigate = Go;

        var brand = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(22, 22, 0, 18),
        };
        brand.Children.Add(Logo(26));
        var name = Kit.T("Strongbox", 19, null, true, false);
        name.Margin = new Thickness(11, 0, 0, 0);
        name.VerticalAlignment = VerticalAlignment.Center;
        brand.Children.Add(name);

        var add = new Bits.IconButton("\uE710", "New vault, or add one that already exists", 22, 10);
        add.Click += () => Bits.Menu(add,
        [
            ("New vault…", NewVault),
            ("Add a vault that already exists…", AddExisting),
        ]);
        var vaultsHeading = new DockPanel { Margin = new Thickness(22, 4, 14, 4) };
        DockPanel.SetDock(add, Dock.Right);
        vaultsHeading.Children.Add(add);
        vaultsHeading.Children.Add(new TextBlock
        {
            Text = "VAULTS",
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Kit.Faint,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var list = new StackPanel();
        list.Children.Add(vaultsHeading);
        list.Children.Add(_vaults);
        var vaults = new ScrollViewer
        {
            Content = list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        var bottom = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        bottom.Children.Add(new Border { Height = 1, Background = Kit.Line, Margin = new Thickness(16, 0, 16, 8) });
        foreach (var k in new[] { "Send", "Settings", "Help", "Licence" })
            bottom.Children.Add(_nav[k]);
        _licence.Margin = new Thickness(22, 12, 14, 0);
        _licence.Cursor = Cursors.Hand;
        _licence.MouseLeftButtonUp += (_, _) => Go("Licence");
        bottom.Children.Add(_licence);
        var statusLine = new DockPanel { Margin = new Thickness(22, 10, 14, 16) };
        _statusDot.VerticalAlignment = VerticalAlignment.Top;
        _statusDot.Margin = new Thickness(0, 4, 9, 0);
        DockPanel.SetDock(_statusDot, Dock.Left);
        statusLine.Children.Add(_statusDot);
        statusLine.Children.Add(_status);
        bottom.Children.Add(statusLine);

        // DockPanel fills the remaining space with its last child, so the vault list stretches
        // between the brand and the bottom block.
        var side = new DockPanel { Background = Kit.Side };
        DockPanel.SetDock(brand, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        side.Children.Add(brand);
        side.Children.Add(bottom);
        side.Children.Add(vaults);

        var titleLine = new DockPanel { Margin = new Thickness(26, 22, 26, 16) };
        titleLine.Children.Add(_title);

        _page = new DockPanel();
        DockPanel.SetDock(titleLine, Dock.Top);
        _page.Children.Add(titleLine);
        _page.Children.Add(_scroll);

        var enter = Kit.Btn("Enter licence key", () => Go("Licence"));
        var buy = Kit.Btn("Buy", () => Kit.Open(Licensing.StoreUrl), primary: true);
        // Both banners are docked above the content and start collapsed; Refresh decides whether
        // they show.
        _readOnly = new Border
        {
            Background = (Brush)Application.Current.Resources["Selected"],
            BorderBrush = Kit.Watch,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(26, 10, 20, 10),
            Child = Kit.Bar(Kit.Line2(
                Bits.Glyph("\uE72E", 15, Kit.Watch),
                _readOnlyText),
                null, enter, buy),
            Visibility = Visibility.Collapsed,
        };
        _held = new Border
        {
            Background = (Brush)Application.Current.Resources["Selected"],
            BorderBrush = Kit.Bad,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(26, 10, 20, 10),
            Child = Kit.Line2(
                Bits.Glyph("\uE7BA", 15, Kit.Bad),
                _heldText),
            Visibility = Visibility.Collapsed,
        };
        _readOnlyText.MaxWidth = 640;
        _heldText.MaxWidth = 860;

        var body = new DockPanel();
        DockPanel.SetDock(_readOnly, Dock.Top);
        DockPanel.SetDock(_held, Dock.Top);
        body.Children.Add(_readOnly);
        body.Children.Add(_held);
        body.Children.Add(_content);

        var root = new Grid { Background = Kit.Bg };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(236) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        // The 1-pixel rule sits in column 0 against its right edge, over the sidebar's border.
        var rule = new Border { Width = 1, Background = Kit.Line, HorizontalAlignment = HorizontalAlignment.Right };
        root.Children.Add(side);
        root.Children.Add(rule);
        Grid.SetColumn(body, 1);
        root.Children.Add(body);

        Content = root;

        // Session changes and licence changes both rebuild the window; licence events are moved to
        // the UI thread before Refresh runs.
        App.SessionsChanged += Refresh;
        Licensing.Changed += () => App.OnUi(Refresh);

        // A way to create a vault reachable from the window itself, so a
        // fresh install does not have to be found in the tray first.
        _start.NewVault += NewVault;
        // _start is a field initialiser, so it already exists before this constructor body runs.
        _start.AddExisting += AddExisting;

        Bits.ThemedTitleBar(this);

        // Closing is cancelled unless Quitting is set; the vaults are locked, then the window
        // either hides or the app exits.
        Closing += (_, e) =>
        {
            if (Quitting)
                return;                                  // Exit already locked everything
            e.Cancel = true;
            App.LockAll("window closed");
            if (App.S.Tray)
                Hide();                                  // carries on unlocking links in the tray
            else
                Dispatcher.BeginInvoke(App.ExitApp);     // nothing left to return to; Quit closes the window once Closing is over
        };

        // Any failure while reading the executable's icon is ignored, and the window keeps its
        // default icon.
        try
        {
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
            if (icon != null)
                Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    icon.Handle, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        }
        catch { }

        // Refresh runs first, so the vault rail buttons exist before Go tries to check one.
        Refresh();
        Go(App.S.Vaults.Count > 0 ? "vault:0" : "start");

        // The welcome dialog appears once, on first load, and the flag is saved before it opens;
        // it is skipped while App.Shooting or Dev.Quiet is set.
        Loaded += (_, _) =>
        {
            if (App.S.Welcomed || App.Shooting || Dev.Quiet)
                return;
            App.S.Welcomed = true;
            App.S.Save();
            new WelcomeDialog().Ask(this);
        };
    }

    private readonly StartPage _start = new StartPage();

    private string _key = "start";

    /// The rail button, with its glyph.
    private RadioButton Nav(string key, string glyph, string label, System.Action click)
    {
        // The shared GroupName makes all rail buttons one radio group, so checking one unchecks
        // the rest; the style gets the icon from Tag.
        var b = new RadioButton { Content = label, Tag = glyph, Style = (Style)Application.Current.FindResource("Nav"), GroupName = "StrongboxNav" };
        b.Click += (_, _) => click();
        _nav[key] = b;
        return b;
    }

    public static UIElement Logo(double size)
    {
        // Loads the logo from the application's resources through a pack URI.
        var img = new Image { Width = size, Height = size, Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")) };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        return img;
    }

    /// The page for a vault; one per vault, kept while switching between pages.
    public VaultView ViewOf(VaultRef r) =>
        _views.TryGetValue(r, out var v) ? v : _views[r] = new VaultView(r);

    /// Call when the list of vaults, or any of their sessions, changes.
    public void Refresh()
    {
        // Old vault buttons are dropped from _nav first, because indices shift when a vault is
        // removed and "vault:2" may now mean another vault.
        foreach (var key in _nav.Keys.Where(k => k.StartsWith("vault:")).ToList())
            _nav.Remove(key);
        _vaults.Children.Clear();
        for (var i = 0; i < App.S.Vaults.Count; i++)
        {
            var r = App.S.Vaults[i];
            var key = "vault:" + i;
            // A vault counts as unlocked when App has a session for it; that choice sets the
            // glyph, the green dot and the tooltip.
            var open = App.SessionOf(r) != null;
            var rb = Nav(key, open ? "\uE785" : "\uE72E", r.Name, () => Go(key));   // unlocked : locked
            if (open)
            {
                var dot = Kit.Dot(Kit.Good, 7);
                dot.Margin = new Thickness(9, 1, 0, 0);
                rb.Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Text = r.Name }, dot } };
            }
            rb.ToolTip = r.Path + (open ? "\nUnlocked" : "\nLocked");
            // Restores the checked state after the rebuild, when this vault is the one showing.
            rb.IsChecked = _key == key;

            // The menu is built when the right-click happens, so Lock appears only if the vault
            // has a session at that moment.
            rb.MouseRightButtonUp += (_, e) =>
            {
                e.Handled = true;
                var items = new List<(string, System.Action)>();
                var s = App.SessionOf(r);
                if (s != null)
                    items.Add(("Lock", () => App.Lock(s, "button")));
                items.Add(("Show the vault's folder in Explorer", () => Kit.Open(r.Path)));
                items.Add(("!Remove from this list…", () =>
                {
                    if (Dialog.Confirm(this,
                        "Remove this vault from the list?",
                        "The vault itself is not touched: its folder and everything in it stay where "
                        + "they are, and it can be added again later.", "Remove from the list", danger: false))
                    {
                        // Only the list entry is dropped, and Go("start") leaves a vault index
                        // that may now be out of range.
                        App.Forget(r);
                        Go("start");
                    }
                }));
                Bits.Menu(rb, items);
            };
            _vaults.Children.Add(rb);
        }
        if (App.S.Vaults.Count == 0)
            _vaults.Children.Add(new TextBlock
            {
                Text = "None yet",
                FontSize = 12,
                Foreground = Kit.Faint,
                Margin = new Thickness(24, 2, 0, 2),
            });

        // Drops cached views of vaults no longer listed; the ToList copy lets the dictionary
        // change during the loop.
        foreach (var stale in _views.Keys.Where(k => !App.S.Vaults.Contains(k)).ToList())
            _views.Remove(stale);   // was on the list, but has gone since

        var st = Licensing.Status;
        // "Read-only" replaces the short licence label only while the licence still lets the app
        // run; otherwise the label gives the licence's own state.
        _licence.Text = App.ReadOnly && st.CanRun ? "Read-only" : Licensing.ShortLabel(st);
        _licence.Foreground = st.State == default ? Kit.Dim : Kit.Accent;
        _readOnly.Visibility = App.ReadOnly ? Visibility.Visible : Visibility.Collapsed;
        // An ended trial gets a fixed wording; every other read-only reason shows the
        // licensing message itself.
        _readOnlyText.Text = (st.State is Mint.Client.LicenceState.TrialEnded
                ? "Read-only mode: the trial has ended. "
                : "Read-only mode: " + st.Message + " ")
            + "Your vaults still unlock, and you can browse, preview, open to view, export and check them. "
            + "Nothing can be added or changed until a licence key is entered.";

        // Visibility is recorded here, and Tick compares it with Outside.Stragglers to know when
        // to call Refresh again.
        _held.Visibility = Outside.Stragglers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (Outside.Stragglers.Count > 0)
            _heldText.Text = "A decrypted copy could not be removed: "
                + string.Join("; ", Outside.Stragglers.Select(x =>
                {
                    // Native.WhoHolds gives the programs holding the file; with none found, the
                    // message names no program.
                    var who = Native.WhoHolds(x.Path);
                    return "“" + x.Name + "”" + (who.Count > 0
                        ? " is still open in " + string.Join(", ", who)
                        : " is still held open by another program");
                }))
                + ". Close it there. Strongbox tries again every two seconds and removes it the moment it is let go. "
                + "Changes made to it now will not be saved into the vault.";
        // With 3 vaults and _key "vault:3", the index is out of range after a removal, so the
        // window falls back to the start page.
        if (_key.StartsWith("vault:") &&
            int.TryParse(_key[6..], out var idx) && idx < App.S.Vaults.Count)
            ViewOf(App.S.Vaults[idx]).Refresh();
        else if (_key.StartsWith("vault:"))
            Go("start");
        // The fixed page now in the scroll area is told it is shown again, so it can update its
        // content.
        foreach (var p in _pages.Values) if ((_scroll.Content as Border)?.Child == p) p.Shown();
        Tick();
    }

    public string Showing => _key;

    public IEnumerable<string> PageKeys => _pages.Keys;

    /// <summary>
    /// A vault key with an index in range shows that vault's view. Any other key that is not a
    /// fixed page, "start" included, clears all rail buttons and shows the start page.
    /// </summary>
    public void Go(string key)
    {
        // A malformed key such as "vault:x" or "vault:9" with 3 vaults fails here, then fails the
        // page lookup and ends on the start page.
        if (key.StartsWith("vault:") && int.TryParse(key[6..], out var n) && n < App.S.Vaults.Count)
        {
            _key = key;
            if (_nav.TryGetValue(key, out var rb))
                rb.IsChecked = true;
            var v = ViewOf(App.S.Vaults[n]);
            // The scroll area is emptied because a vault view replaces the whole _page layout
            // instead of sitting inside it.
            _scroll.Content = null;
            _content.Child = v;
            v.Refresh();
            v.Shown();
            return;
        }
        if (!_pages.TryGetValue(key, out var page))
        {
            _key = "start";
            foreach (var r in _nav.Values) r.IsChecked = false;
            _scroll.Content = null;
            _content.Child = _start;
            return;
        }
        _key = key;
        _nav[key].IsChecked = true;
        // A new padded Border wraps the page each time it is shown.
        var wrapper = new Border { Padding = new Thickness(0, 0, 12, 26) };
        // A WPF element can have only one parent, so the page is taken out of the border from its
        // last visit before it is placed in the new one.
        if (page.Parent is Border old)
            old.Child = null;   // a page can sit in only one border at a time
        wrapper.Child = page;
        _scroll.Content = wrapper;
        _scroll.ScrollToTop();
        _content.Child = _page;
        page.Shown();
        _title.Text = page.Title;
    }

    /// <summary>
    /// IndexOf gives -1 for a vault not in the list, and "vault:-1" then fails the range check in
    /// Go and falls back to the start page.
    /// </summary>
    public void Select(VaultRef r) => Go("vault:" + App.S.Vaults.IndexOf(r));

    /// The address opened by a second launch, or dropped on the window: a
    /// vault's own folder or its file, taken as an existing vault; anything
    /// else is treated as something somebody wants sent to them.
    public void OpenPath(string path)
    {
        if (Directory.Exists(path) && VaultHeader.IsVault(path))
        {
            Select(App.Know(path));
            return;
        }
        // A path to a vault's own file, or its backup, opens the folder that holds it.
        var file = File.Exists(path) && System.IO.Path.GetFileName(path) is "strongbox.vault" or "strongbox.vault.bak";
        if (file)
        {
            Select(App.Know(System.IO.Path.GetDirectoryName(path)!));
            return;
        }
        // Send is shown before Receive runs, so the page's Shown runs first and the received file
        // appears on a page already in view.
        if (File.Exists(path) && SingleFile.Looks(path))
        {
            Go("Send");
            ((SendPage)_pages["Send"]).Receive(path);
        }
    }

    /// <summary>
    /// Vaults cannot be created in read-only mode; after the dialog, the window switches to the new
    /// vault only if the dialog reports one as created.
    /// </summary>
    public void NewVault()
    {
        if (App.ReadOnly)
        {
            Dialog.Tell(this, "Read-only mode", "New vaults cannot be made in read-only mode."
                + " Vaults you already have still unlock, and everything in them can be exported. "
                + "Enter a licence key to make new ones.");
            return;
        }
        var d = new CreateVaultDialog();
        d.Ask(this);
        if (d.Created is VaultRef r)
            Select(r);
    }

    /// Open the folder of a vault made elsewhere.
    private void AddExisting()
    {
        // The chosen folder must pass VaultHeader.IsVault before App.Know adds it to the list.
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the folder of a Strongbox vault" };
        if (dlg.ShowDialog(this) != true)
            return;
        if (!VaultHeader.IsVault(dlg.FolderName))
        {
            Dialog.Tell(this, "Not a vault",
                "There is no Strongbox vault in that folder. A vault's folder holds a file called "
                + "strongbox.vault and two folders called m and d.");
            return;
        }
        Select(App.Know(dlg.FolderName));
    }

    /// <summary>
    /// Updates the status dot and status text, passes the tick on to the vault view in view, and
    /// calls Refresh when the held-copy banner no longer matches Outside.Stragglers.
    /// </summary>
    public void Tick()
    {
        var open = App.Sessions.Count;
        var outside = App.Sessions.Sum(s => s.Outside.Count);
        // Order of precedence: a held copy turns the dot red before copies open outside or
        // unlocked vaults are considered.
        _statusDot.Fill = Outside.Stragglers.Count > 0 ? Kit.Bad
            : outside > 0 ? Kit.Watch
            : open > 0 ? Kit.Good : Kit.Grey;   // held | decrypted copies out | unlocked | none
        _status.Text = Outside.Stragglers.Count > 0
            ? "A decrypted copy is still held open"
            : open == 0
                ? "All vaults locked"
                : Fmt.Count(open, "vault") + " unlocked"
                + (outside > 0 ? "  ·  " + Fmt.Count(outside, "file") + " open outside" : "")
                + (App.IdleLimitSeconds > 0
                    ? "\nLocks after " + (App.IdleLimitSeconds >= 120
                        ? $"{App.IdleLimitSeconds / 60:0} minutes"
                        : $"{App.IdleLimitSeconds:0} seconds") + " idle"
                    : "");
        if (_key.StartsWith("vault:") &&
            int.TryParse(_key[6..], out var idx) && idx < App.S.Vaults.Count)
            ViewOf(App.S.Vaults[idx]).Tick();
        // The held-copy banner only changes in Refresh, so Tick calls Refresh when the banner's
        // visibility and the straggler count disagree.
        if ((Outside.Stragglers.Count > 0) != (_held.Visibility == Visibility.Visible))
            Refresh();
    }

    /// Paint a window's content to a PNG, at an exact size, with two pixels
    /// per point.
    public static void Shot(Window window, string file)
    {
        const int w = 1224, h = 781;          // this window's natural size, so nothing is stretched to fit it
        // The content is taken out of the window for a while, because an element can have only one
        // parent while it is drawn inside the sized border.
        var content = (FrameworkElement)window.Content!;
        window.Content = null;
        var box = new Border { Child = content, Width = w, Height = h, Background = Kit.Bg };
        TextOptions.SetTextFormattingMode(box, TextFormattingMode.Display);
        box.Measure(new Size(w, h));
        // Measure, Arrange and UpdateLayout lay the border out at exactly w by h without the
        // window being shown.
        box.Arrange(new Rect(0, 0, w, h));
        box.UpdateLayout();
        // Two pixels per point, so the crisper glyph rendering of Display mode
        // is what the finished shot shows rather than a blurred 1-pixel image.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(w * 2, h * 2, 192, 192, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(box);
        // The content is put back in the window before the PNG is written, so a failure while
        // saving does not leave the window empty.
        box.Child = null;
        window.Content = content;
        var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
        png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var s = File.Create(file);
        png.Save(s);
    }
}
