/*
 * Keeps the newest-first voice results capped at MaxRows. It drops a repeat when the same source,
 * translation and provider arrive within the dedupe window. The _recent map stores the last
 * accepted UTC time per key, and Clear resets rows, map and index together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ThaiGameTranslator.Mac.Services.Voice;

/// <summary>
/// เก็บผลแปลเสียง realtime ล่าสุด (ใหม่สุดอยู่บน) จำกัดที่ <see cref="MaxRows"/>
/// และตัดผลซ้ำของประโยคเดิมที่เข้ามาภายใน dedupe window (default 4 วินาที)
/// </summary>
public sealed class VoiceHistoryStore
{
    private readonly TimeSpan _dedupeWindow;
    private readonly Dictionary<string, DateTime> _recent = new(StringComparer.Ordinal);
    private long _nextIndex;

    public ObservableCollection<VoiceHistoryRow> Rows { get; } = new();

    public VoiceHistoryStore(int maxRows = 300, TimeSpan? dedupeWindow = null)
    {
        // 20 becomes 50 and 5000 becomes 1000.
        MaxRows = Math.Clamp(maxRows, 50, 1000);
        _dedupeWindow = dedupeWindow ?? TimeSpan.FromSeconds(4);
    }

    public int MaxRows { get; }

    /// <summary>
    /// เพิ่มแถวใหม่ หรือคืน <c>null</c> ถ้าข้อความต้นฉบับว่างหรือถูก dedupe
    /// </summary>
    public VoiceHistoryRow? Append(
        string sourceText,
        string translatedText,
        string providerLabel,
        long? latencyMs)
    {
        sourceText ??= string.Empty;
        translatedText ??= string.Empty;
        if (sourceText.Length == 0)
            return null;

        // Including the provider means the same text from a different provider is never deduped.
        var key = $"{sourceText}|{translatedText}|{providerLabel}|T";
        var now = DateTime.UtcNow;
        // Dropped repeats don't refresh the stored time. With a 4 s window, a repeat at 3 s is
        // dropped and one at 4.5 s is accepted.
        if (_recent.TryGetValue(key, out var at) && now - at < _dedupeWindow)
            return null;
        _recent[key] = now;

        // จำกัดขนาด cache ของ key ล่าสุด
        if (_recent.Count > MaxRows * 3)
        {
            // Runs only above 3×MaxRows keys (900 for 300) and removes keys older than two
            // minutes, so recent keys can keep the count above that limit.
            var cutoff = now - TimeSpan.FromMinutes(2);
            foreach (var stale in _recent.Where(kv => kv.Value < cutoff).Select(kv => kv.Key).ToList())
                _recent.Remove(stale);
        }

        // The index is pre-incremented, so rows start at 1.
        var row = new VoiceHistoryRow
        {
            Index = ++_nextIndex,
            Timestamp = DateTime.Now,
            SourceText = sourceText,
            TranslatedText = translatedText,
            ProviderLabel = providerLabel ?? string.Empty,
            LatencyMs = latencyMs,
        };
        // New rows go on top, and the oldest are trimmed from the bottom.
        Rows.Insert(0, row);
        while (Rows.Count > MaxRows)
            Rows.RemoveAt(Rows.Count - 1);
        return row;
    }

    public void Clear()
    {
        Rows.Clear();
        _recent.Clear();
        _nextIndex = 0;
    }
}
