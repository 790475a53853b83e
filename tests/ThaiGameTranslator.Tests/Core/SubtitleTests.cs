/*
 * Covers the subtitle stack: SRT reading and writing, ASS output with styles and karaoke timing,
 * building cues from timed words, wrapping cue text into lines, the English lemmatizer, and saving
 * and loading a video project with its voice clips. Track wraps cues in a burned Thai track, which
 * matters because the ASS writer leaves out tracks that are not burned. Several tests feed one
 * component's output into another, such as parse, write and parse again, so each format has to
 * read back what it wrote.
 */
using ThaiGameTranslator.Core.Services.Video;

namespace ThaiGameTranslator.Tests.Core;

public class SubtitleTests
{
    /// <summary>
    /// Every track built here is Thai and burned; a test that needs an unburned one clears Burn
    /// afterwards.
    /// </summary>
    private static SubtitleTrack Track(params SubtitleCue[] cues)
        => new() { LanguageCode = "th", DisplayName = "ไทย", Burn = true, Cues = cues.ToList() };

    [Fact]
    public void Srt_read_sorts_blocks_skips_broken_ones_and_round_trips_through_the_writer()
    {
        // Blocks are out of order, the second has two text lines, the third ends before it starts,
        // and lines end in CRLF.
        var srt = "2\r\n00:00:03,000 --> 00:00:04,500\r\nworld\r\n\r\n" +
                  "1\r\n00:00:01,000 --> 00:00:02,000\r\nสวัสดี\r\nครับ\r\n\r\n" +
                  "3\r\n00:00:05,000 --> 00:00:04,000\r\nbackwards\r\n";
        var cues = SrtSubtitleReader.Parse(srt);

        // Cues come back sorted by start time, the backwards cue is dropped, and the two text
        // lines are joined with no separator.
        Assert.Equal(new[] { "สวัสดีครับ", "world" }, cues.Select(c => c.Text));
        Assert.Equal(1.0, cues[0].StartSec, 3);
        Assert.Equal(4.5, cues[1].EndSec, 3);
        // Each parsed cue carries words whose texts concatenate back to the cue text.
        Assert.Equal(cues[0].Text, string.Concat(cues[0].Words.Select(w => w.Text)));

        // The writer renumbers from 1 and ends lines with LF alone.
        var written = SrtSubtitleWriter.Build(Track(cues.ToArray()), new SubtitleStyle { MaxCharsPerLine = 40, MaxLines = 2 });
        Assert.StartsWith("1\n00:00:01,000 --> 00:00:02,000\nสวัสดีครับ\n\n2\n", written);
        // Parsing the written file gives the same text and times, closing the round trip.
        Assert.Equal(cues.Select(c => (c.Text, c.StartSec, c.EndSec)),
            SrtSubtitleReader.Parse(written).Select(c => (c.Text, c.StartSec, c.EndSec)));
    }

    [Fact]
    public void Ass_writer_emits_styles_and_timed_karaoke_events_for_burned_tracks_only()
    {
        // Two words of one second each in a two-second cue; ASS karaoke counts in centiseconds, so
        // each gets \kf100.
        var cue = new SubtitleCue { StartSec = 1, EndSec = 3, Text = "hello world",
            Words = [new("hello", 1, 2), new(" world", 2, 3)] };
        var style = new SubtitleStyle { Animation = SubtitleAnimation.KaraokeSweep };
        var hidden = Track(new SubtitleCue { StartSec = 0, EndSec = 1, Text = "hidden" });
        hidden.Burn = false;

        // Output is asked for at 1280 by 720, yet the header must report 1920 by 1080 and the
        // style a size of 56.
        var ass = AssSubtitleWriter.Build([Track(cue), hidden], style, 1280, 720);

        Assert.Contains("PlayResX: 1920\nPlayResY: 1080\n", ass);
        Assert.Contains("Style: th0,Thonburi,56,", ass);
        Assert.Contains("Dialogue: 0,0:00:01.00,0:00:03.00,th0,,0,0,0,,{\\kf100}hello{\\kf100} world", ass);
        // The unburned track contributes no event.
        Assert.DoesNotContain("hidden", ass);
    }

    [Fact]
    public void Ass_karaoke_waits_through_the_pause_before_a_later_word()
    {
        // hello lasts 0.5 s and a 1 s gap follows before world starts at 2.5.
        var cue = new SubtitleCue { StartSec = 1, EndSec = 4, Text = "hello world",
            Words = [new("hello", 1, 1.5), new(" world", 2.5, 3.5)] };
        var ass = AssSubtitleWriter.Build([Track(cue)], new SubtitleStyle { Animation = SubtitleAnimation.KaraokeSweep }, 1280, 720);

        // The gap becomes a plain \k100 between the two sweeps, so world's sweep does not begin
        // until its own start time.
        Assert.Contains("{\\kf50}hello{\\k100}{\\kf100} world", ass);
    }

    [Fact]
    public void Cue_builder_splits_on_pause_speaker_change_and_sentence_end()
    {
        // Each word lasts 0.4 s from its start.
        SubtitleWord W(string t, double s) => new(t, s, s + 0.4);
        // Breaks expected: after 'there.' at the sentence end, after 'Next' at the 1.6 s gap from
        // 1.4 to 3.0, and before 'two' where the speaker changes from 1 to 2.
        var words = new[] { W("Hi", 0), W(" there.", 0.5), W(" Next", 1.0), W(" one", 3.0), W(" two", 3.5) };
        var cues = SubtitleCueBuilder.Build(words, new CueBuildOptions { MinDurationSec = 0.1 },
            speakers: [1, 1, 1, 1, 2]);

        Assert.Equal(new[] { "Hi there.", "Next", "one", "two" }, cues.Select(c => c.Text));
        Assert.Equal(new int?[] { 1, 1, 1, 2 }, cues.Select(c => c.Speaker));
        // The first cue ends where 'there.' ends: 0.5 + 0.4 = 0.9.
        Assert.Equal(0.9, cues[0].EndSec, 3);
    }

    [Fact]
    public void Line_wrapper_keeps_every_word_and_breaks_at_spaces_within_the_width()
    {
        var cue = new SubtitleCue { StartSec = 0, EndSec = 4, Text = "one two three four five six" };
        // Wraps to a width of 11 and at most 3 lines.
        var lines = SubtitleLineWrapper.Wrap(cue, 11, 3);

        // Words keep their leading spaces, so joining every line's words rebuilds the cue text
        // exactly.
        Assert.Equal(cue.Text, string.Concat(lines.SelectMany(l => l).Select(w => w.Text)));
        // All lines but the last must fit in 11 by VisualLength; the last is exempt because
        // overflow folds into it.
        Assert.All(lines.Take(lines.Count - 1), l => Assert.True(SubtitleCueBuilder.VisualLength(SubtitleCueBuilder.JoinWords(l)) <= 11));
        Assert.Equal("one two\nthree four\nfive six", SubtitleLineWrapper.WrapToText(cue, 11, 3));
        // Past maxLines the rest folds into the last line instead of being dropped.
        Assert.Equal("one two\nthree four five six", SubtitleLineWrapper.WrapToText(cue, 11, 2));

        // Thai has no spaces: ICU's word breaker gives the word edges the wrapper breaks at.
        var thai = SubtitleCueBuilder.Tokenize("วันนี้เรามาทดสอบอากาศ");
        // The tokens must concatenate back to the input, so no characters are lost at word edges.
        Assert.Contains("ทดสอบ", thai);
        Assert.Equal("วันนี้เรามาทดสอบอากาศ", string.Concat(thai));
    }

    [Fact]
    public void English_lemmatizer_keeps_closed_class_words_ending_in_s_whole()
    {
        // 'always' and 'its' end in s but stay whole, 'dogs' loses its plural s, and 'This' is
        // lower-cased.
        Assert.Equal(new[] { "this", "always", "its", "dog" },
            new[] { "This", "always", "its", "dogs" }.Select(ThaiGameTranslator.Core.Services.EnglishLemmatizer.LemmaOf));
    }

    [Fact]
    public void Project_file_carries_cues_and_voice_clips_to_the_voice_folder()
    {
        var dir = Directory.CreateTempSubdirectory("tgt-project-").FullName;
        var wav = Path.Combine(dir, "rec-1.wav");
        File.WriteAllBytes(wav, [1, 2, 3]);
        // The cue points at a WAV in the project folder, not in the voice folder the load will
        // use.
        var cue = new SubtitleCue { StartSec = 1, EndSec = 2, Text = "สวัสดี", VoiceAudioPath = wav, VoiceSource = "rec" };
        var project = new VideoProject { Name = "clip", Source = new VideoSourceInfo(1280, 720, 30, 12, true), Tracks = [Track(cue)] };
        var file = Path.Combine(dir, "clip" + VideoProjectStore.Extension);

        VideoProjectStore.Save(project, file, "1.0");
        var voiceDir = Directory.CreateDirectory(Path.Combine(dir, "voice-out")).FullName;
        // The resolver returns the voice folder for the project name and throws for anything else,
        // so Load must ask with the name clip.
        var loaded = VideoProjectStore.Load(file, name => name == "clip" ? voiceDir : throw new ArgumentException(name));

        var back = Assert.Single(Assert.Single(loaded.BurnTracks).Cues);
        Assert.Equal(("สวัสดี", 1.0, "rec"), (back.Text, back.StartSec, back.VoiceSource));
        // On load the cue points into the voice folder and the clip bytes are there, while the
        // original cue's path is left as it was.
        Assert.Equal(Path.Combine(voiceDir, "rec-1.wav"), back.VoiceAudioPath);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(back.VoiceAudioPath!));
        Assert.Equal(1280, loaded.Source!.Width);
        Assert.Equal(wav, cue.VoiceAudioPath);
    }
}
