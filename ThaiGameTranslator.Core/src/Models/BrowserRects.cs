using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>Rectangle sent with an extract command, or attached to a DOM block, in <see cref="CoordinateSpace"/>.</summary>
public sealed record BrowserSelectionRect
{
    [JsonPropertyName("x")]
    public int X { get; init; }

    [JsonPropertyName("y")]
    public int Y { get; init; }

    [JsonPropertyName("width")]
    public int Width { get; init; }

    [JsonPropertyName("height")]
    public int Height { get; init; }

    [JsonPropertyName("coordinate_space")]
    public BrowserRectSpace CoordinateSpace { get; init; }
}

/// <summary>Rectangle in the page viewport's CSS pixels (fractions kept).</summary>
public sealed record BrowserViewportRect
{
    [JsonPropertyName("x")]
    public double X { get; init; }

    [JsonPropertyName("y")]
    public double Y { get; init; }

    [JsonPropertyName("width")]
    public double Width { get; init; }

    [JsonPropertyName("height")]
    public double Height { get; init; }
}

/// <summary>One translated manga bubble the extension draws over the page.</summary>
public sealed record BrowserMangaOverlayItem
{
    [JsonPropertyName("client_id")]
    public string ClientId { get; init; } = string.Empty;

    [JsonPropertyName("row_index")]
    public int RowIndex { get; init; }

    [JsonPropertyName("source_text")]
    public string SourceText { get; init; } = string.Empty;

    [JsonPropertyName("translated_text")]
    public string TranslatedText { get; init; } = string.Empty;

    [JsonPropertyName("bbox_viewport_css")]
    public BrowserViewportRect BboxViewportCss { get; init; } = new();

    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;
}
