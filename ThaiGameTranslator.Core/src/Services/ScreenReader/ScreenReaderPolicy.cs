using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services.ScreenReader;

/// <summary>
/// Decides which mode Screen Reader is allowed to run its OCR pass under. The
/// short version: a free mode, and nothing else.
/// </summary>
/// <remarks>
/// Screen Reader reads what is on screen and says it aloud, fully offline: it
/// costs nothing, uses no cloud vision engine and translates nothing.
/// </remarks>
public static class ScreenReaderPolicy
{
    /// <summary>The only per-call charge this mode is ever allowed to make: nothing.</summary>
    public const double Cost = 0;

    /// <summary>
    /// The one mode Screen Reader reads under: no cloud OCR, no translation,
    /// speech only.
    /// </summary>
    public static TranslationMode RequiredOcrMode => TranslationMode.GeneralFree;

    /// <summary>
    /// Whether Screen Reader may run under this mode: any mode whose OCR does
    /// not use a cloud engine.
    /// </summary>
    public static bool IsAllowedOcrMode(TranslationMode mode) =>
        !TranslationModeMap.For(mode).UsesCloudOcr;

    /// <summary>
    /// Free actions must work even when no mode is switched on.
    /// </summary>
    public static bool HotkeyWorksWhileModeOff => true;

    /// <summary>
    /// OCR must never be satisfied by a paid/cloud vision engine.
    /// </summary>
    public static bool AllowsCloudOcr => false;

    /// <summary>
    /// Screen Reader does not translate the text it reads.
    /// </summary>
    public static bool TranslatesText => false;

    /// <summary>Thai help text for the settings.</summary>
    public const string FreeModeNoteThai =
        "โหมดนี้ใช้ฟรี ไม่คิดเครดิต — อ่านข้อความที่อยู่บนหน้าจอด้วยเสียงในเครื่อง ไม่ส่งภาพขึ้นคลาวด์ และไม่แปลภาษา";

    /// <summary>Interactive sweep latency target (noted, not a hard gate).</summary>
    public const int LatencyBudgetMs = 2000;
}
