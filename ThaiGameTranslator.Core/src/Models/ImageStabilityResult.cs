namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// Result of an image stability check.
/// </summary>
public sealed record ImageStabilityResult(
    double Similarity,
    bool IsStable,
    int StableFrameCount,
    string Reason);
