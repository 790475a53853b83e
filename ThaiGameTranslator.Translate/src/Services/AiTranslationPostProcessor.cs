using System.Text.RegularExpressions;

namespace ThaiGameTranslator.Translate.Services;

/// <summary>
/// Post-processes AI-generated translation text: strips surrounding quotes,
/// normalizes whitespace, flags common model commentary / explanation patterns that would
/// damage in-game UI, and checks placeholder integrity.
/// </summary>
public sealed class AiTranslationPostProcessor
{
    /// <summary>
    /// The alternatives are, in order: braces of 1–64 characters, positional printf (%1$s), plain
    /// printf including %%, tags of up to 128 characters, bracket tags such as [item:123], and the
    /// literal two-character escapes \n, \t and \r.
    /// </summary>
    private static readonly Regex PlaceholderRx = new(
        @"\{[^{}\r\n]{1,64}\}|%\d+\$[sdifx]|%[sdifx%]|<\/?[A-Za-z][^<>\r\n]{0,128}>|\[[A-Za-z][\w:.\-]{1,30}\]|\\[ntr]",
        RegexOptions.Compiled);

    /// <summary>
    /// Only spaces and tabs are collapsed here. Newlines are kept, so multi-line text keeps its
    /// line breaks.
    /// </summary>
    private static readonly Regex MultiSpaceRx = new(@"[ \t]+", RegexOptions.Compiled);

    /// <summary>
    /// Markers the model uses when it's explaining itself rather than translating.
    /// Output that starts with one of these and is predominantly English is rejected so the
    /// game UI never shows "Actually, in many systems ..." style meta text.
    /// </summary>
    private static readonly string[] ModelExplanationPrefixes =
    {
        "Actually,", "Actually ", "In many systems", "Let's ", "Let me ",
        "I cannot", "I can't", "I'm sorry", "Here is the translation", "Here's the translation",
        "Translation:", "Note:", "Note that", "This is a typo", "It appears that",
        "Sure, ", "Of course,", "Certainly,", "Okay,", "Sure!",
    };

    public Result Process(string sourceText, string? aiTranslation)
    {
        var warnings = new List<string>();
        var t = aiTranslation ?? string.Empty;

        // Quotes are stripped before normalizing, so a quoted reply with inner padding ends up
        // trimmed on both counts.
        var stripped = StripSurroundingQuotes(t);
        var quotesStripped = !string.Equals(stripped, t, StringComparison.Ordinal);

        var normalized = NormalizeWhitespace(stripped);

        // Expected placeholders come from the raw source text and are de-duplicated before the
        // check. A placeholder used twice in the source therefore passes even when the reply keeps
        // only one copy.
        var expected = ExtractPlaceholders(sourceText);
        // Ordinal comparison means a change in case, such as {playername}, counts as dropped.
        var actual = new HashSet<string>(ExtractPlaceholders(normalized), StringComparer.Ordinal);
        var missing = new List<string>();
        foreach (var p in expected.Distinct(StringComparer.Ordinal))
        {
            if (!actual.Contains(p))
            {
                missing.Add(p);
                warnings.Add("placeholder dropped: " + p);
            }
        }

        var looksLikeExplanation = LooksLikeEnglishExplanation(normalized);
        if (looksLikeExplanation)
        {
            warnings.Add("translation rejected: model_explanation");
        }

        // Dropped placeholders and explanation text both make the result invalid. Quote stripping
        // only sets a flag.
        var valid = missing.Count == 0 && !looksLikeExplanation;
        return new Result(normalized, valid, warnings, quotesStripped, missing,
            LooksLikeModelExplanation: looksLikeExplanation);
    }

    /// <summary>
    /// Detect the model replying with explanatory English instead of a Thai translation.
    /// We use a combination of:
    /// 1. Prefix match on known meta-openers ("Actually,", "Let me", "I cannot").
    /// 2. Predominantly-English content (no Thai characters AND at least 6 ASCII letters).
    /// </summary>
    public static bool LooksLikeEnglishExplanation(string? text)
    {
        // An empty or null reply is never treated as an explanation, but it still fails if the
        // source had placeholders.
        if (string.IsNullOrEmpty(text)) return false;
        var trimmed = text.TrimStart();
        if (trimmed.Length == 0) return false;

        var hasPrefix = false;
        foreach (var prefix in ModelExplanationPrefixes)
        {
            if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                hasPrefix = true;
                break;
            }
        }
        // Without a known opener the reply passes, however much English it contains.
        if (!hasPrefix) return false;

        // Double-check: if there is Thai content, the prefix is likely a fragment
        // of a legitimate translation (e.g. "I cannot" in a story line). Only treat as a
        // disqualifying explanation when the text is predominantly ASCII-alphabetic.
        var thaiCount = 0;
        var alphaCount = 0;
        foreach (var c in trimmed)
        {
            // The loop stops at the first character in the Thai block (U+0E00–U+0E7F). Any Thai at
            // all clears the reply.
            if (c >= '\u0e00' && c <= '\u0e7f') { thaiCount++; break; }
            if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) alphaCount++;
        }
        if (thaiCount > 0) return false;
        // Example: "Sure!" has only 4 letters and is not flagged. "Sure, hello there" has 14 and
        // is flagged.
        return alphaCount >= 6; // at least 6 ASCII letters -> predominantly English
    }

    public static IReadOnlyList<string> ExtractPlaceholders(string? text)
    {
        if (string.IsNullOrEmpty(text)) return Array.Empty<string>();
        var matches = PlaceholderRx.Matches(text);
        if (matches.Count == 0) return Array.Empty<string>();
        var list = new List<string>(matches.Count);
        foreach (Match m in matches) list.Add(m.Value);
        return list;
    }

    public static string StripSurroundingQuotes(string? text)
    {
        // Null or empty input is returned unchanged, so null passes straight through despite the
        // string return type.
        if (string.IsNullOrEmpty(text)) return text!;
        var trimmed = text.Trim();
        // A one-character trimmed string is returned untrimmed as the original text.
        if (trimmed.Length < 2) return text;

        var first = trimmed[0];
        var last = trimmed[^1];
        // Only matching pairs count: ASCII double or single quotes, curly double or single quotes,
        // and the two CJK corner-bracket pairs. Mismatched ends are left alone.
        var matches = (first == '"' && last == '"')
            || (first == '\'' && last == '\'')
            || (first == '\u201c' && last == '\u201d')
            || (first == '\u2018' && last == '\u2019')
            || (first == '\u300c' && last == '\u300d')
            || (first == '\u300e' && last == '\u300f');

        if (!matches) return text;
        // Only one layer is removed. Surrounding whitespace is gone, but any whitespace just
        // inside the quotes remains until NormalizeWhitespace runs.
        return trimmed.Substring(1, trimmed.Length - 2);
    }

    public static string NormalizeWhitespace(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text!;
        // CRLF is replaced before lone CR, so "\r\n" becomes a single "\n" rather than two.
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        normalized = MultiSpaceRx.Replace(normalized, " ");
        return normalized;
    }

    public sealed record Result(
        string Text,
        bool IsValid,
        IReadOnlyList<string> Warnings,
        bool QuotesStripped,
        IReadOnlyList<string> MissingPlaceholders,
        bool LooksLikeModelExplanation = false);
}
