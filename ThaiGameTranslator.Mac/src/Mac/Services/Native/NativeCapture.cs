using System.Text.Json.Nodes;

namespace ThaiGameTranslator.Mac.Services.Native;

/// <summary>
/// What to capture.  Exactly one framing is used, in this priority: <see
/// cref="WindowId"/> >
/// <see cref="DisplayId"/> > <see cref="Rect"/>. All three null captures the
/// display under the pointer — the game the user is tracking is the thing they
/// point at.
/// </summary>
public sealed record NativeCaptureRequest
{
    /// <summary>
    /// Takes precedence over both DisplayId and Rect when set.
    /// </summary>
    public long? WindowId { get; init; }
    public uint? DisplayId { get; init; }

    /// <summary>
    /// Global Quartz coordinates (top-left origin, points). Global, not display-
    /// relative: at display-local coordinates a 0,0 rect is ambiguous between the
    /// display's own top-left corner and the desktop's origin, and only the global
    /// form names the window the user is pointing at.
    /// </summary>
    public NativeRect? Rect { get; init; }

    /// <summary>
    /// Drop this process's own windows from the capture. This is what makes
    /// CyvoVik OCR the game instead of its own overlay.
    /// </summary>
    public bool ExcludeOwnApp { get; init; } = true;

    /// <summary>
    /// Write the PNG here rather than to a temp file; the caller owns cleanup.
    /// Null lets the helper choose.
    /// </summary>
    public string? OutPath { get; init; }

    /// <summary>
    /// Cap the output's long side by resampling. OCR on a 0.5x Retina capture is
    /// faster and no worse than full resolution, and the OCR model resizes any
    /// image to at most its recommended height anyway.
    /// </summary>
    public int? MaxLongSide { get; init; }

    /// <summary>
    /// Include the OS mouse cursor in the capture. Defaults off: the cursor is
    /// composited independently of the captured content, so an enabled cursor
    /// riding over text shifts the DifferenceHash across clean frames and can
    /// false-fail frame-skip.
    /// </summary>
    public bool ShowsCursor { get; init; }

    /// <summary>
    /// Adds this request's fields to an existing object, so a caller can merge capture and OCR
    /// options into one helper message.
    /// </summary>
    internal void WriteTo(JsonObject o)
    {
        // Null fields are left out of the object entirely, so the helper sees an absent key rather
        // than a JSON null; it alone applies the window > display > rect priority.
        if (WindowId is { } w)
        {
            o["windowId"] = (JsonNode)w;
        }

        if (DisplayId is { } d)
        {
            o["displayId"] = (JsonNode)d;
        }

        if (Rect is { } r)
        {
            o["rect"] = r.ToJson();
        }

        // Written even when true, so the helper never relies on its own default for excluding this
        // process's windows.
        o["excludeOwnApp"] = (JsonNode)ExcludeOwnApp;

        // An empty string is treated the same as null: no "out" key is sent and the helper picks a
        // temp path.
        if (!string.IsNullOrEmpty(OutPath))
        {
            o["out"] = (JsonNode)OutPath;
        }

        if (MaxLongSide is { } max)
        {
            o["maxLongSide"] = (JsonNode)max;
        }

        // Only a true value is sent; false is the default and is omitted.
        if (ShowsCursor)
        {
            o["showsCursor"] = (JsonNode)true;
        }
    }
}

/// <summary>
/// One capture. Coordinates are in pixels within the image; <see
/// cref="ToGlobal(double,double)"/> maps back to the global Quartz points the
/// rest of the app works in.
/// </summary>
public sealed record NativeCaptureResult(
    string Path, int Width, int Height, double Scale, double DisplayScale,
    NativeRect Source, string? Digest, string? PerceptualHash, bool Clipped,
    uint? DisplayId, long? WindowId,
    double CaptureMs, double EncodeMs, double TotalMs)
{
    /// <summary>
    /// True when <see cref="Path"/> is an app-owned temp file the caller must
    /// delete. False when <see cref="NativeCaptureRequest.OutPath"/> was given
    /// and the caller owns cleanup.
    /// </summary>
    public bool IsTemporary { get; init; }

    /// <summary>
    /// Map a point in the image (pixels, top-left origin) to global Quartz
    /// points.
    /// </summary>
    public (double X, double Y) ToGlobal(double pixelX, double pixelY) =>
        (Source.X + pixelX / Scale, Source.Y + pixelY / Scale);

    /// <summary>Map a pixel rect to global Quartz points.</summary>
    public NativeRect ToGlobal(NativeRect pixels) => new(
        Source.X + pixels.X / Scale, Source.Y + pixels.Y / Scale,
        pixels.Width / Scale, pixels.Height / Scale);
}
