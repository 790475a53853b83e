using ThaiGameTranslator.Core.Models;
using System;
using System.Collections.Generic;
using System.Text;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Recognition-layer pre-translation corrector for OCR'd
/// text. Operates in-display — the result is what the overlay renders
/// AND what the codex adapter (and glossary layer, when available) sees
/// on its way downstream.
///
/// The service is pure and stateless: same input plus the same ordered
/// hint/table inputs always produces the same output ordering and same
/// reason list. Every correction is recorded as an
/// <see cref="OcrCorrectionReason"/> with the originating + replacement
/// strings, so the future overlay diagnostic surface can
/// render "applied: -> , via OCR confusion table" without re-computing
/// the diff. The optional <see cref="GlossaryMatch"/> hints are stored on
/// the result as a placeholder so glossary-driven corrections can land
/// in a follow-up change without an API break.
///
/// What this service DOES apply
/// --------------------------
///   • Per-line trailing whitespace trim (touches only whitespace at the
///     end of a line; internal spacing — including the spaces that
///     separate Japanese tokens — stays untouched).
///   • Adjacent duplicate-line collapse (matches the classic sidecar's
///     line-level de-dupe so behaviour is identical when the OCR
///     reaches the overlay for the first time vs. via the sidecar).
///   • Blank-line run collapse (runs of N+ consecutive empty lines
///     become a single empty line).
///   • Optional OCR confusion-table swap: when an
///     <see cref="IOcrConfusionTable"/> is wired in, each whole-word
///     token whose original matches a registered entry (case-sensitively)
///     AND whose confidence is at least
///     <paramref name="confusionConfidenceFloor"/> is replaced with the
///     curated correction. Each replacement emits an
///     <c>ocr_confusion_fixed</c> reason carrying the original, the
///     replacement, and the table's confidence weight.
///     Non-word characters (whitespace, punctuation) are never replaced
///     — the table is keyed on whole OCR tokens, not regex over the blob.
///
/// What this service does NOT touch
/// ------------------------------
///   • Romaji / English game UI handling is handled by the future
///     glossary path, not by this service's static rules. The optional
///     <paramref name="glossaryHints"/> parameter is forwarded null-safely
///     but does not currently influence the output.
///   • Adaptive thresholds and confusion-pattern learning.
/// </summary>
public static class OcrCorrectionService
{
    /// <summary>
    /// Default minimum confidence a confusion entry must carry to apply.
    /// Tuned so curated high-confidence pairs (≥ 0.7) round-trip
    /// automatically while the lower-confidence speculative entries
    /// (0.3–0.5) can co-exist in the table without immediately changing
    /// the overlay. Callers may raise/lower this via the optional
    /// <c>confusionConfidenceFloor</c> parameter.
    /// </summary>
    public const double DefaultConfusionConfidenceFloor = 0.7;

    /// <summary>
    /// Produce a corrected view of <paramref name="text"/> along with the
    /// reasons the algorithm walked through each correction.
    /// </summary>
    /// <param name="text">Raw OCR text. May be empty; never null.</param>
    /// <param name="glossaryHints">Optional glossary matches (currently
    /// ignored — reserved for a follow-up slice).</param>
    /// <param name="confusionTable">Optional whole-token OCR confusion
    /// table. When <c>null</c>, the confusion-table stage is skipped
    /// and the function behaves exactly as it did before this overload
    /// was introduced.</param>
    /// <param name="confusionConfidenceFloor">
    /// Minimum <see cref="OcrConfusionEntry.Confidence"/> an entry must
    /// carry to be applied. Default
    /// <see cref="DefaultConfusionConfidenceFloor"/>. Entries below this
    /// floor stay in the table (so overlay learning can promote them
    /// later) but do not change the rendered output.
    /// </param>
    /// <returns>
    /// Corrected text + a deterministic, in-order reason list. When the
    /// table is <c>null</c> or has no entries, the returned
    /// <see cref="OcrCorrectionResult.CorrectedText"/> equals the input
    /// exactly (byte-for-byte) and contains no confusion-table reasons.
    /// </returns>
    public static OcrCorrectionResult Correct(
        string text,
        IReadOnlyList<GlossaryMatch>? glossaryHints = null,
        IOcrConfusionTable? confusionTable = null,
        double confusionConfidenceFloor = DefaultConfusionConfidenceFloor)
    {
        if (text is null)
        {
            throw new ArgumentNullException(nameof(text));
        }

        // Reasons are appended in stage order, so the list reads in the same order the corrections
        // ran; the trim reason, if any, always comes first.
        var reasons = new List<OcrCorrectionReason>(capacity: 4);
        var working = text;

        // Trimming runs before the duplicate and blank-line passes so that "abc " and "abc"
        // compare equal there, and so a line of only spaces or a trailing \r becomes empty before
        // the blank-run collapse.
        working = TrimLineTrailingWhitespace(working, reasons);
        working = DropAdjacentDuplicateLines(working, reasons);
        // Duplicate removal runs before blank collapse: with "a", "a", "", "" the duplicate pass
        // keeps both blanks, then this pass reduces them to one, giving "a\n".
        working = CollapseBlankLineRuns(working, reasons);
        // The confusion swap runs last, on already normalized text, so each whole-token reason
        // records the token as it appears in the final layout.
        working = ApplyConfusionTable(working, confusionTable, confusionConfidenceFloor, reasons);

        return new OcrCorrectionResult(
            OriginalText: text,
            CorrectedText: working,
            Reasons: reasons,
            GlossaryHints: glossaryHints ?? Array.Empty<GlossaryMatch>());
    }

    // ----- helpers ------------------------------------------------------

    private static string TrimLineTrailingWhitespace(
        string text,
        List<OcrCorrectionReason> reasons)
    {
        // Empty input returns the same instance with no reason; the split below would otherwise
        // still yield one empty line.
        if (text.Length == 0)
        {
            return text;
        }

        // Walk the string line-by-line (split on \n), trimming trailing
        // spaces, tabs and \r from each line, and only emit a reason if
        // something was actually removed at the end of a line.
        var lines = text.Split('\n');
        var anyTrim = false;
        var sb = new StringBuilder(text.Length);
        for (var i = 0; i < lines.Length; i++)
        {
            var current = lines[i];
            // Removing \r here also strips the CR of CRLF endings, so "a\r\nb" becomes "a\nb" and
            // the later passes only ever see \n separators.
            var trimmed = current.TrimEnd(' ', '\t', '\r');

            // TrimEnd may return the same instance when nothing is trimmed; the length comparison
            // is what decides that characters were removed.
            if (!ReferenceEquals(current, trimmed) && current.Length != trimmed.Length)
            {
                anyTrim = true;
            }

            sb.Append(trimmed);
            // Split yields one more element than there are \n characters, so appending \n between
            // elements only keeps the original line count, including a trailing empty line.
            if (i < lines.Length - 1)
            {
                sb.Append('\n');
            }
        }

        // With no trim the input instance is returned as is and no reason is added, so a no-op
        // stage leaves both the text and the reason list unchanged.
        if (!anyTrim)
        {
            return text;
        }

        var result = sb.ToString();
        // The whole text before and after is recorded, not each changed line, so one reason covers
        // every line that was trimmed.
        reasons.Add(new OcrCorrectionReason(
            Kind: "whitespace_normalized",
            OriginalFragment: text,
            CorrectedFragment: result,
            Confidence: 1.0,
            Note: "trailing whitespace per line"));
        return result;
    }

    private static string DropAdjacentDuplicateLines(
        string text,
        List<OcrCorrectionReason> reasons)
    {
        // Cheap fast-path: nothing to do without a newline.
        if (text.IndexOf('\n') < 0)
        {
            return text;
        }

        // Only adjacent repeats are removed: "a\nb\na" keeps all three lines, while "a\na\na"
        // becomes "a" with dropped = 2.
        var lines = text.Split('\n');
        var kept = new List<string>(lines.Length);
        var dropped = 0;
        for (var i = 0; i < lines.Length; i++)
        {
            var current = lines[i];
            // Skip only when the line is non-empty and equal to the
            // previously kept line. Empty lines are handled by the
            // dedicated blank-run collapse below — merging "" with ""
            // here would double-handle it.
            if (kept.Count > 0
                && !string.IsNullOrWhiteSpace(current)
                && string.Equals(current, kept[^1], StringComparison.Ordinal))
            {
                // The comparison is with the last kept line, not the raw previous line, so a run
                // of N equal lines collapses to one and counts N-1 drops.
                dropped++;
                continue;
            }
            kept.Add(current);
        }

        if (dropped == 0)
        {
            return text;
        }

        var result = string.Join('\n', kept);
        reasons.Add(new OcrCorrectionReason(
            Kind: "duplicate_line_removed",
            OriginalFragment: text,
            CorrectedFragment: result,
            Confidence: 0.9,
            Note: $"removed {dropped} adjacent duplicate line(s)"));
        return result;
    }

    /// <summary>
    /// Whole-word OCR confusion replacement. The algorithm walks the
    /// text one "word run" at a time — a contiguous span of
    /// <c>char.IsLetterOrDigit</c> or an ASCII hyphen / apostrophe
    /// (so English game-UI tokens like <c>tramsfer</c> or
    /// <c>you’re</c> are surfaced as a single unit). Non-word
    /// characters — whitespace, Thai/Japanese punctuation, brackets —
    /// are passed through untouched. The walk is one-shot and
    /// allocation-bounded (single <see cref="StringBuilder"/> sized
    /// to the input).
    ///
    /// Confidence gating: the table's
    /// <see cref="OcrConfusionEntry.Confidence"/> must be at least
    /// <paramref name="confidenceFloor"/> before the replacement
    /// kicks in. This lets curated low-confidence entries (the
    /// project's 0.3–0.5 "speculative" band) live in the table for
    /// future learning without touching the overlay today.
    /// </summary>
    private static string ApplyConfusionTable(
        string text,
        IOcrConfusionTable? table,
        double confidenceFloor,
        List<OcrCorrectionReason> reasons)
    {
        if (table is null)
        {
            return text;
        }

        // Empty text is returned before any table lookup, so Find is never called with an empty
        // token.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var sb = new StringBuilder(text.Length);
        var i = 0;
        var anyReplaced = false;

        while (i < text.Length)
        {
            // Characters that are not word characters are copied one by one; only complete runs
            // reach the table, so a partial word never matches an entry.
            if (!IsWordChar(text[i]))
            {
                sb.Append(text[i]);
                i++;
                continue;
            }

            // Word-run start.
            var start = i;
            // The run is greedy: "re-do" is looked up as a single token, never as "re" and "do",
            // so table keys must include any hyphens or apostrophes.
            while (i < text.Length && IsWordChar(text[i]))
            {
                i++;
            }

            var word = text[start..i];
            var entry = table.Find(word);
            // The floor is inclusive: with the default 0.7 an entry of exactly 0.7 applies and one
            // of 0.69 does not. Every applied swap adds its own reason, so repeated tokens give
            // repeated reasons.
            if (entry is not null && entry.Confidence >= confidenceFloor)
            {
                sb.Append(entry.Corrected);
                reasons.Add(new OcrCorrectionReason(
                    Kind: "ocr_confusion_fixed",
                    OriginalFragment: word,
                    CorrectedFragment: entry.Corrected,
                    Confidence: entry.Confidence,
                    Note: entry.Note ?? "confusion table match"));
                anyReplaced = true;
            }
            else
            {
                sb.Append(word);
            }
        }

        // The StringBuilder path produces identical bytes when there
        // were no replacements IF the input was already "clean" with
        // respect to word-run rebuilding — but to be defensive we
        // explicitly return the original string when there were no
        // edits, so callers can rely on object identity for the
        // no-edit path (matches the behaviour of the other private
        // helpers in this file).
        return anyReplaced ? sb.ToString() : text;
    }

    /// <summary>
    /// Word-run character test. A "word character" is one that the
    /// confusion table is willing to look up — Unicode letters/digits
    /// plus the ASCII punctuation that shows up inside curated UI
    /// tokens (intra-word hyphens, apostrophes — including the
    /// typographic U+2019 variant).
    /// </summary>
    private static bool IsWordChar(char c)
    {
        // char.IsLetterOrDigit is true for Thai and Japanese letters too, so unspaced Japanese or
        // Thai text forms one long run and matches only an entry keyed on that entire run.
        return char.IsLetterOrDigit(c)
            || c == '-'
            || c == '\''
            || c == '’';
    }

    private static string CollapseBlankLineRuns(
        string text,
        List<OcrCorrectionReason> reasons)
    {
        if (text.IndexOf('\n') < 0)
        {
            return text;
        }

        var lines = text.Split('\n');
        var kept = new List<string>(lines.Length);
        var collapsed = 0;
        var prevWasBlank = false;
        foreach (var current in lines)
        {
            // IsNullOrWhiteSpace counts whitespace-only lines as blank even though the trim pass
            // has already emptied most of them.
            var curIsBlank = string.IsNullOrWhiteSpace(current);
            if (curIsBlank && prevWasBlank)
            {
                // The first blank line of a run is kept and the rest are dropped: "a\n\n\n\nb"
                // becomes "a\n\nb" with collapsed = 2.
                collapsed++;
                continue;
            }
            kept.Add(current);
            prevWasBlank = curIsBlank;
        }

        if (collapsed == 0)
        {
            return text;
        }

        var result = string.Join('\n', kept);
        reasons.Add(new OcrCorrectionReason(
            Kind: "blank_lines_collapsed",
            OriginalFragment: text,
            CorrectedFragment: result,
            Confidence: 1.0,
            Note: $"collapsed {collapsed} extra blank line(s)"));
        return result;
    }
}
