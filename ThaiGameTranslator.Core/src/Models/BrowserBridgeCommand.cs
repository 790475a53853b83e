/*
 * JSON shapes for data sent to or from a browser page: text blocks read from the page's DOM, with
 * their on-screen rectangle and reading pairs, and a refine-translation command. The attributes
 * pin the snake_case JSON keys, so renaming a C# property leaves the wire format unchanged.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

public sealed record BrowserDomBlock
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("text")]
    public string Text { get; init; } = string.Empty;

    [JsonPropertyName("rect")]
    public BrowserSelectionRect Rect { get; init; } = new();

    /// <summary>
    /// When the JSON omits this key, System.Text.Json keeps the initializer, so a block defaults to
    /// "paragraph".
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "paragraph";

    /// <summary>
    /// A block with no confidence key is read as fully confident (1.0).
    /// </summary>
    [JsonPropertyName("confidence")]
    public double Confidence { get; init; } = 1.0;

    /// <summary>
    /// Absent ruby_pairs yields an empty list rather than null; an explicit JSON null would still
    /// set null.
    /// </summary>
    [JsonPropertyName("ruby_pairs")]
    public IReadOnlyList<BrowserDomRubyPair> RubyPairs { get; init; } = [];
}

public sealed record BrowserDomRubyPair
{
    [JsonPropertyName("kanji")]
    public string Kanji { get; init; } = string.Empty;

    [JsonPropertyName("reading")]
    public string Reading { get; init; } = string.Empty;

    [JsonPropertyName("thai")]
    public string Thai { get; init; } = string.Empty;
}

/// <summary>
/// The trailing parameters are optional, so callers and deserialization may omit them and get null
/// or false.
/// </summary>
public sealed record BrowserBridgeRefineCommand(
    [property: JsonPropertyName("block_id")] string BlockId,
    [property: JsonPropertyName("source_text")] string SourceText,
    [property: JsonPropertyName("translated_text")] string TranslatedText,
    [property: JsonPropertyName("source_lang")] string SourceLang,
    [property: JsonPropertyName("target_lang")] string TargetLang,
    [property: JsonPropertyName("page_url")] string PageUrl,
    [property: JsonPropertyName("page_title")] string PageTitle,
    [property: JsonPropertyName("style_id")] string StyleId,
    [property: JsonPropertyName("cache_key")] string CacheKey,
    [property: JsonPropertyName("context_before")] string ContextBefore,
    [property: JsonPropertyName("context_after")] string ContextAfter,
    [property: JsonPropertyName("refine_style_id")] string? RefineStyleId = null,
    [property: JsonPropertyName("refine_style_label")] string? RefineStyleLabel = null,
    [property: JsonPropertyName("use_current_desktop_style")] bool UseCurrentDesktopStyle = false,
    [property: JsonPropertyName("ocr_repaired_text")] string? OcrRepairedText = null,
    [property: JsonPropertyName("domain")] string? Domain = null,
    [property: JsonPropertyName("context_app")] string? ContextApp = null,
    [property: JsonPropertyName("context_provider")] string? ContextProvider = null,
    [property: JsonPropertyName("context_screen_mode")] string? ContextScreenMode = null,
    [property: JsonPropertyName("context_neighbor_texts")] IReadOnlyList<string>? ContextNeighborTexts = null)
{
    // Type is not a constructor parameter, so every serialized command carries the fixed tag
    // "refine_translation" unless an initializer overrides it.
    [JsonPropertyName("type")]
    public string Type { get; init; } = "refine_translation";
}
