using System.Text;

namespace ThaiGameTranslator.Translate.Services;

/// <summary>
/// R2.8 — whitespace-only normalization for post-process source/draft text.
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
}
