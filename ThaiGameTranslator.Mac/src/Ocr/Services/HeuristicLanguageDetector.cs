namespace ThaiGameTranslator.Ocr.Services;

/// <summary>
/// The script-rule detector (<see cref="FastGameLanguageDetector"/>) with every decision and its
/// reason written to the log, for diagnosing language routing.
/// </summary>
public sealed class HeuristicLanguageDetector(Action<string>? log) : ILanguageDetectionService
{
    private readonly FastGameLanguageDetector _rules = new();

    public string Name => "Heuristic";

    public bool IsAvailable => true;

    public Task<LanguageDetectionResult> DetectAsync(string text, CancellationToken ct = default)
    {
        LanguageDetectionResult result = _rules.Detect(text);
        log?.Invoke($"[lang] {result.LanguageCode ?? "und"} conf={result.Confidence:0.00} reliable={result.IsReliable} {result.Reason}");
        return Task.FromResult(result);
    }
}
