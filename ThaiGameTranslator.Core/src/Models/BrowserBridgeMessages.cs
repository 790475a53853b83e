using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>The extension's reply to an extract / crop command: the page's text blocks and where they sit.</summary>
public sealed record BrowserBridgeResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    [JsonPropertyName("cancelled")] public bool Cancelled { get; init; }
    [JsonPropertyName("error")] public string? Error { get; init; }
    [JsonPropertyName("error_code")] public string? ErrorCode { get; init; }
    [JsonPropertyName("url")] public string? Url { get; init; }
    [JsonPropertyName("blocks")] public IReadOnlyList<BrowserDomBlock> Blocks { get; init; } = [];

    /// <summary>Space of the blocks' rects ("screen" when absent).</summary>
    [JsonPropertyName("rect_coordinate_space")] public string? RectCoordinateSpace { get; init; }
    [JsonPropertyName("device_pixel_ratio")] public double DevicePixelRatio { get; init; }

    /// <summary>The region the user dragged for select_crop_region, in device pixels.</summary>
    [JsonPropertyName("selected_screen_rect")] public ScreenRect? SelectedScreenRect { get; init; }
}

/// <summary>The extension's answer to browser_bridge_ping.</summary>
public sealed record BrowserBridgePingResult
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    [JsonPropertyName("extension_id")] public string? ExtensionId { get; init; }
    [JsonPropertyName("browser")] public string? Browser { get; init; }
}

/// <summary>apply_translations: which translations to show on the page and how.</summary>
public sealed record BrowserApplyTranslationsOptions
{
    /// <summary>Wire form of <see cref="BrowserDomDisplayMode"/>.</summary>
    public string DisplayMode { get; init; } = "overlay";

    /// <summary>"draft", "preview" or "postprocess".</summary>
    public string Phase { get; init; } = "preview";

    public string? TargetLang { get; init; }
    public IReadOnlyList<BrowserApplyTranslationItem> Translations { get; init; } = [];
}

/// <summary>One block's translation as sent to the page.</summary>
public sealed record BrowserApplyTranslationItem
{
    [JsonPropertyName("block_id")] public string BlockId { get; init; } = string.Empty;
    [JsonPropertyName("order")] public int Order { get; init; }
    [JsonPropertyName("source_hash")] public string SourceHash { get; init; } = string.Empty;
    [JsonPropertyName("original_text")] public string OriginalText { get; init; } = string.Empty;
    [JsonPropertyName("translated_text")] public string TranslatedText { get; init; } = string.Empty;
    [JsonPropertyName("provider")] public string Provider { get; init; } = string.Empty;
    [JsonPropertyName("status")] public string Status { get; init; } = string.Empty;
}

/// <summary>clear_manga_overlays: the overlay group to remove (null = all).</summary>
public sealed record BrowserClearMangaOverlaysOptions
{
    public string? GroupId { get; init; }
}
