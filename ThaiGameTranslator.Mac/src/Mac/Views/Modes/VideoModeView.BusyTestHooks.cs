/*
 * Self-test hooks that put the video view into its busy state and report how its controls and
 * actions react, returned as tuples of flags and counts. Each hook sets busy through SetVideoBusy,
 * or arms a timeline drag, then calls the same handlers the UI uses. Refusal and loss counters are
 * read as before/after differences, so earlier activity does not skew a result. Every hook that
 * sets busy clears it before returning.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using System.Threading.Channels;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services.Video;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VideoModeView
{
    internal (bool AutoWhileBusy, bool ManualWhileBusy, bool ManualPlayback, bool ManualUsable) TestAsrLockedWhileBusy()
    {
        // The user's checkbox value is saved here and put back at the end, so the hook leaves the
        // setting as it found it.
        var saved = VideoLocalAsrCheckBox.IsChecked == true;
        SetVideoBusy(true);
        var disabled = !VideoLocalAsrCheckBox.IsEnabled;
        var modelDisabled = !VideoLocalAsrModelComboBox.IsEnabled;
        VideoLocalAsrCheckBox.IsChecked = false;
        // A click on the chip while busy should leave the box unchecked; a true result in the
        // third flag means the click got through.
        VideoAsrChipButton_Click(this, new Avalonia.Interactivity.RoutedEventArgs());
        var changedWhileBusy = VideoLocalAsrCheckBox.IsChecked == true;
        SetVideoBusy(false);
        var usableAgain = VideoLocalAsrCheckBox.IsEnabled && VideoLocalAsrModelComboBox.IsEnabled;
        VideoLocalAsrCheckBox.IsChecked = saved;
        return (disabled, modelDisabled, changedWhileBusy, usableAgain);
    }
    internal async Task<(int Refusals, bool Asked, bool BusyAfterSecondCancel)> TestTtsRefusedWhileBusyAsync(SubtitleTrack track)
    {
        var asked = false;
        var previousAnswer = SelfTestAnswer;
        SelfTestAnswer = title =>
        {
            asked = true;
            return false;
        };
        SetVideoBusy(true);
        // Holding the current token source lets the later check confirm that the running job was
        // neither replaced nor cancelled.
        var jobCts = _videoCts;
        var refusalsBefore = BusyRefusals;
        try
        {
            await GenerateVoiceForTrackAsync(track);
        }
        finally
        {
            // The previous answer is restored even when generation throws, so later prompts are
            // not silently declined.
            SelfTestAnswer = previousAnswer;
        }
        var busyAfterSecondCancel = ReferenceEquals(jobCts, _videoCts) && _videoBusy;
        SetVideoBusy(false);
        return (BusyRefusals - refusalsBefore, asked, busyAfterSecondCancel);
    }
    internal async Task<(int Refusals, bool Busy)> TestTtsJobStartedUnderConfirmAsync(SubtitleTrack track)
    {
        var previousAnswer = SelfTestAnswer;
        CancellationTokenSource? jobCts = null;
        SelfTestAnswer = title =>
        {
            // Only this dialog title starts a job, which makes the view become busy between asking
            // and acting on the answer.
            if (title == "เจนเสียงพากย์จากซับ")
            {
                // a job starts IN the dialog, while the question is up
                SetVideoBusy(true);
                jobCts = _videoCts;
                return true;
            }
            return false;
        };
        var refusalsBefore = BusyRefusals;
        try
        {
            await GenerateVoiceForTrackAsync(track);
        }
        finally
        {
            SelfTestAnswer = previousAnswer;
        }
        // jobCts stays null when that dialog never appears, and the result is then false.
        var busy = jobCts != null && ReferenceEquals(jobCts, _videoCts) && _videoBusy;
        SetVideoBusy(false);
        return (BusyRefusals - refusalsBefore, busy);
    }

    /// <summary>A translation refresh during a timeline drag is deferred until the drag ends.</summary>
    internal (bool Deferred, bool DragEnded, bool RefreshRan, int CaptureLosses) TestTimelineDragDefersRefresh(SubtitleTrack track)
    {
        var refreshesBefore = DeferredTranslationRefreshes;
        ArmTimelineDragForTest(true);
        OnTrackTranslationProgress(track);
        // Both the counter step and the pending flag must hold, so a refresh that ran at once does
        // not count as deferred.
        var deferred = DeferredTranslationRefreshes == refreshesBefore + 1 && _translationRefreshDeferred;
        var lossesBefore = DragCaptureLosses;
        LoseTimelineCaptureForTest();
        var dragState = TimelineDragStateForTest;
        // The second flag is true only when both drag-state values were cleared by the capture
        // loss.
        return (deferred, !dragState.Item1 && !dragState.Item2, !_translationRefreshDeferred,
            DragCaptureLosses - lossesBefore);
    }
}
