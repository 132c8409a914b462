/*
 * Makes and opens .strongbox files. Send is available only with a full licence. It asks for a new
 * password and a place to save, reuses or calibrates the key-derivation settings, then encrypts
 * the chosen file or folder on a worker thread while showing progress. ReceiveAsync also works in
 * read-only mode. It checks that the file looks like one, asks for its password and a parent
 * folder, and decrypts into a new subfolder whose name does not clash with anything there. The two
 * share _busy, so only one runs at a time, and each Secret password is disposed when its method
 * ends.
 */
using Strongbox;
using Strongbox.Core;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Strongbox.Ui;

/// <summary>
/// Encrypted single files for sending, and opening the ones that arrive.
///
/// A .strongbox file is a vault with one document inside and no folder, so the name of what is in
/// it cannot be read, and it is checked as a whole, so damage or a changed byte is detected rather
/// than decrypted into the wrong answer. It uses exactly the same encryption as a vault; it is a
/// presentation difference, not a weaker one.
/// </summary>
public sealed class SendPage : PageBase
{
    /// <summary>
    /// Together with _folder, enabled only under a full licence; Shown re-applies this each time
    /// the page appears.
    /// </summary>
    readonly Button _file;
    readonly Button _folder;
    readonly TextBlock _sendNote = Kit.T("", 12.5, Kit.Dim, wrap: true);
    readonly TextBlock _openNote = Kit.T("", 12.5, Kit.Dim, wrap: true);
    /// <summary>
    /// Shown only when the licence is not full, explaining why the two send buttons are dimmed.
    /// </summary>
    readonly TextBlock _readOnly = Kit.T("Making .strongbox files needs a licence (read-only mode). Opening one you have received works.",
        12.5, Kit.Watch, wrap: true);
    bool _busy;

    public override string Title => "Send a file";

    public SendPage()
    {
        _file = Kit.Btn("Choose a file…", async () =>
        {
            var dialog = new OpenFileDialog { Title = "File to encrypt for sending", CheckFileExists = true };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true) await Send(dialog.FileName);
        });
        _folder = Kit.Btn("Choose a folder…", async () =>
        {
            var dialog = new OpenFolderDialog { Title = "Folder to encrypt for sending" };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true) await Send(dialog.FolderName);
        }, true);
        var open = Kit.Btn("Open a .strongbox file…", async () =>
        {
            // Works in read-only mode too.
            var dialog = new OpenFileDialog
            {
                Title = "Open a .strongbox file",
                Filter = "Strongbox files (*.strongbox)|*.strongbox|All files (*.*)|*.*",
                CheckFileExists = true,
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true) await ReceiveAsync(dialog.FileName);
        });

        Content = Kit.Stack(14,
            Kit.Titled("Encrypt a file to send", Kit.Stack(12,
                Kit.T("Turns one file, or a folder with everything in it, into a single password-protected file ending in .strongbox, with the same encryption as a vault. Send it by email or carry it on a USB stick; the names and contents inside cannot be read without the password. The original is left where it is.",
                    13, Kit.Dim, wrap: true),
                Kit.Line2(_file, _folder),
                _readOnly,
                _sendNote,
                Kit.T("Tell the other person the password some other way than the one the file travels by (not in the same email). They need Strongbox to open it; opening works even without a licence.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Open a file you have received", Kit.Stack(12,
                Kit.T("Asks for the password and extracts what is inside into a folder you choose. If the file was damaged or altered on the way, that is detected and nothing from the damaged part is written.",
                    13, Kit.Dim, wrap: true),
                Kit.Line2(open),
                _openNote)));
    }

    public override void Shown()
    {
        // Disabled buttons are also dimmed to 0.45 opacity so read-only mode is visible at a
        // glance.
        var licensed = Licensing.Full;
        _file.IsEnabled = _folder.IsEnabled = licensed;
        _file.Opacity = _folder.Opacity = licensed ? 1 : 0.45;
        _readOnly.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
    }

    async System.Threading.Tasks.Task Send(string source)
    {
        // Full is checked again here because the buttons only reflect the licence state at the
        // last Shown.
        if (_busy || !Licensing.Full) return;

        var window = Window.GetWindow(this);
        var ask = new NewPasswordDialog("Password for the .strongbox file",
            "Whoever receives the file needs this password to open it. It protects the file on its way, so it should be as hard to guess as a vault's.");
        ask.Ask(window);

        // The using disposes the Secret at the end of the method, including the early returns; a
        // null password means the dialog was cancelled.
        using var password = ask.Password;
        if (password is null) return;

        var save = new SaveFileDialog
        {
            Title = "Save the .strongbox file as",
            FileName = "Encrypted " + DateTime.Now.ToString("yyyy-MM-dd") + ".strongbox",
            Filter = "Strongbox files (*.strongbox)|*.strongbox",
            DefaultExt = ".strongbox",
        };
        // Cancelling the save dialog returns before _busy is set, so nothing needs resetting.
        if (save.ShowDialog(window) != true) return;

        // Deriving the key is deliberately expensive, so it gets the same treatment as creating a
        // vault.
        _busy = true;
        try
        {
            Kit.Say(_sendNote, "Encrypting…");
            // Existing calibrated settings are reused; otherwise Crypto.Calibrate runs on a worker
            // thread. The chosen memory and passes are then written to settings and saved.
            var kdf = App.S.Calibrated ?? await System.Threading.Tasks.Task.Run(() => Crypto.Calibrate(500));
            App.S.CalibratedMemoryKib = kdf.MemoryKib;
            App.S.CalibratedPasses = kdf.Passes;
            App.S.Save();

            // The total size is computed off the UI thread because a folder may be large; it is
            // only used in the progress text.
            var total = await System.Threading.Tasks.Task.Run(() => Ops.SizeOf(new[] { source }));
            long done = 0;
            // Each report is an increment that is added to the running total: reports of 1 MB and
            // then 2 MB show 3 MB done. The handler runs on the UI thread, where this Progress was
            // created.
            var progress = new Progress<long>(n =>
            {
                done += n;
                _sendNote.Text = "Encrypting… " + Fmt.Size(done) + " of " + Fmt.Size(total);
            });
            // The path is read into a local before the worker thread starts, so the dialog is not
            // touched from that thread.
            var dest = save.FileName;
            await System.Threading.Tasks.Task.Run(() => SingleFile.Encrypt(source, dest, password, kdf, progress));

            // The size reported is that of the written file, read back from disk.
            Kit.Say(_sendNote,
                "Done: " + Fmt.Size(new FileInfo(dest).Length) + " written. The name of what is inside does not show; only the name you gave the .strongbox file does.");
            Log.Write("A .strongbox file was made.");
        }
        catch (VaultException e) { Kit.Say(_sendNote, e.Message, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Kit.Say(_sendNote, "A file could not be read, or the .strongbox file could not be written there.", true);
        }
        finally { _busy = false; }
    }

    /// <summary>Called from the window when a file is double clicked in Explorer.</summary>
    public async void Receive(string file) => await ReceiveAsync(file);

    /// <summary>
    /// The signature check, password prompt and folder choice all run before _busy is set, so
    /// cancelling any of them leaves nothing to reset.
    /// </summary>
    async System.Threading.Tasks.Task ReceiveAsync(string file)
    {
        if (_busy) return;

        var window = Window.GetWindow(this);
        // A file that fails this check is turned away before any password is asked for.
        if (!SingleFile.Looks(file))
        {
            Kit.Say(_openNote, "That is not a Strongbox file.", true);
            return;
        }

        var ask = new OnePasswordDialog("Password for this file");
        ask.Ask(window);
        using var password = ask.Password;
        if (password is null) return;

        // Each file gets a new folder of its own, named after it, so what comes out of it cannot
        // land on top of anything already there.
        var folder = new OpenFolderDialog { Title = "Extract into this folder" };
        if (folder.ShowDialog(window) != true) return;

        var name = Path.GetFileNameWithoutExtension(file);
        var dest = Path.Combine(folder.FolderName, name);
        // For "report.strongbox" the folder is "report"; if that exists as a folder or a file,
        // "report (2)", then "report (3)", until a free name is found.
        for (var number = 2; Directory.Exists(dest) || File.Exists(dest); number++)
            dest = Path.Combine(folder.FolderName, name + " (" + number + ")");

        _busy = true;
        try
        {
            Kit.Say(_openNote, "Checking the password and decrypting…");
            var result = await System.Threading.Tasks.Task.Run(() => SingleFile.Decrypt(file, dest, password));
            // Skipped counts entries that the decryption refused to write; that sentence is added
            // only when there is at least one.
            Kit.Say(_openNote,
                $"Extracted {Fmt.Count(result.Files, "file")} ({Fmt.Size(result.Bytes)}) into a new folder there."
                + (result.Skipped > 0 ? " " + Fmt.Count(result.Skipped, "entry") + " that tried to write outside that folder, or was not an ordinary file, was refused." : "")
                + " These are ordinary, unencrypted files now.");
            Log.Write($"A .strongbox file was opened: {result.Files} files, {result.Skipped} entries refused.");
        }
        catch (WrongSecretException e) { Kit.Say(_openNote, e.Message, true); }
        catch (VaultDamagedException e)
        {
            // Damage gets extra advice to ask for the file again, on top of the exception's own
            // message.
            Kit.Say(_openNote, e.Message + " The file was damaged or altered; ask for it to be sent again.", true);
        }
        catch (VaultException e) { Kit.Say(_openNote, e.Message, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Kit.Say(_openNote, "The file could not be read, or that folder could not be written.", true);
        }
        finally { _busy = false; }
    }
}

/// <summary>Asks for a new password twice; the bytes never leave a Secret.</summary>
public sealed class NewPasswordDialog : Dialog
{
    /// <summary>
    /// Stays null until Use succeeds; closing with Cancel leaves it null, which callers treat as
    /// cancelled.
    /// </summary>
    public Secret? Password { get; private set; }

    public NewPasswordDialog(string title, string text) : base(title, 620)
    {
        var fields = new PasswordFields("Password");

        void Use()
        {
            // Take returns null, with a reason in problem, when the entries cannot be used; the
            // dialog then stays open showing that reason.
            Password = fields.Take(out var problem);
            if (Password is null) { Say(problem, true); return; }
            // The fields are cleared once the Secret has been taken, before the dialog closes.
            fields.Clear();
            Close();
        }

        Add(Kit.T(text, 13, Kit.Dim, wrap: true), 12);
        Add(fields, 14);
        AddButton("Cancel", Close, primary: true);
        AddButton("Use this password", Use);
        // Enter in the second field submits, just as the button does.
        fields.Second.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Use(); };
        Loaded += (_, _) => fields.First.Focus();
    }
}
