using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Strongbox.Core;

namespace Strongbox.Ui;

/// <summary>"Change password", and, when only strengthening, "Make this vault stronger": the password is kept and the vault's
/// Argon2 settings are raised to what this PC manages in about half a second. On save the vault takes the new settings at once;
/// an old copy of the vault's folder still opens with the password that was in use when it was made.</summary>
public sealed class ChangePasswordDialog : Dialog
{
    /// <summary>
    /// byRecovery without strengthenOnly is the recovery-key path: the current-password row is left
    /// out and the new-password field gets focus.
    /// </summary>
    public ChangePasswordDialog(Session s, bool byRecovery, bool strengthenOnly, Window owner) : base(titleWords(byRecovery, strengthenOnly), owner)
    {
        this.Width = byRecovery && !strengthenOnly ? 470 : 420;
        Note((byRecovery && !strengthenOnly ? "Recovery key accepted. " : "") + (strengthenOnly
            ? "Raise the vault's Argon2 settings (about half a second of work, instead of the preset's quick setting). The password is not changed."
            : "The key-derivation settings stay as they are."));
        var current = PasswordBoxCtrl();
        if (!(byRecovery && !strengthenOnly)) Row("Current password", current);           // when a key was accepted, the current password is not asked
        var fields = new PasswordFields();
        Row(strengthenOnly ? "Password to use" : "New password", fields.First);
        Row(strengthenOnly ? "Again" : "New password, again", fields.Second);
        // Assigned at the end of the constructor once Okay has built the button; the handler only
        // reads it on a click, which comes after that.
        Button ok = null!;
        Okay(async () =>
        {
            ok.IsEnabled = false;
            try
            {
                using var old = Secrets.From(current.SecurePassword);
                string problem = "";
                // When strengthening, the current password is reused as a separate copy, since old
                // and fresh are each disposed when the block ends.
                using var fresh = strengthenOnly ? old.Clone() : fields.Take(out problem);
                if (fresh is null) { Say(problem, true); return; }
                Say("Checking…");
                // Verification runs off the UI thread; every early return still re-enables OK
                // through the finally block.
                if (!(byRecovery && !strengthenOnly) && !await Task.Run(() => s.Vault.VerifyPassword(old))) { Say("That is not the vault's current password.", true); return; }
                var before = s.Vault.Kdf;
                var target = before;
                // Stronger settings are measured on this PC; otherwise a saved measurement is reused.
                if (strengthenOnly || App.S.Calibrated is null)
                {
                    Say("Measuring this PC…");
                    var m = await Task.Run(() => Crypto.Calibrate(500));
                    App.S.CalibratedMemoryKib = m.MemoryKib;                                   // saved so later changes can reuse it
                    App.S.CalibratedPasses = m.Passes;
                    App.S.Save();
                }
                var k = App.S.Calibrated;
                // Settings are only ever raised, field by field. Example: before 65536 KiB and 3
                // passes, measured 262144 KiB and 2 passes, gives 262144 KiB and 3 passes.
                if (k is not null && target.WeakerThan(k)) target = new KdfParams(Math.Max(target.MemoryKib, k.MemoryKib), Math.Max(target.Passes, k.Passes), 1);
                // Applied after the measurement, so a slow PC never leaves the vault below the
                // floor.
                if (!target.AtLeastFloor) target = new KdfParams(Math.Max(target.MemoryKib, KdfParams.Floor.MemoryKib), Math.Max(target.Passes, KdfParams.Floor.Passes), 1);
                // Equal only if neither the measurement nor the floor raised anything.
                if (strengthenOnly && target == before) { Say("These settings are already as strong as this PC can do in about half a second. Nothing was changed."); return; }
                await Task.Run(() => s.Vault.ChangePassword(fresh, target));
                Hello.Disarm(s.Ref);
                Log.Write(strengthenOnly ? "Argon2 settings raised to " + target.Describe + "." : "A vault's password was changed.");
                // Both password boxes are emptied before the dialog closes.
                current.Clear(); fields.Clear();
                Close();
                Tell(Owner, strengthenOnly ? "Settings strengthened" : "Password changed", strengthenOnly
                    ? "The vault now uses " + target.Describe + "."
                    : "The new password is in effect now. The old one no longer opens this vault (an old copy of the vault's folder, if someone has one, still opens with the old password).");
            }
            catch (VaultException e) { Say(e.Message, true); }
            catch (IOException) { Say("The vault's folder could not be written. Is the drive connected?", true); }
            finally { ok.IsEnabled = true; }
        });
        // Relies on Okay placing the OK button next-to-last in the panel; if the panel's layout
        // changes, this cast picks the wrong child.
        ok = (Button)((StackPanel)((Border)Content).Child).Children[Kids() - 2]!;
        Loaded += (_, _) => { if (byRecovery && !strengthenOnly) fields.First.Focus(); else current.Focus(); };
    }

    private static string titleWords(bool byRecovery, bool strengthenOnly)
    {
        if (strengthenOnly) return "Make this vault stronger";
        return byRecovery ? "Set a new password" : "Change password";
    }

    // Number of rows in the dialog's panel.
    private int Kids() => ((StackPanel)((Border)Content).Child).Children.Count;
}
