/*
 * Pairs a commonly misread OCR string with its correction and confidence.
 */
namespace ThaiGameTranslator.Core.Models;

public sealed record OcrConfusionEntry(
    string Confused,
    string Corrected,
    double Confidence,
    string? Note = null);
