namespace ThaiGameTranslator.Core.Services.ScreenReader;

/// <summary>
/// Remembers the lines a watch session already read out, so the same line read again by the next
/// poll (a blinking cursor, one misread character) is not spoken twice.
/// </summary>
public sealed class ScreenReaderDuplicateGuard
{
    /// <summary>Reads at least this similar to a remembered line count as that line.</summary>
    public const double DuplicateSimilarity = 0.9;

    private const int Capacity = 8;
    private readonly Queue<string> _recent = new();
    private readonly object _sync = new();

    public void Remember(string? text)
    {
        var key = NormalizeForCompare(text);
        if (key.Length == 0) return;
        lock (_sync)
        {
            _recent.Enqueue(key);
            while (_recent.Count > Capacity) _recent.Dequeue();
        }
    }

    public bool IsDuplicate(string? text)
    {
        var key = NormalizeForCompare(text);
        if (key.Length == 0) return false;
        lock (_sync)
            return _recent.Any(r => r == key || Similarity(r, key) >= DuplicateSimilarity);
    }

    public void Clear()
    {
        lock (_sync) _recent.Clear();
    }

    /// <summary>Lower-case letters and digits only: spacing and punctuation do not tell reads apart.</summary>
    public static string NormalizeForCompare(string? text)
        => new((text ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>1 − edit distance ÷ longer length, on the normalised texts; 0 when either is empty.</summary>
    public static double Similarity(string? a, string? b)
    {
        string left = NormalizeForCompare(a), right = NormalizeForCompare(b);
        if (left.Length == 0 || right.Length == 0) return 0;
        return 1.0 - (double)OcrTextSimilarityFilter.LevenshteinDistance(left, right) / Math.Max(left.Length, right.Length);
    }
}
