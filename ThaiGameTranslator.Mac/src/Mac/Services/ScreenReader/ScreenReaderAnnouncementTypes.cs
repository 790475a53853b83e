using ThaiGameTranslator.Mac.Services.Native;

namespace ThaiGameTranslator.Mac.Services.ScreenReader;

/// <summary>
/// One cloud-voice clip for an announced line.
/// </summary>
public sealed record ScreenReaderTtsClip(
    byte[] Audio,
    string Mime,
    string Voice,
    double Credits,
    string Source);

/// <summary>
/// One captured + rendered frame. <see cref="Digest"/> is the content fingerprint;
/// <see cref="ChangeDigest"/> is the optional pre-OCR change-detection digest.
/// </summary>
public sealed record ScreenReaderFrame(
    string Path,
    string Digest,
    int Width,
    int Height,
    double Scale,
    NativeRect Source,
    double CaptureMs)
{
    /// <summary>
    /// Null when no pre-OCR change digest was computed; set via init after construction.
    /// </summary>
    public string? ChangeDigest { get; init; }
}

/// <summary>
/// One rung of the OCR language ladder: a stable id plus the native OCR options it renders.
/// </summary>
public sealed record ScreenReaderOcrRung(string Id, NativeOcrOptions Options);
