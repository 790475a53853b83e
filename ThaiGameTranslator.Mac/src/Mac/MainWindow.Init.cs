/*
 * Builds the main window shell. The constructor creates the platform services and the shared
 * ShellContext, then adds every mode view hidden to the content slot and fills the rail in
 * RailModes order. It also subscribes to translator, session and update events and restores the
 * saved layout and mode. OnWindowOpened does the first-show work once, and ReleaseServices undoes
 * the subscriptions and stops the native services once, after which a late Opened event does
 * nothing. The rest throttles licence re-reads and drives the command palette.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Account;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Mac.Views.Shell;

namespace ThaiGameTranslator.Mac;

public sealed partial class MainWindow : Window, IShell, IShellNotifier
{
    private const string CaptureModeTag = "WindowCapture";
    private const string VideoTag = "VideoTranslate";
    private const string DefaultEngineText = "Cloud";
    private const string SecureInputAlertKey = "hotkeys-secure-input";
    private const int PanelLimit = 500;
    private const double MinPanelHeight = 120;
    private const double DefaultPanelHeight = 220;
    private const double RailExpandedWidth = 232;
    private const double RailCollapsedWidth = 68;
    /// <summary>
    /// Avalonia path data for the rail toggle arrow: three points forming a left-pointing chevron,
    /// mirrored in RailChevronRight.
    /// </summary>
    private const string RailChevronLeft = "M 6,0 L 0,5 L 6,10";
    private const string RailChevronRight = "M 0,0 L 6,5 L 0,10";
    /// <summary>
    /// RetryLicenseIfStale compares against this with a strict less-than, so a retry exactly one
    /// minute after the last one is allowed.
    /// </summary>
    private static readonly TimeSpan LicenseRetryEvery = TimeSpan.FromMinutes(1);

    /// <summary>Rail order and glyph of every mode tag.</summary>
    private static readonly (string Tag, string Glyph)[] RailModes =
    [
        (CaptureModeTag, "▣"), ("ScreenReader", "◉"), ("DocumentTranslate", "▤"), (VideoTag, "▶"),
        ("Audio", "♪"), ("MeetingRecord", "●"), ("LiveInterpreter", "⇄"),
    ];

    private readonly MacAppHost _host;
    private readonly ShellContext _context;
    private readonly MacMascotService _mascot;
    private readonly MacGlobalHotkeys _hotkeys;
    private readonly MacPlatformBridge _platform;
    private readonly MacSpeechService _speech;
    private readonly ShellAlertCenter _alerts = new();
    private readonly List<IModeView> _views = new();
    /// <summary>
    /// One view may claim several tags, and a later view claiming an already used tag replaces the
    /// earlier mapping.
    /// </summary>
    private readonly Dictionary<string, IModeView> _viewByTag = new(StringComparer.Ordinal);
    private readonly CaptureModeView _captureView;
    private readonly ScreenReaderModeView _screenReaderView;
    private readonly List<(string Id, string Title, Func<Task> Run)> _commands = new();
    private readonly object _commandsGate = new();
    private readonly List<PanelEntry> _panel = new();
    private readonly Dictionary<string, FieldInfo?> _busyMembers = new(StringComparer.Ordinal);
    private readonly HashSet<string> _busyProbeLogged = new(StringComparer.Ordinal);

    private IModeView? _activeView;
    private string _activeTag = CaptureModeTag;
    private ShellWindowState _windowState;
    private ShellPanelTab _panelTab = ShellPanelTab.Log;
    private double _panelHeight;
    private string _statusFull = string.Empty;
    private ShellActivityGuard? _activityGuard;
    private ShellToastWindow? _toast;
    private MacDownloadManager? _downloads;
    private TaskCompletionSource<bool>? _modalAnswer;
    private TaskCompletionSource<bool?>? _chooseAnswer;
    private DispatcherTimer? _secureInputTimer;
    private string? _secureInputHolder;
    private bool _secureInputOn, _secureInputDeferred, _secureInputLooking;
    private bool _creditsFailed, _railExpanded, _placementSaved, _loggedNoVoiceState;
    private bool _openedOnce, _released, _updatePromptDeferred, _loggedUpdatePromptWait;
    /// <summary>
    /// MinValue lets the first stale-licence retry pass the throttle immediately.
    /// </summary>
    private DateTime _lastLicenseRetry = DateTime.MinValue;

    public MainWindow(MacAppHost host)
    {
        _host = host;
        InitializeComponent();
        _windowState = ShellWindowState.Load(host.DataDirectory, host.Logger.Info);
        _panelHeight = _windowState.PanelHeight is { } h && h >= MinPanelHeight ? h : DefaultPanelHeight;

        _platform = new MacPlatformBridge();
        _speech = new MacSpeechService();
        // Hotkey callbacks are posted onto the UI thread before they run.
        _hotkeys = new MacGlobalHotkeys(a => Dispatcher.UIThread.Post(a), host.Logger.Info);
        _mascot = new MacMascotService(this, host);
        _context = new ShellContext(host, this, this, _mascot, _speech, _hotkeys, _platform);
        _context.Register<IShellNotifier>(this);
        AlertBanner.Attach(_alerts);

        AccountPopupView.Attach(_context);
        AccountPopupView.CreditsChanged += OnCreditsChanged;
        AccountPopupView.CreditLineChanged += OnCreditLineChanged;
        AccountPopupView.AccountChanged += OnAccountChanged;
        AccountPopupView.CloseRequested += OnAccountMenuClosed;
        AccountPopupView.SignedOut += OnAccountChanged;
        ShellAccountButton.Click += (_, _) => AccountPopupView.Refresh();

        _captureView = new CaptureModeView(_context);
        _screenReaderView = new ScreenReaderModeView(_context);
        foreach (IModeView view in new IModeView[]
                 { _captureView, _screenReaderView, new DocumentModeView(_context), new VideoModeView(_context), new VoiceModeView(_context) })
        {
            _views.Add(view);
            var body = (Control)view;
            body.IsVisible = false;
            body.Opacity = 0;
            ModeContentSlot.Children.Add(body);
            foreach (var tag in view.ModeTags) _viewByTag[tag] = view;
        }
        // A rail tag that no view claims gets no rail item, and items appear in RailModes order
        // rather than view order.
        foreach (var (tag, glyph) in RailModes)
            if (_viewByTag.TryGetValue(tag, out var view)) ModeList.Items.Add(RailItem(tag, view.TitleFor(tag), glyph));

        WatchGamePatchFlows();
        RegisterShellCommands();
        BindHotkeys();
        host.Translator.QuotaExceeded += OnTranslatorQuotaExceeded;
        host.Translator.LicenseLapsed += OnTranslatorLicenseLapsed;
        host.Translator.RateLimited += OnTranslatorRateLimited;
        host.Session.AccountStateInvalidating += OnAccountStateInvalidating;
        ShellUpdateNotice.Changed += OnUpdateNoticeChanged;

        RestoreWindowPlacement();
        SetRailExpanded(true);
        SetPanelTab(ShellPanelTab.Log);
        SetPanelOpen(false);
        ResetStatusSegments();
        // The saved SourceMode is used only when some view claims it; otherwise the shell opens on
        // window capture.
        SelectMode(_viewByTag.ContainsKey(host.Settings.SourceMode ?? string.Empty) ? host.Settings.SourceMode! : CaptureModeTag);
        RefreshAccount();
        RefreshPermissionBanner();
        RefreshUpdateStrip();
        RefreshGamePatchProgressPill();
    }

    /// <summary>
    /// The item's Tag carries the mode tag, and the tooltip repeats the title.
    /// </summary>
    private static ListBoxItem RailItem(string tag, string title, string glyph)
    {
        var label = new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center };
        label.Classes.Add("railLabel");
        var item = new ListBoxItem
        {
            Tag = tag,
            Height = 40,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Children = { new TextBlock { Text = glyph, Width = 20, FontSize = 16, VerticalAlignment = VerticalAlignment.Center }, label },
            },
        };
        item.Classes.Add("railItem");
        ToolTip.SetTip(item, title);
        return item;
    }

    /// <summary>Test seam: replaces the first-show work, which <see cref="OpenedStartupRuns"/> counts.</summary>
    internal Action? OpenedStartupOverrideForTest { get; set; }

    internal int OpenedStartupRuns { get; private set; }

    /// <summary>First show: the integrations mount, then the saved maximised state, the hotkeys, App
    /// Nap guard, secure-input watch, downloads and the start-up permission check begin; later
    /// Opened events do nothing.</summary>
    internal void OnWindowOpened()
    {
        // Checking _released as well keeps an Opened event that arrives after release from
        // restarting services.
        if (_openedOnce || _released) return;
        _openedOnce = true;
        OpenedStartupRuns++;
        // The test override replaces all of the first-show work, but the run is still counted.
        if (OpenedStartupOverrideForTest is { } startup)
        {
            startup();
            return;
        }
        MacIntegrations.Attach(_context);
        if (_host.Settings.MainWindowMaximized) WindowState = WindowState.Maximized;
        StartHotkeys();
        StartActivityGuard();
        StartSecureInputWatch();
        AttachDownloads();
        // Started without awaiting, and skipped in probe mode.
        if (!ProbeMode) _ = RunStartupPermissionCheckAsync();
    }

    /// <summary>Window closed: every watcher, timer and native service of the shell stops once.</summary>
    internal void ReleaseServices()
    {
        // Clearing _activityGuard after disposing it keeps it from being disposed twice.
        if (_released) return;
        _released = true;
        _secureInputTimer?.Stop();
        _activityGuard?.Dispose();
        _activityGuard = null;
        ShellUpdateNotice.Changed -= OnUpdateNoticeChanged;
        _host.Translator.QuotaExceeded -= OnTranslatorQuotaExceeded;
        _host.Translator.LicenseLapsed -= OnTranslatorLicenseLapsed;
        _host.Translator.RateLimited -= OnTranslatorRateLimited;
        _host.Session.AccountStateInvalidating -= OnAccountStateInvalidating;
        DetachDownloads();
        UnwatchGamePatchFlows();
        // Each teardown step is wrapped, so one failure cannot stop the remaining services from
        // being disposed; only the deactivation error is logged.
        try { _activeView?.OnDeactivated(); } catch (Exception ex) { _host.Logger.Warn("[mac-shell] release: " + ex.Message); }
        try { _toast?.Close(); } catch { }
        try { _hotkeys.Dispose(); } catch { }
        try { _mascot.Dispose(); } catch { }
        try { _speech.Dispose(); } catch { }
        _host.Logger.Info("[mac-shell] main window released");
    }

    internal Func<Task>? LicenseRetryOverrideForTest { get; set; }
    internal Func<bool>? LicenseSignedInOverrideForTest { get; set; }
    internal Func<bool>? LicenseStaleOverrideForTest { get; set; }

    /// <summary>On activation: a signed-in licence with no status or a failed read is read again,
    /// at most once a minute. True when a read was started.</summary>
    internal bool RetryLicenseIfStale(DateTime? now = null)
    {
        // The now parameter and the override hooks let tests drive the throttle without a clock or
        // a real session.
        var at = now ?? DateTime.UtcNow;
        bool signedIn = LicenseSignedInOverrideForTest?.Invoke() ?? _host.Session.IsAuthenticated;
        bool stale = LicenseStaleOverrideForTest?.Invoke()
                     ?? (_host.License.LastStatus == null || !string.IsNullOrEmpty(_host.License.LastFetchError));
        // For example, after a retry at 10:00:00 a call at 10:00:45 returns false, while one at
        // 10:01:00 starts another read.
        if (!signedIn || !stale || at - _lastLicenseRetry < LicenseRetryEvery) return false;
        // The stamp is taken before the read starts, so a read that fails still holds off the next
        // attempt for a minute.
        _lastLicenseRetry = at;
        if (LicenseRetryOverrideForTest is { } retry)
        {
            _ = retry();
            return true;
        }
        // The async lambda catches its own exceptions, because a failure from a posted delegate
        // would not reach this method.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                await _host.License.RefreshStatusAsync("activation_retry");
                RefreshAccount();
            }
            catch (Exception ex) { _host.Logger.Warn("[mac-shell] licence retry failed: " + ex.Message); }
        });
        return true;
    }

    /// <summary>App menu → Settings (⌘,): the mode drawer.</summary>
    internal void OpenSettingsFromMenu()
    {
        // Menu callbacks may arrive off the UI thread, so the call re-posts itself there before
        // touching controls.
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(OpenSettingsFromMenu); return; }
        ClosePalette();
        OpenModeDrawer();
    }

    internal void SetPaletteQuery(string query)
    {
        ShellPaletteBox.Text = query;
        FillPalette(query);
    }

    private void ShellPaletteBox_TextChanged(object? sender, TextChangedEventArgs e) => FillPalette(ShellPaletteBox.Text);

    private void ShellPaletteList_DoubleTapped(object? sender, TappedEventArgs e) => _ = RunSelectedPaletteCommandAsync();

    private void MovePaletteSelection(int delta)
    {
        if (ShellPaletteList.ItemCount == 0) return;
        // Clamped to the list bounds, for example from no selection (-1) a step of -1 lands on row
        // 0, and +1 on the last row stays there.
        ShellPaletteList.SelectedIndex = Math.Clamp(ShellPaletteList.SelectedIndex + delta, 0, ShellPaletteList.ItemCount - 1);
        ShellPaletteList.ScrollIntoView(ShellPaletteList.SelectedIndex);
    }

    /// <summary>Runs the highlighted palette row after closing the palette; a failure goes to the error panel.</summary>
    internal async Task RunSelectedPaletteCommandAsync()
    {
        // Only rows whose Tag is a ShellCommand run; any other selection, or none, does nothing.
        if ((ShellPaletteList.SelectedItem as ListBoxItem)?.Tag is not ShellCommand command) return;
        // The palette closes before the command runs, so it is gone even when the command throws.
        ClosePalette();
        try { await command.Run(); }
        catch (Exception ex)
        {
            _host.Logger.Warn($"[mac-shell] palette \"{command.Title}\" failed: {ex}");
            AppendPanel(ShellPanelTab.Error, $"คำสั่งทำงานไม่สำเร็จ: {ex.Message}");
        }
    }
}
