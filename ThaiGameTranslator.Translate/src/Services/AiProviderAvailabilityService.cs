using ThaiGameTranslator.Translate.Models;

namespace ThaiGameTranslator.Translate.Services;

/// <summary>
/// Detects which AI providers are currently available within the current run.
/// Used by the fallback UI so the user can decide whether to enable OpenAI or
/// another provider for a given translation pass.
/// </summary>
public sealed class AiProviderAvailabilityService
{
    /// <summary>
    /// DeepLAvailable reads false unless an object initializer sets it.
    /// </summary>
    public bool DeepLAvailable { get; init; }

    public bool GeminiAvailable { get; init; } = true;

    public bool OpenTyphoonAvailable { get; init; } = true;

    private readonly OpenAIProviderConfig _openAiConfig;

    public AiProviderAvailabilityService(OpenAIProviderConfig openAiConfig)
    {
        // A null config falls back to a default instance, so _openAiConfig is never null
        // afterwards.
        _openAiConfig = openAiConfig ?? new OpenAIProviderConfig();
    }

    /// <summary>
    /// OpenAI counts as available only when the config reports availability and post-processing is
    /// enabled.
    /// </summary>
    public bool OpenAIAvailable => _openAiConfig.IsAvailable && _openAiConfig.PostProcessEnabled;

    /// <summary>
    /// Reason string that explains why OpenAI is or isn't available right now.
    /// </summary>
    public string OpenAIReason
    {
        get
        {
            // The checks run in the same order as OpenAIAvailable, so a missing key is reported
            // before a disabled post-process.
            if (!_openAiConfig.IsAvailable) return "openai_key_missing";
            if (!_openAiConfig.PostProcessEnabled) return "openai_postprocess_disabled";
            return "ok";
        }
    }

    /// <summary>
    /// Does the desktop still hold a local <c>OPENAI_API_KEY</c>? The UI surfaces this as a
    /// deprecation notice.
    /// </summary>
    public bool LocalOpenAiKeyPresent => _openAiConfig.IsAvailable;

    /// <summary>
    /// Deprecation message for the local OpenAI key footprint on the desktop. Returns
    /// <c>null</c> when the key is absent — caller should suppress the banner entirely.
    /// </summary>
    public string? LocalOpenAiKeyDeprecationNotice()
    {
        if (!LocalOpenAiKeyPresent) return null;
        return "OpenAILocalKeyDeprecated: OPENAI_API_KEY is set on the desktop. "
             + "The backend at /translate/postprocess now owns the OpenAI key — the local key is "
             + "only used as a dev-only fallback when the backend polish endpoint is unavailable. "
             + "Unset OPENAI_API_KEY to remove this notice.";
    }

    /// <summary>
    /// OpenTyphoonAvailable keeps its default of true.
    /// </summary>
    public static AiProviderAvailabilityService FromEnvironment(bool deeplAvailable, bool geminiAvailable)
    {
        var openAiConfig = OpenAIProviderConfig.FromEnvironment();
        return new AiProviderAvailabilityService(openAiConfig) { DeepLAvailable = deeplAvailable, GeminiAvailable = geminiAvailable };
    }

    public string AvailabilityLogLine()
    {
        // A reason is appended only when OpenAI is unavailable. Example suffix: "
        // reason=openai_key_missing".
        var openaiToken = OpenAIAvailable ? string.Empty : " reason=" + OpenAIReason;
        return $"AIProviderAvailability: deepl={DeepLAvailable} gemini={GeminiAvailable} " +
               $"openai={OpenAIAvailable} opentyphoon={OpenTyphoonAvailable}{openaiToken}";
    }

    public OpenAIProviderConfig OpenAIConfig => _openAiConfig;
}
