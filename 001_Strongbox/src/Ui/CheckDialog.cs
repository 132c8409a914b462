using System.Windows.Controls;
using System.Windows.Media;
using Strongbox.Core;

namespace Strongbox.Ui;

/// <summary>Lists what a vault check found, one row per damaged or missing item, and removes unused pieces left in the vault's folder.</summary>
public sealed class CheckDialog : Dialog
{
    private static string[] IssueRow(CheckIssue d)
    {
        // An item with no name is labelled as the header for header kinds, otherwise as
        // unreadable.
        string what = d.Name.Length > 0 ? d.Name : d.Kind.StartsWith("header") ? "(the vault's header)" : "(name unreadable)";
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
        // Column 0 is the name and column 1 the detail; CellBrush colours them to match.
        return new[] { what, detail };
    }

    private static Brush CellBrush(int row, int column)
    {
        return column == 0 ? Kit.Fg : Kit.Dim;
    }

    private static void RemoveLeftovers(Session s, TextBlock note)
    {
        // The count goes to the note; a VaultException's message replaces it.
        try { note.Text = Fmt.Count(s.Vault.RemoveLeftovers(true), "unused piece") + " removed."; }
        catch (VaultException e) { note.Text = e.Message; }
    }
}
