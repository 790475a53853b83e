using ThaiGameTranslator.Core.Services.ScreenReader;

namespace ThaiGameTranslator.Mac.Services.ScreenReader;

/// <summary>
/// Glue between the Core voice policy and the Mac startup experience:
///   1. Can the macOS speech synthesizer be used at all?
///   2. <see cref="ScreenReaderCapability.Evaluate"/>: which voices exist, and is there a real Thai
///      voice? If not, the learner gets the exact Settings path on Mac (Spoken Content → Manage Voices).
///   3. The local voice row names the installed Thai voice, or a generic "local macOS voice".
/// </summary>
public static class MacScreenReaderVoices
{
    /// <summary>
    /// Heading shown when the steps only add a Thai voice; the synthesizer itself still works.
    /// </summary>
    public const string FixTitleInstall = "อยากได้เสียงไทย? ติดตั้งตามนี้";
    /// <summary>
    /// Heading shown when the synthesizer cannot be used at all.
    /// </summary>
    public const string FixTitleBroken = "ใช้งานยังไม่ได้ — แก้ตามนี้";

    /// <summary>English Mac path ("System Settings"/"Manage Voices…" labels) so the learner can follow Apple's menus.</summary>
    public static IReadOnlyList<string> InstallThaiVoiceSteps() =>
    [
        "เปิด System Settings (การตั้งค่าระบบ) → Accessibility (การช่วยการเข้าถึง) → Spoken Content (เนื้อหาที่พูด)",
        "กดเมนู System voice (เสียงของระบบ) → Manage Voices… (จัดการเสียง…)",
        "เลือกภาษา \"ไทย (Thai)\" → ติ๊กเสียง Kanya (Enhanced / Premium ชัดที่สุด) แล้วรอดาวน์โหลด",
        "รอจนติดตั้งเสร็จ แล้วกลับมาที่ทุกจอไทย — เปิดโหมดนี้ใหม่ (รายชื่อเสียงอัปเดตเอง)",
        "ถ้ายังไม่ขึ้น: ปิด-เปิดโปรแกรมทุกจอไทยใหม่หนึ่งครั้ง (เสียง Siri ใช้กับแอปอื่นไม่ได้ Apple สงวนไว้ให้ระบบ)",
    ];

    /// <summary>คำแจ้งเตือนภาษาไทย: ไม่มีเสียงภาษานั้นในระบบ macOS</summary>
    public static string MissingVoiceNoticeThai(string culturePrefix)
    {
        // The display name of the language comes from the Core picker, so the notice and the
        // install steps name the same language.
        var language = ScreenReaderVoicePicker.LanguageThaiName(culturePrefix);
        return $"ยังไม่มีเสียงภาษา{language}ในเครื่อง โปรดติดตั้งเสียงภาษา{language}ในการตั้งค่า macOS";
    }

    /// <summary>ขั้นตอนติดตั้งเสียงภาษาต้นทาง (macOS) — ฟรี</summary>
    public static IReadOnlyList<string> InstallVoiceSteps(string culturePrefix)
    {
        var language = ScreenReaderVoicePicker.LanguageThaiName(culturePrefix);
        return
        [
            "เปิด System Settings → Accessibility → Spoken Content",
            "System voice → Manage Voices…",
            $"เลือกภาษา{language} แล้วดาวน์โหลดเสียงหนึ่งเสียง (ฟรี)",
            $"รอจนติดตั้งเสร็จ — ข้อความภาษา{language}จะอ่านด้วยเสียงภาษา{language}",
        ];
    }

    /// <summary>
    /// ThaiVoicesAreCompact is true only when a real Thai voice is available and every installed
    /// Thai voice has quality 1 or lower.
    /// </summary>
    public static (ScreenReaderCapabilityResult Result, bool ThaiVoicesAreCompact) Evaluate(MacSpeechService speech)
    {
        // Checked first, so a broken synthesizer reports its own fix steps rather than missing
        // Thai voices.
        if (!speech.IsAvailable)
        {
            // The synthesizer itself is unusable: say so instead of reporting missing Thai voices.
            return (ScreenReaderCapability.Evaluate(null) with
            {
                StatusThai = "ใช้โหมดนี้ไม่ได้: เปิดระบบเสียงพูดของ macOS ไม่สำเร็จ",
                FixStepsThai =
                [
                    "เปิด System Settings → Sound แล้วตรวจว่ามีลำโพง/อุปกรณ์เสียงเปิดใช้งานอยู่ (โหมดนี้ต้องเล่นเสียงออกลำโพง)",
                    "เปิด System Settings → Accessibility → Spoken Content แล้วกดทดลองเสียง (Play)",
                    "ถ้าเครื่องอยู่ในองค์กร โปรไฟล์ MDM อาจปิดระบบเสียงพูดไว้ — ต้องให้ฝ่าย IT เปิดให้",
                ],
            }, ThaiVoicesAreCompact: false);
        }
        // The voice list is read once and used both for the Core evaluation and for the
        // compact-quality check.
        var allVoices = speech.ListVoices();
        var voices = allVoices.Select(v => new InstalledVoice(v.Name, v.Language, true)).ToList();
        var result = ScreenReaderCapability.Evaluate(voices);
        var thaiVoices = allVoices.Where(v => v.IsThai).ToList();
        // An empty Thai list gives false here; All on an empty list would otherwise be true.
        var thaiIsCompactOnly = thaiVoices.Count > 0 && thaiVoices.All(v => v.Quality <= 1);
        if (result.Readiness != ScreenReaderReadiness.ReadyThai)
        {
            // Without a usable Thai voice the fix steps are the Thai voice install list.
            result = result with { FixStepsThai = InstallThaiVoiceSteps() };
            // The compact flag is cleared because the learner is told to install a Thai voice
            // anyway.
            thaiIsCompactOnly = false;
        }
        return (result, thaiIsCompactOnly);
    }

    /// <summary>Friendly row the learner picks for the free local voice.</summary>
    public static string LocalVoiceLabel(MacSpeechService speech)
    {
        // Name the installed Thai voice, otherwise use a generic label.
        var voice = speech.FindVoiceFor("th");
        // FindVoiceFor("th") returning null means no Thai voice was found, so the generic label is
        // used.
        return voice is not null
            ? $"{voice.Name} — เสียงในเครื่อง (ฟรี)"
            : "เสียงในเครื่อง macOS (ฟรี)";
    }

    /// <summary>Short name only for the row the host shows when no voice is selected yet.</summary>
    public static string LocalVoiceName(MacSpeechService speech)
        => speech.FindVoiceFor("th")?.Name ?? "ในเครื่อง";
}
