/*
 * Lays out a display string and a raw string with Avalonia at one width and reports line counts,
 * line starts that fall mid-word, and the raw text's widest line. Zero-width space (U+200B)
 * positions in the display string become the allowed break points used to judge the raw string's
 * breaks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace ThaiGameTranslator.Mac.Support;

internal static class ThaiWrapProbe
{
    internal sealed record Result(
        int DisplayLines, int DisplayMidWord, string DisplayStarts,
        int RawLines, int RawMidWord, double RawWidest, string RawStarts,
        bool RawMidWordOrOverflow);

    internal static Result Measure(string display, string raw, FontFamily family, double fontSize, double width)
    {
        var boundaries = new HashSet<int>();
        int b = 0;
        foreach (var c in display)
            if (c == '\u200B') boundaries.Add(b);
            else b++;

        var typeface = new Typeface(family);
        using var sample = new TextLayout(display, typeface, fontSize, Brushes.White, TextAlignment.Left,
            TextWrapping.Wrap, maxWidth: width);
        using var whole = new TextLayout(raw, typeface, fontSize, Brushes.White, TextAlignment.Left,
            TextWrapping.Wrap, maxWidth: width);

        // Skip(1) drops the first line, whose start is not a break.
        var displayStarts = sample.TextLines.Skip(1).Select(l => l.FirstTextSourceIndex).ToList();
        var rawStarts = whole.TextLines.Skip(1).Select(l => l.FirstTextSourceIndex).ToList();
        // A display break counts as mid-word unless it follows a zero-width space or space;
        // indices at or before 0, or at or past the end, also count.
        var displayMid = displayStarts.Count(i => i <= 0 || i >= display.Length ||
                                                   (display[i - 1] != '\u200B' && display[i - 1] != ' '));
        var rawMid = rawStarts.Count(i => !boundaries.Contains(i) && (i <= 0 || raw[i - 1] != ' '));
        // DefaultIfEmpty keeps Max from throwing when there are no lines.
        var rawWidest = whole.TextLines.Select(l => l.Width).DefaultIfEmpty(0).Max();

        // The flag is set by any mid-word raw break or a raw line wider than width plus a 0.5
        // tolerance.
        return new Result(
            sample.TextLines.Count, displayMid, string.Join(',', displayStarts),
            whole.TextLines.Count, rawMid, rawWidest, string.Join(',', rawStarts),
            rawMid > 0 || rawWidest > width + 0.5);
    }
}
