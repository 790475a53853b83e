using System;
using System.Collections.Generic;
using System.Threading;

namespace ThaiGameTranslator.Ocr.Services;

/// <summary>
/// Fixed-capacity, optional-TTL LRU cache keyed by <see cref="TranslationCacheKey"/>.
///
/// Design goals for OCR overlay hot path:
///   - O(1) lookup/promote/evict.
///   - Bounded memory regardless of how many regions the OCR engine produces per frame.
///   - Optional TTL so changing UI text (e.g. animated counters) eventually re-translates.
///   - Cheap observability (hit/miss/eviction counters via <see cref="Snapshot"/>).
///
/// The cache is NOT auto-pruned: expired entries are only dropped when <see cref="TryGet"/>
/// finds them. To clean up entries proactively, call <see cref="Clear"/> at session boundaries.
/// </summary>
public sealed class TranslationLruCache
{
    public const int DefaultCapacity = 5000;

    private readonly object _sync = new();
    private readonly LinkedList<Entry> _order = new();
    private readonly Dictionary<TranslationCacheKey, LinkedListNode<Entry>> _map;
    private readonly int _capacity;
    private readonly TimeSpan? _ttl;

    private long _hitCount;
    private long _missCount;
    private long _evictionCount;
    private long _expiredCount;

    public TranslationLruCache(int capacity = DefaultCapacity, TimeSpan? ttl = null)
    {
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "capacity must be > 0");
        }

        // Zero or negative TTL is rejected; null means entries never expire.
        if (ttl is { } t && t <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(ttl), ttl, "ttl must be > 0 when supplied");
        }

        _capacity = capacity;
        _ttl = ttl;
        _map = new Dictionary<TranslationCacheKey, LinkedListNode<Entry>>(capacity);
    }

    public int Capacity => _capacity;

    public TimeSpan? Ttl => _ttl;

    public int Count
    {
        get
        {
            lock (_sync)
            {
                return _map.Count;
            }
        }
    }

    public long HitCount => Interlocked.Read(ref _hitCount);

    public long MissCount => Interlocked.Read(ref _missCount);

    public long EvictionCount => Interlocked.Read(ref _evictionCount);

    public long ExpiredCount => Interlocked.Read(ref _expiredCount);

    /// <summary>
    /// Returns true when the key is present and not expired. Refreshes recency on hit.
    /// </summary>
    public bool TryGet(in TranslationCacheKey key, out string translatedText)
    {
        lock (_sync)
        {
            if (_map.TryGetValue(key, out var node))
            {
                // An entry is expired once the current time reaches ExpiresAt, so a lookup at that
                // exact moment misses.
                if (_ttl is { } ttl && DateTime.UtcNow >= node.Value.ExpiresAt)
                {
                    _order.Remove(node);
                    _map.Remove(key);
                    // An expired lookup counts as both expired and a miss, so the hit ratio
                    // includes it.
                    Interlocked.Increment(ref _expiredCount);
                    Interlocked.Increment(ref _missCount);
                    translatedText = string.Empty;
                    return false;
                }

                _order.Remove(node);
                // Moving the node to the front marks it most recently used, keeping the tail as
                // the next to evict.
                _order.AddFirst(node);
                translatedText = node.Value.Value;
                Interlocked.Increment(ref _hitCount);
                return true;
            }
        }

        Interlocked.Increment(ref _missCount);
        translatedText = string.Empty;
        return false;
    }

    /// <summary>
    /// Insert or refresh an entry. If capacity is exceeded, the LRU tail is evicted.
    /// </summary>
    public void Set(in TranslationCacheKey key, string translatedText)
    {
        if (translatedText is null)
        {
            translatedText = string.Empty;
        }

        // Without a TTL, DateTime.MaxValue stands for no expiry and the expiry check is skipped.
        var expiresAt = _ttl is { } ttl ? DateTime.UtcNow + ttl : DateTime.MaxValue;

        lock (_sync)
        {
            // Updating an existing key refreshes both its value and its expiry, and never evicts.
            if (_map.TryGetValue(key, out var existing))
            {
                existing.Value.Value = translatedText;
                existing.Value.ExpiresAt = expiresAt;
                _order.Remove(existing);
                _order.AddFirst(existing);
                return;
            }

            var node = new LinkedListNode<Entry>(new Entry
            {
                Key = key,
                Value = translatedText,
                ExpiresAt = expiresAt,
            });
            _order.AddFirst(node);
            _map[key] = node;

            // Only a new key can push the count past capacity, so at most one entry is evicted per
            // call.
            while (_map.Count > _capacity)
            {
                var victim = _order.Last!;
                _order.RemoveLast();
                _map.Remove(victim.Value.Key);
                Interlocked.Increment(ref _evictionCount);
            }
        }
    }

    /// <summary>
    /// Remove one entry explicitly (used when a region disappears and we want to reclaim memory).
    /// </summary>
    public bool Remove(in TranslationCacheKey key)
    {
        lock (_sync)
        {
            if (!_map.TryGetValue(key, out var node))
            {
                return false;
            }

            // Explicit removal does not change the eviction or expired counters.
            _order.Remove(node);
            _map.Remove(key);
            return true;
        }
    }

    /// <summary>
    /// Drop all entries. Observability counters are kept.
    /// </summary>
    public void Clear()
    {
        lock (_sync)
        {
            _order.Clear();
            _map.Clear();
        }
    }

    /// <summary>
    /// Human-friendly snapshot for runtime trace.
    /// </summary>
    public string FormatSnapshot()
    {
        // Counters are read one by one outside the lock, so the figures may come from slightly
        // different moments under concurrent use.
        var hits = HitCount;
        var misses = MissCount;
        var total = hits + misses;
        var ratio = total == 0 ? 0.0 : (double)hits / total;
        return $"lruCache count={Count}/{Capacity} ttl={(_ttl is null ? "none" : _ttl.Value.ToString())} " +
               $"hits={hits} misses={misses} hitRatio={ratio:F3} " +
               $"evictions={EvictionCount} expired={ExpiredCount}";
    }

    public TranslationLruCacheSnapshot Snapshot()
    {
        return new TranslationLruCacheSnapshot(Count, _capacity, HitCount, MissCount, EvictionCount, ExpiredCount);
    }

    private sealed class Entry
    {
        public TranslationCacheKey Key;
        public DateTime ExpiresAt;
        public string Value = string.Empty;
    }
}

public readonly record struct TranslationLruCacheSnapshot(
    int Count,
    int Capacity,
    long HitCount,
    long MissCount,
    long EvictionCount,
    long ExpiredCount)
{
    /// <summary>
    /// With no lookups yet the ratio is 0 rather than a division by zero.
    /// </summary>
    public double HitRatio => HitCount + MissCount == 0 ? 0.0 : (double)HitCount / (HitCount + MissCount);
}
