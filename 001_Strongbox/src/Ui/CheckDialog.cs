/*
 * Builds the report window for a vault check from a CheckResult: a summary line, a table of
 * damaged items when there are any, a section on leftover pieces in the vault's folder, and a note
 * about items that lost their folder. IssueRow turns each CheckIssue into the table's two cells,
 * and CellBrush colours them by column. Removing leftovers is offered only when no record is
 * unreadable and App.CanWrite allows writing; RemoveLeftovers then puts its outcome into a note
 * placed under the button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Strongbox.Core;

namespace Strongbox.Ui;

/// <summary>Lists what a vault check found, one row per damaged or missing item, and removes unused pieces left in the vault's folder.</summary>
public sealed class CheckDialog : Dialog
{
    public CheckDialog(Session s, CheckResult r) : base("Check vault", 700)
    {
        int damaged = r.Damage.Count;
        // The summary is drawn in Kit.Good when nothing is damaged and in Kit.Bad otherwise.
        Add(Kit.T(Fmt.Count(r.Files, "file") + " read from the disk and checked. " + (damaged == 0
                ? "Nothing is damaged or missing: every record and every part of every file passed its integrity check."
                : Fmt.Count(damaged, "item") + (damaged == 1 ? " is" : " are") + " damaged or missing:"),
            13.5, damaged == 0 ? Kit.Good : Kit.Bad, false, true), 4);

        if (damaged > 0)
        {
            var table = new Table(("Item", 2, false), ("What is wrong", 3, false));
            table.SetRows(r.Damage.Select(IssueRow).ToList(), CellBrush, wrap: true);
            Add(new ScrollViewer { Content = table, MaxHeight = 300, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 10);
            Add(Kit.T("Strongbox cannot repair damage. Everything else in the vault is unaffected and can be used and exported "
                + "as usual; for the damaged items, a backup copy of the vault's folder is the only way back.", 12.5, Kit.Dim, false, true), 12);
        }

        // Data of a record that cannot be read counts among the leftovers, since no readable record points at it,
        // so nothing is removed while any record is unreadable (Vault.RemoveLeftovers refuses then too).
        int leftovers = r.LeftoverBlobs + r.LeftoverTemp;
        // Only "record" damage blocks removal; damaged or missing file contents do not.
        bool unreadable = r.Damage.Any(d => d.Kind == "record");
        if (leftovers > 0)
        {
            // Starts empty and is added after the button, so it later shows the removal result or
            // the read-only reason; while a record is unreadable it stays empty, because the
            // paragraph above already explains why nothing is removed.
            var note = Kit.T("", 12.5, Kit.Dim, false, true);
            Add(Kit.T(Fmt.Count(leftovers, "unused piece") + (leftovers == 1 ? " is" : " are") + " in the vault's folder: data that "
                + "no item points at, or a temporary file from a write that did not finish. Such pieces are left when an operation is "
                + "interrupted or a file could not be deleted, and take up space without being part of the vault."
                + (unreadable ? " Nothing is removed while an item's record cannot be read, because that item's data may be among them." : ""),
                12.5, Kit.Dim, false, true), 16);
            if (!unreadable && App.CanWrite(s))
            {
                Button remove = null!;
                // `remove` is declared first so the click handler can disable its own button once
                // RemoveLeftovers returns, which keeps a second click from running the removal
                // again.
                remove = Kit.Btn("Remove the unused pieces", () => { RemoveLeftovers(s, note); remove.IsEnabled = false; }, ghost: true);
                Add(Kit.Line2(remove), 10);
            }
            else if (!unreadable) note.Text = "Removing them is not available in read-only mode.";
            Add(note, 6);
        }

        if (r.Orphans > 0)
        {
            bool one = r.Orphans == 1;
            Add(Kit.T(Fmt.Count(r.Orphans, "item") + (one ? " has lost its folder" : " have lost their folder")
                + ", because the folder's record is missing or damaged. " + (one ? "It is" : "They are")
                + " shown under “Recovered items” at the top of the vault; move " + (one ? "it back where it belongs." : "them back where they belong."),
                12.5, Kit.Dim, false, true), 16);
        }

        AddButton("Close", Close, primary: true);
    }

    private static string[] IssueRow(CheckIssue d)
    {
        // An issue with an empty name gets a fixed label: any kind starting with "header" (both
        // "header" and "header-copy") is shown as the vault's header, and every other kind as an
        // unreadable name.
        string what = d.Name.Length > 0 ? d.Name : d.Kind.StartsWith("header") ? "(the vault's header)" : "(name unreadable)";
        // An unknown kind falls through and is shown as its raw string.
        string detail = d.Kind switch
        {
            "record" => "Its record is damaged or was altered: name and place cannot be read",
            "data" => "Its contents are damaged or were altered",
            "data-missing" => "Its contents are missing from the vault folder",
            "data-unreadable" => "Its contents could not be read from the disk",
            "header" => "strongbox.vault is damaged; the copy beside it is being used",
            "header-copy" => "strongbox.vault.bak is damaged; the main header is fine",
            _ => d.Kind,
        };
        return new[] { what, detail };
    }

    /// <summary>
    /// The row index is ignored: the item column uses Kit.Fg and the detail column is dimmed.
    /// </summary>
    private static Brush CellBrush(int row, int column)
    {
        return column == 0 ? Kit.Fg : Kit.Dim;
    }

    private static void RemoveLeftovers(Session s, TextBlock note)
    {
        // A VaultException, such as a refusal to remove anything, shows its message in the note
        // instead of a count.
        try { note.Text = Fmt.Count(s.Vault.RemoveLeftovers(true), "unused piece") + " removed."; }
        catch (VaultException e) { note.Text = e.Message; }
    }
}
