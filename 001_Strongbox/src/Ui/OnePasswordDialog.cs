/*
 * Asks for a single password and exposes it as a Secret. The property stays null if the user
 * cancels or closes the dialog without confirming.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Strongbox.Core;

namespace Strongbox.Ui;

/// <summary>Asks for one password.</summary>
public sealed class OnePasswordDialog : Dialog
{
    /// <summary>
    /// Set only by Open after a non-empty entry, so a null value means nothing was accepted.
    /// </summary>
    public Secret? Password { get; private set; }
    public OnePasswordDialog(string title) : base(title, 480)
    {
        var (border, pw) = Bits.Secret(380);
        AutomationProperties.SetAutomationId(pw, "FilePassword");
        Add(Kit.Field("Password", border), 12);
        AddButton("Cancel", Close, cancel: true);
        void Open()
        {
            // An empty box shows an error and keeps the dialog open.
            if (pw.SecurePassword.Length == 0) { Say("Type the password.", true); return; }
            Password = Secrets.From(pw.SecurePassword);
            // Cleared after copying, so the typed text no longer sits in the control once the
            // dialog closes.
            pw.Clear();
            Close();
        }
        AddButton("Open", Open);
        // Enter follows the same checks as the Open button.
        pw.KeyDown += (_, e) => { if (e.Key == Key.Enter) Open(); };
        Loaded += (_, _) => pw.Focus();
    }
}
