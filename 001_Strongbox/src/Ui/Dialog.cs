using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace Strongbox.Ui;

/// <summary>
/// The themed modal window every dialog is. Its content is a Border holding one StackPanel: the rows
/// added, then the buttons, then the line that Say writes to, always last. Escape closes it, through the
/// cancel button when there is one.
/// </summary>
public class Dialog : Window
{
    readonly StackPanel _panel = new();
    readonly TextBlock _say = Kit.T("", 12.5, Kit.Dim, wrap: true);
    StackPanel? _buttons;
    Action? _cancel;
    /// <summary>How many rows have been added: each new one goes after them, ahead of the buttons.</summary>
    int _rows;

    protected Dialog(string title, double width)
    {
        Title = title;
        Width = width;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        Bits.ThemedTitleBar(this);

        _say.Margin = new Thickness(0, 12, 0, 0);
        _say.Visibility = Visibility.Collapsed;
        _panel.Children.Add(_say);
        Content = new Border { Padding = new Thickness(24, 20, 24, 20), Child = _panel };

        // A dialog that must not be closed by a stray Escape handles it in PreviewKeyDown, which
        // keeps it from arriving here.
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            if (_cancel is not null) _cancel(); else Close();
        };
    }

    /// <summary>For a dialog that sets its own width and knows its owner from the start.</summary>
    protected Dialog(string title, Window owner) : this(title, 480) => Own(owner);

    /// <summary>Shows the dialog over <paramref name="owner"/> and returns when it has closed.</summary>
    public void Ask(Window? owner)
    {
        Own(owner);
        ShowDialog();
    }

    /// <summary>Centres on the owner when it is on screen; a hidden window (in the tray) cannot own one, so then on the screen.</summary>
    void Own(Window? owner)
    {
        if (owner?.IsVisible == true) Owner = owner;
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    /// <summary>Adds a row, <paramref name="gap"/> below the one before. Text wraps to the dialog's width.</summary>
    protected void Add(UIElement row, double gap)
    {
        if (row is TextBlock t) t.TextWrapping = TextWrapping.Wrap;
        if (row is FrameworkElement f) f.Margin = new Thickness(f.Margin.Left, f.Margin.Top + gap, f.Margin.Right, f.Margin.Bottom);
        _panel.Children.Insert(_rows++, row);
    }

    /// <summary>A line of explanation above the fields.</summary>
    protected void Note(string text) => Add(Kit.T(text, 13, Kit.Dim, wrap: true), 0);

    /// <summary>A labelled field. A bare password box takes the theme's colours here, so every field of a form looks alike.</summary>
    protected void Row(string label, UIElement control)
    {
        if (control is PasswordBox pw)
        {
            pw.Background = (Brush)Application.Current.Resources["Input"];
            pw.Foreground = pw.CaretBrush = Kit.Fg;
            pw.BorderBrush = Kit.Line;
            pw.FontSize = 14;
            pw.Padding = new Thickness(5, 4, 5, 4);
        }
        Add(Kit.Field(label, control), 12);
    }

    /// <summary>A bare password box, for <see cref="Row"/>.</summary>
    protected static PasswordBox PasswordBoxCtrl() => new();

    /// <summary>
    /// Adds a button to the row at the bottom right, in the order added. Ghost is the outline look for the
    /// lesser choices, primary the accent fill; cancel is the way out, and Escape does what it does.
    /// </summary>
    protected Button AddButton(string text, Action act, bool ghost = false, bool primary = false, bool cancel = false)
    {
        if (_buttons is null)
        {
            _buttons = new StackPanel
            {
                Orientation = WpfOrientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 20, 0, 0),
            };
            _panel.Children.Insert(_panel.Children.Count - 1, _buttons);
        }
        var b = Kit.Btn(text, act, ghost || cancel, primary);
        b.MinWidth = 80;
        b.Margin = new Thickness(8, 0, 0, 0);
        if (cancel) _cancel = act;
        _buttons.Children.Add(b);
        return b;
    }

    /// <summary>
    /// The one button of a form, at the bottom right. It sits straight in the panel, just before the line
    /// Say writes to, so a dialog can find it there.
    /// </summary>
    protected void Okay(Action act)
    {
        var ok = Kit.Btn("OK", act);
        ok.MinWidth = 90;
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        ok.Margin = new Thickness(0, 20, 0, 0);
        _panel.Children.Insert(_panel.Children.Count - 1, ok);
    }

    /// <summary>Says how it went, under the buttons: in red when it is a problem. An empty text hides the line.</summary>
    protected void Say(string text, bool bad = false)
    {
        Kit.Say(_say, text, bad);
        _say.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Tells the user something, with an OK to close it.</summary>
    public static void Tell(Window? owner, string title, string text)
    {
        var d = new Dialog(title, 480);
        d.Add(Kit.T(text, 13), 0);
        var ok = d.AddButton("OK", d.Close, primary: true);
        d.Loaded += (_, _) => ok.Focus();
        d.Ask(owner);
    }

    /// <summary>
    /// Asks a yes-or-no question; true only when <paramref name="yes"/> was pressed. A dangerous yes is red,
    /// and then Cancel has the focus, so Enter does not do it.
    /// </summary>
    public static bool Confirm(Window? owner, string title, string text, string yes, bool danger = false)
    {
        var d = new Dialog(title, 480);
        var said = false;
        d.Add(Kit.T(text, 13), 0);
        var no = d.AddButton("Cancel", d.Close, cancel: true);
        var go = d.AddButton(yes, () => { said = true; d.Close(); }, primary: true);
        if (danger) go.Background = go.BorderBrush = Kit.Bad;
        d.Loaded += (_, _) => (danger ? no : go).Focus();
        d.Ask(owner);
        return said;
    }

    /// <summary>Asks for a line of text; the text as typed, or null when cancelled.</summary>
    public static string? Prompt(Window? owner, string title, string label, string initial, string ok)
    {
        var d = new Dialog(title, 460);
        var box = new TextBox { Text = initial, FontSize = 13.5, Padding = new Thickness(4, 3, 4, 3) };
        string? answer = null;
        void Done()
        {
            answer = box.Text;
            d.Close();
        }
        d.Add(Kit.Field(label, box), 0);
        d.AddButton("Cancel", d.Close, cancel: true);
        d.AddButton(ok, Done, primary: true);
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Done(); };
        d.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        d.Ask(owner);
        return answer;
    }
}
