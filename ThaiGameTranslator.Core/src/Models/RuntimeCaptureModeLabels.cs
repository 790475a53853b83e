/*
 * Maps capture state to the runtime capture mode and turns that mode into a display label.
 * FromSourceMode picks the mode from the window category and the browser source mode, and Display
 * gives the text for the indicator.
 */
namespace ThaiGameTranslator.Core.Models;

/// <summary>Display labels for the runtime capture path indicator.</summary>
public static class RuntimeCaptureModeLabels
{
    /// <summary>
    /// Any enum value not listed here shows its enum name.
    /// </summary>
    public static string Display(RuntimeCaptureMode mode) => mode switch
    {
        RuntimeCaptureMode.BrowserDom => "Browser DOM",
        RuntimeCaptureMode.BrowserOcrBox => "Browser OCR Box",
        RuntimeCaptureMode.GameAppOcrRegion => "Game/App OCR Region",
        RuntimeCaptureMode.HookText => "Hook Text",
        _ => mode.ToString(),
    };

    /// <summary>
    /// A non-browser window always gives GameAppOcrRegion, whatever the browser source mode. For
    /// browsers, every DOM mode, including Probe and MixedDomAndOcr, gives BrowserDom. AiOcrRegion
    /// and any other value give GameAppOcrRegion. BrowserOcrBox and HookText are never returned
    /// here.
    /// </summary>
    public static RuntimeCaptureMode FromSourceMode(BrowserSourceMode browserSourceMode, WindowCategory category)
    {
        if (category != WindowCategory.Browser)
        {
            return RuntimeCaptureMode.GameAppOcrRegion;
        }

        return browserSourceMode switch
        {
            BrowserSourceMode.Probe => RuntimeCaptureMode.BrowserDom,
            BrowserSourceMode.BrowserDomFullPage => RuntimeCaptureMode.BrowserDom,
            BrowserSourceMode.BrowserDomVisiblePage => RuntimeCaptureMode.BrowserDom,
            BrowserSourceMode.BrowserDomSelectedRegion => RuntimeCaptureMode.BrowserDom,
            BrowserSourceMode.MixedDomAndOcr => RuntimeCaptureMode.BrowserDom,
            BrowserSourceMode.AiOcrRegion => RuntimeCaptureMode.GameAppOcrRegion,
            _ => RuntimeCaptureMode.GameAppOcrRegion,
        };
    }
}
