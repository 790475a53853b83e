/*
 * Records voice takes for subtitle cues on macOS and attaches each finished WAV to its cue.
 * Recording first passes a microphone permission check that can prompt once and then offer the
 * system settings page. Starting a take keeps the recorder, the target cue and a new-cue flag in
 * shared fields, and the stop step reads and clears those same fields. A new-cue take first
 * inserts a short empty cue at the playhead and removes it again if the recorder cannot start.
 * After a successful stop the cue gets the file path and may be sent for transcription.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>Video ▸ Edit panel — voice recording for cues: microphone permission, start/stop of a take and attaching the recorded WAV to its cue.</summary>
public sealed partial class VideoModeView
{
    // ---- voice recording ----

    private async Task<bool> EnsureMicrophoneForRecordingAsync()
    {
        // When the test hook is set, its answer replaces the real system permission state.
        MacPermissionState state = MicrophoneStateForTest?.Invoke() ?? MacPermissions.MicrophoneState();
        if (state == MacPermissionState.Granted) return true;

        // Only the never-asked state shows the system prompt; a denied or other non-granted state
        // goes straight to the error and the offer to open settings.
        if (state == MacPermissionState.NotDetermined)
        {
            Log("record: microphone never asked — showing the macOS prompt");
            var request = RequestMicrophoneForTest;
            bool granted = request != null
                ? await request()
                : await MacPermissions.RequestMicrophoneAsync(default);
            Log($"record: microphone prompt answered granted={granted}");
            if (granted) return true;
        }

        ShowVideoError("ยังไม่ได้รับสิทธิ์ไมโครโฟน — เปิด System Settings ▸ Privacy & Security ▸ Microphone แล้วเปิดสวิตช์ของ CyvoVik");
        // Even when the user opens settings this returns false, so the user must press record
        // again after allowing access.
        if (await ConfirmModalAsync(
                "อัดเสียงต้องใช้ไมโครโฟน",
                "macOS ยังไม่อนุญาตให้ CyvoVik ใช้ไมโครโฟน จึงอัดเสียงพากย์ไม่ได้\nกด “เปิด System Settings” แล้วเปิดสวิตช์ของ CyvoVik ในหัวข้อ Microphone จากนั้นกดอัดเสียงอีกครั้ง",
                "เปิด System Settings",
                false))
        {
            // The settings call is fire-and-forget; its result is not awaited or checked.
            var openSettings = OpenMicrophoneSettingsForTest;
            if (openSettings != null) openSettings();
            else _ = MacPermissions.OpenSettingsAsync("microphone", default);
        }
        return false;
    }

    /// <summary>
    /// Returns true when recording is blocked, so callers stop early.
    /// </summary>
    private bool RefuseRecordingWhileBusy()
    {
        if (!_videoBusy) return false;
        SetVideoProgress("กำลังทำงานอยู่ — รอให้เสร็จก่อนแล้วค่อยอัดเสียง");
        return true;
    }

    private void StartNewCueRecording()
    {
        if (_videoProject == null || _videoSource == null) { ShowVideoError("เลือกวีดีโอก่อน"); return; }

        // Uses the selected track, otherwise the first track, and only creates a track when the
        // project has none.
        var track = SelectedEditTrack() ?? EnsureSpokenTrack();
        if (track == null) { ShowVideoError("สร้างแทร็กซับไม่สำเร็จ"); return; }

        // The undo snapshot is taken before the cue is inserted.
        PushVideoUndo();
        // Keeps the start at least 0.2 s before the end, e.g. a 10 s video with the playhead at 12
        // gives start 9.8 and end min(10, 11.8) = 10; a negative playhead gives 0.
        double start = Math.Clamp(AudioPlayheadSec, 0, Math.Max(0, _videoSource.DurationSec - 0.2));
        var cue = new SubtitleCue
        {
            StartSec = start,
            EndSec = Math.Min(_videoSource.DurationSec, start + 2),
            Text = string.Empty
        };
        int index = SubtitleEditor.InsertInOrder(track.Cues, cue);
        _videoProject.UpdatedAt = DateTimeOffset.Now;
        RefreshVideoCueGrid(index, false);

        // If the recorder fails to start, the freshly inserted cue is taken out again and the grid
        // loses its selection.
        if (!StartVoiceRecording(cue, true))
        {
            track.Cues.Remove(cue);
            RefreshVideoCueGrid(-1, false);
            return;
        }
        SetVideoProgress("กำลังอัดท่อนใหม่ที่ " + SrtSubtitleWriter.Timecode(start) +
            " — พูดได้เลย กดซ้ำเพื่อหยุด (หยุดแล้วจะถอดข้อความจากเสียงให้)");
    }

    private SubtitleTrack? EnsureSpokenTrack()
    {
        if (_videoProject == null) return null;
        if (_videoProject.Tracks.Count > 0) return _videoProject.Tracks[0];

        string? spoken = SelectedVideoSpokenLang();
        // A null or "auto" spoken language falls back to "th".
        string lang = spoken != null && spoken != "auto" ? spoken : "th";
        var track = new SubtitleTrack
        {
            LanguageCode = lang,
            DisplayName = VideoLangName(lang),
            IsSource = true,
            Burn = true
        };
        _videoProject.Tracks.Add(track);
        PopulateVideoEditTracks(true);
        return track;
    }

    private bool StartVoiceRecording(SubtitleCue cue, bool forNewCue)
    {
        // The name uses the cue start in whole milliseconds plus the wall-clock time, e.g.
        // StartSec 12.3456 at 14:30:05 gives rec-12346-143005.wav.
        string wavPath = Path.Combine(VoiceDir(_videoProject?.Name ?? "project"),
            $"rec-{(int)Math.Round(cue.StartSec * 1000)}-{DateTime.Now:HHmmss}.wav");
        var recorder = new MacAudioRecorder();
        string? error = recorder.Start(wavPath);
        // A non-null string from Start means failure; the recorder is disposed and the shared
        // fields stay untouched.
        if (error != null)
        {
            recorder.Dispose();
            ShowVideoError("เริ่มอัดเสียงไม่ได้ — " + error);
            return false;
        }
        _voiceRecorder = recorder;
        _voiceRecordingCue = cue;
        _voiceRecordNewCue = forNewCue;
        _voiceRecordWatch = Stopwatch.StartNew();
        SetRecordButtonsRecording(true);
        Log("record start " + wavPath);
        return true;
    }

    private void SetRecordButtonsRecording(bool recording)
    {
        VideoCueRecordButton.Content = recording ? "■ หยุดอัด" : "🎙 อัดเสียง";
        VideoRecordNewCueButton.Content = recording ? "■ หยุดอัด" : "🎙 อัดเป็นท่อนใหม่";
        SyncRecordButtonsEnabled();
    }

    private void SyncRecordButtonsEnabled()
    {
        // While a take is running the buttons stay enabled even when busy, so the same button can
        // stop it.
        bool enabled = !_videoBusy || _voiceRecorder != null;
        VideoCueRecordButton.IsEnabled = enabled;
        VideoRecordNewCueButton.IsEnabled = enabled;
    }

    private void StopVoiceRecording()
    {
        // The fields are cleared and the buttons reset before stopping, so a throwing Stop cannot
        // leave a stale recorder behind.
        var recorder = _voiceRecorder;
        var cue = _voiceRecordingCue;
        bool newCue = _voiceRecordNewCue;
        _voiceRecorder = null;
        _voiceRecordingCue = null;
        _voiceRecordNewCue = false;
        SetRecordButtonsRecording(false);
        // With no active recorder the call only resets the buttons.
        if (recorder == null) return;

        string? wavPath = null;
        try
        {
            wavPath = recorder.Stop();
        }
        catch (Exception ex)
        {
            Log("stop record failed: " + ex.Message);
        }
        finally
        {
            recorder.Dispose();
        }

        // A failed Stop leaves the path null and lands here with an error.
        if (cue == null || string.IsNullOrWhiteSpace(wavPath) || !File.Exists(wavPath))
        {
            ShowVideoError("ไม่ได้ไฟล์เสียงจากการอัด");
            return;
        }

        cue.VoiceAudioPath = wavPath;
        cue.VoiceSource = "rec";
        RefreshVideoCueGrid(_videoSelectedCue, false);
        SetVideoProgress("อัดเสียงท่อน " + SrtSubtitleWriter.Timecode(cue.StartSec) + " เรียบร้อย");
        // New-cue takes are always transcribed; takes on an existing cue only when the checkbox is
        // ticked, and the task is not awaited.
        if (newCue || VideoRecordSttCheckBox.IsChecked == true)
            _ = TranscribeRecordedVoiceAsync(wavPath, newCue, cue);
    }

    /// <summary>
    /// Trims each text, drops empty or null ones and joins with spaces, e.g. " hi ", null, "there"
    /// gives "hi there".
    /// </summary>
    private static string JoinSegments(IEnumerable<MeetingSegment> segments)
    {
        return string.Join(" ", segments
            .Select(s => (s.OriginalText ?? string.Empty).Trim())
            .Where(t => t.Length > 0)).Trim();
    }
}
