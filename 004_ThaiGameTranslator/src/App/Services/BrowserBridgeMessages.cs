using System.Text.Json.Serialization;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// The extension's reply to an extract or crop-select command. Block rects are in
/// RectCoordinateSpace ("screen" when untagged), device pixels at DevicePixelRatio.
/// </summary>
public sealed record BrowserBridgeResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    [JsonPropertyName("url")]
    public string? Url { get; init; }

    [JsonPropertyName("blocks")]
    public IReadOnlyList<BrowserDomBlock> Blocks { get; init; } = Array.Empty<BrowserDomBlock>();

    [JsonPropertyName("rect_coordinate_space")]
    public string? RectCoordinateSpace { get; init; }

    [JsonPropertyName("device_pixel_ratio")]
    public double DevicePixelRatio { get; init; }

    /// <summary>The user cancelled a crop selection.</summary>
    [JsonPropertyName("cancelled")]
    public bool Cancelled { get; init; }

    [JsonPropertyName("selected_screen_rect")]
    public ScreenRect? SelectedScreenRect { get; init; }
}

/// <summary>The extension's answer to a browser_bridge_ping command.</summary>
public sealed record BrowserBridgePingResult
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("extension_id")]
    public string? ExtensionId { get; init; }

    [JsonPropertyName("browser")]
    public string? Browser { get; init; }
}

/// <summary>
/// An apply_translations command: where (display mode wire name), which pass (preview or final)
/// and the translated blocks.
/// </summary>
public sealed record BrowserApplyTranslationsOptions
{
    public string DisplayMode { get; init; } = "overlay";

    public string Phase { get; init; } = "preview";

    public string TargetLang { get; init; } = "th";

    public IReadOnlyList<BrowserApplyTranslationItem> Translations { get; init; } = Array.Empty<BrowserApplyTranslationItem>();
}

/// <summary>One translated DOM block; SourceHash lets the page skip a block whose text changed.</summary>
public sealed record BrowserApplyTranslationItem
{
    [JsonPropertyName("block_id")]
    public string BlockId { get; init; } = string.Empty;

    [JsonPropertyName("order")]
    public int Order { get; init; }

    [JsonPropertyName("source_hash")]
    public string SourceHash { get; init; } = string.Empty;

    [JsonPropertyName("original_text")]
    public string OriginalText { get; init; } = string.Empty;

    [JsonPropertyName("translated_text")]
    public string TranslatedText { get; init; } = string.Empty;

    [JsonPropertyName("provider")]
    public string Provider { get; init; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;
}

/// <summary>A clear_manga_overlays command; a null group clears every group.</summary>
public sealed record BrowserClearMangaOverlaysOptions
{
    public string? GroupId { get; init; }
}
