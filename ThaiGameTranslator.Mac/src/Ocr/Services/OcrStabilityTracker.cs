using System;
using System.Collections.Generic;

namespace ThaiGameTranslator.Ocr.Services;

/// <summary>
/// Tracks recently recognized OCR text regions so that single-frame transient
/// misreads do not leak downstream.
///
/// The tracker keeps a small rolling window of (normalizedText, X, Y) entries
/// per region across consecutive frames.  An OCR result is considered "stable"
/// when its key has appeared in at least <see cref="RequiredOccurrences"/>
/// frames inside the rolling window of <see cref="WindowFrames"/> frames --
/// where the first observation counts.
///
/// The required-occurrence threshold defaults to 2 (i.e. observed at least twice
/// inside the last 3 frames including the current one).
/// </summary>
public sealed class OcrStabilityTracker
{
    private readonly int _windowFrames;
    private readonly int _requiredOccurrences;
    private readonly int _boxTolerance;
    private readonly Queue<HashSet<TrackedKey>> _history = new();

    public OcrStabilityTracker(int windowFrames = 3, int requiredOccurrences = 2, int boxTolerance = 30)
    {
        // Values below 1 are clamped rather than rejected, so a window of 0 still keeps one prior
        // frame.
        _windowFrames = Math.Max(1, windowFrames);
        _requiredOccurrences = Math.Max(1, requiredOccurrences);
        // A tolerance of 0 requires an exact position match; 30 lets a box drift up to 30 pixels
        // on each axis between frames.
        _boxTolerance = Math.Max(0, boxTolerance);
    }

    public int WindowFrames => _windowFrames;
    public int RequiredOccurrences => _requiredOccurrences;

    public void Reset()
    {
        _history.Clear();
    }

    /// <summary>
    /// Query before calling RecordFrame for the current frame; otherwise the current frame would be
    /// counted twice.
    /// </summary>
    public bool IsStable(string normalizedText, int x, int y)
    {
        if (string.IsNullOrEmpty(normalizedText))
        {
            return false;
        }

        // A threshold of 1 means the current sighting alone is enough, so history is never
        // consulted.
        if (_requiredOccurrences <= 1)
        {
            return true;
        }

        // Count how many frames in the window contain a box near (x, y) with the
        // same normalized text. The current frame counts as its own occurrence
        // because it is recorded after this query.
        var occurrences = 1;
        // Each past frame adds at most one occurrence, however many matching boxes it holds. With
        // defaults, one match in the last 3 frames plus the current one gives 2 and passes.
        foreach (var frame in _history)
        {
            var matched = false;
            foreach (var entry in frame)
            {
                if (!string.Equals(entry.Text, normalizedText, StringComparison.Ordinal))
                {
                    continue;
                }

                if (Math.Abs(entry.X - x) <= _boxTolerance &&
                    Math.Abs(entry.Y - y) <= _boxTolerance)
                {
                    matched = true;
                    break;
                }
            }

            if (matched)
            {
                occurrences++;
                if (occurrences >= _requiredOccurrences)
                {
                    return true;
                }
            }
        }

        // Reached when the history is shorter than needed or has too few matches, so the first
        // sighting of new text is never stable unless the threshold is 1.
        return occurrences >= _requiredOccurrences;
    }

    /// <summary>
    /// Empty frames are still enqueued so the window keeps advancing and stale sightings age out.
    /// </summary>
    public void RecordFrame(IEnumerable<(string normalizedText, int x, int y)> regions)
    {
        var set = new HashSet<TrackedKey>();
        foreach (var (normalizedText, x, y) in regions)
        {
            if (string.IsNullOrEmpty(normalizedText))
            {
                continue;
            }

            set.Add(new TrackedKey(normalizedText, x, y));
        }

        _history.Enqueue(set);
        // Only the last windowFrames frames are kept; older ones are dropped oldest first.
        while (_history.Count > _windowFrames)
        {
            _history.Dequeue();
        }
    }

    private readonly record struct TrackedKey(string Text, int X, int Y);
}
