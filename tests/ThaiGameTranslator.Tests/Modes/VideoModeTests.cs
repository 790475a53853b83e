/*
 * Exercises the video mode's subtitle editing. ffmpeg makes a four-second clip, and a project with
 * one "th" source track holding one cue is saved beside it. A two-cue clip.th.srt is then loaded
 * over that track. The test edits the second cue's text, writes every track to SRT, parses the
 * output, and checks that a file whose name has no track's code is refused.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Tests.MacServices;

namespace ThaiGameTranslator.Tests.Modes;

[Collection(MacDataFolders.Name)]
public class VideoModeTests
{
    [AvaloniaFact]
    public async Task Reimports_a_corrected_srt_edits_a_cue_and_exports_every_track()
    {
        await using var shell = await ModeShell.StartAsync();
        var clip = Path.Combine(shell.Dir, "clip.mp4");
        // ffmpeg must be on the PATH. Using -t 4 together with -shortest stops both the test
        // pattern and the tone at four seconds.
        using (var ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25",
                   "-f", "lavfi", "-i", "sine=frequency=440", "-t", "4", "-shortest", "-c:v", "mpeg4", "-c:a", "aac", clip]))
            await ffmpeg.WaitForExitAsync();
        var project = Path.Combine(shell.Dir, "clip" + VideoProjectStore.Extension);
        VideoProjectStore.Save(new VideoProject
        {
            Name = "clip", SourcePath = clip,
            Tracks = [new SubtitleTrack { LanguageCode = "th", DisplayName = "ไทย", IsSource = true,
                Cues = [new SubtitleCue { StartSec = 0.2, EndSec = 1.0, Text = "ผิด" }] }],
        }, project, "1.0");
        var srt = Path.Combine(shell.Dir, "clip.th.srt");
        // The second cue runs from 2.0 to 3.25 seconds, which the later timing assertion expects
        // unchanged.
        File.WriteAllText(srt, "1\n00:00:00,500 --> 00:00:01,500\nสวัสดีทุกคน\n\n2\n00:00:02,000 --> 00:00:03,250\nวันนี้อากาศดี\n");

        shell.Window.SelectMode("VideoTranslate");
        var view = shell.View<VideoModeView>();
        await view.TestOpenProjectAsync(project);
        // TestLoadSrt returns false and fills TestError when it refuses a file; that error is the
        // failure message.
        Assert.True(view.TestLoadSrt(srt), view.TestError);

        // Index 1 is the second cue.
        view.TestSelectCue(1);
        var text = view.FindControl<TextBox>("VideoCueTextBox")!;
        text.Text = "วันนี้ฝนตก";
        // Enter commits the edit, which must record exactly one undo step.
        text.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Assert.Equal(1, view.TestUndoDepth);

        // The project has one track, so "out.srt" yields the single file "out.th.srt", with the
        // language code before the extension.
        var written = view.TestWriteAllSrt(Path.Combine(shell.Dir, "out.srt"));
        Assert.Equal([Path.Combine(shell.Dir, "out.th.srt")], written);
        var cues = SrtSubtitleReader.Parse(File.ReadAllText(written[0]));
        Assert.Equal(["สวัสดีทุกคน", "วันนี้ฝนตก"], cues.Select(c => c.Text));
        Assert.Equal((2.0, 3.25), (cues[1].StartSec, cues[1].EndSec));

        // A file whose name carries no track's language code is refused and the track stays.
        var stray = Path.Combine(shell.Dir, "clip.en.srt");
        File.Copy(srt, stray);
        Assert.False(view.TestLoadSrt(stray));
        Assert.Contains("(ตอนนี้มี: th)", view.TestError);
    }
}
