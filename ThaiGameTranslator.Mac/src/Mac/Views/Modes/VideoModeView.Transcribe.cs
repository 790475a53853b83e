/*
 * Runs the video mode's transcription flow and keeps the local speech-recognition readiness
 * controls in sync. VideoTranscribeAndTranslateAsync checks its preconditions and extracts the
 * clip's audio to a temporary WAV with ffmpeg. It then transcribes that WAV either with the local
 * engine or through the cloud meeting-session API, and hands the segments to
 * BuildTracksFromSegmentsAsync, which replaces the project's subtitle tracks. Both methods share
 * _videoBusy, _videoProject, _videoSource and _videoSttCredits, and the credit count must be
 * stored before the tracks are built because the final status note reads it. InspectAsrInstall
 * feeds the chip click, the install report and RefreshAsrChip.
 */
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using System.Numerics;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services.Video;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>
/// โหมดแปลวีดีโอ
/// </summary>
public sealed partial class VideoModeView
{
    /// <summary>Extracts the clip's audio, transcribes it (locally, or on the cloud after a price
    /// confirmation) and builds the subtitle tracks from the result.</summary>
    private async Task VideoTranscribeAndTranslateAsync(bool priceConfirmed = false)
    {
        // Re-entry guard: while a job is running, a second request returns silently, without a
        // message.
        if (_videoBusy) return;
        if (_videoPath == null || _videoSource == null || _videoProject == null)
        {
            ShowVideoError("ยังไม่ได้เลือกไฟล์วีดีโอ");
            return;
        }

        var tools = FfmpegTool.Locate();
        if (tools == null)
        {
            ShowVideoError(FfmpegTool.MissingMessage);
            return;
        }

        // When the local switch is on but the local backend is not usable, the method stops here
        // instead of quietly falling back to the billed cloud path.
        if (VideoLocalAsrCheckBox.IsChecked == true && !UseLocalAsr())
        {
            ShowVideoError("ถอดเสียงในเครื่องยังไม่พร้อม — กด \"ดาวน์โหลดตัวช่วยถอดเสียง\" ในแท็บภาษา หรือปิดสวิตช์ \"ถอดเสียงในเครื่อง\" เพื่อใช้คลาวด์ (คิดเครดิต)");
            return;
        }

        // Reaching this check means the cloud path is in use, and that path requires a signed-in
        // session.
        if (!UseLocalAsr() && !_ctx.Host.Session.IsAuthenticated)
        {
            ShowVideoError("ถอดเสียงคลาวด์ต้องเข้าสู่ระบบก่อน — เข้าสู่ระบบ หรือเปิด \"ถอดเสียงในเครื่อง\" (ฟรี)");
            return;
        }

        if (_videoProject.Tracks.Count > 0)
        {
            // Awaiting the modal hands control back to the UI, so the busy flag and the project
            // are checked again once the user answers.
            bool replace = await ConfirmModalAsync(
                "ถอดเสียงใหม่",
                $"คลิปนี้มีซับอยู่แล้ว {_videoProject.Tracks.Count} ภาษา — ถอดเสียงใหม่จะแทนซับเดิมทุกภาษา\n"
                + "ถ้าถอดใหม่แล้วอยากได้ซับเดิมคืน กด ⌘Z (ย้อนกลับ)",
                "ถอดเสียงใหม่",
                true);
            if (!replace)
            {
                SetVideoProgress("ยกเลิกแล้ว — ซับเดิมยังอยู่");
                return;
            }
            // Another job may have started, or the project may have been cleared, while the dialog
            // was open.
            if (_videoBusy || _videoProject == null) return;
        }

        bool useLocal = UseLocalAsr();
        // This is the upper bound on cloud credits: one unit per started 45 seconds, never below
        // 1. For example, 100 s gives ceil(2.22) = 3, and a 0-second clip gives max(1, 0) = 1. The
        // same figure appears in the price dialog and in the 402 message.
        int sttUnits = Math.Max(1, (int)Math.Ceiling(_videoSource.DurationSec / 45.0));
        // Callers that have already shown the price pass priceConfirmed = true to skip this
        // dialog; the local path never shows it.
        if (!useLocal && !priceConfirmed)
        {
            var duration = TimeSpan.FromSeconds(_videoSource.DurationSec);
            bool start = await ConfirmModalAsync(
                "ค่าถอดเสียง",
                $"ถอดเสียงบนคลาวด์ (Soniox)\nคลิปยาว {(int)duration.TotalMinutes}:{duration.Seconds:00} นาที — ไม่เกิน {sttUnits} เครดิต\n"
                + "(1 เครดิต / 45 วินาทีที่มีเสียงพูด คิดตามจริงหลังถอดเสร็จ ช่วงเงียบไม่คิด)\n\nถอดในเครื่องฟรี: เปิดสวิตช์ “ถอดเสียงในเครื่อง” ในแท็บภาษา",
                "เริ่มถอดเสียง",
                false);
            if (!start)
            {
                SetVideoProgress("ยกเลิกแล้ว — ยังไม่ได้ถอดเสียง");
                return;
            }
            // This repeats the busy check because the price dialog awaited user input.
            if (_videoBusy)
            {
                SetVideoProgress("กำลังทำงานอยู่ — รอให้เสร็จก่อน หรือกดหยุด");
                return;
            }
        }

        // Resetting the count means a failed or local run never reports credits left over from an
        // earlier cloud run.
        _videoSttCredits = 0;
        ShowVideoError(null);
        SetVideoBusy(true);
        ShowStageBusy("กำลังเตรียมไฟล์เสียง…", 0);
        // The token is read once, so cancelling _videoCts reaches the extraction, the
        // transcription and every API call, and each of them ends in the
        // OperationCanceledException handler.
        var ct = _videoCts.Token;
        // The GUID "N" format gives a unique hyphen-free temp name, and the finally block deletes
        // the file on every exit path.
        string wav = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"tgt-video-{Guid.NewGuid():N}.wav");
        try
        {
            SetVideoProgress("กำลังดึงเสียงออกจากวีดีโอ…");
            VideoProgressBar.Value = 0;
            // Extraction fills the first 20% of both progress displays: a fraction p of 0.5 sets
            // the bar to 10 and the shell to 0.1. Progress<T> runs this callback on the
            // synchronization context captured when it is constructed.
            var extractProgress = new Progress<double>(p =>
            {
                VideoProgressBar.Value = p * 20;
                ShowStageBusy("กำลังดึงเสียงออกจากวีดีโอ…", p * 20);
                // The shell-wide progress is updated only while this view is on screen.
                if (IsOnScreen) _ctx.Shell.SetProgress(p * 0.2);
            });
            await FfmpegTool.RunWithProgressAsync(
                tools,
                FfmpegArgsBuilder.ExtractAudioArgs(_videoPath, wav, null, null),
                _videoSource.DurationSec,
                extractProgress,
                ct);

            // The local branch returns from inside try, so the finally cleanup still runs; an
            // empty transcript stops before any track is replaced.
            if (useLocal)
            {
                var localSegments = await TranscribeLocallyAsync(wav, ct, null);
                if (localSegments.Count == 0)
                {
                    ShowVideoError("ถอดเสียงแล้วไม่พบคำพูดในคลิปนี้");
                    return;
                }
                // Passing true for the local flag keeps the credit note tied to the branch that
                // actually ran, even if the switch changes during the run.
                await BuildTracksFromSegmentsAsync(localSegments, false, ct, true);
                await MaybeRenderSamLayerAsync();
                return;
            }

            ShowStageBusy("กำลังถอดเสียงบนคลาวด์…", null);
            SetVideoProgress("กำลังอัปโหลดเสียงเพื่อถอดข้อความ…");
            ThaiTranslatorApiClient api = _ctx.Host.ApiClient;
            // The cloud sequence must go in this order: create a session, upload the WAV, poll
            // until the job finishes, then download the segments.
            var session = await api.CreateMeetingSessionAsync(
                "แปลวีดีโอ: " + _videoProject.Name, "uploaded_audio", SelectedVideoSpokenLang(), "th", ct);
            Log("cloud stt session=" + session.Id);
            // The duration is sent in milliseconds: 12.3456 s rounds to 12346.
            await api.UploadMeetingAudioAsync(
                session.Id,
                wav,
                "audio/wav",
                System.IO.Path.GetFileNameWithoutExtension(_videoPath) + ".wav",
                (long)Math.Round(_videoSource.DurationSec * 1000),
                "uploaded_audio",
                ct);
            var detail = await PollWhisperJobAsync(session.Id, ct);
            // The credit figure is stored before BuildTracksFromSegmentsAsync runs, because that
            // method builds its status note from this field.
            _videoSttCredits = detail.CreditsCharged;
            Log($"cloud stt done credits={detail.CreditsCharged} mock={detail.TranscriptionIsMock}");
            if (detail.TranscriptionIsMock)
                SetVideoProgress("⚠ หลังบ้านยังตั้งเป็นตัวถอดเสียงจำลอง (dev-mock) — ข้อความที่ได้ไม่ใช่เสียงจริง");

            SetVideoProgress("กำลังจัดท่อนซับ…");
            // The session id is URL-escaped before it is placed in the download path.
            byte[] raw = await api.FetchRawBytesAsync(
                "meeting-sessions/" + Uri.EscapeDataString(session.Id) + "/segments/download", ct);
            // The raw response bytes are decoded as UTF-8 before parsing.
            var cloudSegments = MeetingSegmentsParser.Parse(Encoding.UTF8.GetString(raw));
            if (cloudSegments.Count == 0)
            {
                ShowVideoError("ถอดเสียงแล้วไม่พบคำพูดในคลิปนี้");
                return;
            }
            await BuildTracksFromSegmentsAsync(cloudSegments, detail.TranscriptionIsMock, ct, false);
            // Only the cloud branch reaches this line, so the shown balance is refreshed after a
            // potentially charged run.
            _ctx.Shell.RefreshCreditsAsync();
            await MaybeRenderSamLayerAsync();
        }
        catch (OperationCanceledException)
        {
            SetVideoProgress("ยกเลิกแล้ว — ยังไม่ได้ถอดเสียง");
        }
        catch (ApiException ex) when (ex.StatusCode == 402)
        {
            ShowVideoError($"เครดิตไม่พอสำหรับถอดเสียงคลาวด์ (ต้องมีอย่างน้อย {sttUnits} เครดิต) — เติมเครดิต หรือเปิด \"ถอดเสียงในเครื่อง\" (ฟรี)");
        }
        catch (Exception ex)
        {
            ShowVideoError("ถอดเสียง/แปลไม่สำเร็จ: " + ex.Message);
        }
        finally
        {
            // Cleanup order: remove the temp audio, drop the stage overlay, then clear the busy
            // state that re-enables the controls.
            TryDelete(wav);
            HideStageBusy();
            SetVideoBusy(false);
        }
    }

    /// <summary>Replaces the project's tracks with a source track (plus a Thai track when the
    /// transcript carries Thai text) and starts background translations for the extra languages.</summary>
    private async Task BuildTracksFromSegmentsAsync(
        IReadOnlyList<MeetingSegment> segments, bool isMock, CancellationToken ct, bool? useLocal = null)
    {
        // A null flag falls back to the current switch state, for callers that do not know which
        // backend ran.
        bool local = useLocal ?? UseLocalAsr();
        if (_videoProject == null) return;

        if (_trackTranslations.Count > 0)
            Log($"re-transcribe: cancelling {_trackTranslations.Count} background translation(s) of the old tracks");
        // Background translations of the old tracks are cancelled before those tracks are
        // replaced, so they cannot write into a track list that is about to be discarded.
        CancelTrackTranslations();

        bool hadTracks = _videoProject.Tracks.Count > 0;
        // An undo snapshot is pushed only when there were tracks to lose, which matches the ⌘Z
        // promise in the replace dialog.
        if (hadTracks) PushVideoUndo();

        if (isMock)
            SetVideoProgress("⚠ หลังบ้านยังตั้งเป็นตัวถอดเสียงจำลอง (dev-mock) — ข้อความที่ได้ไม่ใช่เสียงจริง");
        SetVideoProgress("กำลังจัดท่อนซับ…");

        var style = BuildVideoStyle();
        // Cues are split so that no cue is longer than 48 characters.
        var options = new CueBuildOptions { MaxChars = 48 };
        string spoken = SelectedVideoSpokenLang();
        // With "auto", the language is detected from all segment text joined together, defaulting
        // to "en" when detection returns null. The combo box is updated so the detected code shows
        // as the selection.
        if (spoken == "auto")
        {
            spoken = Mac.Services.Document.DocTexts.DetectLang(string.Join(" ", segments.Select(s => s.OriginalText))) ?? "en";
            SelectTag(VideoSourceLangComboBox, spoken);
        }

        var tracks = new List<SubtitleTrack>();
        // The source-language track is always burned in.
        var sourceTrack = MeetingSegmentsParser.ToSourceTrack(segments, spoken, VideoLangName(spoken), false, options);
        sourceTrack.Burn = true;
        tracks.Add(sourceTrack);

        // A Thai track is added only when the spoken language is not Thai and at least one segment
        // carries Thai text. Each source cue gets the Thai text of the segments overlapping its
        // span, and the track burns only if Thai is checked.
        if (spoken != "th" && segments.Any(s => !string.IsNullOrWhiteSpace(s.ThaiText)))
        {
            var thaiLines = sourceTrack.Cues.Select(c => ThaiTextForSpan(segments, c.StartSec, c.EndSec)).ToList();
            var thaiTrack = SubtitleCueBuilder.BuildTranslatedTrack(sourceTrack, thaiLines, "th", "ไทย");
            thaiTrack.Burn = VideoLangChecked("th");
            tracks.Add(thaiTrack);
        }

        // Item1 is the language code. Codes equal to the spoken language or already present, such
        // as the "th" track just built, are dropped so no language gets two tracks.
        var extraLangs = SelectedVideoExtraLangs(local)
            .Where(x => x.Item1 != spoken && tracks.All(t => t.LanguageCode != x.Item1))
            .ToList();
        List<(SubtitleTrack, List<string>, LocalPatchStartRequest)> pending;
        if (extraLangs.Count > 0)
            pending = await PrepareBackgroundTranslationsAsync(sourceTrack, extraLangs, tracks);
        else
            pending = new List<(SubtitleTrack, List<string>, LocalPatchStartRequest)>();

        // The project is changed only after every step that can await has finished, so an
        // exception above leaves the old tracks in place.
        _videoProject.Style = style;
        _videoProject.Tracks = tracks;
        _videoProject.SpokenLanguage = spoken;
        _videoProject.UpdatedAt = DateTimeOffset.Now;
        PopulateVideoEditTracks(!hadTracks);
        RefreshVideoCueGrid(-1, false);
        QueueLivePreview();
        // Translations start only after the new tracks are assigned and shown, so their results
        // land in the current track list.
        StartPendingTranslations(sourceTrack, pending);

        // A cloud run charged 0 credits gets its own wording, separate from the local (free) case.
        string creditNote = local
            ? " • ถอดเสียงในเครื่อง ไม่คิดเครดิต"
            : _videoSttCredits <= 0
                ? " • ถอดเสียงคลาวด์ 0 เครดิต (บัญชียกเว้น/ไม่พบเสียงพูด)"
                : $" • ถอดเสียงคลาวด์คิด {_videoSttCredits} เครดิต (ตามจริง)";
        SetVideoProgress($"เสร็จแล้ว — {sourceTrack.Cues.Count} ท่อน • {tracks.Count(t => t.Burn)} ภาษาที่จะขึ้นจอ{creditNote} • กด \"ส่งออกวีดีโอ\" ได้เลย");
    }

    /// <summary>Joins the Thai text of every segment overlapping the given time span.</summary>
    private static string ThaiTextForSpan(IReadOnlyList<MeetingSegment> segments, double startSec, double endSec)
    {
        // The overlap test is strict on both ends, so touching spans do not match. For a cue of
        // 1.0–3.0, segments 0.5–1.5 "ก" and 2.5–5.0 "ข" give "ก ข", while a segment of 3.0–4.0 is
        // excluded.
        return string.Join(" ", segments
            .Where(s => s.EndSec > startSec && s.StartSec < endSec && !string.IsNullOrWhiteSpace(s.ThaiText))
            .Select(s => s.ThaiText.Trim()));
    }

    /// <summary>Looks up the local ASR install: the first ready large model (or the selected one),
    /// its bytes on disk (including a partial download), and whether whisper.cpp was found.</summary>
    private (bool Ready, LocalAsrModel Model, long OnDisk, bool LocalReady) InspectAsrInstall()
    {
        // The first ready model among the two large entries wins, in catalog order; if neither is
        // ready, the user's selected model is reported.
        var model = LocalAsrModels.Catalog
            .Where(m => m.Id is "large-v3-turbo" or "large-v3")
            .FirstOrDefault(m => LocalAsrModels.IsReady(m)) ?? SelectedLocalAsrModel();
        long onDisk = 0;
        try
        {
            string path = LocalAsrModels.PathFor(model);
            // A finished file takes priority; otherwise the size of a ".part" file shows how much
            // of a partial download exists.
            if (File.Exists(path))
                onDisk = new FileInfo(path).Length;
            else if (File.Exists(path + ".part"))
                onDisk = new FileInfo(path + ".part").Length;
        }
        catch (IOException)
        {
        }
        // LocalReady only reflects whether whisper.cpp was located, independent of the model's
        // state.
        return (LocalAsrModels.IsReady(model), model, onDisk, MediaTools.LocateWhisper() != null);
    }

    private static string FormatSize(long bytes)
    {
        // Decimal units are used: 734,003,200 bytes shows as "734 MB" and 1,624,000,000 as "1.6
        // GB".
        if (bytes < 1_000_000_000L)
            return $"{bytes / 1e6:0} MB";
        return $"{bytes / 1e9:0.#} GB";
    }

    /// <summary>The ASR readiness chip's click. If the model or the whisper.cpp tool is missing, it turns
    /// on the local-ASR toggle and runs the download; otherwise it shows the install details.</summary>
    private async void VideoAsrChipButton_Click(object sender, RoutedEventArgs e)
    {
        if (_videoBusy)
        {
            SetVideoProgress("กำลังทำงานอยู่ — รอให้เสร็จก่อน หรือกดหยุด");
            return;
        }

        var (ready, _, _, localReady) = InspectAsrInstall();
        // A missing model or a missing whisper.cpp turns the local switch on and starts the
        // download; the chip is refreshed once the download has been awaited.
        if (!ready || !localReady)
        {
            VideoLocalAsrCheckBox.IsChecked = true;
            await DownloadLocalAsrAsync();
            RefreshAsrChip();
            return;
        }

        // With everything installed, the click only shows the install report.
        VerifyAsrInstall();
        RefreshAsrChip();
    }

    /// <summary>Read-only report of what's on disk, shown as a hint.</summary>
    private void VerifyAsrInstall()
    {
        var (ready, model, onDisk, localReady) = InspectAsrInstall();
        var paths = MediaTools.LocateWhisper();
        var lines = new List<string>
        {
            $"โมเดล: {model.Label} ({model.Id})",
            $"ที่เก็บ: {LocalAsrModels.PathFor(model)}",
            onDisk > 0
                ? $"ไฟล์บนเครื่อง: {FormatSize(onDisk)} / ต้องการ ~{model.ApproxSizeThai}"
                : "ไฟล์บนเครื่อง: ยังไม่มี",
            localReady
                ? $"ตัวถอดเสียง (whisper.cpp): พบแล้ว — {paths.Exe}"
                : "ตัวถอดเสียง (whisper.cpp): ยังไม่พบ",
            LocalAsrModels.IsReady(LocalAsrModels.VadModel)
                ? "ตัวตรวจจับช่วงที่มีเสียงพูด (VAD): พร้อม"
                : "ตัวตรวจจับช่วงที่มีเสียงพูด (VAD): ยังไม่ได้โหลด",
            string.Empty,
            ready && localReady
                ? "พร้อมใช้งานแบบออฟไลน์ — ถอดเสียงไม่คิดเครดิต"
                : ready
                    ? "โมเดลครบแล้ว แต่ยังไม่พบตัวถอดเสียง\n" + AsrMissingMessage
                    : "ยังใช้ไม่ได้ — เปิดสวิตช์ “ถอดเสียงในเครื่อง” ในแผงตั้งค่า แล้วกด “ดาวน์โหลดตัวช่วยถอดเสียง”"
        };
        _ctx.Shell.ShowHint("ตรวจสอบตัวช่วยถอดเสียง", string.Join("\n", lines));
    }

    /// <summary>Refreshes the readiness chip's text, colour and tooltip, and the transcribe button's
    /// enabled state and tooltip.</summary>
    private void RefreshAsrChip()
    {
        // When the chip's text control is null, nothing is updated.
        if (VideoAsrChipText == null) return;
        var (ready, model, _, localReady) = InspectAsrInstall();
        bool usable = ready && localReady;
        VideoAsrChipText.Text = usable ? "ถอดเสียงออฟไลน์: พร้อม" : "ถอดเสียงออฟไลน์: ยังไม่พร้อม";
        VideoAsrChipDot.Fill = Brush.Parse(usable ? "#34D399" : "#8A9AB0");
        ToolTip.SetTip(VideoAsrChipButton, usable
            ? $"โมเดล {model.Id} และตัวถอดเสียงครบแล้ว — ถอดเสียงในเครื่องไม่คิดเครดิต{Environment.NewLine}กดเพื่อดูรายละเอียด"
            : $"ยังไม่ได้ติดตั้ง (โมเดล ~{model.ApproxSizeThai}) — กดเพื่อตรวจสอบและดูวิธีติดตั้ง");

        // The transcribe button must never look startable while the forced local backend is unavailable.
        bool forced = VideoLocalAsrCheckBox.IsChecked == true;
        bool effectiveLocal = UseLocalAsr();
        // The button is enabled only when idle with a loaded clip, and when the local switch is on
        // the local backend must also be usable.
        VideoTranscribeButton.IsEnabled = !_videoBusy && _videoSource != null && (!forced || effectiveLocal);
        ToolTip.SetTip(VideoTranscribeButton, forced && !effectiveLocal
            ? "ยังไม่ได้ติดตั้งตัวถอดเสียงในเครื่อง — กดชิป \"ถอดเสียงออฟไลน์\" บนแถบเครื่องมือเพื่อดาวน์โหลด (หรือปิดสวิตช์ \"ถอดเสียงในเครื่อง\" เพื่อใช้คลาวด์ แบบคิดเครดิต)"
            : "ถอดเสียงในคลิปแล้วแปลเป็นซับทุกภาษาที่เลือก");
        RefreshVideoLicenseChip();
    }


    // --------------------------------------------------------------------------------------------
    // Original-audio gain regions and fade points.
    // --------------------------------------------------------------------------------------------

    /// <summary>The project's editable original-audio gain regions (seeded via
    /// <see cref="AudioRegionEditor.Ensure"/>). Without a project it returns an empty list.</summary>
    private List<AudioRegion> OriginalAudioRegions()
    {
        // Without a loaded source, the regions are seeded against a duration of 0.
        return _videoProject != null
            ? AudioRegionEditor.Ensure(_videoProject.OriginalAudio, _videoSource?.DurationSec ?? 0)
            : new List<AudioRegion>();
    }

    /// <summary>The project's original-audio fade points (an empty list without a project).</summary>
    private List<AudioFadePoint> FadePoints()
    {
        // Without a project, a fresh unattached list is returned, so anything added to it is not
        // kept.
        return _videoProject?.OriginalAudioFade ?? new List<AudioFadePoint>();
    }
}
