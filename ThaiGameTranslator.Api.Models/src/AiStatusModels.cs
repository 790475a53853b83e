/*
 * Defines the JSON shape of a status reply reporting whether the call succeeded, which translation
 * providers are available and which optional features are on. Each JsonPropertyName fixes the wire
 * key, so renaming a C# property leaves the JSON unchanged. The nested blocks start as new
 * instances, so a payload that omits "providers" or "features" still deserializes with every flag
 * false instead of a null block.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record AiProvidersStatusResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("providers")]
    public AiProvidersBlock Providers { get; init; } = new();

    [JsonPropertyName("features")]
    public AiFeaturesBlock Features { get; init; } = new();
}

public sealed record AiProvidersBlock
{
    [JsonPropertyName("deepl")]
    public AiProviderAvailability Deepl { get; init; } = new();

    [JsonPropertyName("gemini")]
    public AiProviderAvailability Gemini { get; init; } = new();

    [JsonPropertyName("openai")]
    public AiOpenAiAvailability Openai { get; init; } = new();
}

public sealed record AiProviderAvailability
{
    [JsonPropertyName("available")]
    public bool Available { get; init; }
}

/// <summary>
/// The OpenAI entry alone carries a second flag. Its PostprocessEnabled is separate from
/// Features.GptPostprocess, and nothing here keeps the two in step.
/// </summary>
public sealed record AiOpenAiAvailability
{
    [JsonPropertyName("available")]
    public bool Available { get; init; }

    [JsonPropertyName("postprocessEnabled")]
    public bool PostprocessEnabled { get; init; }
}

public sealed record AiFeaturesBlock
{
    [JsonPropertyName("gptPostprocess")]
    public bool GptPostprocess { get; init; }

    [JsonPropertyName("cloudVisionOcr")]
    public bool CloudVisionOcr { get; init; }
}
