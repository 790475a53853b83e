/*
 * Turns timed words into readable subtitle cues, and builds translated tracks whose words get
 * estimated timings. Build walks the words once, collecting them into a pending group that the
 * local Flush turns into a cue; Flush is the only place Build creates cues. BuildTranslatedTrack
 * copies each source cue's timing and fills in word timings with DistributeWordTimings.
 * DistributeWordTimings splits text with Tokenize and shares the time by VisualLength weight.
 * Tokenize uses WordBreaker.Tokens and falls back to a space split or ChunkBy when that returns
 * null. VisualLength is the shared width measure for all of these, and SubtitleLineWrapper uses it
 * as well.
 */
using System.Text;

namespace ThaiGameTranslator.Core.Services.Video;

public static class SubtitleCueBuilder
{
    /// <summary>
    /// Build tests only the last character of the trimmed joined text against this set, so "Hi."
    /// ends a cue but "Hi.)" does not.
    /// </summary>
    private const string SentenceEnders = ".?!。？！…";

    /// <summary>รวมคำเป็นท่อน — ต่อแบบดิบแล้วตัด space หัว/ท้าย</summary>
    public static string JoinWords(IEnumerable<SubtitleWord> words)
        => string.Concat(words.Select(w => w.Text)).Trim();

    /// <summary>ความกว้างท่อนแบบคำนึงถึงช่องตัวอักษร: Thai combining = 0, CJK/fullwidth = 2, ที่เหลือ = 1</summary>
    public static int VisualLength(string s)
    {
        // The count is per UTF-16 char. "กี่" measures 1 because its two marks are combining, and
        // "日本a" measures 5. A surrogate pair counts 2, since neither half falls in a listed range.
        int n = 0;
        foreach (char ch in s)
        {
            if (IsThaiCombining(ch)) continue;
            n += IsFullWidth(ch) ? 2 : 1;
        }
        return n;
    }

    private static bool IsThaiCombining(char ch)
        => ch == 0x0E31                 // ไม้หันอากาศ
        || (ch >= 0x0E34 && ch <= 0x0E3A) // สระบน/ล่าง
        || (ch >= 0x0E47 && ch <= 0x0E4E); // วรรณยุกต์และเครื่องหมาย

    private static bool IsFullWidth(char ch)
        => (ch >= 0x1100 && ch <= 0x115F)   // Hangul Jamo
        || (ch >= 0x2E80 && ch <= 0x303E)   // CJK radical/punctuation
        || (ch >= 0x3041 && ch <= 0x33FF)   // Hiragana/Katakana
        || (ch >= 0x4E00 && ch <= 0x9FFF)   // CJK
        || (ch >= 0xAC00 && ch <= 0xD7A3)   // Hangul
        || (ch >= 0xFF01 && ch <= 0xFF60);  // Fullwidth forms

    /// <summary>จัดกลุ่มคำเป็นท่อนอ่านได้ — ตัดเมื่อ ช่องว่างเวลา ≥ GapSec / ผู้พูดเปลี่ยน / ความยาว ≥ MaxChars
    /// / ระยะเวลา ≥ MaxDurationSec / จบประโยค. speakers เป็น null ได้เมื่อไม่มีข้อมูลผู้พูด</summary>
    public static List<SubtitleCue> Build(IReadOnlyList<SubtitleWord> words,
                                          CueBuildOptions? options = null,
                                          IReadOnlyList<int?>? speakers = null)
    {
        var o = options ?? new CueBuildOptions();
        var cues = new List<SubtitleCue>();
        if (words.Count == 0) return cues;

        var current = new List<SubtitleWord>();
        int? currentSpeaker = speakers is { Count: > 0 } ? speakers[0] : (int?)null;

        void Flush()
        {
            if (current.Count == 0) return;
            var text = JoinWords(current);
            // A group whose joined text is only whitespace is dropped without making a cue.
            if (text.Length == 0) { current.Clear(); return; }
            var start = current[0].StartSec;
            // The cue lasts at least MinDurationSec. With a last word at 1.0–1.2 s and a minimum
            // of 0.7, the end becomes 1.7 s.
            var end = Math.Max(current[^1].EndSec, start + o.MinDurationSec);
            // The word list is copied because current is cleared straight after.
            var cue = new SubtitleCue { StartSec = start, EndSec = end, Text = text, Words = new List<SubtitleWord>(current), Speaker = currentSpeaker };
            cue.Words = SubtitleEditor.RealignWords(cue);
            cues.Add(cue);
            current.Clear();
        }

        for (int i = 0; i < words.Count; i++)
        {
            var w = words[i];
            // If speakers is shorter than words, the extra words get null, which differs from a
            // set speaker and so forces a split.
            int? speaker = speakers != null && i < speakers.Count ? speakers[i] : null;
            if (current.Count > 0)
            {
                bool speakerChanged = speaker != currentSpeaker;
                // The gap runs from the previous word's end to this word's start. With GapSec 0.5,
                // an end of 3.0 and a start of 3.6 splits the cue.
                bool isGap = w.StartSec - current[^1].EndSec >= o.GapSec;
                // This check runs before adding, so the new word opens the next cue. The width,
                // duration and punctuation checks run after adding, so the word that trips them
                // closes the current cue.
                if (speakerChanged || isGap) Flush();
            }
            if (current.Count == 0)
                currentSpeaker = speaker;
            current.Add(w);
            var text = JoinWords(current);
            bool tooLong = VisualLength(text) >= o.MaxChars;
            bool tooLongSec = w.EndSec - current[0].StartSec >= o.MaxDurationSec;
            bool sentenceEnd = text.Length > 0 && SentenceEnders.Contains(text[^1]);
            if (tooLong || tooLongSec || sentenceEnd) Flush();
        }
        // Flushes trailing words that did not hit any limit.
        Flush();
        return cues;
    }

    /// <summary>สร้างแทร็กคำแปล — ใช้เวลาของต้นฉบับเป๊ะแบบ 1:1
    /// และเฉลี่ย word timing ตามความยาวคำแปล เพื่อให้เน้นทีละคำแบบ karaoke ได้</summary>
    public static SubtitleTrack BuildTranslatedTrack(SubtitleTrack source, IReadOnlyList<string> translatedTexts, string languageCode, string displayName)
    {
        if (translatedTexts.Count != source.Cues.Count)
            throw new ArgumentException($"คำแปลมี {translatedTexts.Count} ท่อน แต่ต้นฉบับมี {source.Cues.Count} ท่อน — ต้องเท่ากันแบบ 1:1", nameof(translatedTexts));

        var track = new SubtitleTrack { LanguageCode = languageCode, DisplayName = displayName, IsSource = false, Burn = true };
        for (int i = 0; i < source.Cues.Count; i++)
        {
            var cue = source.Cues[i];
            // A null translation becomes empty. Unlike Build, the cue is still kept, but it has no
            // words.
            var text = (translatedTexts[i] ?? string.Empty).Trim();
            track.Cues.Add(new SubtitleCue
            {
                StartSec = cue.StartSec,
                EndSec = cue.EndSec,
                Text = text,
                Speaker = cue.Speaker,
                Words = DistributeWordTimings(text, cue.StartSec, cue.EndSec)
            });
        }
        return track;
    }

    /// <summary>แบ่ง text เป็นคำ+เวลา — ตัดคำด้วย Tokenize แล้วกระจายช่วงเวลาตามความกว้างของแต่ละคำ</summary>
    public static List<SubtitleWord> DistributeWordTimings(string text, double startSec, double endSec)
    {
        var word = new List<SubtitleWord>();
        if (string.IsNullOrWhiteSpace(text)) return word;

        var cleaned = Tokenize(text);

        // Each token weighs at least 1, so a zero-width token still gets time. Tokens "ab" (2) and
        // "日本" (4) over 0–3 s get 1 s and 2 s.
        double totalWeight = cleaned.Sum(c => Math.Max(1, VisualLength(c)));
        // A zero or negative span is treated as 0.001 s so the timings stay ordered.
        double totalDur = Math.Max(0.001, endSec - startSec);
        double acc = startSec;
        foreach (var token in cleaned)
        {
            double weight = Math.Max(1, VisualLength(token));
            var dur = weight / totalWeight * totalDur;
            word.Add(new SubtitleWord(token, acc, acc + dur));
            acc += dur;
        }

        return word;
    }

    /// <summary>ตัดข้อความเป็นคำสำหรับเน้น — ใช้ WordBreaker ก่อน
    /// ถ้าไม่ได้ผล: มีช่องว่างตัดตามช่องว่าง ไม่มีช่องว่างตัดเป็นชิ้นละ 6 ตัว</summary>
    public static List<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        // แต่ละ \n ที่เก็บไว้ต้องอยู่ท้าย word มันเอง ไม่งั้น Wrap เห็น \n ผิดท่อน
        var segments = (text ?? string.Empty).Replace("\r", string.Empty).Split('\n');
        for (int s = 0; s < segments.Length; s++)
        {
            var segment = segments[s];
            if (segment.Length == 0) continue;
            var seg = WordBreaker.Tokens(segment)
                      ?? (segment.Contains(' ') ? SplitKeepingSpaces(segment) : ChunkBy(segment, 6));
            // Every segment except the last gets "\n" on its final token.
            if (s < segments.Length - 1 && seg.Count > 0)
            {
                seg[^1] += "\n";
            }
            tokens.AddRange(seg);
        }
        return tokens;
    }

    // ช่องว่างอยู่หน้า token ตัวที่ตามมา (" world") เพื่อให้ concat = text เดิมเป๊ะ
    private static List<string> SplitKeepingSpaces(string text)
    {
        var tokens = new List<string>();
        var cur = new StringBuilder();
        foreach (char ch in text)
        {
            // "hello world" gives "hello" and " world". "a  b" gives "a", " " and " b". A leading
            // space stays attached to the first token.
            if (ch == ' ' && cur.Length > 0) { tokens.Add(cur.ToString()); cur.Clear(); cur.Append(' '); }
            else cur.Append(ch);
        }
        if (cur.Length > 0) tokens.Add(cur.ToString());
        return tokens;
    }

    /// <summary>ตัดทุก N *ตัวอักษรมองเห็น* (ไม่นับ combining) ห้ามตัดกลาง cluster ภาษาไทย:
    /// ไม่ตัดหน้า combining mark และไม่ตัดหลังสระนำ (เ แ โ ใ ไ) ที่ต้องอ่านคู่กับพยัญชนะถัดไป</summary>
    public static List<string> ChunkBy(string text, int size)
    {
        var result = new List<string>();
        var sb = new StringBuilder();
        int visual = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            sb.Append(ch);
            if (!IsThaiCombining(ch)) visual++;

            bool atEnd = i + 1 >= text.Length;
            bool nextIsCombining = !atEnd && IsThaiCombining(text[i + 1]);
            bool vowelLead = ch is >= '\u0E40' and <= '\u0E44';
            // Splits only after a char that is not a leading vowel and only before a non-combining
            // char, so a chunk can exceed size. With size 1, "ก่ขค" gives "ก่", "ข", "ค". A size
            // of 0 or less splits at every allowed point.
            if (visual >= size && !atEnd && !nextIsCombining && !vowelLead)
            {
                result.Add(sb.ToString());
                sb.Clear();
                visual = 0;
            }
        }
        if (sb.Length > 0) result.Add(sb.ToString());
        return result;
    }
}
