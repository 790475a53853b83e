namespace ThaiGameTranslator.Mac.Services.Overlay;

/// <summary>
/// How an overlay's native window behaves: whether clicks pass through it, its window level,
/// whether it may take focus, its shadow, which Spaces it joins, whether it shows over full-screen
/// apps, and whether screen captures (our own OCR included) leave it out.
/// </summary>
public sealed record MacOverlayStyle(
    bool ClickThrough,
    MacWindowLevel Level,
    bool NonActivating,
    bool HasShadow,
    MacCollectionBehavior Behavior,
    bool ShowOverFullScreenApps,
    bool ExcludeFromCapture)
{
    /// <summary>A display-only overlay: click-through, above apps, never focused, on every Space, not captured.</summary>
    public static MacOverlayStyle PassiveOverlay { get; } =
        new(true, MacWindowLevel.Status, true, false, MacCollectionBehavior.Overlay, true, true);
}
