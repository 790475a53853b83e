/*
 * Flags OCR output as likely gibberish and returns the verdict with a short reason tag. The
 * two-argument Detect checks a chain of tests in order and stops at the first that fires: three or
 * more accented Latin characters; then a single spaceless token of six or more letters; then two
 * or more gibberish-looking tokens; then a weighted vote over six weak signals. Token tests share
 * TokenLooksGibberish, which checks letter patterns against English-like statistics.
 */
using System;
using System.Linq;

namespace ThaiGameTranslator.Ocr.Services;

public sealed record OcrGibberishResult(bool IsGibberish, string Reason);

public sealed class OcrGibberishDetector
{
    private static readonly string[] RareEnglishBigrams = new[]
    {
        "nm", "mn", "wm", "xm", "xn", "qz", "zx", "xq", "mw", "bm", "kf", "kp", "gw", "fk",
    };

    /// <summary>
    /// Runs TextScriptDetector.Analyze first; use the other overload when an analysis is already at
    /// hand.
    /// </summary>
    public OcrGibberishResult Detect(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return new OcrGibberishResult(false, string.Empty);
        }

        return Detect(text, TextScriptDetector.Analyze(text));
    }

    public OcrGibberishResult Detect(string text, ScriptAnalysis script)
    {
        if (string.IsNullOrEmpty(text))
        {
            return new OcrGibberishResult(false, string.Empty);
        }

        if (script.AccentedLatinCount >= 3)
        {
            return new OcrGibberishResult(true, "extended Latin");
        }

        var trimmed = text.Trim();
        // Text with no space is one token; leading and trailing non-letters are cut so
        // "...Xqzvbn!" is judged on "Xqzvbn".
        if (!trimmed.Contains(' '))
        {
            int start = 0, end = trimmed.Length;
            while (start < end && !char.IsLetter(trimmed[start]))
            {
                start++;
            }

            while (end > start && !char.IsLetter(trimmed[end - 1]))
            {
                end--;
            }

            if (end - start >= 6 && TokenLooksGibberish(trimmed.Substring(start, end - start)))
            {
                return new OcrGibberishResult(true, "single gibberish token");
            }
        }

        if (CountGibberishTokens(text) >= 2)
        {
            return new OcrGibberishResult(true, "multiple gibberish tokens");
        }

        // Six independent signals, each worth one hit. At this point CountGibberishTokens can only
        // be 0 or 1, since 2 returned above.
        var hits = 0;
        if (text.IndexOf('"') >= 0 || text.IndexOf('\'') >= 0)
        {
            hits++;
        }

        if (text.IndexOf('=') >= 0)
        {
            hits++;
        }

        if (text.IndexOf('•') >= 0 || text.IndexOf('●') >= 0 || text.IndexOf('·') >= 0)
        {
            hits++;
        }

        if (CountGibberishTokens(text) >= 1)
        {
            hits++;
        }

        if (script.AccentedLatinCount >= 1)
        {
            hits++;
        }

        if (script.ContainsRareSymbol)
        {
            hits++;
        }

        // Three of the six signals are needed; a quote plus an '=' alone gives 2 and passes.
        if (hits >= 3)
        {
            return new OcrGibberishResult(true, $"multi-signal ({hits})");
        }

        return new OcrGibberishResult(false, string.Empty);
    }

    private static int CountGibberishTokens(string text)
    {
        var tokens = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        int count = 0;
        foreach (var t in tokens)
        {
            int start = 0, end = t.Length;
            while (start < end && !char.IsLetter(t[start]))
            {
                start++;
            }

            while (end > start && !char.IsLetter(t[end - 1]))
            {
                end--;
            }

            // The floor here is 4 letters, lower than the 6 used for a lone spaceless token.
            if (end - start >= 4 && TokenLooksGibberish(t.Substring(start, end - start)))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Returns false for text in scripts without letter case (Thai, CJK), since none of its letters
    /// are lowercase and so no interior capital is found.
    /// </summary>
    private static bool TokenLooksGibberish(string t)
    {
        if (t.Length < 4)
        {
            return false;
        }

        // The scan stops at the first letter that is not lowercase, so only characters before it
        // are checked for being letters; any non-letter there makes the token not gibberish.
        bool allLower = true;
        foreach (var c in t)
        {
            if (!char.IsLetter(c))
            {
                return false;
            }

            if (!char.IsLower(c))
            {
                allLower = false;
                break;
            }
        }

        if (!allLower)
        {
            int interiorCaps = CountInteriorCapitals(t);
            // "HELLO" or "Hello" has no lowercase-to-uppercase step and passes; "LimFeUite" has
            // two and is flagged at once.
            if (interiorCaps == 0)
            {
                return false;
            }

            if (interiorCaps >= 2)
            {
                return true;
            }

            // With exactly one interior capital ("McDonald"), the token is lowercased and still
            // goes through the letter-pattern checks below.
            t = t.ToLowerInvariant();
        }

        foreach (var bg in RareEnglishBigrams)
        {
            if (t.Contains(bg, StringComparison.Ordinal))
            {
                return true;
            }
        }

        // Three vowels in a row flag the token; "y" is not counted as a vowel for this run.
        if (HasRunOfChars(t, 3, c => c != 'y' && IsVowel(c)))
        {
            return true;
        }

        // Unlike the run check, this ratio counts 'y' as a vowel: "strngth" has 0/7 (below 0.15);
        // "ayeya" has 5/5 (above 0.75) yet has no run of three.
        if (t.Length >= 5)
        {
            int vowels = 0;
            foreach (var c in t)
            {
                if (IsVowel(c))
                {
                    vowels++;
                }
            }

            var ratio = (double)vowels / t.Length;
            if (ratio < 0.15 || ratio > 0.75)
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsVowel(char c) => c switch
    {
        'a' or 'e' or 'i' or 'o' or 'u' or 'y' => true,
        _ => false,
    };

    private static int CountInteriorCapitals(string t)
    {
        int n = 0;
        for (int i = 1; i < t.Length; i++)
        {
            if (char.IsUpper(t[i]) && char.IsLower(t[i - 1]))
            {
                n++;
            }
        }

        return n;
    }

    /// <summary>
    /// Counts consecutive matches, resetting to zero on any miss, and returns as soon as the run
    /// reaches minRun.
    /// </summary>
    private static bool HasRunOfChars(string s, int minRun, Func<char, bool> predicate)
    {
        int run = 0;
        foreach (var c in s)
        {
            if (predicate(c))
            {
                run++;
                if (run >= minRun)
                {
                    return true;
                }
            }
            else
            {
                run = 0;
            }
        }

        return false;
    }
}
