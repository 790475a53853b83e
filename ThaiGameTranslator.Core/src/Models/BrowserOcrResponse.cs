/*
 * Defines the JSON payload for a browser OCR request, mapping each snake_case key to a C# property
 * through System.Text.Json name attributes. All properties are init-only, so values are fixed once
 * deserialization or an object initializer has set them. Keys missing from the JSON keep the
 * property defaults: an empty string for the required text fields, "local" for the engine, false
 * for plain flags and null for the optional fields.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// JSON response contract for a browser OCR request.
/// </summary>
public sealed record BrowserOcrResponse
{
    /// <summary>
    /// Defaults to an empty string, so a payload with no "box_id" yields "" rather than null.
    /// </summary>
    [JsonPropertyName("box_id")]
    public string BoxId { get; init; } = string.Empty;

    /// <summary>
    /// Like every plain bool here, this reads false when its key is missing, so a payload without
    /// "ok" counts as a failure.
    /// </summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    [JsonPropertyName("error_code")]
    public string? ErrorCode { get; init; }

    [JsonPropertyName("original_text")]
    public string OriginalText { get; init; } = string.Empty;

    [JsonPropertyName("translated_text")]
    public string TranslatedText { get; init; } = string.Empty;

    [JsonPropertyName("provider")]
    public string Provider { get; init; } = string.Empty;

    /// <summary>
    /// The JSON key "engine" differs from the property name, so only the attribute links them, and
    /// changing it breaks the mapping. A payload with no engine key reports "local".
    /// </summary>
    [JsonPropertyName("engine")]
    public string OcrEngine { get; init; } = "local";

    /// <summary>
    /// Nullable numbers keep a missing key (null) apart from a real zero, for example a remaining
    /// count of 0 versus no count sent.
    /// </summary>
    [JsonPropertyName("cloud_vision_remaining")]
    public int? CloudVisionRemaining { get; init; }

    [JsonPropertyName("cloud_vision_plan")]
    public string? CloudVisionPlan { get; init; }

    [JsonPropertyName("cloud_vision_quota_exhausted")]
    public bool CloudVisionQuotaExhausted { get; init; }

    [JsonPropertyName("source_text")]
    public string SourceText { get; init; } = string.Empty;

    [JsonPropertyName("raw_ocr_text")]
    public string? RawOcrText { get; init; }

    [JsonPropertyName("ocr_repair_applied")]
    public bool OcrRepairApplied { get; init; }

    [JsonPropertyName("learning_applied")]
    public bool LearningApplied { get; init; }

    [JsonPropertyName("learning_summary")]
    public string? LearningSummary { get; init; }

    [JsonPropertyName("confidence")]
    public double? Confidence { get; init; }

    /// <summary>
    /// Unlike the other flags, this is bool?, so a missing "cache_hit" stays null instead of
    /// reading as a cache miss.
    /// </summary>
    [JsonPropertyName("cache_hit")]
    public bool? CacheHit { get; init; }

    [JsonPropertyName("credits_used")]
    public int? CreditsUsed { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("source_kind")]
    public string? SourceKind { get; init; }

    [JsonPropertyName("low_confidence")]
    public bool LowConfidence { get; init; }

    [JsonPropertyName("suggest_redetect")]
    public bool SuggestRedetect { get; init; }

    [JsonPropertyName("partial_translation")]
    public bool PartialTranslation { get; init; }

    [JsonPropertyName("translated_char_count")]
    public int? TranslatedCharCount { get; init; }

    [JsonPropertyName("untranslated_char_count")]
    public int? UntranslatedCharCount { get; init; }

    [JsonPropertyName("untranslated_text")]
    public string? UntranslatedText { get; init; }

    [JsonPropertyName("char_limit")]
    public int? CharLimit { get; init; }

    [JsonPropertyName("partial_notice")]
    public string? PartialNotice { get; init; }

    [JsonPropertyName("target_lang")]
    public string? TargetLang { get; init; }

    [JsonPropertyName("notice")]
    public string? Notice { get; init; }

    [JsonPropertyName("effective_lang")]
    public string? EffectiveLang { get; init; }

    [JsonPropertyName("requested_rec_model")]
    public string? RequestedRecModel { get; init; }

    [JsonPropertyName("best_rejected_preview")]
    public string? BestRejectedPreview { get; init; }

    /// <summary>
    /// System.Text.Json fills this read-only interface with a list when the key is present, and
    /// leaves it null when the key is absent.
    /// </summary>
    [JsonPropertyName("reject_reasons")]
    public IReadOnlyList<string>? RejectReasons { get; init; }

    [JsonPropertyName("effective_rec_model")]
    public string? EffectiveRecModel { get; init; }

    [JsonPropertyName("effective_dict")]
    public string? EffectiveDict { get; init; }

    [JsonPropertyName("fallback_used")]
    public bool FallbackUsed { get; init; }

    [JsonPropertyName("fallback_reason")]
    public string? FallbackReason { get; init; }

    /// <summary>
    /// The nested diagnostics object is read with the same serializer and stays null when the key
    /// is missing.
    /// </summary>
    [JsonPropertyName("diagnostics")]
    public BrowserOcrDiagnostics? Diagnostics { get; init; }
}
