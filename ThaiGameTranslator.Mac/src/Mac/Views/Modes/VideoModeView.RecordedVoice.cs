/*
 * Provides the rounded button templates used by the video mode view, turns a recorded voice clip
 * into subtitle text for one cue, and polls a backend transcription job.
 * TranscribeRecordedVoiceAsync first measures the clip's length. It then either stops early (busy,
 * no local transcriber, or no speech) or runs local transcription and writes the text and timing
 * into the cue. It relies on state shared with the rest of the view: the project, the source
 * video, the recording stopwatch, the busy flag and its cancellation source. PollWhisperJobAsync
 * loops on the API client until the session finishes, fails or the time limit passes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services.Video;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VideoModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    /// <summary>กรอบปุ่มมุมมน 6 ขอบ 1 — padding/พื้น/สีขอบตามปุ่ม เนื้อหาอยู่กลาง.</summary>
    private static readonly FuncControlTemplate ButtonChromeTemplate = new((_, scope) =>
    {
        // The padding, background and border brush are template-bound, so each button styles this
        // chrome by setting its own properties.
        var bd = new Border
        {
            Name = "Bd",
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            [!Border.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
            [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
            [!Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
            Child = new ContentPresenter
            {
                [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // Registering the border as "Bd" makes it findable by name within the template's name
        // scope.
        scope.Register("Bd", bd);
        return bd;
    });

    /// <summary>กรอบปุ่มมุมมน 6 ขอบใส ไม่มี padding — พื้นตามปุ่ม เนื้อหาอยู่กลาง.</summary>
    private static readonly FuncControlTemplate CompactClearEdgeTemplate = new((_, scope) =>
    {
        // The border brush is fixed here, not bound, and padding is not forwarded, so content sits
        // flush. The one-pixel thickness keeps the outer size in line with ButtonChromeTemplate.
        var bd = new Border
        {
            Name = "Bd",
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu),
            [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
            Child = new ContentPresenter
            {
                [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        scope.Register("Bd", bd);
        return bd;
    });

    /// <summary>กรอบปุ่มมุมมน 6 ขอบใส — padding/พื้นตามปุ่ม เนื้อหากลางแนวตั้งเท่านั้น.</summary>
    private static readonly FuncControlTemplate ClearEdgeTemplate = new((_, scope) =>
    {
        // This matches CompactClearEdgeTemplate, except that padding is bound and horizontal
        // alignment is left at the presenter's default instead of centred.
        var bd = new Border
        {
            Name = "Bd",
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu),
            [!Border.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
            [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
            Child = new ContentPresenter
            {
                [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        scope.Register("Bd", bd);
        return bd;
    });

    /// <summary>ถอดข้อความจากไฟล์เสียงที่อัด (ตัวถอดเสียงในเครื่อง) แล้วผูกข้อความ/ช่วงเวลากับท่อนที่เลือก.
    /// ถ้ามีงานอื่นทำอยู่หรือไม่ได้ยินคำพูด เสียงพากย์ยังผูกไว้ ผู้ใช้พิมพ์ข้อความเองได้.</summary>
    private async Task TranscribeRecordedVoiceAsync(string wavPath, bool newCue, SubtitleCue cue)
    {
        // Without a project there is nothing to edit, so the method returns quietly and the
        // recording stays as bound earlier.
        if (_videoProject == null) return;
        // Prefer the real file length from an ffmpeg probe; a failed probe is only logged and
        // falls through to the stopwatch.
        var voiceDur = 0.0;
        var tools = FfmpegTool.Locate();
        if (tools != null)
        {
            try
            {
                voiceDur = (await FfmpegTool.ProbeAsync(tools, wavPath, default)).DurationSec;
            }
            catch (Exception ex) { Log("probe recording failed: " + ex.Message); }
        }
        // If both sources give nothing, voiceDur stays 0 and every later timing stretch is
        // skipped.
        if (voiceDur <= 0) voiceDur = _voiceRecordWatch?.Elapsed.TotalSeconds ?? 0;
        // Clearing the stopwatch stops a later call from reusing this recording's elapsed time.
        _voiceRecordWatch = null;
        // When another job holds the busy flag, transcription is skipped, but a newly created cue
        // is still resized to the recording.
        if (_videoBusy)
        {
            // เสียงที่อัดถูกผูกไว้แล้ว → ปรับช่วงท่อนใหม่ตามความยาวเสียงแล้วโชว์ในตาราง
            if (newCue && voiceDur > 0)
                SubtitleEditor.SetTiming(cue, cue.StartSec, Math.Min(_videoSource?.DurationSec ?? double.MaxValue, cue.StartSec + voiceDur));
            RefreshVideoCueGrid(_videoSelectedCue);
            Log("record: transcription skipped — another job is running");
            SetVideoProgress("อัดเสียงเรียบร้อย (เสียงพากย์ผูกไว้แล้ว) — ยังไม่ได้ถอดข้อความเพราะมีงานอื่นกำลังทำอยู่ · พิมพ์ข้อความเองได้ (ดับเบิลคลิกท่อน)");
            return;
        }
        // Both the whisper tool and the selected local model must be ready, otherwise the cue is
        // left unchanged.
        if (MediaTools.LocateWhisper() == null || !LocalAsrModels.IsReady(SelectedLocalAsrModel()))
        {
            ShowVideoError("ถอดข้อความจากเสียงที่อัดต้องใช้ตัวถอดเสียงในเครื่อง — กด \"ดาวน์โหลดตัวช่วยถอดเสียง\" ในแท็บภาษาก่อน (เสียงพากย์ผูกไว้แล้ว)");
            return;
        }
        // The busy flag is set before awaiting so overlapping calls take the busy branch. The
        // finally block clears it on success, cancel and error alike.
        SetVideoBusy(true);
        var segs = new List<MeetingSegment>();
        try
        {
            segs = await TranscribeLocallyAsync(wavPath, _videoCts!.Token);
            // A second pass with automatic language detection runs only when the first produced no
            // text and the language was not already "auto". There are never more than two passes.
            if (JoinSegments(segs).Length == 0 && SelectedVideoSpokenLang() != "auto")
            {
                SetVideoProgress("ถอดข้อความรอบแรกไม่ได้คำ — ลองซ้ำแบบตรวจภาษาอัตโนมัติ…");
                segs = await TranscribeLocallyAsync(wavPath, _videoCts.Token, "auto");
            }
        }
        catch (OperationCanceledException)
        {
            SetVideoProgress("ยกเลิกการถอดข้อความแล้ว");
            return;
        }
        catch (Exception ex)
        {
            ShowVideoError("ถอดข้อความจากเสียงที่อัดไม่สำเร็จ: " + ex.Message);
            return;
        }
        finally { HideStageBusy(); SetVideoBusy(false); }
        // The text is joined again from whichever pass's segments were kept.
        var text = JoinSegments(segs);
        if (text.Length == 0)
        {
            // เสียงที่อัดถูกผูกไว้แล้วตอนอัด (SetVoiceTrack/SetTiming) → อย่าทิ้งไฟล์/range — ปรับ range ตามเสียงที่อัดจริง
            // แล้วแสดงท่อน/ไฟล์ให้เห็น เพื่อให้ผู้ใช้พิมพ์ข้อความเองได้ (หนีไม่ไปสร้างท่อนใหม่ตอนกดพิมพ์).
            if (newCue && voiceDur > 0)
            {
                SubtitleEditor.SetTiming(cue, cue.StartSec,
                    Math.Min(_videoSource?.DurationSec ?? double.MaxValue, cue.StartSec + voiceDur));
                // The project timestamp is updated only when timing actually changed on this path.
                _videoProject.UpdatedAt = DateTimeOffset.Now;
                RefreshVideoCueGrid(_videoSelectedCue);
                SetVideoProgress($"สร้างท่อนใหม่ {SrtSubtitleWriter.Timecode(cue.StartSec)} → {SrtSubtitleWriter.Timecode(cue.EndSec)} จากเสียงที่อัดแล้ว แต่ถอดข้อความไม่ได้ยินคำพูด"
                    + " — ดับเบิลคลิกท่อนเพื่อพิมพ์ข้อความเอง (เสียงพากย์ผูกไว้แล้ว)");
                return;
            }
            SetVideoProgress("ถอดข้อความแล้วไม่พบคำพูดในเสียงที่อัด — ข้อความของท่อนไม่ถูกแก้ (เสียงพากย์ยังอยู่)");
            return;
        }
        // The undo snapshot is taken before Apply, so undo returns the cue to its previous text
        // and timing.
        PushVideoUndo();
        // The segments, measured voice length and optional source length are handed to Apply,
        // which writes the cue's text and range.
        RecordedVoiceTranscript.Apply(cue, segs, voiceDur, _videoSource?.DurationSec);
        _videoProject.UpdatedAt = DateTimeOffset.Now;
        RefreshVideoCueGrid(_videoSelectedCue);
        // A preview refresh is queued so the new text appears without a manual reload.
        QueueLivePreview();
        SetVideoProgress($"ถอดข้อความจากเสียงที่อัดแล้ว — {SrtSubtitleWriter.Timecode(cue.StartSec)} → {SrtSubtitleWriter.Timecode(cue.EndSec)} • “{text}”");
    }

    /// <summary>ถามสถานะงานถอดเสียงบนหลังบ้านทุก 5 วินาทีจน completed; failed/cancelled → InvalidOperationException,
    /// เกิน 30 นาที → TimeoutException.</summary>
    private async Task<MeetingSessionDetailResponse> PollWhisperJobAsync(string sessionId, CancellationToken ct)
    {
        // The 30-minute limit is fixed once, in UTC, before the first request.
        var deadline = DateTime.UtcNow.AddMinutes(30);
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            var s = await _ctx.Host.ApiClient.GetMeetingSessionAsync(sessionId, ct);
            switch (s.Status)
            {
                // Only these three statuses end the loop early; any other value keeps polling.
                case "completed": return s;
                case "failed" or "cancelled":
                    throw new InvalidOperationException(s.Error?.Message ?? "หลังบ้านถอดเสียงไม่สำเร็จ");
            }
            // สถานะอื่น (เข้าคิว/กำลังทำ) → แสดงสถานะแล้วโพลต่อ.
            SetVideoProgress("กำลังถอดเสียง… (" + s.Status + ")");
            // The bar is raised to at least 20 but never lowered, so higher progress set elsewhere
            // survives.
            if (VideoProgressBar.Value < 20) VideoProgressBar.Value = 20;
            // The wait uses the same token, so cancelling interrupts the five-second delay instead
            // of waiting it out.
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
        }
        // This point is reached only after the deadline passes without a final status.
        throw new TimeoutException("ถอดเสียงนานเกิน 30 นาที — ลองอีกครั้งหรือแบ่งคลิปให้สั้นลง");
    }
}
