/*
 * Builds a fixed help page: titled sections of explanatory text, plus bullet lists whose items
 * come from the string arrays in Texts. The page keeps no state, and everything is built once in
 * the constructor. Layout comes from the Kit helpers, and each bullet row comes from
 * WelcomeDialog.Bullet.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace Strongbox.Ui;

/// <summary>
/// Read-only page. It overrides only Title and fills Content, so nothing needs refreshing when it
/// is shown again.
/// </summary>
public sealed class HelpPage : PageBase
{
    /// <summary>
    /// The page host takes its heading from this override.
    /// </summary>
    public override string Title => "Help and limits";

    /// <summary>
    /// The sections appear in the order they are passed to the outer Kit.Stack. Reordering the
    /// arguments reorders the page.
    /// </summary>
    public HelpPage()
    {
        // Turns an array of strings into a vertical panel of bullet rows. The dot brush colours
        // every bullet in that list. Kit.Good is used for what is protected and Kit.Watch for
        // limits and traces. It is a static local function, so it captures nothing from the
        // constructor. An empty array yields an empty panel.
        static StackPanel List(string[] items, Brush dot)
        {
            var box = new StackPanel();
            foreach (var item in items)
            {
                var row = WelcomeDialog.Bullet(item, dot);
                // Every row, including the last, gets a 6-unit bottom margin so the bullets do not
                // touch. The leading number passed to Kit.Stack only affects the rows' neighbours
                // and does not replace this margin.
                row.Margin = new System.Windows.Thickness(0, 0, 0, 6);
                box.Children.Add(row);
            }
            // The panel is a plain UI element and is nested directly as one child of a section.
            return box;
        }
        // Assigned once. The three Texts arrays and Texts.Crypto supply the long lists, and the
        // remaining prose is inline.
        Content = Kit.Stack(14,
            Kit.Titled("What Strongbox protects against", Kit.Stack(10,
                Kit.T("Strongbox protects files at rest: while the vault is locked, its folder is unreadable to anyone without the password or the recovery key. That covers:", 13, Kit.Dim, false, true),
                List(Texts.Protects, Kit.Good))),
            Kit.Titled("What it does not protect against", List(Texts.DoesNotProtect, Kit.Watch)),
            Kit.Titled("Files open in another program", Kit.Stack(10,
                Kit.T("To open a file in its usual program, Strongbox decrypts it into a private temporary folder, watches it, encrypts it back into the vault when you save, and removes the temporary copy when you put the file away or the vault locks. Strongbox controls that copy. It does not control what the other program does, which may leave traces outside the vault:", 13, Kit.Dim, false, true),
                List(Texts.Traces, Kit.Watch),
                Kit.T("The preview inside Strongbox (text, pictures and PDF) shows the file from memory and writes no decrypted copy to the disk at all. It is the safer way to look at something.", 13, Kit.Fg, false, true),
                Kit.T("If Strongbox is killed or the PC loses power while a file is open outside, the temporary copy is still on the disk until Strongbox next starts, when removing it is the first thing it does. Changes saved in the other program before that moment are already in the vault; changes made after it are lost with the copy.", 12.5, Kit.Dim, false, true))),
            Kit.Titled("No recovery", Kit.Stack(10,
                Kit.T("There is no back door, no master password and no recovery by anyone: not by the makers of Strongbox, not by a support desk, not by any tool. If the password is forgotten and there is no recovery key, the files in this vault are gone for good.", 13, Kit.Fg, false, true),
                Kit.T("A recovery key is a long random key that opens this vault without the password. It is shown once, now. Write it down or print it and keep it away from this PC. Anyone who holds it can open the vault, so treat it like the files themselves. It is optional: without one, a forgotten password means the files are gone.", 12.5, Kit.Dim, false, true))),
            Kit.Titled("Adding files, and their originals", Kit.T("Removing an original overwrites it and deletes it, after checking that the vault's copy is identical. That is still not a guarantee. On an SSD the drive itself may keep the old data where no program can overwrite it. Backups, File History, restore points (shadow copies), a cloud-synced folder's version history and its recycle bin may each still hold a copy, as may the program the file was made in. The safest habit is to create sensitive files inside a vault in the first place.", 13, Kit.Dim, false, true)),
            Kit.Titled("Back up the vault", Kit.T("A vault is a folder of files. Copy the whole folder to back it up; the copy is as unreadable as the original. A damaged or deleted vault file cannot be repaired, and Check vault (in a vault's Security and tools) can only tell you about it. A vault in a cloud-synced folder is synced one small file at a time; if two PCs change the same file at once, the sync program keeps one and Strongbox ignores the other.", 13, Kit.Dim, false, true)),
            Kit.Titled("When the trial ends", Kit.T("Strongbox is free to try for 14 days. After that, without a licence, it is read-only: every vault still unlocks with its password or recovery key, and you can browse, preview, open files to view, export anything or everything, check a vault, and open a .strongbox file you were sent. Adding and changing files, saving edits back, new vaults, .strongbox files, password changes and quick unlock need a licence. This does not depend on the internet or on any server: your files are never held back.", 13, Kit.Dim, false, true)),
            Kit.Titled("How it is encrypted", Kit.Stack(10,
                Kit.T(Texts.Crypto, 12.5, Kit.Dim, false, true),
                Kit.T("Strongbox uses standard, published algorithms from Windows' own cryptography and from libsodium, and invents none. It has been tested extensively by its maker, but it has not had an independent security audit. Until it has, treat it as careful engineering rather than a certified product.", 12.5, Kit.Fg, false, true))));
    }
}
