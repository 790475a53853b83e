namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>Wording of the voice card's billing lines: speech is billed 1 credit per 45-second unit.</summary>
internal static class VoiceBillingMessages
{
    public const int UnitSeconds = 45;

    /// <summary>Below this balance the card warns that the session will soon stop.</summary>
    public const int LowBalanceCredits = 2;

    public sealed record StatusSnapshot(bool HasSession, bool SpeechDetected, int CreditsCharged, int UsableCredits, int RemainingSeconds);

    public static string RateNoteFor(bool liveInterpreter)
        => (liveInterpreter ? "โหมดแปลล่ามสด" : "โหมดแปลเสียง") + $"ใช้ 1 เครดิตต่อ {UnitSeconds} วินาทีที่มีเสียงพูด ช่วงเงียบไม่คิดเครดิต";

    /// <summary>Whole seconds until the current unit ends; 0 when no unit is open or it has passed.</summary>
    public static int RemainingSecondsToNextUnit(DateTime? unitEndsAtUtc, DateTime nowUtc)
        => unitEndsAtUtc is { } end && end > nowUtc ? (int)Math.Ceiling((end - nowUtc).TotalSeconds) : 0;

    /// <summary>The state line and the optional credits, countdown and low-balance lines (null = hidden).</summary>
    public static (string State, string? Credits, string? Countdown, string? Low) ComposeStatus(StatusSnapshot s)
    {
        string? low = s.HasSession && s.UsableCredits < LowBalanceCredits
            ? $"เครดิตเหลือ {s.UsableCredits} เครดิต — เติมเครดิตก่อนหมด ระบบจะหยุดแปลเมื่อเครดิตไม่พอ"
            : null;
        if (!s.HasSession || !s.SpeechDetected)
            return ("ยังไม่พูด = ยังไม่คิดเครดิต", null, null, low);
        return ($"กำลังคิดเครดิต 1 เครดิต / {UnitSeconds} วินาที",
            $"ใช้ไปแล้ว {s.CreditsCharged} เครดิต · คงเหลือ {s.UsableCredits} เครดิต",
            s.RemainingSeconds > 0 ? $"หน่วยถัดไปในอีก {s.RemainingSeconds} วินาที" : null,
            low);
    }
}
