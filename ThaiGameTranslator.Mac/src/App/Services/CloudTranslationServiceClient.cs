/*
 * Immutable records for cloud translation: a request item with source text and optional detection
 * metadata, a full translation result, and a lookup outcome, each keyed by ClientId.
 */
using System.Collections.Generic;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Only ClientId and SourceText are required; every other field defaults to null.
/// </summary>
public sealed record CloudTranslationItem(
    string ClientId,
    string SourceText,
    string? NormalizedSourceText = null,
    string? SourceLang = null,
    double? SourceLangConfidence = null,
    bool? IsSourceLangAmbiguous = null,
    string? TextSourceType = null,
    double? OcrConfidence = null,
    bool? IsTranslatable = null,
    string? SkipReason = null,
    string? ContextHint = null);

public sealed record CloudTranslationResult(
    string ClientId,
    string SourceText,
    string TranslatedText,
    string Provider,
    string Cache,
    bool SaveLocal,
    string? HitSource = null,
    string? SourceLang = null,
    string? NormalizedText = null,
    double? Quality = null,
    string? SkipReason = null,
    IReadOnlyList<string>? Warnings = null);

/// <summary>
/// No field has a default here, so callers must pass every value, even the nullable ones.
/// </summary>
public sealed record CloudTranslationLookupResult(
    string ClientId,
    bool Hit,
    string TranslatedText,
    string? HitSource,
    string? Provider,
    string? SourceLang,
    string? NormalizedText,
    double? Quality);
