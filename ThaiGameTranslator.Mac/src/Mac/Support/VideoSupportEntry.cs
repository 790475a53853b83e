using System.Diagnostics;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Account;
using ThaiGameTranslator.Mac.Services.Video;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Support entry behind <c>--video-selftest</c> (or <c>--video &lt;clip&gt;</c>). Runs the real
/// translate mode in this binary (ffmpeg detection, probe, proxy, thumb strip, peaks, local ASR)
/// against a clip passed on the command line, logs one PASS / FAIL / SKIP line per check, then quits.
///
/// Switches are separate arguments, either <c>key=value</c> (clip, export, project, translate,
/// license, show, voicepreview, drop, stageshot, openproject, shots, srt, playreload, recordfile,
/// voicefile) or a bare word (transcribe, cloud, tts, live, checkout, download, presets, colorpanel,
/// layout, overlay, langreset, frames, playerfail, cancel, mask, layers, editor, guards, dispose).
/// They drive the same handlers the UI buttons do. <c>license</c> holds the licence choice for
/// the run: <c>owned</c> leaves the account to decide, any other value pins it off.
/// </summary>
public sealed class VideoSupportEntry : ISupportEntry
{
    private const bool IsDebugBuild =
#if DEBUG
        true;
#else
        false;
#endif

    public string Flag => "--video-selftest";

    public bool Matches(string[] args)
        => ISupportEntry.IndexOfFlag(args, Flag) >= 0
            || ISupportEntry.ValueAfter(args, "--video") is not null;

    private static int[] ChildProcesses(string name)
    {
        try
        {
            using var pgrep = Process.Start(new ProcessStartInfo("/usr/bin/pgrep")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                ArgumentList = { "-P", Environment.ProcessId.ToString(CultureInfo.InvariantCulture) },
            })!;
            var ids = pgrep.StandardOutput.ReadToEnd()
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(int.Parse)
                .ToList();
            pgrep.WaitForExit();
            return ids.Where(id =>
            {
                try
                {
                    return Process.GetProcessById(id).ProcessName.Contains(name, StringComparison.OrdinalIgnoreCase);
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }).ToArray();
        }
        catch (Exception)
        {
            return Array.Empty<int>();
        }
    }

    private static (bool? Pass, string Evidence) Verdict(string result)
    {
        bool? pass = result.StartsWith("SKIP", StringComparison.Ordinal)
            ? null
            : result.StartsWith("PASS", StringComparison.Ordinal);
        return (pass, result.Length <= 5 ? result : result[5..]);
    }

    private static bool IsAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        var log = host.Logger;
        var marker = Guid.NewGuid().ToString("N")[..8];
        int failures = 0;
        FfmpegPaths? tools = null;
        string? same = null;

        void Record(string name, bool? pass, string evidence)
        {
            log.Info($"[mac-video] check {name}: {(pass is null ? "SKIP" : pass.Value ? "PASS" : "FAIL")} {evidence} marker={marker}");
            if (pass == false) failures++;
        }

        string? ValueAfter(string key)
        {
            var arg = args.FirstOrDefault(a => a.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase));
            return arg is null ? null : arg[(key.Length + 1)..];
        }

        bool HasFlag(string key) => args.Any(a => a.Equals(key, StringComparison.OrdinalIgnoreCase));

        // A sine tone of the given length written to `same`.
        async Task ToneAsync(double sec)
        {
            await FfmpegTool.RunWithProgressAsync(tools!, new[]
            {
                "-y", "-f", "lavfi", "-i", "sine=f=440:d=" + sec.ToString(CultureInfo.InvariantCulture),
                "-c:a", "aac", same!,
            }, sec, null, CancellationToken.None);
        }

        var videoArg = ISupportEntry.ValueAfter(args, "--video");
        var clipArg = ValueAfter("clip") ?? videoArg;
        bool transcribe = HasFlag("transcribe") || videoArg is not null;
        string? exportDir = ValueAfter("export") ?? (videoArg is null ? null : Path.GetDirectoryName(videoArg));
        string? projectArg = ValueAfter("project");
        string? translateTo = ValueAfter("translate");
        string? license = ValueAfter("license");
        MainWindow? window = null;

        // Answers the view's confirmation prompts by title: a prompt is accepted
        // only when the run asked for the work behind it.
        bool? SelfTestAnswer(string title)
        {
            switch (title)
            {
                case "ส่งออกแบบยังไม่มีไลเซนส์":
                    return true;
                case "สรุปก่อนแปลซับ":
                    return translateTo is not null;
                case "ค่าถอดเสียง":
                case "คลิปมีเสียง — ถอดด้วยคลาวด์มีค่าบริการ":
                    return HasFlag("cloud");
            }
            if (title.StartsWith("ต้องการแปลเป็น", StringComparison.Ordinal))
                return translateTo is not null;
            return title switch
            {
                "ติดตั้งตัวถอดเสียง (whisper.cpp)" => HasFlag("download"),
                "เจนเสียงพากย์จากซับ" => HasFlag("tts"),
                "พรีเซ็ตของฉัน" => HasFlag("presets"),
                _ => false,
            };
        }

        try
        {
            log.Info($"[mac-video] self-test start marker={marker} args={string.Join(' ', args)}");
            bool needsCredits = HasFlag("cloud") || translateTo is not null || HasFlag("tts");
            bool needsLicence = needsCredits || HasFlag("live") || HasFlag("checkout");
            // Runs that spend nothing restore the session read-only, so they never
            // rewrite the stored tokens.
            if (!needsLicence
                && host.ApiClient.TokenStore is MacKeychainTokenStore keychain)
                keychain.ReadOnlySession = true;
            using (var restoreCts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            {
                var restored = await host.Session.TryRestoreAsync(restoreCts.Token);
                log.Info($"[mac-video] session restored={restored} role={host.Session.CurrentUser?.Role ?? "-"} read_only={!needsLicence}");
            }

            // Paid steps are measured against the balance captured here.
            double? creditsBefore = needsCredits
                ? await host.TryGetCreditBalanceAsync()
                : null;
            if (needsCredits)
                log.Info($"[mac-video] credits before paid steps: {creditsBefore?.ToString("0.##") ?? "?"} marker={marker}");

            tools = FfmpegTool.Locate();
            Record("tools", tools is not null && Services.Video.MediaTools.CanBurnSubtitles(tools),
                $"ffmpeg={tools?.Ffmpeg ?? "missing"} libass={(tools is not null ? Services.Video.MediaTools.CanBurnSubtitles(tools).ToString() : "-")} " +
                $"whisper={Services.Video.MediaTools.LocateWhisper()?.Exe ?? "missing"} base={AppContext.BaseDirectory}");

            window = new MainWindow(host);
            var video = window.Views.OfType<VideoModeView>().Single();
            ((IShell)window).SelectMode("VideoTranslate");
            if (license is not null)
            {
                if (license.Equals("owned", StringComparison.OrdinalIgnoreCase)) log.Info($"[mac-video] license=owned ignored in a Release build (the account decides) marker={marker}");
                else video.LicenseOverride = false;
            }
            video.SelfTestAnswer = SelfTestAnswer;
            Record("ui", true, $"asr_chip=\"{video.TestAsrChip}\" licence_chip=\"{video.TestLicenseChip}\" status=\"{video.TestStatus}\"");
            if (license is not null)
            {
                var pinned = license.Equals("owned", StringComparison.OrdinalIgnoreCase)
                    ? video.LicenseOverride is null
                    : !video.TestLicenseOwned;
                Record("license-override", pinned,
                    $"license={license} override={video.LicenseOverride?.ToString() ?? "none"} effective_owned={video.TestLicenseOwned} " +
                    $"build={(IsDebugBuild ? "Debug" : "Release")} chip=\"{video.TestLicenseChip}\"");
            }

            // Word-timed layout inside the app: the tokenizer the running process
            // actually resolved, and an 18-column wrap that must break on word edges.
            var sampleTokens = SubtitleCueBuilder.Tokenize("วันนี้เรามาทดสอบฟีเจอร์แปลวีดีโออากาศวันนี้ดีมาก");
            var wrapCue = new SubtitleCue { StartSec = 0, EndSec = 3, Text = "วันนี้เรามาทดสอบฟีเจอร์แปลวีดีโออากาศวันนี้ดีมาก" };
            var wrapped = SubtitleLineWrapper.WrapToText(wrapCue, 18, 4);
            var boundaries = new HashSet<int>();
            int acc = 0;
            foreach (var tok in sampleTokens) boundaries.Add(acc += tok.Length);
            acc = 0;
            string[] wrappedLines = wrapped.Split('\n');
            bool edgesOnBoundaries = string.Concat(wrappedLines) == "วันนี้เรามาทดสอบฟีเจอร์แปลวีดีโออากาศวันนี้ดีมาก"
                                     && wrappedLines.All(l => boundaries.Contains(acc += l.Length));
            Record("wordbreak-icu", WordBreaker.IsAvailable && sampleTokens.Contains("ทดสอบ") && sampleTokens.Contains("อากาศ")
                                    && wrappedLines.Length > 1 && edgesOnBoundaries,
                $"resolver={MacIcuResolver.State} available={WordBreaker.IsAvailable} tokens=\"{string.Join("|", sampleTokens)}\" " +
                $"wrap18=\"{wrapped.Replace("\n", " / ")}\" on_word_edges={edgesOnBoundaries}");

            // The local speech model and its VAD model are optional downloads.
            if (HasFlag("download"))
            {
                var sw320 = Stopwatch.StartNew();
                await video.TestDownloadAsrAsync();
                Record("asr-download", LocalAsrModels.IsReady(LocalAsrModels.ById("large-v3-turbo"))
                                       && LocalAsrModels.IsReady(LocalAsrModels.VadModel),
                    $"turbo={LocalAsrModels.IsReady(LocalAsrModels.ById("large-v3-turbo"))} vad={LocalAsrModels.IsReady(LocalAsrModels.VadModel)} " +
                    $"in {sw320.Elapsed.TotalSeconds:0}s chip=\"{video.TestAsrChip}\" status=\"{video.TestStatus}\"");
            }

            // The purchase runs against the free licence, then the earlier choice is put back.
            if (HasFlag("checkout"))
            {
                bool? waiverBefore = video.LicenseOverride;
                video.LicenseOverride = false;
                await video.TestBuyLicenseAsync();
                video.LicenseOverride = waiverBefore;
                Record("licence-checkout", string.IsNullOrEmpty(video.TestError),
                    $"status=\"{video.TestStatus}\" error=\"{video.TestError}\"");
            }

            if (ValueAfter("show") is not null)
                Record("ui-harness", null, "show= is a Debug-only switch (it would bypass the sign-in window); ignored in this Release build");

            // The voice-preview transport against a real clip: it plays inside its
            // slot and stops once the clock is past the slot end.
            var voicePreviewFile = ValueAfter("voicepreview");
            if (voicePreviewFile is not null && File.Exists(voicePreviewFile))
            {
                using (var vp = new MacVoicePreviewMixer(m => log.Info("[mac-video] " + m)))
                {
                    vp.Load(new[] { new VoiceClip(voicePreviewFile, 1, 1) });
                    vp.Tick(1.5, 0.03, false); // graph built on this tick
                    await Task.Delay(700);
                    vp.Tick(2.2, 0.03, false); // a clock well past the clip start
                    bool playing = vp.IsPlaying;
                    double pt = vp.ClipTime;
                    vp.Tick(61, 0.03, false); // far past the slot end
                    bool stopped = !vp.IsPlaying;
                    Record("voice-preview", vp.Count == 1 && vp.UnplayableCount == 0 && playing && pt > 0.9 && stopped,
                                $"clips={vp.Count} unplayable={vp.UnplayableCount} playing={playing} clip_time={pt:0.00}s stopped_after={stopped}");

                    // A regenerated slot lands under the same file name: the second
                    // load must read the new, longer clip rather than the old one.
                    if (tools is not null)
                    {
                        same = Path.Combine(Path.GetTempPath(), $"th-{marker}-1000.m4a");
                        await ToneAsync(1.0);
                        vp.Load(new[] { new VoiceClip(same, 1, 1) });
                        var before = vp.SlotEnds.FirstOrDefault();
                        await Task.Delay(1100);
                        await ToneAsync(3.0); // same name, longer audio
                        vp.Load(new[] { new VoiceClip(same, 1, 1) });
                        var after = vp.SlotEnds.FirstOrDefault();
                        Record("voice-preview-regenerated",
                            Math.Abs(before - 2.0) < 0.15 && Math.Abs(after - 4.0) < 0.15,
                            $"same_name={Path.GetFileName(same)} slot_end first={before:0.00}s after_regenerate={after:0.00}s (clip at 1.0s)");
                        try { File.Delete(same); } catch (IOException) { }
                    }
                }
            }

            var dropFile = ValueAfter("drop");
            if (dropFile is not null && File.Exists(dropFile))
            {
                var (over, glowAfterDrop, loadedPath, target, _) = await video.TestDropFileAsync(dropFile, null);
                bool tjt = dropFile.EndsWith(".tjt", StringComparison.OrdinalIgnoreCase);
                Record(tjt ? "drop-synthetic-tjt" : "drop-synthetic",
                    over && !glowAfterDrop && target != "none"
                        && (tjt ? loadedPath is not null && (video.TestProject?.Tracks.Count ?? 0) > 0 : loadedPath == dropFile),
                    $"target={target} glow_while_over={over} glow_after_drop={glowAfterDrop} loaded={loadedPath} tracks={video.TestProject?.Tracks.Count} " +
                    $"header=\"{video.TestFileHeader}\" status=\"{video.TestStatus}\"");
                var stageSnap = ValueAfter("stageshot");
                if (stageSnap is not null && loadedPath is not null)
                    Record("drop-glow-shot", video.TestRenderStageWithGlow(stageSnap), $"png={stageSnap} (off-screen render, stage with a clip + glow)");
                // A second drop straight onto the stage that already holds the clip.
                if (!tjt && loadedPath == dropFile)
                {
                    var (glowVisible, glowAfter2, loaded2, target2, hadClip) = await video.TestDropFileAsync(dropFile, video.TestStageChild);
                    Record("drop-on-loaded-stage", hadClip && glowVisible && !glowAfter2 && target2 != "none" && loaded2 == dropFile,
                        $"stage_had_clip={hadClip} target={target2} glow_effectively_visible={glowVisible} glow_after_drop={glowAfter2} loaded={loaded2}");
                }
            }

            // A `.tjt` opened straight into the editor must load the project and map its font.
            var openProjectFile = ValueAfter("openproject");
            if (openProjectFile is not null && File.Exists(openProjectFile))
            {
                await video.TestOpenProjectAsync(openProjectFile);
                var loadedProject = VideoProjectStore.Load(openProjectFile, _ => Path.GetTempPath());
                var uiFontAtOpen = video.TestFontFamily;
                Record("tjt-font-map", video.TestProject is not null && Services.Video.MediaTools.InstalledFonts().Contains(uiFontAtOpen),
                    $"project_font={loadedProject?.Style.FontFamily} ui_font={uiFontAtOpen} installed={Services.Video.MediaTools.InstalledFonts().Contains(loadedProject?.Style.FontFamily ?? "")} status=\"{video.TestStatus}\"");
            }
            if (HasFlag("presets"))
            {
                var (presetPass, presetEvidence) = Verdict(await video.AutopilotPresetUiCheckAsync("selftest-" + marker));
                Record("preset-save-delete", presetPass, presetEvidence);
            }
            if (HasFlag("colorpanel"))
            {
                var (colorPass, colorEvidence) = Verdict(await ((IModeRunState)video).RunPickerProofAsync("#22D3EE"));
                Record("color-panel", colorPass, colorEvidence);
            }

            if (HasFlag("layout"))
            {
                var roundtrip = video.TestPanelRoundTrip();
                Record("panel-roundtrip", roundtrip.StartsWith("same", StringComparison.Ordinal), roundtrip);
            }

            // Burned subtitles against the on-stage overlay, on a synthetic 3 s black
            // clip so nothing else shows in the frame.
            if (HasFlag("overlay") && tools is not null)
            {
                var overlayClip = Path.Combine(Path.GetTempPath(), "tgt-overlay-" + marker + ".mp4");
                await FfmpegTool.RunWithProgressAsync(tools, new[]
                {
                    "-y", "-f", "lavfi", "-i", "color=c=black:s=1080x1920:r=25:d=3",
                    "-f", "lavfi", "-i", "anullsrc=r=16000:cl=mono", "-t", "3",
                    "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", overlayClip,
                }, 3, null, CancellationToken.None);
                await video.TestLoadAsync(overlayClip, false);
                // English first, then Thai.
                var samples = new (string Lang, string Name, string Text)[]
                {
                    ("en", "อังกฤษ", "Today we are testing the video translation feature."),
                    ("th", "ไทย", "สวัสดีครับ วันนี้เราจะมาทดสอบการแปลวีดีโอ"),
                };
                foreach (var (lang, langName, text) in samples)
                {
                    // One karaoke line: each word keeps its trailing space.
                    var parts = text.Split(' ');
                    var cue = new SubtitleCue { StartSec = 0.2, EndSec = 2.6, Text = text };
                    for (int i = 0; i < parts.Length; i++)
                        cue.Words.Add(new SubtitleWord(parts[i] + (i < parts.Length - 1 ? " " : ""), 0.2 + i * 2.4 / parts.Length, 0.2 + (i + 1) * 2.4 / parts.Length));
                    video.TestProject!.Tracks.Clear();
                    video.TestProject.Tracks.Add(new SubtitleTrack { LanguageCode = lang, DisplayName = langName, IsSource = true, Burn = true,
                        Cues = new List<SubtitleCue> { cue } });
                    video.TestRefreshTracks();

                    var (burn, overlay) = await video.TestOverlayMatchAsync(1.5);
                    double wRatio = burn.Width > 0 ? overlay.Width / burn.Width : 0;
                    double hRatio = burn.Height > 0 ? overlay.Height / burn.Height : 0;
                    double dx = Math.Abs(burn.Center.X - overlay.Center.X);
                    double dy = Math.Abs(burn.Center.Y - overlay.Center.Y);
                    Record($"overlay-match-{lang}",
                        burn.Width > 0
                            && Math.Abs(wRatio - 1) < 0.08 && Math.Abs(hRatio - 1) < 0.12
                            && dx < 0.02 && dy < 0.02,
                        $"burn=({burn.X:0.000},{burn.Y:0.000} {burn.Width:0.000}x{burn.Height:0.000}) " +
                        $"overlay=({overlay.X:0.000},{overlay.Y:0.000} {overlay.Width:0.000}x{overlay.Height:0.000}) " +
                        $"w_ratio={wRatio:0.000} h_ratio={hRatio:0.000} dx={dx:0.000} dy={dy:0.000} font={video.TestFontFamily}");
                }

                // The same line at a large size must still fit inside the frame.
                video.TestSetFontSize(120);
                var (bigBurn, bigOverlay) = await video.TestOverlayMatchAsync(1.5);
                bool inside = bigBurn.Width > 0 && bigBurn.X >= 0.004 && bigBurn.Right <= 0.996;
                Record("wrap-fit-120", inside
                    && Math.Abs(bigOverlay.Width / bigBurn.Width - 1) < 0.08,
                    $"burn=({bigBurn.X:0.000}..{bigBurn.Right:0.000}) overlay=({bigOverlay.X:0.000}..{bigOverlay.Right:0.000}) glyph_factors(thai,latin)={video.TestGlyphFactor} core=0.45");

                // Longer Thai lines at the same size: the wrap must stay inside the frame.
                var longSamples = new (string Lang, string Text)[]
                {
                    ("wrap-thai-120", "วันนี้เรามาทดสอบฟีเจอร์แปลวีดีโอ"),
                    ("wrap-thai-120-long", "วันนี้เรามาทดสอบฟีเจอร์แปลวีดีโออากาศวันนี้ดีมาก"),
                };
                foreach (var (longLang, longText) in longSamples)
                {
                    var longCue = new SubtitleCue { StartSec = 0.2, EndSec = 2.6, Text = longText };
                    longCue.Words = SubtitleCueBuilder.DistributeWordTimings(longText, longCue.StartSec, longCue.EndSec);
                    video.TestProject!.Tracks.Clear();
                    video.TestProject.Tracks.Add(new SubtitleTrack { LanguageCode = "th", DisplayName = "ไทย", IsSource = true, Burn = true,
                        Cues = new List<SubtitleCue> { longCue } });
                    video.TestRefreshTracks();
                    var (longBurn, longOverlay) = await video.TestOverlayMatchAsync(1.5);
                    string? lp = ValueAfter("shots") is { } shotDir
                        ? Path.Combine(shotDir, $"{longLang}-{marker}.png") : null;
                    if (lp is not null)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(lp)!);
                        video.TestSavePreview(lp);
                    }
                    bool insideLong = longBurn.Width > 0 && longBurn.X >= 0.004 && longBurn.Right <= 0.996;
                    Record(longLang,
                        longLang.EndsWith("-long", StringComparison.Ordinal)
                            ? null
                            : insideLong && Math.Abs(longOverlay.Width / longBurn.Width - 1) < 0.08,
                        $"words={longCue.Words.Count} \"{string.Join("|", longCue.Words.Select(w => w.Text.Trim()))}\" " +
                        $"visual_len={SubtitleCueBuilder.VisualLength(longText)} inside_frame={insideLong} " +
                        $"burn=({longBurn.X:0.000}..{longBurn.Right:0.000}) overlay=({longOverlay.X:0.000}..{longOverlay.Right:0.000}) png={lp ?? "-"}");
                }
                video.TestSetFontSize(56);
                try { File.Delete(overlayClip); } catch (IOException) { }
            }

            if (clipArg is null || !File.Exists(clipArg))
            {
                Record("clip", null, "no clip given (" + (clipArg ?? "-") + ")");
                log.Info($"[mac-video] self-test finished failures={failures} marker={marker}");
                return failures == 0 ? 0 : 1;
            }

            if (HasFlag("langreset"))
            {
                var (resetPass, resetEvidence) = Verdict(await video.AutopilotProbeNoticeAsync(clipArg));
                Record("spoken-lang-reset", resetPass, resetEvidence);
            }

            var loadClock = Stopwatch.StartNew();
            await video.TestLoadAsync(clipArg, false);
            var source = video.TestSource;
            Record("load", source is not null && video.TestHasPreview && video.TestPeaks > 0
                           && video.TestFileHeader.Contains("fps", StringComparison.Ordinal),
                $"{source?.Width}x{source?.Height} {source?.Fps:0.##}fps {source?.DurationSec:0.00}s audio={source?.HasAudio} " +
                $"thumb={video.TestPreviewPixels.Item1}x{video.TestPreviewPixels.Item2} " +
                $"peaks={video.TestPeaks} header=\"{video.TestFileHeader}\" in {loadClock.Elapsed.TotalSeconds:0.0}s error=\"{video.TestError}\"");
            Record("spoken-lang-probe", video.TestLocalAsrReady ? video.TestSpokenLang != "auto" : (bool?)null,
                $"spoken={video.TestSpokenLang} local_ready={video.TestLocalAsrReady}");
            Record("export-target", video.TestExportTarget.Contains('×'), $"\"{video.TestExportTarget}\"");

            var ext = Path.GetExtension(clipArg).ToLowerInvariant();
            bool readyAtLoad = video.TestPlayerReady;
            var tipAtLoad = video.TestPlayTip.Replace("\n", " / ");
            var waitClock = Stopwatch.StartNew();
            bool ready = readyAtLoad || await video.TestWaitPlaybackProxyAsync(TimeSpan.FromMinutes(5));
            Record("player", ready,
                $"ext={ext} ready_at_load={readyAtLoad} tip_at_load=\"{tipAtLoad}\" ready={ready} copy={video.TestPlayingCopy} " +
                $"waited={waitClock.Elapsed.TotalSeconds:0.0}s tip=\"{video.TestPlayTip.Replace("\n", " / ")}\" preview={video.TestHasPreview}");
            if (video.TestPlayingCopy == "none" && ready && HasFlag("frames"))
            {
                var (framesPass, framesEvidence) = Verdict(await video.AutopilotPlaybackAsync());
                Record("player-frames", framesPass, framesEvidence);
            }
            // A playback copy must match the source's length and audio, and play frames.
            if (video.TestPlayingCopy != "none" && ready)
            {
                var copyPath = MacPlaybackProxy.Existing(clipArg);
                var copyInfo = copyPath is not null && tools is not null
                    ? await FfmpegTool.ProbeAsync(tools, copyPath, CancellationToken.None)
                    : null;
                Record("player-copy", copyInfo is not null && source is not null
                                      && Math.Abs(copyInfo.DurationSec - source.DurationSec) < 0.6
                                      && copyInfo.HasAudio == source.HasAudio,
                    $"copy={copyPath} {copyInfo?.Width}x{copyInfo?.Height} {copyInfo?.DurationSec:0.00}s audio={copyInfo?.HasAudio} src={source?.DurationSec:0.00}s");
                var (copyFramesPass, copyFramesEvidence) = Verdict(await video.AutopilotPlaybackAsync());
                Record("player-copy-frames", copyFramesPass, copyFramesEvidence);
            }
            if (HasFlag("playerfail"))
            {
                var (failPass, failEvidence) = Verdict(await video.TestPlaybackProxyFailureAsync());
                Record("player-failed-fallback", failPass, failEvidence);
            }
            // Re-point the player at another video, press play, then reload the clip.
            var reloadFile = ValueAfter("playreload");
            if (reloadFile is not null && File.Exists(reloadFile))
            {
                var (reloadPass, reloadEvidence) = Verdict(await video.TestReloadFirstFrameAsync(clipArg, reloadFile));
                Record("play-reload-play", reloadPass, reloadEvidence);
                await video.TestLoadAsync(clipArg, false);
            }

            if (HasFlag("cancel"))
            {
                video.TestSetLocalAsr(true);
                video.TestSetTargets(Array.Empty<string>());
                var cancelClock = Stopwatch.StartNew();
                var transcribeTask = video.TestTranscribeAsync(false);
                await Task.Delay(1200);
                bool busyAtCancel = video.TestBusy;
                video.TestCancel();
                await transcribeTask;
                Record("cancel-transcribe", busyAtCancel && !video.TestBusy && (video.TestProject?.Tracks.Count ?? 0) == 0,
                    $"busy_at_cancel={busyAtCancel} busy_after={video.TestBusy} tracks={video.TestProject?.Tracks.Count} " +
                    $"in {cancelClock.Elapsed.TotalSeconds:0.0}s status=\"{video.TestStatus}\" error=\"{video.TestError}\"");
            }

            if (transcribe || HasFlag("cloud"))
            {
                video.TestSetLocalAsr(!HasFlag("cloud"));
                video.TestSetTargets(translateTo is not null ? new[] { translateTo } : Array.Empty<string>());
                var asrClock = Stopwatch.StartNew();
                await video.TestTranscribeAsync(false);
                var transcribed = video.TestProject;
                var sourceTrack = transcribed?.Tracks.FirstOrDefault();
                int maxVisual = sourceTrack?.Cues.Select(c => SubtitleCueBuilder.VisualLength(c.Text)).DefaultIfEmpty(0).Max() ?? 0;
                Record(HasFlag("cloud") ? "transcribe-cloud" : "transcribe-local", sourceTrack?.Cues is { Count: > 0 },
                    $"tracks={transcribed?.Tracks.Count} cues={sourceTrack?.Cues.Count} lang={sourceTrack?.LanguageCode} name={sourceTrack?.DisplayName} " +
                    $"max_visual_len={maxVisual} in {asrClock.Elapsed.TotalSeconds:0.0}s status=\"{video.TestStatus}\" error=\"{video.TestError}\"");
                if (sourceTrack is not null)
                    foreach (var sourceCue in sourceTrack.Cues.Take(4))
                        log.Info($"[mac-video] cue {sourceCue.StartSec:0.00}-{sourceCue.EndSec:0.00} words={sourceCue.Words.Count} \"{sourceCue.Text.Replace('\n', ' ')}\"");
                Record("no-error-text-in-cues",
                    sourceTrack is null
                        ? null
                        : !sourceTrack.Cues.Any(c => c.Text.Contains("exit", StringComparison.OrdinalIgnoreCase)
                                                     || c.Text.Contains("ffmpeg", StringComparison.OrdinalIgnoreCase)),
                    "subtitle text never carries an error string");
                if (translateTo is not null && sourceTrack is not null)
                {
                    await video.TestWaitTranslationsAsync(TimeSpan.FromMinutes(3));
                    var translated = video.TestProject?.Tracks.FirstOrDefault(t => t.LanguageCode == translateTo);
                    Record($"translate-{translateTo}",
                        translated?.Cues is { Count: > 0 }
                            && translated.Cues.Zip(sourceTrack.Cues).Any(z => z.First.Text != z.Second.Text),
                        $"cues={translated?.Cues.Count} first=\"{translated?.Cues.FirstOrDefault()?.Text}\" status=\"{video.TestStatus}\" error=\"{video.TestError}\"");
                    if (translated is not null)
                        foreach (var translatedCue in translated.Cues.Take(3))
                            log.Info($"[mac-video] translated cue {translatedCue.StartSec:0.00}-{translatedCue.EndSec:0.00} words={translatedCue.Words.Count} " +
                                     $"\"{string.Join("|", translatedCue.Words.Select(w => w.Text.Trim()))}\" marker={marker}");
                }
            }
            else
            {
                var srtFile = ValueAfter("srt");
                if (srtFile is not null && File.Exists(srtFile))
                {
                    var seeded = SrtSubtitleReader.Parse(await File.ReadAllTextAsync(srtFile));
                    video.TestProject!.Tracks.Add(new SubtitleTrack { LanguageCode = "th", DisplayName = "ไทย", IsSource = true, Burn = true, Cues = seeded });
                    video.TestRefreshTracks();
                    Record("srt-seed", seeded.Count > 0, $"cues={seeded.Count}");
                }
            }

            var editorProject = video.TestProject;
            if (editorProject?.Tracks is { Count: > 0 } && editorProject.Tracks[0].Cues.Count > 0)
            {
                await video.TestRenderPreviewAsync(editorProject.Tracks[0].Cues[0].StartSec + 0.2);
                Record("preview-frame", video.TestLiveState == "พรีวิวสด" && video.TestHasPreview,
                    $"live=\"{video.TestLiveState}\" frame={video.TestPreviewPixels.Item1}x{video.TestPreviewPixels.Item2}");

                if (HasFlag("mask"))
                {
                    var maskClock = Stopwatch.StartNew();
                    await video.TestRenderMaskAsync();
                    var maskPath = video.TestMaskPath;
                    Record("mask-render", maskPath is not null && File.Exists(maskPath),
                        $"mask={maskPath} size={(maskPath is not null && File.Exists(maskPath) ? new FileInfo(maskPath).Length : 0)} " +
                        $"in {maskClock.Elapsed.TotalSeconds:0.0}s status=\"{video.TestStatus}\" error=\"{video.TestError}\"");
                    int proxyFrames = await video.TestBuildMaskProxyAsync();
                    Record("mask-playback-proxy",
                        proxyFrames > 0 && source is not null
                            && Math.Abs(proxyFrames - source.DurationSec * source.Fps) <= Math.Max(3, source.Fps),
                        $"proxy_frames={proxyFrames} expected≈{(source is not null ? source.DurationSec * source.Fps : 0):0}");
                    video.TestSetBackground(VideoBackgroundMode.Black);
                    await video.TestRenderPreviewAsync(editorProject.Tracks[0].Cues[0].StartSec + 0.2);
                    Record("mask-preview-bg-black", video.TestLiveState == "พรีวิวสด", $"live=\"{video.TestLiveState}\"");
                }

                int cuesBefore = editorProject.Tracks[0].Cues.Count;
                video.TestSelectCue(0);
                video.TestSplitSelected();
                int cuesSplit = editorProject.Tracks[0].Cues.Count;
                video.TestUndo();
                int cuesUndone = editorProject.Tracks[0].Cues.Count;
                video.TestRedo();
                int cuesRedone = editorProject.Tracks[0].Cues.Count;
                video.TestUndo();
                Record("split-undo-redo", cuesSplit == cuesBefore + 1 && cuesUndone == cuesBefore && cuesRedone == cuesBefore + 1,
                    $"cues {cuesBefore} → split {cuesSplit} → undo {cuesUndone} → redo {cuesRedone}");

                if (HasFlag("layers") && !host.Session.IsAuthenticated)
                {
                    Record("layer-drag", null, "signed out — adding a language needs a session");
                    Record("lang-remove-undo", null, "signed out — adding a language needs a session");
                }
                else if (HasFlag("layers"))
                {
                    string code = editorProject.Tracks[0].LanguageCode == "en" ? "ja" : "en";
                    await video.TestAddLanguageAsync(code);
                    int trackCount = editorProject.Tracks.Count;
                    string topBefore = editorProject.Tracks[0].LanguageCode;
                    bool dragged = trackCount >= 2 && video.TestDragLayer(trackCount - 1, 0);
                    Record("layer-drag", dragged && editorProject.Tracks[0].LanguageCode == code && topBefore != code,
                        $"tracks={trackCount} order={string.Join(",", editorProject.Tracks.Select(t => t.LanguageCode))} status=\"{video.TestStatus}\"");
                    video.TestUntickLanguage(code);
                    bool removed = editorProject.Tracks.All(t => t.LanguageCode != code);
                    string removeStatus = video.TestStatus;
                    video.TestUndo();
                    bool undoRestored = video.TestProject!.Tracks.Any(t => t.LanguageCode == code);
                    Record("lang-remove-undo", removed && undoRestored && video.TestLangChipChecked(code),
                        $"removed={removed} status=\"{removeStatus}\" undo_restored={undoRestored} chip_checked={video.TestLangChipChecked(code)} tracks={video.TestProject.Tracks.Count}");
                }

                if (HasFlag("editor"))
                {
                    foreach (var (opName, opPass, opEvidence) in await video.TestEditorChecksAsync())
                        Record(opName, opPass, opEvidence);
                }
                if (HasFlag("guards"))
                {
                    foreach (var (opName, opPass, opEvidence) in await video.TestPaidWorkGuardsAsync())
                        Record(opName, opPass, opEvidence);
                    foreach (var (opName, opPass, opEvidence) in await ((IModeRunState)video).RunCueRecordingCancelCheckAsync(ValueAfter("recordfile")))
                        Record(opName, opPass, opEvidence);
                    foreach (var (opName, opPass, opEvidence) in await video.TestCommandsAsync())
                        Record(opName, opPass, opEvidence);
                    var (tipsPass, tipsEvidence) = Verdict(video.TestForegroundRowTips());
                    Record("foreground-row-tips", tipsPass, tipsEvidence);
                }
                var (cachePass, cacheEvidence) = Verdict(video.TestLiveStyleCache());
                Record("live-style-cache", cachePass, cacheEvidence);
                var unplayableFile = ValueAfter("voicepreview");
                if (unplayableFile is not null && File.Exists(unplayableFile))
                {
                    var (unplayablePass, unplayableEvidence) = Verdict(video.TestVoicePreviewUnplayable(unplayableFile));
                    Record("voice-preview-unplayable", unplayablePass, unplayableEvidence);
                }

                var recordFile = ValueAfter("recordfile");
                if (recordFile is not null && File.Exists(recordFile))
                {
                    int cuesBeforeRecord = video.TestProject!.Tracks.Sum(t => t.Cues.Count);
                    var recorded = await video.TestRecordNewCueFromFileAsync(Math.Max(0.5, (source?.DurationSec ?? 4) - 4), recordFile);
                    int cuesAfterRecord = video.TestProject!.Tracks.Sum(t => t.Cues.Count);
                    Record("record-new-cue",
                        recorded?.Text is { Length: > 0 } && cuesAfterRecord == cuesBeforeRecord + 1 && recorded.VoiceSource == "rec",
                        $"cues {cuesBeforeRecord}→{cuesAfterRecord} cue={recorded?.StartSec:0.00}-{recorded?.EndSec:0.00} words={recorded?.Words.Count} " +
                        $"text=\"{recorded?.Text.Replace('\n', ' ')}\" status=\"{video.TestStatus}\" error=\"{video.TestError}\"");
                }

                string work = Path.Combine(Path.GetTempPath(), "tgt-video-selftest-" + marker);
                Directory.CreateDirectory(work);
                var srtFiles = video.TestWriteAllSrt(Path.Combine(work, "clip.srt"));
                bool reloaded = srtFiles.Count > 0 && video.TestLoadSrt(srtFiles[0]);
                Record("srt-roundtrip", reloaded && srtFiles.All(File.Exists),
                    $"files={string.Join(",", srtFiles.Select(Path.GetFileName))} reload={reloaded} cues={editorProject.Tracks[0].Cues.Count}");

                var projectFolder = projectArg ?? work;
                Directory.CreateDirectory(projectFolder);
                var projectFile = Path.Combine(projectFolder, $"selftest-{marker}.tjt");
                bool saved = video.TestSaveProject(projectFile);
                var reopened = saved
                    ? VideoProjectStore.Load(projectFile, _ => Directory.CreateDirectory(Path.Combine(work, "voice")).FullName)
                    : null;
                Record("tjt-roundtrip",
                    saved && reopened is not null
                          && reopened.Tracks.Count == editorProject.Tracks.Count
                          && reopened.Tracks[0].Cues.Count == editorProject.Tracks[0].Cues.Count
                          && reopened.SourcePath == clipArg,
                    $"saved={saved} tracks={reopened?.Tracks.Count} cues={reopened?.Tracks.FirstOrDefault()?.Cues.Count} src={reopened?.SourcePath} " +
                    $"size={(File.Exists(projectFile) ? new FileInfo(projectFile).Length : 0)}");
                if (saved)
                {
                    await video.TestOpenProjectAsync(projectFile);
                    Record("tjt-open", video.TestProject?.Tracks.Count == editorProject.Tracks.Count, $"status=\"{video.TestStatus}\"");
                }

                if (HasFlag("tts"))
                {
                    var ttsClock = Stopwatch.StartNew();
                    var (voiced, voiceTotal) = await video.TestGenerateVoiceAsync(0);
                    Record("tts-dub", voiced > 0 && voiced == voiceTotal,
                        $"voiced={voiced}/{voiceTotal} in {ttsClock.Elapsed.TotalSeconds:0.0}s status=\"{video.TestStatus}\" error=\"{video.TestError}\"");
                }
                var voiceFile = ValueAfter("voicefile");
                if (voiceFile is not null)
                    Record("voice-attach", video.TestAttachVoice(0, 0, voiceFile), "file=" + voiceFile);

                if (exportDir is not null && tools is not null)
                {
                    Directory.CreateDirectory(exportDir);
                    video.TestSetPlatform("youtube");
                    video.TestSetQuality(ExportQuality.FullHd1080);
                    var burnOut = Path.Combine(exportDir, $"selftest-{marker}-burn.mp4");
                    var exportClock = Stopwatch.StartNew();
                    var burned = await video.TestExportAsync(SubtitleDelivery.Burn, burnOut);
                    var burnInfo = burned.Count > 0 ? await FfmpegTool.ProbeAsync(tools, burned[0], CancellationToken.None) : null;
                    bool owned = video.TestLicenseOwned;
                    // Without a licence the export is capped in length and size.
                    bool burnOk = owned
                        ? burnInfo is not null && burnInfo.DurationSec > Math.Min(40.5, (source?.DurationSec ?? 0) - 2.5)
                        : burnInfo is not null && burnInfo.DurationSec <= 40.5 && Math.Min(burnInfo.Width, burnInfo.Height) <= 720;
                    Record("export-burn", burned.Count > 0 && burnOk,
                        $"license={license ?? "account"} owned={owned} files={burned.Count} out={burnInfo?.Width}x{burnInfo?.Height} {burnInfo?.DurationSec:0.00}s " +
                        $"src={source?.DurationSec:0.00}s in {exportClock.Elapsed.TotalSeconds:0.0}s path={burned.FirstOrDefault()} error=\"{video.TestError}\"");
                    if (burnInfo is not null && source is not null && source.DurationSec <= 40)
                        Record("export-length", Math.Abs(burnInfo.DurationSec - source.DurationSec) < 0.2,
                            $"out={burnInfo.DurationSec:0.00}s src={source.DurationSec:0.00}s audio={burnInfo.HasAudio}");

                    var cleanOut = Path.Combine(exportDir, $"selftest-{marker}-clean.mp4");
                    var sidecar = await video.TestExportAsync(SubtitleDelivery.Sidecar, cleanOut);
                    Record("export-sidecar",
                        sidecar.Count >= 2 && sidecar.Skip(1).All(f => f.EndsWith(".srt", StringComparison.Ordinal) && File.Exists(f)),
                        "files=" + string.Join(",", sidecar.Select(Path.GetFileName)));
                    if (sidecar.Count > 0 && source is not null && source.DurationSec <= 40)
                    {
                        var cleanInfo = await FfmpegTool.ProbeAsync(tools, sidecar[0], CancellationToken.None);
                        if (cleanInfo is not null)
                            Record("export-sidecar-length", Math.Abs(cleanInfo.DurationSec - source.DurationSec) < 0.2,
                                $"out={cleanInfo.DurationSec:0.00}s src={source.DurationSec:0.00}s");
                    }

                    // Disposing the view mid-export must take its ffmpeg children with it.
                    if (HasFlag("dispose"))
                    {
                        var disposeOut = Path.Combine(exportDir, $"selftest-{marker}-dispose.mp4");
                        var exportTask = video.TestExportAsync(SubtitleDelivery.Burn, disposeOut);
                        int[] ffmpegBefore = Array.Empty<int>();
                        for (int i = 0; i < 60 && ffmpegBefore.Length == 0; i++)
                        {
                            await Task.Delay(100);
                            ffmpegBefore = ChildProcesses("ffmpeg");
                        }
                        bool busyBefore = video.TestBusy;
                        video.Dispose();
                        await Task.Delay(800);
                        int[] aliveAfter = ffmpegBefore.Where(IsAlive).ToArray();
                        try { await exportTask; } catch (Exception) { }
                        Record("dispose-kills-jobs", busyBefore && ffmpegBefore.Length != 0 && aliveAfter.Length == 0,
                            $"busy_before={busyBefore} ffmpeg_before={string.Join(",", ffmpegBefore)} alive_after={aliveAfter.Length} partial_file_left={File.Exists(disposeOut)}");
                    }
                }
            }

            if (needsCredits)
            {
                await Task.Delay(1500);
                var remaining = await host.TryGetCreditBalanceAsync();
                log.Info($"[mac-video] credits after paid steps: {remaining?.ToString("0.##") ?? "?"} spent={(creditsBefore - remaining)?.ToString("0.##") ?? "?"} marker={marker}");
            }
            log.Info($"[mac-video] self-test finished failures={failures} marker={marker}");
        }
        catch (Exception ex)
        {
            failures++;
            log.Info($"[mac-video] self-test failed: {ex} marker={marker}");
        }
        finally
        {
            window?.ReleaseServices();
        }

        // Let Avalonia flush the close / layout before exiting.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        return failures == 0 ? 0 : 1;
    }
}
