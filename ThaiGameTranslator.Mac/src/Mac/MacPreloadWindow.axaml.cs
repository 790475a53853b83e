/*
 * Drives a startup splash from StartupStepProgress callbacks: ApplyProgress moves each callback
 * onto the UI thread, rewrites the status line, sizes the progress fill, picks a mascot mood and,
 * for mapped step ids, advances one checklist row. Per-cluster status lives in a dictionary and
 * only moves up the StepStatus order. A one-second timer, started when the shell joins the visual
 * tree and stopped on detach or close, turns the mood sleepy after 12 seconds without a callback.
 * Left-button presses drag the window, and BeginCloseAsync hides it before closing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using ThaiGameTranslator.Mac.Services.Account;

namespace ThaiGameTranslator.Mac;

/// <summary>
/// Startup preload splash: a frameless 720×460 window with a mascot, the
/// startup status line, per-step checklist rows and a version footer.
///
/// Mascot expression is derived from progress state: idle cyan while working,
/// scanning while the OCR engine runs, happy once the app opens or progress
/// reaches 100%, confused on a warning or error, and sleepy (dimmer disc)
/// after 12s without progress callbacks.
/// </summary>
public sealed partial class MacPreloadWindow : Window
{
    /// <summary>
    /// Values are ordered by precedence, and ApplyProgress keeps the larger of the stored and new
    /// status. A cluster not yet stored reads as the default 0, so any first status wins. A Done
    /// after a Warn leaves the row at Warn, and Error is never replaced.
    /// </summary>
    private enum StepStatus
    {
        Pending = 1,
        Active = 2,
        Done = 3,
        Warn = 4,
        Error = 5
    }

    // Step ids are routed to one of five checklist clusters; per-cluster
    // status is held so later events never rewind a row to an earlier state.
    // Steps without a cluster only update the status line and mood.
    private static readonly Dictionary<string, string> StepIdToCluster = new(StringComparer.Ordinal)
    {
        ["app_init"] = "core",
        ["api_connect"] = "core",
        ["account"] = "core",
        ["license"] = "account",
        ["credits"] = "account",
        ["ocr_engine"] = "ocr",
        ["browser_bridge"] = "translate",
        ["hook_capture"] = "translate",
        ["window_scan"] = "translate",
        ["open_app"] = "bridge"
    };

    /// <summary>
    /// Last merged status per cluster key; empty until a mapped step reports.
    /// </summary>
    private readonly Dictionary<string, StepStatus> _clusterState;
    /// <summary>
    /// Keys must match the cluster names in StepIdToCluster or UpdateStep skips the row; control
    /// names differ from keys, e.g. "core" drives the Account controls.
    /// </summary>
    private readonly Dictionary<string, (TextBlock Icon, TextBlock Label)> _rows;
    private readonly DispatcherTimer _sleepyWatchdog;
    /// <summary>
    /// Set at construction and on each ApplyProgress call; the watchdog measures the sleepy delay
    /// from it.
    /// </summary>
    private DateTime _lastProgressUtc;
    private static readonly TimeSpan SleepyAfter = TimeSpan.FromSeconds(12);
    /// <summary>
    /// Clamped fraction kept so the fill can be recomputed when the track resizes.
    /// </summary>
    private double _progress;

    internal string Mood { get; private set; } = "idle";
    internal bool ShowsSprite => MascotSprite.IsVisible && MascotSprite.HasFrames;

    public MacPreloadWindow()
    {
        InitializeComponent();
        _clusterState = new Dictionary<string, StepStatus>(StringComparer.Ordinal);
        _rows = new Dictionary<string, (TextBlock Icon, TextBlock Label)>(StringComparer.Ordinal)
        {
            ["core"] = (AccountState, AccountLabel),
            ["account"] = (LicenseState, LicenseLabel),
            ["ocr"] = (OcrState, OcrLabel),
            ["translate"] = (ExtensionState, ExtensionLabel),
            ["bridge"] = (OpenAppState, OpenAppLabel),
        };
        _lastProgressUtc = DateTime.UtcNow;
        // One-second ticks mean sleepy shows between 12 and 13 seconds after the last callback.
        _sleepyWatchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _sleepyWatchdog.Tick += SleepyWatchdog_Tick;
        PreloadShell.AttachedToVisualTree += PreloadShell_AttachedToVisualTree;
        PreloadShell.DetachedFromVisualTree += PreloadShell_DetachedFromVisualTree;
        ProgressTrack.SizeChanged += ProgressTrack_SizeChanged;
        PointerPressed += MacPreloadWindow_PointerPressed;
    }

    public void SetVersion(string version, string channel)
    {
        // Example: SetVersion("1.2", " ") yields "v1.2 • stable".
        VersionText.Text =
            "v" + version + " • " + (string.IsNullOrWhiteSpace(channel) ? "stable" : channel);
    }

    public void SetHeading(string text)
    {
        HeadingText.Text = text ?? string.Empty;
    }

    // General-purpose footer status line.
    public void SetStatusLine(string text)
    {
        StatusText.Text = text ?? string.Empty;
    }

    public void ApplyProgress(StartupStepProgress progress)
    {
        if (progress == null) return;

        // Callbacks may arrive off the UI thread; Post queues the same call there and returns at
        // once, so the update lands later.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ApplyProgress(progress));
            return;
        }

        _lastProgressUtc = DateTime.UtcNow;

        // OCR warnings are collapsed into a stable one-liner so the footer
        // does not show the raw message.
        if (progress.StepId == "ocr_engine"
            && progress.State == StartupStepState.Warning)
        {
            SetStatusLine("กำลังเตรียม OCR ต่อในพื้นหลัง...");
        }
        else
        {
            // Example: Title "OCR", Description "Loading", Message "x" gives "OCR: Loading — x"; a
            // blank message shows the description alone.
            var detail = string.IsNullOrWhiteSpace(progress.Message)
                ? progress.Description
                : progress.Description + " — " + progress.Message;
            SetStatusLine(progress.Title + ": " + detail);
        }
        // Percent 45 becomes 0.45; values outside 0 to 100 are clamped in SetProgress.
        SetProgress(progress.Percent / 100.0);
        SetMood(DeriveMood(progress));

        // Unmapped step ids stop here, after the status line, bar and mood are updated.
        if (!StepIdToCluster.TryGetValue(progress.StepId, out var cluster))
            return;

        // Unlisted states map to Pending, which can never override a stored status.
        var status = progress.State switch
        {
            StartupStepState.Running => StepStatus.Active,
            StartupStepState.Success => StepStatus.Done,
            StartupStepState.Warning => StepStatus.Warn,
            StartupStepState.Error => StepStatus.Error,
            _ => StepStatus.Pending
        };
        _clusterState.TryGetValue(cluster, out var stored);
        // Example: stored Warn (4) and incoming Done (3) keep Warn.
        var merged = status >= stored ? status : stored;
        _clusterState[cluster] = merged;
        UpdateStep(cluster, merged);
    }

    private void SetProgress(double fraction)
    {
        _progress = Math.Clamp(fraction, 0, 1);
        ApplyProgressWidth();
    }

    private void ApplyProgressWidth()
    {
        // Before layout the track width is 0, so 500 is used until SizeChanged reapplies the
        // width. Example: width 302 and progress 0.5 give a fill of 150.
        var innerWidth = ProgressTrack.Bounds.Width > 0
            ? ProgressTrack.Bounds.Width - 2
            : 500;
        ProgressFill.Width = Math.Max(0, innerWidth * _progress);
    }

    private void UpdateStep(string key, StepStatus status)
    {
        if (!_rows.TryGetValue(key, out var row)) return;

        var (icon, label) = row;
        // Cleared first so only a row currently Active keeps the pulse class.
        icon.Classes.Remove("activeStepPulse");

        switch (status)
        {
            case StepStatus.Pending:
                icon.Text = "○";
                icon.Foreground = Brush.Parse("#3A4961");
                label.Foreground = Brush.Parse("#A9BDD6");
                label.Opacity = 0.65;
                break;
            case StepStatus.Active:
                icon.Text = "●";
                icon.Foreground = Brush.Parse("#22D3EE");
                icon.Classes.Add("activeStepPulse");
                label.Foreground = Brush.Parse("#F8FAFC");
                label.Opacity = 1.0;
                break;
            case StepStatus.Done:
                icon.Text = "✓";
                icon.Foreground = Brush.Parse("#4ADE80");
                label.Foreground = Brush.Parse("#F8FAFC");
                label.Opacity = 0.92;
                break;
            case StepStatus.Warn:
                icon.Text = "!";
                icon.Foreground = Brush.Parse("#FACC15");
                label.Foreground = Brush.Parse("#FACC15");
                label.Opacity = 1.0;
                break;
            case StepStatus.Error:
                icon.Text = "×";
                icon.Foreground = Brush.Parse("#FB7185");
                label.Foreground = Brush.Parse("#FB7185");
                label.Opacity = 1.0;
                break;
        }
    }

    private void PreloadShell_AttachedToVisualTree(object? sender, EventArgs e)
    {
        PreloadShell.Opacity = 1.0;
        // The watchdog runs only while the shell is in the visual tree.
        _sleepyWatchdog.Start();
    }

    private void PreloadShell_DetachedFromVisualTree(object? sender, EventArgs e)
    {
        _sleepyWatchdog.Stop();
    }

    private void SleepyWatchdog_Tick(object? sender, EventArgs e)
    {
        // Sleepy is reapplied on each later tick and stays until the next ApplyProgress sets a
        // derived mood.
        if (DateTime.UtcNow - _lastProgressUtc >= SleepyAfter)
            SetMood("sleepy");
    }

    /// <summary>
    /// Swap the mascot expression. "sleepy" maps to "idle" for the sprite
    /// frames; the halo colours and disc opacity follow the mood.
    /// </summary>
    internal void SetMood(string mood)
    {
        Mood = mood;

        // The sprite has no sleepy frames, so it shows idle while the halo and disc use the sleepy
        // values.
        MascotSprite.Mood = mood == "sleepy" ? "idle" : mood;

        (string Disc, string Aura, double Opacity) halo = mood switch
        {
            "happy" => ("#264ADE80", "#804ADE80", 1.0),
            "confused" => ("#26FACC15", "#80FACC15", 1.0),
            "sleepy" => ("#1418CBE8", "#4018CBE8", 0.55),
            "scanning" => ("#3322D3EE", "#A022D3EE", 1.0),
            _ => ("#2618CBE8", "#8018CBE8", 1.0)
        };
        MascotAura.Background = Brush.Parse(halo.Disc);
        MascotAura.BoxShadow = BoxShadows.Parse("0 0 30 8 " + halo.Aura);
        MascotDisc.Opacity = halo.Opacity;
    }

    private void MacPreloadWindow_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a window drag; other buttons are ignored.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }

    private void ProgressTrack_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ApplyProgressWidth();
    }

    private static string DeriveMood(StartupStepProgress p)
    {
        // Checks run in order: open_app success or 100% wins over everything, so a warning at 100%
        // is happy, and OCR running is scanning before the warning test.
        if (p.StepId == "open_app" &&
            p.State == StartupStepState.Success)
            return "happy";
        if (p.Percent >= 100)
            return "happy";
        if (p.StepId == "ocr_engine" &&
            p.State == StartupStepState.Running)
            return "scanning";
        return p.State is StartupStepState.Warning or StartupStepState.Error
            ? "confused"
            : "idle";
    }

    // Exit the splash with a brief opacity fade before closing.
    public async Task BeginCloseAsync()
    {
        // Stopped first so a tick during the close delay cannot change the mood.
        _sleepyWatchdog.Stop();
        Opacity = 0;
        // The window stays open for 220 ms at zero opacity before Close; awaiting callers resume
        // only after Close has run.
        await Task.Delay(220);
        Close();
    }
}
