namespace Strongbox.Ui;

/// <summary>
/// The fixed texts on what Strongbox protects and how, shown on the Help page and when a file is first opened
/// outside the vault. Each one states what the program and its core do; if that changes, the text changes with it.
/// </summary>
public static class Texts
{
    /// <summary>What a program given a decrypted copy may leave behind outside the vault.</summary>
    public static readonly string[] Traces =
    [
        "Lists of recent files: the program's own, and Windows' Recent items and jump lists, may keep the file's name and the temporary folder it was opened from.",
        "Autosave, backup and recovery copies, which programs such as word processors keep in folders of their own and do not always remove.",
        "Caches and libraries: picture, video and music programs often keep thumbnails, previews or a catalogue of what they have opened.",
        "Copies made from inside the program: \"Save as\" into another folder, an email attachment, or the program's own cloud sync. Those are ordinary, unencrypted files that Strongbox knows nothing about.",
        "Printing, and copying to the clipboard (and to Windows' clipboard history, if that is on).",
    ];

    /// <summary>What a locked vault keeps safe.</summary>
    public static readonly string[] Protects =
    [
        "A lost or stolen laptop, external drive or USB stick with a vault on it.",
        "Copies of the vault's folder in backups, in a cloud-synced folder or anywhere else: whoever holds them sees only encrypted pieces.",
        "Names, folders and contents: each file's name, the folder it is in, its dates and what is in it are all encrypted.",
        "Tampering: a stored file or record that was altered, swapped with another or cut short fails its integrity check and is reported; it is never decrypted into something else.",
        "Guessing the password: every guess has to go through Argon2id, which is slow and needs a lot of memory on purpose, and passwords that are too easy to guess are refused when they are set.",
        "Someone at the PC while you are away: vaults lock when Windows locks, when the PC sleeps, when the user signs out or is switched, when Strongbox's window is closed, and after the idle time set in Settings. Locking overwrites the keys in memory.",
    ];

    /// <summary>What it cannot protect against.</summary>
    public static readonly string[] DoesNotProtect =
    [
        "Anyone who knows or can guess the password, or who holds the recovery key.",
        "Malware, or another person, on this PC while a vault is unlocked: they can read what you can, and a key logger can catch the password as it is typed.",
        "Decrypted copies outside the vault: files open in another program, files you export, and the originals of files you added, until they are removed.",
        "What shows from outside: that the folder is a Strongbox vault, roughly how many files and folders it holds, their approximate sizes, when it changed, and whether it has a recovery key.",
        "Changes by someone who can write to the vault's folder: items deleted from it, or older versions of them put back, are not reported as damage; only pieces that were altered or broken are.",
        "Loss of the vault itself: if its folder is deleted or damaged, Strongbox can tell you what is damaged but cannot repair it. Keep a backup copy of the folder.",
        "A copy of the vault made before a password change: it still opens with the old password.",
    ];

    /// <summary>How a vault is encrypted, in one paragraph.</summary>
    public const string Crypto =
        "Each vault has its own random 256-bit key, and the password never encrypts a file directly. The password goes "
        + "through Argon2id (version 1.3, with a random salt; its memory and passes are measured on the PC that makes the "
        + "vault, and are never below 64 MiB and 3 passes), and the result unlocks the vault's key, which is kept in "
        + "strongbox.vault wrapped with AES-256-GCM. A recovery key is 256 random bits and unlocks the vault's key the same "
        + "way, through HKDF-SHA-256. Every file has a random 256-bit key of its own; its contents are padded and encrypted "
        + "with AES-256-GCM in 64 KiB chunks, each with its own integrity tag and a nonce that numbers the chunk and marks "
        + "the last one, so chunks cannot be changed, reordered or cut off without it being detected. A file's name, "
        + "folder, dates, size and key are kept in a record of its own, padded to a multiple of 256 bytes and encrypted "
        + "with AES-256-GCM under a key derived from the vault's key with HKDF-SHA-256. Each record and each file's data is "
        + "bound to its own id and to the vault, so pieces cannot be swapped between items or vaults. Random numbers come "
        + "from Windows' cryptographic random number generator.";
}
