/*
 * Joins the OCR text rows of one speech bubble into a single string and drops blank or noise-only
 * rows. Compose trims each row and filters it through IsArtifactOnlyRow. It then joins the kept
 * rows, using a newline after a row that ends in sentence-final punctuation (ASCII or full-width)
 * and a space otherwise, and reports the counts. ComposeRegions sorts regions top-to-bottom, then
 * left-to-right, before passing their text to Compose.
 */
using System.Text;
using ThaiGameTranslator.Ocr.Models;

namespace ThaiGameTranslator.App.Services;

public static class MangaBubbleComposer
{
    public readonly record struct MangaBubbleComposition(
        string ComposedText,
        int InputRowCount,
        int KeptRowCount,
        int ArtifactRowsDropped,
        int ParagraphBreaks);

    public static MangaBubbleComposition Compose(IReadOnlyList<string> rows)
    {
        if (rows is null || rows.Count == 0)
            return new MangaBubbleComposition(string.Empty, 0, 0, 0, 0);

        var kept = new List<string>(rows.Count);
        // Blank rows and artifact rows both add to this count, so ArtifactRowsDropped includes
        // blanks.
        int dropped = 0;
        foreach (var raw in rows)
        {
            var t = (raw ?? string.Empty).Trim();
            if (t.Length == 0)
            {
                dropped++;
                continue;
            }
            if (IsArtifactOnlyRow(t))
            {
                dropped++;
                continue;
            }
            kept.Add(t);
        }

        // InputRowCount still reports the original row count, so callers can tell every row was
        // dropped.
        if (kept.Count == 0)
            return new MangaBubbleComposition(string.Empty, rows.Count, 0, dropped, 0);

        // Capacity is one separator per row, which is one more than the joined text needs.
        var sb = new StringBuilder(kept.Sum(r => r.Length + 1));
        int paragraphBreaks = 0;
        for (int i = 0; i < kept.Count; i++)
        {
            if (i > 0)
            {
                var prev = kept[i - 1];
                // Blank rows were filtered out, so prev is never empty and prev[^1] cannot throw.
                // Example: rows "Wait!" and "Who" give "Wait!\nWho" with one paragraph break.
                if (IsSentenceFinalPunct(prev[^1]))
                {
                    sb.Append('\n');
                    paragraphBreaks++;
                }
                else
                {
                    sb.Append(' ');
                }
            }
            sb.Append(kept[i]);
        }

        return new MangaBubbleComposition(
            ComposedText: sb.ToString(),
            InputRowCount: rows.Count,
            KeptRowCount: kept.Count,
            ArtifactRowsDropped: dropped,
            ParagraphBreaks: paragraphBreaks);
    }

    public static MangaBubbleComposition ComposeRegions(IReadOnlyList<OcrTextRegion> regions)
    {
        if (regions is null || regions.Count == 0)
            return Compose(Array.Empty<string>());
        var ordered = regions
            .Where(r => r is not null && !string.IsNullOrWhiteSpace(r.Text))
            .OrderBy(r => r.Y)
            .ThenBy(r => r.X)
            .Select(r => r.Text!)
            .ToList();
        return Compose(ordered);
    }

    private static bool IsSentenceFinalPunct(char c)
        => c == '.' || c == '!' || c == '?' || c == '。' || c == '！' || c == '？';

    public static bool IsArtifactOnlyRow(string row)
    {
        if (string.IsNullOrWhiteSpace(row)) return true;
        int letters = 0;
        int nonSpace = 0;
        foreach (var ch in row)
        {
            if (char.IsWhiteSpace(ch)) continue;
            nonSpace++;
            if (char.IsLetter(ch)) letters++;
        }
        if (nonSpace == 0) return true;
        // Rows made only of digits, punctuation or symbols are treated as noise.
        if (letters == 0) return true;
        // Example: "a." has one letter and two non-space characters and is dropped, while "OK" has
        // two letters and is kept.
        if (letters <= 1 && nonSpace <= 3) return true;
        return false;
    }
}
