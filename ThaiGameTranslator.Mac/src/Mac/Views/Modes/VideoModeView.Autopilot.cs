/*
 * Self-test routines that drive the video mode view through its own handlers and shell commands,
 * then report the outcome as a PASS/FAIL string or a result tuple. Each routine first puts the
 * view into a known state, for example by muting the player, backing up the user preset file,
 * swapping the SelfTestAnswer callback or clearing language chips. It then triggers what a user
 * would and reads back shared view state such as _player, _videoProject, _videoUndo, _videoCts and
 * _videoBusy. Most of them undo their setup in finally blocks. They touch Avalonia controls, so
 * they must run on the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VideoModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    /// <summary>
    /// Plays for about 1.3 s (40 polls × 33 ms) and counts the polls where TryUpdateFrame reports a
    /// new frame. It passes only with at least 2 frames, a position past 0.3 s and a nonzero sum
    /// over the middle pixel row, so an all-black or empty frame fails.
    /// </summary>
    internal async Task<string> AutopilotPlaybackAsync()
    {
        if (_player == null || !_playerReady)
            return "FAIL player not ready";
        var previousTag = VideoMuteButton.Tag;
        // Only the button's Tag is put back in finally; the player itself stays muted afterwards.
        VideoMuteButton.Tag = "muted";
        _player.Muted = true;
        try
        {
            StartPlayback();
            int frames = 0;
            for (int i = 0; i < 40; i++)
            {
                await Task.Delay(33);
                if (_player.TryUpdateFrame())
                    frames++;
            }
            double position = _player.CurrentSeconds;
            long midRowSum = 0;
            var size = _player.Frame?.PixelSize;
            var frame = _player.Frame;
            if (frame != null)
            {
                using var buffer = frame.Lock();
                // Reads at most 4096 bytes of the row at half the frame height. For example, with
                // RowBytes of 7680 only the first 4096 bytes are summed.
                var row = new byte[Math.Min(buffer.RowBytes, 4096)];
                Marshal.Copy(buffer.Address + buffer.RowBytes * (buffer.Size.Height / 2), row, 0, row.Length);
                foreach (byte value in row)
                    midRowSum += value;
            }
            StopPlayback(false);
            return (frames >= 2 && position > 0.3 && midRowSum > 0 ? "PASS " : "FAIL ")
                + $"frames={frames} position={position:0.00}s frame={size} mid_row_sum={midRowSum}";
        }
        finally
        {
            VideoMuteButton.Tag = previousTag;
        }
    }
    /// <summary>
    /// Saves a preset named name through the Save handler and checks that the name is in the JSON
    /// file and that one card was added. It then deletes the preset with a synthetic right-button
    /// release on that card and checks that the file, _userPresets and the card count are back to
    /// where they started.
    /// </summary>
    internal async Task<string> AutopilotPresetUiCheckAsync(string name)
    {
        string path = UserPresetPath;
        // A null backup means there was no file before the test, so finally deletes whatever file
        // the test created.
        byte[]? backup = File.Exists(path) ? File.ReadAllBytes(path) : null;
        try
        {
            int cardsBefore = VideoPresetGallery.Children.Count;
            VideoPresetNameBox.Text = name;
            VideoSavePresetButton_Click(this, new RoutedEventArgs());
            bool savedInJson = File.Exists(path)
                               && File.ReadAllText(path).Contains(name, StringComparison.Ordinal);
            int cardsAfterSave = VideoPresetGallery.Children.Count;
            string status = TestStatus;
            var card = VideoPresetGallery.Children.OfType<Button>()
                .First(new PresetNameScope { view = this, name = name }.ButtonIsNamedPreset);
            Visual root = TopLevel.GetTopLevel(this) ?? (Visual)this;
            var pointer = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
            // The release is raised directly on the card at (4,4) with a fresh mouse pointer id,
            // so no real input is involved.
            card.RaiseEvent(new PointerReleasedEventArgs(card, pointer, root, new Point(4, 4), 0,
                new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.RightButtonReleased),
                KeyModifiers.None, MouseButton.Right));
            // Gives the delete path time to finish before the card count is read.
            await Task.Delay(100);
            int cardsAfterDelete = VideoPresetGallery.Children.Count;
            bool deleted = (!File.Exists(path)
                            || !File.ReadAllText(path).Contains(name, StringComparison.Ordinal))
                           && _userPresets.All(p => p.Name != name);
            bool ok = (savedInJson && cardsAfterSave == cardsBefore + 1) & deleted
                      && cardsAfterDelete == cardsBefore;
            return $"{(ok ? "PASS" : "FAIL")} cards {cardsBefore}→{cardsAfterSave}→{cardsAfterDelete} "
                + $"saved_in_json={savedInJson} status=\"{status}\" deleted={deleted}";
        }
        finally
        {
            if (backup == null)
            {
                try
                {
                    File.Delete(path);
                }
                catch (IOException)
                {
                }
            }
            else
            {
                File.WriteAllBytes(path, backup);
            }
            // Drops the in-memory list, which still reflects the test, and marks it unloaded
            // before the gallery is redrawn.
            _userPresetsLoaded = false;
            _userPresets.Clear();
            RenderPresetGallery();
        }
    }
    /// <summary>
    /// Runs transcribe-and-translate with a callback that records that a question was asked and
    /// answers yes. The previous callback is restored even if the run throws. MultiPresent is true
    /// only when the track list equals the earlier snapshot element by element, in order.
    /// </summary>
    private async Task<(bool Asked, bool MultiPresent, bool Busy, string Status)>
        AutopilotExtraTracksAsync()
    {
        var before = _videoProject?.Tracks.ToList() ?? new();
        bool asked = false;
        var previous = SelfTestAnswer;
        SelfTestAnswer = _ =>
        {
            asked = true;
            return true;
        };
        try
        {
            await VideoTranscribeAndTranslateAsync();
        }
        finally
        {
            SelfTestAnswer = previous;
        }
        bool multiPresent = _videoProject != null
                            && before.SequenceEqual(_videoProject.Tracks);
        return (asked, multiPresent, _videoBusy, TestStatus);
    }
    /// <summary>
    /// Clears every target-language chip, builds tracks from one segment (0.2–1.8 s, text newText)
    /// and undoes once. Present means that none of the earlier tracks survived the rebuild. Removed
    /// means that all earlier tracks came back with the same count. Undo is the undo depth before
    /// undoing.
    /// </summary>
    internal async Task<(bool Present, bool Removed, int Undo)> AutopilotRestoreAsync(
        string newText)
    {
        var before = _videoProject?.Tracks.ToList() ?? new();
        // The flag stays set only while the chips are changed in code and is cleared in finally
        // even on failure.
        _syncingLangChips = true;
        try
        {
            foreach (var chip in VideoTargetLangPanel.Children.OfType<CheckBox>())
                chip.IsChecked = false;
        }
        finally
        {
            _syncingLangChips = false;
        }
        // If an extra language is still reported after clearing, the check stops early and -1 in
        // Undo marks that case.
        if (SelectedVideoExtraLangs(true).Count > 0)
            return (false, false, -1);
        await BuildTracksFromSegmentsAsync([new MeetingSegment(0, 0.2, 1.8, newText, null)],
            isMock: false, ct: CancellationToken.None);
        bool present = _videoProject != null
                       && !before.Any(t => _videoProject.Tracks.Contains(t));
        int undoDepth = _videoUndo.Count;
        VideoUndoButton_Click(this, new RoutedEventArgs());
        bool restored = _videoProject != null
                        && before.All(t => _videoProject.Tracks.Contains(t))
                        && _videoProject.Tracks.Count == before.Count;
        return (present, restored, undoDepth);
    }
    /// <summary>
    /// With the view busy, the start/stop toggle must leave the job token uncancelled, while the
    /// palette stop must route to "video.stop" and cancel it. A stop issued after busy is cleared
    /// must leave the new token uncancelled and the view idle.
    /// </summary>
    internal async Task<(bool Stopped, string Detail)> AutopilotStopActionsAsync(MainWindow window)
    {
        bool hasBoth = _ctx.Shell.Commands.Any(c => c.Item1 == "video.stop");
        SetVideoBusy(true);
        // Keeps the token current after marking busy, so its state can be read after each command.
        var jobs = _videoCts!;
        _ = await _ctx.Shell.RunCommandAsync("video.toggle-start-stop");
        bool trayCancelled = jobs.IsCancellationRequested;
        bool wouldStop = window.StartStopWouldStop();
        string paletteRoute = await window.StopActiveModeAsync("palette");
        bool paletteCancelled = jobs.IsCancellationRequested;
        SetVideoBusy(false);
        // Toggling busy on and off captures a fresh token for the idle-stop check below.
        SetVideoBusy(true);
        var videoCts = _videoCts!;
        SetVideoBusy(false);
        _ = await _ctx.Shell.RunCommandAsync("video.stop");
        bool realCancel = !videoCts.IsCancellationRequested && !_videoBusy;
        bool ok = (hasBoth && !trayCancelled && paletteRoute == "video.stop")
                  & paletteCancelled & realCancel;
        return (ok, $"video.stop registered={hasBoth}; ⌃⇧T/tray toggle cancelled_job="
                               + $"{trayCancelled} (Windows: left alone); "
                               + $"palette หยุด route={paletteRoute} cancelled_job={paletteCancelled}; "
                               + $"tray label while busy="
                               + $"{(wouldStop ? "\"Stop translation\" (shell request: the video toggle does not stop)" : "\"Start translation\"")}");
    }
    internal async Task<string> AutopilotProbeNoticeAsync(string clip)
    {
        // Remembers the current model so it can be selected again after the load.
        var hidden = VideoLocalAsrModelComboBox.SelectedItem;
        var probe = System.Linq.Enumerable.OfType<ComboBoxItem>(
            VideoLocalAsrModelComboBox.Items).FirstOrDefault(
            it => it.Tag is LocalAsrModel m && !LocalAsrModels.IsReady(m));
        // Returns SKIP when every listed model is ready, since there is then no missing model to
        // select.
        if (probe == null)
            return "SKIP every model is on disk (the probe would run)";
        VideoLocalAsrModelComboBox.SelectedItem = probe;
        SelectTag(VideoSourceLangComboBox, "th");
        string before = SelectedVideoSpokenLang();
        await SelectVideoFileAsync(clip, false);
        string after = SelectedVideoSpokenLang();
        VideoLocalAsrModelComboBox.SelectedItem = hidden;
        // Passes only when the spoken language was "th" before loading and "auto" after loading
        // the clip with a missing model selected.
        return (before == "th" && after == "auto" ? "PASS " : "FAIL ")
               + $"before_load={before} after_load={after} probe_model="
               + $"{(probe.Tag as LocalAsrModel)?.Id}(not on disk)";
    }
}
