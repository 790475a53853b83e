/*
 * Records define the JSON shape of a post-processing exchange. A request carries draft Thai text
 * blocks, a glossary and two preservation flags, and a response returns polished text per block.
 * System.Text.Json maps each property to a snake_case name through JsonPropertyName, so renaming a
 * C# property leaves the wire format unchanged.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Translate.Models;

public sealed record PostProcessRequest
{
    /// <summary>
    /// Defaults to an empty array, so a JSON body without this key deserializes to an empty list
    /// rather than null.
    /// </summary>
    [JsonPropertyName("blocks")]
    public IReadOnlyList<PostProcessBlock> Blocks { get; init; } = Array.Empty<PostProcessBlock>();

    [JsonPropertyName("glossary")]
    public IReadOnlyList<PostProcessGlossaryItem> Glossary { get; init; } = Array.Empty<PostProcessGlossaryItem>();

    /// <summary>
    /// Both flags default to true when the JSON omits them.
    /// </summary>
    [JsonPropertyName("preserve_placeholders")]
    public bool PreservePlaceholders { get; init; } = true;

    [JsonPropertyName("preserve_line_breaks")]
    public bool PreserveLineBreaks { get; init; } = true;
}

public sealed record PostProcessBlock
{
    [JsonPropertyName("block_id")]
    public string BlockId { get; init; } = string.Empty;

    [JsonPropertyName("source_text")]
    public string SourceText { get; init; } = string.Empty;

    [JsonPropertyName("draft_thai_text")]
    public string DraftThaiText { get; init; } = string.Empty;

    /// <summary>
    /// Omitted style and content type fall back to general and novel respectively.
    /// </summary>
    [JsonPropertyName("style_mode")]
    public string StyleMode { get; init; } = "general";

    [JsonPropertyName("content_type")]
    public string ContentType { get; init; } = "novel";

    [JsonPropertyName("page_url")]
    public string PageUrl { get; init; } = string.Empty;

    [JsonPropertyName("context_before")]
    public string ContextBefore { get; init; } = string.Empty;

    [JsonPropertyName("context_after")]
    public string ContextAfter { get; init; } = string.Empty;
}

public sealed record PostProcessGlossaryItem
{
    [JsonPropertyName("source")]
    public string Source { get; init; } = string.Empty;

    [JsonPropertyName("target")]
    public string Target { get; init; } = string.Empty;
}

public sealed record PostProcessResponse
{
    [JsonPropertyName("blocks")]
    public IReadOnlyList<PostProcessResponseBlock> Blocks { get; init; } = Array.Empty<PostProcessResponseBlock>();
}

public sealed record PostProcessResponseBlock
{
    /// <summary>
    /// Carries the same block_id key as PostProcessBlock and is the only identifier in a response
    /// block.
    /// </summary>
    [JsonPropertyName("block_id")]
    public string BlockId { get; init; } = string.Empty;

    [JsonPropertyName("polished_thai_text")]
    public string PolishedThaiText { get; init; } = string.Empty;
}
