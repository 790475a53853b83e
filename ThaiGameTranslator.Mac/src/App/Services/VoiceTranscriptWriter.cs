using System.Globalization;
using System.Text;
using ThaiGameTranslator.Speech.Services;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// The per-session transcript <c>.txt</c> of a voice session: a header, one block per committed
/// segment and a footer, written as they happen into a folder per day. Dates and times are always
/// Gregorian (invariant culture), whatever the user's region.
/// </summary>
public sealed class VoiceTranscriptWriter
{
    private readonly DateTime _startedAt;
    private readonly Action<string> _log;
    private bool _closed;

    private VoiceTranscriptWriter(string filePath, DateTime startedAt, Action<string> log)
    {
        FilePath = filePath;
        _startedAt = startedAt;
        _log = log;
    }

    public string FilePath { get; }
    public string FolderPath => Path.GetDirectoryName(FilePath)!;
    public int AppendedSegmentCount { get; private set; }

    public static VoiceTranscriptWriter Open(string? titleHint, DateTime startTime, string? sourceLanguage,
        string targetLanguage, Action<string> logger)
    {
        var folder = Paths.DateFolder(startTime);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Names.Build(titleHint, startTime));
        File.WriteAllText(path, Format.Header(string.IsNullOrWhiteSpace(titleHint) ? "-" : titleHint!, startTime,
            sourceLanguage, targetLanguage), new UTF8Encoding(false));
        return new VoiceTranscriptWriter(path, startTime, logger);
    }

    /// <summary>Appends a final, non-empty segment; others are skipped.</summary>
    public void AppendCommittedSegment(VoiceCommittedSegment segment)
    {
        if (_closed || segment.IsEmpty || !segment.IsFinal) return;
        File.AppendAllText(FilePath, Format.CommittedSegmentBlock(segment, _startedAt));
        AppendedSegmentCount++;
    }

    /// <summary>Writes the optional diagnostic note and the footer; a second close does nothing.</summary>
    public void Close(DateTime endTime, string? diagnosticNote)
    {
        if (_closed) return;
        _closed = true;
        var tail = string.IsNullOrWhiteSpace(diagnosticNote) ? string.Empty : "หมายเหตุ: " + diagnosticNote.Trim() + "\n";
        File.AppendAllText(FilePath, tail + Format.Footer(endTime));
        _log($"transcript closed segments={AppendedSegmentCount}");
    }

    public static class Paths
    {
        public static string Root() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ทุกจอไทย", "meeting-voice");

        public static string DateFolder(DateTime day) =>
            Path.Combine(Root(), day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    public static class Names
    {
        /// <summary>"2026-09-26_14-05-01_Chrome.txt": time first so files sort by start; characters a
        /// file name cannot hold become '_'.</summary>
        public static string Build(string? titleHint, DateTime startTime)
        {
            var title = string.IsNullOrWhiteSpace(titleHint) ? "voice" : titleHint.Trim();
            var invalid = Path.GetInvalidFileNameChars();
            var safe = new string(title.Select(c => invalid.Contains(c) || c == '/' || c == ':' ? '_' : c).ToArray());
            if (safe.Length > 60) safe = safe[..60];
            return startTime.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + "_" + safe + ".txt";
        }
    }

    public static class Format
    {
        private const string Rule = "----------------------------------------";

        public static string Header(string app, DateTime startTime, string? sourceLanguage, string targetLanguage) =>
            "บันทึกการแปลเสียง\n" +
            $"แหล่งเสียง: {app}\n" +
            $"วันที่: {startTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}\n" +
            $"เริ่มเวลา: {Time(startTime)}\n" +
            $"ภาษา: {sourceLanguage ?? "ตรวจอัตโนมัติ"} → {targetLanguage}\n" +
            Rule + "\n\n";

        /// <summary>"[14:05:04 - 14:05:07]" (session start + the segment's audio span, or the commit
        /// time without one), then the original line and the translation.</summary>
        public static string CommittedSegmentBlock(VoiceCommittedSegment segment, DateTime sessionStart)
        {
            var from = segment.AudioStart is { } start ? sessionStart + start : segment.CommittedAt;
            var to = segment.AudioEnd is { } end ? sessionStart + end : from;
            var sb = new StringBuilder().Append('[').Append(Time(from)).Append(" - ").Append(Time(to)).Append("]\n");
            if (segment.HasOriginal) sb.Append(segment.OriginalText.Trim()).Append('\n');
            if (segment.HasTranslation) sb.Append(segment.TranslatedText.Trim()).Append('\n');
            return sb.Append('\n').ToString();
        }

        public static string Footer(DateTime endTime) => Rule + "\n" + $"จบเวลา: {Time(endTime)}\n";

        private static string Time(DateTime t) => t.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    }
}
