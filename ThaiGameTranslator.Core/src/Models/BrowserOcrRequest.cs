/*
 * Carries a browser screen-region OCR request as JSON, with each init-only property bound to a
 * snake_case key through System.Text.Json attributes. Keys absent from the payload keep the
 * initializers shown, so required-looking strings default to empty and both rectangles to fresh
 * instances rather than null.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

public sealed record BrowserOcrRequest
{
    [JsonPropertyName("box_id")]
    public string BoxId { get; init; } = string.Empty;

    [JsonPropertyName("viewport_rect")]
    public BrowserOcrRect ViewportRect { get; init; } = new();

    [JsonPropertyName("document_rect")]
    public BrowserOcrRect DocumentRect { get; init; } = new();

    /// <summary>
    /// Defaults to 1 when the key is missing, so callers scaling by this value get an unchanged
    /// result instead of a zero product.
    /// </summary>
    [JsonPropertyName("device_pixel_ratio")]
    public double DevicePixelRatio { get; init; } = 1;

    [JsonPropertyName("page_url")]
    public string PageUrl { get; init; } = string.Empty;

    [JsonPropertyName("tab_id")]
    public int? TabId { get; init; }

    /// <summary>
    /// Falls back to "drag" when the payload omits this key.
    /// </summary>
    [JsonPropertyName("trigger")]
    public string Trigger { get; init; } = "drag";

    /// <summary>
    /// Has no initializer, so it stays null, not empty, when the key is absent.
    /// </summary>
    [JsonPropertyName("image_png_base64")]
    public string ImagePngBase64 { get; init; }

    [JsonPropertyName("force_cloud_vision")]
    public bool ForceCloudVision { get; init; }

    [JsonPropertyName("translation_mode")]
    public string? TranslationMode { get; init; }

    [JsonPropertyName("supports_partial_notice")]
    public bool SupportsPartialNotice { get; init; }

    [JsonPropertyName("target_lang")]
    public string? TargetLang { get; init; }

    [JsonPropertyName("page_title")]
    public string? PageTitle { get; init; }

    /// <summary>
    /// Nullable so a missing value stays distinguishable from a real scroll offset of zero.
    /// </summary>
    [JsonPropertyName("scroll_x")]
    public double? ScrollX { get; init; }

    [JsonPropertyName("scroll_y")]
    public double? ScrollY { get; init; }

    [JsonPropertyName("window_inner_width")]
    public int? WindowInnerWidth { get; init; }

    [JsonPropertyName("window_inner_height")]
    public int? WindowInnerHeight { get; init; }

    [JsonPropertyName("visual_viewport_scale")]
    public double? VisualViewportScale { get; init; }

    [JsonPropertyName("source_kind")]
    public string? SourceKind { get; init; }

    [JsonPropertyName("dom_source_text")]
    public string? DomSourceText { get; init; }

    [JsonPropertyName("html_lang")]
    public string? HtmlLang { get; init; }

    [JsonPropertyName("browser_locale")]
    public string? BrowserLocale { get; init; }

    [JsonPropertyName("surrounding_dom_text")]
    public string? SurroundingDomText { get; init; }

    [JsonPropertyName("source_key")]
    public string? SourceKey { get; init; }

    [JsonPropertyName("effective_lang")]
    public string? EffectiveLang { get; init; }

    [JsonPropertyName("selected_rec_model")]
    public string? SelectedRecModel { get; init; }

    [JsonPropertyName("lang_state_version")]
    public int? LangStateVersion { get; init; }
}
