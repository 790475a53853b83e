/*
 * Writes one track as plain SubRip text: cues in start order, wrapped with the style's character
 * and line limits, numbered from 1, each followed by a start --> end line and a blank separator
 * line.
 */
using System.Text;

namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>
/// เขียน SRT แบบข้อความเรียบ — SRT ไม่มี style/animation (ใช้ .ass แทน)
/// </summary>
public static class SrtSubtitleWriter
{
    public static string Build(SubtitleTrack track, SubtitleStyle style)
    {
        var sb = new StringBuilder();
        int index = 1;
        foreach (var cue in track.Cues.OrderBy(c => c.StartSec))
        {
            string text = SubtitleLineWrapper.WrapToText(cue, style.MaxCharsPerLine, style.MaxLines);
            // Blank cues are skipped without using up an index, so the numbering stays
            // consecutive.
            if (string.IsNullOrWhiteSpace(text)) continue;
            sb.Append(index++).Append('\n')
              .Append(Timecode(cue.StartSec)).Append(" --> ").Append(Timecode(cue.EndSec)).Append('\n')
              .Append(text).Append("\n\n");
        }
        return sb.ToString();
    }

    public static string Timecode(double seconds)
    {
        if (seconds < 0) seconds = 0;
        var t = TimeSpan.FromSeconds(seconds);
        // Hours come from TotalHours, so times beyond a day keep counting instead of wrapping; for
        // example, 90.5 s gives 00:01:30,500.
        return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00},{t.Milliseconds:000}";
    }
}
