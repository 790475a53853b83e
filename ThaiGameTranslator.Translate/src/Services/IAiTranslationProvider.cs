/*
 * Contract for an AI backend that reports whether it is configured and translates asynchronously.
 */
namespace ThaiGameTranslator.Translate.Services;

public interface IAiTranslationProvider
{
    bool IsConfigured { get; }
    Task<AiTranslationResult> TranslateAsync(AiTranslationRequest request, CancellationToken ct = default);
}
