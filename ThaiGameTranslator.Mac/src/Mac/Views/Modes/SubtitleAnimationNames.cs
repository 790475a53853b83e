/*
 * Maps each SubtitleAnimation value to the Thai label the effect picker displays. Null, and any
 * value without its own arm, gets the final label.
 */
using ThaiGameTranslator.Core.Services.Video;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>The Thai names the effect picker shows for each subtitle animation.</summary>
internal static class SubtitleAnimationNames
{
    /// <summary>
    /// An enum member added without an arm here falls to that same default label.
    /// </summary>
    public static string Thai(SubtitleAnimation? animation) => animation switch
    {
        SubtitleAnimation.WordHighlight => "ไล่สีตามเสียงพูด (คาราโอเกะ)",
        SubtitleAnimation.FadeIn => "จางเข้า",
        SubtitleAnimation.SlideUp => "เลื่อนขึ้น",
        SubtitleAnimation.Typewriter => "พิมพ์ทีละตัว",
        SubtitleAnimation.WordPop => "ป๊อปทีละคำ",
        SubtitleAnimation.BounceDown => "เด้งลงมา",
        SubtitleAnimation.KaraokeSweep => "ไฮไลต์ทีละคำ",
        SubtitleAnimation.SpringPop => "สปริงเด้งเล็กน้อย",
        SubtitleAnimation.Glow => "เรืองแสงคำที่พูด",
        _ => "ไม่มี",
    };
}
