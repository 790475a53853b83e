using System;
using Avalonia;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.App.TextSources;

/// <summary>
/// All the per-frame data a <see cref="ITextSource"/> may consult when
/// deciding whether to handle a frame and what to extract.
///
/// Sources that need a screen rect (OCR backends) read
/// <see cref="SelectedRegion"/>; sources that don't (hook callers)
/// ignore it.
/// </summary>
public sealed class TextSourceContext
{
    /// <summary>
    /// Window category of the foreground window.
    /// </summary>
    public WindowCategory Category { get; init; }

    /// <summary>PID of the foreground window, when available. 0 if unknown.</summary>
    public int TargetPid { get; init; }

    /// <summary>HWND of the foreground window, when available. 0 if unknown.</summary>
    public long WindowId { get; init; }

    /// <summary>
    /// User-picked screen rectangle, when the user has one. Used only
    /// by pixel-reading sources (OCR).
    /// </summary>
    public Rect? SelectedRegion { get; init; }

    /// <summary>
    /// <c>true</c> when whole-game patch mode is active for this game.
    /// </summary>
    public bool IsWholeGamePatchMode { get; init; }

    /// <summary>
    /// <c>true</c> when AI OCR must be skipped for this frame.
    /// </summary>
    public bool SkipAiOcr { get; init; }

    /// <summary>
    /// UTC timestamp when this frame's router pass started.
    /// </summary>
    public DateTime RunStartedUtc { get; init; }
}
