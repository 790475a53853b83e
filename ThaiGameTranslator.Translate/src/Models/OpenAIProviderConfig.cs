using System;

namespace ThaiGameTranslator.Translate.Models;

/// <summary>
/// Immutable configuration record for the real OpenAI provider.
/// </summary>
public sealed record OpenAIProviderConfig
{
    /// <summary>Gets or sets the api key.</summary>
    public string ApiKey { get; init; } = string.Empty;
    /// <summary>Gets or sets the model.</summary>
    public string Model { get; init; } = "gpt-4o-mini";
    /// <summary>Gets or sets the base url.</summary>
    public string BaseUrl { get; init; } = "https://api.openai.com/v1";
    /// <summary>Gets or sets the timeout ms.</summary>
    public int TimeoutMs { get; init; } = 30_000;
    /// <summary>Gets or sets whether post process enabled.</summary>
    public bool PostProcessEnabled { get; init; } = true;
    /// <summary>Gets whether this is available.</summary>
    public bool IsAvailable => !string.IsNullOrWhiteSpace(ApiKey);
    /// <summary>Performs from environment.</summary>
    public static OpenAIProviderConfig FromEnvironment()
    {
        // A missing key becomes empty, so IsAvailable reports false instead of failing.
        var apiKey  = Environment.GetEnvironmentVariable("OPENAI_API_KEY") ?? string.Empty;
        var model   = Environment.GetEnvironmentVariable("OPENAI_MODEL");
        var baseUrl = Environment.GetEnvironmentVariable("OPENAI_BASE_URL");
        var timeout = Environment.GetEnvironmentVariable("OPENAI_TIMEOUT_MS");
        var post    = Environment.GetEnvironmentVariable("OPENAI_POSTPROCESS_ENABLED");

        // Only trailing slashes are stripped from the base URL; a timeout that is non-numeric,
        // zero or negative falls back to 30000 ms; post-processing stays on unless set to "0",
        // "false" or "off".
        return new OpenAIProviderConfig
        {
            ApiKey              = apiKey.Trim(),
            Model               = string.IsNullOrWhiteSpace(model)   ? "gpt-4o-mini"                       : model.Trim(),
            BaseUrl             = string.IsNullOrWhiteSpace(baseUrl) ? "https://api.openai.com/v1"         : baseUrl.TrimEnd('/'),
            TimeoutMs           = int.TryParse(timeout, out int t) && t > 0 ? t : 30_000,
            PostProcessEnabled  = post is null
                                  || (!post.Equals("0",     StringComparison.Ordinal)
                                  &&  !post.Equals("false", StringComparison.OrdinalIgnoreCase)
                                  &&  !post.Equals("off",   StringComparison.OrdinalIgnoreCase)),
        };
    }
}
