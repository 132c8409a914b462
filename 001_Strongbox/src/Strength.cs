using System.Linq;
using System.Runtime.InteropServices;
using System.Security;

namespace Strongbox;

/// <summary>How strong a password is, and the honest numbers behind that.</summary>
public static class Strength
{
    /// <summary>How fast an attacker can guess, in guesses a second.</summary>
    /// <remarks>
    /// The number only enters as a division, so changing it moves the time estimates and nothing else.
    /// </remarks>
    public const double AttackerGuessesPerSecond = 10_000;

    /// <summary>Score below which we simply refuse, rather than suggest a stronger one.</summary>
    public const double RefuseBelowLog10 = 8.0;

    /// <summary>The estimate for a secret, behind a label, a time-to-guess, and what would do better.</summary>
    /// <remarks>
    /// The verdict keeps the number that produced it. The label and the time are both derived from the
    /// log-guesses, so you can recompute them and confirm we are not softening it.
    /// </remarks>
    public sealed record Verdict(
        double Log10Guesses,
        int Level,
        string Label,
        string Time,
        string Advice,
        bool Refused);

    /// <summary>
    /// How strong this secret is.
    /// </summary>
    /// <remarks>
    /// The characters are copied out of the protected buffer only for the evaluation, and the copy is
    /// wiped as soon as the evaluation is done.
    /// </remarks>
    public static Verdict Estimate(SecureString secure)
    {
        // An empty secret is refused outright with zero log-guesses and empty texts, so the
        // evaluator never sees an empty string.
        if (secure.Length == 0)
            return new Verdict(0, 0, "", "", "", Refused: true);

        // The BSTR is zeroed and freed as soon as its characters are copied into a managed string,
        // so only that copy remains to be wiped.
        var ptr = Marshal.SecureStringToBSTR(secure);
        var text = Marshal.PtrToStringBSTR(ptr);
        Marshal.ZeroFreeBSTR(ptr);
        try
        {
            // Only the first 72 characters are evaluated; the rest of a wall of a password gets the
            // suffix added below for its length rather than for its characters.
            var head = text.Length > 72 ? text[..72] : text;
            var result = Zxcvbn.Core.EvaluatePassword(head);
            // Each character past the 72nd adds half an order of magnitude. For example, 80
            // characters add (80 - 72) * 0.5 = 4 to the log-guesses.
            var guesses = result.GuessesLog10 + (text.Length > 72 ? (text.Length - 72) * 0.5 : 0);

            // The boundary at 8 matches RefuseBelowLog10, so everything below it is level 0. For
            // example, 9.3 is level 1, "Weak".
            var level = guesses < 8 ? 0 : guesses < 10 ? 1 : guesses < 12 ? 2 : guesses < 15 ? 3 : 4;
            var label = level switch
            {
                0 => "Too easy to guess",
                1 => "Weak",
                2 => "Fair",
                3 => "Good",
                _ => "Strong",
            };

            // The evaluator's warning takes priority over its suggestions, and only the first
            // suggestion is shown.
            var warning = result.Feedback.Warning;
            var advice = warning is { Length: > 0 }
                ? warning
                : result.Feedback.Suggestions.FirstOrDefault() ?? "";
            // The weakest two levels always get some advice, even when the evaluator had nothing
            // to say.
            if (level <= 1 && advice.Length == 0)
                advice = "Four or more unrelated words, or a longer mix, is much harder to guess.";

            // Refusal is tied to level 0 alone, so moving that first threshold also moves what
            // gets refused.
            return new Verdict(guesses, level, label, Time(guesses), advice, Refused: level == 0);
        }
        finally
        {
            // This runs in finally, so the copy is handed to the wipe even when evaluation throws.
            Core.Secret.Wipe(text);
        }
    }

    static string Time(double log10Guesses)
    {
        // Dividing by 2 models an attacker who finds the secret halfway through the search. For
        // example, a log-guesses of 12 gives 1e12 / 2 / 10,000 = 5e7 seconds, which is about 19
        // months.
        var seconds = System.Math.Pow(10, log10Guesses) / 2 / AttackerGuessesPerSecond;
        return seconds switch
        {
            < 60 => "under a minute",
            < 3_600 => $"about {seconds / 60:0} minutes",
            < 172_800 => $"about {seconds / 3_600:0} hours",
            < 5_184_000 => $"about {seconds / 86_400:0} days",
            < 63_072_000 => $"about {seconds / 86_400 / 30:0} months",
            var y when y / 86_400 / 365 < 1_000 => $"about {y / 86_400 / 365:0} years",
            var y when y / 86_400 / 365 < 1_000_000 => $"about {y / 86_400 / 365 / 1_000:0} thousand years",
            var y when y / 86_400 / 365 < 1_000_000_000 => $"about {y / 86_400 / 365 / 1_000_000:0} million years",
            _ => "longer than a billion years",
        };
    }
}
