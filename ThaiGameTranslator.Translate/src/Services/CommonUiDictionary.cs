/*
 * Answers from a fixed table in memory, with no I/O and no state change, so a miss here is what
 * should send a string on to translation.
 */
namespace ThaiGameTranslator.Translate.Services;

/// <summary>
/// Built-in Thai for stable game UI strings (menus, combat, difficulty, damage labels), so they
/// need no AI call. Lookup ignores case and surrounding whitespace.
/// </summary>
public sealed class CommonUiDictionary
{
    /// <summary>
    /// Several keys share one Thai value, such as Continue and Resume, or Quit and Exit, so the
    /// table cannot be inverted back to English.
    /// </summary>
    private readonly Dictionary<string, string> _entries = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Start"] = "เริ่ม",
        ["New Game"] = "เกมใหม่",
        ["Continue"] = "เล่นต่อ",
        ["Load Game"] = "โหลดเกม",
        ["Save"] = "บันทึก",
        ["Load"] = "โหลด",
        ["Settings"] = "ตั้งค่า",
        ["Options"] = "ตัวเลือก",
        ["Quit"] = "ออก",
        ["Exit"] = "ออก",
        ["Back"] = "ย้อนกลับ",
        ["Yes"] = "ใช่",
        ["No"] = "ไม่",
        ["OK"] = "ตกลง",
        ["Cancel"] = "ยกเลิก",
        ["Confirm"] = "ยืนยัน",
        ["Pause"] = "หยุดชั่วคราว",
        ["Resume"] = "เล่นต่อ",
        ["Attack"] = "โจมตี",
        ["Defend"] = "ป้องกัน",
        ["Skill"] = "สกิล",
        ["Items"] = "ไอเทม",
        ["Escape"] = "หนี",
        ["Status"] = "สถานะ",
        ["Equipment"] = "อุปกรณ์",
        ["Easy"] = "ง่าย",
        ["Normal"] = "ปกติ",
        ["Hard"] = "ยาก",
        ["Damage"] = "ความเสียหาย",
        ["Critical"] = "คริติคอล",
        ["Miss"] = "พลาด",
        ["Level Up"] = "เลเวลอัป",
        ["Victory"] = "ชนะ",
        ["Defeat"] = "พ่ายแพ้",
        ["Game Over"] = "จบเกม",
    };

    public bool TryLookup(string? text, out string? thai)
    {
        thai = null;
        // Null, empty or whitespace-only input returns false with thai left null; only the ends
        // are trimmed, so "New  Game" with two inner spaces misses.
        return !string.IsNullOrWhiteSpace(text) && _entries.TryGetValue(text.Trim(), out thai);
    }
}
