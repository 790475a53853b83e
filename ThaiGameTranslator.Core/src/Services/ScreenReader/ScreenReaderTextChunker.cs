using System.Text;

namespace ThaiGameTranslator.Core.Services.ScreenReader;

/// <summary>One piece of a line sent to the voice, tagged with the watch session and line it belongs to.</summary>
public sealed record ScreenReaderChunk(long SessionId, long MessageId, int ChunkIndex, int ChunkCount, string Text)
{
    public string Tag => $"s{SessionId}/m{MessageId}#{ChunkIndex + 1}/{ChunkCount}";
}

/// <summary>Splits a line into pieces a cloud voice accepts, at sentence ends where it can.</summary>
public static class ScreenReaderTextChunker
{
    private static readonly char[] SentenceEnds = ['.', '!', '?', '。', '！', '？', '\n'];

    /// <summary>Pieces of at most <paramref name="maxBytes"/> UTF-8 bytes; none for a blank line.</summary>
    public static IReadOnlyList<ScreenReaderChunk> SplitWithIds(string text, long sessionId, long messageId, int maxBytes)
    {
        var pieces = new List<string>();
        string rest = (text ?? string.Empty).Trim();
        while (rest.Length > 0)
        {
            int fit = FittingLength(rest, Math.Max(4, maxBytes));
            if (fit == rest.Length) { pieces.Add(rest); break; }
            // Prefer a sentence end, then a space, in the second half of what fits.
            int cut = rest.LastIndexOfAny(SentenceEnds, fit - 1) + 1;
            if (cut < fit / 2) cut = rest.LastIndexOf(' ', fit - 1) + 1;
            if (cut < fit / 2) cut = fit;
            pieces.Add(rest[..cut].Trim());
            rest = rest[cut..].TrimStart();
        }
        return pieces.Select((p, i) => new ScreenReaderChunk(sessionId, messageId, i, pieces.Count, p)).ToList();
    }

    /// <summary>How long to wait for the voice to synthesize this text: longer text, longer wait.</summary>
    public static TimeSpan TimeoutFor(string text) =>
        TimeSpan.FromSeconds(Math.Clamp(10 + (text?.Length ?? 0) / 40.0, 10, 60));

    /// <summary>The longest prefix (whole characters) within the byte budget.</summary>
    private static int FittingLength(string text, int maxBytes)
    {
        int length = 0, bytes = 0;
        while (length < text.Length)
        {
            int width = char.IsHighSurrogate(text[length]) && length + 1 < text.Length ? 2 : 1;
            bytes += Encoding.UTF8.GetByteCount(text.AsSpan(length, width));
            if (bytes > maxBytes) break;
            length += width;
        }
        return Math.Max(1, length);
    }
}
