using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>Optional knobs for extract_page_full bridge command; defaults preserve legacy behavior.</summary>
public sealed record BrowserExtractFullPageOptions
{
    /// <summary>auto | article | paragraphs | viewport</summary>
    [JsonPropertyName("mode")]
    public string Mode { get; init; } = "article";

    /// <summary>
    /// Default of 200 keeps the bridge's legacy block limit when the caller sets nothing.
    /// </summary>
    [JsonPropertyName("max_blocks")]
    public int MaxBlocks { get; init; } = 200;

    [JsonPropertyName("include_visible_rects")]
    public bool IncludeVisibleRects { get; init; } = true;

    /// <summary>
    /// Empty by default; the JSON property is still written as an empty string.
    /// </summary>
    [JsonPropertyName("context_hint")]
    public string ContextHint { get; init; } = string.Empty;
}
