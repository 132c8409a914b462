/*
 * Builds a welcome dialog from a lead sentence, five points coloured by their kind, a link to the
 * Help page and a Start button. Bullet is public, so other pages can lay out points the same way.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Strongbox.Ui;

/// <summary>Shown once, the first time Strongbox starts: what a vault is, and the few things that matter most.</summary>
public sealed class WelcomeDialog : Dialog
{
    public WelcomeDialog() : base("Welcome to Strongbox", 640)
    {
        Add(Kit.T("Strongbox keeps files in encrypted vaults. A few things are worth knowing before the first one:", 13.5, Kit.Fg, false, true), 4);
        Add(Bullet("A vault is a folder, on this PC, an external drive or a synced folder. Everything in it is encrypted: "
            + "names, folders and contents. Back it up by copying the whole folder.", Kit.Good), 14);
        Add(Bullet("Nobody can open a vault without its password or its recovery key: not the makers of Strongbox, not a "
            + "support desk, not any tool. A forgotten password with no recovery key means the files are gone.", Kit.Watch), 8);
        Add(Bullet("Vaults lock when Windows locks, when the PC sleeps, when Strongbox's window is closed, and after the "
            + "idle time set in Settings. Locking overwrites the keys in memory.", Kit.Good), 8);
        Add(Bullet("The preview inside Strongbox writes nothing to the disk. Opening a file in its usual program puts a "
            + "decrypted copy in a private temporary folder until you put it away or the vault locks.", Kit.Watch), 8);
        // The trial length comes from Licensing.TrialDays, so this sentence follows that value
        // rather than a number written here.
        Add(Bullet($"Strongbox is free to try for {Licensing.TrialDays} days. After that, without a licence, it is read-only: "
            + "every vault still unlocks, and everything in it can be exported.", Kit.Accent), 8);
        // The link closes this dialog first. It then asks Kit.Navigate for the Help page, and
        // skips that if Navigate is null.
        Add(Kit.Link("Help and limits says more about what is and is not protected", () => { Close(); Kit.Navigate?.Invoke("Help"); }), 16);
        AddButton("Start", Close, primary: true);
    }

    /// <summary>One point of a list: a coloured dot, then the text wrapped beside it.</summary>
    public static FrameworkElement Bullet(string text, Brush dot)
    {
        var mark = Kit.Dot(dot, 7);
        // Top alignment keeps the dot beside the first line when the text wraps over several.
        mark.VerticalAlignment = VerticalAlignment.Top;
        // Lowered to sit on the first line of 13-point text.
        mark.Margin = new Thickness(2, 6, 10, 0);
        // The dot is docked left and the text is added last, so the text fills the rest of the row
        // and wraps beside the dot, not under it.
        DockPanel.SetDock(mark, Dock.Left);
        var row = new DockPanel();
        row.Children.Add(mark);
        row.Children.Add(Kit.T(text, 13, Kit.Fg, false, true));
        return row;
    }
}
