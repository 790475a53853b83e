/*
 * Turns SRT text into cues sorted by start time. Blocks are split on blank lines and the timing
 * line is parsed by TryTimecode. The following lines are joined into the cue text, and word
 * timings come from SubtitleCueBuilder.
 */
using System.Globalization;
using System.Text;

namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>อ่านไฟล์ SRT (Whisper) → คิวซับ + จังหวะคำแบบประมาณ (กระจายตามความยาวคำ)</summary>
public static class SrtSubtitleReader
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static List<SubtitleCue> Parse(string srt)
    {
        var cues = new List<SubtitleCue>();
        if (string.IsNullOrWhiteSpace(srt))
            return cues;
        // A leading BOM is dropped, and CR or CRLF become LF, so blocks split on a plain double
        // newline.
        var text = srt.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n');
        foreach (var block in text.Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var lines = block.Split('\n');
            // Any lines before the timing line, such as the cue number, are ignored.
            var timeIdx = Array.FindIndex(lines, l => l.Contains("-->", StringComparison.Ordinal));
            if (timeIdx < 0)
                continue;
            var times = lines[timeIdx].Split("-->", StringSplitOptions.None);
            // Blocks with unparsable times or an end not after the start are skipped, as are
            // blocks with no text.
            if (times.Length != 2 ||
                !TryTimecode(times[0], out var start) || !TryTimecode(times[1], out var end) || end <= start)
                continue;
            var body = JoinLines(lines.Skip(timeIdx + 1).Select(l => l.Trim()).Where(l => l.Length > 0));
            if (body.Length == 0)
                continue;
            cues.Add(new SubtitleCue
            {
                StartSec = start,
                EndSec = end,
                Text = body,
                Words = SubtitleCueBuilder.DistributeWordTimings(body, start, end)
            });
        }
        return cues.OrderBy(c => c.StartSec).ToList();
    }

    /// <summary>ต่อบรรทัด — ถ้าทั้งสองฝั่งเป็นอักษรไทย/ฯลฯ ไม่ต้องใส่ช่องว่าง นอกนั้นใส่เว้นวรรคเหมือนเดิม</summary>
    private static string JoinLines(IEnumerable<string> lines)
    {
        var sb = new StringBuilder();
        foreach (var seg in lines)
        {
            if (sb.Length > 0)
            {
                var prev = sb[^1];
                // Only the last character so far and the next line's first are compared; seg is
                // never empty because the caller drops empty lines.
                var isNoSpaceBoundary = NoSpaceScript(prev) && NoSpaceScript(seg[0]);
                if (!isNoSpaceBoundary)
                    sb.Append(' ');
            }
            sb.Append(seg);
        }
        return sb.ToString();
    }

    private static bool NoSpaceScript(char ch) =>
        (ch >= '\u0E00' && ch <= '\u0E7F') || // ไทย
        (ch >= '\u3040' && ch <= '\u9FFF') || // ญี่ปุ่น/จีน
        (ch >= '\uAC00' && ch <= '\uD7A3');   // เกาหลี

    public static bool TryTimecode(string s, out double seconds)
    {
        seconds = 0;
        // Anything after the first space or tab on the side is dropped, and a comma decimal
        // becomes a dot.
        var t = s.Trim().Split(' ', '\t')[0].Replace(',', '.');
        var parts = t.Split(':');
        if (parts.Length is < 2 or > 3) return false;
        double total = 0;
        foreach (var p in parts)
        {
            if (!double.TryParse(p, NumberStyles.Float, Inv, out var v) || v < 0) return false;
            // Each part is base 60: 00:01:02,500 gives (0·60+1)·60+2.5 = 62.5 s, and 01:02.5 gives
            // the same.
            total = total * 60 + v;
        }
        seconds = total;
        return true;
    }
}
