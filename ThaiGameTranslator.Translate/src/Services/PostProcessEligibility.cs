using System;
using System.Text.RegularExpressions;

namespace ThaiGameTranslator.Translate.Services;

/// <summary>
/// Decides which blocks should skip the Translate Stage-2 polish step.
///
/// Without it every block went through Stage 2 (or skipped when Stage-2 was off).
/// On large pages that was slow. This adds a tiny deterministic
/// guardrail so that predictable no-op blocks (numbers, prices, dates, URLs, file paths,
/// single ID tokens, very short blocks, already-Thai blocks) never touch the LLM.
///
/// This class is internal to the Translate layer. Callers at the post-process stage
/// call <see cref="Decide"/> on every block; if <c>Skip=true</c> the block is not sent
/// to Stage 2 and the supplied reason can be recorded.
/// </summary>
public static class PostProcessEligibility
{
    /// <summary>Stateless decision; see <see cref="Verdict"/> for reason codes.</summary>
    public static Verdict Decide(string sourceText, string draftThaiText, string? styleMode = null)
    {
        // Null is treated as empty, and trimming means a whitespace-only source or draft takes the
        // empty branches below.
        var src = (sourceText ?? string.Empty).Trim();
        var drf = (draftThaiText ?? string.Empty).Trim();

        // Source is checked before draft, so a block with both empty reports empty_source.
        if (src.Length == 0) return new Verdict(Skip: true, Reason: "empty_source");
        if (drf.Length == 0) return new Verdict(Skip: true, Reason: "empty_draft");

        // Too short for any meaningful translation/polish.
        if (src.Length < 3)              return new Verdict(Skip: true, Reason: "too_short");

        // Numeric tokens (whole token is a number, even with separators).
        if (NumberOnly.IsMatch(src))     return new Verdict(Skip: true, Reason: "number_only");
        // The NumberOnly test here is always false, since that case already returned; it only
        // documents that price_only means a currency symbol was needed to match.
        if (PriceOnly.IsMatch(src) && !NumberOnly.IsMatch(src))
                                          return new Verdict(Skip: true, Reason: "price_only");

        // Date / time / path tokens.
        if (DateOnly.IsMatch(src))       return new Verdict(Skip: true, Reason: "date_only");
        // TimeOnly runs after DateOnly, but "12:30" has no -, / or . separator, so the order does
        // not change which reason is given.
        if (TimeOnly.IsMatch(src))       return new Verdict(Skip: true, Reason: "time_only");
        if (UrlOnly.IsMatch(src))        return new Verdict(Skip: true, Reason: "url_only");
        if (PathOnly.IsMatch(src))       return new Verdict(Skip: true, Reason: "path_only");
        // "notes.txt" is caught here; a bare "config.json" would also satisfy IdToken, so this
        // check must stay ahead of the ID check to keep the code_file reason.
        if (CodeFileExt.IsMatch(src))    return new Verdict(Skip: true, Reason: "code_file");

        // Single ID token (ASCII identifier-like, no spaces).
        if (IdToken.IsMatch(src) && IsIdLike(src))
                                          return new Verdict(Skip: true, Reason: "id_only");

        // Already-Thai source and no tone style requested → nothing to polish.
        if (IsAlreadyThai(src) && !IsToneStyle(styleMode))
                                          return new Verdict(Skip: true, Reason: "already_thai_no_style");

        // Anything reaching here has at least 3 characters after trimming and matched none of the
        // skip patterns.
        return new Verdict(Skip: false, Reason: "ok");
    }

    // ------------------------------------------------------------------
    // Implementation
    // ------------------------------------------------------------------

    private static readonly Regex NumberOnly  = new(@"^[\s]*[-+]?\d[\d,\.\s]*\$?%?[\s]*$", RegexOptions.Compiled);
    /// <summary>
    /// Currency symbols may sit on either side, so "$9.99", "฿120" and "10 €" all match; a trailing
    /// % is allowed too.
    /// </summary>
    private static readonly Regex PriceOnly   = new(@"^[\s$€£¥฿]*[-+]?\d[\d,\.\s]*[\s$€£¥฿%]*$", RegexOptions.Compiled);
    /// <summary>
    /// This also matches version-like strings such as "1.2.3" and decimals such as "3.14" if they
    /// reach it, though NumberOnly skips those first.
    /// </summary>
    private static readonly Regex DateOnly    = new(@"^[\s]*\d{1,4}[-/.]\d{1,2}([-/.]\d{1,4})?[\s]*$", RegexOptions.Compiled);
    private static readonly Regex TimeOnly    = new(@"^[\s]*\d{1,2}:\d{2}(:\d{2})?\s*(am|pm|AM|PM)?[\s]*$", RegexOptions.Compiled);
    /// <summary>
    /// Three forms: drive-letter paths ("C:\x"), anything with two slashes starting with a slash
    /// ("/a/b"), and relative "./" or "../" paths.
    /// </summary>
    private static readonly Regex PathOnly    = new(@"^[\s]*[A-Za-z]:[\\/].*$|^[\s]*[\\/].*[\\/].*$|^[\s]*\.\.?[\\/].*$", RegexOptions.Compiled);
    private static readonly Regex UrlOnly     = new(@"^[\s]*https?://\S+[\s]*$", RegexOptions.Compiled);
    /// <summary>
    /// The shape alone also matches any single English word of three or more letters, so IsIdLike
    /// is what stops "Hello" from being skipped.
    /// </summary>
    private static readonly Regex IdToken     = new(@"^[\s]*[A-Za-z][A-Za-z0-9_\-\.]{2,}[\s]*$", RegexOptions.Compiled);
    private static readonly Regex CodeFileExt = new(@"^[\s]*\S+\.(json|xml|html|js|ts|cs|py|md|txt|log|csv|tsv|yaml|yml|ini|cfg|env|sh|bat|ps1|sql)[\s]*$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Treat as ID when at least 30% of the characters are digits/underscore/hyphen/dot.
    /// Stops false-skips on plain ASCII sentences like "Hello world" while letting
    /// "BUTTON_OK_01" / "ITEM.SWORD" / "MENU.OPTION.3" through.
    /// </summary>
    private static bool IsIdLike(string s)
    {
        if (s.Length == 0) return false;
        var symbolCount = 0;
        foreach (var c in s)
            if (char.IsDigit(c) || c == '_' || c == '-' || c == '.') symbolCount++;
        // Integer form of symbols/length >= 0.3, with no floating point; "ITEM.SWORD" has 1 of 10
        // (10 < 30, not ID), while "BUTTON_OK_01" has 4 of 12 (40 >= 36, ID).
        return symbolCount * 10 >= s.Length * 3;
    }

    /// <summary>
    /// Already-Thai heuristic — if 80% of letter chars are in the U+0E00–U+0E7F range,
    /// the source already looks Thai.
    /// </summary>
    private static bool IsAlreadyThai(string s)
    {
        var thai = 0;
        var letters = 0;
        foreach (var ch in s)
        {
            if (!char.IsLetter(ch)) continue;
            letters++;
            // Letters only are counted, so digits, spaces and punctuation do not dilute the ratio;
            // the range covers the Thai block.
            if (ch >= '\u0E00' && ch <= '\u0E7F') thai++;
        }
        // Text with no letters is never called Thai, so this check never returns true on it.
        if (letters == 0) return false;
        // Integer form of thai/letters >= 0.8; 8 Thai out of 10 letters passes, 7 out of 10 does
        // not.
        return thai * 10 >= letters * 8;
    }

    /// <summary>Styles where Thai-to-Thai polish actually adds value.</summary>
    private static bool IsToneStyle(string? styleMode)
    {
        // "historical_neutral" and "thai_period" count as tone styles here, but the prompt builder
        // has no fragment for them and falls back to the general style.
        return styleMode is not null &&
               (styleMode.Equals("wuxia",       StringComparison.OrdinalIgnoreCase) ||
                styleMode.Equals("historical",  StringComparison.OrdinalIgnoreCase) ||
                styleMode.Equals("historical_neutral", StringComparison.OrdinalIgnoreCase) ||
                styleMode.Equals("thai_period", StringComparison.OrdinalIgnoreCase) ||
                styleMode.Equals("comedy",      StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Result of <see cref="Decide"/>. <c>Reason</c> is one of:
    /// <c>empty_source</c>, <c>empty_draft</c>, <c>too_short</c>, <c>number_only</c>,
    /// <c>price_only</c>, <c>date_only</c>, <c>time_only</c>, <c>url_only</c>,
    /// <c>path_only</c>, <c>code_file</c>, <c>id_only</c>,
    /// <c>already_thai_no_style</c>, <c>ok</c>.
    /// </summary>
    public sealed record Verdict(bool Skip, string Reason);
}
