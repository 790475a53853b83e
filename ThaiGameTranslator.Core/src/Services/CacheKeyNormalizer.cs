using System;
using System.Text;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Builds ordinal-comparable cache keys. Invisible characters are removed, whitespace runs collapse
/// to one space, and for CJK sources spaces between CJK characters are removed.
/// </summary>
public static class CacheKeyNormalizer
{
    public static string Normalize(string? text, string? sourceLang = null)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var s = CollapseWhitespace(StripInvisible(text));

        // This runs after collapsing, so each gap between CJK characters is already a single space
        // and one check of the neighbours removes it. For example, "日本 \t語" becomes "日本語".
        if (IsCjkLanguage(sourceLang))
            s = StripBetweenCjk(s);

        // The trim comes last because the earlier steps can leave one leading or trailing space.
        // Null, empty or all-whitespace input returns an empty string.
        return s.Trim();
    }

    public static bool AreEquivalent(string? a, string? b, string? sourceLang = null)
    {
        // Two null or blank inputs count as equivalent, because both normalize to an empty string.
        return string.Equals(Normalize(a, sourceLang), Normalize(b, sourceLang), StringComparison.Ordinal);
    }

    public static bool IsCjkLanguage(string? lang)
    {
        if (string.IsNullOrEmpty(lang))
            return false;

        // This is a prefix test, so tags such as "zh-TW", "ja-JP" and "ko" qualify, and so does
        // any other tag that starts with those two letters.
        return lang.StartsWith("ja", StringComparison.OrdinalIgnoreCase)
            || lang.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            || lang.StartsWith("ko", StringComparison.OrdinalIgnoreCase);
    }

    private static string StripInvisible(string text)
    {
        bool needs = false;
        foreach (var c in text)
        {
            if (IsInvisible(c)) { needs = true; break; }
        }
        // When there is nothing to strip, the same instance is returned without allocating.
        if (!needs)
            return text;

        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (!IsInvisible(c))
                sb.Append(c);
        }
        return sb.ToString();
    }

    private static bool IsInvisible(char c)
    {
        // BOM, ZWSP/ZWNJ/ZWJ, directional embeddings/overrides and
        // word-joiner. Non-breaking space and RTL/LTR marks are kept.
        return c == '\uFEFF'  // BOM
            || c == '\u200B'  // zero-width space
            || c == '\u200C'  // zero-width non-joiner
            || c == '\u200D'  // zero-width joiner
            || c == '\u202A'  // LTR embedding
            || c == '\u202B'  // RTL embedding
            || c == '\u202C'  // pop directional
            || c == '\u202D'  // LTR override
            || c == '\u202E'  // RTL override
            || c == '\u2060'; // word joiner
    }

    private static string CollapseWhitespace(string text)
    {
        var sb = new StringBuilder(text.Length);
        bool inRun = false;
        foreach (var c in text)
        {
            if (IsCollapsibleWhitespace(c))
            {
                if (!inRun)
                {
                    sb.Append(' ');
                    inRun = true;
                }
            }
            else
            {
                sb.Append(c);
                inRun = false;
            }
        }
        return sb.ToString();
    }

    private static bool IsCollapsibleWhitespace(char c)
    {
        // Spaces, tabs, line breaks, form feeds and vertical tabs collapse
        // to a single space. NBSP (U+00A0) is not treated as collapsible.
        return c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\f' || c == '\v';
    }

    private static string StripBetweenCjk(string text)
    {
        // Strip every plain ASCII space whose immediate neighbors are both
        // CJK characters (kana, kanji, hangul, CJK punctuation, fullwidth
        // forms). Other whitespace is preserved verbatim.
        var sb = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (ch != ' ')
            {
                sb.Append(ch);
                continue;
            }

            // A space at either end has a '\0' neighbour, which is never CJK, so the space is
            // kept.
            var prev = i > 0 ? text[i - 1] : '\0';
            var next = i + 1 < text.Length ? text[i + 1] : '\0';
            if (!IsCjkChar(prev) || !IsCjkChar(next))
                sb.Append(ch);
        }

        return sb.ToString();
    }

    /// <summary>
    /// This works on single UTF-16 code units, so supplementary ideographs stored as surrogate
    /// pairs never count as CJK here.
    /// </summary>
    private static bool IsCjkChar(char c)
    {
        if (c == '\0')
            return false;

        // Hiragana
        if (c >= '\u3040' && c <= '\u309F') return true;
        // Katakana
        if (c >= '\u30A0' && c <= '\u30FF') return true;
        // CJK Unified Ideographs (Hanzi/Kanji/Hanja)
        if (c >= '\u4E00' && c <= '\u9FFF') return true;
        // CJK Extension A
        if (c >= '\u3400' && c <= '\u4DBF') return true;
        // CJK Compatibility Ideographs
        if (c >= '\uF900' && c <= '\uFAFF') return true;
        // Hangul Syllables
        if (c >= '\uAC00' && c <= '\uD7A3') return true;
        // CJK Symbols and Punctuation
        if (c >= '\u3000' && c <= '\u303F') return true;
        // Fullwidth forms (Latin letters, digits, parens)
        if (c >= '\uFF00' && c <= '\uFFEF') return true;

        return false;
    }
}
