using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Services.Voice;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Overlay;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>
/// Visual Capture mode: pick a window or display, select a region, translate the
/// recognised text into Thai and show it as an overlay over the captured area.
/// Overlay UI work runs on the Avalonia dispatcher; the capture run itself is
/// driven by CaptureRunController.
/// </summary>
public sealed partial class CaptureModeView : UserControl, IModeView, IDisposable, IModeRunState
{
    private const string ModeTag = "WindowCapture";
    private const string Title = "แปลทั้งหน้าต่างหรือหน้าจอ";
    private const int MinFontSize = 10;
    private const int MaxFontSize = 96;
    private const int FontSizeStep = 2;
    private const int PreviewDebounceMs = 800;
    private const int PreviewMinChars = 2;

    // Test hooks (default off).
    internal static bool TestAllowStartWithoutLogin;
    internal static bool TestShowDebugCapture;

    private readonly ShellContext? _ctx;
    private readonly MacCaptureTranslation _translation;
    private readonly CaptureRunController _run;
    /// <summary>
    /// History keeps at most 300 rows.
    /// </summary>
    private readonly MacCaptureHistory _history = new(300);
    private readonly ObservableCollection<CaptureTarget> _targets = new();
    private readonly MacPackSync _packs;
    /// <summary>
    /// Preview requests wait 800 ms after the last tick trigger, so typing bursts produce one
    /// backend call.
    /// </summary>
    private readonly DispatcherTimer _previewTimer = new() { Interval = TimeSpan.FromMilliseconds(PreviewDebounceMs) };
    private IReadOnlyList<StyleProfile> _styles = Array.Empty<StyleProfile>();
    private IReadOnlyList<string> _fonts = Array.Empty<string>();
    private bool _initialized;
    private bool _starting;
    private bool _loadingTargets;
    private int _fontSize = 28;

    // Pinned crop: the last successful source region and its screen.
    private bool _cropPinned;
    private Rect? _pinnedScreenRegion;
    private MacScreenInfo? _pinnedScreen;

    // Key of the last successful run (source region on screen, screen, mode, text).
    private (Rect Region, MacScreenInfo Screen, int PresetId, string Text)? _lastScreenRun;
    private readonly MacCapturePrefs? _prefs;
    private readonly MacCaptureTargetInfo _targetInfo;

    // Hotkey bookkeeping: the frontmost app snapshot and the one-shot region reuse payload.
    private NativeFrontmost _hotkeySnapshot;
    private bool _reuseWindowRegionOnce;
    private (Rect Region, MacScreenInfo Screen)? _reuseScreenRegionOnce;
    private TranslationMode _captureMode;
    private CancellationTokenSource? _previewCts;
    private long _previewSeq;

    // Preview results keyed by source text.
    private readonly Dictionary<string, string> _previewCache = new(StringComparer.Ordinal);
    private string _previewLastSent = string.Empty;
    private string _modeItemsSignature = string.Empty;

    // Browse / pick-foreground state.
    private CaptureTarget? _browsedTarget;
    private bool _pickingForeground;
    private string? _lastPickedKey;

    // Game-select flow: target and mode chosen together.
    private bool _browsingGame;
    private TranslationMode? _selectedGameMode;

    private string? _lastModeRecommendation;
    internal const string RenPyRecommendationStatus = "พบเกม Ren'Py — แนะนำใช้ Hook Text เพื่อแปลแม่นกว่าและประหยัดกว่า OCR";
    private IBrowserBridge? _watchedBridge;
    private bool _loggedNoVoiceStop;
    private bool _watchingVoiceButton;
    private IVoiceSessionState? _watchedVoiceState;
    private IHookTextSession? _watchedHook;
    internal const string PickForegroundNotice = "คลิกหน้าต่างเป้าหมายภายใน 3 วินาที";
    private bool _advancedLoading;

    public IReadOnlyList<string> ModeTags { get; } = new[] { ModeTag };

    /// <summary>
    /// Parameterless constructor: only InitializeComponent runs. _ctx is null and the services
    /// built in the other constructor are not created.
    /// </summary>
    public CaptureModeView()
    {
        _ctx = null;
        InitializeComponent();
    }

    public CaptureModeView(ShellContext context)
    {
        _ctx = context;
        InitializeComponent();
        Log("[mac-capture] view init");
        _prefs = MacCapturePrefs.ForDataDirectory(context.Host.DataDirectory, Log);
        _translation = new MacCaptureTranslation(context.Host, () => _captureMode, Log);
        _run = new CaptureRunController(context, _translation, _history, Log);
        _targetInfo = new MacCaptureTargetInfo(() => SelectedTarget);
        context.Register<ICaptureTargetInfo>(_targetInfo);
        context.Register<ITextSourceRegistry>(
            new Services.Capture.TextSources.MacTextSourceRegistry(Log));
        // Registrations for types other than these three are ignored.
        context.ServiceRegistered += type =>
        {
            if (type == typeof(IHookTextSession))
                // Re-probe, but after the session's own handler ran: ordering of
                // event handlers on the same dispatch is not guaranteed.
                Avalonia.Threading.Dispatcher.UIThread.Post(WatchHookSession);
            if (type == typeof(IVoiceSessionState))
                Avalonia.Threading.Dispatcher.UIThread.Post(WatchVoiceSession);
            if (type == typeof(IBrowserBridge))
                Avalonia.Threading.Dispatcher.UIThread.Post(WatchBrowserBridge);
        };
        // Probed once at Background priority for sessions registered before this view existed.
        // ServiceRegistered only covers later registrations.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            WatchVoiceSession, Avalonia.Threading.DispatcherPriority.Background);
        Avalonia.Threading.Dispatcher.UIThread.Post(
            WatchBrowserBridge, Avalonia.Threading.DispatcherPriority.Background);
        _run.StateChanged += UpdateButtons;
        // The _advancedLoading flag marks this as a programmatic change, so the combo's selection
        // handler can skip writing the value back to settings. The finally block clears it even if
        // setting SelectedItem throws.
        _run.CloudVisionModeChanged += () => { _advancedLoading = true; try { CloudVisionModeCombo.SelectedItem = _ctx.Host.Settings.CloudVisionMode.ToString(); } finally { _advancedLoading = false; } };
        _packs = new MacPackSync(context.Host, _translation.Memory, Log);
        TargetCombo.ItemsSource = _targets;
        TargetCombo.DropDownOpened += (_, _) =>
        {
            foreach (var popup in TargetCombo.GetVisualDescendants().OfType<Avalonia.Controls.Primitives.Popup>())
                if (popup.Child is Control popped)
                    popped.MaxWidth = Math.Max(260, TargetCombo.Bounds.Width);
        };
        HistoryList.ItemsSource = _history.Rows;
        _previewTimer.Tick += PreviewTimer_Tick;
        LoadStyles();
        LoadTargetLangs();
        LoadModes();
        LoadFontsAsync();
        LoadFontSizeAndFrame();
        LanguageDetectorStatusText.Text = "Language detector: " + _run.Detector.Name;
        UpdateDebugCaptureVisibility();
        LoadAdvanced();

        _ctx.Host.Session.SessionChanged += (_, _) =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                UpdateDebugCaptureVisibility();
                MaybeStartPackSync();
            });
        };
        RegisterCommands();
        HookDockReopen();
        // Set only after all loaders, command registration and the Dock hook have run.
        // UpdateButtons comes next, so the first button state is computed with _initialized
        // already true.
        _initialized = true;
        UpdateButtons();
        // Posted at Background priority so the first target load runs after the constructor
        // returns and queued UI work drains, not inside construction.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => ReloadTargetsAsync("startup"), Avalonia.Threading.DispatcherPriority.Background);
        MaybeStartPackSync();
    }

    /// <summary>
    /// Dock-icon reopen (Avalonia Activated, ActivationKind.Reopen): brings back
    /// a hidden main window. A no-op when the lifetime does not offer
    /// IActivatableLifetime.
    /// </summary>
    private void HookDockReopen()
    {
        // Support-entry (headless) processes must not show the main window on Dock reopen.
        if (IsSupportEntryProcess((App.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Args))
        {
            Log("[mac-capture] Dock reopen hook off — support entry (headless) process");
            return;
        }
        if (App.Current?.TryGetFeature(
                typeof(Avalonia.Controls.ApplicationLifetimes.IActivatableLifetime))
            is not Avalonia.Controls.ApplicationLifetimes.IActivatableLifetime life) return;
        DockReopenHooked = true;
        life.Activated += (_, e) =>
        {
            // Only a Dock reopen while the main window is hidden restores it. Other activation
            // kinds, or a visible window, leave everything unchanged.
            if (e.Kind != Avalonia.Controls.ApplicationLifetimes.ActivationKind.Reopen
                || _ctx.Owner.IsVisible) return;
            // Post, don't restore synchronously inside the activation event.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                Log($"[mac-capture] Dock reopen — showing main window running={_run.IsRunning}");
                _run.RestoreMainWindow("dock_reopen");
            });
        };
    }

    /// <summary>True after the Dock-reopen feature was found.</summary>
    internal bool DockReopenHooked { get; private set; }

    /// <summary>Support entry process: the arguments match a registered support entry
    /// (see <see cref="App.DiscoverSupportEntries"/>).</summary>
    internal static bool IsSupportEntryProcess(string[] args)
        => args is { Length: > 0 } && App.DiscoverSupportEntries().Any(e => e.Matches(args));

    private void Log(string message) =>
        _ctx!.Host.Logger.Info(message.StartsWith("[mac-") ? message : "[mac-capture] " + message);

    public string TitleFor(string modeTag) => Title;

    public string IdleStatusFor(string modeTag) =>
        "แปลทั้งหน้าต่างหรือหน้าจอ — เลือกหน้าต่างหรือหน้าจอเป้าหมาย แล้วกดเริ่มแปล (หรือกด Crop เฉพาะโซนก่อน)";

    public string HintBodyFor(string modeTag) =>
        "โหมดจับหน้าจอคิดเครดิตต่อการแปล 1 ครั้ง ตามโหมดที่เลือก\n" +
        "ทั่วไป 0 เครดิต (ไม่เกิน 500 ตัวอักษร) • ฉลาด 1 เครดิต • ฉลาด+เร็ว 2 เครดิต\n" +
        "ข้อความเดิมที่เคยแปลแล้วจะถูกใช้ซ้ำ ไม่คิดเครดิต (คิด 1 เครดิตทุกการใช้ซ้ำครั้งที่ 3)\n" +
        "ข้อความยาวเกิน 1,200 ตัวอักษรต่อครั้ง คิดเพิ่ม 1 เครดิต และเกิน 2,500 คิดเพิ่ม 2 เครดิต (เกิน 4,000 ระบบจะให้แบ่งเป็นหลายครั้ง)\n" +
        "ถ้าเปิด Cloud OCR จะคิดเพิ่มอีก 1 เครดิตต่อครั้ง (โหมดทั่วไปใช้ Cloud OCR ไม่ได้)\n" +
        "แปลทั้งเกมคิดราคา = ค่าแปลตามจำนวนตัวอักษร + ค่าจัดการระบบ 40% + ค่าบริการเซิร์ฟเวอร์ 120 เครดิต\n" +
        "ตัวอย่าง: เกมขนาด 50,000 ตัวอักษร = ค่าแปล 38 + ค่าจัดการระบบ 16 + ค่าเซิร์ฟเวอร์ 120 = 174 เครดิต\n" +
        "เกมที่เคยซื้อแล้ว: อัปเดตแพตช์คิด 30 เครดิต และติดตั้งซ้ำเวอร์ชันเดิมไม่คิดเครดิต • ยกเลิกก่อนเสร็จคืนเครดิตเต็มจำนวน\n\n" +
        "บน macOS\n" +
        "• อ่านข้อความด้วย Apple Vision OCR ในเครื่อง (ไม่ต้องติดตั้งแพ็ก AI OCR) — ต้องอนุญาต Screen Recording\n" +
        TextSourceHintLines() +
        "• เกม Ren'Py ใช้ Hook Text และ RPG Maker MZ / TyranoScript ใช้แปลไฟล์เกม ได้ (Browse → โหมดแปลเกม) — Hook Text ของ Unity / KiriKiri และแปลทั้งเกม (BepInEx) ยังไม่มีในแอปเวอร์ชัน Mac\n" +
        HotkeyHintLine();

    private string TextSourceHintLines() =>
        (_prefs?.ReadAppText ?? true
            ? "• ข้อความของแอป Mac ในกรอบ (Accessibility) ใช้แก้คำที่ OCR อ่านผิด — ปิดได้ที่ ⌘K\n"
            : "• การอ่านข้อความของแอป Mac (Accessibility) ปิดอยู่ — เปิดได้ที่ ⌘K\n") +
        (_prefs?.TranslateCopiedText ?? false
            ? "• ข้อความที่คัดลอกจากแอปเป้าหมายระหว่างแปล (Clipboard) ถูกแปลแทน OCR รอบนั้น — ปิดได้ที่ ⌘K\n"
            : "• แปลข้อความที่คัดลอกจากแอปเป้าหมายระหว่างแปล (Clipboard) แทน OCR — ปิดอยู่ (เหมือน Windows) เปิดได้ที่ ⌘K\n");

    /// <summary>One line listing the configured hotkey combos; "?" where an action
    /// has no binding.</summary>
    internal string HotkeyHintLine()
    {
        var specs = Services.MacGlobalHotkeys.SpecsFrom(_ctx?.Host.Settings.Hotkeys);
        string Combo(MacHotkeyAction action) =>
            specs.FirstOrDefault(x => x.Action == action)?.Display ?? "?";
        return $"• {Combo(MacHotkeyAction.SelectRegion)} ลากกรอบแล้วแปล · {Combo(MacHotkeyAction.Retranslate)} แปลกรอบเดิมอีกครั้ง · " +
            $"{Combo(MacHotkeyAction.Stop)} หยุด · {Combo(MacHotkeyAction.ToggleOverlay)} ซ่อน/แสดงคำแปล · {Combo(MacHotkeyAction.SelectForeground)} เลือกหน้าต่างที่อยู่หน้าสุด";
    }

    /// <summary>
    /// Mode shown: reset the status segments, sync the mode from settings and load
    /// the window list when it holds no windows yet.
    /// </summary>
    public void OnActivated(string modeTag)
    {
        // Clears the shell status segments left by the previously shown mode.
        _ctx!.Shell.SetStatusSegments(null, null, 0);
        UpdateDebugCaptureVisibility();
        SyncModeFromSettings("activated");
        // No windows listed yet — fetch once.
        if (!_targets.Any(t => t.Kind == CaptureTargetKind.Window) && !_loadingTargets)
            ReloadTargetsAsync("activated");
        // Sync language on every mode switch.
        UpdateOcrLanguageLine();
    }

    /// <summary>The translation mode used for capture runs.</summary>
    public TranslationMode CaptureMode => _captureMode;

    /// <summary>Display name of the selected mode item.</summary>
    internal string CaptureModeLabel => (ModeCombo.SelectedItem as ComboBoxItem)?.Content as string ?? string.Empty;

    /// <summary>Effective translation backend mode reported by the capture translation.</summary>
    internal string CaptureBackendMode => _translation.BackendMode;

    /// <summary>
    /// Preview seam for tests: sets the source text, runs the preview directly
    /// instead of waiting for the debounce timer, and returns the result text.
    /// </summary>
    internal async Task<string> PreviewForTestAsync(string text)
    {
        SourceText.Text = text;
        // Drain queued UI work first, then run the preview directly.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background);
        // The timer is stopped so a pending debounce tick cannot issue a second preview request
        // for the same text.
        _previewTimer.Stop();
        await UpdatePreviewAsync();
        return ResultText.Text ?? string.Empty;
    }

    /// <summary>Preview result text block for tests.</summary>
    internal Avalonia.Controls.TextBlock PreviewResultBlockForTest => ResultText;

    /// <summary>Number of backend preview requests issued since construction.</summary>
    internal int PreviewRequestCount { get; private set; }

    /// <summary>Test seam for the font-size step handler.</summary>
    internal void ChangeFontSizeForTest(int delta) => ChangeFontSize(delta);

    /// <summary>Hidden mode deactivated. The mode instance and its cache stay.</summary>
    public void OnDeactivated()
    {
    }

    /// <summary>
    /// Global hotkeys while Capture is visible.
    /// </summary>
    public bool HandleHotkey(HotkeyAction action)
    {
        switch (action)
        {
            case HotkeyAction.SelectRegion:
                // Fire-and-forget: the handler returns true immediately.
                _ = OnHotkeySelectRegionAsync();
                return true;
            case HotkeyAction.Retranslate:
                _ = OnHotkeyRetranslateAsync();
                return true;
            case HotkeyAction.Stop:
                // Page translation is stopped while capture is idle, but only from
                // the capture screen.
                if (!_run.IsRunning && PageTranslationRunning())
                {
                    // Returning false leaves the hotkey unhandled off the capture screen, so the
                    // page translation keeps running.
                    if (_ctx!.Shell.ActiveModeTag != ModeTag)
                    {
                        Log("[mac-capture] GlobalHotkey: triggered " +
                            "action=Stop op=NoOp (page translation kept: not the " +
                            "capture run, off the capture screen)");
                        return false;
                    }
                    Log("[mac-capture] GlobalHotkey: triggered " +
                        "action=Stop op=StopDomTranslation");
                    StopPageTranslationAsync("user_stop_desktop");
                    return true;
                }
                // Otherwise the hotkey stops the capture run.
                Log("[mac-capture] GlobalHotkey: triggered action=Stop op=" +
                    (_run.IsRunning ? "StopRun" : "NoOp"));
                // When idle, the hotkey is claimed only on the capture screen. Elsewhere false is
                // returned and the key press is not consumed.
                if (!_run.IsRunning) return _ctx.Shell.ActiveModeTag == ModeTag;
                StopRun("hotkey", true);
                return true;
            case HotkeyAction.ToggleOverlay:
                // Nothing running and the main window hidden: bring the window back.
                if (!_run.IsRunning && !_ctx!.Owner.IsVisible)
                {
                    var hook = _ctx.Get<IHookTextSession>();
                    if (hook is not { IsRunning: true })
                    {
                        _run.RestoreMainWindow("hotkey_toggle");
                        _ctx.Shell.SetStatus("แสดงหน้าต่างด้วยคีย์ลัด");
                        return true;
                    }
                }
                _run.ToggleOverlay();
                return true;
            case HotkeyAction.SelectForeground:
                PickForegroundAsync();
                return true;
            default:
                return false;
        }
    }

}
