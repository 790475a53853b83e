/*
 * Holds fixed Thai-language notes on credit charges for screen-capture translation and for
 * full-game translation, plus one property that stacks the capture notes. These are const strings,
 * so other assemblies copy their values in at build time and must be rebuilt to see any change.
 */
namespace ThaiGameTranslator.App.Services;

/// <summary>
/// User-facing wording so the screen-capture flow is never mistaken for time billing.
/// Cost is per translation request, not per minute.
/// </summary>
public static class CaptureBillingMessages
{
    public const string RateNote =
        "โหมดจับหน้าจอคิดเครดิตต่อการแปล 1 ครั้ง ตามโหมดที่เลือก";

    public const string ModeRatesNote =
        "ทั่วไป 0 เครดิต (ไม่เกิน 500 ตัวอักษร) • ฉลาด 1 เครดิต • ฉลาด+เร็ว 2 เครดิต";

    public const string LongTextNote =
        "ข้อความยาวเกิน 1,200 ตัวอักษรต่อครั้ง คิดเพิ่ม 1 เครดิต และเกิน 2,500 คิดเพิ่ม 2 เครดิต (เกิน 4,000 ระบบจะให้แบ่งเป็นหลายครั้ง)";

    public const string CacheNote =
        "ข้อความเดิมที่เคยแปลแล้วจะถูกใช้ซ้ำ ไม่คิดเครดิต (คิด 1 เครดิตทุกการใช้ซ้ำครั้งที่ 3)";

    public const string CloudOcrNote =
        "ถ้าเปิด Cloud OCR จะคิดเพิ่มอีก 1 เครดิตต่อครั้ง (โหมดทั่วไปใช้ Cloud OCR ไม่ได้)";

    public const string FullGameRateNote =
        "แปลทั้งเกมคิดราคา = ค่าแปลตามจำนวนตัวอักษร + ค่าจัดการระบบ 40% + ค่าบริการเซิร์ฟเวอร์ 120 เครดิต";
    public const string FullGameBaseNote =
        "ค่าแปลคิดจากตัวอักษรทั้งเกม โดยแบ่งเป็นชุดละไม่เกิน 4,000 ตัวอักษร ชุดละ 1–3 เครดิตตามความยาว (ยิ่งชุดยาว ยิ่งคุ้มต่อตัวอักษร)";
    /// <summary>
    /// The example's figures add up: 38 + 16 + 120 = 174, where 16 is 40% of 38 (15.2) rounded up;
    /// keep it in line with FullGameRateNote if rates change.
    /// </summary>
    public const string FullGameExampleNote =
        "ตัวอย่าง: เกมขนาด 50,000 ตัวอักษร = ค่าแปล 38 + ค่าจัดการระบบ 16 + ค่าเซิร์ฟเวอร์ 120 = 174 เครดิต";
    public const string FullGameRepeatNote =
        "เกมที่เคยซื้อแล้ว: อัปเดตแพตช์คิด 30 เครดิต และติดตั้งซ้ำเวอร์ชันเดิมไม่คิดเครดิต";
    public const string FullGameRefundNote =
        "ระบบหักเครดิตไว้ก่อนเริ่มงาน ถ้ายกเลิกก่อนเสร็จจะคืนเครดิตเต็มจำนวน และถ้าแปลได้ไม่ครบ จะคิดตามที่แปลได้จริง ไม่เกินราคาที่แจ้งไว้";
    public const string FullGameCacheNote =
        "คำแปลที่มีอยู่แล้วช่วยให้สร้างแพตช์เร็วขึ้น แต่ไม่ลดราคาแปลทั้งเกม";

    public const string ShortNote =
        "คิดต่อการแปล 1 ครั้ง ไม่ใช่ต่อเวลา • ข้อความที่เคยแปลแล้วไม่คิดซ้ำ";

    /// <summary>
    /// Builds a new string on each read by joining the five capture notes with newlines, in this
    /// order. It leaves out ShortNote and all full-game notes.
    /// </summary>
    public static string DetailedNote =>
        string.Join("\n", new[]
        {
            RateNote,
            ModeRatesNote,
            LongTextNote,
            CacheNote,
            CloudOcrNote
        });
}
