/*
 * Immutable JSON payload that tells the browser which manga overlays to apply. It carries a group
 * id, a layout defaulting to "grouped_bubble", the selected viewport rectangle in CSS units and
 * the overlay items, which default to empty.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

public sealed record BrowserApplyMangaOverlaysOptions
{
    [JsonPropertyName("group_id")]
    public string GroupId { get; init; } = string.Empty;

    [JsonPropertyName("layout")]
    public string Layout { get; init; } = "grouped_bubble";

    [JsonPropertyName("selected_rect_viewport_css")]
    public BrowserViewportRect SelectedRectViewportCss { get; init; } = default!;

    [JsonPropertyName("items")]
    public IReadOnlyList<BrowserMangaOverlayItem> Items { get; init; } = Array.Empty<BrowserMangaOverlayItem>();
}
