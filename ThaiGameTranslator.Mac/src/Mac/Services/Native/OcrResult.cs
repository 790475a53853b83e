using System.Collections.Generic;
using System.Linq;

namespace ThaiGameTranslator.Mac.Services.Native;

/// <summary>
/// One OCR'd text region. <see cref="Line"/> is the index of the rendered
/// line this region belongs to.
/// </summary>
public sealed record NativeOcrRegion(
    string Text,
    double Confidence,
    NativeRect Box)
{
    /// <summary>
    /// Defaults to 0 when not set, so regions built without an explicit line all group into the
    /// first line of Text.
    /// </summary>
    public int Line { get; init; }
}

/// <summary>
/// Result of running text recognition with a particular config.
/// </summary>
public sealed record NativeOcrResult(
    IReadOnlyList<NativeOcrRegion> Regions,
    double Ms,
    string Level,
    string LevelFallback,
    IReadOnlyList<string>? Languages,
    IReadOnlyList<string>? DroppedLanguages,
    int ImageWidth,
    int ImageHeight)
{
    /// <summary>
    /// The full text. Regions sharing a <see cref="NativeOcrRegion.Line"/> are
    /// joined with a space and lines are newline-separated — so a phrase split
    /// into several words on one line recombines, while separate rows keep
    /// their boundary instead of collapsing another space in.
    /// </summary>
    public string Text =>
        string.Join('\n',
            Regions.GroupBy(r => r.Line).Select(g =>
                string.Join(' ', g.Select(r => r.Text))));
}

/// <summary>
/// Capture and Ocr are nullable; when Unchanged is true a caller should not assume either is
/// present, and Digest identifies the frame compared.
/// </summary>
public sealed record NativeCaptureOcrResult(
    bool Unchanged,
    string Digest,
    NativeCaptureResult? Capture,
    NativeOcrResult? Ocr,
    double TotalMs);
