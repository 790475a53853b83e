using System.Text;
using ThaiGameTranslator.Ocr.Services;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Splits English words that OCR glued together ("Iremember" → "I remember"): each letter run not
/// in <see cref="Dictionary"/> is re-partitioned into the fewest dictionary words by a char DP. The
/// letters and their case are kept; only spaces are added. A run with no such split is left as is.
/// </summary>
public static class PostOcrEnglishSpacingRepair
{
    public readonly record struct Result(
        string RepairedText,
        bool RepairApplied,
        int TokensRewritten,
        int TokensRecognized,
        int TokensUnsegmentable,
        IReadOnlyList<string> Diagnostics);

    private const int MinRunLength = 4;
    private const int MaxWordLength = 24;

    private static readonly Lazy<HashSet<string>> Words = new(() =>
        new HashSet<string>(
            new OcrResourceLoader().LoadEnglishCommonWords().Select(w => w.ToLowerInvariant()),
            StringComparer.OrdinalIgnoreCase));

    /// <summary>English words (the common-words bundle), matched ignoring case.</summary>
    public static ISet<string> Dictionary => Words.Value;

    public static Result Repair(string? line)
    {
        var diagnostics = new List<string>();
        if (string.IsNullOrEmpty(line)) return new(line ?? string.Empty, false, 0, 0, 0, diagnostics);

        var dict = Dictionary;
        var sb = new StringBuilder(line.Length + 8);
        int rewritten = 0, recognized = 0, unsegmentable = 0;
        int i = 0;
        while (i < line.Length)
        {
            if (!char.IsLetter(line[i])) { sb.Append(line[i++]); continue; }
            int start = i;
            while (i < line.Length && char.IsLetter(line[i])) i++;
            string run = line[start..i];
            if (dict.Contains(run)) { recognized++; sb.Append(run); continue; }
            var split = run.Length >= MinRunLength ? Segment(run, dict) : null;
            if (split is null)
            {
                if (run.Length >= MinRunLength) unsegmentable++;
                sb.Append(run);
                continue;
            }
            rewritten++;
            sb.Append(split);
            diagnostics.Add($"[ocr-repair] dp_split before=\"{run}\" after=\"{split}\"");
        }
        return new(sb.ToString(), rewritten > 0, rewritten, recognized, unsegmentable, diagnostics);
    }

    /// <summary>Fewest-words split of the run into 2+ dictionary words, or null.</summary>
    private static string? Segment(string run, ISet<string> dict)
    {
        int n = run.Length;
        var best = new int[n + 1];
        var prev = new int[n + 1];
        Array.Fill(best, int.MaxValue);
        best[0] = 0;
        for (int end = 1; end <= n; end++)
        {
            for (int start = Math.Max(0, end - MaxWordLength); start < end; start++)
            {
                if (best[start] == int.MaxValue || best[start] + 1 >= best[end]) continue;
                var word = run[start..end];
                // A lone letter only stands as a word for "a" and "I".
                if (word.Length == 1 && word is not ("a" or "A" or "I")) continue;
                if (!dict.Contains(word)) continue;
                best[end] = best[start] + 1;
                prev[end] = start;
            }
        }
        if (best[n] == int.MaxValue || best[n] < 2) return null;
        var parts = new List<string>();
        for (int end = n; end > 0; end = prev[end]) parts.Add(run[prev[end]..end]);
        parts.Reverse();
        return string.Join(' ', parts);
    }
}
