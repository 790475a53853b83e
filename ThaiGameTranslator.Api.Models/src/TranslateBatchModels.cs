/*
 * Immutable records describe one batch translation item and its kanji-reading pairs, mapped to
 * snake_case JSON keys through System.Text.Json attributes; an item can nest a list of pairs.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// Thai is left out of written JSON when null, so a pair built from kanji and reading alone
/// serializes with just those two keys.
/// </summary>
public sealed record TranslateBatchRubyPair(
    [property: JsonPropertyName("kanji")] string Kanji,
    [property: JsonPropertyName("reading")] string Reading,
    [property: JsonPropertyName("thai"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Thai = null);

/// <summary>
/// RubyPairs is dropped from output when null, while the other optional members are written as
/// explicit JSON nulls; record equality compares RubyPairs by list reference, not elements.
/// </summary>
public sealed record TranslateBatchItemRequest(
    [property: JsonPropertyName("client_id")] string ClientId,
    [property: JsonPropertyName("source_text")] string SourceText,
    [property: JsonPropertyName("source_lang")] string? SourceLang = null,
    [property: JsonPropertyName("source_lang_confidence")] double? SourceLangConfidence = null,
    [property: JsonPropertyName("normalized_source_text")] string? NormalizedSourceText = null,
    [property: JsonPropertyName("text_source")] string? TextSource = null,
    [property: JsonPropertyName("ocr_confidence")] double? OcrConfidence = null,
    [property: JsonPropertyName("is_translatable")] bool? IsTranslatable = null,
    [property: JsonPropertyName("skip_reason")] string? SkipReason = null,
    [property: JsonPropertyName("context_hint")] string? ContextHint = null,
    [property: JsonPropertyName("ruby_pairs"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<TranslateBatchRubyPair>? RubyPairs = null);
