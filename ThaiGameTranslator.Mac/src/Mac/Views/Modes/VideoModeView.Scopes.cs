/*
 * Small sealed holder classes inside VideoModeView carry the state that single event handlers and
 * callbacks need, such as the view, a cue, a track or a control, so each handler can call back
 * into the view. Cue cards, the inline editor, layer labels, preset cards and color pickers send
 * pointer, key and click events through these holders into view methods such as
 * RefreshVideoCueGrid, CommitInlineCueEdit and BeginLayerDrag. Other holders serve background and
 * batch work: polling license status, waiting for translations to drain, mapping burn tracks to
 * output paths and scaling per-job progress into one overall bar. Some holders reach the view only
 * through a chain, for example BurnProgressScope to BurnJobsScope to BurnScope.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services.Video;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VideoModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    private sealed partial class wx
    {
        /// <summary>
        /// Toggles a fade point on release. A point within 9 units of the pointer on both axes is
        /// removed; otherwise a new point is added at the pointer's time and level. Either way
        /// UpdatedAt is stamped, playback volume is reapplied and the cue grid is redrawn with the
        /// selected cue kept.
        /// </summary>
        internal void OnFadeRailReleased(object? sender, PointerReleasedEventArgs e) {
            e.Handled = true;
            if (hvi._videoProject == null) return;
            var pos = e.GetPosition(hit);
            // The same shifted y feeds both the hit test and the new point's volume, so a click
            // and a stored point are compared in one vertical frame.
            double y = pos.Y + 20 - 3;
            // Time is X divided by px, clamped at zero, so a release left of the origin lands at 0
            // seconds.
            double c = Math.Max(0, pos.X / px);
            double d = hvk(y);
            var list = hvi._videoProject.OriginalAudioFade;
            // The first match wins. On X a point sits at Sec * px, so with px 50 a point at 2 s is
            // at X 100 and is hit by any release between 91 and 109.
            var hit2 = list.FirstOrDefault(q => Math.Abs(q.Sec * px - pos.X) <= 9
                                                && Math.Abs(hvj(q.Volume) - y) <= 9);
            if (hit2 != null) {
                list.Remove(hit2);
                hvi.SetVideoProgress($"ลบจุดเส้นเสียงที่ {SrtSubtitleWriter.Timecode(hit2.Sec)} แล้ว — เหลือ {list.Count} จุด");
            }
            else {
                // Volume is stored as a fraction; the status line multiplies it by 100, so 0.75
                // reads 75%.
                list.Add(new AudioFadePoint { Sec = c, Volume = d });
                hvi.SetVideoProgress(
                    $"จุดเส้นเสียง {SrtSubtitleWriter.Timecode(c)} = {d * 100:0}% (รวม {list.Count} จุด)");
            }
            hvi._videoProject.UpdatedAt = DateTimeOffset.Now;
            // Falls back to AudioPlayheadSec when there is no player, so the level at the playhead
            // follows the edited envelope right away.
            hvi.ApplyPlaybackVolume(hvi._player?.CurrentSeconds ?? hvi.AudioPlayheadSec);
            hvi.RefreshVideoCueGrid(hvi._videoSelectedCue);
        }
    }

    /// <summary>
    /// Shared by every card in one cue list render; it holds the view and the card to scroll into
    /// view.
    /// </summary>
    private sealed class CueListScope
    {
        public VideoModeView view;
        public Control selectedCard;

        internal void BringSelectedCardIntoView() => selectedCard.BringIntoView();
    }

    /// <summary>
    /// Per-card state: the border, its text stack and body block, the cue and its list position,
    /// plus the shared list scope.
    /// </summary>
    private sealed class CueCardScope
    {
        public Border card;
        public StackPanel stack;
        public TextBlock body;
        public SubtitleCue cue;
        public int index;
        public CueListScope list;

        /// <summary>
        /// A double left click starts inline editing; single presses are left to the release
        /// handler.
        /// </summary>
        internal void OnCardPressed(object? sender, PointerPressedEventArgs e) {
            if (!e.GetCurrentPoint(card).Properties.IsLeftButtonPressed) return;
            if (e.ClickCount == 2) {
                e.Handled = true;   // don't let the release also open the preview player
                // This flag tells OnCardReleased to skip the next release instead of selecting and
                // previewing the card.
                list.view._inlineEditPending = true;
                list.view.BeginInlineCueEdit(stack, body, cue, index);
            }
        }

        internal void OnCardReleased(object? sender, PointerReleasedEventArgs e) {
            // Clears the flag set by a double click, so the release that follows it does nothing
            // else.
            if (list.view._inlineEditPending) { list.view._inlineEditPending = false; return; }
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            // Cmd or Ctrl toggles the card in the multi-selection; a plain click selects it, moves
            // the scrub slider and queues a live preview.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Meta)
                || e.KeyModifiers.HasFlag(KeyModifiers.Control))
                list.view.ToggleMultiSelect(index);
            else {
                list.view.RefreshVideoCueGrid(index);
                // The slider goes 0.15 s past the cue start, capped at Maximum; a cue starting at
                // 12.0 s puts it at 12.15.
                if (list.view.VideoScrubBar.IsVisible)
                    list.view.VideoScrubSlider.Value =
                        Math.Min(list.view.VideoScrubSlider.Maximum,
                                 cue.StartSec + 0.15);
                list.view.QueueLivePreview();
            }
        }
    }

    /// <summary>
    /// State for one inline edit session. Every exit path sets closed, and the save button and
    /// focus loss check it first, so they do nothing once another path has closed the editor.
    /// </summary>
    private sealed class InlineEditScope
    {
        public TextBox box;
        public TextBlock counter;
        public bool closed;
        public VideoModeView view;
        public SubtitleCue cue;
        public int index;

        internal void UpdateCounter() {
            // Counts non-blank lines after turning CRLF into LF, so "a", a blank line, then "b"
            // counts 2. The shown count is at least 1, and a warning is added above 4.
            int lines = (box.Text ?? string.Empty).Replace("\r\n", "\n").Split('\n')
                .Count(l => l.Trim().Length > 0);
            counter.Text = $"บรรทัด {Math.Max(1, lines)}/4"
                         + (lines > 4 ? " — เกินเพดาน บรรทัดเกินจะถูกยุบเข้าบรรทัดที่ 4" : "")
                         + " · Enter = ขึ้นบรรทัดใหม่ · กดปุ่ม บันทึก หรือ ⌘Enter · Esc = ยกเลิก";
        }

        internal void OnTextChanged(object? sender, TextChangedEventArgs e) => UpdateCounter();

        internal void OnSaveClick(object? sender, RoutedEventArgs e) {
            if (closed) return; closed = true; view.CommitInlineCueEdit(cue, index, box.Text ?? string.Empty);
        }

        internal void OnKeyDown(object? sender, KeyEventArgs e) {
            // Cancelling rebuilds the cue list for the selected edit track, which drops the box,
            // then runs FlushDeferredTranslationRefresh.
            if (e.Key == Key.Escape) {   // Esc = close without saving
                e.Handled = true;
                closed = true;
                view.RefreshCueList(view.SelectedEditTrack());
                view.FlushDeferredTranslationRefresh();
            } else if (e.Key == Key.Return
                       && (e.KeyModifiers.HasFlag(KeyModifiers.Meta)
                           || e.KeyModifiers.HasFlag(KeyModifiers.Control))) {  // ⌘Enter / Ctrl+Enter = commit
                e.Handled = true;
                closed = true;
                view.CommitInlineCueEdit(cue, index, box.Text ?? string.Empty);
            }
        }

        /// <summary>
        /// Focus loss commits only while the owning window is active, so switching to another app
        /// leaves the edit open instead of saving it.
        /// </summary>
        internal void OnLostFocus(object? sender, RoutedEventArgs e) {
            if (closed) return;
            var owner = Avalonia.Controls.TopLevel.GetTopLevel(view) as Avalonia.Controls.Window;
            if (owner?.IsActive != true) return;
            closed = true; view.CommitInlineCueEdit(cue, index, box.Text ?? string.Empty);
        }

        internal void FocusBox() {
            // Puts the caret after the last character of the current text.
            box.Focus(); box.CaretIndex = box.Text?.Length ?? 0;
        }
    }

    private sealed class SplitButtonScope
    {
        public int parts;
        public InlineEditScope edit;

        /// <summary>
        /// Marks the editor closed first so a later focus loss does not also commit, then splits
        /// the cue into parts using the box's current text.
        /// </summary>
        internal void OnSplitClick(object? sender, RoutedEventArgs e) {
            edit.closed = true;
            edit.view.SplitInlineCue(edit.cue, edit.index, parts, edit.box.Text ?? string.Empty);
        }
    }

    private sealed class LangToggleScope
    {
        public SubtitleTrack track;
        public VideoModeView view;

        internal void OnToggleClick(object? sender, RoutedEventArgs e) => view.ToggleLangDisplay(track);
    }

    private sealed class LayerMoveScope
    {
        public SubtitleTrack theTrack;
        public VideoModeView view;

        /// <summary>
        /// Passes -1 for up and +1 for down to MoveSubtitleLayer.
        /// </summary>
        internal void MoveUp() => view.MoveSubtitleLayer(theTrack, -1);

        internal void MoveDown() => view.MoveSubtitleLayer(theTrack, +1);
    }

    private sealed class ActionClickScope
    {
        public Action act;

        /// <summary>
        /// Adapts a plain Action to a click handler signature.
        /// </summary>
        internal void OnClick(object? sender, RoutedEventArgs e) => act();
    }

    private sealed class LicensePollScope
    {
        public System.Threading.CancellationTokenSource poll;
        public VideoModeView view;

        /// <summary>
        /// Every 5 seconds refreshes license status, then reads VideoLicenseOwned on the UI thread
        /// and closes the modal with true once it is owned. Cancelling the token ends the loop
        /// during the delay; refresh failures are ignored and retried on the next round.
        /// </summary>
        internal async Task PollAsync()
        {
            while (!poll.IsCancellationRequested) {
                try { await Task.Delay(TimeSpan.FromSeconds(5), poll.Token); }
                catch { return; }
                try { await view._ctx.Host.License.RefreshStatusAsync("video_license_purchase", poll.Token); }
                catch { }
                if (await Dispatcher.UIThread.InvokeAsync<bool>(() => view.VideoLicenseOwned)) {
                    await Dispatcher.UIThread.InvokeAsync(() => view.CloseModal(true));
                    return;
                }
            }
        }
    }

    private sealed class ExportDrawerScope
    {
        public ComboBox quality;
        public VideoModeView view;

        internal void OnQualityChanged(object? sender, SelectionChangedEventArgs e) {
            // Mirrors the drawer's choice into the main quality combo box; index -1, meaning no
            // selection, is ignored.
            if (quality.SelectedIndex >= 0)
                view.VideoQualityComboBox.SelectedIndex = quality.SelectedIndex;
        }
    }

    private sealed class VoiceOptionsScope
    {
        public CheckBox duck;
        public ExportDrawerScope drawer;

        /// <summary>
        /// Unchecked and indeterminate both count as false.
        /// </summary>
        internal void OnDuckChanged(object? sender, RoutedEventArgs e) => drawer.view._videoVoiceDuckOriginal = duck.IsChecked == true;
    }

    private sealed class VoiceTrackScope
    {
        public SubtitleTrack t;
        public VoiceOptionsScope voice;

        /// <summary>
        /// The drawer closes before the voice work starts; the returned task is not awaited here.
        /// </summary>
        internal void Generate() { voice.drawer.view.CloseVideoDrawer(); voice.drawer.view.GenerateVoiceForTrackAsync(t); }

        internal void Clear() { voice.drawer.view.CloseVideoDrawer(); voice.drawer.view.ClearVoiceForTrack(t); }
    }

    private sealed class SrtTrackScope
    {
        public SubtitleTrack t;
        public ExportDrawerScope drawer;

        internal void Save() { drawer.view.CloseVideoDrawer(); drawer.view.SaveSingleTrackSrtAsync(t); }
    }

    private sealed class BurnScope
    {
        public string chosen;
        public List<SubtitleTrack> burn;
        public VideoModeView view;

        /// <summary>
        /// Pairs a track with an output path built from the chosen path, the track's language code
        /// and the number of tracks being burned.
        /// </summary>
        internal (SubtitleTrack t, string o) ToJob(SubtitleTrack t) =>
                       (t, FfmpegArgsBuilder.OutputPathForLanguage(chosen, t.LanguageCode, burn.Count));
    }

    private sealed class BurnJobsScope
    {
        public List<(SubtitleTrack t, string o)> jobs;
        public BurnScope export;
    }

    private sealed class BurnProgressScope
    {
        public int jobIndex;
        public string label;
        public BurnJobsScope batch;

        /// <summary>
        /// Maps one job's fraction p into an overall percent: with 3 jobs, job index 1 at p 0.5
        /// gives (1 + 0.5) / 3 * 100 = 50. The shell gets the same value divided by 100, and only
        /// while the view is on screen.
        /// </summary>
        internal void Report(double p) {
            batch.export.view.VideoProgressBar.Value = (jobIndex + p) / batch.jobs.Count * 100;
            batch.export.view.ShowStageBusy(label, batch.export.view.VideoProgressBar.Value);
            if (batch.export.view.IsOnScreen)
                batch.export.view._ctx.Shell.SetProgress(batch.export.view.VideoProgressBar.Value / 100);
        }
    }

    private sealed class LanguageMatchScope
    {
        public string code;

        internal bool Matches(SubtitleTrack t) => t.LanguageCode == code;
    }

    private sealed class BatchIdScope
    {
        public List<string> texts;
        public string sourceLang;
        public string hint;
        public int seq;

        /// <summary>
        /// Ignores i; each call returns the next id from seq, so ids follow call order as vid_N,
        /// vid_N+1 and so on.
        /// </summary>
        internal string NextId(int i) => $"vid_{seq++}";
    }

    private sealed class BatchRequestScope
    {
        public List<string> ids;
        public BatchIdScope batch;

        /// <summary>
        /// idx picks the text and k picks the id; the trimmed text is passed next to the raw text.
        /// </summary>
        internal TranslateBatchItemRequest ToRequest(int idx, int k) => new(ids[k], batch.texts[idx],
                    batch.sourceLang, null, batch.texts[idx].Trim(), "game_patch", null, true, null,
                    batch.hint, null);
    }

    private sealed class LayerDragScope
    {
        public Control label;
        public VideoModeView view;
        public VideoModeView.LayerKind kind;
        public SubtitleTrack track;

        internal void OnLabelPressed(object? sender, PointerPressedEventArgs e) {
            // Only a single left press starts a drag, and presses that begin inside a Button
            // within the label are left to that button.
            if (e.ClickCount != 1 || !e.GetCurrentPoint(label).Properties.IsLeftButtonPressed) return;
            if (e.Source is Visual src && FindAncestor<Button>(src) is not null)
                return;
            e.Handled = true;
            view.BeginLayerDrag(kind, track, e.Pointer);
        }
    }

    private sealed class RetranscribePromptScope
    {
        public bool asked;

        /// <summary>
        /// Returns false for every title and only records whether the prompt with the retranscribe
        /// title was shown.
        /// </summary>
        internal bool? Answer(string title) {
            if (title == "ถอดเสียงใหม่") asked = true;
            return false;
        }
    }

    private sealed class PresetNameScope
    {
        public VideoModeView view;
        public string name;

        /// <summary>
        /// Expects each button's Tag to hold a preset Id string.
        /// </summary>
        internal bool ButtonIsNamedPreset(Button b) => view._userPresets.Any(p => p.Name == name && (string)b.Tag! == p.Id);
        internal bool IsOtherName(SubtitlePreset p) => p.Name != name;
    }

    private sealed class TranslationWaitScope
    {
        public TimeSpan timeout;
        public VideoModeView view;

        /// <summary>
        /// Polls every 500 ms and returns as soon as no translations remain, or quietly once the
        /// timeout passes.
        /// </summary>
        internal async Task WaitAsync()
        {
            var until = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < until) {
                if (!await Dispatcher.UIThread.InvokeAsync<bool>(() => view._trackTranslations.Count > 0))
                    return;
                await Task.Delay(500);
            }
        }
    }

    private sealed class HexColorScope
    {
        public WrapPanel host;
        public TextBox hexBox;
        public Action<string> apply;
        public string current;

        internal async void OnPickClick(object? sender, RoutedEventArgs e) {
            // Text of 6 or more characters is used as the starting color; otherwise the current
            // color is used.
            var hex = hexBox.Text is { Length: >= 6 } ht ? ht : current;
            // The callback applies each color as it is picked. After the panel returns, the final
            // pick is applied again only if the box does not already show it, compared ignoring
            // case.
            var picked = await MacColorPanel.PickAsync(hex, hx => PickColor(host, hexBox, hx, apply));
            if (picked is not null && !string.Equals(hexBox.Text, picked, StringComparison.OrdinalIgnoreCase))
                PickColor(host, hexBox, picked, apply);
        }

        internal void OnApplyClick(object? sender, RoutedEventArgs e) => TryApplyHex(host, hexBox, apply);

        internal void OnHexKeyDown(object? sender, KeyEventArgs e) {
            // Return applies the typed hex; other keys pass through.
            if (e.Key == Key.Return) TryApplyHex(host, hexBox, apply);
        }
    }

    private sealed class SwatchScope
    {
        public string hex;
        public HexColorScope color;

        internal void Apply() => PickColor(color.host, color.hexBox, hex, color.apply);
    }

    private sealed class ClickScope
    {
        public Action click;

        internal void OnClick(object? sender, RoutedEventArgs e) => click();
    }

    private sealed class RunScope
    {
        public Action run;

        internal void OnClick(object? sender, RoutedEventArgs e) => run();
    }

    private sealed class PresetCardScope
    {
        public VideoModeView view;
        public SubtitlePreset p;

        internal void OnApplyClick(object? sender, RoutedEventArgs e) => view.ApplyPreset(p);

        /// <summary>
        /// A right click offers deletion. After confirmation, every preset with this Id is removed,
        /// the list is saved and the gallery is redrawn.
        /// </summary>
        internal async void OnCardReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (e.InitialPressMouseButton != MouseButton.Right) return;
            if (!await view.ConfirmModalAsync("พรีเซ็ตของฉัน", "ลบพรีเซ็ต “" + p.Name + "” ?", "ลบพรีเซ็ต", true))
                return;
            view._userPresets.RemoveAll(x => x.Id == p.Id);
            view.SaveUserPresets();
            view.RenderPresetGallery();
        }
    }

    private sealed class PresetNameMatchScope
    {
        public string name;

        /// <summary>
        /// Compares ignoring case, unlike IsOtherName in PresetNameScope, which compares exactly.
        /// </summary>
        internal bool Matches(SubtitlePreset p) => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase);
    }
}
