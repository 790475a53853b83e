namespace ThaiGameTranslator.Ocr.Services;

/// <summary>
/// Remembers the last <c>capacity</c> answers of another detector by text, so lines repeated
/// across capture cycles are detected once; the oldest answer is dropped first.
/// </summary>
public sealed class CachingLanguageDetector(ILanguageDetectionService inner, int capacity) : ILanguageDetectionService
{
    private readonly object _lock = new();
    private readonly Dictionary<string, LinkedListNode<(string Text, LanguageDetectionResult Result)>> _byText = new(StringComparer.Ordinal);
    private readonly LinkedList<(string Text, LanguageDetectionResult Result)> _order = new();

    public string Name => inner.Name;

    public bool IsAvailable => inner.IsAvailable;

    public async Task<LanguageDetectionResult> DetectAsync(string text, CancellationToken ct = default)
    {
        lock (_lock)
        {
            if (_byText.TryGetValue(text, out var hit))
            {
                _order.Remove(hit);
                _order.AddFirst(hit);
                return hit.Value.Result;
            }
        }
        LanguageDetectionResult result = await inner.DetectAsync(text, ct).ConfigureAwait(false);
        lock (_lock)
        {
            if (!_byText.ContainsKey(text))
            {
                _byText[text] = _order.AddFirst((text, result));
                if (_order.Count > Math.Max(1, capacity))
                {
                    _byText.Remove(_order.Last!.Value.Text);
                    _order.RemoveLast();
                }
            }
        }
        return result;
    }
}
