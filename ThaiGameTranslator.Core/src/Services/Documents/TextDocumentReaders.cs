/*
 * Reads plain-text formats into blocks, each as a single page. txt and md share PlainText, which
 * splits on blank lines and turns md pipe tables into table blocks. srt, vtt and sbv share
 * TimedText, which finds one timing line per cue and keeps the lines after it. RTF is tokenised
 * and stripped down to text lines.
 */
using System.Text;
using System.Text.RegularExpressions;
using ThaiGameTranslator.Core.Services.Video;

namespace ThaiGameTranslator.Core.Services.Documents;

/// <summary>อ่าน .txt — ย่อหน้าคั่นด้วยบรรทัดว่าง</summary>
public static class TxtDocumentReader
{
    public static DocScanResult Read(string path, DocReadOptions options) => PlainText.Read(path, "txt");
}

/// <summary>อ่าน .md — ย่อหน้าเหมือน .txt, ตาราง |a|b| เป็นก้อนตาราง</summary>
public static class MdDocumentReader
{
    public static DocScanResult Read(string path, DocReadOptions options) => PlainText.Read(path, "md");
}

/// <summary>อ่าน .srt — แต่ละท่อนเป็นก้อนข้อความพร้อมเวลา</summary>
public static class SrtDocumentReader
{
    public static DocScanResult Read(string path, DocReadOptions options) => TimedText.Read(path, "srt");
}

/// <summary>อ่าน .vtt (WebVTT)</summary>
public static class VttDocumentReader
{
    public static DocScanResult Read(string path, DocReadOptions options) => TimedText.Read(path, "vtt");
}

/// <summary>อ่าน .sbv (YouTube) — บรรทัดเวลา "0:00:01.000,0:00:02.500"</summary>
public static class SbvDocumentReader
{
    public static DocScanResult Read(string path, DocReadOptions options) => TimedText.Read(path, "sbv");
}

/// <summary>อ่าน .rtf — ตัดคำสั่ง RTF ออก เหลือข้อความ (\uN และ \'hh ถอดเป็นตัวอักษร) แยกย่อหน้าที่ \par</summary>
public static class RtfDocumentReader
{
    private static readonly Regex Token = new(@"\\u(-?\d+)\??|\\'([0-9a-fA-F]{2})|\\([a-z]+)(-?\d+)? ?|\\([\\{}])|([{}])|(\\\*)|\r|\n|([^\\{}\r\n]+)", RegexOptions.Compiled);
    private static readonly HashSet<string> SkipGroups = ["fonttbl", "colortbl", "stylesheet", "info", "pict", "header", "footer"];

    public static DocScanResult Read(string path, DocReadOptions options)
    {
        var rtf = File.ReadAllText(path, Encoding.Latin1);
        var text = new StringBuilder();
        // Holds the skipping state at each open brace. Closing a group restores the state it had
        // on entry, so skipping ends with the group that started it.
        var skipDepth = new Stack<bool>();
        bool skipping = false;
        foreach (Match m in Token.Matches(rtf))
        {
            if (m.Groups[6].Success)
            {
                if (m.Value == "{") skipDepth.Push(skipping);
                else skipping = skipDepth.Count > 0 && skipDepth.Pop();
                continue;
            }
            // "\*" and the header groups (fonts, colours, ...) hold no document text.
            if (m.Groups[7].Success || m.Groups[3].Success && SkipGroups.Contains(m.Groups[3].Value)) { skipping = true; continue; }
            if (skipping) continue;
            if (m.Groups[1].Success) { var n = int.Parse(m.Groups[1].Value); text.Append((char)(n < 0 ? n + 65536 : n)); }
            else if (m.Groups[2].Success) text.Append(Encoding.Latin1.GetString([Convert.ToByte(m.Groups[2].Value, 16)]));
            else if (m.Groups[3].Success) { if (m.Groups[3].Value is "par" or "line") text.Append('\n'); else if (m.Groups[3].Value == "tab") text.Append('\t'); }
            else if (m.Groups[5].Success) text.Append(m.Groups[5].Value);
            else if (m.Groups[8].Success) text.Append(m.Groups[8].Value);
        }
        var result = new DocScanResult { SourceFile = path, Format = "rtf", PageCount = 1 };
        // Every non-empty trimmed line becomes its own text block, so blocks split at \line as
        // well as \par.
        foreach (var line in text.ToString().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
            result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = line });
        return result;
    }
}

internal static class PlainText
{
    public static DocScanResult Read(string path, string format)
    {
        // File.ReadAllText detects a UTF-8/UTF-16 BOM; without one the text is read as UTF-8.
        var text = File.ReadAllText(path).Replace("\r\n", "\n").Replace('\r', '\n');
        var result = new DocScanResult { SourceFile = path, Format = format, PageCount = 1 };
        // Paragraphs are separated by empty or whitespace-only lines, and their outer newlines,
        // spaces and tabs are trimmed.
        foreach (var para in Regex.Split(text, @"\n\s*\n").Select(p => p.Trim('\n', ' ', '\t')).Where(p => p.Length > 0))
        {
            var lines = para.Split('\n');
            // In md, a paragraph counts as a table only when every one of its lines starts with |.
            if (format == "md" && lines.All(l => l.TrimStart().StartsWith('|')))
            {
                // Separator rows such as |---|:-:| are dropped, and "| a | b |" becomes ["a",
                // "b"]; rows may differ in length.
                var rows = lines.Where(l => !Regex.IsMatch(l, @"^\s*\|[\s:|-]+\|?\s*$"))
                    .Select(l => l.Trim().Trim('|').Split('|').Select(c => c.Trim()).ToList()).ToList();
                result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Table, TableRows = rows });
            }
            else result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = para });
        }
        return result;
    }
}

internal static class TimedText
{
    private static readonly Regex SbvTiming = new(@"^\s*(\d+:\d\d:\d\d\.\d+)\s*,\s*(\d+:\d\d:\d\d\.\d+)\s*$", RegexOptions.Compiled);

    public static DocScanResult Read(string path, string format)
    {
        var text = File.ReadAllText(path).Replace("\r\n", "\n").Replace('\r', '\n');
        var result = new DocScanResult { SourceFile = path, Format = format, PageCount = 1 };
        // A cue is a run of lines between blank lines; the WEBVTT header and other blocks without
        // a timing line are skipped.
        foreach (var block in Regex.Split(text, @"\n\s*\n"))
        {
            var lines = block.Split('\n');
            // The first line with --> or an SBV time pair is the timing line, and anything before
            // it, such as an SRT index or a VTT cue id, is ignored.
            var at = Array.FindIndex(lines, l => l.Contains("-->", StringComparison.Ordinal) || SbvTiming.IsMatch(l));
            if (at < 0) continue;
            var sbv = SbvTiming.Match(lines[at]);
            var parts = sbv.Success ? [sbv.Groups[1].Value, sbv.Groups[2].Value] : lines[at].Split("-->");
            // parts[1] keeps anything after the end time, such as VTT cue settings; a cue whose
            // times SrtSubtitleReader.TryTimecode rejects is dropped.
            if (parts.Length != 2 || !SrtSubtitleReader.TryTimecode(parts[0], out var start)
                || !SrtSubtitleReader.TryTimecode(parts[1], out var end)) continue;
            // Cue text keeps its line breaks with each line trimmed, and cues with no text are
            // dropped.
            var body = string.Join("\n", lines.Skip(at + 1).Select(l => l.Trim()).Where(l => l.Length > 0));
            if (body.Length > 0)
                result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = body, StartSec = start, EndSec = end });
        }
        return result;
    }
}
