using System;
using System.Collections.Generic;

namespace ThaiGameTranslator.Ocr.Services;

/// <summary>
/// Per-region cooldown that prevents tight-frequency retranslation loops in the OCR overlay
/// pipeline. Each (styleId, normalizedText) fingerprint has a stored entry that includes the
/// last Thai translation we ever produced for it. As long as the entry is younger than the
/// configured <see cref="CooldownDuration"/>, callers should reuse the cached Thai instead
/// of issuing a new translation request.
///
/// This component complements <see cref="TranslationLruCache"/> at a tighter
/// grain: the LRU caches recent Thai outputs globally, whereas the cooldown tracks per-region
/// last-translate timestamps.
/// </summary>
public sealed class OcrTranslateCooldown
{
    private readonly TimeSpan _cooldown;
    private readonly object _lock = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    public OcrTranslateCooldown(TimeSpan? cooldown = null)
    {
        // Defaults to 10 seconds when no duration is given.
        _cooldown = cooldown ?? TimeSpan.FromSeconds(10);
    }

    public TimeSpan CooldownDuration => _cooldown;

    /// <summary>
    /// Try to reuse the most recent Thai translation if the fingerprint was sent less
    /// than <see cref="CooldownDuration"/> ago. Returns true and writes the cached Thai on hit.
    /// </summary>
    public bool TryGetCachedThai(string? styleId, string normalizedText, out string thai)
    {
        thai = string.Empty;
        if (string.IsNullOrEmpty(normalizedText))
            return false;

        var key = MakeKey(styleId, normalizedText);
        lock (_lock)
        {
            if (!_entries.TryGetValue(key, out var entry))
                return false;

            // An entry exactly at the cooldown age still counts as fresh; only strictly older
            // entries are skipped.
            if (DateTime.UtcNow - entry.SentAtUtc > _cooldown)
                return false;

            // A sent request with no result yet blocks retranslation but gives no Thai to reuse.
            if (string.IsNullOrEmpty(entry.Thai))
                return false;

            thai = entry.Thai;
            return true;
        }
    }

    /// <summary>
    /// Returns true when the same (styleId, normalizedText) has been sent recently enough
    /// that re-sending it would just reproduce the same Thai.
    /// </summary>
    public bool IsOnCooldown(string? styleId, string normalizedText)
    {
        if (string.IsNullOrEmpty(normalizedText))
            return false;

        var key = MakeKey(styleId, normalizedText);
        lock (_lock)
        {
            if (!_entries.TryGetValue(key, out var entry))
                return false;

            // Unlike TryGetCachedThai, this is true even while no Thai has been recorded, so a
            // pending request still blocks resends.
            return DateTime.UtcNow - entry.SentAtUtc <= _cooldown;
        }
    }

    /// <summary>
    /// Record that the caller has just submitted (styleId, normalizedText) for
    /// translation. The Thai payload is filled in later via
    /// <see cref="RecordResult"/>; until that happens the entry only blocks
    /// retranslation during the cooldown window.
    /// </summary>
    public void NotifySent(string? styleId, string normalizedText)
    {
        if (string.IsNullOrEmpty(normalizedText))
            return;

        var key = MakeKey(styleId, normalizedText);
        lock (_lock)
        {
            // Preserve the prior Thai (if any) so a pending translation does not
            // clobber an existing cached value.
            if (_entries.TryGetValue(key, out var existing))
            {
                // Restarts the cooldown from now while keeping any earlier Thai for reuse.
                _entries[key] = new Entry(DateTime.UtcNow, existing.Thai);
            }
            else
            {
                _entries[key] = new Entry(DateTime.UtcNow, string.Empty);
            }
        }
    }

    /// <summary>
    /// Record the Thai translation produced for a previously-sent request. Resets the
    /// cooldown window so the next poll returns the cached Thai until the entry ages out.
    /// </summary>
    public void RecordResult(string? styleId, string normalizedText, string? thai)
    {
        if (string.IsNullOrEmpty(normalizedText))
            return;

        var key = MakeKey(styleId, normalizedText);
        lock (_lock)
        {
            // A null result is stored as empty, which blocks resends for the cooldown but never
            // gives a cache hit.
            _entries[key] = new Entry(DateTime.UtcNow, thai ?? string.Empty);
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _entries.Clear();
        }
    }

    private static string MakeKey(string? styleId, string normalizedText)
    {
        // A null style and an empty style produce the same key.
        return (styleId ?? string.Empty) + "|" + normalizedText;
    }

    private readonly record struct Entry(DateTime SentAtUtc, string Thai);
}
