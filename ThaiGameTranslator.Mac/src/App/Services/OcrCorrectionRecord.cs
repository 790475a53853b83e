using System;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Plain-data carrier for the Mac-side learning store
/// (SPEC_MAC §5.4). One row = one (raw-token → corrected-text) pair harvested
/// by the queue / learning service.
///
/// Carries per-user attribution, language pair and source provider tag.
/// This type holds no logic and stays trivially testable.
/// </summary>
public sealed class OcrCorrectionRecord
{
    /// <summary>
    /// Strings default to empty so an unset record never carries null text, except UserId and
    /// SiteOrigin, which have no default.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string UserId { get; init; }
    public string SourceLang { get; init; } = string.Empty;
    public string TargetLang { get; init; } = string.Empty;

    public string RawLocalOcrText { get; init; } = string.Empty;
    public string CloudVisionText { get; init; } = string.Empty;
    public string NormalizedRawLocalOcr { get; init; } = string.Empty;
    public string NormalizedCloudVisionText { get; init; } = string.Empty;

    public OcrCorrectionContentType ContentType { get; init; }
    public string SiteOrigin { get; init; }

    public double? ConfidenceLocal { get; init; }
    public double? ConfidenceCloud { get; init; }
    public double CorrectionQualityScore { get; init; }

    /// <summary>
    /// Defaults to "cloud_vision" when the producer does not set a provider.
    /// </summary>
    public string SourceProvider { get; init; } = "cloud_vision";

    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
    /// <summary>
    /// Status, counts and timestamps default to their zero values unless set at creation.
    /// </summary>
    public int HitCount { get; init; }

    public OcrCorrectionStatus Status { get; init; }
}
