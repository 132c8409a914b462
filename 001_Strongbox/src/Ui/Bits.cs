using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace Strongbox.Ui;

/// <summary>The controls a shell is built from. Each one is small on purpose: it does one thing and does it through Kit.</summary>
public static class Bits
{
    /// <summary>
    /// One shared FontFamily instance is used by every glyph.
    /// </summary>
    static readonly FontFamily Icons = new("Segoe MDL2 Assets");

    /// <summary>Sets a DWM window attribute, used here for the dark title bar.</summary>
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>An icon glyph from Segoe MDL2 Assets, sized and coloured to sit in a line of text.</summary>
    public static TextBlock Glyph(string glyph, double size = 14, Brush? fg = null) => new()
    {
        Text = glyph,
        FontFamily = Icons,
        FontSize = size,
        Foreground = fg ?? Kit.Dim,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    /// <summary>A menu or popup that drops from its target: the shell's own surface, closes on any outside press.</summary>
    public static Popup Drop(UIElement target, UIElement content, PlacementMode placement = PlacementMode.Bottom)
    {
        // The Border's right and bottom margin leaves room inside the transparent popup for the
        // drop shadow to draw.
        var p = new Popup
        {
            StaysOpen = false,
            AllowsTransparency = true,
            Placement = placement,
            PlacementTarget = target,
            VerticalOffset = 4,
            Child = new Border
            {
                Background = Kit.Panel,
                BorderBrush = Kit.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(5),
                Margin = new Thickness(0, 0, 8, 8),
                Child = content,
                Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Opacity = 0.25, Color = Colors.Black },
            },
        };
        // Display formatting is set on the child, because text inside a layered popup otherwise
        // renders with ideal-mode blur.
        TextOptions.SetTextFormattingMode(p.Child, TextFormattingMode.Display);
        // The popup opens immediately, so callers get back a popup that is already showing and
        // closes itself on an outside press.
        p.IsOpen = true;
        return p;
    }

    /// <summary>
    /// The shell's own menu: a themed surface of rows. An item without an action is a heading, or a
    /// divider when its label is "" or "-". <c>!</c> in front of a label makes that item destructive and
    /// paints it red.
    /// </summary>
    public static Popup Menu(
        UIElement target,
        IEnumerable<(string Label, Action? Run)> items,
        PlacementMode placement = PlacementMode.Bottom)
    {
        var panel = new StackPanel { MinWidth = 190 };
        // The variable is only assigned once Drop returns, but rows can only be clicked after
        // that, so the null check is only a guard.
        Popup? popup = null;

        foreach (var (label, act) in items)
        {
            if (act is null)
            {
                // An empty or "-" label is a divider. Any other label is an uppercase heading that
                // cannot be clicked.
                panel.Children.Add(label.Length == 0 || label == "-"
                    ? new Border { Height = 1, Background = Kit.Line, Margin = new Thickness(6, 4, 6, 4) }
                    : new TextBlock
                    {
                        Text = label.ToUpperInvariant(),
                        FontSize = 10.5,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = Kit.Faint,
                        Margin = new Thickness(10, 6, 10, 3),
                    });
                continue;
            }

            // The '!' is stripped before display, so a destructive item's text never shows it.
            var destructive = label.StartsWith('!');
            var row = new Border
            {
                Padding = new Thickness(10, 6, 14, 6),
                CornerRadius = new CornerRadius(5),
                Background = WpfBrushes.Transparent,
                Cursor = Cursors.Hand,
                Child = Kit.T(destructive ? label[1..] : label, 13, destructive ? Kit.Bad : null),
            };
            row.MouseEnter += (_, _) => row.Background = Kit.Panel2;
            row.MouseLeave += (_, _) => row.Background = WpfBrushes.Transparent;
            row.MouseLeftButtonUp += (_, e) =>
            {
                // The click is handled here so it does not bubble to whatever lies under the
                // popup.
                e.Handled = true;
                // The menu closes before the action runs, so an action that opens another popup or
                // dialog does not fight this one.
                if (popup is not null) popup.IsOpen = false;
                act();
            };
            panel.Children.Add(row);
        }

        // Long menus scroll past 460 pixels rather than growing off the screen.
        return popup = Drop(target, new ScrollViewer
        {
            MaxHeight = 460,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = panel,
        }, placement);
    }

    /// <summary>
    /// A small icon button: the glyph in a quiet square that lights up on hover.
    /// </summary>
    public sealed class IconButton : Border
    {
        readonly TextBlock _glyph;
        bool _on;

        /// <summary>The size and the glyph are the whole of the difference between one of these and the next.</summary>
        public IconButton(string glyph, string tip, double size = 30, double glyphSize = 14)
        {
            Width = Height = size;
            CornerRadius = new CornerRadius(6);
            Background = WpfBrushes.Transparent;
            Cursor = Cursors.Hand;
            ToolTip = tip;
            // Keeping the button out of focus means a click does not take focus from a text field.
            Focusable = false;
            Child = _glyph = Glyph(glyph, glyphSize);
            MouseEnter += (_, _) => Background = Kit.Panel2;
            MouseLeave += (_, _) => Background = WpfBrushes.Transparent;
            // Handling the press as well as the release keeps a parent, such as a draggable
            // header, from acting on the same click.
            MouseLeftButtonDown += (_, e) => e.Handled = true;
            MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                Click?.Invoke();
            };
        }

        /// <summary>What the button asks for when it is pressed.</summary>
        public event Action? Click;

        /// <summary>Lights the glyph up, for a control that is a switch.</summary>
        public bool On
        {
            get => _on;
            set
            {
                _on = value;
                // Only the glyph colour shows the switch state; the background is left to hover.
                _glyph.Foreground = value ? Kit.Accent : Kit.Dim;
            }
        }

        /// <summary>Another glyph and another line of help, when what the button does has changed.</summary>
        public void Set(string glyph, string tip)
        {
            _glyph.Text = glyph;
            ToolTip = tip;
        }

        /// <summary>Runs what a click runs, where the caller has the action and not the pointer.</summary>
        public void Press() => Click?.Invoke();
    }

    /// <summary>
    /// A filter chip: it stays lit while it is on, so the user can see what the list is narrowed to without
    /// opening anything to find out.
    /// </summary>
    public sealed class Chip : Border
    {
        readonly TextBlock _text;
        bool _on;

        /// <summary>A chip is a small switch: it is on or off, and the row of chips is the whole of a filter.</summary>
        public Chip(string text)
        {
            CornerRadius = new CornerRadius(12);
            BorderThickness = new Thickness(1);
            Padding = new Thickness(10, 3, 10, 4);
            Margin = new Thickness(0, 0, 6, 0);
            Cursor = Cursors.Hand;
            Child = _text = new TextBlock { Text = text, FontSize = 11.5 };
            MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                // Only a click raises Toggled. Setting On from code repaints without raising it,
                // so syncing chips from state does not loop.
                On = !On;
                Toggled?.Invoke(On);
            };
            Paint();
        }

        /// <summary>Which way the filter has been set.</summary>
        public bool On
        {
            get => _on;
            set { _on = value; Paint(); }
        }

        /// <summary>The line the chip carries, changed when the count under it does.</summary>
        public string Text
        {
            set => _text.Text = value;
        }

        void Paint()
        {
            // "Selected" is looked up when painting, so it must exist in application resources
            // before the first chip is built.
            Background = _on ? (Brush)Application.Current.Resources["Selected"] : WpfBrushes.Transparent;
            BorderBrush = _on ? Kit.Accent : Kit.Line;
            _text.Foreground = _on ? Kit.Accent : Kit.Dim;
        }

        /// <summary>Fires when the chip is switched on or off.</summary>
        public event Action<bool>? Toggled;
    }

    /// <summary>
    /// Title bars follow the theme. The frame is system-drawn and comes up light whatever the app is
    /// doing, so the title bar is told which way to draw itself the first time the window has a
    /// handle, and again whenever the theme changes.
    /// </summary>
    public static void ThemedTitleBar(Window w)
    {
        void Apply()
        {
            try
            {
                var h = new System.Windows.Interop.WindowInteropHelper(w).Handle;
                // Before SourceInitialized there is no handle yet, so there is nothing to set; the
                // later call covers it.
                if (h == IntPtr.Zero)
                    return;
                // 20 is the attribute's number on newer builds; 19 is where it sat before. If the first
                // is refused, the second is tried.
                int dark = Kit.IsDark ? 1 : 0;
                // The last argument is the size of the int being passed, 4 bytes. A non-zero
                // return is a failure HRESULT, and that is what triggers the fallback to 19.
                if (DwmSetWindowAttribute(h, 20, ref dark, 4) != 0)
                    DwmSetWindowAttribute(h, 19, ref dark, 4);
            }
            catch (Exception)
            {
                // Leaving the title bar light is not worth a crash.
            }
        }

        w.SourceInitialized += (_, _) => Apply();
        // ThemeChanged is static, so the handler holds the window until it is removed on Closed.
        Kit.ThemeChanged += Apply;
        w.Closed += (_, _) => Kit.ThemeChanged -= Apply;
    }

    /// <summary>The masked password field every shell wants: a box that follows the theme.</summary>
    public static (Border Box, PasswordBox Field) Secret(double width = 300)
    {
        var field = new PasswordBox
        {
            BorderThickness = new Thickness(0),
            Background = WpfBrushes.Transparent,
            Foreground = Kit.Fg,
            CaretBrush = Kit.Fg,
            FontSize = 14,
            Padding = new Thickness(0),
        };
        var box = new Border
        {
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = (Brush)Application.Current.Resources["Input"],
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(7, 6, 7, 6),
            Child = field,
        };
        // Only the surrounding box changes colour on focus, because the field itself is
        // borderless.
        field.GotKeyboardFocus += (_, _) => box.BorderBrush = Kit.Accent;
        field.LostKeyboardFocus += (_, _) => box.BorderBrush = Kit.Line;
        return (box, field);
    }
}
