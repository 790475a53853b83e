using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Ocr.Services;

/// <summary>
/// Serialised by name, not by number.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<OcrCorrectionConfidence>))]
public enum OcrCorrectionConfidence
{
    High,
    Medium,
    Low
}

[JsonConverter(typeof(JsonStringEnumConverter<OcrCorrectionContext>))]
public enum OcrCorrectionContext
{
    /// <summary>
    /// Only this value enables correction.
    /// </summary>
    MangaNaturalEnglish = 0,
    Unknown = 1
}
