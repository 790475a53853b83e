using System.Text;
using ThaiGameTranslator.Speech.Models;

namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// Buffers incoming subtitle text from STT and tracks the current line + history of committed lines.
/// </summary>
public sealed class SubtitleBuffer
{
    private readonly int _recentCapacity;
    private readonly object _lock = new();
    private readonly StringBuilder _committed = new();
    private readonly StringBuilder _pending = new();
    private readonly Queue<string> _recentLines = new();

    public SubtitleBuffer(int recentCapacity = 6)
    {
        // Clamped so the history always keeps at least one line and never more than 100; a value
        // of 0 becomes 1 and 500 becomes 100.
        _recentCapacity = Math.Clamp(recentCapacity, 1, 100);
    }

    /// <summary>Current displayed line (committed + pending concatenated).</summary>
    public string CurrentLine
    {
        get
        {
            lock (_lock)
            {
                return BuildCurrentLine();
            }
        }
    }

    /// <summary>Recently committed lines (oldest first).</summary>
    public IReadOnlyList<string> RecentLines
    {
        get
        {
            lock (_lock)
            {
                // Returns a copy, so callers can enumerate it while later pushes change the queue.
                return _recentLines.ToArray();
            }
        }
    }

    /// <summary>
    /// Push new token frame. Returns the resulting line and whether a line was committed.
    /// </summary>
    /// <param name="translationTokens">
    /// Tokens of the current frame. Final tokens are appended to the committed text;
    /// non-final tokens replace the pending text of the previous frame.
    /// </param>
    /// <param name="endpointTokens">
    /// The frame's end token(s). A frame that carries any endpoint token closes the
    /// utterance: the in-flight line (committed + pending) is committed to the
    /// recent-lines history as one entry and the live line is cleared.
    /// </param>
    public PushResult Push(
        IReadOnlyList<SonioxToken> translationTokens,
        IReadOnlyList<SonioxToken> endpointTokens)
    {
        lock (_lock)
        {
            // Clear pending before re-assigning for the current frame.
            _pending.Clear();

            foreach (var tok in translationTokens)
            {
                if (tok.IsFinal)
                {
                    _committed.Append(tok.Text);
                }
                else
                {
                    _pending.Append(tok.Text);
                }
            }

            var commitChanged = false;
            string? commitedText = null;
            // An endpoint with nothing buffered is ignored, so repeated endpoints never add empty
            // history entries.
            if (endpointTokens.Count > 0 &&
                (_committed.Length > 0 || _pending.Length > 0))
            {
                // One utterance = one history entry.
                var committed = BuildCurrentLine().Trim();
                // Whitespace-only text is dropped, yet both buffers are still cleared below, so
                // the live line resets anyway.
                if (committed.Length > 0)
                {
                    _recentLines.Enqueue(committed);
                    // The oldest line is dropped first; with capacity 6, a seventh commit removes
                    // the first.
                    while (_recentLines.Count > _recentCapacity)
                    {
                        _recentLines.Dequeue();
                    }
                    commitedText = committed;
                    commitChanged = true;
                }
                _committed.Clear();
                _pending.Clear();
            }

            // After an endpoint the returned line is empty, because both buffers were cleared.
            return new PushResult(BuildCurrentLine(), commitChanged, commitedText);
        }
    }

    /// <summary>
    /// Commit the in-flight line to recent history. Returns the committed text, or null
    /// if there was nothing pending.
    /// </summary>
    public string? Flush()
    {
        lock (_lock)
        {
            // Buffers are cleared before the empty check, so a whitespace-only line is discarded
            // and also reset.
            var committed = BuildCurrentLine().Trim();
            _committed.Clear();
            _pending.Clear();

            if (committed.Length == 0)
            {
                return null;
            }

            _recentLines.Enqueue(committed);
            while (_recentLines.Count > _recentCapacity)
            {
                _recentLines.Dequeue();
            }
            return committed;
        }
    }

    /// <summary>Clear all state (e.g., on manual restart).</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _committed.Clear();
            _pending.Clear();
            _recentLines.Clear();
        }
    }

    /// <summary>
    /// Both checks avoid allocating a concatenation when either part is empty. Callers must hold
    /// the lock.
    /// </summary>
    private string BuildCurrentLine()
    {
        if (_committed.Length == 0 && _pending.Length == 0)
        {
            return string.Empty;
        }
        if (_pending.Length == 0)
        {
            return _committed.ToString();
        }
        if (_committed.Length == 0)
        {
            return _pending.ToString();
        }
        return _committed + _pending.ToString();
    }

    public sealed record PushResult(string CurrentLine, bool LineCommitted, string? CommittedText);
}
