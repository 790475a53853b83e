using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>A picture sent for cloud OCR, base64 encoded.</summary>
public sealed class CloudVisionOcrRequest
{
    [JsonPropertyName("imageBase64")] public string ImageBase64 { get; set; } = string.Empty;

    [JsonPropertyName("imageFormat")] public string? ImageFormat { get; set; }

    /// <summary>"document_text" or "text".</summary>
    [JsonPropertyName("mode")] public string? Mode { get; set; }

    [JsonPropertyName("languageHints")] public string[]? LanguageHints { get; set; }

    [JsonPropertyName("contextHint")] public string? ContextHint { get; set; }

    [JsonPropertyName("clientRequestId")] public string? ClientRequestId { get; set; }
}

/// <summary>
/// The lines read, each with its box in request-image pixels (zero when the reader gave none).
/// A read with no text answers ok=false and errorCode "ocr_empty".
/// </summary>
public sealed class CloudVisionOcrResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }

    [JsonPropertyName("provider")] public string? Provider { get; set; }

    [JsonPropertyName("items")] public List<CloudVisionOcrItem> Items { get; set; } = [];

    [JsonPropertyName("errorCode")] public string? ErrorCode { get; set; }

    [JsonPropertyName("message")] public string? Message { get; set; }
}

public sealed class CloudVisionOcrItem
{
    [JsonPropertyName("text")] public string Text { get; set; } = string.Empty;

    [JsonPropertyName("x")] public double X { get; set; }

    [JsonPropertyName("y")] public double Y { get; set; }

    [JsonPropertyName("width")] public double Width { get; set; }

    [JsonPropertyName("height")] public double Height { get; set; }

    [JsonPropertyName("confidence")] public double? Confidence { get; set; }
}

/// <summary>Whether the user may make another cloud OCR read, and how many are left.</summary>
public sealed record CloudVisionQuotaResponse(
    [property: JsonPropertyName("allowed")] bool Allowed,
    [property: JsonPropertyName("remaining")] int? Remaining,
    [property: JsonPropertyName("plan")] string? Plan);
