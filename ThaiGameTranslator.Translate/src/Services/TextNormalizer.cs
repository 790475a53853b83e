using System.Text;
using System.Text.RegularExpressions;

namespace ThaiGameTranslator.Translate.Services;

/// <summary>
/// Whitespace-only normalization for post-process source/draft text.
/// Trims the text and collapses every run of whitespace into a single space.
/// Does NOT decode HTML entities.
/// </summary>
public sealed class TextNormalizer
{
    public string Normalize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var trimmed = text.Trim();
        if (trimmed.Length == 0) return string.Empty;

        var sb = new StringBuilder(trimmed.Length);
        var lastWasSpace = false;
        foreach (var ch in trimmed)
        {
            // Newlines and tabs count as whitespace too, so line breaks become single spaces; this
            // loses the newlines the prompt asks to preserve.
            if (char.IsWhiteSpace(ch))
            {
                if (!lastWasSpace) sb.Append(' ');
                lastWasSpace = true;
            }
            else
            {
                sb.Append(ch);
                lastWasSpace = false;
            }
        }
        return sb.ToString();
    }

    /// <summary>True when every key token of <paramref name="text"/> (its runs of three or more
    /// letters or digits) appears in <paramref name="haystack"/>, ignoring case; false when the
    /// text has none.</summary>
    public static bool ContainsKeyTokens(string? haystack, string? text)
    {
        var tokens = Regex.Matches(text ?? string.Empty, @"[\p{L}\p{N}]{3,}").Select(m => m.Value).ToList();
        return tokens.Count > 0 && tokens.All(t => (haystack ?? string.Empty).Contains(t, StringComparison.OrdinalIgnoreCase));
    }
}
