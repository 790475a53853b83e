namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Shared script-run segmentation for Chinese analyzers.
///
/// Codepoint ranges:
///   Han               U+4E00-U+9FFF (CJK Unified Ideographs)
///                     U+3400-U+4DBF (CJK Extension A)
///                     U+F900-U+FAFF (CJK Compatibility Ideographs)
///   Bopomofo          U+3100-U+312F (Bopomofo) + U+31A0-U+31BF (Bopomofo Extended)
///   Fullwidth Latin   U+FF21-U+FF3A / U+FF41-U+FF5A
///   Fullwidth Digits  U+FF10-U+FF19
///   Punctuation       U+3000-U+303F + the remaining U+FF00-U+FF65
///
/// The segmenter groups consecutive codepoints by script and returns runs.
/// Consumers that want per-Han codepoints split Han runs themselves.
/// </summary>
public static class ChineseScriptSegmenter
{
    public readonly record struct ScriptRun(int Start, int End, ChineseScript Script);

    /// <summary>
    /// Classify a UTF-16 code unit into a script run.
    /// </summary>
    public static ChineseScript ScriptOf(char c)
    {
        // U+3000 is checked first, so the ideographic space counts as Space even though it lies
        // inside the punctuation range 3000–303F tested below.
        if (c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\f' || c == '\v' || c == '\u3000')
            return ChineseScript.Space;

        if (c >= '\u4E00' && c <= '\u9FFF')
            return ChineseScript.Han;

        if (c >= '\u3400' && c <= '\u4DBF')
            return ChineseScript.Han;

        if (c >= '\uF900' && c <= '\uFAFF')
            return ChineseScript.Han;

        if (c >= '\u3100' && c <= '\u312F')
            return ChineseScript.Bopomofo;

        if (c >= '\u31A0' && c <= '\u31BF')
            return ChineseScript.Bopomofo;

        // Fullwidth letters and digits are tested before the broad FF00 punctuation ranges. The
        // punctuation ranges below skip FF10–FF19, FF21–FF3A and FF41–FF5A, so the order does not
        // matter for them.
        if (c >= 'a' && c <= 'z')
            return ChineseScript.Latin;

        if (c >= 'A' && c <= 'Z')
            return ChineseScript.Latin;

        if (c >= '\uFF21' && c <= '\uFF3A')
            return ChineseScript.Latin;

        if (c >= '\uFF41' && c <= '\uFF5A')
            return ChineseScript.Latin;

        if (c >= '0' && c <= '9')
            return ChineseScript.Digit;

        if (c >= '\uFF10' && c <= '\uFF19')
            return ChineseScript.Digit;

        if (c >= '\u3000' && c <= '\u303F')
            return ChineseScript.Punctuation;

        if (c >= '\uFF00' && c <= '\uFF0F')
            return ChineseScript.Punctuation;

        if (c >= '\uFF1A' && c <= '\uFF20')
            return ChineseScript.Punctuation;

        if (c >= '\uFF3B' && c <= '\uFF40')
            return ChineseScript.Punctuation;

        if (c >= '\uFF5B' && c <= '\uFF65')
            return ChineseScript.Punctuation;

        // ASCII and common CJK punctuation not covered by the ranges above.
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
            case '《':
            case '》':
            case '「':
            case '」':
            case '【':
            case '】':
            case '（':
            case '）':
                return ChineseScript.Punctuation;
        }

        return ChineseScript.Other;
    }

    /// <summary>
    /// Split text into consecutive same-script runs.
    /// </summary>
    public static System.Collections.Generic.List<ScriptRun> Segment(string text)
    {
        // The capacity text.Length / 3 is only a size hint. An empty or null input returns an
        // empty list.
        var runs = new System.Collections.Generic.List<ScriptRun>((text?.Length ?? 0) / 3);
        if (string.IsNullOrEmpty(text))
            return runs;

        var start = 0;
        // Runs are half-open [Start, End), placed next to each other, and together cover the whole
        // text. One run always exists for non-empty text.
        var current = ScriptOf(text[0]);
        for (var i = 1; i < text.Length; i++)
        {
            var s = ScriptOf(text[i]);
            if (s != current)
            {
                runs.Add(new ScriptRun(start, i, current));
                start = i;
                current = s;
            }
        }
        // This adds the final run, which the loop never closes because it only emits a run when
        // the script changes.
        runs.Add(new ScriptRun(start, text.Length, current));
        return runs;
    }

    /// <summary>
    /// True when <paramref name="s"/> represents a word rather than
    /// punctuation, whitespace, or unknown codepoints.
    /// </summary>
    public static bool IsWordScript(ChineseScript s) =>
        s == ChineseScript.Han || s == ChineseScript.Latin || s == ChineseScript.Digit || s == ChineseScript.Bopomofo;
}
