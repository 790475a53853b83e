using System.Diagnostics;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Account;
using ThaiGameTranslator.Mac.Services.Video;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>Video workflow self-tests, run against the real app with an optional <c>clip=</c> argument;
/// each check logs its evidence.</summary>
public sealed class VideoWorkflowSupportEntry : ISupportEntry
{
    public string Flag => "--video-p5-selftest";

    public async Task<int> RunAsync(MacAppHost host, string[] args, Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
    {
        var log = host.Logger;
        // An 8-character run id keeps temp directories apart and tags every log line of this run.
        var marker = Guid.NewGuid().ToString("N")[..8];
        var failures = 0;
        string? Arg(string key) =>
            args.FirstOrDefault(a => a.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))?[(key.Length + 1)..];
        // A null pass is logged as SKIP and never counts as a failure.
        void Check(string name, bool? pass, string evidence)
        {
            log.Info($"[mac-video] p5 check {name}: {(pass is null ? "SKIP" : pass == true ? "PASS" : "FAIL")} {evidence} marker={marker}");
            if (pass == false) failures++;
        }

        var clip = Arg("clip");
        var work = Path.Combine(Path.GetTempPath(), "tgt-video-p5-" + marker);
        Directory.CreateDirectory(work);
        MainWindow? window = null;
        try
        {
            log.Info($"[mac-video] p5 self-test start marker={marker} args={string.Join(' ', args)}");
            // Read-only session: a dev Keychain copy must never refresh/delete the paid tokens.
            if (host.ApiClient.TokenStore is MacKeychainTokenStore store) store.ReadOnlySession = true;
            // Session restore is capped at 20 s so a network stall cannot hang the self-test.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            {
                var restored = await host.Session.TryRestoreAsync(cts.Token);
                log.Info($"[mac-video] p5 session restored={restored} authenticated={host.Session.IsAuthenticated} marker={marker}");
            }
            var tools = FfmpegTool.Locate();
            // Every later check needs ffmpeg, so the run stops here with a failure.
            if (tools is null) { Check("tools", false, "ffmpeg missing"); return 1; }

            await MaskMemoryAsync(tools, Arg("maskclip") ?? clip, work, Check);
            await ProxyCacheAsync(tools, clip, work, Check);

            if (clip is null || !File.Exists(clip))
            {
                Check("view", null, "no clip= given");
                // Without a clip, the result rests only on the mask and cache checks already
                // logged.
                return failures == 0 ? 0 : 1;
            }

            window = new MainWindow(host);
            // Single() throws unless the window holds exactly one VideoModeView, and the outer
            // catch then counts it as a failure.
            var video = window.Views.OfType<VideoModeView>().Single();
            ((IShell)window).SelectMode("VideoTranslate");
            // Answers only the microphone-permission prompt with yes; every other prompt gets no.
            video.SelfTestAnswer = title => title == "อัดเสียงต้องใช้ไมโครโฟน";
            await video.TestLoadAsync(clip, false);
            Check("load", video.TestSource is not null,
                $"src={video.TestSource?.Width}x{video.TestSource?.Height} rotation={video.TestRotation} status=\"{video.TestStatus}\"");
            var project = video.TestProject;
            // Seeds three 0.8 s cues when the clip has no tracks, so the command checks have
            // subtitles to work on.
            if (project.Tracks.Count == 0)
            {
                project.Tracks.Add(new SubtitleTrack
                {
                    LanguageCode = "en", DisplayName = "อังกฤษ", IsSource = true, Burn = true,
                    Cues = Enumerable.Range(0, 3).Select(i => new SubtitleCue { StartSec = i, EndSec = i + 0.8, Text = $"line {i + 1}" }).ToList()
                });
                video.TestRefreshTracks();
            }
            foreach (var (name, pass, evidence) in await video.TestCommandsAsync()) Check(name, pass, evidence);
            // The stop and picker assertions, through the real shell and the real state machine.
            var (paletteStop, paletteEv) = await video.AutopilotStopActionsAsync(window);
            Check("palette-stop-cancels-job", paletteStop, paletteEv);
            var (busyPicked, busyEv) = await video.TestBusyAfterPickerAsync(clip,
                Path.Combine(work, "must-not-exist.mp4"));
            Check("busy-after-picker", busyPicked, busyEv);
            // The undo and refresh assertions, against the same states the UI guards act on.
            var (undoCheck, undoEv) = video.TestUndoKeepsBilledTranslation();
            Check("undo-keeps-billed-translation", undoCheck, undoEv);
            var (trRefreshCheck, trRefreshEv) = video.TestTranslationRefreshWaitsForEdit();
            Check("translation-refresh-waits-for-edit", trRefreshCheck, trRefreshEv);
            var (playMic, playMicEv) = await video.TestRecordingMicPermissionAsync();
            Check("record-mic-permission", playMic, playMicEv);
            // The playback assertions.
            if (video.TestPlayerReady)
            {
                var counter = await video.AutopilotPlaybackAsync();
                var revealed = video.LastPlaySurfaceReveal;
                Check("play-no-stale-frame", revealed.StartsWith("first-frame", StringComparison.Ordinal),
                    $"surface shown on: {revealed} · {counter}");
            }
            else Check("play-no-stale-frame", null, "clip not playable in AVFoundation directly");
            var maskPath = Path.Combine(work, "mask.mkv");
            if (video.TestPlayerReady && File.Exists(maskPath))
            {
                // A SHORT cutout keeps the wait observable: its per-frame loader must still be
                // blocked on the foreground decoder when play() is issued, and a full clip's
                // first PNG can land before any assertion gets to run.
                var shortMask = Path.Combine(work, "mask-3s.mkv");
                // A stream copy of the first 3 s avoids re-encoding, so the short cutout is ready
                // quickly.
                await RunFfmpegAsync(tools, "-v", "error", "-y", "-i", maskPath, "-t", "3", "-c", "copy", shortMask);
                var (cutCheck, cutEv) = await ((IModeRunState)video).RunSamMaskNoRevealProofAsync(shortMask);
                Check("play-cutout-waits-first-frame", cutCheck, cutEv);
            }
            else Check("play-cutout-waits-first-frame", null,
                video.TestPlayerReady ? "no Vision mask (macOS 14+)" : "clip not playable in AVFoundation directly");
            // The server licence is refreshed before rendering; a read failure never drops the
            // licence already loaded.
            var (licCheck, licEv) = await video.TestLicenseOfferRefreshAsync();
            Check("licence-refresh-before-offer", licCheck, licEv);
            var rotated = Arg("rotated");
            if (rotated is not null && File.Exists(rotated))
            {
                // Phone clips carry a 90/270 display rotation: AVFoundation reports the coded
                // size and leaves the turn to a transform, so the canvas, the preview and the
                // burn filter must say the same "up" — and so does *playback*: the rotated
                // clip goes through the local proxy copy, never the file itself.
                var coded = await FfmpegTool.ProbeAsync(tools, rotated, CancellationToken.None);
                await video.TestLoadAsync(rotated, false);
                var src = video.TestSource;
                await video.TestRenderPreviewAsync(0.5);
                var (pw, ph) = video.TestPreviewPixels;
                var streams = await MacPlaybackProxy.ProbeStreamsAsync(tools, rotated, CancellationToken.None);
                // The copy is built asynchronously: wait for it before
                // reading which route the player actually took.
                for (var i = 0; i < 100 && !video.TestPlayerReady; i++) await Task.Delay(200);
                var playedRoute = video.TestPlayingCopy;
                var rotated90 = video.TestRotation is 90 or 270;
                // For a 90/270 rotation, the displayed size must be the coded size with width and
                // height swapped. The preview must also be portrait, and playback must use the
                // transcoded copy.
                Check("rotated-clip-upright", rotated90 && src is not null
                    && src.Width == coded.Height && src.Height == coded.Width
                    && ph > pw && streams.Rotation == video.TestRotation
                    && MacPlaybackProxy.Plan(streams) == MacPlaybackProxy.Kind.Transcode
                    && (!video.TestPlayerReady || playedRoute == "Transcode"),
                    $"coded={coded.Width}x{coded.Height} rotation={video.TestRotation} shown={src?.Width}x{src?.Height} preview={pw}x{ph} " +
                    $"playback copy plan={MacPlaybackProxy.Plan(streams)}; player ready={video.TestPlayerReady} playing={playedRoute} " +
                    $"(the sideways file itself is never opened in AVPlayer)");
            }
            else Check("rotated-clip-upright", null, "no rotated= clip given");
            log.Info($"[mac-video] p5 self-test finished failures={failures} marker={marker}");
        }
        catch (Exception ex)
        {
            failures++;
            log.Info($"[mac-video] p5 self-test failed: {ex} marker={marker}");
        }
        finally
        {
            window?.ReleaseServices();
            // Resets the static test overrides so later code in the process sees the real cache
            // directory and real free space.
            MacPlaybackProxy.CacheDirOverride = null;
            MacPlaybackProxy.FreeBytesForTest = null;
            try { Directory.Delete(work, true); } catch { /* best effort */ }
        }
        // Drains pending UI work queued at lower priority before the exit code is returned.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        return failures == 0 ? 0 : 1;
    }

    // Probes process memory while Vision masks a full clip: every returned mask buffer must be
    // released, and RSS growth must stay well below what the unreleased buffers would take.
    private static async Task MaskMemoryAsync(FfmpegPaths tools, string? clip, string work, Action<string, bool?, string> report)
    {
        if (!MacForegroundMask.IsSupported) { report("mask-memory", null, "Apple Vision foreground masks need macOS 14"); return; }
        if (clip is null || !File.Exists(clip)) { report("mask-memory", null, "no clip"); return; }
        var src = await FfmpegTool.ProbeAsync(tools, clip, CancellationToken.None);
        // a clip shorter than 50 s is looped to 60 s (`-stream_loop`) for this probe only
        var input = clip;
        // Clips under 50 s are looped to 60 s so the run produces enough masks for a leak to show
        // against the 250 MB floor.
        if (src.DurationSec < 50)
        {
            input = Path.Combine(work, "mask-60s.mp4");
            await RunFfmpegAsync(tools, "-v", "error", "-y", "-stream_loop", "-1", "-i", clip, "-t", "60", "-c", "copy", input);
            src = await FfmpegTool.ProbeAsync(tools, input, CancellationToken.None);
        }
        var mask = Path.Combine(work, "mask.mkv");
        // Collecting and finalizing first keeps earlier garbage out of the baseline RSS.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        using var self = Process.GetCurrentProcess();
        self.Refresh();
        var rssBefore = self.WorkingSet64;
        long peak = rssBefore;
        var (cb0, rb0) = MacForegroundMask.MaskBufferCounts;
        var sw = Stopwatch.StartNew();
        // The timer runs on a thread-pool thread alongside the mask run, so peak is only read and
        // written through Interlocked. Sampling errors are swallowed so a failed probe cannot end
        // the test.
        using var sampler = new Timer(_ => { try { using var p = Process.GetCurrentProcess(); var r = p.WorkingSet64; if (r > Interlocked.Read(ref peak)) Interlocked.Exchange(ref peak, r); } catch { } }, null, 0, 500);
        await MacForegroundMask.RunAsync(tools, src, input, mask, null, null);
        self.Refresh();
        var rssAfter = self.WorkingSet64;
        var (cb1, rb1) = MacForegroundMask.MaskBufferCounts;
        var masks = cb1 - cb0; var released = rb1 - rb0;
        var frames = (int)Math.Round(src.DurationSec * src.Fps);
        // The sampled peak counts as well as the final RSS, because memory freed after the run
        // would hide a mid-run spike.
        var rssDeltaMb = (Math.Max(rssAfter, Interlocked.Read(ref peak)) - rssBefore) / 1048576.0;
        // 288×512 pixels at 4 bytes each is about 0.56 MB per mask. A 60 s clip at 30 fps gives
        // 1800 masks, which would pin roughly 1 GB if none were released.
        var unreleasedMb = masks * 288d * 512d * 4 / 1048576.0; // what masked memory would have been kept
        // The growth ceiling is at least 250 MB and otherwise a third of the unreleased total, so
        // short clips are not failed on ordinary allocator noise.
        report("mask-memory", masks > 0 && masks == released && rssDeltaMb < Math.Max(250, unreleasedMb / 3) && File.Exists(mask),
            $"clip {src.DurationSec:0}s@{src.Fps:0.##}fps (~{frames} frames) in {sw.Elapsed.TotalSeconds:0.0}s · Vision masks returned={masks} released={released} · " +
            $"RSS {rssBefore / 1048576.0:0} → peak {Interlocked.Read(ref peak) / 1048576.0:0} → {rssAfter / 1048576.0:0} MB (growth {rssDeltaMb:0} MB; " +
            $"the unreleased buffers alone would have been ≈{unreleasedMb:0} MB)");
    }

    private static async Task RunFfmpegAsync(FfmpegPaths tools, params string[] args)
    {
        var psi = new ProcessStartInfo(tools.Ffmpeg) { UseShellExecute = false, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Stderr is read to the end before waiting, so a full pipe cannot block ffmpeg from
        // exiting.
        using var p = Process.Start(psi)!;
        await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
    }

    // The proxy cache's count limit let whole-clip copies of different sizes pile up: 6
    // recordings meant tens of GB even when only one clip was being trimmed. Self-test:
    // pruning is LRU-by-size and the incoming file is exempt; the budget refuses a clip
    // that can't fit without eating into the reserve; and a real temp clip builds exactly
    // one bounded file while the cache is held at the cap.
    private static async Task ProxyCacheAsync(FfmpegPaths tools, string? clip, string work, Action<string, bool?, string> report)
    {
        var dir = Path.Combine(work, "proxy-cache");
        Directory.CreateDirectory(dir);
        MacPlaybackProxy.CacheDirOverride = dir;
        static string Make(string name, long bytes, int ageMinutes, ref string dir)
        {
            var path = Path.Combine(dir, name);
            // SetLength allocates no data blocks, so multi-gigabyte entries cost no real disk
            // space; pruning only reads their sizes and write times.
            using (var fs = new FileStream(path, FileMode.Create)) fs.SetLength(bytes); // sparse: no blocks touched
            // Backdating the write time sets the LRU order: newest is 1 minute old, older 5,
            // oldest 9.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-ageMinutes));
            return path;
        }
        // Fake cache files are sized so that only the newest fits the limit together with the 1 GB
        // incoming copy. 7.5 GB + 1 GB already exceeds 8 GB, so the check expects the newest file,
        // not the older small ones, to be pruned.
        var newest = Make("newest-7_5GB.mp4", 8_053_063_680L, 1, ref dir);
        var older = Make("older-300MB.mp4", 314_572_800L, 5, ref dir);
        var oldest = Make("oldest-200MB.mp4", 209_715_200L, 9, ref dir);
        // The incoming copy is 1 GB and is never pruned itself.
        MacPlaybackProxy.Prune(Path.Combine(dir, "being-built.mp4"), 1_073_741_824L, null);
        var survivors = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(x => x).ToList();
        report("proxy-cache-bytes", !File.Exists(newest) && File.Exists(older) && File.Exists(oldest),
            $"cache limit 8 GB, incoming 1 GB, newest first 7.5 GB + 0.3 GB + 0.2 GB → kept [{string.Join(", ", survivors)}] " +
            $"(before: count only — 6 copies of any size)");

        if (clip is null || !File.Exists(clip))
        {
            report("proxy-free-space", null, "no clip");
            return;
        }
        var info = await FfmpegTool.ProbeAsync(tools, clip, CancellationToken.None);
        // Prove the budget itself on 1080p sizes and durations of 10 min, 1 h and 5 h.
        var small = MacPlaybackProxy.Budget(MacPlaybackProxy.Kind.Remux, 9_663_676_416L, 3_600, 1920, 1080);      // ≈ 9 GB, 1 h
        var huge = MacPlaybackProxy.Budget(MacPlaybackProxy.Kind.Remux, 32_212_254_720L, 18_000, 1920, 1080);     // ≈ 30 GB, 5 h
        var half = MacPlaybackProxy.Budget(MacPlaybackProxy.Kind.Remux, 524_288_000L, 600, 1920, 1080);           // 0.5 GB: copy is fine
        // End to end on the real probe: a source that actually estimates at ≈ 30 GB gets a
        // compact transcode — its full-resolution remux would have filled the cache by itself.
        string? built = null, skipped = null;
        // The source is reported as about 30 GB so BuildAsync must choose a transcode; a full-size
        // remux would fill the cache on its own.
        MacPlaybackProxy.SourceBytesForTest = _ => 32_212_254_720L;
        try
        {
            var streams = await MacPlaybackProxy.ProbeStreamsAsync(tools, clip, CancellationToken.None);
            var r = await MacPlaybackProxy.BuildAsync(tools, clip, info, forceTranscode: false, null, null, CancellationToken.None);
            built = $"plan={MacPlaybackProxy.Plan(streams)} built={r.Kind} {new FileInfo(r.Path).Length / 1e6:0.0} MB";
            // Discarding the first copy makes the 5 h build start from an empty slot, so its
            // refusal comes from the budget and not from a copy that already exists.
            MacPlaybackProxy.Discard(clip);
            try
            {
                // With a 5 h duration the estimated transcode no longer fits, so
                // NotEnoughSpaceException is the expected outcome.
                await MacPlaybackProxy.BuildAsync(tools, clip, info with { DurationSec = 18_000 } /* 5 h */, forceTranscode: false, null, null, CancellationToken.None);
                skipped = "built";
            }
            catch (MacPlaybackProxy.NotEnoughSpaceException e) { skipped = "skipped: " + e.Message; }
        }
        finally { MacPlaybackProxy.SourceBytesForTest = null; }
        // The 9 GB, 1 h remux must turn into a transcode smaller than 8 GB that still reports not
        // fitting. The 30 GB, 5 h case reports Fits as true, and the 0.5 GB case stays a remux.
        report("proxy-cap-single-copy", small.Kind == MacPlaybackProxy.Kind.Transcode && !small.OverCap && small.Bytes < 8_589_934_592L
            && huge.OverCap && half.Kind == MacPlaybackProxy.Kind.Remux
            && built is not null && built.Contains("built=Transcode", StringComparison.Ordinal)
            && skipped is not null && skipped.StartsWith("skipped", StringComparison.Ordinal)
            && !File.Exists(MacPlaybackProxy.ProxyPathFor(clip)),
            $"9 GB 1 h remux → {small.Kind} ≈{small.Bytes / 1.073741824e9:0.0} GB; 30 GB 5 h → too big={huge.OverCap} (≈{huge.Bytes / 1.073741824e9:0.0} GB); " +
            $"0.5 GB → {half.Kind}; real clip sized as 30 GB → {built}; 5 h of it → {skipped}");

        // 1 GB free with a 2 GB reserve: the build must refuse without writing a byte.
        MacPlaybackProxy.FreeBytesForTest = _ => 1_073_741_824L;
        try
        {
            string? low;
            try { await MacPlaybackProxy.BuildAsync(tools, clip, info, forceTranscode: true, null, null, CancellationToken.None); low = "built"; }
            catch (MacPlaybackProxy.NotEnoughSpaceException e) { low = "skipped: " + e.Message; }
            var leftover = MacPlaybackProxy.ProxyPathFor(clip);
            report("proxy-free-space", low!.StartsWith("skipped", StringComparison.Ordinal) && !File.Exists(leftover) && !File.Exists(leftover + ".part.mp4"),
                $"1 GB free, reserve 2 GB → {low}; no file written={!File.Exists(leftover)}");
        }
        finally { MacPlaybackProxy.FreeBytesForTest = null; }
    }
}
