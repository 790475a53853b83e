using System.Text;
using ThaiGameTranslator.Speech.Models;

namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// Last-N lines of subtitle history with a single "active" line that updates as
/// partial caption text accumulates. On final, the active line is committed to
/// history and starts empty.
/// </summary>
public sealed class SpeechSubtitleHistory
{
    private readonly LinkedList<string> _history = new();
    private string _activeLine = string.Empty;

    public SpeechSubtitleHistory(int maxHistoryLines = 3)
    {
        if (maxHistoryLines < 1) throw new ArgumentOutOfRangeException(nameof(maxHistoryLines));
        MaxHistoryLines = maxHistoryLines;
    }

    public int MaxHistoryLines { get; }

    /// <summary>Read-only snapshot of all completed lines (order: oldest → newest).</summary>
    public IReadOnlyList<string> HistoryLines
    {
        get
        {
            // A fresh copy on each read, so callers never see later commits.
            var list = new List<string>(_history.Count);
            foreach (var line in _history) list.Add(line);
            return list;
        }
    }

    public string ActiveLine => _activeLine;

    /// <summary>
    /// Replace active line with incoming partial text. Does NOT touch history.
    /// Empty / null text clears the active line.
    /// </summary>
    public void UpdatePartial(string text)
    {
        var normalized = text ?? string.Empty;
        _activeLine = NormalizeWhitespace(normalized);
    }

    /// <summary>
    /// Commit the final text (or the active line when the final text is empty)
    /// as a history entry, then clear the active line.
    /// </summary>
    public void CommitFinal(string text)
    {
        var normalized = NormalizeWhitespace(text ?? string.Empty);
        // An empty final falls back to the accumulated active line, so speech is not lost when the
        // backend's final carries no text.
        var finalText = !string.IsNullOrEmpty(normalized) ? normalized : _activeLine;
        finalText = finalText.Trim();
        // Whitespace-only text adds nothing to history, but the active line is still cleared.
        if (!string.IsNullOrEmpty(finalText))
        {
            _history.AddLast(finalText);
            // Oldest lines are dropped first, so history never holds more than MaxHistoryLines;
            // with 3 lines, a fourth commit removes the first.
            while (_history.Count > MaxHistoryLines)
            {
                _history.RemoveFirst();
            }
        }
        _activeLine = string.Empty;
    }

    public void Clear()
    {
        _history.Clear();
        _activeLine = string.Empty;
    }

    private static string NormalizeWhitespace(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        var sb = new StringBuilder(s.Length);
        bool inWs = false;
        foreach (var ch in s)
        {
            if (char.IsWhiteSpace(ch))
            {
                // Runs of whitespace collapse to one space; leading whitespace is dropped because
                // nothing has been appended yet.
                if (!inWs && sb.Length > 0) sb.Append(' ');
                inWs = true;
            }
            else
            {
                sb.Append(ch);
                inWs = false;
            }
        }
        // Removes the single space left by trailing whitespace; after the IsNullOrWhiteSpace check
        // the result is never empty.
        if (sb.Length > 0 && sb[sb.Length - 1] == ' ') sb.Length--;
        return sb.ToString();
    }
}
