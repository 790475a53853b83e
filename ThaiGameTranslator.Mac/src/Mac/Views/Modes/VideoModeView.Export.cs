/*
 * Exports the loaded clip through ffmpeg and builds a playable in-app copy of it, as part of the
 * video mode view. ExportVideoAsync builds a style and an export spec, then passes the spec to
 * ApplyVideoLicenseLimitsAsync, which may shorten the trim, lower the quality and ask for a
 * watermark. It then runs one ffmpeg job per burned language track, or a single job for sidecar
 * delivery, which also writes .srt files afterwards. Temporary ASS and watermark files are
 * collected and deleted in the finally block, and a cancel deletes every finished output and the
 * half-written one. BuildPlaybackProxyAsync runs on its own, checks that its token source is still
 * the current _proxyCts before touching player state, and falls back to a forced transcode when a
 * remuxed copy will not open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;

using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services.Video;
using ThaiGameTranslator.Mac.Shell;
namespace ThaiGameTranslator.Mac.Views.Modes
{
    public sealed partial class VideoModeView : UserControl, IModeView, IModeRunState, IDisposable
    {
        // ---- file / playback --------------------------------------------------------------------
        // Apply the user's Free-tier limits at export time: a watermarked export capped in length
        // and resolution. Returns (cancelled, watermark). Asks for one confirmation; returns
        // unchanged once the video license is owned.
        private async Task<(bool Cancelled, bool Watermark)> ApplyVideoLicenseLimitsAsync(VideoExportSpec spec)
        {
            // With the license owned there are no limits, no watermark and no dialog, and the spec
            // is left untouched.
            if (VideoLicenseOwned) return (false, false);

            // Duration is 0 when no source is loaded, and a TrimEndSec that is null or not
            // positive means "to the end". For example, with a 90 s clip, no trim and a free limit
            // of L below 90, trimEnd is 90 and the length 90 exceeds L, so TrimEndSec becomes 0 +
            // L.
            var duration = _videoSource?.DurationSec ?? 0;
            var trimStart = spec.TrimStartSec ?? 0;
            var trimEnd = spec.TrimEndSec > 0 ? spec.TrimEndSec.Value : duration;
            var limitedLength = trimEnd - trimStart > VideoFreeExportSec;
            if (limitedLength) spec.TrimEndSec = trimStart + VideoFreeExportSec;

            var limitedSize = false;
            // When the quality has no fixed short side, the source's smaller dimension is used
            // instead, or 0 when there is no source.
            var shortSide = FfmpegArgsBuilder.ShortSideOf(spec.Quality)
                            ?? (_videoSource != null ? System.Math.Min(_videoSource.Width, _videoSource.Height) : 0);
            if (shortSide > VideoFreeMaxShortSide)
            {
                // Any size over the cap is replaced with Hd720. The spec is changed in place, so
                // ExportVideoAsync encodes with the new trim and quality.
                spec.Quality = ExportQuality.Hd720;
                limitedSize = true;
            }

            // The dialog marks which of the two limits actually changed this export and adds the
            // watermark note.
            var lines = new List<string>
            {
                $"ยังไม่ได้ซื้อไลเซนส์จัดการวีดีโอ ({VideoLicensePriceThb}฿ จ่ายครั้งเดียว ใช้ถาวร)",
                string.Empty,
                limitedLength
                    ? $"• ส่งออกเฉพาะ {VideoFreeExportSec:0} วินาทีแรก (คลิปยาว {System.TimeSpan.FromSeconds(duration):mm\\:ss})"
                    : $"• ความยาวไม่เกิน {VideoFreeExportSec:0} วินาที (คลิปนี้สั้นกว่าอยู่แล้ว)",
                limitedSize
                    ? $"• ลดความละเอียดเหลือ {VideoFreeMaxShortSide}p"
                    : $"• ความละเอียดสูงสุด {VideoFreeMaxShortSide}p",
                "• วีดีโอติดลายน้ำ cyvovik.com",
                string.Empty,
                "กดยกเลิกเพื่อไปซื้อไลเซนส์ที่ชิป “ไลเซนส์วีดีโอ” บนแถบเครื่องมือ",
            };

            // A false result from the dialog (the user chose cancel) maps to Cancelled = true. A
            // confirmed limited export always carries the watermark flag.
            var ok = await ConfirmModalAsync(
                "ส่งออกแบบยังไม่มีไลเซนส์", string.Join("\n", lines), "ส่งออกแบบจำกัด", false);
            return (!ok, true);
        }

        // Build a playable copy of the clip and put it on the player; a remuxed copy that will
        // not open falls back to a transcode.
        private async Task BuildPlaybackProxyAsync(FfmpegPaths tools, string path, VideoSourceInfo info,
            bool forceTranscode, IProgress<double> progress, CancellationTokenSource cts)
        {
            try
            {
                var result = await MacPlaybackProxy.BuildAsync(
                    tools, path, info, forceTranscode, progress, Log, cts.Token);
                // If a newer build has replaced _proxyCts or the view was disposed, this result is
                // stale, so it neither disposes the token source nor touches the player.
                if (!ReferenceEquals(_proxyCts, cts) || _disposed) return;
                _proxyCts = null;
                cts.Dispose();
                // Leaves the result unused when another file has been opened since this build
                // started, or when there is no player.
                if (!string.Equals(_videoPath, path, System.StringComparison.Ordinal) || _player == null) return;
                // Never yank the file out from under a player that is already playing.
                if (_videoPlaying) return;
                DetachPlayerFrame();
                if (_player.Open(result.Path, info.Width, info.Height, 1280))
                {
                    _playerReady = true;
                    _playingProxy = result.Kind;
                    // Reads the mute state from the mute button's Tag, so newly opened media keeps
                    // the current mute choice.
                    _player.Muted = VideoMuteButton.Tag as string == "muted";
                    var note = $"เล่นต่อเนื่องได้แล้ว — แอปทำสำเนา {System.IO.Path.GetExtension(path).TrimStart('.')} → mp4 "
                               + "ไว้เล่นในแอป (ไฟล์ต้นฉบับไม่ถูกแก้ ส่งออกยังใช้ไฟล์ต้นฉบับ)";
                    // While an export is running, the progress line belongs to the export, so the
                    // note goes to the log instead.
                    if (_videoBusy) Log(note); else SetVideoProgress(note);
                }
                else if (result.Kind == MacPlaybackProxy.Kind.Remux)
                {
                    Log("player: remuxed copy not playable — transcoding instead");
                    // Discards the proxy for this path, then restarts the build with
                    // forceTranscode set to true.
                    MacPlaybackProxy.Discard(path);
                    StartPlaybackProxy(path, true);
                }
                else
                {
                    Log("player: transcoded copy not playable either — still frames only");
                }
            }
            catch (System.OperationCanceledException) { }
            catch (MacPlaybackProxy.NotEnoughSpaceException disk)
            {
                // Not a fault of the clip — say it in the UI, keep frames.
                Log("player: playback copy skipped — " + disk.Message);
                // Clears _proxyCts only if it still belongs to this build; a newer build's token
                // source must stay live.
                if (ReferenceEquals(_proxyCts, cts)) { _proxyCts = null; cts.Dispose(); }
                if (!_videoBusy && !_disposed && string.Equals(_videoPath, path, System.StringComparison.Ordinal))
                    SetVideoProgress(disk.Message + " — ดูคลิปด้วยภาพนิ่งเลื่อนตามไทม์ไลน์แทน (ส่งออกได้ตามปกติ)");
            }
            catch (System.Exception ex)
            {
                Log("player: playback copy failed: " + ex.Message);
                if (ReferenceEquals(_proxyCts, cts)) { _proxyCts = null; cts.Dispose(); }
            }
            // Reached after a completed build or a handled exception; the stale, other-file and
            // already-playing returns inside the try skip it.
            if (!_disposed) UpdatePlayButtonState();
        }

        // ---- export -----------------------------------------------------------------------------
        private async Task<List<string>> ExportVideoAsync(string chosen, SubtitleDelivery delivery, bool reveal)
        {
            var produced = new List<string>();
            // Returns an empty list without entering the busy state when another operation is
            // running or nothing is loaded.
            if (RefuseWhileBusy("export")) return produced;
            if (_videoProject == null || _videoPath == null || _videoSource == null) return produced;

            var tools = FfmpegTool.Locate();
            var burn = _videoProject.BurnTracks.ToList();
            ShowVideoError(null);
            // From here on, the finally block's SetVideoBusy(false) undoes this on every exit from
            // the try.
            SetVideoBusy(true);
            // Cancellation is checked between jobs and passed into each ffmpeg run.
            var ct = _videoCts.Token;

            var workFiles = new List<string>();
            string? partial = null;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var style = BuildVideoStyle();
                // Style and framing are written back to the project before the license dialog, so
                // they persist even if the user cancels there.
                _videoProject.Style = style;
                var spec = BuildVideoExportSpec(chosen);
                _videoProject.Framing = spec.Framing; // remembered for the next export / project file
                var (cancelled, watermark) = await ApplyVideoLicenseLimitsAsync(spec);
                if (cancelled)
                {
                    SetVideoProgress("ยกเลิกการส่งออกแล้ว");
                    return produced;
                }
                // The watermark PNG is a temporary file and is deleted along with the other work
                // files.
                var watermarkPng = watermark ? VideoWatermark.BuildPng() : null;
                if (watermarkPng != null) workFiles.Add(watermarkPng);

                // Burn mode exports one file per enabled language track; Subtitle mode shares one.
                var jobs = delivery == SubtitleDelivery.Burn
                    ? burn.Select(t => ((SubtitleTrack?)t, FfmpegArgsBuilder.OutputPathForLanguage(chosen, t.LanguageCode, burn.Count))).ToList()
                    : new List<(SubtitleTrack? track, string output)> { (null, chosen) };

                // In Burn mode with no tracks the job list is empty, so nothing is encoded. A
                // sidecar job has no track and gets no ASS file.
                for (var jobIndex = 0; jobIndex < jobs.Count; jobIndex++)
                {
                    ct.ThrowIfCancellationRequested();
                    // renderW and renderH come from a BuildFilter call with empty ASS and
                    // watermark paths, made only to learn the output frame size before the real
                    // request.
                    var (track, output) = jobs[jobIndex];
                    var assPath = string.Empty;
                    // The frame size comes from the filter the builder actually writes.
                    var (_, renderW, renderH) = FfmpegArgsBuilder.BuildFilter(new BurnRequest
                    {
                        SourcePath = _videoPath, AssPath = string.Empty, OutputPath = output,
                        Source = _videoSource!, Spec = spec, WatermarkPngPath = string.Empty,
                    });
                    if (track != null)
                    {
                        // The same renderer as the preview writes the ASS, so export matches the screen.
                        assPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                            $"tgt-video-{System.Guid.NewGuid():N}.ass");
                        workFiles.Add(assPath);
                        // Written as UTF-8 without a BOM under a unique GUID name in the temp
                        // folder, and removed in finally.
                        System.IO.File.WriteAllText(assPath,
                            AssSubtitleWriter.Build(
                                new[] { track },
                                MacTextFit.ForRender(style, renderW, renderH, burn),
                                renderW, renderH, AllPresets()),
                            new System.Text.UTF8Encoding(false));
                    }

                    // For example, two burn tracks give a label with the track name and "(1/2)",
                    // while a single sidecar job uses the plain export label.
                    var label = jobs.Count > 1 ? $"กำลังเบิร์นซับ {track?.DisplayName} ({jobIndex + 1}/{jobs.Count})…"
                        : track == null ? "กำลังส่งออกวีดีโอ…"
                        : "กำลังเบิร์นซับลงวีดีโอ…";
                    SetVideoProgress(label);
                    ShowStageBusy(label, 0);
                    // A sidecar job has a null track, so its voice clips come from the first burn
                    // track that has any. Original audio drops to 0.15 only when ducking is on and
                    // some voice clip exists.
                    var request = new BurnRequest
                    {
                        SourcePath = _videoPath!, AssPath = assPath, OutputPath = output,
                        Source = _videoSource!, Spec = spec, WatermarkPngPath = watermarkPng,
                        MaskPath = BurnMaskPath(), MaskFeatherSigma = TextBehindFeather(),
                        Background = SelectedBackgroundMode(), TextBehind = _textBehindOn,
                        VoiceClips = VoiceClipsOf(track ?? burn.FirstOrDefault(t => VoiceClipsOf(t).Count > 0)),
                        OriginalAudioVolume = _videoVoiceDuckOriginal && AnyVoiceClip() ? 0.15 : 1.0,
                        OriginalAudioRegions = _videoProject.OriginalAudio,
                        OriginalAudioFade = _videoProject.OriginalAudioFade,
                        FontsDir = MediaTools.FontsDir,
                    };
                    // Copied so that the progress lambda captures this job's index rather than the
                    // shared loop variable.
                    var jobIndexFinal = jobIndex;
                    var progress = new Progress<double>(p => ShowStageProgress(
                        label + $" (ไฟล์ {jobIndexFinal + 1}/{jobs.Count})", p));
                    // This duration is the base for progress fractions: the trimmed length (after
                    // license limits) when a trim end is set, otherwise the full source length.
                    // For example, a trim from 10 to 70 gives 60 s.
                    var duration = spec.TrimEndSec > 0
                        ? spec.TrimEndSec.Value - (spec.TrimStartSec ?? 0)
                        : _videoSource!.DurationSec;
                    var args = FfmpegArgsBuilder.BurnArgs(request);
                    Log($"export {delivery} lang={track?.LanguageCode ?? "-"} " +
                        $"{renderW}x{renderH} q={spec.Quality} fps={spec.Fps?.ToString() ?? "src"} " +
                        $"trim={spec.TrimEndSec?.ToString("0.#") ?? "-"} watermark={watermarkPng != null} " +
                        $"voice={request.VoiceClips.Count} -> {output}");
                    partial = output; // a half-written file must not survive a cancel
                    await FfmpegTool.RunWithProgressAsync(tools, args, duration, progress, ct);
                    // Cleared only after ffmpeg finishes, so a cancel during the run deletes this
                    // output.
                    partial = null;
                    produced.Add(output);
                }

                // Subtitle mode writes a sibling .srt per track next to the exported video.
                if (delivery == SubtitleDelivery.Sidecar)
                {
                    // Sidecar .srt files are UTF-8 with a BOM and named stem.lang.srt, using "sub"
                    // when a track has no language code. Two tracks with the same code write the
                    // same path.
                    var folder = System.IO.Path.GetDirectoryName(chosen) ?? string.Empty;
                    var stem = System.IO.Path.GetFileNameWithoutExtension(chosen);
                    foreach (var track in burn)
                    {
                        var lang = string.IsNullOrWhiteSpace(track.LanguageCode) ? "sub" : track.LanguageCode;
                        var srtPath = System.IO.Path.Combine(folder, $"{stem}.{lang}.srt");
                        System.IO.File.WriteAllText(srtPath,
                            SrtSubtitleWriter.Build(track, style), new System.Text.UTF8Encoding(true));
                        produced.Add(srtPath);
                    }
                }

                // A count of 0 takes the multi-file branch and reports 0 files.
                SetVideoProgress(produced.Count == 1
                    ? $"ส่งออกเสร็จแล้ว: {produced[0]}"
                    : $"ส่งออกเสร็จแล้ว {produced.Count} ไฟล์: {string.Join(" · ", produced.Select(System.IO.Path.GetFileName))}");
                Log($"export done in {clock.Elapsed.TotalSeconds:0.0}s files={produced.Count}");
                if (reveal && produced.Count > 0) RevealInFinder(produced[0]);
            }
            catch (System.OperationCanceledException)
            {
                // A cancel also deletes outputs that already finished, so nothing from the export
                // is left. partial is null when no ffmpeg run was in progress.
                foreach (var file in produced) TryDelete(file);
                TryDelete(partial);
                produced.Clear();
                SetVideoProgress("ยกเลิกการส่งออกแล้ว");
            }
            catch (System.Exception ex)
            {
                // Other failures keep the files already produced and return them to the caller.
                ShowVideoError("ส่งออกไม่สำเร็จ: " + ex.Message);
            }
            finally
            {
                // Runs on every exit, including the return after a dialog cancel, so temporary ASS
                // and watermark files are cleaned up each time.
                foreach (var file in workFiles) TryDelete(file);
                HideStageBusy();
                SetVideoBusy(false);
            }
            return produced;
        }
    }
}
