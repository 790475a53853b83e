/*
 * Builds a TextBlock's inlines by walking the price regex matches in order. Text between matches
 * stays as plain runs, and each match becomes a bold run colored by whether its "free" group
 * matched.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.Mac.Views.Voice;

/// <summary>Shows a line with its price mentions in bold: green when free, red otherwise.</summary>
public static class VoicePriceText
{
    private static readonly IBrush Red = new SolidColorBrush(Color.FromRgb(255, 82, 82));
    private static readonly IBrush Green = new SolidColorBrush(Color.FromRgb(76, 217, 100));

    public static void Apply(TextBlock block, string text)
    {
        var line = text;
        var inlines = new InlineCollection();
        var pos = 0;
        foreach (System.Text.RegularExpressions.Match match in PriceLineClassifier.Price.Matches(line))
        {
            if (match.Index > pos)
            {
                // Adds the plain gap before this match; it is skipped when matches touch or the
                // line starts with one.
                inlines.Add(new Run(line[pos..match.Index]));
            }
            var run = new Run(match.Value);
            run.Foreground = match.Groups["free"].Success ? Green : Red;
            run.FontWeight = Avalonia.Media.FontWeight.Bold;
            inlines.Add(run);
            // For example, a match at index 4 with length 3 moves pos to 7.
            pos = match.Index + match.Length;
        }
        if (pos < line.Length)
        {
            // Adds the text after the last match, or the whole line if nothing matched.
            inlines.Add(new Run(line[pos..]));
        }
        block.Inlines = inlines;
    }
}
