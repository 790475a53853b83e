/*
 * Breaks a cue's timed words into display lines and works out margins, centre positions and block
 * widths so subtitles stay inside the style's safe area. Wrap is the core. It takes words from the
 * cue or from DistributeWordTimings and chunks words too wide for a line. It treats trailing
 * newlines as forced breaks and fills lines greedily by VisualLength, backing up to the last space
 * boundary. Lines past the limit are merged into the last one. WrapFit reruns Wrap with more
 * lines, and WrapToText joins its result. The margin and position helpers all read
 * SubtitleStyle.SafeRect and estimate width as FontSizePx × AverageGlyphWidthFactor per cell.
 */
namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>จัดบรรทัดคำบรรยาย และคำนวณระยะขอบ/ตำแหน่งภายใน safe area ของ SubtitleStyle
/// ให้ข้อความไม่ล้นขอบจอ — ความกว้างบรรทัดประมาณจาก FontSizePx × AverageGlyphWidthFactor
/// ต่อหนึ่งช่องตัวอักษร (VisualLength: CJK = 2, ไทย/ละติน/สัญลักษณ์ = 1, Thai combining = 0)
/// </summary>
public static class SubtitleLineWrapper
{
    /// <summary>ความกว้างเฉลี่ยของหนึ่งช่องตัวอักษร เทียบกับขนาดฟอนต์</summary>
    public const double AverageGlyphWidthFactor = 0.45;

    /// <summary>เพดานจำนวนบรรทัดที่ WrapFit ขยายไปได้; บรรทัดที่บังคับด้วย \n ใช้ได้ไม่เกิน SafeMaxLines - 1</summary>
    public const int SafeMaxLines = 5;

    /// <summary>แบ่งท่อนเป็นบรรทัดยาวไม่เกิน maxCharsPerLine และไม่เกิน maxLines บรรทัด
    /// — ใช้ cue.Words ถ้ามี ไม่งั้นกระจายเวลาจากข้อความ.
    /// คำที่กว้างเกินบรรทัดถูกตัดเป็นชิ้นย่อย, \n ท้ายคำบังคับขึ้นบรรทัดใหม่,
    /// และถ้ามีจุดเว้นวรรคก่อนหน้า จะไม่ตัดบรรทัดกลางคำไทย</summary>
    public static List<List<SubtitleWord>> Wrap(SubtitleCue cue, int maxCharsPerLine, int maxLines)
    {
        // Existing cue.Words are used as they are. Only an empty list triggers a new timing
        // estimate.
        var words = cue.Words.Count > 0 ? cue.Words : SubtitleCueBuilder.DistributeWordTimings(cue.Text, cue.StartSec, cue.EndSec);
        var lines = new List<List<SubtitleWord>>();
        if (words.Count == 0) return lines;

        // คำที่ไม่มีช่องว่างแต่กว้างกว่า maxCharsPerLine → ตัดเป็นชิ้นย่อย แบ่งเวลาตามจำนวนตัวอักษร
        if (maxCharsPerLine > 0 && words.Any(w => SubtitleCueBuilder.VisualLength(w.Text.Trim()) > maxCharsPerLine))
        {
            var split = new List<SubtitleWord>();
            foreach (var w in words)
            {
                var core = w.Text.TrimEnd('\n');
                // Only the trailing newline is removed before measuring. A word with an inner
                // space is never chunked, even when it is too wide.
                if (SubtitleCueBuilder.VisualLength(core.Trim()) <= maxCharsPerLine || core.Trim().Contains(' '))
                { split.Add(w); continue; }

                bool hadBreak = w.Text.EndsWith('\n');
                var pieces = SubtitleCueBuilder.ChunkBy(core, maxCharsPerLine);
                // Time is shared by UTF-16 length, not visual width. An 8-char word at 0–2 s split
                // into 5 and 3 chars gets 1.25 s and 0.75 s.
                double total = Math.Max(1, core.Length);
                double t = w.StartSec, dur = w.EndSec - w.StartSec;
                for (int i = 0; i < pieces.Count; i++)
                {
                    var pd = dur * pieces[i].Length / total;
                    // Only the last piece gets the newline back, so the forced break stays after
                    // the whole word.
                    split.Add(new SubtitleWord(pieces[i] + ((hadBreak && i == pieces.Count - 1) ? "\n" : string.Empty), t, t + pd));
                    t += pd;
                }
            }
            words = split;
        }

        // บรรทัดที่บังคับด้วย \n ท้ายคำ ขยาย maxLines ให้พอ (ไม่เกิน SafeMaxLines - 1)
        int forcedLines = 1 + words.Count(x => x.Text.EndsWith('\n'));
        if (forcedLines > 1) maxLines = Math.Max(maxLines, Math.Min(SafeMaxLines - 1, forcedLines));

        var current = new List<SubtitleWord>();
        int currentWidth = 0;
        int breakpoint = -1; // index ใน current ที่ขึ้นบรรทัดใหม่ได้ (หน้าคำที่มีช่องว่างคั่น)
        for (int i = 0; i < words.Count; i++)
        {
            var w = words[i];
            bool hadNewline = w.Text.EndsWith('\n');
            // The newline is removed so that it affects neither the width nor the line text.
            if (hadNewline) w = new SubtitleWord(w.Text.TrimEnd('\n'), w.StartSec, w.EndSec);
            var len = SubtitleCueBuilder.VisualLength(w.Text);

            // บรรทัดเต็ม: ถ้าตรงนี้ไม่มีช่องว่างคั่น (กลางคำไทย) ให้ย้อนไปตัดที่จุดเว้นวรรคล่าสุด
            if (current.Count > 0 && currentWidth + len > maxCharsPerLine)
            {
                // The break falls inside a word when neither side of the boundary has whitespace.
                bool splitsThai = !StartsWithSpace(w.Text)
                    && !EndsWithSpace(words[i - 1].Text);

                // breakpoint > 0 makes sure the finished line keeps at least one word. With
                // current ["ab", " cd", "ef"], breakpoint 1 and a next word "gh", the line ["ab"]
                // is emitted and " cd", "ef" carry over.
                if (breakpoint > 0 && breakpoint < current.Count && splitsThai)
                {
                    var rest = current.Skip(breakpoint).ToList();
                    lines.Add(current.Take(breakpoint).ToList());
                    current = rest;
                    currentWidth = rest.Sum(x => SubtitleCueBuilder.VisualLength(x.Text));
                }
                else
                {
                    lines.Add(current);
                    current = new List<SubtitleWord>();
                    currentWidth = 0;
                }

                breakpoint = -1;
            }

            // This is set before adding, so it holds the index the new word is about to take.
            if (current.Count > 0
                && (StartsWithSpace(w.Text) || EndsWithSpace(words[i - 1].Text)))
                breakpoint = current.Count;

            current.Add(w);
            currentWidth += len;
            if (hadNewline)
            {
                lines.Add(current);
                current = new List<SubtitleWord>();
                currentWidth = 0;
                breakpoint = -1;
            }
        }
        if (current.Count > 0) lines.Add(current);

        // เกิน maxLines → รวมบรรทัดที่เหลือไว้ในบรรทัดสุดท้าย ไม่ทิ้งคำ
        if (maxLines > 0 && lines.Count > maxLines)
        {
            var tail = lines.Skip(maxLines - 1).SelectMany(l => l).ToList();
            lines = lines.Take(maxLines - 1).ToList();
            lines.Add(tail);
        }
        return lines;
    }

    private static bool StartsWithSpace(string s) => s.Length > 0 && char.IsWhiteSpace(s[0]);

    private static bool EndsWithSpace(string s) => s.Length > 0 && char.IsWhiteSpace(s[^1]);

    /// <summary>จำนวนช่องตัวอักษรต่อบรรทัดที่พอดีกับความกว้าง safe area หักระยะขอบ
    /// — อยู่ระหว่าง 8 ถึง style.MaxCharsPerLine</summary>
    public static int FitCharsPerLine(SubtitleStyle style, int playResX)
    {
        // A height of 1080 is passed only because just the horizontal safe bounds are used.
        var (safeL, _, safeR, _) = style.SafeRect(playResX, 1080);
        double widthBudget = Math.Min(playResX - 2 * style.MarginHorizontalPx, safeR - safeL);
        double perChar = Math.Max(1, style.FontSizePx * AverageGlyphWidthFactor);
        // With FontSizePx 48 each cell is 21.6 px, so a 1600 px budget gives 74 before clamping.
        // Math.Clamp throws if style.MaxCharsPerLine is below 8.
        return Math.Clamp((int)Math.Floor(widthBudget / perChar), 8, style.MaxCharsPerLine);
    }

    /// <summary>เหมือน Wrap แต่ถ้าบรรทัดสุดท้ายกว้างเกิน 1.15 เท่าของ maxCharsPerLine
    /// จะเพิ่มจำนวนบรรทัดทีละหนึ่งจนถึง SafeMaxLines</summary>
    public static List<List<SubtitleWord>> WrapFit(SubtitleCue cue, int maxCharsPerLine, int maxLines)
    {
        var lines = Wrap(cue, maxCharsPerLine, maxLines);
        // Each pass reruns the whole Wrap with one more line. It stops when the last line is at
        // most 1.15 × maxCharsPerLine (46 for 40) or when the line count reaches SafeMaxLines. A
        // maxLines already at SafeMaxLines never retries.
        for (int l = maxLines; lines.Count > 0 && l < SafeMaxLines && LineWidth(lines[^1]) > maxCharsPerLine * 1.15; )
            lines = Wrap(cue, maxCharsPerLine, ++l);
        return lines;
    }

    /// <summary>
    /// The trim means a carried word's leading space is not counted here, although Wrap's running
    /// width counts it.
    /// </summary>
    private static int LineWidth(List<SubtitleWord> line)
        => SubtitleCueBuilder.VisualLength(string.Concat(line.Select(w => w.Text)).Trim());

    /// <summary>ระยะขอบแนวตั้งที่ใช้จริง — ค่ามากกว่าระหว่าง MarginVerticalPx
    /// กับระยะจากขอบจอถึงขอบ safe area ด้านที่คำบรรยายวางอยู่</summary>
    public static double EffectiveMarginV(SubtitleStyle style, int playResY)
    {
        var (_, safeT, _, safeB) = style.SafeRect(1, playResY);
        // Any position other than Top is measured from the bottom edge up to safeB.
        double systemV = style.VerticalPosition == SubtitleVerticalPosition.Top ? safeT : playResY - safeB;
        return Math.Max(style.MarginVerticalPx, systemV);
    }

    /// <summary>ระยะขอบซ้าย/ขวาที่ใช้จริง — ไม่น้อยกว่าระยะถึงขอบ safe area</summary>
    public static (double Left, double Right) EffectiveMarginH(SubtitleStyle style, int playResX)
    {
        var (safeL, _, safeR, _) = style.SafeRect(playResX, 1);
        return (Math.Max(style.MarginHorizontalPx, safeL), Math.Max(style.MarginHorizontalPx, playResX - safeR));
    }

    /// <summary>บีบจุดกึ่งกลางของบล็อกให้บล็อกอยู่ภายใน safe area;
    /// บล็อกที่ใหญ่กว่า safe area ถูกจัดชิดขอบซ้าย/บน</summary>
    public static (double X, double Y) ClampCenter(SubtitleStyle style, int playResX, int playResY,
        double x, double y, double blockW, double blockH)
    {
        var (safeL, safeT, safeR, safeB) = style.SafeRect(playResX, playResY);
        // ครึ่งความกว้าง/สูงของบล็อก ไม่เกินครึ่งของ safe area
        double halfW = Math.Min(Math.Max(0, blockW), Math.Max(0, safeR - safeL)) / 2;
        double halfH = Math.Min(Math.Max(0, blockH), Math.Max(0, safeB - safeT)) / 2;
        // Math.Max keeps the upper bound at or above the lower, so Clamp never receives min > max.
        return (Math.Clamp(x, safeL + halfW, Math.Max(safeL + halfW, safeR - halfW)),
                Math.Clamp(y, safeT + halfH, Math.Max(safeT + halfH, safeB - halfH)));
    }

    /// <summary>ความกว้างโดยประมาณของบล็อก = บรรทัดที่กว้างที่สุด × FontSizePx × AverageGlyphWidthFactor</summary>
    public static double EstimateBlockWidth(SubtitleStyle style, IEnumerable<List<SubtitleWord>> lines)
        => lines.Select(LineWidth).DefaultIfEmpty(0).Max() * style.FontSizePx * AverageGlyphWidthFactor;

    /// <summary>ผลของ Wrap เป็นข้อความ คั่นบรรทัดด้วย \n</summary>
    public static string WrapToText(SubtitleCue cue, int maxCharsPerLine, int maxLines)
        => string.Join("\n", Wrap(cue, maxCharsPerLine, maxLines).Select(SubtitleCueBuilder.JoinWords));
}
