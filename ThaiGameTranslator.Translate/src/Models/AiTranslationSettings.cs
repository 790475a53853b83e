#nullable enable

using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Translate.Models;

/// <summary>
/// Persisted configuration for the OpenAI-compatible AI translation provider.
/// API key is never logged or included in diagnostics.
/// </summary>
public sealed class AiTranslationSettings
{
    /// <summary>Provider kind — defaults to "openai_compatible".</summary>
    [JsonPropertyName("provider")]
    public string Provider { get; set; } = "openai_compatible";

    /// <summary>Base URL of the OpenAI-compatible endpoint, e.g. https://api.openai.com/v1</summary>
    [JsonPropertyName("base_url")]
    public string BaseUrl { get; set; } = "https://api.openai.com/v1";

    /// <summary>API key — treated as a secret, never logged.</summary>
    [JsonPropertyName("api_key")]
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>Model name, e.g. gpt-4.1-mini.</summary>
    [JsonPropertyName("model")]
    public string Model { get; set; } = string.Empty;

    /// <summary>Sampling temperature.  Default 0.2 for consistent translation.</summary>
    [JsonPropertyName("temperature")]
    public double Temperature { get; set; } = 0.2;

    /// <summary>Max tokens in the response.  Default 512 for dialogue segments.</summary>
    [JsonPropertyName("max_tokens")]
    public int MaxTokens { get; set; } = 512;

    /// <summary>HTTP timeout in seconds.  Default 30 s.</summary>
    [JsonPropertyName("timeout_seconds")]
    public int TimeoutSeconds { get; set; } = 30;
}
