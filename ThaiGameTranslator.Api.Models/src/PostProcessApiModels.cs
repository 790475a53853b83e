/*
 * Data records for a JSON post-processing exchange of Thai translation drafts. A request carries
 * style settings, an optional glossary, domain and app context, and a list of blocks. Each block
 * pairs its source text with a draft Thai text, plus optional OCR-repaired text and surrounding
 * context. A response block returns only a blockId and the polished Thai text.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record PostProcessApiBlockRequest
{
    [JsonPropertyName("blockId")]
    public string BlockId { get; init; } = string.Empty;

    [JsonPropertyName("sourceText")]
    public string SourceText { get; init; } = string.Empty;

    [JsonPropertyName("draftThaiText")]
    public string DraftThaiText { get; init; } = string.Empty;

    /// <summary>
    /// These optional fields stay null when the JSON omits them, unlike the strings above, which
    /// fall back to empty.
    /// </summary>
    [JsonPropertyName("ocrRepairedText")]
    public string? OcrRepairedText { get; init; }

    [JsonPropertyName("contextBefore")]
    public string? ContextBefore { get; init; }

    [JsonPropertyName("contextAfter")]
    public string? ContextAfter { get; init; }
}

public sealed record PostProcessAppContext
{
    [JsonPropertyName("app")]
    public string? App { get; init; }

    [JsonPropertyName("provider")]
    public string? Provider { get; init; }

    [JsonPropertyName("screenMode")]
    public string? ScreenMode { get; init; }

    [JsonPropertyName("neighborTexts")]
    public IReadOnlyList<string>? NeighborTexts { get; init; }

    /// <summary>
    /// Values are typed object?, so System.Text.Json deserializes them as JsonElement rather than
    /// concrete types.
    /// </summary>
    [JsonPropertyName("metadata")]
    public IReadOnlyDictionary<string, object?>? Metadata { get; init; }
}

public sealed record PostProcessApiRequest
{
    /// <summary>
    /// Initializers apply when the JSON omits a property: a request sending only "blocks" gets
    /// styleMode "general", contentType "Novel" and sourceKind "BrowserDom".
    /// </summary>
    [JsonPropertyName("styleMode")]
    public string StyleMode { get; init; } = "general";

    [JsonPropertyName("contentType")]
    public string ContentType { get; init; } = "Novel";

    [JsonPropertyName("sourceKind")]
    public string SourceKind { get; init; } = "BrowserDom";

    /// <summary>
    /// An omitted "blocks" yields an empty list rather than null.
    /// </summary>
    [JsonPropertyName("blocks")]
    public IReadOnlyList<PostProcessApiBlockRequest> Blocks { get; init; } = Array.Empty<PostProcessApiBlockRequest>();

    [JsonPropertyName("glossary")]
    public IReadOnlyDictionary<string, string>? Glossary { get; init; }

    [JsonPropertyName("domain")]
    public string? Domain { get; init; }

    [JsonPropertyName("appContext")]
    public PostProcessAppContext? AppContext { get; init; }
}

public sealed record PostProcessApiResponseBlock
{
    [JsonPropertyName("blockId")]
    public string BlockId { get; init; } = string.Empty;

    [JsonPropertyName("polishedThaiText")]
    public string PolishedThaiText { get; init; } = string.Empty;
}
