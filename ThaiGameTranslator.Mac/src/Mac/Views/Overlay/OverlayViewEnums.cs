/*
 * View-side enums: the phase a frame is in, and the visual style of the overlay.
 */
namespace ThaiGameTranslator.Mac.Views.Overlay;

public enum FramePhase
{
    Ocr,
    Translate,
    Error,
    Done
}

public enum OverlayVisualStyle
{
    PremiumBlue,
    MangaLight,
    Debug
}
