/*
 * Defines the JSON request body for starting a game patch, with the scenario files to process.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// QuoteId is null when omitted; fields map by JSON name, so parameter order differs harmlessly
/// from the cache check request.
/// </summary>
public sealed record GamePatchStartRequest(
    [property: JsonPropertyName("gameFingerprintId")] string GameFingerprintId,
    [property: JsonPropertyName("styleId")] string StyleId,
    [property: JsonPropertyName("targetLang")] string TargetLang,
    [property: JsonPropertyName("scenarioFiles")] List<GamePatchAnalyzeScenarioFileDto> ScenarioFiles,
    [property: JsonPropertyName("quoteId")] string? QuoteId = null);
