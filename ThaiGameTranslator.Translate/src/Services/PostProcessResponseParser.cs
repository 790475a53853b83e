using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ThaiGameTranslator.Translate.Models;

namespace ThaiGameTranslator.Translate.Services;

/// <summary>
/// Strict schema validator for Stage-2 post-process responses.
/// Extracts the first JSON object from the model's freeform text (which may include
/// markdown fences or prose despite our prompt), then enforces a schema check
/// before the parsed result is used.
/// </summary>
public static class PostProcessResponseParser
{
    /// <summary>
    /// Parse + validate. On success, <see cref="ParseResult.Ok"/> is true and
    /// <see cref="ParseResult.Response"/> carries the structured payload. On failure,
    /// <see cref="ParseResult.FailureReason"/> names the problem and, where relevant,
    /// the offending block ID.
    /// </summary>
    /// <param name="rawBody">The model's raw textual response (may include surrounding prose).</param>
    /// <param name="expectedBlockIds">Block IDs from the original request — used to verify
    /// that the model returned every input block exactly once, plus to catch hallucinated IDs.</param>
    public static ParseResult Parse(
        string? rawBody,
        IReadOnlyCollection<string> expectedBlockIds)
    {
        if (string.IsNullOrWhiteSpace(rawBody))
            return new ParseResult(Ok: false, Response: null, FailureReason: "empty_body");

        // Models often wrap JSON in prose or code fences, so only the first balanced object is
        // passed to the deserializer.
        var json = ExtractJsonObject(rawBody);
        if (json is null)
            return new ParseResult(Ok: false, Response: null, FailureReason: "no_json_object_found");

        PostProcessResponse? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<PostProcessResponse>(json);
        }
        catch (JsonException ex)
        {
            return new ParseResult(Ok: false, Response: null,
                FailureReason: "json_parse_error: " + ex.Message);
        }

        // A literal "null" body deserializes to null, and an object without "blocks" leaves Blocks
        // null; both are reported the same way.
        if (parsed is null || parsed.Blocks is null)
            return new ParseResult(Ok: false, Response: null, FailureReason: "null_blocks_field");

        if (parsed.Blocks.Count == 0)
            return new ParseResult(Ok: false, Response: null, FailureReason: "empty_blocks_array");

        // Build dictionary indexed by block_id; rejects duplicates.
        var byId = new Dictionary<string, PostProcessResponseBlock>(StringComparer.Ordinal);
        foreach (var b in parsed.Blocks)
        {
            if (string.IsNullOrEmpty(b.BlockId))
                return new ParseResult(Ok: false, Response: null,
                    FailureReason: "block_with_empty_id");
            // Duplicate IDs fail the whole reply instead of letting a later block silently
            // overwrite an earlier one.
            if (byId.ContainsKey(b.BlockId))
                return new ParseResult(Ok: false, Response: null,
                    FailureReason: $"duplicate_block_id: {b.BlockId}");
            byId[b.BlockId] = b;
        }

        // Every expected block ID must be present in the response.
        foreach (var expected in expectedBlockIds)
        {
            if (!byId.ContainsKey(expected))
                return new ParseResult(Ok: false, Response: null,
                    FailureReason: $"missing_block_id: {expected}");
        }

        // No hallucinated IDs (response contains an ID we never sent).
        foreach (var responseId in byId.Keys)
        {
            // Contains on IReadOnlyCollection is a linear scan unless the caller passes a set, so
            // cost grows with batch size squared.
            if (!expectedBlockIds.Contains(responseId))
                return new ParseResult(Ok: false, Response: null,
                    FailureReason: $"unexpected_block_id: {responseId}");
        }

        // Per-block sanity: non-empty polished text.
        foreach (var b in parsed.Blocks)
        {
            // Checks run in order, so a reply with both a missing ID and an empty text reports the
            // missing ID.
            if (string.IsNullOrWhiteSpace(b.PolishedThaiText))
                return new ParseResult(Ok: false, Response: null,
                    FailureReason: $"empty_polished_text: {b.BlockId}");
        }

        return new ParseResult(Ok: true, Response: parsed, FailureReason: "ok");
    }

    /// <summary>
    /// Find the first <c>{...}</c> object in <paramref name="body"/>, balancing braces,
    /// ignoring braces inside string literals. Returns null if no balanced object found.
    /// </summary>
    private static string? ExtractJsonObject(string body)
    {
        if (string.IsNullOrEmpty(body)) return null;
        var start = body.IndexOf('{');
        if (start < 0) return null;

        var depth = 0;
        var inString = false;
        // Counts consecutive backslashes; a quote ends the string only after an even count, so \\"
        // closes the string but \" does not.
        var escapeNext = 0; // counter for backslash sequence
        for (var i = start; i < body.Length; i++)
        {
            var c = body[i];

            if (inString)
            {
                if (c == '\\') { escapeNext++; continue; }
                if (c == '"' && (escapeNext % 2 == 0)) inString = false;
                escapeNext = 0;
                continue;
            }

            // Braces inside string values are ignored, so "{" in Thai text does not unbalance the
            // depth count.
            if (c == '"') { inString = true; continue; }
            if (c == '{') depth++;
            else if (c == '}')
            {
                depth--;
                if (depth == 0)
                    return body.Substring(start, i - start + 1);
            }
        }
        // An unclosed object, as in a truncated reply, returns null instead of a partial string.
        return null;
    }

    public sealed record ParseResult(
        bool Ok,
        PostProcessResponse? Response,
        string? FailureReason);
}
