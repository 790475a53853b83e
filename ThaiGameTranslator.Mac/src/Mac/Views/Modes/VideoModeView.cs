using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Services.Video;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Video;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>
/// Thai Video Translate: pick a video → extract the soundtrack → transcribe the
/// narration → translate it into Thai subtitles.
/// </summary>
public sealed partial class VideoModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    private readonly CancellationTokenSource _lifetime = new();
    public IReadOnlyList<string> ModeTags { get; } = ["VideoTranslate"];
    private int _audioSelRegion = -1;
    /// <summary>Index of the cue being edited (−1 = none).</summary>
    private int _videoSelectedCue = -1;
    /// <summary>
    /// Cues checked for batch delete / reorder. Independent of the single selection
    /// above.
    /// </summary>
    private readonly SortedSet<int> _videoMultiSel = [];

    /// <summary>Text filter over the transcript list; empty shows everything.</summary>
    private string _videoCueFilter = string.Empty;

    /// <summary>
    /// Which pane of the bottom dock is shown —
    /// <c>timeline</c> · <c>error</c> · <c>queue</c>.
    /// </summary>
    private string _videoBottomTab = "timeline";

    /// <summary>Index of the timeline cue being dragged, or −1.</summary>
    private int _dragIndex = -1;

    private readonly Stack<List<CueSnapshot>> _videoUndo = new();
    private readonly Stack<List<CueSnapshot>> _videoRedo = new();

    /// <summary>
    /// How many rows of each log tab's buffer were already shown when that tab was
    /// last cleared, so CLEAR hides only what existed then while anything logged
    /// afterwards still shows. Keyed by tab.
    /// </summary>
    private readonly Dictionary<ShellPanelTab, int> _logClearedAt = [];

    private double _videoLeftWidth = 260;

    private double _videoRightWidth = 300;
    private double _videoBottomHeight = 200;
    private DateTime _licenseRefreshedAt = DateTime.MinValue;

    /// <summary>
    /// Whether the finished dub keeps the original voice under the Thai one. Default ON.
    /// Session-only.
    /// </summary>
    private bool _videoVoiceDuckOriginal = true;

    /// <summary>One background translation per subtitle track.</summary>
    private readonly Dictionary<SubtitleTrack, CancellationTokenSource> _trackTranslations = [];

    /// <summary>Tracks whose background translation was interrupted.</summary>
    private readonly HashSet<SubtitleTrack> _interruptedTranslations = [];

    /// <summary>
    /// Lines already translated this session, per track, keyed by the line's
    /// translation input, with the output and the sequence number it was billed at. Session-only.
    /// </summary>
    private readonly Dictionary<SubtitleTrack, Dictionary<string, (string Text, long Seq)>> _billedTranslations = [];

    /// <summary>The layer rows, one per layer of a track.</summary>
    private readonly List<(Control Row, LayerKind Kind, SubtitleTrack Track)> _layerRows = [];

    /// <summary>Per-bar waveform peaks.</summary>
    private double[] _videoPeaks = [];

    /// <summary>Whether the overlay needs redrawing.</summary>
    private bool _overlayDirty = true;

    /// <summary>Cached mask proxy bitmaps, keyed per mask and width.</summary>
    private readonly Dictionary<int, Bitmap> _maskProxyCache = [];

    /// <summary>Feather the proxy cache was built at; a change clears it.</summary>
    private double _maskProxyFeather = double.NaN;

    private int _cutoutFrameShown = -1;

    /// <summary>
    /// The play surface's last hide/reveal decision, or <c>"none"</c> when no playback
    /// page has loaded this session.
    /// </summary>
    internal string LastPlaySurfaceReveal { get; private set; } = "none";

    private PlatformGuide _platform = PlatformGuides[0];
    private VideoAspect _videoAspect = VideoAspect.Wide16x9;
    private string _videoTextColorHex = "#FFFFFF";
    private string _videoHighlightHex = "#FFD400";
    private string _videoBoxHex = "#FFD400";
    private SubtitleAnimation _videoGlobalAnimation = SubtitleAnimation.WordHighlight;
    private readonly List<SubtitlePreset> _userPresets = [];
    /// <summary>One live card per preset in the gallery.</summary>
    private readonly List<(SubtitlePreset Preset, SubtitleOverlayScene Scene, Border Card)> _galleryCards = [];

    /// <summary>Start time shared by the gallery animations.</summary>
    private readonly DateTime _galleryEpoch = DateTime.UtcNow;

    /// <summary>Parameterless constructor; no shell context is attached.</summary>
    public VideoModeView()
    {
        _ctx = null!;
        InitializeComponent(loadXaml: true);
    }

    /// <summary>
    /// Real construction: adopt the shell's <see cref="ShellContext"/>.
    /// </summary>
    public VideoModeView(ShellContext context)
    {
        _ctx = context;
        // Must run before any XAML parse in this assembly.
        MacIcuResolver.EnsureRegistered();

        InitializeComponent();
        EnsureVideoUi();
        _ctx.Shell.PanelChanged += OnPanelChanged;
        _ctx.ServiceRegistered += OnServiceRegistered;
        // The handler can be raised off the UI thread, so the work is posted to it. Setting the
        // time to MinValue forces the next license refresh to go through.
        _ctx.Host.Session.SessionChanged += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            _licenseRefreshedAt = DateTime.MinValue;
            RefreshVideoLicenseChip();
            // Refresh the limit on every auth change (sign-in, sign-out, switch).
            RefreshLicenseQuietlyAsync();
        });
        HookLicenseInfo();

        // Key handling for the editor, seen before child controls handle it.
        AddHandler(KeyDownEvent, OnVideoKeyDown, RoutingStrategies.Tunnel);

        _ctx.Shell.RegisterCommand("video.pick", "วีดีโอ: เลือกไฟล์",
            () => { VideoPickFileButton_Click(this, new RoutedEventArgs()); return Task.CompletedTask; });
        _ctx.Shell.RegisterCommand("video.export", "วีดีโอ: ส่งออกทั้งหมด…",
            () => { OpenExportDrawer(); return Task.CompletedTask; });
        _ctx.Shell.RegisterCommand("video.start", "ถอดเสียง + แปล",
            StartFromCommandAsync);
        _ctx.Shell.RegisterCommand("video.toggle-start-stop", "วีดีโอ: เริ่ม / หยุด",
            ToggleStartStopFromCommandAsync);
        _ctx.Shell.RegisterCommand("video.stop", "วีดีโอ: หยุด",
            StopFromCommandAsync);
    }

    /// <summary>The "หยุด" command goes through the same handler the Stop button uses.</summary>
    private Task StopFromCommandAsync()
    {
        // Ignored when idle, so the command cannot show a "canceling" status with no job behind
        // it.
        if (!_videoBusy)
        {
            return Task.CompletedTask;
        }
        Log("command video.stop → cancel the running job");
        VideoCancelButton_Click(this, new RoutedEventArgs());
        return Task.CompletedTask;
    }

    /// <summary>The mode is busy exactly while a job is running.</summary>
    public bool IsRunning(string modeTag) => _videoBusy;

    /// <summary>
    /// Begins the Video job through the same handler the Transcribe button uses.
    /// </summary>
    private async Task StartFromCommandAsync()
    {
        // Switch to this mode first so the job's status and errors show on screen.
        if (!IsOnScreen)
        {
            _ctx.Shell.SelectMode(ModeTag);
        }
        // A second start while busy only reports that a job is running.
        if (_videoBusy)
        {
            SetVideoProgress("กำลังทำงานอยู่ — รอให้เสร็จก่อน หรือกดหยุด");
            return;
        }

        Log("command video.start");
        // Watch the job itself, not just the busy flag: a start that refuses before
        // it busies would otherwise spin here forever.
        var job = VideoTranscribeAndTranslateAsync();
        // Poll until the job either completes or has set the busy flag, whichever comes first.
        // Returning at that point lets the command report "started" without waiting for the whole
        // transcription and translation to finish.
        while (!job.IsCompleted && !_videoBusy)
        {
            await Task.Delay(30);
        }

        // The job keeps running after this method returns, so a fault is logged from a
        // continuation instead of being awaited. OnlyOnFaulted keeps completed and canceled runs
        // quiet, and the default scheduler keeps the continuation off the UI thread.
        _ = job.ContinueWith(
            t => Log("command video.start job failed: " + t.Exception?.GetBaseException().Message),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    /// <summary>While a job runs the chord does nothing; otherwise it starts a job.</summary>
    private Task ToggleStartStopFromCommandAsync()
    {
        if (_videoBusy)
        {
            // The busy check comes before delegating so the chord never starts a second job.
            // StartFromCommandAsync would also refuse, but it would first switch modes.
            Log("command video.toggle-start-stop: a job is running — left alone (Windows StartButton_Click returns while _videoBusy)");
            SetVideoProgress("กำลังทำงานอยู่ — รอให้เสร็จก่อน หรือกดหยุด");
            return Task.CompletedTask;
        }
        return StartFromCommandAsync();
    }

    /// <summary>
    /// The window's storage provider — the native file picker and folder picker.
    /// </summary>
    private IStorageProvider StorageProvider => ((TopLevel)_ctx.Owner).StorageProvider;

    /// <inheritdoc />
    public void Dispose()
    {
        // Dispose may be called more than once and only the first call tears down. Every step
        // below assumes it runs a single time.
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        Log($"dispose: busy={_videoBusy} mask={_maskRendering} translations={_trackTranslations.Count} recording={_voiceRecorder is not null}");
        // Cancel the job, the mask render and the track translations before stopping timers and
        // players, so no in-flight work writes to controls that are being torn down.
        try { _videoCts?.Cancel(); }
        catch (ObjectDisposedException) { /* a racing teardown already disposed it */ }
        CancelMaskRender();
        CancelTrackTranslations();
        try { _lifetime.Cancel(); }
        catch (ObjectDisposedException) { }
        _playTimer?.Stop();
        _livePreviewTimer?.Stop();
        _galleryTimer?.Stop();
        _videoPlaying = false;
        _voicePreview?.Dispose();
        _voicePreview = null;
        CancelPlaybackProxy();
        DetachPlayerFrame();
        _player?.Dispose();
        _player = null;
        _playerReady = false;
        // Take the recorder out of the field before stopping it, so re-entrant code sees no
        // recorder. Dispose still runs even if Stop throws.
        var recordingOnLeave = _voiceRecorder;
        if (recordingOnLeave != null)
        {
            _voiceRecorder = null;
            try { recordingOnLeave.Stop(); } catch (Exception) { /* mic already torn down */ }
            recordingOnLeave.Dispose();
        }

        // Unhook from shell events last, since the cancels above can still log through the shell.
        _ctx.Shell.PanelChanged -= OnPanelChanged;
        _ctx.ServiceRegistered -= OnServiceRegistered;
        if (_hookedLicenseInfo != null)
        {
            _hookedLicenseInfo.Changed -= RefreshVideoLicenseChip;
        }
    }

    /// <summary>Log line with private data scrubbed.</summary>
    private void Log(string message)
    {
        _ctx.Host.Logger.Info(MacLogPrivacy.Scrub("[mac-video] " + message));
    }

    /// <summary>Mode settings: the per-mode title.</summary>
    public string TitleFor(string modeTag) => Title;

    /// <summary>Idle status: the per-mode running prompt — pick a video. Never claims the job is running.</summary>
    public string IdleStatusFor(string modeTag)
    {
        // Without ffmpeg the idle line shows the missing-tool message on one line, replacing
        // newlines with spaces.
        return FfmpegTool.Locate() != null
            ? "พร้อม — เลือกไฟล์วีดีโอ แล้วกด \"ถอดเสียง + แปล\""
            : "โหมดแปลวีดีโอ — " + FfmpegTool.MissingMessage.Replace("\n", " ");
    }

    /// <summary>The mode's hint body: the pricing explanation.</summary>
    public string HintBodyFor(string modeTag) => VideoPricingHintThai;

    /// <summary>
    /// True while this tab is the one on screen. UI writes to the shared status row,
    /// the Log panel or the window title must check this first.
    /// </summary>
    private bool IsOnScreen => _ctx.Shell.ActiveModeTag == ModeTag;

    /// <inheritdoc />
    public void OnActivated(string modeTag)
    {
        RefreshLocalAsrStatus();
        RefreshAsrChip();
        RefreshVideoLicenseChip();
        RefreshLicenseQuietlyAsync();
        SyncVideoStatusBar();
        FitLayoutToWindowOnce();
        // A job that kept running while another mode was on screen shows its
        // progress again.
        if (_videoBusy)
        {
            // The bar stores 0–100 but the shell takes 0–1. For example, a value of 42 is sent as
            // 0.42.
            _ctx.Shell.SetProgress(((RangeBase)VideoProgressBar).Value / 100);
        }

        if (_videoPath is not null)
        {
            QueueLivePreview();
        }
        Focus();
    }

    /// <inheritdoc />
    public void OnDeactivated()
    {
        StopPlayback(false);
        CloseVideoDrawer();
    }

    /// <summary>Stop routes to the same cancel the button uses while this tab is on screen.</summary>
    public bool HandleHotkey(HotkeyAction action)
    {
        // Only Stop while busy is consumed. Returning false lets the shell handle every other
        // hotkey.
        if (action != HotkeyAction.Stop || !_videoBusy)
        {
            return false;
        }
        VideoCancelButton_Click(this, new RoutedEventArgs());
        return true;
    }

    /// <summary>Contextual palette commands: start, pick, export, open project, stop.</summary>
    public IEnumerable<PaletteCommand> PaletteCommands =>
        [
            new PaletteCommand("เริ่มถอดเสียง + แปล", "ดึงเสียง → ถอดเสียง → แปลทุกภาษาที่ติ๊กไว้",
                StartFromCommandAsync),
            new PaletteCommand("วีดีโอ: เลือกไฟล์", "เปิดคลิปใหม่",
                () => { VideoPickFileButton_Click(this, new RoutedEventArgs()); return Task.CompletedTask; }),
            new PaletteCommand("วีดีโอ: ส่งออกทั้งหมด…", "วีดีโอ + ไฟล์ซับทุกภาษา",
                () => { OpenExportDrawer(); return Task.CompletedTask; }),
            new PaletteCommand("วีดีโอ: เปิดโปรเจกต์ (.tjt)", "ทำงานที่บันทึกไว้ต่อ",
                () => { VideoOpenProjectButton_Click(this, new RoutedEventArgs()); return Task.CompletedTask; }),
            new PaletteCommand("หยุด", "หยุดงานที่กำลังทำ",
                () => { if (_videoBusy) { VideoCancelButton_Click(this, new RoutedEventArgs()); } return Task.CompletedTask; })
        ];

    private void SetVideoProgress(string text)
    {
        VideoStageText.Text = text;
        // The full current text is always one hover away.
        ToolTip.SetTip(VideoStageText, text);
        if (VideoStageBusyOverlay.IsVisible)
        {
            VideoStageBusyText.Text = text;
        }

        if (_videoBusy && IsOnScreen)
        {
            _ctx.Shell.SetProgress(((RangeBase)VideoProgressBar).Value / 100);
        }

        // Consecutive lines of a running job that differ only in their counters are
        // logged once.
        var stageKey = StageKey(text);
        // Lines are only folded while a job runs. Once idle, identical messages are logged again,
        // because the key is cleared to null whenever the mode is not busy.
        bool sameStage = _videoBusy && string.Equals(stageKey, _lastStageKey, StringComparison.Ordinal);
        // Store the key only while busy. An idle call leaves null behind, so the next busy line
        // can never match a stale idle message.
        _lastStageKey = _videoBusy ? stageKey : null;
        if (sameStage)
        {
            return;
        }

        Log(text);
        // While a job runs its stage lines also go to the Queue panel.
        if (_videoBusy)
        {
            _ctx.Shell.AppendPanel(ShellPanelTab.Queue, text);
        }
        if (IsOnScreen)
        {
            _ctx.Shell.SetStatus(text);
        }
        else if (!_videoBusy)
        {
            _ctx.Shell.AppendPanel(ShellPanelTab.Log, text);
        }
    }

    /// <summary>
    /// The stage text with every digit removed, for comparing consecutive progress
    /// lines that differ ONLY in a counter.
    /// </summary>
    private static string StageKey(string message) => new(message.Where(c => !char.IsDigit(c)).ToArray());

    /// <summary>Sets the bar and the status text together.</summary>
    private void SetVideoStage(string message, double progress)
    {
        ((RangeBase)VideoProgressBar).Value = Math.Clamp(progress, 0, 1) * 100;
        SetVideoProgress(message);
    }

    /// <summary>
    /// Shows the error panel and also routes the same text to the Error panel and the
    /// log. Pass <c>null</c> to hide the panel only.
    /// </summary>
    private void ShowVideoError(string? message)
    {
        // Whitespace counts as null, so a blank message hides the panel instead of showing an
        // empty error.
        if (string.IsNullOrWhiteSpace(message))
        {
            VideoErrorPanel.IsVisible = false;
            return;
        }

        VideoErrorBody.Text = message;
        VideoErrorPanel.IsVisible = true;
        _ctx.Host.Logger.Error(MacLogPrivacy.Scrub("[mac-video] " + message), null);
        _ctx.Shell.AppendPanel(ShellPanelTab.Error, message);
        // Dock the failure too, in place — the editor's strip holds the Error tab.
        if (IsOnScreen && _videoBottomTab != "error")
        {
            OpenVideoBottomTab("error");
        }
    }

    /// <summary>Close hides the in-view error panel.</summary>
    private void VideoErrorClose_Click(object? sender, RoutedEventArgs e) => ShowVideoError(null);

    /// <summary>
    /// Creates or drops the job's cancellation source and applies the busy state
    /// through <see cref="ApplyBusyUi"/>.
    /// </summary>
    private void SetVideoBusy(bool busy)
    {
        if (busy)
        {
            // Replace any earlier source before creating a new one. Starting a job twice without
            // an idle step in between would otherwise leak the old source.
            _videoCts?.Dispose();
            _videoCts = new CancellationTokenSource();
        }
        else
        {
            // Disposing here means a Cancel racing with teardown can hit ObjectDisposedException.
            // The cancel paths catch that exception for this reason.
            _videoCts?.Dispose();
            _videoCts = null;
        }
        ApplyBusyUi();
        if (!busy)
        {
            SyncFileTab();
        }
    }

    /// <summary>
    /// Keeps one file tab open while a video is loaded — re-pointed when the
    /// operator picks another one.
    /// </summary>
    private void SyncFileTab()
    {
        var path = _videoPath;
        var source = _videoSource;
        // ReferenceEquals against the last loaded source makes this run once per load. Repeated
        // busy-to-idle transitions on the same video do not reopen the tab, while a new load with
        // the same path still re-points it.
        if (path is null || source is null || ReferenceEquals(source, _fileTabLoad))
        {
            return;
        }

        _fileTabLoad = source;
        _ctx.Shell.OpenFileTab(path, () => ActivateFileTabAsync(path));
    }

    /// <summary>
    /// File-tab activator. Busy ignores the click without dropping the tab, so the
    /// row survives to return to it once the job settles.
    /// </summary>
    private async Task ActivateFileTabAsync(string path)
    {
        // Clicking the tab of the file already loaded does nothing; the comparison ignores path
        // case. A file that has since disappeared is also ignored.
        if (!IsOnScreen || !File.Exists(path) || string.Equals(path, _videoPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (_videoBusy)
        {
            Log($"file tab {Path.GetFileName(path)} ignored: a job is running");
            // While busy, the tab is re-registered for the currently loaded path, so the row stays
            // put and still leads back to this video once the job ends.
            var current = _videoPath;
            if (current is not null)
            {
                _ctx.Shell.OpenFileTab(current, () => ActivateFileTabAsync(current));
            }
            return;
        }

        Log("file tab → reload " + path);
        await SelectVideoFileAsync(path, true);
        // The load may have kept a different file; point the tab at what is
        // actually loaded.
        var resolved = _videoPath;
        // SelectVideoFileAsync may have kept a different file or refused the load. The tab follows
        // _videoPath, not the path that was clicked.
        if (resolved is not null && !string.Equals(resolved, path, StringComparison.OrdinalIgnoreCase))
        {
            _ctx.Shell.OpenFileTab(resolved, () => ActivateFileTabAsync(resolved));
        }
    }

    /// <summary>Runnability is refreshed with the busy state.</summary>
    private void SetVideoRunnable(bool canRun)
    {
        ApplyBusyUi();
    }

    /// <summary>
    /// Applies the busy state to every control that must not change while a job runs.
    /// </summary>
    private void ApplyBusyUi()
    {
        var wasBusy = _videoBusy;
        // Busy is derived from whether a cancellation source exists, not stored on its own.
        // SetVideoBusy is therefore the one place that really flips it, and every other caller
        // only reapplies the UI for the current state.
        _videoBusy = _videoCts != null;
        if (wasBusy != _videoBusy)
        {
            // Resetting the last stage key on each busy transition means the first progress line
            // of a new job, or the first idle line after one, is always logged even if its
            // digit-stripped text matches the previous line.
            _lastStageKey = null;     // the next job speaks for itself (see SetVideoProgress)
        }
        var busy = _videoBusy;
        var loaded = _videoProject?.Tracks.Count > 0;

        VideoPickFileButton.IsEnabled = !busy;
        VideoExportMenuButton.IsEnabled = !busy;
        VideoSaveProjectButton.IsEnabled = !busy && _videoProject != null;
        VideoOpenProjectButton.IsEnabled = !busy;
        VideoImportSrtButton.IsEnabled = !busy && loaded;
        ToolTip.SetTip(VideoImportSrtButton, VideoImportSrtButton.IsEnabled
            ? "นำเข้าไฟล์ซับ .srt ที่แก้มาแล้วกลับเข้าโปรเจกต์"
            : "นำเข้าไฟล์ซับ .srt — ต้องถอดเสียงก่อน แล้วค่อยโหลด .srt ที่แก้แล้วกลับมา");
        // Cue navigation needs a transcript to walk, so it dies with no file loaded.
        foreach (var cueButton in new[]
                 {
                     VideoSplitCueButton, VideoMergeCueButton, VideoDeleteCueButton,
                     VideoShiftBackButton, VideoShiftFwdButton, VideoPrevCueButton,
                     VideoNextCueButton,
                 })
        {
            cueButton.IsEnabled = !busy && loaded;
        }

        // Frame stepping needs a loaded source and an idle worker.
        foreach (var frameButton in new[]
                 {
                     VideoStepBackButton, VideoStepFwdButton,
                     VideoFrameBackButton, VideoFrameFwdButton,
                 })
        {
            // Frame buttons depend on a loaded source, not on tracks, so they work before
            // transcription.
            frameButton.IsEnabled = !busy && _videoSource is not null;
        }

        VideoTimelineTracks.IsEnabled = !busy;
        VideoTimelineZoomSlider.IsEnabled = !busy;
        VideoLocalAsrCheckBox.IsEnabled = !busy;
        VideoLocalAsrModelComboBox.IsEnabled = !busy;
        SyncRecordButtonsEnabled();

        VideoCancelButton.IsVisible = busy;
        VideoCancelButton.IsEnabled = busy;
        VideoProgressBar.IsVisible = busy;
        VideoTranscribeButton.IsVisible = !busy;
        // Reset the shell progress only on a real busy-to-idle edge and only while this tab owns
        // the shared bar. Otherwise a finishing background job would wipe another mode's progress.
        if (!busy && wasBusy && IsOnScreen)
        {
            // Clear back to determinate so a later job doesn't start on stale indeterminate.
            _ctx.Shell.SetProgress(null);
        }
        RefreshAsrChip();
        RefreshLocalAsrStatus();
        UpdateUndoButtons();
        SyncVideoStatusBar();
    }

    /// <summary>Cancels the running job.</summary>
    private void VideoCancelButton_Click(object? sender, RoutedEventArgs e)
    {
        // With no source there is no job to cancel; this also makes a second click after settle a
        // no-op.
        if (_videoCts is null)
        {
            return;
        }
        // Show the cancel at once and disable the control while canceling.
        VideoCancelButton.IsEnabled = false;
        SetVideoProgress("กำลังยกเลิก…");
        try { _videoCts.Cancel(); } catch (ObjectDisposedException) { /* a racing teardown already disposed it */ }

        // A mask render has its own cancellation and does not watch the job token, so it is
        // stopped separately.
        if (_maskRendering)
        {
            CancelMaskRender();
        }
    }

    /// <summary>
    /// Writes the transcription source and the subtitle languages into the shell's
    /// status segments while this tab is on screen.
    /// </summary>
    private void SyncVideoStatusBar()
    {
        if (!IsOnScreen)
        {
            return;
        }
        var asr = VideoLocalAsrCheckBox.IsChecked == true
            ? "ถอดเสียง: ในเครื่อง (" + SelectedLocalAsrModel().Id + ")"
            : "ถอดเสียง: คลาวด์";
        var spoken = SelectedVideoSpokenLang();
        var tracks = _videoProject?.Tracks;
        // With tracks, the burned ones; otherwise the spoken language plus every
        // ticked target language.
        var languages = tracks is { Count: > 0 }
            ? tracks.Where(t => t.Burn).Select(t => t.DisplayName).ToList()
            : new[] { spoken == "auto" ? "ภาษาที่พูด" : VideoLangName(spoken) }
                .Concat(VideoTargetLangPanel.Children.OfType<CheckBox>()
                    .Where(c => c.IsChecked == true)
                    .Select(c => c.Content?.ToString() ?? string.Empty))
                .Where(s => s.Length > 0)
                .Distinct()
                .ToList();
        var subtitles = languages.Count == 0
            ? "ยังไม่เลือกภาษาซับ"
            : "ซับ: " + string.Join(" · ", languages);

        // The trailing number is 1 while busy and 0 otherwise.
        _ctx.Shell.SetStatusSegments(asr, subtitles, _videoBusy ? 1 : 0);
    }

    /// <summary>Shows a hint button's Tag text, titled by its tooltip.</summary>
    private void VideoHint_Click(object? sender, RoutedEventArgs e)
    {
        var body = (sender as Control)?.Tag as string ?? VideoPricingHintThai;
        var control = sender as Control;
        var title = control is not null ? ToolTip.GetTip(control) as string : null;
        if (string.IsNullOrEmpty(title))
        {
            title = Title; // per-mode running title
        }
        // This button's title is fixed and overrides the tooltip and the mode title.
        if (sender == VideoPriceHintButton)
        {
            title = "ค่าบริการโหมดแปลวีดีโอ";
        }

        // When the explanation starts by repeating its own title, keep the heading once.
        var lines = body.Split('\n');
        // Compare with trimmed whitespace, and only when there is more than one line, so a
        // one-line body is never emptied.
        if (lines.Length > 1 && lines[0].Trim() == title.Trim())
        {
            body = string.Join("\n", lines.Skip(1));
        }
        _ctx.Shell.ShowHint(title, body);
    }

    /// <summary>
    /// Three-way choice: yes, no or cancel (<c>null</c>). A self-test answer, when
    /// present, is returned without showing the modal.
    /// </summary>
    private Task<bool?> ChooseModalAsync(string title, string body, string yes, string no, string cancel)
    {
        var selfTest = SelfTestAnswer;
        if (selfTest != null)
        {
            var selfTestAnswer = selfTest(title);
            Log($"modal \"{title}\" answered={selfTestAnswer?.ToString() ?? "cancel"} (self-test)");
            return Task.FromResult(selfTestAnswer);
        }

        // A modal that is still open is answered as cancel before the new one takes its place, so
        // an earlier awaiter never hangs.
        _modalTcs?.TrySetResult(null);
        _modalTcs = new TaskCompletionSource<bool?>();
        VideoModalTitle.Text = title;
        Log($"modal \"{title}\" shown");
        VideoModalBody.Text = body;
        VideoModalYes.Content = yes;
        VideoModalNo.Content = no;
        // An empty "no" label turns the three-way choice into two buttons.
        VideoModalNo.IsVisible = no.Length > 0;
        VideoModalCancel.Content = cancel;
        VideoModalHost.IsVisible = true;
        VideoModalYes.Focus();
        return _modalTcs.Task;
    }

    /// <summary>
    /// Two-button confirm for the editor's destructive actions, through the shell's
    /// confirm dialog. A self-test answer, when present, is returned instead.
    /// </summary>
    /// <param name="danger">Marks the confirm as a destructive act.</param>
    private Task<bool> ConfirmModalAsync(string title, string body, string ok, bool danger = false)
    {
        var selfTest = SelfTestAnswer;
        if (selfTest != null)
        {
            // A null self-test answer counts as false, so a cancel in self-test declines the
            // confirm.
            var selfTestAnswer = selfTest(title).GetValueOrDefault();
            Log($"confirm \"{title}\" answered={selfTestAnswer} (self-test) body={body.Replace("\n", " / ")}");
            return Task.FromResult(selfTestAnswer);
        }

        return _ctx.Shell.ConfirmAsync(title, body, ok, "ยกเลิก", danger);
    }

    /// <summary>Hides the modal and answers the pending choice.</summary>
    private void CloseModal(bool? result)
    {
        VideoModalHost.IsVisible = false;
        var tcs = _modalTcs;
        // Clear the field before completing it, so a continuation that opens a new modal is not
        // overwritten by this one.
        _modalTcs = null;
        tcs?.TrySetResult(result);
    }

    /// <summary>Modal buttons answer by Tag: yes, no, anything else cancels.</summary>
    private void VideoModalButton_Click(object? sender, RoutedEventArgs e)
    {
        var tag = (sender as Control)?.Tag as string;
        Log($"modal \"{VideoModalTitle.Text}\" button={tag ?? "-"} ({(sender as Button)?.Content})");
        CloseModal(tag switch { "yes" => true, "no" => false, _ => null });
    }

    /// <summary>A press on the dimmed scrim is a cancel.</summary>
    private void VideoModalScrim_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        CloseModal(null);
    }

    /// <summary>Opens the drawer with a title and content built by the caller.</summary>
    private void OpenVideoDrawer(string title, Action<StackPanel> build)
    {
        VideoDrawerTitle.Text = title;
        VideoDrawerBody.Children.Clear();
        build(VideoDrawerBody);
        VideoDrawerHost.IsVisible = true;
    }

    private void CloseVideoDrawer() => VideoDrawerHost.IsVisible = false;

    /// <summary>A press on the dimmed scrim, outside the drawer, closes it.</summary>
    private void VideoDrawerScrim_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        CloseVideoDrawer();
    }

    private void VideoDrawerClose_Click(object? sender, RoutedEventArgs e) => CloseVideoDrawer();
}
