// Stand-in for the newer zxcvbn-core API that Strongbox calls (Zxcvbn.Core.EvaluatePassword with
// GuessesLog10 and Feedback). That version cannot be had here, so this hands the work to the older
// zxcvbn-core 1.1.17 (Zxcvbn.Zxcvbn.MatchPassword) and words its feedback from the matches it finds.
using Zxcvbn.Matcher;

namespace Zxcvbn;

/// <summary>Password strength, estimated by zxcvbn-core 1.1.17.</summary>
public static class Core
{
    /// <summary>
    /// Feedback is given only below 10^8 guesses, where zxcvbn's score is 2 or less; a stronger
    /// password gets none, as in zxcvbn.
    /// </summary>
    const double FeedbackBelowLog10 = 8;

    public static Evaluation EvaluatePassword(string password)
    {
        var result = global::Zxcvbn.Zxcvbn.MatchPassword(password);
        // Entropy is in bits, so guesses = 2^entropy and log10(guesses) = entropy × log10(2).
        var log10 = result.Entropy * Math.Log10(2);
        var feedback = log10 < FeedbackBelowLog10 ? Advise(result.MatchSequence) : new Feedback("", []);
        return new Evaluation(log10, feedback);
    }

    /// <summary>Words a warning and a suggestion for the longest pattern found, as zxcvbn does.</summary>
    static Feedback Advise(IEnumerable<Match> matches)
    {
        var worst = matches.Where(m => m.Pattern != "bruteforce")
            .OrderByDescending(m => m.Token?.Length ?? 0)
            .FirstOrDefault();
        return worst switch
        {
            null => new Feedback("", ["Add another word or two. Uncommon words are better."]),
            L33tDictionaryMatch => new Feedback(DictionaryWarning((DictionaryMatch)worst),
                ["Predictable substitutions like '@' instead of 'a' don't help very much."]),
            DictionaryMatch d => new Feedback(DictionaryWarning(d),
                ["Add another word or two. Uncommon words are better."]),
            SpatialMatch s => new Feedback(
                s.Turns == 1 ? "Straight rows of keys are easy to guess." : "Short keyboard patterns are easy to guess.",
                ["Use a longer keyboard pattern with more turns."]),
            RepeatMatch => new Feedback("Repeats like \"aaa\" are easy to guess.",
                ["Avoid repeated words and characters."]),
            SequenceMatch => new Feedback("Sequences like abc or 6543 are easy to guess.",
                ["Avoid sequences."]),
            DateMatch => new Feedback("Dates are often easy to guess.",
                ["Avoid dates and years that are associated with you."]),
            { Pattern: "year" } => new Feedback("Recent years are easy to guess.",
                ["Avoid recent years, and years that are associated with you."]),
            _ => new Feedback("", ["Add another word or two. Uncommon words are better."]),
        };
    }

    static string DictionaryWarning(DictionaryMatch d) => d.DictionaryName switch
    {
        "passwords" => d.Rank <= 100 ? "This is a top-100 common password." : "This is a very common password.",
        "english" => "A word by itself is easy to guess.",
        "female_names" or "male_names" or "surnames" => "Names and surnames by themselves are easy to guess.",
        _ => "",
    };
}

/// <summary>How many guesses a password would take, and what would make it better.</summary>
public sealed record Evaluation(double GuessesLog10, Feedback Feedback);

/// <summary>A warning (empty when there is none) and suggestions (possibly none).</summary>
public sealed record Feedback(string Warning, IReadOnlyList<string> Suggestions);
