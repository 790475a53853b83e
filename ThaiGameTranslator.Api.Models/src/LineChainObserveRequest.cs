/*
 * Defines the JSON request and response records for recording which source line followed another,
 * asking which lines are likely to come after a given text, and returning synthesized speech.
 * Every property maps to a snake_case JSON name through JsonPropertyName, so renaming a C#
 * property does not change the wire format, while editing the attribute string does.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace ThaiGameTranslator.Api.Models;
/// <summary>
/// Reports that NextText followed PrevText for one language pair and style; because TranslatedText
/// has a default value, callers can construct the record without it.
/// </summary>
public sealed record LineChainObserveRequest(
    [property: JsonPropertyName("prev_text")] string PrevText,
    [property: JsonPropertyName("next_text")] string NextText,
    [property: JsonPropertyName("source_lang")] string SourceLang,
    [property: JsonPropertyName("target_lang")] string TargetLang,
    [property: JsonPropertyName("style_id")] string StyleId,
    // Optional.
    [property: JsonPropertyName("translated_text")] string? TranslatedText = null);
public sealed record LineChainObserveResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("recorded")] bool Recorded);
/// <summary>
/// Carries the same language and style fields as the observe request, with AfterText in place of
/// the line pair.
/// </summary>
public sealed record LineChainNextRequest(
    [property: JsonPropertyName("after_text")] string AfterText,
    [property: JsonPropertyName("source_lang")] string SourceLang,
    [property: JsonPropertyName("target_lang")] string TargetLang,
    [property: JsonPropertyName("style_id")] string StyleId);
public sealed record PredictedLine(
    [property: JsonPropertyName("source_text")] string SourceText,
    [property: JsonPropertyName("translated_text")] string TranslatedText,
    [property: JsonPropertyName("seen")] int Seen);
public sealed record LineChainNextResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("lines")] IReadOnlyList<PredictedLine> Lines);
/// <summary>
/// The audio travels as base64 text, and Mime gives its format; Voice has a default, so it can be
/// left out.
/// </summary>
public sealed record TtsSynthesizeResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("audio_base64")] string AudioBase64,
    [property: JsonPropertyName("mime")] string Mime,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("chars")] int Chars,
    [property: JsonPropertyName("credits_charged")] double CreditsCharged,
    [property: JsonPropertyName("balance_after")] double BalanceAfter,
    [property: JsonPropertyName("voice")] string? Voice = null);
