using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Strongbox.Core;

namespace Strongbox.Ui;

/// <summary>
/// Makes a new vault: its name, the place where its new, empty folder goes, and its password. The vault is added
/// to the list and left unlocked.
/// </summary>
public sealed class CreateVaultDialog : Dialog
{
    /// <summary>The new vault; null when the dialog was closed without making one.</summary>
    public VaultRef? Created { get; private set; }

    bool _busy;

    public CreateVaultDialog() : base("New vault", 620)
    {
        var name = new TextBox { Width = 380, HorizontalAlignment = HorizontalAlignment.Left, FontSize = 13.5, Padding = new Thickness(4, 3, 4, 3) };
        var place = new TextBox { Width = 380, FontSize = 13.5, Padding = new Thickness(4, 3, 4, 3), Text = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) };
        var choose = Kit.Btn("Choose…", () =>
        {
            var d = new OpenFolderDialog { Title = "Where to put the new vault's folder" };
            if (Directory.Exists(place.Text)) d.InitialDirectory = place.Text;
            if (d.ShowDialog(this) == true) place.Text = d.FolderName;
        }, ghost: true);
        var where = Kit.T("", 12, Kit.Faint, false, true);
        void ShowWhere() => where.Text = name.Text.Trim().Length == 0 ? ""
            : "The vault will be the new folder " + Path.Combine(place.Text.Trim(), name.Text.Trim());
        name.TextChanged += (_, _) => ShowWhere();
        place.TextChanged += (_, _) => ShowWhere();
        var fields = new PasswordFields("Password");

        Add(Kit.T("A vault is a folder of its own, and everything put in it is encrypted. If the password is forgotten and "
            + "there is no recovery key, the files are gone. A recovery key, which opens the vault without the password, can "
            + "be made afterwards in the vault's Security and tools.",
            13, Kit.Dim, false, true), 4);
        Add(Kit.Field("Name", name, "The vault's folder is given this name, and the list shows the vault by it."), 16);
        Add(Kit.Field("Put its folder in", Kit.Line2(place, choose)), 12);
        Add(where, 6);
        Add(fields, 16);

        Button create = null!;
        async Task Create()
        {
            if (_busy) return;
            try
            {
                string folderName = name.Text.Trim(), parent = place.Text.Trim();
                if (Vault.NameProblem(folderName) is { } bad) { Say(bad, true); return; }
                if (!Directory.Exists(parent)) { Say("That place does not exist. Choose a folder to put the vault in.", true); return; }
                var folder = Path.Combine(parent, folderName);
                // Told before the password and the slow key work, rather than by Vault.Create after them.
                if (File.Exists(folder) || Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
                {
                    Say($"There is already something called “{folderName}” there. Choose another name or place.", true);
                    return;
                }
                using var password = fields.Take(out var problem);
                if (password is null) { Say(problem, true); return; }

                _busy = true;
                create.IsEnabled = false;
                // The stored measurement is reused when there is one; a new one is written back, as SendPage does,
                // so later vaults and sends skip it.
                if (App.S.Calibrated is null) Say("Measuring this PC…");
                var kdf = App.S.Calibrated ?? await Task.Run(() => Crypto.Calibrate(500));
                App.S.CalibratedMemoryKib = kdf.MemoryKib;
                App.S.CalibratedPasses = kdf.Passes;
                App.S.Save();
                Say("Making the vault…");
                var s = await App.Create(folder, password, kdf);
                // The new vault's view takes the session, so it lets go of the content when the vault locks.
                App.GetMainWindow().ViewOf(s.Ref).Adopt(s);
                Created = s.Ref;
                fields.Clear();
                _busy = false;
                Close();
            }
            catch (VaultReadOnlyException) { Say("New vaults cannot be made in read-only mode.", true); }
            catch (VaultException e) { Say(e.Message, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Say("The folder could not be made there. Choose a place you can write to.", true);
            }
            finally
            {
                _busy = false;
                create.IsEnabled = true;
            }
        }

        AddButton("Cancel", Close, cancel: true);
        create = AddButton("Create the vault", async () => await Create(), primary: true);
        fields.Second.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Create(); };
        // Closing halfway would leave a vault made but not selected; it takes a few seconds at most.
        Closing += (_, e) => { if (_busy) e.Cancel = true; };
        Loaded += (_, _) => name.Focus();
    }
}
