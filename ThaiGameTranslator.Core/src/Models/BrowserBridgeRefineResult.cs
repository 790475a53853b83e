/*
 * Carries the outcome of refining one text block through the browser bridge, using snake_case JSON
 * names. The two style fields are optional and default to null. Source defaults to browser_refine.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

public sealed record BrowserBridgeRefineResult(
    [property: JsonPropertyName("block_id")] string BlockId,
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("refined_text")] string? RefinedText,
    [property: JsonPropertyName("provider")] string? Provider,
    [property: JsonPropertyName("credits_used")] int CreditsUsed,
    [property: JsonPropertyName("cache_hit")] bool CacheHit,
    [property: JsonPropertyName("error_code")] string? ErrorCode,
    [property: JsonPropertyName("message")] string? Message,
    // สไตล์ที่ฝั่งไคลเอนต์ใช้ (id/ป้ายไทย)
    [property: JsonPropertyName("refine_style_id")] string? RefineStyleId = null,
    [property: JsonPropertyName("refine_style_label")] string? RefineStyleLabel = null)
{
    /// <summary>
    /// Source sits outside the positional parameters, so every construction gets the default unless
    /// an initializer sets it.
    /// </summary>
    [JsonPropertyName("source")]
    public string Source { get; init; } = "browser_refine";
}
