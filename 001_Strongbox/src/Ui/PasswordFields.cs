using System.Windows;
using System.Windows.Controls;
using Strongbox.Core;

namespace Strongbox.Ui;

/// <summary>
/// A new password, typed twice. Take hands it over as a <see cref="Secret"/> only when it is not empty, both
/// entries match, and <see cref="Strength"/> does not refuse it; with a label, how hard it is to guess shows under
/// the first box while it is typed.
/// </summary>
public sealed class PasswordFields : UserControl
{
    public PasswordBox First { get; }
    public PasswordBox Second { get; }

    readonly TextBlock _label = Kit.T("", 12.5, null, true, false);
    readonly TextBlock _time = Kit.T("", 12, Kit.Dim, false, true);
    readonly TextBlock _advice = Kit.T("", 12, Kit.Dim, false, true);

    /// <summary>Only the two boxes, for a dialog that puts them in rows of its own.</summary>
    public PasswordFields()
    {
        First = new PasswordBox();
        Second = new PasswordBox();
    }

    /// <summary>The two boxes under <paramref name="label"/> and "label, again", with the strength between them.</summary>
    public PasswordFields(string label)
    {
        var (firstBox, first) = Bits.Secret(380);
        var (secondBox, second) = Bits.Secret(380);
        First = first;
        Second = second;
        var strength = Kit.Stack(2, _label, _time, _advice);
        strength.Visibility = Visibility.Collapsed;
        Content = Kit.Stack(10, Kit.Field(label, firstBox), strength, Kit.Field(label + ", again", secondBox));

        First.PasswordChanged += (_, _) =>
        {
            using var typed = First.SecurePassword;
            strength.Visibility = typed.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (typed.Length == 0) return;
            var v = Strength.Estimate(typed);
            _label.Text = v.Label;
            _label.Foreground = v.Level == 0 ? Kit.Bad : v.Level <= 2 ? Kit.Watch : Kit.Good;
            // The attacker's speed is part of the sentence, so the time can be checked rather than taken on trust.
            _time.Text = $"Time to guess it at {Strength.AttackerGuessesPerSecond:N0} guesses a second: {v.Time}.";
            _advice.Text = v.Advice;
            _advice.Visibility = v.Advice.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        };
    }

    /// <summary>The password, or null with the reason in <paramref name="problem"/>. The caller owns the Secret.</summary>
    public Secret? Take(out string problem)
    {
        using var first = First.SecurePassword;
        using var second = Second.SecurePassword;
        problem = "";
        if (first.Length == 0) { problem = "Type a password."; return null; }
        var v = Strength.Estimate(first);
        if (v.Refused)
        {
            problem = ($"That password is too easy to guess: it could be found in {v.Time}. " + v.Advice).TrimEnd();
            return null;
        }
        // Compared as the bytes that would be derived from, so no plain copy of either entry is made.
        var password = Secrets.From(first);
        using var again = Secrets.From(second);
        if (password.Span.SequenceEqual(again.Span)) return password;
        password.Dispose();
        problem = "The two passwords are not the same.";
        return null;
    }

    public void Clear()
    {
        First.Clear();
        Second.Clear();
    }
}
