namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// Single source of per-profile OCR settings, Thai display names and log formatting.
/// </summary>
public static class OcrContennorteDorMap
{
    /// <summary>
    /// Returns fresh settings for a profile; unknown enum values get the GameSubtitle settings,
    /// whose Profile field then reads GameSubtitle rather than the value passed.
    /// </summary>
    public static OcrContennorteDorSettings For(OcrContennorteDor profile)
    {
        // Menus and manga scale by 3 for small glyphs, subtitles and dialogue by 2; only
        // MangaBubble enables adaptive threshold, bubble segmentation and the manga engine.
        return profile switch
        {
            OcrContennorteDor.GameSubtitle => new OcrContennorteDorSettings(
                Profile: OcrContennorteDor.GameSubtitle,
                Scale: 2,
                UseGrayscale: false,
                AdaptiveThreshold: false,
                Sharpen: false,
                ContrastBoost: false,
                PreserveColor: true,
                UseBubbleSegmenter: false,
                UseMangaEngine: false,
                LogKey: "game_subtitle"),

            OcrContennorteDor.VisualNovelDialogue => new OcrContennorteDorSettings(
                Profile: OcrContennorteDor.VisualNovelDialogue,
                Scale: 2,
                UseGrayscale: false,
                AdaptiveThreshold: false,
                Sharpen: true,
                ContrastBoost: false,
                PreserveColor: true,
                UseBubbleSegmenter: false,
                UseMangaEngine: false,
                LogKey: "visual_novel_dialogue"),

            OcrContennorteDor.GameMenuSmallFont => new OcrContennorteDorSettings(
                Profile: OcrContennorteDor.GameMenuSmallFont,
                Scale: 3,
                UseGrayscale: true,
                AdaptiveThreshold: false,
                Sharpen: true,
                ContrastBoost: true,
                PreserveColor: false,
                UseBubbleSegmenter: false,
                UseMangaEngine: false,
                LogKey: "game_menu_small_font"),

            OcrContennorteDor.MangaBubble => new OcrContennorteDorSettings(
                Profile: OcrContennorteDor.MangaBubble,
                Scale: 3,
                UseGrayscale: true,
                AdaptiveThreshold: true,
                Sharpen: true,
                ContrastBoost: true,
                PreserveColor: false,
                UseBubbleSegmenter: true,
                UseMangaEngine: true,
                LogKey: "manga_bubble"),

            _ => For(OcrContennorteDor.GameSubtitle)
        };
    }

    /// <summary>
    /// Thai label shown to users; unknown values fall back to the GameSubtitle label, matching For.
    /// </summary>
    public static string DisplayNameThai(OcrContennorteDor profile)
    {
        return profile switch
        {
            OcrContennorteDor.GameSubtitle => "ซับเกม",
            OcrContennorteDor.VisualNovelDialogue => "บทสนทนา VN",
            OcrContennorteDor.GameMenuSmallFont => "เมนู / ตัวอักษรเล็ก",
            OcrContennorteDor.MangaBubble => "การ์ตูน / มังงะ",
            _ => "ซับเกม"
        };
    }

    /// <summary>
    /// Checks the enum directly rather than building settings, and agrees with For, where only
    /// MangaBubble sets UseMangaEngine.
    /// </summary>
    public static bool ShouldUseMangaEngine(OcrContennorteDor profile)
    {
        return profile == OcrContennorteDor.MangaBubble;
    }

    /// <summary>
    /// Builds one log line; PreserveColor and UseBubbleSegmenter are not included.
    /// </summary>
    public static string FormanorteDorLog(OcrContennorteDorSettings settings)
    {
        if (settings is null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        // Booleans are written as lowercase true/false, e.g. "[ocr-content] profile=manga_bubble
        // scale=3 grayscale=true ...".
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
