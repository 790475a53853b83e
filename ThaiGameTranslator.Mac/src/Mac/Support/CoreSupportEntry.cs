/*
 * Runs a self-test that needs no image and returns the number of failed checks. RunAsync picks a
 * per-run marker and temp folder, then runs three groups in order: OCR correction, date formatting
 * under a Thai culture, and ffmpeg burn lengths. Each group reports through a shared Check
 * callback, which logs PASS, FAIL or SKIP lines under one prefix and counts only FAIL. A group
 * that throws is logged as one extra failure, and the later groups still run. The burn group can
 * be skipped with a skip=burn argument, and the temp folder is removed at the end.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using Avalonia.Controls.ApplicationLifetimes;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Core.Services.Documents;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Ocr.Services;
using ThaiGameTranslator.Speech.Services;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>The self-tests that need no image: OCR correction, Gregorian dates under a Thai
/// culture, and burned video lengths.</summary>
public sealed class CoreSupportEntry : ISupportEntry
{
    public string Flag => "--core-selftest";

    /// <summary>
    /// The returned count is zero when every check passed or was skipped, because SKIP results
    /// never add to it.
    /// </summary>
    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Without a "marker" argument the marker is "core" plus the local time, e.g. 14:05:01
        // gives "core140501". The marker labels every log line and names this run's temp
        // subfolder.
        string marker = VoiceSelfTestLog.Arg(args, "marker") ?? "core" + DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture);
        string prefix = $"[mac-core] selftest {marker} ";
        int failures = 0;
        // ok == null logs SKIP, false logs FAIL and increments the captured failures counter, true
        // logs PASS. The helpers receive it as an Action, so every group shares the same counter.
        void Check(string name, bool? ok, string evidence)
        {
            if (ok == false) failures++;
            host.Logger.Info($"{prefix}{(ok == null ? "SKIP" : ok.Value ? "PASS" : "FAIL")} {name}: {evidence}");
        }

        // All files from this run go under the temp path plus the marker, so runs with different
        // markers do not share a folder.
        string tmp = Path.Combine(Path.GetTempPath(), "tgt-core-selftest", marker);
        Directory.CreateDirectory(tmp);
        host.Logger.Info($"{prefix}start");

        // Each group has its own try, so an exception becomes a single "-crashed" FAIL line
        // carrying the exception text instead of ending the run.
        try { OcrCorrector(Check); }
        catch (Exception ex) { Check("ocr-crashed", false, ex.ToString()); }

        // The date test is synchronous and cheap, so it runs even when the burn run is skipped.
        try { Dates(Check, tmp); }
        catch (Exception ex) { Check("date-crashed", false, ex.ToString()); }

        // Only the exact value "burn" skips the encode group; the skip is still logged as a SKIP
        // line so the log shows it did not run.
        if (VoiceSelfTestLog.Arg(args, "skip") == "burn")
        {
            Check("burn", null, "skip=burn");
        }
        else
        {
            try { await BurnLengthsAsync(Check, tmp); }
            catch (Exception ex) { Check("burn-crashed", false, ex.ToString()); }
        }

        // Cleanup is best effort: IO and permission errors are swallowed and do not change the
        // result.
        try { Directory.Delete(tmp, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        host.Logger.Info($"{prefix}done failures={failures}");
        return failures;
    }

    // ---- OCR correction: real dictionary, real words left alone ---------------------------

    private static void OcrCorrector(Action<string, bool?, string> check)
    {
        // Only the lexicon size is asserted, above 40,000 words. The path is built just for the
        // evidence text and is not read here.
        int words = NaturalEnglishOcrCorrector.RealWordLexiconSize;
        string lex = Path.Combine(AppContext.BaseDirectory, "Resources", "ocr", "en", "english_lexicon.txt");
        check("ocr-lexicon-loaded", words > 40_000, $"words={words} file={lex}");

        var corrector = new NaturalEnglishOcrCorrector();
        // Every one of these must be returned as read.
        string[] cleanRows =
        [
            "Then we sail", "closes", "like", "THEN WE SAIL AT DAWN!", "He closes the door.",
            "I like you.", "I care about you", "The glass broke", "The crown is mine",
            "Don't fail me now", "She wore a red dress", "My brothers are here",
            "You've been lying to me", "He was destined to die", "Yeah, I know",
            "the dragon's lair", "I love Thai food", "Tom and Sam met Amy",
            "Scan it with OCR"
        ];
        // Every clean row goes through Correct at threshold 0.80. Item1 is the input and Item2 the
        // output, and any pair that differs counts as damage.
        var clobbered = cleanRows.Select(t => (t, Out: corrector.Correct(t, threshold: 0.80).OutputText))
            .Where(p => p.Item1 != p.Item2).ToList();
        check("ocr-real-words-unchanged", clobbered.Count == 0,
            clobbered.Count == 0 ? $"{cleanRows.Length} clean rows kept as read"
                                 : string.Join(" | ", clobbered.Select(p => $"\"{p.Item1}\"→\"{p.Item2}\"")));

        // And the OCR errors themselves are still repaired — otherwise we'd be passing by doing
        // nothing at all.
        (string Bad, string Good)[] ocrRows =
        [
            ("LIQDOK AND SWEETS", "LIQUOR AND SWEETS"),
            ("THE SECOHD PRINCE", "THE SECOND PRINCE"),
            ("D0NT BE RIDICUL0US", "DONT BE RIDICULOUS"),
            ("MLCH HEXPENSVE", "MUCH EXPENSIVE"),
            ("liqdok", "liquor"),
            ("Y0U", "YOU"), ("N0W", "NOW"), ("TNE KING", "THE KING")
        ];
        // A bad row passes only if its output equals the expected text exactly, so a partial
        // repair still counts as unrepaired.
        var unrepaired = ocrRows.Select(r => (r.Bad, r.Good, Out: corrector.Correct(r.Bad, threshold: 0.80).OutputText))
            .Where(r => r.Out != r.Good).ToList();
        check("ocr-nonwords-still-fixed", unrepaired.Count == 0,
            unrepaired.Count == 0 ? $"{ocrRows.Length} OCR non-words repaired"
                                  : string.Join(" | ", unrepaired.Select(r => $"\"{r.Bad}\"→\"{r.Out}\" (want \"{r.Good}\")")));

        // Names, prose and short words are never "corrected".
        string[] untouchable = ["AELIRA", "CAELUM NOCTIS", "Liqdokshim", "ZIQDOK", "NOW THAT", "HOW", "I KNOW YOUR METHODS"];
        // Uses the same 0.80 threshold, passed by position. Any change to these inputs counts as
        // damage.
        var damaged = untouchable.Where(t => corrector.Correct(t, 0.80).OutputText != t).ToList();
        check("ocr-names-and-short-words-kept", damaged.Count == 0,
            damaged.Count == 0 ? "names / NOW / HOW untouched" : string.Join(", ", damaged));

        // Per-row decision: a read the corrector did not touch is committed as read.
        var decision = corrector.CorrectWithDecision("Then we sail", OcrCorrectionContext.MangaNaturalEnglish);
        // The property pattern needs all three at once: not marked corrected, text unchanged, and
        // shown.
        check("ocr-decision-clean-row",
            decision is { Corrected: false, OutputText: "Then we sail", CanShow: true },
            $"out=\"{decision.OutputText}\" confidence={decision.Confidence} reason={decision.Reason}");
    }

    // ---- Dates: transcript and .epub dates stay Gregorian under a Thai culture -------------

    private static void Dates(Action<string, bool?, string> check, string tmp)
    {
        // The current cultures are saved here because the test switches them to th-TH. The finally
        // block puts them back so the caller is not left formatting in Thai.
        CultureInfo saved = CultureInfo.CurrentCulture, savedUi = CultureInfo.CurrentUICulture;
        try
        {
            // A Thai region, whose default calendar is Buddhist.
            var thai = new CultureInfo("th-TH");
            CultureInfo.CurrentUICulture = thai;
            CultureInfo.CurrentCulture = thai;
            // A fixed moment keeps the expected strings stable. currentYear is only logged, to
            // show how the Thai culture renders the same year.
            var when = new DateTime(2026, 9, 26, 14, 5, 1);
            string currentYear = when.ToString("yyyy", CultureInfo.CurrentCulture);

            // --- transcript: header and file name -----------------------------------------
            string header = VoiceTranscriptWriter.Format.Header("Chrome", when, "en", "th")
                .Split('\n').FirstOrDefault(l => l.StartsWith("วันที่", StringComparison.Ordinal))?.Trim() ?? "";
            // The transcript file name must carry the Gregorian date as well as the header.
            string file = VoiceTranscriptWriter.Names.Build("Chrome", when);
            // The header line (found by its Thai label) must read exactly the Gregorian ISO date,
            // 2026-09-26.
            check("date-transcript-header-gregorian",
                header == "วันที่: 2026-09-26" && file.Contains("2026-09-26", StringComparison.Ordinal),
                $"culture=th-TH current_year={currentYear} header=\"{header}\" file={file}");

            // --- transcript body and footer times ------------------------------------------
            var seg = new VoiceCommittedSegment(when, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(6),
                "en", "th", "hello", "สวัสดี", IsFinal: true, "soniox");
            // The expected block times are when plus the segment's 3 s and 6 s offsets: 14:05:01
            // gives 14:05:04 - 14:05:07. The footer at plus three minutes must show 14:08:01.
            string block = VoiceTranscriptWriter.Format.CommittedSegmentBlock(seg, when);
            string footer = VoiceTranscriptWriter.Format.Footer(when.AddMinutes(3));
            check("date-transcript-times",
                block.Contains("[14:05:04 - 14:05:07]", StringComparison.Ordinal)
                    && footer.Contains("จบเวลา: 14:08:01", StringComparison.Ordinal),
                $"block=\"{block.Trim().Split('\n')[0]}\" footer=\"{footer.Split('\n')[1].Trim()}\"");

            // --- epub: dcterms:modified ----------------------------------------------------
            string outDir = Path.Combine(tmp, "epub");
            Directory.CreateDirectory(outDir);
            // A one-block text document is enough to make the writer produce a complete EPUB
            // package.
            var doc = new DocScanResult { SourceFile = Path.Combine(outDir, "book.txt"), Format = "txt" };
            doc.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = "สวัสดี" });
            // For EPUB output the written file's path comes back in TextFilePath.
            string epub = DocumentOutputWriter.Write(doc, translated: true, totalCreditsUsed: 0m,
                outputDirectory: outDir, format: DocOutputFormat.Epub, targetLangCode: "th").TextFilePath;
            // The EPUB is opened as a zip to read package.opf. If that entry is missing, the
            // null-forgiving access throws, and the group is logged as date-crashed.
            using var zip = ZipFile.OpenRead(epub);
            using var reader = new StreamReader(zip.GetEntry("OEBPS/package.opf")!.Open());
            string opf = reader.ReadToEnd();
            // If the marker is absent, modified stays empty and the check fails.
            int at = opf.IndexOf("dcterms:modified\">", StringComparison.Ordinal);
            // Takes up to 20 characters after the marker; Math.Min keeps Substring inside the
            // string when the file ends sooner.
            string modified = at < 0 ? "" : opf.Substring(at + "dcterms:modified\">".Length, Math.Min(20, opf.Length - at - "dcterms:modified\">".Length));
            // The expected year is the current UTC year in invariant digits, not the fixed test
            // date, because the stamp is set when the file is written.
            string christian = DateTime.UtcNow.Year.ToString(CultureInfo.InvariantCulture);
            check("date-epub-modified-gregorian", modified.StartsWith(christian + "-", StringComparison.Ordinal),
                $"dcterms:modified={modified}");
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
            CultureInfo.CurrentUICulture = savedUi;
        }
    }

    // ---- BurnLengthsAsync: burned output must end when the recording ends -----------------

    /// <summary>
    /// Encodes synthetic media and asks the real exporter to burn it. Every render must end
    /// when the recording's video ends, with the audio track (if any) ending with it.
    /// </summary>
    private static async Task BurnLengthsAsync(Action<string, bool?, string> check, string tmp)
    {
        // Without bundled ffmpeg the whole group reports one FAIL and stops, because every later
        // step needs it.
        FfmpegPaths? tools = FfmpegTool.Locate();
        if (tools is null) { check("burn-tools", false, "bundled ffmpeg not found"); return; }
        check("burn-tools", true, $"ffmpeg={tools.Ffmpeg}");

        // 640x360/30fps test pattern, libx264 ultrafast, with sine audio where present.
        string dir = Path.Combine(tmp, "burn");
        Directory.CreateDirectory(dir);
        // M maps a short file name into the burn folder. Sources are made below: short-audio has
        // 13.77 s of video with 11.96 s of audio.
        string M(string name) => Path.Combine(dir, name);

        // Video longer than audio, audio longer than video, and no audio at all.
        await FfAsync(tools, "-f", "lavfi", "-i", "testsrc2=s=640x360:r=30:d=13.77", "-f", "lavfi", "-i", "sine=f=440:d=11.96",
            "-map", "0:v", "-map", "1:a", "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac", M("short-audio.mp4"));
        // long-audio has 10 s of video with 12 s of audio.
        await FfAsync(tools, "-f", "lavfi", "-i", "testsrc2=s=640x360:r=30:d=10", "-f", "lavfi", "-i", "sine=f=330:d=12",
            "-map", "0:v", "-map", "1:a", "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac", M("long-audio.mp4"));
        // no-audio is 8 s of video with no audio stream.
        await FfAsync(tools, "-f", "lavfi", "-i", "testsrc2=s=640x360:r=30:d=8",
            "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", M("no-audio.mp4"));

        // A grayscale mask video per source: a white rectangle on black, the same length as the source.
        foreach ((string id, string len) in new[] { ("short-audio", "13.77"), ("long-audio", "10"), ("no-audio", "8") })
        {
            // Each mask lasts exactly as long as its source video, so the mask is never the input
            // that ends first.
            await FfAsync(tools, "-f", "lavfi", "-i", $"color=c=black:s=640x360:r=30:d={len},drawbox=x=200:y=100:w=240:h=160:color=white:t=fill,format=gray",
                "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "gray", M($"mask-{id}.mkv"));
        }

        (string Name, string Src, bool Remove, VideoBackgroundMode Bg, bool ShortenOriginalAudio)[] cases =
        [
            ("burn-short-audio-keeps-video", "short-audio", false, VideoBackgroundMode.Keep, false),
            ("burn-short-audio-audio-filter", "short-audio", false, VideoBackgroundMode.Keep, true),
            ("burn-removebg-black-audio-filter-ends", "short-audio", true, VideoBackgroundMode.Black, true),
            ("burn-removebg-black-plain-audio", "short-audio", true, VideoBackgroundMode.Black, false),
            ("burn-removebg-white-no-audio-ends", "no-audio", true, VideoBackgroundMode.White, false),
            ("burn-no-audio-clip", "no-audio", false, VideoBackgroundMode.Keep, false),
            ("burn-long-audio-stops-at-video", "long-audio", false, VideoBackgroundMode.Keep, false),
            ("burn-removebg-black-long-audio", "long-audio", true, VideoBackgroundMode.Black, false),
        ];
        // One dip of the original audio to half volume, from 1 s to 3 s.
        var region = new List<AudioRegion> { new() { StartSec = 1.0, EndSec = 3.0, Volume = 0.5 } };

        // Each case names a source, whether a mask is applied, the background mode, and whether
        // the half-volume region is passed as an original-audio filter.
        foreach ((string name, string src, bool remove, VideoBackgroundMode bg, bool shortenOriginal) in cases)
        {
            // Probing the real file supplies the durations and HasAudio flag that both the request
            // and the expected lengths depend on.
            VideoSourceInfo info = await FfmpegTool.ProbeAsync(tools, M($"{src}.mp4"), CancellationToken.None);
            string output = M($"{name}.mp4");
            // No subtitle file is given (empty AssPath), and the mask is set only when background
            // removal is on. Sd480 and ultrafast keep each encode short.
            var request = new BurnRequest
            {
                SourcePath = M($"{src}.mp4"), AssPath = "", OutputPath = output, Source = info,
                Spec = new VideoExportSpec { OutputPath = output, Quality = ExportQuality.Sd480 },
                MaskPath = remove ? M($"mask-{src}.mkv") : null, Background = bg, TextBehind = true,
                OriginalAudioRegions = shortenOriginal ? region : new List<AudioRegion>(), Preset = "ultrafast",
            };
            // The argv is built once, used for the run, and reused in the evidence text.
            string[] argv = FfmpegArgsBuilder.BurnArgs(request);
            var clock = Stopwatch.StartNew();
            string outcome;
            // Each burn gets 90 s. A timeout and an ffmpeg failure become outcome text and fail
            // only this case. Any other exception leaves the loop and is logged as burn-crashed.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90)))
            {
                try { await FfmpegTool.RunWithProgressAsync(tools, argv, info.DurationSec, null, cts.Token); outcome = "ended"; }
                catch (OperationCanceledException) { outcome = "still encoding after 90 s (killed)"; }
                catch (InvalidOperationException ex) { outcome = $"ffmpeg failed: {ex.Message}"; }
            }

            // Assert the acceptance clause itself: file and video streams end with the source video.
            double expect = info.VideoDurationSec > 0 ? info.VideoDurationSec : info.DurationSec;
            // Lengths are probed only after a clean end. File, video and audio must each be within
            // 0.10 s of the source video. For short-audio that means about 13.77 s of audio even
            // though the source audio is 11.96 s. A source with no audio and no region must
            // produce no audio stream.
            var (file, video, audio) = outcome == "ended" ? await StreamLengthsAsync(tools, output) : (null, null, null);
            // A source without audio and without an audio filter yields no audio stream; otherwise
            // the audio track must end with the output.
            bool ok = outcome == "ended"
                && file is { } f && Math.Abs(f - expect) < 0.10
                && video is { } v && Math.Abs(v - expect) < 0.10
                && ((!info.HasAudio && !shortenOriginal)
                        ? audio is null
                        : audio is { } a && Math.Abs(a - expect) < 0.10);
            // The logged arguments start at the first -map and drop tokens starting with '/', so
            // absolute paths stay out of the log.
            string args = string.Join(' ', argv.SkipWhile(a => a != "-map").Where(a => !a.StartsWith('/')));
            check(name, ok,
                $"{outcome} in {clock.Elapsed.TotalSeconds:0.0}s src(video={expect:0.00}s file={info.DurationSec:0.00}s audio={info.HasAudio}) " +
                $"out(file={file:0.00}s video={video:0.00}s audio={(audio is null ? "none" : audio.Value.ToString("0.00", CultureInfo.InvariantCulture) + "s")}) args: {args}");
        }

        // Without a range, the argv never caps the output with `-t`, even with a watermark.
        string[] capped = FfmpegArgsBuilder.BurnArgs(new BurnRequest
        {
            SourcePath = "in.mp4", AssPath = "s.ass", OutputPath = "o.mp4", Source = new VideoSourceInfo(1920, 1080, 30.0, 120.0, HasAudio: true),
            Spec = new VideoExportSpec { OutputPath = "o.mp4" }, WatermarkPngPath = "wm.png",
        });
        // With a 120 s source, a watermark and no range, the argv must have no -t. It must instead
        // map optional audio (0:a?) and end with -shortest.
        check("burn-args-no-cap-without-range", !capped.Contains("-t") && capped.Contains("0:a?") && capped.Contains("-shortest"),
            string.Join(' ', capped.SkipWhile(a => a != "-map")));
    }

    private static async Task FfAsync(FfmpegPaths tools, params string[] args)
    {
        // Each synthetic encode gets 60 s. A timeout throws out of the burn group and is logged as
        // burn-crashed.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // "-v error" keeps ffmpeg quiet and "-y" overwrites files left by an earlier run with the
        // same marker.
        await FfmpegTool.RunWithProgressAsync(tools, ["-v", "error", "-y", .. args], 0, null, cts.Token);
    }

    /// <summary>(format, video-stream, audio-stream) seconds, read from <c>ffprobe</c>'s compact output.</summary>
    private static async Task<(double? Format, double? Video, double? Audio)> StreamLengthsAsync(FfmpegPaths tools, string path)
    {
        // ffprobe is started directly with an argument list, so paths need no quoting. Stderr is
        // redirected but never read.
        var start = new ProcessStartInfo(tools.Ffprobe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (string a in new[] { "-v", "error", "-show_entries", "format=duration:stream=codec_type,duration", "-of", "compact=p=0", path })
            start.ArgumentList.Add(a);
        using Process process = Process.Start(start)!;
        // Stdout is read to the end before waiting for exit.
        string stdout = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        double? format = null, video = null, audio = null;
        foreach (var line in stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // With compact=p=0 each line is key=value pairs split by '|'. Streams read like
            // "codec_type=video|duration=13.766667", and the format line is just "duration=...".
            var kv = line.Trim().Split('|').Select(x => x.Split('=')).Where(x => x.Length == 2).ToDictionary(x => x[0], x => x[1]);
            // A duration that does not parse as an invariant number, such as N/A, leaves that
            // length unset.
            if (kv.TryGetValue("duration", out string? s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
            {
                // A line without codec_type is the format line. When several streams share a kind,
                // the last one listed wins.
                if (!kv.TryGetValue("codec_type", out string? kind)) format = v;
                else if (kind == "video") video = v;
                else if (kind == "audio") audio = v;
            }
        }
        // Any length that was not found comes back null, which the burn check treats as a missing
        // stream.
        return (format, video, audio);
    }
}
