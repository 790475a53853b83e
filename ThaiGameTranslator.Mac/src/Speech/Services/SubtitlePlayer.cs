using ThaiGameTranslator.Speech.Models;

namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// Resolves the cached subtitle for an elapsed-ms position. Stateless:
/// the caller owns the clock.
/// </summary>
public sealed class SubtitlePlayer
{
    /// <summary>
    /// Sorted by StartMs, then Index. The binary search below relies on this order.
    /// </summary>
    private readonly CachedSubtitleEntry[] _entries;
    // Last resolved index. Playback is monotonic, so checking this entry (and the
    // next one) first makes the common case O(1). A backward seek just falls
    // through to the binary search.
    private int _lastIndex = -1;

    public SubtitlePlayer(IReadOnlyList<CachedSubtitleEntry> entries)
    {
        // Sort defensively — an interleaved/reordered transcript would break
        // the monotonic scan.
        _entries = entries.OrderBy(e => e.StartMs).ThenBy(e => e.Index).ToArray();
    }

    public int Count => _entries.Length;

    /// <summary>Index of the line to show at a given elapsed-ms position, or -1 for a gap/silence.</summary>
    public int IndexAt(long elapsedMs)
    {
        // Negative elapsed time is treated as before the first line, never as an error.
        if (_entries.Length == 0 || elapsedMs < 0)
        {
            return -1;
        }

        // Fast path: same line or the one right after — playback advances in order.
        if (_lastIndex >= 0 && _lastIndex < _entries.Length)
        {
            var last = _entries[_lastIndex];
            // EndMs is exclusive: at elapsedMs == EndMs the line is already off. At 1000–2000,
            // 2000 falls through to the next line.
            if (elapsedMs >= last.StartMs && elapsedMs < last.EndMs)
            {
                return _lastIndex;
            }

            var next = _lastIndex + 1;
            if (next < _entries.Length)
            {
                var candidate = _entries[next];
                // Only the next entry is checked, so a jump that skips two lines takes the slow
                // path.
                if (elapsedMs >= candidate.StartMs && elapsedMs < candidate.EndMs)
                {
                    _lastIndex = next;
                    return next;
                }
            }
        }

        // Slow path: seek / restart → binary search for the last entry starting
        // at or before elapsedMs, then check whether it is still on.
        int lo = 0, hi = _entries.Length - 1, found = -1;
        while (lo <= hi)
        {
            // Unsigned shift keeps the midpoint from overflowing even for very large lo + hi.
            var mid = (lo + hi) >>> 1;
            if (_entries[mid].StartMs <= elapsedMs)
            {
                found = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        if (found < 0)
        {
            return -1;
        }

        var entry = _entries[found];
        // Only the last entry starting at or before elapsedMs is checked, so an earlier, longer
        // entry that overlaps this time is never returned.
        if (elapsedMs < entry.EndMs)
        {
            _lastIndex = found;
            return found;
        }

        // Gap — remember where we are so crossing back into this silence is a
        // neighbour check, not a search.
        _lastIndex = found;
        return -1;
    }

    /// <summary>The entry to show at a given elapsed-ms position, or null for a gap/silence.</summary>
    public CachedSubtitleEntry? EntryAt(long elapsedMs)
    {
        var idx = IndexAt(elapsedMs);
        return idx >= 0 ? _entries[idx] : null;
    }

    /// <summary>
    /// True once playback is past the final line's end (or there are no lines).
    /// </summary>
    public bool IsExhausted(long elapsedMs)
    {
        // Strictly greater, so at exactly the last EndMs the player is not yet exhausted, although
        // IndexAt already reports a gap.
        return _entries.Length == 0 || elapsedMs > _entries[^1].EndMs;
    }
}
