namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// Whole-image similarity vs last OCR frame; drives skip-OCR early in capture flow.
/// </summary>
public sealed record LastOcrImageComparisonResult(
    double Similarity,
    bool ShouldSkipOcr,
    string Reason);
