using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>Self-test seams the video support launches drive; each goes through the view's own handlers.</summary>
public sealed partial class VideoModeView
{
    /// <summary>A clip and an output picked while a job runs: the load and the export are both refused.</summary>
    internal async Task<(bool? Pass, string Detail)> TestBusyAfterPickerAsync(string pickedClip, string pickedOutput)
    {
        var project = _videoProject;
        SetVideoBusy(true);
        var refusalsBefore = BusyRefusals;
        await SelectVideoFileAsync(pickedClip, false);
        var produced = await ExportVideoAsync(pickedOutput, SubtitleDelivery.Burn, false);
        var refusals = BusyRefusals - refusalsBefore;
        var stillBusy = _videoBusy;
        SetVideoBusy(false);
        var kept = ReferenceEquals(project, _videoProject);
        return (refusals == 2 && kept && produced.Count == 0 && !File.Exists(pickedOutput) && stillBusy,
            $"refusals={refusals} project_kept={kept} exported={produced.Count} output_written={File.Exists(pickedOutput)} job_still_running={stillBusy}");
    }

    /// <summary>A billed translation that lands after an undo snapshot survives the undo.</summary>
    internal (bool? Pass, string Detail) TestUndoKeepsBilledTranslation()
    {
        var track = SelectedEditTrack();
        if (track is null || track.Cues.Count == 0) return (null, "no cue to translate");
        var source = track.Cues[0].Text;
        const string translated = "คำแปลที่คิดเครดิตแล้ว";
        PushVideoUndo();
        SubtitleEditor.SetText(track.Cues[0], translated);
        NoteBilledTranslation(track, SubtitleEditor.JoinManualLines(source), translated);
        VideoUndoButton_Click(this, new RoutedEventArgs());
        var after = track.Cues[0].Text;
        _billedTranslations[track].Remove(SubtitleEditor.JoinManualLines(source));
        SubtitleEditor.SetText(track.Cues[0], source);
        return (after == translated, $"billed \"{translated}\" after the snapshot → after ⌘Z \"{after}\" status=\"{TestStatus}\"");
    }

    /// <summary>A translated batch during an inline cue edit waits, and the list refreshes once the edit closes.</summary>
    internal (bool? Pass, string Detail) TestTranslationRefreshWaitsForEdit()
    {
        var track = SelectedEditTrack();
        if (track is null || track.Cues.Count == 0) return (null, "no cue to edit");
        RefreshCueList(track);
        if (VideoCueListPanel.Children.OfType<Border>().FirstOrDefault()?.Child is not StackPanel stack) return (null, "no cue card");
        BeginInlineCueEdit(stack, stack.Children.OfType<TextBlock>().ElementAt(1), track.Cues[0], 0);
        var box = _inlineEditBox;
        var before = DeferredTranslationRefreshes;
        OnTrackTranslationProgress(track);
        var deferred = box is not null && DeferredTranslationRefreshes == before + 1 && _translationRefreshDeferred
            && ReferenceEquals(box, _inlineEditBox);
        box?.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        var flushed = _inlineEditBox is null && !_translationRefreshDeferred;
        return (deferred && flushed, $"editor open={box is not null} refresh deferred={deferred} edit closed → refreshed={flushed}");
    }

    /// <summary>Recording asks for the microphone once when macOS never asked, else points at System Settings.</summary>
    internal async Task<(bool? Pass, string Detail)> TestRecordingMicPermissionAsync()
    {
        int prompts = 0, settings = 0;
        var answers = new List<string>();
        RequestMicrophoneForTest = () => { prompts++; return Task.FromResult(false); };
        OpenMicrophoneSettingsForTest = () => settings++;
        try
        {
            foreach (var state in new[] { MacPermissionState.Granted, MacPermissionState.NotDetermined, MacPermissionState.Denied })
            {
                MicrophoneStateForTest = () => state;
                answers.Add($"{state}={await EnsureMicrophoneForRecordingAsync()}");
            }
        }
        finally
        {
            MicrophoneStateForTest = null;
            RequestMicrophoneForTest = null;
            OpenMicrophoneSettingsForTest = null;
            ShowVideoError(null);
        }
        var seen = string.Join(" ", answers);
        return (seen == "Granted=True NotDetermined=False Denied=False" && prompts == 1 && settings == 2,
            $"{seen} prompts={prompts} settings_opened={settings}");
    }

    /// <summary>The cue cards of a track: how many there are and how many carry Thai word breaks.</summary>
    internal (int cards, int wordBreaks, bool cueTextUntouched, string first) TestCueListThaiBreaks(SubtitleTrack track)
    {
        var texts = track.Cues.Select(c => c.Text).ToList();
        RefreshCueList(track);
        var bodies = VideoCueListPanel.Children.OfType<Border>()
            .Select(b => (b.Child as StackPanel)?.Children.OfType<TextBlock>().ElementAtOrDefault(1)?.Text ?? string.Empty).ToList();
        return (bodies.Count, bodies.Count(t => t.Contains('\u200B')), track.Cues.Select(c => c.Text).SequenceEqual(texts),
            bodies.FirstOrDefault() ?? string.Empty);
    }

    /// <summary>Re-transcribing a clip that has tracks asks first; a "no" keeps them.</summary>
    internal async Task<(bool asked, bool kept, bool busy, string status)> TestRetranscribeDeclinedAsync()
    {
        var before = _videoProject?.Tracks.ToList() ?? [];
        var prompt = new RetranscribePromptScope();
        var previous = SelfTestAnswer;
        SelfTestAnswer = prompt.Answer;
        try { await VideoTranscribeAndTranslateAsync(); }
        finally { SelfTestAnswer = previous; }
        return (prompt.asked, _videoProject is not null && before.SequenceEqual(_videoProject.Tracks), _videoBusy, TestStatus);
    }

    internal Task TestWaitTranslationsAsync(TimeSpan timeout) =>
        new TranslationWaitScope { timeout = timeout, view = this }.WaitAsync();

    internal void TestReapplyMaskEngine() => ApplyMaskEngineLabels();

    /// <summary>Every text that names the foreground engine: the layer switch, mask status, render button, layer-row tip,
    /// the switch's tip, the note a background pick gets without a mask, and the timeline layer name.</summary>
    internal (string Label, string Layer, string Status, string Button, string RowTip, string Note, string Background, string Row) TestMaskEngineTexts()
    {
        var rowTip = ToolTip.GetTip(((Grid)BuildForegroundLayerRow(10, 20, 200)).Children.OfType<Canvas>().First()
            .Children.OfType<Border>().First()) as string;
        var index = VideoBgModeComboBox.SelectedIndex;
        VideoBgModeComboBox.SelectedIndex = 1;
        var background = TestStatus;
        VideoBgModeComboBox.SelectedIndex = index;
        return (MaskEngineLabel, VideoLayerSamCheckBox.Content as string ?? string.Empty, VideoMaskStatus.Text ?? string.Empty,
            VideoRenderMaskButton.Content as string ?? string.Empty, rowTip ?? string.Empty,
            ToolTip.GetTip(VideoLayerSamCheckBox) as string ?? string.Empty, background, LayerName(LayerKind.Foreground, null));
    }
}
