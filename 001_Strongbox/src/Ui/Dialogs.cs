using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using Strongbox.Core;

namespace Strongbox.Ui;

/// <summary>
/// A recovery key. It is shown on one screen only; once this dialog closes the only place it
/// exists is wherever the user kept it. The dialog therefore will not close until they confirm.
/// </summary>
public sealed class RecoveryKeyDialog : Dialog
{
    public RecoveryKeyDialog(string vaultName, string key) : base("Recovery key", 660)
    {
        Add(Kit.T("A recovery key is a long random key that opens this vault without the password. It is shown once, now. " +
            "Write it down or print it and keep it away from this PC. Anyone who holds it can open the vault, so treat it like the " +
            "files themselves. It is optional: without one, a forgotten password means the files are gone.", 13, Kit.Dim), 12);

        // Read-only rather than a TextBlock so the user can still select and copy part of the key
        // by hand.
        var text = new TextBox
        {
            // Formatted for the reader; Crypto.ParseRecovery takes it back either way.
            Text = key[..35] + "\n" + key[36..],
            IsReadOnly = true,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 19,
            TextAlignment = TextAlignment.Center,
            Padding = new(8, 12, 8, 12),
            TextWrapping = TextWrapping.NoWrap,
            AcceptsReturn = true
        };
        AutomationProperties.SetAutomationId(text, "RecoveryKeyText");
        Add(text, 16);

        var done = Kit.Check("I have written it down or printed it. I know it will not be shown again.");
        AutomationProperties.SetAutomationId(done, "RecoveryKeyDone");

        var copied = Kit.T("", 12, Kit.Dim);
        var copy = Kit.Btn("Copy", () =>
        {
            try
            {
                // The full unformatted key is copied, not the two-line display text.
                Clipboard.SetText(key);
                copied.Text = "Copied. Paste it where you will keep it, then copy something else: the clipboard " +
                              "(and Windows' clipboard history, if that is on) now holds it.";
            }
            catch (Exception)
            {
                copied.Text = "The clipboard is busy; try again.";
            }
        }, ghost: true);
        var print = Kit.Btn("Print…", () => Print(vaultName, key), ghost: true);
        Add(Kit.Line2(copy, print), 12);
        Add(copied, 6);
        Add(Kit.T("Letters and digits only; no letter O, I, L or U is used, so nothing can be misread. Hyphens and capitals do not " +
            "matter when typing it back.", 12, Kit.Faint), 12);
        Add(done, 16);

        AddButton("Done", () =>
        {
            // Same message as the Closing handler, so both ways out read alike.
            if (done.IsChecked == true) Close(); else Say("Tick the box first: this key cannot be shown again.", true);
        }, ghost: false);

        Closing += (_, e) =>
        {
            // The Done button and the window's close box both end up here, so the tick is enforced
            // on every path out. Dev.Quiet lets it close unticked.
            if (done.IsChecked != true && !Dev.Quiet) { e.Cancel = true; Say("Tick the box first: this key cannot be shown again.", true); }
        };
        // Handled in PreviewKeyDown, which runs before any handler that would act on Escape.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) e.Handled = true; };   // a stray Escape must not close this and lose the key
    }

    private static void Print(string vaultName, string key)
    {
        var pd = new System.Windows.Controls.PrintDialog();
        // Cancelling the print dialog prints nothing and leaves the recovery dialog open.
        if (pd.ShowDialog() != true) return;
        var doc = new FlowDocument
        {
            PagePadding = new(72),
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            ColumnWidth = 9999,
            PageWidth = pd.PrintableAreaWidth,
            PageHeight = pd.PrintableAreaHeight
        };
        doc.Blocks.Add(new Paragraph(new Run("Strongbox recovery key")) { FontSize = 24, FontWeight = System.Windows.FontWeights.SemiBold });
        doc.Blocks.Add(new Paragraph(new Run($"Vault: {vaultName}        Printed: {DateTime.Now:d MMMM yyyy}")) { FontSize = 13 });
        // Same split as the on-screen text, so the printed and displayed keys look the same.
        doc.Blocks.Add(new Paragraph(new Run(key[..35] + "\n" + key[36..]))
            { FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 20, Margin = new(0, 24, 0, 24) });
        doc.Blocks.Add(new Paragraph(new Run("This key opens the vault without its password. Anyone who holds this page can " +
            "open the vault. Keep it somewhere safe, away from the PC. To use it: on the vault's unlock screen choose " +
            "\"Use the recovery key\" and type it in (hyphens and capitals do not matter).")) { FontSize = 12 });
        pd.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator, "Strongbox recovery key");
    }
}

/// <summary>Asks for a recovery key rather than the password. Returns the key text.</summary>
public sealed class RecoveryEntryDialog : Dialog
{
    public string? Key { get; private set; }

    public RecoveryEntryDialog() : base("Unlock with the recovery key", 600)
    {
        var box = new TextBox
        {
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 15,
            CharacterCasing = CharacterCasing.Upper,
            AcceptsReturn = false,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 60
        };
        AutomationProperties.SetAutomationId(box, "RecoveryKeyEntry");
        Add(Kit.Field("Recovery key", box, "55 letters and digits in eleven groups. Hyphens, spaces and capitals do not matter."), 12);

        void Unlock()
        {
            // The parsed result is disposed as soon as validity is known; only the typed text is
            // kept in Key.
            using var parsed = Crypto.ParseRecovery(box.Text);
            if (parsed is null) { Say("That is not a complete recovery key. Check it for a missing or mistyped character.", true); return; }
            // Key holds the raw text as typed, with any hyphens and spaces, not a normalised form.
            // It stays null when the dialog is cancelled.
            Key = box.Text;
            Close();
        }

        AddButton("Cancel", Close, ghost: true);
        AddButton("Unlock", Unlock, ghost: false);

        // AcceptsReturn is false, so Return reaches KeyDown and submits; an invalid key only shows
        // the message.
        box.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Return) Unlock(); };
        Loaded += (_, _) => box.Focus();
    }
}

/// <summary>
/// What to do about the original files after files were protected. Says plainly that deleting the
/// original is not a guaranteed erasure, so the user is not relying on a false sense of safety.
/// Backups, shadow copies and cloud-synced recycle bins all hold the old data.
/// </summary>
public sealed class OriginalsDialog : Dialog
{
    private bool _remove;

    private OriginalsDialog(int count) : base("What about the originals?", 640)
    {
        Add(Kit.T($"{Fmt.Count(count, "file")} {(count == 1 ? "is" : "are")} now in the vault, encrypted. The {(count == 1 ? "original is" : "originals are")} still where {(count == 1 ? "it was" : "they were")}, unencrypted.", 13.5, Kit.Fg), 12);
        Add(Kit.T("Removing an original overwrites it and deletes it, after checking that the vault's copy is identical. " +
            "That is still not a guarantee. On an SSD the drive itself may keep the old data where no program can overwrite " +
            "it. Backups, File History, restore points (shadow copies), a cloud-synced folder's version history and its " +
            "recycle bin may each still hold a copy, as may the program the file was made in. The safest habit is to create " +
            "sensitive files inside a vault in the first place.", 13, Kit.Dim), 12);

        // Leaving is the default and gets focus, so Enter or closing the window never removes the
        // originals.
        var leave = AddButton("Leave the originals", Close, ghost: false);
        AddButton("Remove the originals", () => { _remove = true; Close(); }, ghost: true);
        Loaded += (_, _) => leave.Focus();
    }

    /// <summary>Asks, and says whether to remove. <c>false</c> when shut without choosing.</summary>
    public static bool AskRemove(System.Windows.Window owner, int count)
    {
        // Dev.Quiet skips the question and answers "leave", the non-destructive choice.
        if (Dev.Quiet) return false;
        var d = new OriginalsDialog(count);
        d.Ask(owner);
        // Stays false unless "Remove the originals" was pressed.
        return d._remove;
    }
}

/// <summary>
/// Opening a file out in its own program copies it out of the vault to a private temporary folder
/// and cannot say what that program then does with the copy. Choices: preview instead, open
/// anyway, or not at all.
/// </summary>
public sealed class TracesDialog : Dialog
{
    /// <summary>"preview", "open" or "" (declined / closed).</summary>
    public string Choice { get; private set; } = "";

    public TracesDialog(bool canPreview, bool viewOnly) : base("Opening a file outside the vault", 660)
    {
        Add(Kit.T("To open a file in its usual program, Strongbox decrypts it into a private temporary folder, watches it, " +
            "encrypts it back into the vault when you save, and removes the temporary copy when you put the file away or the " +
            "vault locks. Strongbox controls that copy. It does not control what the other program does, which may leave traces " +
            "outside the vault:", 13, Kit.Dim), 12);
        foreach (var t in Texts.Traces)
            Add(WelcomeDialog.Bullet(t, Kit.Watch), 4);
        Add(Kit.T("The preview inside Strongbox (text, pictures and PDF) shows the file from memory and writes no decrypted " +
            "copy to the disk at all. It is the safer way to look at something.", 13, Kit.Fg), 14);
        if (viewOnly) Add(Kit.T("Strongbox is in read-only mode: the file opens to view, and changes made to it are not saved " +
            "into the vault.", 13, Kit.Watch), 12);
        Add(Kit.T("This is shown once each time Strongbox runs.", 12, Kit.Faint), 12);

        AddButton("Cancel", Close, ghost: true);
        // The preview choice is offered only when canPreview is set, so "preview" is never
        // returned otherwise.
        if (canPreview) AddButton("Preview instead", () => { Choice = "preview"; Close(); }, ghost: true);
        AddButton("Open in its program", () => { Choice = "open"; Close(); }, ghost: false);
    }
}
