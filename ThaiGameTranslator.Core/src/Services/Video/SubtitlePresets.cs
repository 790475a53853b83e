namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>พรีเซ็ตหน้าตาคำบรรยาย — ในตัว หรือที่ผู้ใช้บันทึกไว้ (<see cref="IsUser"/>)</summary>
public sealed record SubtitlePreset(string Id, string Name, string Description, SubtitleStyle Style)
{
    /// <summary>
    /// This is init-only and false unless set, so every BuiltIn entry is non-user.
    /// </summary>
    public bool IsUser { get; init; }
}

/// <summary>พรีเซ็ตในตัว และการนำ "หน้าตา" ของพรีเซ็ตไปใส่ style ที่มีอยู่</summary>
public static class SubtitlePresets
{
    /// <summary>
    /// A cue stores a preset by Id and PresetOf matches it with ordinal, case-sensitive equality.
    /// Renaming an id here orphans cues saved with the old one. Fields a preset doesn't set take
    /// the SubtitleStyle defaults.
    /// </summary>
    public static readonly IReadOnlyList<SubtitlePreset> BuiltIn =
    [
        new("classic", "คลาสสิก", "ขาวขอบดำ อ่านง่ายทุกพื้นหลัง",
            new SubtitleStyle { Animation = SubtitleAnimation.None }),
        new("karaoke", "คาราโอเกะ", "ไล่สีเหลืองตามเสียงพูด",
            new SubtitleStyle { Animation = SubtitleAnimation.KaraokeSweep, HighlightColor = "#FFD400" }),
        new("highlight-box", "กรอบเด่น", "กรอบสีรอบคำที่กำลังพูด",
            new SubtitleStyle { Animation = SubtitleAnimation.WordHighlight, HighlightBox = true,
                HighlightBoxColor = "#22D3EE", HighlightBoxTextColor = "#111111", HighlightScale = 1.08 }),
        new("pop", "ป๊อปทีละคำ", "คำเด้งขึ้นมาตามจังหวะพูด",
            new SubtitleStyle { Animation = SubtitleAnimation.WordPop, FontSizePx = 64, OutlineWidthPx = 6 }),
        new("boxed", "กล่องพื้นหลัง", "ข้อความบนกล่องดำโปร่ง",
            new SubtitleStyle { Animation = SubtitleAnimation.FadeIn, BackgroundBox = true,
                OutlineWidthPx = 0, ShadowDepthPx = 0, BackgroundOpacity = 0.65 }),
        new("glow", "เรืองแสง", "คำที่พูดมีแสงเรืองรอบตัว",
            new SubtitleStyle { Animation = SubtitleAnimation.Glow, HighlightColor = "#FF4FD8" }),
    ];

    /// <summary>ใส่หน้าตาของพรีเซ็ต (ฟอนต์ สี เส้นขอบ กล่อง แอนิเมชัน) ลง <paramref name="style"/>
    /// โดยคงตำแหน่ง ระยะขอบ และ safe area เดิมไว้</summary>
    public static void ApplyLook(SubtitlePreset preset, SubtitleStyle style)
    {
        // Only look fields are copied, and position, margins, PosX/PosY, line limits and safe
        // insets stay as they were. A new look property on SubtitleStyle must be added here, or
        // presets won't carry it.
        var p = preset.Style;
        style.FontFamily = p.FontFamily;
        style.FontSizePx = p.FontSizePx;
        style.Bold = p.Bold;
        style.Italic = p.Italic;
        style.LetterSpacingPx = p.LetterSpacingPx;
        style.TextColor = p.TextColor;
        style.OutlineColor = p.OutlineColor;
        style.OutlineWidthPx = p.OutlineWidthPx;
        style.ShadowColor = p.ShadowColor;
        style.ShadowDepthPx = p.ShadowDepthPx;
        style.BackgroundBox = p.BackgroundBox;
        style.BackgroundColor = p.BackgroundColor;
        style.BackgroundOpacity = p.BackgroundOpacity;
        style.HighlightColor = p.HighlightColor;
        style.HighlightScale = p.HighlightScale;
        style.HighlightBox = p.HighlightBox;
        style.HighlightBoxColor = p.HighlightBoxColor;
        style.HighlightBoxTextColor = p.HighlightBoxTextColor;
        style.HighlightBoxOpacity = p.HighlightBoxOpacity;
        style.Animation = p.Animation;
        style.Speed = p.Speed;
    }
}

/// <summary>เอฟเฟกต์เฉพาะท่อน: พรีเซ็ต/แอนิเมชันที่ท่อนหนึ่งใช้แทนของทั้งคลิป</summary>
public static class SubtitleCueFx
{
    public static bool HasOverride(SubtitleCue cue) => cue.FxPresetId is not null || cue.FxAnimation is not null;

    /// <summary>style ที่ท่อนนี้ใช้จริง — ไม่มีของเฉพาะท่อนคืน <paramref name="style"/> ตัวเดิม</summary>
    public static SubtitleStyle Effective(SubtitleStyle style, SubtitleCue cue, IReadOnlyList<SubtitlePreset>? presets)
    {
        var preset = PresetOf(cue, presets);
        // With no override, this returns the caller's own instance, not a copy. Changing the
        // result then changes the clip-wide style.
        if (preset is null && cue.FxAnimation is null) return style;
        // SubtitleStyle holds only strings, numbers and enums, so the shallow Clone shares nothing
        // the code here mutates.
        var eff = style.Clone();
        if (preset is not null) SubtitlePresets.ApplyLook(preset, eff);
        // The cue's own animation is applied after the preset look, so it wins over the preset's
        // animation.
        if (cue.FxAnimation is { } animation) eff.Animation = animation;
        return eff;
    }

    /// <summary>ท่อนที่ key เท่ากันใช้ style เดียวกันได้</summary>
    public static string OverrideKey(SubtitleCue cue) => $"{cue.FxPresetId}|{cue.FxAnimation}";

    /// <summary>ชื่อเอฟเฟกต์ของท่อนสำหรับแสดงผล เช่น "คาราโอเกะ · ไล่สีตามเสียงพูด"</summary>
    public static string LabelThai(SubtitleStyle style, SubtitleCue cue, IReadOnlyList<SubtitlePreset>? presets)
    {
        // The label goes through Effective, so a cue with only FxAnimation set still names its
        // animation.
        var animation = AnimationLabelThai(Effective(style, cue, presets).Animation);
        // An FxPresetId that matches no preset gives no preset name, and Effective ignores that id
        // too.
        return PresetOf(cue, presets) is { } preset ? $"{preset.Name} · {animation}" : animation;
    }

    private static string AnimationLabelThai(SubtitleAnimation animation) => animation switch
    {
        SubtitleAnimation.KaraokeSweep => "ไล่สีตามเสียงพูด",
        SubtitleAnimation.FadeIn => "จางเข้า",
        SubtitleAnimation.SlideUp => "เลื่อนขึ้น",
        SubtitleAnimation.Typewriter => "พิมพ์ทีละตัว",
        SubtitleAnimation.WordPop => "ป๊อปทีละคำ",
        SubtitleAnimation.BounceDown => "เด้งลงมา",
        SubtitleAnimation.WordHighlight => "ไฮไลต์ทีละคำ",
        SubtitleAnimation.SpringPop => "สปริงเด้งเล็กน้อย",
        SubtitleAnimation.Glow => "เรืองแสงคำที่พูด",
        _ => "ไม่มี",
    };

    /// <summary>
    /// A null list falls back to BuiltIn. On duplicate ids the first match wins.
    /// </summary>
    private static SubtitlePreset? PresetOf(SubtitleCue cue, IReadOnlyList<SubtitlePreset>? presets)
        => cue.FxPresetId is null ? null
            : (presets ?? SubtitlePresets.BuiltIn).FirstOrDefault(p => p.Id == cue.FxPresetId);
}
