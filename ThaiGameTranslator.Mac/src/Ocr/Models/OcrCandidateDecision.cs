namespace ThaiGameTranslator.Ocr.Models;

/// <summary>
/// The classifier's verdict on one region: whether to translate it, why, the normalized text and a
/// 0–100 score (0 for skips).
/// </summary>
public sealed record OcrCandidateDecision(
    bool ShouldTranslate,
    string Reason,
    string NormalizedText,
    OcrCandidateKind Kind,
    int Score);
