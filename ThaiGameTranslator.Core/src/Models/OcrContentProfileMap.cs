/*
 * Maps each OCR content profile to a fixed set of preprocessing settings, a Thai display label and
 * a one-line log string. For builds the settings record and FormatProfileLog renders such a
 * record. ShouldUseMangaEngine answers from the profile alone, without building settings.
 * Unrecognised profile values get the game-subtitle defaults.
 */
namespace ThaiGameTranslator.Core.Models;

public static class OcrContentProfileMap
{
    public static OcrContentProfileSettings For(OcrContentProfile profile)
    {
        // Scale is 2 for the subtitle and VN profiles and 3 for menu and manga; only MangaBubble
        // enables the adaptive threshold, bubble segmenter and manga engine. Any other enum value
        // recurses once into GameSubtitle, so the returned Profile field reads GameSubtitle rather
        // than the value passed in.
        return profile switch
        {
            OcrContentProfile.GameSubtitle => new OcrContentProfileSettings(
                Profile: OcrContentProfile.GameSubtitle,
                Scale: 2,
                UseGrayscale: false,
                AdaptiveThreshold: false,
                Sharpen: false,
                ContrastBoost: false,
                PreserveColor: true,
                UseBubbleSegmenter: false,
                UseMangaEngine: false,
                LogKey: "game_subtitle"),

            OcrContentProfile.VisualNovelDialogue => new OcrContentProfileSettings(
                Profile: OcrContentProfile.VisualNovelDialogue,
                Scale: 2,
                UseGrayscale: false,
                AdaptiveThreshold: false,
                Sharpen: true,
                ContrastBoost: false,
                PreserveColor: true,
                UseBubbleSegmenter: false,
                UseMangaEngine: false,
                LogKey: "visual_novel_dialogue"),

            OcrContentProfile.GameMenuSmallFont => new OcrContentProfileSettings(
                Profile: OcrContentProfile.GameMenuSmallFont,
                Scale: 3,
                UseGrayscale: true,
                AdaptiveThreshold: false,
                Sharpen: true,
                ContrastBoost: true,
                PreserveColor: false,
                UseBubbleSegmenter: false,
                UseMangaEngine: false,
                LogKey: "game_menu_small_font"),

            OcrContentProfile.MangaBubble => new OcrContentProfileSettings(
                Profile: OcrContentProfile.MangaBubble,
                Scale: 3,
                UseGrayscale: true,
                AdaptiveThreshold: true,
                Sharpen: true,
                ContrastBoost: true,
                PreserveColor: false,
                UseBubbleSegmenter: true,
                UseMangaEngine: true,
                LogKey: "manga_bubble"),

            _ => For(OcrContentProfile.GameSubtitle)
        };
    }

    public static string DisplayNameThai(OcrContentProfile profile)
    {
        // Unrecognised values get the GameSubtitle label, matching the fallback in For.
        return profile switch
        {
            OcrContentProfile.GameSubtitle => "ซับเกม",
            OcrContentProfile.VisualNovelDialogue => "บทสนทนา VN",
            OcrContentProfile.GameMenuSmallFont => "เมนู / ตัวอักษรเล็ก",
            OcrContentProfile.MangaBubble => "การ์ตูน / มังงะ",
            _ => "ซับเกม"
        };
    }

    public static bool ShouldUseMangaEngine(OcrContentProfile profile)
    {
        // Agrees with For's table, where only MangaBubble sets UseMangaEngine; keep the two in
        // step if the table changes.
        return profile == OcrContentProfile.MangaBubble;
    }

    public static string FormatProfileLog(OcrContentProfileSettings settings)
    {
        if (settings is null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        // Booleans are written as lowercase true/false rather than bool.ToString's capitalised
        // form, and PreserveColor and UseBubbleSegmenter are left out. For GameSubtitle this
        // gives: [ocr-content] profile=game_subtitle scale=2 grayscale=false threshold=false
        // sharpen=false contrast=false mangaEngine=false.
        return
            $"[ocr-content] profile={settings.LogKey} " +
            $"scale={settings.Scale} " +
            $"grayscale={(settings.UseGrayscale ? "true" : "false")} " +
            $"threshold={(settings.AdaptiveThreshold ? "true" : "false")} " +
            $"sharpen={(settings.Sharpen ? "true" : "false")} " +
            $"contrast={(settings.ContrastBoost ? "true" : "false")} " +
            $"mangaEngine={(settings.UseMangaEngine ? "true" : "false")}";
    }
}
