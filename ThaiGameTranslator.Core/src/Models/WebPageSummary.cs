/*
 * Carries what the browser extension reports about a visible page, along with the shape of the
 * decision on how to read it. WebPageSummary holds metadata, structural counts and an optional
 * summary of the largest text block. WebTextBlockSummary breaks that block down by script and link
 * density. WebContentRoutingDecision bundles a classification, score and action, whether to use
 * DOM text or skip OCR, and the reason codes behind them. Each JSON property is bound to a
 * snake_case name, so the extension's field names must match these attributes exactly.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>Structure and metadata of the visible page, as the extension's summarize_page reports it.</summary>
public sealed record WebPageSummary
{
    [JsonPropertyName("url")] public string? Url { get; init; }
    /// <summary>
    /// Unlike the other strings, Host defaults to empty rather than null when the extension omits
    /// it.
    /// </summary>
    [JsonPropertyName("host")] public string Host { get; init; } = string.Empty;
    [JsonPropertyName("lang")] public string? Lang { get; init; }
    [JsonPropertyName("title")] public string? Title { get; init; }

    /// <summary>
    /// Omitted counts deserialize as 0, so a missing field cannot be told apart from a real zero.
    /// </summary>
    [JsonPropertyName("visible_text_length")] public int VisibleTextLength { get; init; }
    [JsonPropertyName("link_text_length")] public int LinkTextLength { get; init; }
    [JsonPropertyName("paragraph_count")] public int ParagraphCount { get; init; }
    [JsonPropertyName("long_paragraph_count")] public int LongParagraphCount { get; init; }
    [JsonPropertyName("text_line_count")] public int TextLineCount { get; init; }
    [JsonPropertyName("long_text_line_count")] public int LongTextLineCount { get; init; }
    [JsonPropertyName("heading_count")] public int HeadingCount { get; init; }
    [JsonPropertyName("main_candidate_count")] public int MainCandidateCount { get; init; }
    [JsonPropertyName("image_count")] public int ImageCount { get; init; }
    [JsonPropertyName("video_count")] public int VideoCount { get; init; }
    [JsonPropertyName("canvas_count")] public int CanvasCount { get; init; }
    [JsonPropertyName("button_count")] public int ButtonCount { get; init; }
    [JsonPropertyName("input_count")] public int InputCount { get; init; }
    /// <summary>
    /// This is the page-wide Hangul count; LargestTextBlock carries its own count for that block
    /// alone.
    /// </summary>
    [JsonPropertyName("hangul_char_count")] public int HangulCharCount { get; init; }
    /// <summary>
    /// Null when the extension sends no largest block.
    /// </summary>
    [JsonPropertyName("largest_text_block")] public WebTextBlockSummary? LargestTextBlock { get; init; }

    [JsonPropertyName("meta_description")] public string? MetaDescription { get; init; }
    [JsonPropertyName("og_type")] public string? OgType { get; init; }
    [JsonPropertyName("og_title")] public string? OgTitle { get; init; }
    [JsonPropertyName("og_description")] public string? OgDescription { get; init; }
    [JsonPropertyName("twitter_title")] public string? TwitterTitle { get; init; }
    [JsonPropertyName("canonical_url")] public string? CanonicalUrl { get; init; }
    /// <summary>
    /// Null rather than an empty list when absent, so readers must check for null.
    /// </summary>
    [JsonPropertyName("schema_types")] public IReadOnlyList<string>? SchemaTypes { get; init; }
    [JsonPropertyName("schema_headline")] public string? SchemaHeadline { get; init; }
}

/// <summary>Text size and script counts of the page's largest text block.</summary>
public sealed record WebTextBlockSummary
{
    [JsonPropertyName("visible_text_length")] public int VisibleTextLength { get; init; }
    [JsonPropertyName("latin_char_count")] public int LatinCharCount { get; init; }
    [JsonPropertyName("japanese_char_count")] public int JapaneseCharCount { get; init; }
    [JsonPropertyName("chinese_char_count")] public int ChineseCharCount { get; init; }
    [JsonPropertyName("hangul_char_count")] public int HangulCharCount { get; init; }
    /// <summary>
    /// A fraction stored as a double; it is 0 when omitted.
    /// </summary>
    [JsonPropertyName("link_density")] public double LinkDensity { get; init; }
}

/// <summary>How a page should be read (DOM text or OCR) and why.</summary>
public sealed record WebContentRoutingDecision(
    WebContentClassification Classification,
    int Score,
    WebContentRoutingAction RoutingAction,
    bool ShouldUseDom,
    bool ShouldSkipOcr,
    string RecommendedSourceMode,
    string Reason,
    WebContentConfidence Confidence,
    int StructureScore,
    int MetadataScore,
    IReadOnlyList<string> NegativeReasonCodes,
    IReadOnlyList<string> ReasonCodes);
