using System;

namespace ThaiGameTranslator.Ocr.Services;

/// <summary>
/// v1.3.3 — manga short-phrase classifier.
///
/// Decides whether a text fragment is a SHORT EXCLAMATIVE PHRASE (multiple
/// individually-known words joined by spaces) rather than a gibberish blob. Must
/// return false for:
///   â [Purple Man]........ダメ........・
///   9 誌 ・*£ ままはやられ て す 了 る 了
///   A＝ W 図   A P J °
///   Toilet sub-symbol 20: "Man" ™ %% 1 89
///
/// Decision rule:
///   1. Split on whitespace; require 1-4 tokens.
///   2. Reject if any token has 2+ unexpected lowercase→uppercase glyph transitions
///      inside it (LimFe Uite / OCRがまは पिकात style artifacts).
///   3. Strip leading/trailing punctuation from each candidate token before lookup.
///   4. Accept ONLY if every alphabetic token is present in the known-manga corpus.
///   5. Otherwise reject.
///
/// Static, deterministic, no I/O, reflection-free so it works under Native AOT.
/// </summary>
public static class MangaShortPhraseClassifier
{
    /// <summary>Minimum and maximum tokens for a single short-phrase candidate.</summary>
    public const int MinTokens = 1;
    public const int MaxTokens = 4;

    /// <summary>
    /// Minimum total length is via token count alone — there's no length floor on a
    /// known-word phrase. The classifier rejects long blobs via the gibberish detector
    /// before calling here; we still cap MaxTotalLength for paranoia.
    /// </summary>
    public const int MaxTotalLength = 40;

    public sealed record Result(bool Accept, string Reason);

    /// <summary>
    /// Dictionary probe. Caller supplies a delegate so the classifier can stay
    /// reflection-free / dependency-free and unit-testable with a stub list.
    /// </summary>
    public static Result Classify(string? text, Func<string, bool> isInDictionary)
    {
        // Null, empty and whitespace-only input are all rejected before splitting.
        if (string.IsNullOrWhiteSpace(text))
        {
            return new Result(false, "empty");
        }

        var trimmed = text.Trim();
        // The length cap applies to the trimmed text, so surrounding spaces do not count toward
        // the 40 characters.
        if (trimmed.Length > MaxTotalLength)
        {
            return new Result(false, "too_long_for_short_phrase");
        }

        // Only space and tab separate tokens; other whitespace such as a newline or an ideographic
        // space stays inside a token.
        var tokens = trimmed.Split(
            new[] { ' ', '\t' },
            StringSplitOptions.RemoveEmptyEntries);

        if (tokens.Length < MinTokens || tokens.Length > MaxTokens)
        {
            return new Result(false, $"token_count_{tokens.Length}_out_of_band");
        }

        // Reject if any token has 2+ unexpected lowercase→uppercase transitions
        // inside. Those are OCR-fusion artifacts — LimFe-Uite / गिकार·겨해 style.
        foreach (var t in tokens)
        {
            // Runs on the raw token before punctuation stripping, e.g. "aBcD" has two transitions
            // and rejects the whole phrase.
            if (CountLowerToUpperTransitions(t) >= 2)
            {
                return new Result(false, "mixed_case_alternation:" + t);
            }
        }

        // Only tokens that still contain a letter after stripping are counted; symbol and digit
        // tokens neither help nor hurt.
        int checkedAlpha = 0, knownAlpha = 0;
        foreach (var tok in tokens)
        {
            var core = StripBoundaryPunct(tok);
            if (string.IsNullOrEmpty(core))
            {
                continue;
            }
            // Skip pure-symbol tokens — symbols (・・・, ｡, 20, etc.) are neutral
            // padding and do NOT make a phrase a "short phrase" by themselves,
            // but they also don't disqualify it.
            if (!ContainsLetter(core))
            {
                continue;
            }
            checkedAlpha++;
            // The dictionary probe receives the stripped core with its original case; any case
            // folding is up to the delegate.
            if (isInDictionary(core))
            {
                knownAlpha++;
            }
        }

        // A phrase of only symbols or digits, such as "・・・ 20", ends here even though every
        // counted token trivially matched.
        if (checkedAlpha == 0)
        {
            return new Result(false, "no_alpha_tokens");
        }

        if (knownAlpha == checkedAlpha)
        {
            return new Result(true, $"all_known_short_phrase ({checkedAlpha} tokens)");
        }

        // The reason reports unknown over checked, e.g. "unknown_tokens=1/3" when one of three
        // letter tokens was not found.
        return new Result(false, $"unknown_tokens={checkedAlpha - knownAlpha}/{checkedAlpha}");
    }

    /// <summary>
    /// Count transitions from a lowercase letter immediately followed by an uppercase
    /// letter INSIDE a token. Normal Latin proper nouns have at most one such
    /// transition. 2+ transitions strongly suggests OCR fusion
    /// like "LimFe-Uite" or "शidinो".
    /// </summary>
    private static int CountLowerToUpperTransitions(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return 0;
        }

        int count = 0;
        for (int i = 1; i < token.Length; i++)
        {
            if (char.IsLower(token[i - 1]) && char.IsUpper(token[i]))
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Trims only the characters listed in IsBoundaryPunct; inner punctuation such as a hyphen or
    /// an apostrophe mid-word is kept.
    /// </summary>
    private static string StripBoundaryPunct(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return token;
        }

        int start = 0, end = token.Length;
        while (start < end && IsBoundaryPunct(token[start]))
        {
            start++;
        }
        while (end > start && IsBoundaryPunct(token[end - 1]))
        {
            end--;
        }
        // Returns the same instance when nothing was stripped; an all-punctuation token becomes
        // empty and is skipped by the caller.
        return start == 0 && end == token.Length ? token : token.Substring(start, end - start);
    }

    private static bool IsBoundaryPunct(char c) => c switch
    {
        '!' or '?' or '.' or ',' or ';' or ':' or '"' or '\'' or '‘' or '’' or '“' or '”'
            or '(' or ')' or '[' or ']' or '{' or '}' => true,
        _ => false,
    };

    private static bool ContainsLetter(string s)
    {
        foreach (var c in s)
        {
            if (char.IsLetter(c))
            {
                return true;
            }
        }
        return false;
    }
}
