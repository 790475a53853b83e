/*
 * Turns the full JSON that whisper.cpp writes with -ojf into MeetingSegment records with per-token
 * timings. Parse walks the transcription array, converts millisecond offsets to seconds through
 * Offsets and Num, and drops empty segments and special tokens. It then passes each segment's
 * tokens through MergeThaiFragments so that split Thai syllables become single timed tokens.
 * DetectedLanguage reads result.language on its own and returns null instead of throwing.
 */
using System.Text.Json;

namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>เวลาระดับคำ (token) จาก -ojf ของ whisper.cpp</summary>
public sealed record MeetingToken(string Text, double StartSec, double EndSec);

/// <summary>ช่วงคำพูดหนึ่งช่วง: ต้นฉบับ + คำแปลไทย (null ถ้ายังไม่มีคำแปล)</summary>
public sealed record MeetingSegment(int Index, double StartSec, double EndSec,
    string OriginalText, string? ThaiText)
{
    /// <summary>เวลาระดับคำของช่วงนี้ (ว่างถ้าไม่มี)</summary>
    public IReadOnlyList<MeetingToken> Tokens { get; init; } = [];
}

/// <summary>แกะ JSON ของ whisper.cpp (-ojf) เป็นช่วงคำพูด</summary>
public static class WhisperJsonParser
{
    /// <summary>รวม token ภาษาไทยที่ถูกตัดกลางพยางค์ (สระ/วรรณยุกต์ที่แยกออกมา) เข้ากับ token ก่อนหน้า</summary>
    public static List<MeetingToken> MergeThaiFragments(List<MeetingToken> tokens)
    {
        // With fewer than two tokens the same list instance is returned, not a copy.
        if (tokens.Count < 2) return tokens;
        var result = new List<MeetingToken>(tokens.Count) { tokens[0] };
        for (var i = 1; i < tokens.Count; i++)
        {
            var last = result[^1];
            var cur = tokens[i];
            // A token joins the previous one when it starts with a combining mark, or when the
            // previous token ends in a leading vowel or a combining mark. Example: ("เ", 1.0–1.2)
            // followed by ("ก", 1.2–1.5) becomes ("เก", 1.0–1.5).
            var combine = cur.Text.Length > 0 && last.Text.Length > 0 &&
                (Combining(cur.Text[0]) || LeadingVowel(last.Text[^1]) || Combining(last.Text[^1]));
            if (combine)
                result[^1] = new MeetingToken(last.Text + cur.Text, last.StartSec, Math.Max(last.EndSec, cur.EndSec));
            else
                result.Add(cur);
        }
        return result;

        static bool Combining(char c) => c is 'ั' or 'ำ' or (>= '\u0e34' and <= '\u0e3a') or (>= '\u0e47' and <= '\u0e4e'); // สระบน/ล่าง วรรณยุกต์ และเครื่องหมาย
        static bool LeadingVowel(char c) => c is >= '\u0e40' and <= '\u0e44'; // เ-ไ
    }

    /// <summary>ภาษาที่ whisper ตรวจได้ จาก result.language — null ถ้าไม่มีหรือ JSON เสีย</summary>
    public static string? DetectedLanguage(string json)
    {
        try
        {
            // Any exception, including malformed or null input, falls to the catch and yields
            // null.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("result", out var res)
                && res.TryGetProperty("language", out var l)
                && l.ValueKind == JsonValueKind.String)
            {
                // Example: " EN " becomes "en"; a blank code becomes null.
                var code = l.GetString()?.Trim().ToLowerInvariant();
                return string.IsNullOrEmpty(code) ? null : code;
            }
        }
        catch
        {
            // JSON อ่านไม่ได้ ถือว่าตรวจไม่ออก
        }
        return null;
    }

    public static List<MeetingSegment> Parse(string json)
    {
        var list = new List<MeetingSegment>();
        // Blank input gives an empty list, but non-blank malformed JSON throws, unlike
        // DetectedLanguage.
        if (string.IsNullOrWhiteSpace(json)) return list;

        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("transcription", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return list;

        foreach (var el in arr.EnumerateArray())
        {
            var text = (Str(el, "text") ?? string.Empty).Trim();
            // Segments with blank text are skipped. Index comes from list.Count, so indices stay
            // contiguous from 0.
            if (text.Length == 0) continue;

            // offsets เป็นมิลลิวินาที เช่น "offsets": {"from": 0, "to": 2730}
            var (from, to) = Offsets(el);

            // เวลาระดับคำอยู่ใน "tokens": [{"text":"...","offsets":{...}}] — ข้าม token พิเศษ
            var tokens = new List<MeetingToken>();
            if (el.TryGetProperty("tokens", out var ts) && ts.ValueKind == JsonValueKind.Array)
            {
                foreach (var t in ts.EnumerateArray())
                {
                    var tt = Str(t, "text") ?? string.Empty;
                    // Tokens starting with "[_" or "<|" are treated as special markers and carry
                    // no text to time.
                    if (tt.Length == 0 || tt.StartsWith("[_") || tt.StartsWith("<|"))
                        continue;
                    var (ts0, te) = Offsets(t);
                    // An end earlier than the start is raised to the start, so no token has
                    // negative length.
                    tokens.Add(new(tt, ts0, Math.Max(ts0, te)));
                }
            }
            // When to is not after from, the end becomes from plus one second: from 2.73 and to 0
            // gives an end of 3.73.
            list.Add(new MeetingSegment(list.Count, from, to > from ? to : from + 1, text, null) { Tokens = MergeThaiFragments(tokens) });
        }
        return list;
    }

    internal static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// A missing or non-object offsets value yields (0, 0) rather than an error.
    /// </summary>
    internal static (double From, double To) Offsets(JsonElement e)
    {
        if (!e.TryGetProperty("offsets", out var o) || o.ValueKind != JsonValueKind.Object)
            return (0, 0);
        return (Num("from", ref o), Num("to", ref o));
    }

    /// <summary>
    /// Milliseconds become seconds, so 2730 gives 2.73. A missing or non-numeric field gives 0.
    /// </summary>
    private static double Num(string name, ref JsonElement o) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() / 1000d : 0d;
}
