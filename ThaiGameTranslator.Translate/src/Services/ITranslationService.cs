/*
 * Contract for translating one request, either asynchronously with cancellation or synchronously.
 */
using ThaiGameTranslator.Translate.Models;

namespace ThaiGameTranslator.Translate.Services;

public interface ITranslationService
{
    Task<TranslationResult> TranslateAsync(TranslationRequest request, CancellationToken ct = default);
    TranslationResult Translate(TranslationRequest request);
}
