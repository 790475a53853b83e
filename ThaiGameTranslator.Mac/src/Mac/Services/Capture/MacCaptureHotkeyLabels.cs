/*
 * Returns the display label of the hotkey bound to an action, from the first matching spec built
 * from settings, or an empty string when none matches.
 */
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Mac.Services.Capture;

public static class MacCaptureHotkeyLabels
{
    public static string For(HotkeySettings settings, MacHotkeyAction action)
    {
        return MacGlobalHotkeys.SpecsFrom(settings).FirstOrDefault(spec => spec.Action == action)?.Display
            ?? string.Empty;
    }
}
