namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>
/// หน้าตาของคำบรรยายทั้งคลิป: ฟอนต์ สี เส้นขอบ ตำแหน่ง แอนิเมชัน และ safe area
/// (ระยะขอบที่ UI ของแพลตฟอร์มบัง เป็นสัดส่วนของกว้าง/สูง). ขนาดเป็น px ที่ความสูง 1080
/// </summary>
public sealed class SubtitleStyle
{
    public string FontFamily { get; set; } = "Thonburi";
    public double FontSizePx { get; set; } = 56;
    public bool Bold { get; set; } = true;
    public bool Italic { get; set; }
    public double LetterSpacingPx { get; set; }

    public string TextColor { get; set; } = "#FFFFFF";
    public string OutlineColor { get; set; } = "#000000";
    public double OutlineWidthPx { get; set; } = 4;
    public string ShadowColor { get; set; } = "#000000";
    public double ShadowDepthPx { get; set; } = 2;

    /// <summary>กล่องพื้นหลังหลังข้อความทั้งบรรทัด</summary>
    public bool BackgroundBox { get; set; }
    public string BackgroundColor { get; set; } = "#000000";
    public double BackgroundOpacity { get; set; } = 0.6;

    /// <summary>สีคำที่กำลังพูด / สีหลังกวาด (คาราโอเกะ)</summary>
    public string HighlightColor { get; set; } = "#FFD400";
    /// <summary>ขยายคำที่กำลังพูด (1 = ไม่ขยาย)</summary>
    public double HighlightScale { get; set; } = 1.0;
    /// <summary>กรอบเด่นรอบคำที่กำลังพูด</summary>
    public bool HighlightBox { get; set; }
    public string HighlightBoxColor { get; set; } = "#FFD400";
    public string HighlightBoxTextColor { get; set; } = "#111111";
    public double HighlightBoxOpacity { get; set; } = 0.9;

    public SubtitleAnimation Animation { get; set; } = SubtitleAnimation.WordHighlight;
    public AnimationSpeed Speed { get; set; } = AnimationSpeed.Normal;

    public SubtitleVerticalPosition VerticalPosition { get; set; } = SubtitleVerticalPosition.Bottom;
    public SubtitleAlignment Alignment { get; set; } = SubtitleAlignment.Center;
    public double MarginVerticalPx { get; set; } = 96;
    public double MarginHorizontalPx { get; set; } = 60;

    /// <summary>ตำแหน่งอิสระ (จุดกึ่งกลาง 0..1 ของกว้าง/สูง) — null = วางตามขอบ</summary>
    public double? PosX { get; set; }
    public double? PosY { get; set; }

    public int MaxCharsPerLine { get; set; } = 42;
    public int MaxLines { get; set; } = 2;

    /// <summary>safe area เป็นสัดส่วนของกว้าง (ซ้าย/ขวา) และสูง (บน/ล่าง)</summary>
    public double SafeInsetLeft { get; set; } = 0.05;
    public double SafeInsetTop { get; set; } = 0.05;
    public double SafeInsetRight { get; set; } = 0.05;
    /// <summary>
    /// SafeRect turns these insets into edge coordinates. For example, 1920×1080 at 0.05 gives (96,
    /// 54, 1824, 1026). Right and Bottom are positions, not widths.
    /// </summary>
    public double SafeInsetBottom { get; set; } = 0.05;

    /// <summary>
    /// Setting only one of PosX or PosY leaves this false.
    /// </summary>
    public bool HasFreePosition => PosX.HasValue && PosY.HasValue;

    /// <summary>แอนิเมชันที่ทำงานทีละคำ (ตามเวลาของคำ) — ที่เหลือทำทั้งท่อน</summary>
    public bool IsWordwise => Animation is SubtitleAnimation.KaraokeSweep or SubtitleAnimation.Typewriter
        or SubtitleAnimation.WordPop or SubtitleAnimation.WordHighlight
        or SubtitleAnimation.SpringPop or SubtitleAnimation.Glow;

    /// <summary>ขอบ safe area เป็นพิกเซล (ซ้าย, บน, ขวา, ล่าง) บนจอขนาด width × height</summary>
    public (double Left, double Top, double Right, double Bottom) SafeRect(int width, int height)
        => (width * SafeInsetLeft, height * SafeInsetTop,
            width * (1 - SafeInsetRight), height * (1 - SafeInsetBottom));

    /// <summary>
    /// This is a shallow copy, which is enough because every member is a value type or a string.
    /// </summary>
    public SubtitleStyle Clone() => (SubtitleStyle)MemberwiseClone();
}
