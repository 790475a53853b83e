/*
 * Defines the confidence grades and correction contexts, both serialized to JSON by name, plus the
 * decision record holding one line's input, output, grade and per-token changes.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Ocr.Services;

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
    /// Zero makes this the enum's default value.
    /// </summary>
    MangaNaturalEnglish = 0,
    Unknown = 1
}

/// <summary>
/// A line's correction with its confidence grade; a rewrite graded Low is not shown.
/// </summary>
public sealed record OcrCorrectionDecision(
    string InputText,
    string OutputText,
    bool Changed,
    OcrCorrectionConfidence Confidence,
    string Reason,
    bool HadUnknownTokens,
    bool AllTokensInDictionary,
    bool CandidateCountWasOne,
    IReadOnlyList<TokenChange> TokenChanges)
{
    public bool Corrected => Changed;

    /// <summary>
    /// An unchanged line is always showable, even when graded Low; a changed line is showable only
    /// when graded High or Medium.
    /// </summary>
    public bool CanShow => !Changed || Confidence != OcrCorrectionConfidence.Low;
}

public sealed record TokenChange(string Raw, string Corrected, double Distance, double Threshold, string Reason);
