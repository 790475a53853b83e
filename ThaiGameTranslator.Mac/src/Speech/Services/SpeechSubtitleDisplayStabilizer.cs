namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// Subtitle display stabilizer: makes the UI feel like real-time subtitles while
/// only "painting" stable, paintable subtitle text.
///
/// Flow:
/// - Partial sessions call <see cref="OnPartial"/>. Backend may emit very short
///   or unstable caption variants ("ถ้ามัน", "ถ้ามันเกิด", ...). Only paint
///   when the candidate has persisted for <see cref="CandidateStableMs"/> and
///   the last paint is at least <see cref="PartialMinIntervalMs"/> old.
/// - AI final/VAD boundaries call <see cref="OnSegment"/>. Replace Current
///   immediately and move the previous line into PreviousLine.
/// - Backend final calls <see cref="OnPartial"/>(isFinal=true) when it wants
///   immediate replacement (paint now).
///
/// The caller owns threading.
/// </summary>
public sealed class SpeechSubtitleDisplayStabilizer
{
    public sealed record Snapshot(string PreviousLine, string CurrentLine, bool Changed);

    public int PartialMinIntervalMs { get; }
    public int CandidateStableMs { get; }
    public int MinTextDeltaChars { get; }
    public int CommitAfterNoUpdateMs { get; }

    /// <summary>
    /// Partial replacement safeguards:
    /// - if incoming text looks like a new segment (doesn't share prefix with
    ///   the current line and is meaningfully shorter), commit current → previous
    ///   and paint immediately instead of pretending it is a stale extension.
    /// </summary>
    public int NewSegmentMinCurrentLen { get; } = 12;
    public double NewSegmentMaxRatio { get; } = 0.6;

    private string _previous = string.Empty;
    private string _current = string.Empty;
    private string _candidate = string.Empty;
    /// <summary>
    /// long.MinValue means "unset"; every elapsed-time check special-cases it.
    /// </summary>
    private long _candidateSetAtMs = long.MinValue;
    private long _lastPaintAtMs = long.MinValue;
    private bool _currentIsFinal;

    public SpeechSubtitleDisplayStabilizer(
        int partialMinIntervalMs = 450,
        int candidateStableMs = 350,
        int minTextDeltaChars = 4,
        int commitAfterNoUpdateMs = 1100)
    {
        if (partialMinIntervalMs < 0) throw new ArgumentOutOfRangeException(nameof(partialMinIntervalMs));
        if (candidateStableMs < 0) throw new ArgumentOutOfRangeException(nameof(candidateStableMs));
        // At least 1 so an extension of zero characters never counts as a long jump.
        if (minTextDeltaChars < 1) throw new ArgumentOutOfRangeException(nameof(minTextDeltaChars));
        if (commitAfterNoUpdateMs < 0) throw new ArgumentOutOfRangeException(nameof(commitAfterNoUpdateMs));
        PartialMinIntervalMs = partialMinIntervalMs;
        CandidateStableMs = candidateStableMs;
        MinTextDeltaChars = minTextDeltaChars;
        CommitAfterNoUpdateMs = commitAfterNoUpdateMs;
    }

    public string PreviousLine => _previous;
    public string CurrentLine => _current;

    /// <summary>
    /// Feed a partial / final caption from the backend transcript feed.
    /// <paramref name="isFinal"/> true → bypass throttle and commit immediately.
    /// </summary>
    public Snapshot OnPartial(string rawText, bool isFinal, long nowMs)
    {
        var text = Normalize(rawText);
        if (isFinal)
        {
            // A final is committed even when empty, which clears CurrentLine and moves the old
            // line to previous.
            return CommitInline(text, nowMs);
        }

        // Empty partial: nothing to paint.
        if (string.IsNullOrEmpty(text)) return Unchanged();

        // Sentence-final punctuation or particle: treat it like an AI final and
        // commit instead of waiting for the idle timeout.
        if (EndsWithSentencePunctuation(text))
        {
            return CommitInline(text, nowMs);
        }

        // Safeguard: if incoming partial is clearly a new segment (doesn't extend
        // current and is meaningfully shorter), commit current → previous and
        // replace immediately. Prevents short stale partials from masking new
        // long sentences during fast gameplay.
        if (IsNewSegment(_current, text))
        {
            var prev = _current;
            // An empty current line or one equal to the new text leaves PreviousLine as it was.
            if (!string.IsNullOrEmpty(prev) && !string.Equals(prev, text, StringComparison.Ordinal))
            {
                _previous = prev;
            }
            _current = text;
            _candidate = text;
            _candidateSetAtMs = nowMs;
            _lastPaintAtMs = nowMs;
            _currentIsFinal = false;
            return Snap(changed: true);
        }

        // Same as current → refresh candidate timer; nothing visible changes.
        if (string.Equals(text, _current, StringComparison.Ordinal))
        {
            _candidate = text;
            _candidateSetAtMs = nowMs;
            return Unchanged();
        }

        // Long jump that extends the current line: paint immediately once the
        // throttle window has passed, otherwise hold it as candidate.
        if (!string.IsNullOrEmpty(_current)
            && text.StartsWith(_current, StringComparison.Ordinal)
            && text.Length - _current.Length >= MinTextDeltaChars)
        {
            // long.MinValue marks "never painted"; checking it first avoids overflow in nowMs -
            // _lastPaintAtMs.
            if (_lastPaintAtMs == long.MinValue || nowMs - _lastPaintAtMs >= PartialMinIntervalMs)
            {
                _current = text;
                _candidate = text;
                _candidateSetAtMs = nowMs;
                _lastPaintAtMs = nowMs;
                _currentIsFinal = false;
                return Snap(changed: true);
            }

            // Else: stash as candidate; OnTick will paint after throttle.
            _candidate = text;
            _candidateSetAtMs = nowMs;
            return Unchanged();
        }

        // First partial of the session: paint immediately.
        if (string.IsNullOrEmpty(_current))
        {
            _current = text;
            _candidate = text;
            _candidateSetAtMs = nowMs;
            _lastPaintAtMs = nowMs;
            _currentIsFinal = false;
            return Snap(changed: true);
        }

        // Otherwise, hold as candidate — OnTick will paint after stability.
        if (!string.Equals(text, _candidate, StringComparison.Ordinal))
        {
            _candidate = text;
            _candidateSetAtMs = nowMs;
        }
        return Unchanged();
    }

    /// <summary>
    /// Commit a translation segment (VAD final / silence boundary).
    /// Current moves to previous and segment text becomes current.
    /// </summary>
    public Snapshot OnSegment(string segmentText, long nowMs)
    {
        var text = Normalize(segmentText);
        if (string.IsNullOrEmpty(text)) return Unchanged();
        return CommitInline(text, nowMs);
    }

    /// <summary>Called periodically to paint a stable candidate.</summary>
    public Snapshot OnTick(long nowMs)
    {
        var changed = false;

        if (!string.IsNullOrEmpty(_candidate)
            && !string.Equals(_candidate, _current, StringComparison.Ordinal))
        {
            var stableAge = nowMs - _candidateSetAtMs;
            var lagOk = _lastPaintAtMs == long.MinValue || nowMs - _lastPaintAtMs >= PartialMinIntervalMs;
            if (stableAge >= CandidateStableMs && lagOk)
            {
                _current = _candidate;
                _lastPaintAtMs = nowMs;
                _currentIsFinal = false;
                changed = true;
            }
        }

        // Idle fallback: after CommitAfterNoUpdateMs without updates, move the
        // current line to previous and clear current.
        if (!_currentIsFinal
            && !string.IsNullOrEmpty(_current)
            && string.Equals(_candidate, _current, StringComparison.Ordinal))
        {
            // Guarded so the long.MinValue sentinel never reaches the subtraction, where nowMs -
            // long.MinValue would overflow.
            var lastUpdateMs = Math.Max(_lastPaintAtMs, _candidateSetAtMs);
            var idle = lastUpdateMs == long.MinValue ? 0 : nowMs - lastUpdateMs;
            if (idle >= CommitAfterNoUpdateMs)
            {
                // Setting _currentIsFinal here stops this branch firing again on later ticks until
                // new text arrives.
                _previous = _current;
                _current = string.Empty;
                _candidate = string.Empty;
                _candidateSetAtMs = long.MinValue;
                _currentIsFinal = true;
                _lastPaintAtMs = nowMs;
                changed = true;
            }
        }

        return changed ? Snap(changed: true) : Unchanged();
    }

    /// <summary>Clear all lines when overlay disappears.</summary>
    public Snapshot Hide()
    {
        Reset();
        // Always reports Changed so the UI clears even if it was already empty.
        return new Snapshot(string.Empty, string.Empty, Changed: true);
    }

    public void Reset()
    {
        _previous = string.Empty;
        _current = string.Empty;
        _candidate = string.Empty;
        _candidateSetAtMs = long.MinValue;
        _lastPaintAtMs = long.MinValue;
        _currentIsFinal = false;
    }

    private Snapshot CommitInline(string text, long nowMs)
    {
        if (!string.IsNullOrEmpty(_current)
            && !string.Equals(_current, text, StringComparison.Ordinal))
        {
            // Only a non-empty, differing current line moves to previous, so repeated identical
            // finals keep the older history line.
            _previous = _current;
        }
        // A final equal to the previous line would otherwise show the same text twice; the
        // previous line is blanked instead.
        if (string.Equals(_previous, text, StringComparison.Ordinal))
        {
            _previous = string.Empty;
        }
        _current = text;
        _candidate = text;
        _candidateSetAtMs = nowMs;
        _lastPaintAtMs = nowMs;
        _currentIsFinal = true;
        return Snap(changed: true);
    }

    private Snapshot Snap(bool changed) => new(_previous, _current, changed);
    private Snapshot Unchanged() => new(_previous, _current, Changed: false);

    private static string Normalize(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        return s.Trim();
    }

    /// <summary>
    /// Detect a new speech segment: incoming partial does not extend the
    /// current painted line and is materially shorter.
    /// </summary>
    private bool IsNewSegment(string oldCurrent, string newPartial)
    {
        if (string.IsNullOrEmpty(oldCurrent)) return false;
        if (oldCurrent.Length < NewSegmentMinCurrentLen) return false;
        // Cutoff is a fraction of the current length: a 20-char line rejects partials of 12 chars
        // or more (20 × 0.6 = 12), so only clearly shorter text counts as a new segment.
        if (newPartial.Length >= oldCurrent.Length * NewSegmentMaxRatio) return false;
        // A partial that is a substring of the current line is treated as a backend rollback, not
        // a new segment.
        if (oldCurrent.Contains(newPartial, StringComparison.Ordinal)) return false;
        // Sharing the first three characters with the current line is read as a revision of the
        // same sentence, not a new one; for lines shorter than three characters the whole line is
        // the prefix.
        if (newPartial.StartsWith(oldCurrent.Substring(0, Math.Min(3, oldCurrent.Length)), StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>Thai sentence-final particles sorted longest-first so "นะครับ"
    /// matches before "ครับ" and before standalone "นะ".</summary>
    private static readonly string[] _thaiSentenceEndings = new[] { "นะครับ", "นะคะ", "ครับ", "ค่ะ", "นะ" };

    /// <summary>
    /// True when the text ends with sentence-final punctuation or a Thai
    /// sentence-final particle.
    /// </summary>
    private static bool EndsWithSentencePunctuation(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        var last = s[s.Length - 1];
        switch (last)
        {
            case '。':
            case '！':
            case '!':
            case '？':
            case '?':
            case '.':
            case '…':
                return true;
        }
        foreach (var ending in _thaiSentenceEndings)
        {
            if (s.EndsWith(ending, StringComparison.Ordinal)) return true;
        }
        return false;
    }
}
