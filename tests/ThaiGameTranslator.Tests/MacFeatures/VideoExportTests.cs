/*
 * Checks the macOS video helpers: gluing of Whisper tokens, cue building and SRT/ASS output,
 * escaping of an ASS path for ffmpeg's filter option, and the choice MacPlaybackProxy makes
 * between remuxing and transcoding. The ffmpeg test needs ffmpeg on PATH.
 */
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services.Video;

namespace ThaiGameTranslator.Tests.MacFeatures;

public class VideoExportTests
{
    [Fact]
    public void Whisper_tokens_are_glued_then_exported_as_srt_and_ass_cues()
    {
        // Nine tokens of 0.4 s each cover 0 to 3.6 s; "ม", "าก" and " ." are fragments of a single
        // word.
        var tokens = new[] { "วันนี้", "ฝนตก", "หนัก", "ม", "าก", " .", "พรุ่งนี้", "แดด", "ออก" }
            .Select((t, i) => new MeetingToken(t, i * 0.4, i * 0.4 + 0.4)).ToList();
        var segs = WhisperTokenGlue.Apply([new MeetingSegment(0, 0, 3.6, "", null) { Tokens = tokens }]);

        var words = segs[0].Tokens.Select(t => new SubtitleWord(t.Text, t.StartSec, t.EndSec)).ToList();
        // The fragments glue into "มาก." and the other tokens stay as they are, giving seven
        // words.
        Assert.Equal(new[] { "วันนี้", "ฝนตก", "หนัก", "มาก.", "พรุ่งนี้", "แดด", "ออก" }, words.Select(w => w.Text));
        var track = new SubtitleTrack { LanguageCode = "th", Burn = true, Cues = SubtitleCueBuilder.Build(words) };
        var style = MacTextFit.ForRender(MediaTools.MapFontForMac(new SubtitleStyle()), 1080, 1920, [track]);

        var srt = SrtSubtitleWriter.Build(track, style);
        Assert.StartsWith("1\n00:00:00,000 --> ", srt);
        // With spaces removed, the first cue ends at "มาก." and cue 2 follows, so the sentence end
        // splits the cues.
        Assert.Contains("มาก.\n\n2\n", srt.Replace(" ", ""));
        var ass = AssSubtitleWriter.Build([track], style, 1080, 1920);
        Assert.Contains("PlayResX: 608", ass);
        // Two Dialogue lines are expected, one per cue, matching the SRT split.
        Assert.Equal(2, ass.Split('\n').Count(l => l.StartsWith("Dialogue:")));
    }

    [Fact]
    public async Task Ffmpeg_opens_an_ass_file_whose_folder_name_has_an_apostrophe()
    {
        // The folder name contains an apostrophe, which must be escaped inside the ass= filter
        // option.
        var dir = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory("tgt-ass-").FullName, "Bob's clips")).FullName;
        var ass = Path.Combine(dir, "sub.ass");
        var cue = new SubtitleCue { StartSec = 0, EndSec = 1, Text = "hi" };
        File.WriteAllText(ass, AssSubtitleWriter.Build([new SubtitleTrack { Burn = true, Cues = [cue] }], new SubtitleStyle(), 320, 240));

        using var ffmpeg = System.Diagnostics.Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "color=size=320x240:duration=1",
            "-vf", "ass=filename=" + FfmpegArgsBuilder.EscapeFilterPath(ass), "-frames:v", "1", "-f", "null", "-"])!;
        await ffmpeg.WaitForExitAsync();
        Assert.Equal(0, ffmpeg.ExitCode);
    }

    [Fact]
    public void A_playback_proxy_copies_what_the_player_decodes_and_transcodes_the_rest_upright()
    {
        var h264 = new MacPlaybackProxy.Streams("h264", "yuv420p", "opus");
        // H.264 in yuv420p is remuxed: the video is copied and the opus audio is re-encoded to
        // AAC.
        Assert.Equal(MacPlaybackProxy.Kind.Remux, MacPlaybackProxy.Plan(h264));
        var remux = string.Join(' ', MacPlaybackProxy.RemuxArgs("in.mkv", h264, "out.mp4"));
        Assert.Contains("-c:v copy -c:a aac", remux);
        // HEVC video gets the hvc1 tag when it is remuxed.
        Assert.Contains("-tag:v hvc1", string.Join(' ', MacPlaybackProxy.RemuxArgs("in.mkv", h264 with { VideoCodec = "hevc" }, "o.mp4")));

        var rotation = MacVideoRotation.Parse("0\n-90\n");
        // A rotation of -90 comes out as 270 degrees.
        Assert.Equal(270, rotation);
        // A rotation or a yuv422p pixel format forces a transcode instead of a remux.
        Assert.Equal(MacPlaybackProxy.Kind.Transcode, MacPlaybackProxy.Plan(h264 with { Rotation = rotation }));
        Assert.Equal(MacPlaybackProxy.Kind.Transcode, MacPlaybackProxy.Plan(h264 with { PixFmt = "yuv422p" }));
        // A 1080×1920 source is scaled to 720×1280.
        Assert.Contains("scale=720:1280", string.Join(' ', MacPlaybackProxy.TranscodeArgs("in.mov", 1080, 1920, "o.mp4", false)));
    }
}
