using System.Windows;
using System.Windows.Controls;

namespace Strongbox.Ui;

/// <summary>
/// What the window shows when no vault is chosen, a fresh install included: what a vault is, and the two ways to
/// put one on the list. The window decides what the buttons do.
/// </summary>
public sealed class StartPage : UserControl
{
    public event Action? NewVault;
    public event Action? AddExisting;

    public StartPage()
    {
        var logo = (FrameworkElement)Strongbox.MainWindow.Logo(52);
        logo.HorizontalAlignment = HorizontalAlignment.Left;
        var card = Kit.Card(Kit.Stack(16,
            logo,
            Kit.T("Keep files in an encrypted vault", 22, null, true, false),
            Kit.T("A vault is a folder, on this PC, an external drive or a synced folder. Everything put in it is encrypted: "
                + "names, folders and contents. While it is locked, nobody can read it without its password or its recovery key.",
                13.5, Kit.Dim, false, true),
            Kit.Line2(
                Kit.Btn("New vault…", () => NewVault?.Invoke(), primary: true),
                Kit.Btn("Add a vault that already exists…", () => AddExisting?.Invoke(), ghost: true)),
            Kit.T("A vault made on another PC, or copied here, is added by choosing its folder. Vaults on the list appear on "
                + "the left; each unlocks on its own.", 12, Kit.Faint, false, true)), 36);
        card.MaxWidth = 640;
        card.VerticalAlignment = VerticalAlignment.Center;
        card.Margin = new Thickness(24);
        Content = new Grid { Background = Kit.Bg, Children = { card } };
    }
}
