using ThaiGameTranslator.Mac.Services.Overlay;

namespace ThaiGameTranslator.Mac.Views.Overlay;

/// <summary>
/// The native window style an overlay gets each time it is shown: mouse pass-through, window
/// level, no activation, exclusion from screen capture, Space behaviour, whether it may appear
/// over a full-screen app, and the window shadow.
/// </summary>
public sealed record MacOverlayStyle(
    bool ClickThrough,
    MacWindowLevel Level,
    bool NonActivating,
    bool ExcludeFromCapture,
    MacCollectionBehavior CollectionBehavior,
    bool ShowOverFullScreenApps,
    bool HasShadow)
{
    /// <summary>Click-through, above everything, never key, kept out of captures, on every Space.</summary>
    public static MacOverlayStyle PassiveOverlay { get; } =
        new(true, MacWindowLevel.Status, true, true, MacCollectionBehavior.Overlay, true, false);
}
