using ThaiGameTranslator.Core.Services.Video;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>Puts what was heard in a recorded take onto its cue: the text, and a span fitted to the take.</summary>
internal static class RecordedVoiceTranscript
{
    /// <summary>
    /// The cue keeps its start; it ends where the last heard segment ends (or with the take when
    /// no segment has timing), never past <paramref name="maxEndSec"/>.
    /// </summary>
    public static void Apply(SubtitleCue cue, IReadOnlyList<MeetingSegment> segments, double voiceDurationSec, double? maxEndSec)
    {
        var heard = segments.Where(s => !string.IsNullOrWhiteSpace(s.OriginalText)).ToList();
        if (heard.Count == 0) return;
        var length = heard.Max(s => s.EndSec);
        if (length <= 0) length = voiceDurationSec;
        if (voiceDurationSec > 0) length = Math.Min(length, voiceDurationSec);
        var end = cue.StartSec + (length > 0 ? length : cue.DurationSec);
        if (maxEndSec is { } max) end = Math.Min(end, max);
        SubtitleEditor.SetText(cue, string.Join(" ", heard.Select(s => s.OriginalText.Trim())));
        SubtitleEditor.SetTiming(cue, cue.StartSec, end);
    }
}
