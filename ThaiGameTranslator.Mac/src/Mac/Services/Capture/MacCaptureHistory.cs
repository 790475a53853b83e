using System.Collections.ObjectModel;
using Avalonia.Threading;
using ThaiGameTranslator.App.Models;

namespace ThaiGameTranslator.Mac.Services.Capture;

/// <summary>
/// Thread-safe capture history: dedupe, insertion cap, and ordering tests live here instead of in the Avalonia shell.
/// </summary>
public sealed class MacCaptureHistory
{
    /// <summary>
    /// Guards _recent and _nextIndex; Rows is touched only on the UI thread.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<string, DateTime> _recent = new(StringComparer.Ordinal);
    private readonly int _maxRows;
    private readonly TimeSpan _dedupeWindow;
    private long _nextIndex;

    /// <summary>
    /// maxRows is clamped, so 10 becomes 50 and 5000 becomes 1000.
    /// </summary>
    public MacCaptureHistory(int maxRows = 300, TimeSpan? dedupeWindow = null)
    {
        _maxRows = Math.Clamp(maxRows, 50, 1000);
        _dedupeWindow = dedupeWindow ?? TimeSpan.FromSeconds(4);
    }

    public ObservableCollection<OcrDebugRowViewModel> Rows { get; } = new();

    public int MaxRows => _maxRows;

    public OcrDebugRowViewModel? Append(TranslatedOcrRegion r, bool showModelDiagnostics, long? latencyMs = null)
    {
        if (r == null) return null;
        // Anything worse than a harmless unchanged restatement stays visible
        // for diagnostics. A rejected mixed/Latin miss is not proof that the
        // game is finished: retire only the exact restatement we translated,
        // and keep that OCR tracker diagnostic row.
        bool unchangedRestatement = string.Equals(
            r.SkipReason, "translation_unchanged", StringComparison.Ordinal);
        // Only an unchanged restatement is dropped, and only when it carries no translation or
        // comes from the OCR tracker; every other skipped row is kept.
        if (r.IsSkipped && unchangedRestatement &&
            (string.IsNullOrWhiteSpace(r.TranslatedText) ||
             string.Equals(r.ProviderLabel, "OCR tracker", StringComparison.Ordinal)))
            return null;
        // A row with neither source nor original text has nothing to show.
        if (string.IsNullOrEmpty(r.SourceText) && string.IsNullOrEmpty(r.OriginalText)) return null;

        lock (_lock)
        {
            // Uses normalized text so minor OCR variations of one line share a dedupe key.
            var normalized = !string.IsNullOrEmpty(r.NormalizedText) ? r.NormalizedText : r.SourceText;
            var skAct = r.IsSkipped ? "S" : "T";
            var key = $"{normalized}|{r.TranslatedText}|{r.ProviderLabel}|{skAct}";
            var now = DateTime.UtcNow;
            // Skipped rows get a short window too: a visibly rotating Vulkan
            // miss otherwise fills hundreds of identical diagnostic/UI rows.
            var window = r.IsSkipped ? TimeSpan.FromSeconds(1) : _dedupeWindow;
            // Identical rows within the window are dropped, e.g. with 4s a repeat at 3s is ignored
            // but one at 5s is kept.
            if (_recent.TryGetValue(key, out var lastSeen) && now - lastSeen < window)
                return null;

            _recent[key] = now;
            // Pruning starts only past three times the row cap and removes keys unseen for two
            // minutes, so the map stays bounded without scanning on every append.
            if (_recent.Count > _maxRows * 3)
            {
                var cutoff = now - TimeSpan.FromMinutes(2);
                foreach (var old in _recent.Where(kvp => kvp.Value < cutoff).Select(kvp => kvp.Key).ToList())
                    _recent.Remove(old);
            }

            // The index comes from inside the lock, so indices stay unique and increasing across
            // threads.
            var vm = new OcrDebugRowViewModel
            {
                Index = ++_nextIndex,
                Timestamp = DateTime.Now,
                OriginalText = string.IsNullOrEmpty(r.OriginalText) ? r.SourceText : r.OriginalText,
                NormalizedText = r.NormalizedText ?? string.Empty,
                SourceText = r.SourceText ?? string.Empty,
                TranslatedText = r.TranslatedText ?? string.Empty,
                X = r.X,
                Y = r.Y,
                Width = r.Width,
                Height = r.Height,
                Confidence = r.Confidence,
                Source = r.TranslationSource,
                StyleId = r.StyleId ?? string.Empty,
                IsSkipped = r.IsSkipped,
                SkipReason = r.SkipReason ?? string.Empty,
                ProviderLabel = r.ProviderLabel ?? string.Empty,
                Provider = r.Provider ?? string.Empty,
                Cache = r.Cache ?? string.Empty,
                ShowModelDiagnostics = showModelDiagnostics,
                LatencyMs = latencyMs
            };

            // Off the UI thread the insert is posted, so the returned row may not be in Rows yet.
            if (Dispatcher.UIThread.CheckAccess())
                InsertAndTrim(vm);
            else
                Dispatcher.UIThread.Post(() => InsertAndTrim(vm));
            return vm;
        }
    }

    public void Clear()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Re-enters on the UI thread so Rows is cleared where bindings observe it.
            Dispatcher.UIThread.Post(Clear);
            return;
        }
        Rows.Clear();
        lock (_lock)
        {
            _recent.Clear();
            // Resetting the index makes numbering start again at 1.
            _nextIndex = 0;
        }
    }

    private void InsertAndTrim(OcrDebugRowViewModel vm)
    {
        // Newest rows go first, so trimming from the end drops the oldest.
        Rows.Insert(0, vm);
        while (Rows.Count > _maxRows)
            Rows.RemoveAt(Rows.Count - 1);
    }

    /// <summary>
    /// Only the roles admin and ceo, in any case, allow diagnostics; null or empty is denied.
    /// </summary>
    public static bool RoleAllowsModelDiagnostics(string? role) =>
        !string.IsNullOrEmpty(role) &&
        (string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase) ||
         string.Equals(role, "ceo", StringComparison.OrdinalIgnoreCase));
}
