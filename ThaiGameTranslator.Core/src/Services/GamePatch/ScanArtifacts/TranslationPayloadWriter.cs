using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using ThaiGameTranslator.Core.Services.GamePatch.Models;

namespace ThaiGameTranslator.Core.Services.GamePatch.ScanArtifacts;

/// <summary>
/// Writes translation_payload.jsonl — one scanned segment a line: what is sent for translation,
/// with the file, line and speaker as context.
/// </summary>
public static class TranslationPayloadWriter
{
    private static readonly JsonSerializerOptions JsonOpts = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Returns the number of lines written.</summary>
    public static int Write(string outputPath, IEnumerable<ScanSegment> segments)
    {
        var dir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var sb = new StringBuilder();
        int count = 0;
        foreach (var s in segments)
        {
            sb.Append(JsonSerializer.Serialize(new
            {
                segmentId = s.SegmentId,
                sourceHash = s.SourceHash,
                sourceText = s.SourceText,
                charCount = s.CharCount,
                type = TypeToWire(s.Type),
                file = s.FilePath,
                line = s.LineNumber,
                speaker = string.IsNullOrEmpty(s.Context.Speaker) ? null : s.Context.Speaker,
            }, JsonOpts)).Append('\n');
            count++;
        }
        File.WriteAllText(outputPath, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        return count;
    }

    public static string TypeToWire(SegmentType type) => type switch
    {
        SegmentType.SpeakerName => "speaker_name",
        SegmentType.Dialogue => "line_text_with_speaker",
        SegmentType.ChoiceText => "choice_text",
        SegmentType.VisibleUiText => "ui_text",
        _ => "line_text",
    };
}
