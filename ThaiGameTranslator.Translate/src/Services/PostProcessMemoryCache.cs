using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ThaiGameTranslator.Translate.Services;

/// <summary>
/// In-memory response cache for Translate Stage-2 polish.
///
/// The cache is process-scoped and zero-IO, so cache hits cost effectively nothing.
///
/// Key inputs: source_hash + draft_thai_hash + style_mode + glossary_hash
/// + post_process_provider + model. Any change in those invalidates the entry — the caller
/// is responsible for hashing those components before calling Get/Put.
///
/// LRU eviction: a simple cap (default 5,000) with timestamp-ordered eviction. When the cap
/// is exceeded, the <see cref="EvictBatch"/> least recently used entries are dropped in bulk
/// to avoid sorting on every insert.
/// </summary>
public sealed class PostProcessMemoryCache
{
    /// <summary>
    /// Ordinal comparison matches ComputeKey, which lowercases only the style and provider fields,
    /// so hash and model case stay significant.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _store = new(StringComparer.Ordinal);
    private const int SoftCap = 5_000;
    private const int EvictBatch = 200;

    /// <summary>Lookup. Returns true on hit and writes the cached polished text to <paramref name="polished"/>.</summary>
    public bool TryGet(string key, out string polished)
    {
        if (_store.TryGetValue(key, out var entry))
        {
            // Entry is a class, so the timestamp is updated in place without replacing the
            // dictionary value; this is what makes eviction favour recently read keys.
            entry.LastAccessTicks = DateTime.UtcNow.Ticks;
            polished = entry.Polished;
            return true;
        }
        polished = string.Empty;
        return false;
    }

    /// <summary>Insert or update. Evicts the oldest entries if we exceed <see cref="SoftCap"/>.</summary>
    public void Put(string key, string polished)
    {
        if (string.IsNullOrEmpty(key)) return;
        if (string.IsNullOrWhiteSpace(polished)) return; // never cache empty output

        _store[key] = new Entry { Polished = polished, LastAccessTicks = DateTime.UtcNow.Ticks };

        // Eviction only runs once the count passes 5,000, and then drops 200 entries at once,
        // leaving about 4,801; sorting a snapshot of every entry costs O(n log n) per eviction.
        if (_store.Count <= SoftCap) return;

        // LRU eviction: drop the oldest EvictBatch entries.
        var oldestKeys = _store
            .OrderBy(kv => kv.Value.LastAccessTicks)
            .Take(EvictBatch)
            .Select(kv => kv.Key)
            .ToList();
        // TryRemove tolerates keys already removed by a concurrent Put or Clear.
        foreach (var k in oldestKeys) _store.TryRemove(k, out _);
    }

    /// <summary>Wipe everything (useful when a style profile / glossary changes mid-run).</summary>
    public void Clear() => _store.Clear();

    /// <summary>Current cached entry count (observability).</summary>
    public int Count => _store.Count;

    /// <summary>Build the 6-component cache key used by callers.</summary>
    public static string ComputeKey(
        string sourceHash,
        string draftThaiHash,
        string? styleMode,
        string? glossaryHash,
        string? postProcessProvider,
        string? model)
    {
        // Concatenate with separator unlikely to appear in any single field.
        var sb = new StringBuilder(160);
        sb.Append(sourceHash ?? string.Empty).Append('|');
        sb.Append(draftThaiHash ?? string.Empty).Append('|');
        // Style and provider are lowercased so "Wuxia" and "wuxia" share an entry; a null field
        // becomes an empty segment, so null and "" give the same key.
        sb.Append((styleMode ?? string.Empty).ToLowerInvariant()).Append('|');
        sb.Append(glossaryHash ?? string.Empty).Append('|');
        sb.Append((postProcessProvider ?? string.Empty).ToLowerInvariant()).Append('|');
        sb.Append(model ?? string.Empty);
        return sb.ToString();
    }

    /// <summary>Convenience: SHA1 of the text, truncated to 16 hex chars, used for both source and draft components.</summary>
    public static string Hash16(string? text)
    {
        // Null and empty text give an empty hash, so they share one key component.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        using var sha = SHA1.Create();
        // UTF-8 bytes are hashed, so the same Thai text always gives the same key whatever the
        // string's origin.
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
        var sb = new StringBuilder(2 * bytes.Length);
        foreach (var b in bytes) sb.Append(b.ToString("x2"));
        // collapse to 16 hex chars — collision-resistant enough for cache keys.
        return sb.ToString()[..16];
    }

    private sealed class Entry
    {
        public string Polished     = string.Empty;
        public long   LastAccessTicks;
    }
}
