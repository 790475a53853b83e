/*
 * Builds the font plan for RPG Maker patching. A disabled plan has an empty family. Otherwise the
 * family is the explicit name, then the UI name, then a fixed default, with mode system_font. Both
 * returned plans leave FontFile null.
 */
namespace ThaiGameTranslator.Core.Services.GamePatch;

public sealed record RpgMakerFontPlan(
    bool Enabled,
    string FontFamily,
    string Mode,
    string? FontFile = null);

public static class RpgMakerFontPlanFactory
{
    public static RpgMakerFontPlan Resolve(bool useSelectedFont, string? explicitFontFamily, string? uiFontFamily, System.Action<string>? logger = null)
    {
        if (!useSelectedFont)
        {
            logger?.Invoke("[rpgmaker-font] useSelectedFont=False mode=disabled");
            return new RpgMakerFontPlan(false, string.Empty, "disabled");
        }

        // Blank or whitespace-only names fall through, so an explicit "  " with a UI name of
        // "Tahoma" yields "Tahoma".
        var fontFamily = !string.IsNullOrWhiteSpace(explicitFontFamily)
            ? explicitFontFamily!
            : !string.IsNullOrWhiteSpace(uiFontFamily)
                ? uiFontFamily!
                : "TH Sarabun New";

        logger?.Invoke($"[rpgmaker-font] useSelectedFont=True fontFamily=\"{fontFamily}\"");
        logger?.Invoke("[rpgmaker-font] mode=system_font reason=selected_font_family");
        return new RpgMakerFontPlan(true, fontFamily, "system_font");
    }
}
