namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Pure heuristic Japanese script segmenter. Splits a text on script
/// boundaries — no dictionary, no morphology, no statistics. Returns one
/// <see cref="ScriptRun"/> per homogeneous run of characters of the same
/// script, so downstream token contracts can land cleanly while the
/// parts of speech remain untagged.
///
/// Where it doesn't help. It does NOT classify a run's part of speech
/// (noun vs particle vs verb), and it does NOT know which runs are
/// person names. Downstream consumers should treat the
/// <c>Quality="fallback"</c> hint accordingly — see
/// <see cref="TextAnalysisResult.Quality"/>.
/// </summary>
public static class JapaneseScriptSegmenter
{
    /// <summary>One segmented run of homogeneous script (Start inclusive,
    /// End exclusive).</summary>
    /// <param name="Start">Inclusive start offset of this run.</param>
    /// <param name="End">Exclusive end offset of this run.</param>
    /// <param name="Script">Script of every character inside this run.</param>
    public readonly record struct ScriptRun(int Start, int End, JapaneseScript Script);

    /// <summary>Classify a single code point into its Japanese script bucket.</summary>
    public static JapaneseScript ScriptOf(char c)
    {
        // ASCII whitespace and the ideographic space.
        if (c == ' ' || c == '\t' || c == '\r' || c == '\n'
            || c == '\f' || c == '\v' || c == 0x3000)
        {
            // Ideographic space U+3000 is caught here, before the CJK punctuation block that also
            // contains it.
            return JapaneseScript.Space;
        }

        // Hiragana: U+3040..U+309F.
        if (c >= '\u3040' && c <= '\u309F')
        {
            return JapaneseScript.Hiragana;
        }

        // Katakana: U+30A0..U+30FF, plus the Katakana Phonetic Extensions
        // at U+31F0..U+31FF and the half-width Katakana block at
        // U+FF65..U+FF9F.
        if (c >= '\u30A0' && c <= '\u30FF')
        {
            return JapaneseScript.Katakana;
        }

        if (c >= '\u31F0' && c <= '\u31FF')
        {
            return JapaneseScript.Katakana;
        }

        // U+FF65 falls in both this range and the later punctuation range; this check runs first,
        // so it counts as Katakana.
        if (c >= '\uFF65' && c <= '\uFF9F')
        {
            return JapaneseScript.Katakana;
        }

        // Kanji: CJK Unified Ideographs (4E00..9FFF) + Extension A
        // (3400..4DBF) + Compatibility Ideographs (F900..FAFF).
        if (c >= '\u4E00' && c <= '\u9FFF')
        {
            return JapaneseScript.Kanji;
        }

        if (c >= '\u3400' && c <= '\u4DBF')
        {
            return JapaneseScript.Kanji;
        }

        if (c >= '\uF900' && c <= '\uFAFF')
        {
            return JapaneseScript.Kanji;
        }

        // Latin letters: ASCII + fullwidth forms.
        if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
        {
            return JapaneseScript.Latin;
        }

        if (c >= '\uFF21' && c <= '\uFF3A' || c >= '\uFF41' && c <= '\uFF5A')
        {
            return JapaneseScript.Latin;
        }

        // Digits — ASCII + fullwidth forms.
        if ((c >= '0' && c <= '9') || (c >= '\uFF10' && c <= '\uFF19'))
        {
            return JapaneseScript.Digit;
        }

        // Punctuation: CJK symbols + fullwidth + common ASCII forms. The
        // categorisation is only used to decide where to extract word
        // tokens, so only the delimiters that matter are enumerated.
        if (c >= '\u3000' && c <= '\u303F')
        {
            return JapaneseScript.Punctuation;
        }

        if (c >= '\uFF00' && c <= '\uFF0F' || c >= '\uFF1A' && c <= '\uFF20')
        {
            return JapaneseScript.Punctuation;
        }

        if (c >= '\uFF3B' && c <= '\uFF40')
        {
            return JapaneseScript.Punctuation;
        }

        if (c >= '\uFF5B' && c <= '\uFF65')
        {
            return JapaneseScript.Punctuation;
        }

        // Characters not listed here, and not in the ranges above, fall through to Other, which is
        // also a non-word script.
        switch (c)
        {
            case '!':
            case '"':
            case '\'':
            case '(':
            case ')':
            case ',':
            case '-':
            case '.':
            case ':':
            case ';':
            case '?':
            case '[':
            case ']':
            case '{':
            case '}':
            case '—':
            case '…':
            case '、':
            case '。':
            case '「':
            case '」':
                return JapaneseScript.Punctuation;
        }

        return JapaneseScript.Other;
    }

    /// <summary>
    /// Segment <paramref name="text"/> into <see cref="ScriptRun"/> values in
    /// a single linear pass. Adjacent characters of the same
    /// <see cref="JapaneseScript"/> merge into one run, which is the right
    /// granularity for downstream match-by-prefix walks.
    /// </summary>
    public static List<ScriptRun> Segment(string text)
    {
        // The capacity is only a size guess; null text is allowed and returns an empty list.
        var result = new List<ScriptRun>((text?.Length ?? 0) / 3);

        if (string.IsNullOrEmpty(text))
        {
            return result;
        }

        var start = 0;
        var current = ScriptOf(text[0]);

        for (var i = 1; i < text.Length; i++)
        {
            var next = ScriptOf(text[i]);
            if (next != current)
            {
                // Runs are contiguous and cover the whole text, so each run's End equals the next
                // run's Start.
                result.Add(new ScriptRun(start, i, current));
                start = i;
                current = next;
            }
        }

        result.Add(new ScriptRun(start, text.Length, current));

        return result;
    }

    /// <summary>Returns true if the script reads as a "word" (vs punctuation / whitespace).</summary>
    public static bool IsWordScript(JapaneseScript s) => s switch
    {
        JapaneseScript.Hiragana or JapaneseScript.Katakana
            or JapaneseScript.Kanji or JapaneseScript.Latin or JapaneseScript.Digit => true,
        _ => false
    };
}
