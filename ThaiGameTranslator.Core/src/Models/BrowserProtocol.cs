/*
 * Defines immutable records that map snake_case JSON fields from a browser page probe and OCR
 * diagnostics onto C# properties through System.Text.Json attributes. A probe response nests its
 * counters in a separate stats record. The options record holds two include flags and a target
 * hint. Property initializers supply the values that stay in place when a field is absent from the
 * payload.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

public sealed record BrowserOcrDiagnostics
{
    [JsonPropertyName("requested_rec_model")]
    public string? RequestedRecModel { get; init; }

    [JsonPropertyName("effective_rec_model")]
    public string? EffectiveRecModel { get; init; }

    [JsonPropertyName("effective_dict")]
    public string? EffectiveDict { get; init; }

    [JsonPropertyName("fallback_used")]
    public bool FallbackUsed { get; init; }

    [JsonPropertyName("fallback_reason")]
    public string? FallbackReason { get; init; }

    [JsonPropertyName("best_rejected_preview")]
    public string? BestRejectedPreview { get; init; }

    /// <summary>
    /// Nullable, so a payload without likely_dict_misconfig reads as null rather than false;
    /// FallbackUsed is a plain bool and cannot make that distinction, reading a missing field as
    /// false.
    /// </summary>
    [JsonPropertyName("likely_dict_misconfig")]
    public bool? LikelyDictMisconfig { get; init; }
}

public sealed record BrowserProbeResponse
{
    /// <summary>
    /// The "browser_probe" default, like "unknown" and "AiOcrRegion" below, is what remains when
    /// the JSON omits that field.
    /// </summary>
    [JsonPropertyName("source")]
    public string Source { get; init; } = "browser_probe";

    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    [JsonPropertyName("url")]
    public string? Url { get; init; }

    [JsonPropertyName("title")]
    public string? Title { get; init; }

    [JsonPropertyName("page_kind")]
    public string PageKind { get; init; } = "unknown";

    [JsonPropertyName("recommended_source_mode")]
    public string RecommendedSourceMode { get; init; } = "AiOcrRegion";

    /// <summary>
    /// Starts as an empty stats record, so a response without a stats field still gives readers a
    /// non-null Stats with all counters at zero.
    /// </summary>
    [JsonPropertyName("stats")]
    public BrowserProbeStats Stats { get; init; } = new();

    [JsonPropertyName("reason")]
    public string Reason { get; init; } = string.Empty;
}

public sealed record BrowserProbeStats
{
    /// <summary>
    /// Counters use int except the two text-character totals at the end, which use long; a JSON
    /// number beyond the int range in an int field makes System.Text.Json throw during
    /// deserialization.
    /// </summary>
    [JsonPropertyName("visible_text_chars")]
    public int VisibleTextChars { get; init; }

    [JsonPropertyName("total_text_chars")]
    public int TotalTextChars { get; init; }

    [JsonPropertyName("paragraph_blocks")]
    public int ParagraphBlocks { get; init; }

    [JsonPropertyName("article_blocks")]
    public int ArticleBlocks { get; init; }

    [JsonPropertyName("image_count")]
    public int ImageCount { get; init; }

    [JsonPropertyName("canvas_count")]
    public int CanvasCount { get; init; }

    [JsonPropertyName("largest_image_area_ratio")]
    public double LargestImageAreaRatio { get; init; }

    [JsonPropertyName("article_score")]
    public double ArticleScore { get; init; }

    [JsonPropertyName("nav_text_ratio")]
    public double NavTextRatio { get; init; }

    [JsonPropertyName("visible_image_count")]
    public int VisibleImageCount { get; init; }

    [JsonPropertyName("total_image_count")]
    public int TotalImageCount { get; init; }

    [JsonPropertyName("visible_image_area_ratio")]
    public double VisibleImageAreaRatio { get; init; }

    [JsonPropertyName("largest_visible_image_area_ratio")]
    public double LargestVisibleImageAreaRatio { get; init; }

    [JsonPropertyName("body_text_chars")]
    public long BodyTextChars { get; init; }

    [JsonPropertyName("article_text_chars")]
    public long ArticleTextChars { get; init; }
}

public sealed record BrowserProbeOptions
{
    /// <summary>
    /// Both include flags start true, so omitting them requests visible stats and article
    /// candidates.
    /// </summary>
    [JsonPropertyName("include_visible_stats")]
    public bool IncludeVisibleStats { get; init; } = true;

    [JsonPropertyName("include_article_candidates")]
    public bool IncludeArticleCandidates { get; init; } = true;

    [JsonPropertyName("target_hint")]
    public BrowserTargetHint TargetHint { get; init; }
}
