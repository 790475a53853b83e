using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Stateless checks that decide whether OCR may run and whether Start must first ask for a dialog
/// region.
/// </summary>
public static class RealtimeRegionGate
{
    /// <summary>
    /// True when OCR + translation may run for a captured window: categories that need no
    /// selected region always pass; the others need an enabled, valid selected frame.
    /// </summary>
    public static bool IsAllowed(WindowCategory category, SelectedFrameRect? rect)
    {
        // A category that needs no region passes even with a null or disabled frame.
        if (!RequiresSelectedRegion(category)) return true;
        if (rect == null) return false;
        // A frame that exists is still refused unless it is both enabled and valid.
        return rect.IsEnabled && rect.IsValid;
    }

    /// <summary>
    /// True when a captured window of this category may run OCR + translation only while
    /// the operator has placed a frame over the dialog area. Browsers/PDF/reader/translator
    /// hosts already know where content lives and must NOT be blocked by this gate.
    /// Only generic/unknown (<see cref="WindowCategory.Other"/>) games need the explicit
    /// dialog region before the overlay can spend CPU + API budget per cycle.
    /// </summary>
    public static bool RequiresSelectedRegion(WindowCategory category)
        => category == WindowCategory.Other;

    /// <summary>
    /// True when the translation source mode captures and OCRs a specific region of the
    /// target window — so it inherits the same "pick a dialog region first" requirement as
    /// a Generic game on the Screen OCR / OCR Overlay paths.
    /// </summary>
    public static bool IsSelectedRegionMode(TranslationSourceMode mode) =>
        mode == TranslationSourceMode.ScreenReader ||
        mode == TranslationSourceMode.FixedWindowFrame;

    /// <summary>
    /// True when the Start / Change Window entry point must prompt for a dialog region
    /// before the overlay goes live. Never in Audio mode; always under a Screen-OCR /
    /// Frame-only mode; otherwise only for a Generic/unknown window without an enabled,
    /// valid dialog rectangle. Without a region the capture would fall back to the whole
    /// window, so OCR would run over a wide area and pull UI chrome into the subtitles.
    /// </summary>
    public static bool NeedsRegionBeforeStart(WindowCategory category,
        TranslationSourceMode mode, SelectedFrameRect? rect)
    {
        // Audio mode never prompts, even for an Other window with no frame, because this check
        // comes first.
        if (mode == TranslationSourceMode.Audio) return false;
        // Region modes always prompt, even when a usable frame is already set.
        if (IsSelectedRegionMode(mode)) return true;
        bool hasUsableRect = rect is { IsEnabled: true, IsValid: true };
        return RequiresSelectedRegion(category) && !hasUsableRect;
    }
}
