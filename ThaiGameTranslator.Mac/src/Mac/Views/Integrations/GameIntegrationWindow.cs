using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services.GamePatch;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Overlay;

namespace ThaiGameTranslator.Mac.Views.Integrations;

/// <summary>"Game" mode — only the pieces that work on macOS: the Ren'Py Hook Text
/// (live dialogue) and patching game files. Modes that only work on Windows are
/// surfaced as a short explanation rather than buttons that cannot work.</summary>
public sealed partial class GameIntegrationWindow : Window
{
    static GameIntegrationWindow? _open;

    /// <summary>True while the window is on screen.</summary>
    public static bool IsOpen => _open is not null;

    /// <summary>The open instance.</summary>
    internal static GameIntegrationWindow? Current => _open;

    internal const string RecoverButtonText = "เลือกโฟลเดอร์เกมเดิม";

    readonly ShellContext _ctx;
    readonly MacGameInspector _games;
    readonly MacRenPyHookService _hook;
    MacGameInfo? _game;
    bool _loading;
    // File-patch flows (RPG Maker MZ and app.asar); each is created on first use.
    MacRpgMakerPatchFlow? _patch;
    MacAsarPatchFlow? _asar;

    PatchStep _patchStep = PatchStep.Initial;
    bool _awaitingFlow;

    /// <summary>Latest active patch job from the server. Null when the
    /// account has no job in flight — the card stays empty, no error message.</summary>
    GamePatchActiveJobSummary? _activeJob;

    /// <summary>Detect a job whose percent stopped moving for several minutes.
    /// Reset when the percent or job id changes. UTC, in-memory only.</summary>
    string? _stallJobId;
    int _stallPercent = -1;
    DateTime _stallSince;

    // ------------------------------------------------------------ construction

    public GameIntegrationWindow() => InitializeComponent();

    GameIntegrationWindow(ShellContext ctx, MacGameInspector games, MacRenPyHookService hook, MacGameInfo? game)
    {
        _ctx = ctx;
        _games = games;
        _hook = hook;
        InitializeComponent();
        HookHintText.Text = TranslationModeMap.For(TranslationMode.HookText).HintTextThai;
        PatchHintText.Text = TranslationModeMap.For(TranslationMode.GameFilePatch).HintTextThai;

        _loading = true;
        OverlayVisibleCheck.IsChecked = ctx.Host.Settings.HookOverlayVisibleEnabled;
        _loading = false;

        _hook.StatusChanged += OnHookStatus;
        _hook.LineTranslated += OnHookLine;

        // Warn before closing while a long local patch build is running. The build keeps
        // going: progress is recorded on the server and the local file is the safety net.
        Closing += (_, _) =>
        {
            if (MacIntegrations.PatchBusy)
            {
                _ctx.Host.Logger.Info("[mac-integrations] game window closed while a patch step runs — continues in the background");
                // Without this the user sees nothing at all after clicking the big
                // button, and our own status line stops updating with the window.
                _ctx.Shell.SetStatus("แปลไฟล์เกมยังทำงานต่อเบื้องหลัง — เปิด โหมดแปลเกม อีกครั้งเพื่อดูความคืบหน้า");
            }
        };
        Closed += (_, _) =>
        {
            _hook.StatusChanged -= OnHookStatus;
            _hook.LineTranslated -= OnHookLine;
            if (_patch is not null) _patch.StatusChanged -= OnFlowStatus;
            if (_asar is not null) _asar.StatusChanged -= OnFlowStatus;
            if (ReferenceEquals(_open, this)) _open = null;
        };
        Opened += (_, _) =>
        {
            // Fresh data every time the window comes up.
            _ = RefreshActiveJobAsync("window_open");
        };

        SetGame(game ?? _hook.Game);
    }

    public static GameIntegrationWindow Show(ShellContext ctx, MacGameInspector games,
        MacRenPyHookService hook, MacGameInfo? game)
    {
        if (_open is { } existing)
        {
            if (game is not null) existing.SetGame(game);
            existing.Activate();
            // Refresh on every "raise window" click so the user sees current
            // progress even if they opened the window half an hour ago.
            _ = existing.RefreshActiveJobAsync("window_raise");
            return existing;
        }
        existing = _open = new GameIntegrationWindow(ctx, games, hook, game);
        if (ctx.Owner.IsVisible) existing.Show(ctx.Owner);
        else existing.Show();
        ctx.Host.Logger.Info("[mac-integrations] game window opened game=" + (game?.Path ?? "(none)"));
        return existing;
    }

    // ------------------------------------------------------------ game

    void SetGame(MacGameInfo? game)
    {
        // A different game starts with the speaker-name option back at its default (on).
        if (!string.Equals(_game?.Path, game?.Path, StringComparison.Ordinal))
        {
            TranslateSpeakerNamesCheck.IsChecked = true;
        }
        // The option only applies to app.asar games; say so by hiding it.
        TranslateSpeakerNamesCheck.IsVisible = game?.AsarGameFolder is not null;
        _game = game;
        if (game is null)
        {
            GameTitleText.Text = "ยังไม่ได้เลือกเกม";
            GameEngineText.Text = "กด เลือกไฟล์เกม... (เลือกแอป .app ได้) หรือ เลือกโฟลเดอร์เกม...";
            GamePathText.Text = string.Empty;
        }
        else
        {
            GameTitleText.Text = game.Name;
            GameEngineText.Text = game.DescriptionThai;
            GamePathText.Text = game.RenPyGameFolder ?? game.ContentFolder ?? game.Path;
        }

        WindowsOnlyList.Children.Clear();
        foreach (var mode in game?.WindowsOnlyModes ?? [])
        {
            WindowsOnlyList.Children.Add(new ThaiTextBlock
            {
                Text = "• " + mode,
                FontSize = 12,
                Foreground = Brush.Parse("#C8D8EC"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            });
        }
        WindowsOnlyCard.IsVisible = WindowsOnlyList.Children.Count > 0;

        // Before any game is picked the hook card stays visible so the user can see what Hook Text
        // is; RenderHook dims it and disables Start until a Ren'Py game is chosen.
        HookCard.IsVisible = game is null || game.HookText;
        PatchCard.IsVisible = game?.FilePatch == true;

        BindFlows(game);
        RenderPatch();
        RenderHook();
        // Re-render the active-job card against the newly chosen game.
        RenderActiveJob();
    }

    // ------------------------------------------------------------ patch

    void BindFlows(MacGameInfo? game)
    {
        // Each file flow is bound to one game layout, so rebuilding while the other
        // flow is still making a patch would throw that work away.
        if (game?.RpgMakerMz is not null && _patch is null)
        {
            _patch = MacIntegrations.MzFlow(_ctx.Host);
            _patch.StatusChanged += OnFlowStatus;
        }
        if (game?.AsarGameFolder is not null && _asar is null)
        {
            _asar = MacIntegrations.AsarFlow(_ctx.Host);
            _asar.StatusChanged += OnFlowStatus;
        }

        var running = (game?.RpgMakerMz is not null && _patch?.IsRunningLocally == true)
            || (game?.AsarGameFolder is not null && _asar?.IsRunningLocally == true);
        var flowStatus = game?.AsarGameFolder is not null ? _asar?.LastStatus
            : game?.RpgMakerMz is not null ? _patch?.LastStatus : null;

        if (running && SameGameAsFlow(game))
        {
            // This game's work carried on in the background — show where it got to.
            _patchStep = PatchStep.Busy;
            if (flowStatus is not null) ShowPatchStatus(flowStatus);
        }
        else
        {
            _patchStep = PatchStep.Initial;
            PatchStatusTitle.Text = "พร้อมสแกนไฟล์เกม";
            PatchStatusBody.Text = "การวิเคราะห์ไฟล์เกมไม่ใช้เครดิต";
            PatchStatusTitle.Foreground = Brush.Parse("#E8EEF9");
            PatchProgress.IsVisible = false;

            if (running)
            {
                PatchStatusTitle.Text = "กำลังทำงานกับเกมอื่นอยู่";
                PatchStatusBody.Text = "รอให้งานแปลไฟล์เกมของเกมก่อนหน้าเสร็จก่อน แล้วค่อยเริ่มเกมนี้";
            }
        }
    }

    /// <summary>Whether the background work belongs to the game on screen.</summary>
    bool SameGameAsFlow(MacGameInfo? game)
    {
        if (game?.AsarGameFolder is { } folder && _asar is not null)
            return _asar.GameFolder is null || string.Equals(_asar.GameFolder, folder, StringComparison.Ordinal);
        if (game?.RpgMakerMz is { } layout && _patch is not null)
            return _patch.GameRoot is null || string.Equals(_patch.GameRoot, layout.GameRoot, StringComparison.Ordinal);
        return false;
    }

    /// <summary>
    /// Flow events can arrive from background work, so every UI change here is posted to the UI
    /// thread.
    /// </summary>
    void OnFlowStatus(PatchFlowStatus status) => Dispatcher.UIThread.Post(() =>
    {
        // Tracker messages only refresh the active-job card.
        if (status.FromTracker) { RefreshActiveJobFromTracker(); return; }
        // A status from a flow bound to a different game must not overwrite this game's patch
        // card.
        if (!SameGameAsFlow(_game)) return;

        ShowPatchStatus(status);
        // While RunStepAsync is awaiting a step, the step's own result decides the next step; a
        // status event only takes over on error. Without this, an intermediate "not busy" status
        // would reset the button before the awaited step returns.
        if (!_awaitingFlow)
        {
            if (status.IsBusy) _patchStep = PatchStep.Busy;
            else if (status.IsInstalled) _patchStep = PatchStep.Done;
            else if (status.IsError) _patchStep = PatchStep.Error;
            else if (_patchStep == PatchStep.Busy) _patchStep = PatchStep.Initial;
        }
        else if (status.IsError) _patchStep = PatchStep.Error;
        RenderPatch();
    });

    void ShowPatchStatus(PatchFlowStatus status)
    {
        PatchStatusTitle.Text = status.Title;
        PatchStatusBody.Text = status.Body;
        PatchStatusTitle.Foreground = Brush.Parse(status.IsError ? "#FB7185" : "#E8EEF9");
        PatchProgress.IsVisible = status.IsBusy;
        // The bar only animates without a number when a busy status carries no progress; with a
        // value it shows the fraction in the 0..1 range the bar is set to.
        PatchProgress.IsIndeterminate = status.IsBusy && status.Progress is null;
        if (status.Progress is { } value) PatchProgress.Value = value;
    }

    /// <summary>Tailor the primary button and the file shortcuts to the current step.</summary>
    void RenderPatch()
    {
        var busy = _patchStep == PatchStep.Busy;
        // Patch work for another game running locally blocks starting a step here.
        var otherRunning = !SameGameAsFlow(_game) && MacIntegrations.PatchRunningLocally;
        PatchPrimaryButton.IsEnabled = !busy && !otherRunning;
        PatchPrimaryButton.Content = _patchStep switch
        {
            PatchStep.ScanReady => "ประเมินราคาแพตช์",
            PatchStep.QuoteReady => "เริ่มแปลและสร้างแพตช์",
            PatchStep.Done => "เปิดโฟลเดอร์เกม",
            _ => "วิเคราะห์ไฟล์เกม",
        };
        // The "and" binds tighter than "or", so the scan folder must exist for either step to show
        // the button.
        PatchSecondaryButton.IsVisible = _patchStep is PatchStep.ScanReady or PatchStep.QuoteReady && CurrentScanFolder is not null;
        PatchRestoreButton.IsEnabled = !busy && !otherRunning;
        PatchCopyErrorButton.IsVisible = _patchStep == PatchStep.Error;
    }

    string? CurrentScanFolder => _game?.AsarGameFolder is not null ? _asar?.ScanFolder : _patch?.ScanFolder;

    /// <summary>Run one user-driven step, blocking the controls.
    /// The flow carries on in the background when this window goes away mid-way,
    /// so the controls come back in whatever state it left them.</summary>
    async Task<bool> RunStepAsync(Func<Task<bool>> step)
    {
        // Marking Busy before awaiting keeps the primary and restore buttons disabled against a
        // second click while the step runs.
        _patchStep = PatchStep.Busy;
        _awaitingFlow = true;
        RenderPatch();
        try { return await step(); }
        finally { _awaitingFlow = false; }
    }

    async void PatchPrimary_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var asarFolder = _game?.AsarGameFolder;
            // When a game exposes both layouts, the app.asar flow wins, matching the priority used
            // by BindFlows and CurrentScanFolder.
            if (asarFolder is not null && _asar is not null)
            {
                await AsarPrimaryAsync(asarFolder);
                return;
            }
            if (_patch is null || _game?.RpgMakerMz is not { } layout) return;
            var style = _ctx.Host.Settings.StyleId ?? "general";

            switch (_patchStep)
            {
                case PatchStep.Initial:
                case PatchStep.Error:
                    var scanned = await RunStepAsync(() => _patch.ScanAsync(layout));
                    _patchStep = scanned ? PatchStep.ScanReady : PatchStep.Error;
                    break;
                case PatchStep.ScanReady:
                    var quoted = await RunStepAsync(() => _patch.QuoteAsync(style));
                    _patchStep = quoted ? PatchStep.QuoteReady : PatchStep.Error;
                    break;
                case PatchStep.QuoteReady:
                    // The full-build price is preferred; a quote without pricing falls back to the
                    // final credits, and a missing quote shows 0.
                    var credits = _patch.Quote?.Pricing?.FullBuildPriceCredits ?? _patch.Quote?.FinalCredits ?? 0;
                    if (!await IntegrationDialog.ConfirmAsync(this, "เริ่มแปลและสร้างแพตช์",
                            $"ระบบจะจองเครดิต {credits:N0} เครดิต และคืนส่วนที่ไม่ได้ใช้เมื่อเสร็จ\nไฟล์เกมเดิมจะถูกสำรองไว้ก่อนติดตั้ง" + MacPatchJobs.BundleSignatureNote(layout.GameRoot), "เริ่มแปลและสร้างแพตช์", "ยกเลิก", false))
                        break;
                    var built = await RunStepAsync(() => _patch.TranslateAndInstallAsync());
                    _patchStep = built ? PatchStep.Done : PatchStep.Error;
                    if (_patchStep == PatchStep.Error)
                        await RefreshActiveJobAsync("patch_failed_after_start");
                    break;
                case PatchStep.Done:
                    MacBrowserApps.RevealInFinder(_game?.BundlePath ?? layout.GameRoot);
                    break;
            }
            RenderPatch();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _ctx.Host.Logger.Info($"[mac-integrations] patch primary failed {ex.GetType().Name}: {ex.Message}");
            _patchStep = PatchStep.Error;
            RenderPatch();
        }
    }

    /// <summary>One step of the app.asar flow. Same buttons as the RPG Maker side.</summary>
    async Task AsarPrimaryAsync(string gameFolder)
    {
        var style = _ctx.Host.Settings.StyleId ?? "general";
        switch (_patchStep)
        {
            case PatchStep.Initial:
            // The app.asar flow scans and quotes in one call, so ScanReady is treated like the
            // start and goes straight to QuoteReady.
            case PatchStep.ScanReady:
            case PatchStep.Error:
                ApplySpeakerNamesOption("scan");
                var scanned = await RunStepAsync(() => _asar!.ScanAndQuoteAsync(gameFolder, style));
                _patchStep = scanned ? PatchStep.QuoteReady : PatchStep.Error;
                // When the server reports a job already in progress, refresh the
                // active-job card so it shows that job.
                if (_patchStep == PatchStep.Error)
                {
                    var title = _asar!.LastStatus?.Title;
                    // This matches one exact status title from the flow; if that wording changes,
                    // the active-job refresh stops happening here.
                    if (title == "คุณมีงานแปลไฟล์เกมที่กำลังดำเนินการอยู่")
                        await RefreshActiveJobAsync("active_job_exists");
                }
                break;
            case PatchStep.QuoteReady:
                var credits = _asar!.Quote?.FinalCredits ?? 0;
                if (await IntegrationDialog.ConfirmAsync(this, "เริ่มแปลและสร้างแพตช์",
                        $"ระบบจะจองเครดิต {credits:N0} เครดิต และคืนส่วนที่ไม่ได้ใช้เมื่อเสร็จ\nไฟล์ app.asar เดิมจะถูกสำรองไว้ก่อนติดตั้ง" + MacPatchJobs.BundleSignatureNote(gameFolder), "เริ่มแปลและสร้างแพตช์", "ยกเลิก", false))
                {
                    var built = await RunStepAsync(() => _asar.TranslateAndInstallAsync(style));
                    _patchStep = built ? PatchStep.Done : PatchStep.Error;
                    // Best-effort: a fresh terminal row beats the stale in-flight
                    // row this step just left behind.
                    if (_patchStep == PatchStep.Error)
                        await RefreshActiveJobAsync("patch_failed_after_start");
                }
                break;
            case PatchStep.Done:
                MacBrowserApps.RevealInFinder(_game?.BundlePath ?? gameFolder);
                break;
        }
        RenderPatch();
    }

    /// <summary>Copy the checkbox into the flow before a step runs, so the server prices this build.</summary>
    void ApplySpeakerNamesOption(string step)
    {
        if (_asar is null) return;
        // An indeterminate checkbox (null) counts as checked, matching the default of translating
        // speaker names.
        _asar.TranslateSpeakerNames = TranslateSpeakerNamesCheck.IsChecked != false;
        _ctx.Host.Logger.Info($"[mac-integrations] [patch-scan] translateSpeakerNames={_asar.TranslateSpeakerNames} step={step}");
    }

    /// <summary>(Is the option shown for this engine, is it checked, what label is shown).</summary>
    internal (bool Visible, bool Checked, string Label) SpeakerNamesOptionForTest
        => (TranslateSpeakerNamesCheck.IsVisible, TranslateSpeakerNamesCheck.IsChecked != false,
            TranslateSpeakerNamesCheck.Content as string ?? "");

    internal bool SetSpeakerNamesForTest(bool check)
    {
        TranslateSpeakerNamesCheck.IsChecked = check;
        ApplySpeakerNamesOption("selftest");
        return _asar?.TranslateSpeakerNames ?? check;
    }

    void PatchSecondary_Click(object? sender, RoutedEventArgs e)
    {
        if (CurrentScanFolder is { } folder) MacBrowserApps.RevealInFinder(folder);
    }

    async void PatchRestore_Click(object? sender, RoutedEventArgs e)
    {
        var layout = _game?.RpgMakerMz;
        var asarFolder = _game?.AsarGameFolder;
        // Restore needs either a bound MZ flow with its layout or a bound asar flow with its
        // folder; with neither there is nothing to restore.
        if (_patch is null || layout is null)
        {
            if (_asar is null || asarFolder is null) return;
        }
        if (!await IntegrationDialog.ConfirmAsync(this, "คืนไฟล์เดิม",
                "คืนไฟล์เกมจาก backup ล่าสุดที่สร้างตอนติดตั้งแพตช์?", "คืนไฟล์เดิม", "ยกเลิก", false))
            return;
        // The app.asar flow wins when both are available, the same priority as the primary button.
        var status = asarFolder is not null && _asar is not null
            ? _asar.Restore(asarFolder)
            : _patch!.Restore(layout!);
        _patchStep = status.IsError ? PatchStep.Error : PatchStep.Initial;
        RenderPatch();
    }

    async void PatchCopyError_Click(object? sender, RoutedEventArgs e)
    {
        if (Clipboard is { } clipboard)
            await clipboard.SetTextAsync(PatchStatusTitle.Text + "\n" + PatchStatusBody.Text);
    }

    // ----------------------------------- Active patch job card

    /// <summary>Fetch the account's active patch job and re-render the card.
    /// Called when the Game window opens or is raised, after a patch step and
    /// when the user asks for a refresh — never from a background polling timer.</summary>
    internal async Task RefreshActiveJobAsync(string reason)
    {
        // The parameterless constructor leaves the context unset, so a window built that way does
        // nothing here.
        if (_ctx is null) return;
        var job = await MacPatchJobs.GetActiveAsync(_ctx.Host, _ctx.Host.Logger.Info);
        // The fetch may resume off the UI thread, so the state changes and rendering are
        // marshalled back to it.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _activeJob = job;
            // Reset stall memory whenever the row changes percent, so the UI
            // doesn't claim "stuck for N minutes" right after real progress.
            if (job is not null)
            {
                // Stall time restarts only when the job or its percent changes, so a job sitting
                // at 40% for five minutes of refreshes still counts as five minutes stalled.
                if (!string.Equals(_stallJobId, job.JobId, StringComparison.Ordinal)
                    || _stallPercent != job.OverallProgressPercent)
                {
                    _stallJobId = job.JobId;
                    _stallPercent = job.OverallProgressPercent;
                    _stallSince = DateTime.UtcNow;
                }
            }
            _ctx.Host.Logger.Info($"[mac-integrations] [active-job] render reason={reason} jobId={job?.JobId ?? "(none)"} status={job?.Status ?? "-"}");
            RenderActiveJob();
        });
    }

    /// <summary>Sync the card to the tracker's current in-memory job. The
    /// background poller already fetched it, so this never hits the cloud and
    /// keeps the progress bar / build counter moving while the window is open.</summary>
    void RefreshActiveJobFromTracker()
    {
        var current = MacIntegrations.Tracker?.CurrentJob;
        if (current is null)
        {
            // When the tracker drops a job that the card still shows as running, one cloud fetch
            // confirms its final state; a terminal row needs no fetch.
            if (_activeJob is not null && !MacPatchJobs.IsTerminal(_activeJob.Status))
                _ = RefreshActiveJobAsync("tracker_cleared");
            return;
        }
        var summary = current.ToSummary();
        // The card is re-rendered on every tracker tick, but the stored row is replaced only when
        // the id, status or percent differ.
        if (_activeJob is null
            || _activeJob.JobId != summary.JobId
            || _activeJob.Status != summary.Status
            || _activeJob.OverallProgressPercent != summary.OverallProgressPercent)
        {
            // Keep stall-detection memory in sync with the percent the UI
            // shows — same rationale as the cold-fetch path above.
            if (!string.Equals(_stallJobId, summary.JobId, StringComparison.Ordinal)
                || _stallPercent != summary.OverallProgressPercent)
            {
                _stallJobId = summary.JobId;
                _stallPercent = summary.OverallProgressPercent;
                _stallSince = DateTime.UtcNow;
            }
            _activeJob = summary;
        }
        RenderActiveJob();
    }

    /// <summary>Whether a patch-job row is an RPG Maker MZ job. Used to match
    /// the active-job card to the current game.</summary>
    bool IsMzJob(GamePatchActiveJobSummary job)
        => string.Equals(job.Engine, "RPGMakerMZ", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the current <c>_game</c> fits the active-job row. For an
    /// MZ job the game must be MZ; for any other job it must be an app.asar game.
    /// Null game → false, so a stale row hides until the user picks a game.</summary>
    bool GameMatchesJob(GamePatchActiveJobSummary job)
    {
        // Jobs are matched by engine only, not by game path, so any MZ game satisfies an MZ job.
        if (IsMzJob(job)) return _game?.RpgMakerMz is not null;
        return _game?.AsarGameFolder is not null;
    }

    void RenderActiveJob()
    {
        var job = _activeJob;
        // A terminal job still linked to this account would otherwise sit in
        // the card forever (especially after a cancel). Hide it.
        ActiveJobCard.IsVisible = job is not null && !MacPatchJobs.IsTerminal(job.Status);
        if (job is null || !ActiveJobCard.IsVisible) return;

        var (title, body) = MacPatchJobs.Describe(job);
        var matchesCurrentGame = GameMatchesJob(job);

        // A job the tracker marks stuck, or whose percent has not moved for three
        // minutes, can be cancelled from here — unless it is ready to install.
        var currentProgress = MacIntegrations.Tracker?.CurrentJob;
        // A job counts as too slow either when the tracker flags this same job as stuck or
        // stalled, or when its percent has not changed for three minutes; a job ready to install
        // is never cancellable from here.
        var tooSlowToProceed = ((currentProgress is not null
            && string.Equals(currentProgress.JobId, job.JobId, StringComparison.Ordinal)
            && (currentProgress.IsStuck || currentProgress.IsStalledInProgress))
            || (string.Equals(_stallJobId, job.JobId, StringComparison.Ordinal)
                && DateTime.UtcNow - _stallSince >= TimeSpan.FromMinutes(3)))
            && !MacPatchJobs.IsReadyToInstall(job.Status);
        // Cancel is offered during the upload phase too, not only when the job looks stuck.
        var needsLocal = MacPatchJobs.IsUploadPhase(job.Status) || tooSlowToProceed;
        var notUploading = job.Status is not ("waiting_for_upload" or "uploading");
        // The upload phase keeps the text from Describe; only later phases get the "stuck, can
        // cancel" wording.
        if (tooSlowToProceed && !MacPatchJobs.IsUploadPhase(job.Status))
        {
            title = "แปลไฟล์เกม";
            body = "งานนี้ค้างอยู่และไม่มีความคืบหน้าสักพักแล้ว สามารถยกเลิกเพื่อเริ่มใหม่ได้";
        }

        ActiveJobTitle.Text = title;
        // Outside upload, a job for a different engine tells the user which game to pick and which
        // button to press; a blank title falls back to "the original game".
        ActiveJobBody.Text = notUploading && !matchesCurrentGame
            ? body + "\n" + $"เลือกเกม {(string.IsNullOrEmpty(job.GameTitle) ? "เดิม" : job.GameTitle)} ก่อน แล้วกด " + (MacPatchJobs.IsReadyToInstall(job.Status) ? "ติดตั้งแพตช์" : "ติดตามงานต่อ")
            : body;
        ActiveJobRows.Text = MacPatchJobs.Rows(job);

        var busy = MacIntegrations.PatchRunningLocally;
        // The resume button is offered whenever the job is not uploading; a local
        // build in progress disables it.
        var recoveryNeeded = MacPatchJobs.NeedsRecovery(job.Status);
        // Recovery shows the button even while uploading, since it asks for the folder itself
        // rather than needing the current game.
        ActiveJobResumeButton.IsVisible = notUploading || recoveryNeeded;
        ActiveJobResumeButton.Content = recoveryNeeded
            ? RecoverButtonText
            : MacPatchJobs.IsReadyToInstall(job.Status) ? "ติดตั้งแพตช์" : "ติดตามงานต่อ";
        // A local build in progress disables resume, and so does a non-matching game unless
        // recovery is needed.
        ActiveJobResumeButton.IsEnabled = (recoveryNeeded || matchesCurrentGame) && !busy;
        ActiveJobCancelButton.IsVisible = needsLocal;
        // Cancel is re-enabled on every render, which undoes the disable set during a cancel
        // attempt.
        ActiveJobCancelButton.IsEnabled = true;
    }

    /// <summary>Recover a dropped local patch build using the folder the user picks.
    /// A folder that merely holds the game's .app bundle is accepted too, so the
    /// real bundle underneath is found instead of failing on a wrapper directory.</summary>
    async Task RecoverActiveJobAsync(GamePatchActiveJobSummary job)
    {
        // Prefer the game chosen on this page when it matches the job.
        MacGameInfo? game = _game is not null && GameMatchesJob(job) ? _game : null;
        if (game is null)
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = RecoverButtonText,
                AllowMultiple = false,
            });
            var folder = folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
            if (string.IsNullOrEmpty(folder))
            {
                _ctx.Host.Logger.Info("[mac-integrations] [patch-recovery-ui] folder_select_cancelled");
                return;
            }
            // Inspecting the folder touches the disk, so it runs off the UI thread.
            game = await Task.Run(() => InspectForRecovery(folder!, job));
            _ctx.Host.Logger.Info($"[mac-integrations] [patch-recovery-ui] folder_selected jobId={job.JobId} folder={folder} " +
                $"game={game?.Path ?? "(none)"} mz={game?.RpgMakerMz is not null} asar={game?.AsarGameFolder is not null}");
        }
        // The job's own style is reused; a job without one falls back to the general style.
        var styleId = string.IsNullOrWhiteSpace(job.StyleId) ? "general" : job.StyleId!;
        bool ok;
        if (IsMzJob(job) && game?.RpgMakerMz is { } layout)
        {
            // The flow is created here if this page never bound one, but the status event is not
            // subscribed for a flow created this way.
            _patch ??= MacIntegrations.MzFlow(_ctx.Host);
            ok = await RunStepAsync(() => _patch.RecoverAsync(job.JobId, job.GameTitle, layout));
        }
        else if (!IsMzJob(job) && game?.AsarGameFolder is { } asarFolder)
        {
            _asar ??= MacIntegrations.AsarFlow(_ctx.Host);
            ApplySpeakerNamesOption("recovery");
            ok = await RunStepAsync(() => _asar.RecoverAsync(job.JobId, job.GameTitle, asarFolder, styleId));
        }
        else
        {
            await IntegrationDialog.ShowMessageAsync(this, "โฟลเดอร์เกมนี้ไม่ตรงกับงานแปลเดิม", "กรุณาเลือกโฟลเดอร์เกมที่ใช้สร้างงานนี้");
            return;
        }
        _patchStep = ok ? PatchStep.Done : PatchStep.Error;
        RenderPatch();
        await RefreshActiveJobAsync("after_recovery");
    }

    internal MacGameInfo? InspectForRecovery(string path, GamePatchActiveJobSummary job)
    {
        bool Matches(MacGameInfo? g)
            => g is not null && (IsMzJob(job) ? g.RpgMakerMz is not null : g.AsarGameFolder is not null);
        // Check the picked path itself first.
        var game = _games.Inspect(path);
        // A path that matches, or one that is not a directory, is returned as inspected, even when
        // null or the wrong engine.
        if (Matches(game) || !Directory.Exists(path)) return game;
        try
        {
            // The pick is often the folder holding the game's .app bundle, so look at
            // the bundles here, preferring ones whose name matches the job's title.
            var title = (job.GameTitle ?? string.Empty).Trim();
            // Bundles whose name contains the job title sort first; with an empty title the order
            // is whatever enumeration gives. At most 12 are inspected.
            var bundles = Directory.EnumerateDirectories(path, "*.app", SearchOption.TopDirectoryOnly)
                .OrderByDescending(b => title.Length > 0
                    && Path.GetFileNameWithoutExtension(b).Contains(title, StringComparison.OrdinalIgnoreCase))
                .Take(12).ToList();
            foreach (var bundle in bundles)
            {
                var candidate = _games.Inspect(bundle);
                if (Matches(candidate))
                {
                    _ctx.Host.Logger.Info("[mac-integrations] [patch-recovery-ui] folder holds the game bundle " + bundle);
                    return candidate;
                }
            }
        }
        catch (Exception ex)
        {
            _ctx.Host.Logger.Info($"[mac-integrations] [patch-recovery-ui] bundle look-up failed {ex.GetType().Name}: {ex.Message}");
        }
        // With no matching bundle the original inspection comes back, which the caller then
        // rejects as the wrong engine.
        return game;
    }

    async void ActiveJobResume_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var job = _activeJob;
            if (job is null) return;
            if (MacPatchJobs.NeedsRecovery(job.Status))
            {
                _ctx.Host.Logger.Info($"[mac-integrations] [patch-recovery-ui] recover_clicked jobId={job.JobId} engine={job.Engine} status={job.Status}");
                ActiveJobResumeButton.IsEnabled = false;
                try { await RecoverActiveJobAsync(job); }
                finally { RenderActiveJob(); }
                return;
            }
            _ctx.Host.Logger.Info($"[mac-integrations] [active-job] resume_clicked jobId={job.JobId} engine={job.Engine} status={job.Status}");
            ActiveJobResumeButton.IsEnabled = false;
            if (IsMzJob(job) && _game?.RpgMakerMz is { } layout)
            {
                _patch ??= MacIntegrations.MzFlow(_ctx.Host);
                var mzResumed = await RunStepAsync(() => _patch.ResumeAsync(job.JobId, job.GameTitle, layout));
                _patchStep = mzResumed ? PatchStep.Done : PatchStep.Error;
            }
            else if (!IsMzJob(job) && _game?.AsarGameFolder is { } folder)
            {
                _asar ??= MacIntegrations.AsarFlow(_ctx.Host);
                var resumed = await RunStepAsync(() => _asar.ResumeAsync(job.JobId, folder));
                _patchStep = resumed ? PatchStep.Done : PatchStep.Error;
            }
            else return;
            RenderPatch();
            await RefreshActiveJobAsync("after_resume");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _ctx.Host.Logger.Info($"[mac-integrations] [active-job] resume failed {ex.GetType().Name}: {ex.Message}");
        }
    }

    async void ActiveJobCancel_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var job = _activeJob;
            if (job is null) return;
            _ctx.Host.Logger.Info($"[mac-integrations] [patch-cancel-ui] clicked jobId={job.JobId}");
            var confirmed = await IntegrationDialog.ConfirmAsync(this, "ยกเลิกงานแปล",
                "ต้องการยกเลิกงานแปลไฟล์เกมนี้หรือไม่?\nหากยังไม่ได้เริ่มแปล ระบบจะคืนเครดิตที่จองไว้", "ยกเลิกงานแปล", "ทำต่อ", true);
            if (!confirmed)
            {
                _ctx.Host.Logger.Info($"[mac-integrations] [patch-cancel-ui] dismissed jobId={job.JobId}");
                return;
            }
            ActiveJobCancelButton.IsEnabled = false;
            var (ok, message) = await MacPatchJobs.CancelAsync(_ctx.Host, job.JobId, _ctx.Host.Logger.Info);
            if (ok)
            {
                // Forget the job everywhere — the server side is already cancelled.
                if (_patch?.ActiveJobId == job.JobId) _patch.ClearJob();
                if (_asar?.ActiveJobId == job.JobId) _asar.ClearJob();
                if (MacIntegrations.Tracker?.CurrentJob?.JobId == job.JobId)
                    MacIntegrations.Tracker.ClearActiveJob("user_cancel");
                // Best-effort cloud refresh so credits/ledger match reality.
                _ = Task.Run(async () => { try { await _ctx.Shell.RefreshCreditsAsync(); } catch { } });
                _ctx.Shell.SetStatus(message);
                await IntegrationDialog.ShowMessageAsync(this, "ยกเลิกงานแปล", message);
            }
            else
            {
                await IntegrationDialog.ShowMessageAsync(this, "ยกเลิกงานไม่สำเร็จ", message);
            }
            // The card is refreshed whether or not the cancel worked, so it shows the server's
            // current state.
            await RefreshActiveJobAsync("after_cancel");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _ctx.Host.Logger.Info($"[mac-integrations] [active-job] cancel failed {ex.GetType().Name}: {ex.Message}");
        }
    }

    async void ActiveJobRefresh_Click(object? sender, RoutedEventArgs e)
    {
        await RefreshActiveJobAsync("user_refresh");
    }

    // ------------------------------------------------------------ hook

    void RenderHook()
    {
        var usable = _game?.HookText == true;
        // The hook counts as running only for the game on screen, compared by Ren'Py game folder.
        var running = _hook.IsRunning && _game is not null
            && string.Equals(_hook.Game?.RenPyGameFolder, _game.RenPyGameFolder, StringComparison.Ordinal);

        HookCard.Opacity = usable ? 1.0 : 0.55;
        HookStartButton.IsEnabled = usable && !running;
        HookStopButton.IsEnabled = running;
        // Restart needs a real bundle to launch.
        HookRestartButton.IsEnabled = running && _game?.BundlePath is not null;
        // Uninstall stays available whenever this game supports the hook, so the
        // user can clean up a stale hook they no longer want.
        HookUninstallButton.IsEnabled = usable;

        if (!usable)
        {
            HookStatusText.Text = _game is null
                ? "เลือกเกม Ren'Py เพื่อใช้ Hook Text"
                : "Hook Text ใช้ไม่ได้กับเกมนี้ — บน macOS รองรับเฉพาะเกม Ren'Py (เกมอื่นใช้ OCR)";
            HookDot.Fill = Brush.Parse("#6F83A3");
        }
        else if (running)
        {
            HookStatusText.Text = string.IsNullOrEmpty(_hook.StatusText) ? "กำลังทำงาน" : _hook.StatusText;
            HookDot.Fill = Brush.Parse(_hook.State switch
            {
                HookRunState.Connected => "#22C55E",
                HookRunState.Failed => "#FB7185",
                _ => "#FACC15",
            });
        }
        else
        {
            // A failure reason is shown only when it belongs to this game's folder; otherwise the
            // idle prompt appears.
            HookStatusText.Text = _hook.State == HookRunState.Failed && string.Equals(_hook.Game?.RenPyGameFolder, _game?.RenPyGameFolder, StringComparison.Ordinal)
                ? _hook.StatusText
                : "พร้อมเริ่ม — กด เริ่มแปล แล้วเปิดเกม (ถ้าเกมเปิดอยู่ต้องปิด-เปิดใหม่หนึ่งครั้ง)";
            HookDot.Fill = Brush.Parse(_hook.State == HookRunState.Failed ? "#FB7185" : "#6F83A3");
        }

        HookCounterText.Text = running
            ? $"แปลแล้ว {_hook.LinesTranslated} บรรทัด · เครดิตรอบนี้ {_hook.Billing.CreditsCharged} · ตัวอักษร {_hook.Billing.TotalBillableChars:N0}"
            : string.Empty;
        HookLastLineText.Text = running ? _hook.LastThai ?? string.Empty : string.Empty;
        FooterText.Text = running
            ? $"Hook: {_hook.HookPath} · พอร์ต {_hook.Port} · หยุดได้ด้วย {MacCaptureHotkeyLabels.For(_ctx.Host.Settings.Hotkeys, MacHotkeyAction.Stop)}"
            : _game is null || _game.HookText
                ? "Hook Text ติดตั้งไฟล์ tgt_text_hook.rpy ในโฟลเดอร์ game/ ของเกม แล้วรับข้อความผ่าน 127.0.0.1 เท่านั้น"
                : _game.FilePatch ? "แปลไฟล์เกมจะสำรองไฟล์เดิมไว้ก่อนติดตั้งแพตช์ — กด คืนไฟล์เดิม เพื่อย้อนกลับได้ทุกเมื่อ"
                : string.Empty;
    }

    void OnHookStatus(string status) => Dispatcher.UIThread.Post(RenderHook);

    void OnHookLine(string source, string thai) => Dispatcher.UIThread.Post(RenderHook);

    // ------------------------------------------------------------ button handlers

    async void PickFile_Click(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "เลือกไฟล์เกม...",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("เกม") { Patterns = ["*.app", "*.exe", "*.gba", "*.iso", "*.pck", "*.pak", "*.uproject", "*.rpa", "*.rpy"] },
                FilePickerFileTypes.All,
            ],
        });
        if (files.Count == 0) return;
        await InspectAsync(files[0].TryGetLocalPath());
    }

    async void PickFolder_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "เลือกโฟลเดอร์เกม...",
            AllowMultiple = false,
        });
        if (folders.Count == 0) return;
        await InspectAsync(folders[0].TryGetLocalPath());
    }

    async Task InspectAsync(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        _ctx.Host.Logger.Info("[mac-integrations] game picked path=" + path);
        await _games.DescribeAsync(path, default);
        SetGame(_games.Last);
    }

    async void HookStart_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_game is null) return;
            // Ask once before the hook file goes into the game.
            HookStartButton.IsEnabled = false;
            var allowed = await MacIntegrations.ConfirmHookInstallAsync(_game,
                (title, body, okText, cancelText) => IntegrationDialog.ConfirmAsync(this, title, body, okText, cancelText, false),
                _ctx.Host.Logger.Info);
            if (!allowed) { RenderHook(); return; }
            var ok = await _hook.StartAsync(_game);
            RenderHook();
            // A failed Start still leaves the service in Failed — surface the
            // reason on top of the inline row.
            if (!ok && _hook.State == HookRunState.Failed)
                await IntegrationDialog.ShowMessageAsync(this, "Hook Text", _hook.StatusText);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _ctx.Host.Logger.Info($"[mac-integrations] hook start handler failed {ex.GetType().Name}: {ex.Message}");
            // The hook is stopped after an unexpected error so it does not stay half-started.
            _hook.Stop("start_exception");
            RenderHook();
        }
    }

    void HookStop_Click(object? sender, RoutedEventArgs e)
    {
        _hook.Stop("user_stop");
        RenderHook();
    }

    /// <summary>Close the running game and launch it again, so a freshly installed
    /// tgt_text_hook.rpy is loaded. The warning matters: quitting without saving loses
    /// progress, and some games ask a confirmation — answer it in the game.</summary>
    async void HookRestart_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (!await IntegrationDialog.ConfirmAsync(this, "รีสตาร์ทเกม",
                    "ปิดเกมแล้วเปิดใหม่ เพื่อให้ Ren'Py โหลด Hook Text?\nบันทึกเกมก่อน — ความคืบหน้าที่ยังไม่ได้บันทึกอาจหายไป\nถ้าเกมถามยืนยันการออก ให้กดยืนยันในเกม", "รีสตาร์ทเกม", "ยกเลิก", false))
                return;
            HookRestartButton.IsEnabled = false;
            await _hook.RestartGameAsync();
            RenderHook();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _ctx.Host.Logger.Info($"[mac-integrations] hook restart failed {ex.GetType().Name}: {ex.Message}");
        }
    }

    async void HookUninstall_Click(object? sender, RoutedEventArgs e)
    {
        if (_game is null) return;
        if (!await IntegrationDialog.ConfirmAsync(this, "ถอด Hook Text",
                "ลบไฟล์ Hook Text ออกจากเกมนี้? (เกมจะกลับเป็นแบบเดิม ต้องปิด-เปิดเกมใหม่)", "ถอด Hook Text", "ยกเลิก", false))
            return;
        var result = _hook.Uninstall(_game);
        var message = result.Ok ? "ถอด Hook Text แล้ว" : "ถอด Hook Text ไม่สำเร็จ — " + result.Reason;
        // The inline status row also shows this; a failure also gets a dialog.
        _ctx.Shell.SetStatus(message);
        if (!result.Ok)
            await IntegrationDialog.ShowMessageAsync(this, "ถอด Hook Text", message);
        RenderHook();
    }

    /// <summary>Headless button driver for self-tests.</summary>
    internal void ClickForTest(string button)
    {
        switch (button)
        {
            case "uninstall": HookUninstall_Click(null, new RoutedEventArgs()); break;
            case "restart": HookRestart_Click(null, new RoutedEventArgs()); break;
            case "cancel-job": ActiveJobCancel_Click(null, new RoutedEventArgs()); break;
        }
    }

    /// <summary>Self-test helper: paint the active-job card from a synthetic row
    /// without going to the cloud. Stall memory is reset so the stall check
    /// uses the freshly-supplied row, not the last test run's leftovers.</summary>
    internal void ShowActiveJobForTest(GamePatchActiveJobSummary job)
    {
        _activeJob = job;
        _stallJobId = job.JobId;
        _stallPercent = job.OverallProgressPercent;
        _stallSince = DateTime.UtcNow;
        RenderActiveJob();
    }

    internal (bool Visible, string Title, bool ResumeVisible, bool ResumeEnabled, bool CancelVisible) ActiveJobCardState =>
        (ActiveJobCard.IsVisible,
         ActiveJobTitle.Text ?? "",
         ActiveJobResumeButton.IsVisible,
         ActiveJobResumeButton.IsEnabled,
         ActiveJobCancelButton.IsVisible);

    void OverlayVisible_Changed(object? sender, RoutedEventArgs e)
    {
        // This skips the write while the constructor seeds the checkbox, and for a window that has
        // no context.
        if (_loading || _ctx is null) return;
        _ctx.Host.Settings.HookOverlayVisibleEnabled = OverlayVisibleCheck.IsChecked == true;
        _ctx.Host.SaveSettings();
    }

    void Close_Click(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The numeric values are not used by the shown code; only the names drive the flow.
    /// </summary>
    enum PatchStep
    {
        Initial = 0,
        ScanReady = 1,
        QuoteReady = 2,
        Busy = 3,
        Done = 4,
        Error = 5,
    }
}
