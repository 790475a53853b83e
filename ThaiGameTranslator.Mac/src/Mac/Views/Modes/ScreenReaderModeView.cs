/*
 * Builds and drives the screen reader mode's card. The constructor fills the target-language,
 * style and voice combos, applies saved settings, wires shell events and registers the start, stop
 * and toggle commands. The `MacScreenReaderController` is created on first use, not up front. Its
 * watch-status, line-status, queue-depth and billing events are posted to the UI thread, where
 * they update the region card, the status strip's queue count and a throttled credit readout.
 * Hotkeys and palette entries lead to the same start, stop, toggle and hide paths. The `_filling`
 * flag stays set while combos are repopulated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Core.Services.ScreenReader;
using ThaiGameTranslator.Mac.Services.ScreenReader;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Mac.Views.Overlay;
using ThaiGameTranslator.Mac.Views.ScreenReader;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>
/// The screen reader mode's main-window card and its framed-region session: a watched frame with
/// its toolbar, target-language / translation-style / voice choices, hotkeys and palette commands.
/// </summary>
public sealed partial class ScreenReaderModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    /// <summary>
    /// Sole entry of `ModeTags`, and the value compared with the shell's `ActiveModeTag` before
    /// repainting the queue count. The mode-contract methods take a `modeTag` argument but ignore
    /// it.
    /// </summary>
    private const string ModeTag = "ScreenReader";

    private const string Title = "พูดเสียงตามหน้าจอ";

    public IReadOnlyList<string> ModeTags { get; } = new[] { ModeTag };

    internal const string EmptyPreviewHint = "พิมพ์ข้อความหรือกดประโยคตัวอย่างก่อน";

    /// <summary>Log tag for every line of this mode.</summary>
    private const string Log = "[mac-screen-reader]";

    /// <summary>Hint for the first (avatar) frame of a two-frame pick.</summary>
    private const string AvatarPickHint = "กรอบที่ 1/2 · รูป/ชื่อตัวละคร (Avatar) — ลากคลุมช่องที่แสดงตัวละครผู้พูด   (Esc = ข้าม)";

    private const string AvatarPickAccent = "#CC7A4E00"; // amber = avatar

    /// <summary>Hint for the caption (dialogue) pick.</summary>
    private const string CaptionPickHint = "กรอบบทสนทนา — ลากคลุมกล่องข้อความที่ต้องการให้อ่าน   (Esc / คลิกขวา = ยกเลิก)";
    private const string CaptionPickTwoFrameHint = "กรอบที่ 2/2 · บทสนทนา — ลากให้คลุม \"ชื่อผู้พูด\" ด้วย ไม่ใช่แค่บรรทัดคำพูด   (Esc / คลิกขวา = ยกเลิก)";
    private const string CaptionPickAccent = "#CC00406B";

    /// <summary>How long the preview box must sit unchanged before its text is spoken.</summary>
    private const int PreviewDebounceMs = 800;

    private readonly ShellContext _ctx;
    /// <summary>
    /// Stays null until `Controller()` first builds it; readers that only query state use `?.` so
    /// they never force creation.
    /// </summary>
    private MacScreenReaderController? _controller;
    private FrameOutlineWindow? _frame;
    private ScreenReaderFrameToolbar? _toolbar;
    /// <summary>
    /// True while combos are repopulated. `RefreshVoiceItems` saves and restores the prior value,
    /// so a call nested inside `FillCombos` leaves it true until `FillCombos` resets it.
    /// </summary>
    private bool _filling;
    private bool _picking;
    private readonly ScreenReaderFrameVisibility _frameVisibility = new();
    private IReadOnlyList<StyleProfile> _styles = Array.Empty<StyleProfile>();
    private DispatcherTimer? _previewDebounce;
    private CancellationTokenSource? _previewCts;
    private long _previewSeq;
    private string _previewResultRaw = string.Empty;
    /// <summary>
    /// Seeded from the owner's visibility at construction. It is then set by the `Opened` event or
    /// by the visibility check in `OnActivated`, and gates the mode announcement.
    /// </summary>
    private bool _ownerOpened;
    private bool _creditRefreshPending;
    /// <summary>
    /// `MinValue` makes the first throttled credit refresh run at once, because the elapsed time is
    /// then far above 5 seconds.
    /// </summary>
    private DateTime _lastCreditRefresh = DateTime.MinValue;
    private bool _repickLeavesMainWindow;
    private bool _mainHiddenByAvatarPick;

    /// <summary>Mode log line, passed through the log scrubber.</summary>
    private void LogInfo(string line)
    {
        _ctx.Host.Logger.Info(MacLogPrivacy.Scrub(line));
    }

    public ScreenReaderModeView()
    {
        /* designer-only — never called at runtime */
        _ctx = null!;
        // Designer path leaves `_ctx` null, so none of the context-dependent setup below runs.
        InitializeComponent();
    }

    public ScreenReaderModeView(ShellContext context)
    {
        _ctx = context;
        InitializeComponent();
        // Combos are filled under the `_filling` guard before saved settings are pushed onto the
        // controls.
        FillCombos();
        ApplySettingsToControls();
        RefreshHotkeyHint();
        RefreshFixCard();
        // A null status renders the region card in its no-watch state.
        UpdateRegionCard(null);

        SourceText.TextChanged += SourceText_TextChanged;
        // A permission change forces the controller into existence and re-checks its capability.
        // It then refreshes the fix card and the voice list, whose free-voice label comes from the
        // speech service.
        _ctx.Shell.PermissionsChanged += () =>
        {
            Controller().Capability(true);
            RefreshFixCard();
            RefreshVoiceItems();
        };
        _ctx.Shell.HotkeysChanged += RefreshHotkeyHint;
        // The owner may already be showing; otherwise the `Opened` handler below flips the flag
        // later.
        _ownerOpened = _ctx.Owner.IsVisible;
        _ctx.Owner.Opened += (_, _) => _ownerOpened = true;
        _ctx.Shell.RegisterCommand("screen-reader.start", "เริ่มแปล — เลือกกรอบอ่านอัตโนมัติ", PickFromButtonAsync);
        _ctx.Shell.RegisterCommand("screen-reader.stop", "หยุดอ่านกรอบ", () =>
        {
            // `StopWatch` is synchronous, so the command returns an already-completed task.
            StopWatch();
            return Task.CompletedTask;
        });
        _ctx.Shell.RegisterCommand("screen-reader.toggle-start-stop", "เริ่ม/หยุดอ่านกรอบ", ToggleStartStopAsync);
        UpdateDebugCaptureVisibility();
        // The session event is posted to the UI thread because the handler changes a control's
        // visibility. Re-checking on every session change keeps the debug-capture button in step
        // with the current user's role.
        _ctx.Host.Session.SessionChanged += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(UpdateDebugCaptureVisibility);
        TryApplyQaStartup();
    }

    /// <summary>Times the mode announcement was skipped because the owner window was not yet
    /// visible.</summary>
    internal int AnnouncementsSkipped { get; private set; }

    public bool IsRunning(string modeTag)
    {
        // Only a created controller that reports watching counts as running; the tag is not
        // consulted.
        return _controller?.IsWatching == true;
    }

    /// <summary>
    /// Start/stop toggle: a running watch is stopped; nothing running starts the button's pick.
    /// </summary>
    private Task ToggleStartStopAsync()
    {
        // One key or command does both jobs: if a watch is running it is stopped, otherwise a
        // fresh pick starts.
        if (_controller?.IsWatching == true)
        {
            StopWatch();
            return Task.CompletedTask;
        }

        return PickFromButtonAsync();
    }

    // --- mode contract ------------------------------------------------------

    public string TitleFor(string modeTag)
    {
        return Title;
    }

    public string IdleStatusFor(string modeTag)
    {
        // When the mode is usable, the idle status adds the start prompt in front of the
        // capability status in parentheses; otherwise it shows the capability status alone.
        var capability = Controller().Capability(false);
        return capability.CanUse
            ? "โหมดพูดเสียงตามหน้าจอ — กด \"เริ่มแปล\" เพื่อเลือกกรอบที่จะให้อ่าน (" + capability.StatusThai + ")"
            : "โหมดพูดเสียงตามหน้าจอ — " + capability.StatusThai;
    }

    private void UpdateDebugCaptureVisibility()
    {
        DebugCaptureButton.IsVisible = VoiceModeView.IsDebugCaptureVisible(_ctx.Host.Session.CurrentUser?.Role);
    }

    public void OnActivated(string modeTag)
    {
        UpdateDebugCaptureVisibility();
        // Only the first tuple element is used; its fix steps are written to the log one line each
        // below.
        var capability = Controller().CapabilityDetail(true).Item1;
        RefreshFixCard();
        RefreshVoiceItems();
        RefreshHotkeyHint();
        UpdateRegionCard(null);
        // Resets the status strip, carrying over the controller's current queue depth.
        _ctx.Shell.SetStatusSegments(null, "", Controller().QueueDepth);
        foreach (var step in capability.FixStepsThai)
        {
            LogInfo(Log + " fix: " + step);
        }

        // Example: if the owner became visible before this view subscribed to `Opened`, the flag
        // is still false here, and this check corrects it so the announcement is not skipped.
        if (!_ownerOpened && _ctx.Owner.IsVisible)
        {
            // The owner may already be showing before its Opened event reached us.
            _ownerOpened = true;
        }

        // Announces only when the mode is usable and the owner has opened; the task is not
        // awaited. If the owner has opened but the mode is unusable, nothing is announced and
        // nothing is counted.
        if (capability.CanUse && _ownerOpened)
        {
            Controller().AnnounceAsync(true);
        }
        else if (!_ownerOpened)
        {
            // App still launching: the announcement is skipped and counted.
            AnnouncementsSkipped++;
            LogInfo(Log + " mode announcement skipped (app still launching)");
        }
    }

    public void OnDeactivated()
    {
        // Leaving the mode ends any running watch, so no frame keeps reading behind another mode.
        if (_controller?.IsWatching == true)
        {
            StopWatch();
        }
    }

    public bool HandleHotkey(HotkeyAction action)
    {
        switch (action)
        {
            case HotkeyAction.ScreenReadRegion:
                // Fire-and-forget; returning true tells the caller the key was consumed.
                _ = OnHotkeyScreenReadRegionAsync();
                return true;
            case HotkeyAction.ScreenReadHideFrame:
                ToggleFrameCollapsed();
                return true;

            case HotkeyAction.Stop:
                // While a frame is watched the stop is consumed; with nothing watching, playback
                // is silenced and the key is passed on.
                if (_controller?.IsWatching == true)
                {
                    StopWatch();
                    _ctx.Speech.Stop();
                    return true;
                }

                // With no controller yet there is no playback to stop, but shared speech is still
                // silenced. Returning false lets the next handler act on the same key.
                _controller?.StopPlayback();
                _ctx.Speech.Stop();
                LogInfo(Log + "GlobalHotkey: triggered action=Stop op=NoWatch (reader silenced) → passed on (capture run behind, if any)");
                return false;
            case HotkeyAction.Retranslate:
                // Fire-and-forget re-translation of the preview; the key is consumed.
                _ = RetranslatePreviewAsync();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// A new array is built on every read, so each command captures this instance's current
    /// methods.
    /// </summary>
    public IEnumerable<PaletteCommand> PaletteCommands => new[]
    {
        new PaletteCommand("เริ่มแปล — เลือกกรอบอ่านอัตโนมัติ", Title, PickFromButtonAsync),
        new PaletteCommand("หยุดอ่านกรอบ", Title, () => { StopWatch(); return Task.CompletedTask; }),
        new PaletteCommand("ซ่อน/แสดงกรอบอ่านอัตโนมัติ", Title, () => { ToggleFrameCollapsed(); return Task.CompletedTask; }),
        new PaletteCommand("เปิด Spoken Content", "ติดตั้งเสียงไทยของ macOS", OpenSpokenContentAsync)
    };

    // --- controller lifecycle -----------------------------------------------

    private MacScreenReaderController Controller()
    {
        if (_controller is not null)
        {
            return _controller;
        }

        // Cache lives under `<data dir>/cache/screen-reader`.
        var cacheDir = Path.Combine(_ctx.Host.DataDirectory, "cache", "screen-reader");
        // Voice, translate flag and target language are read from settings only at creation. The
        // target is normalized before the controller sees it.
        var controller = new MacScreenReaderController(_ctx.Speech, cacheDir, LogInfo)
        {
            Voice = ScreenReaderVoiceChoice.Parse(_ctx.Host.Settings.ScreenReaderVoice),
            TranslateEnabled = _ctx.Host.Settings.ScreenReaderTranslate,
            TargetLang = ScreenReaderRegionWatch.NormalizeTarget(_ctx.Host.Settings.ScreenReaderTargetLang)
        };
        // Controller events may arrive off the UI thread, so every handler posts before touching
        // controls.
        controller.WatchStatusChanged += status => Dispatcher.UIThread.Post(() => UpdateRegionCard(status));
        controller.LineStatusReady += (status, isCurrent, applied) => Dispatcher.UIThread.Post(() =>
        {
            // The currency check runs after the hop to the UI thread, so a status that went stale
            // while queued is dropped and its `applied` callback never runs.
            if (!isCurrent())
            {
                return;
            }

            UpdateRegionCard(status);
            // The `applied` callback is queued at Background priority, behind the card update just
            // made.
            Dispatcher.UIThread.Post(applied, Avalonia.Threading.DispatcherPriority.Background);
        });
        // Repaint the status strip's queue count whenever the depth moves while this page is the
        // active one.
        controller.QueueDepthChanged += depth => Dispatcher.UIThread.Post(() =>
        {
            // The queue count is only painted while this mode is the active page; other modes keep
            // their own segments.
            if (_ctx.Shell.ActiveModeTag == ModeTag)
            {
                _ctx.Shell.SetStatusSegments(null, null, depth);
            }
        });
        // A billed line refreshes the credit readout, throttled.
        controller.Billed += _ =>
        {
            Dispatcher.UIThread.Post(RefreshCreditsThrottled);
        };
        _controller = controller;
        return controller;
    }

    /// <summary>
    /// Credits refresh at most once per 5 seconds: a refresh inside that window is deferred to its
    /// end, and only one deferred refresh may be pending at a time.
    /// </summary>
    private void RefreshCreditsThrottled()
    {
        // Example: the last refresh was 2 s ago, so a timer is armed for the remaining 3 s. A
        // second bill 1 s later finds the pending flag set and returns. When the timer fires, it
        // clears the flag, stamps the time and refreshes.
        var elapsed = DateTime.UtcNow - _lastCreditRefresh;
        if (elapsed.TotalSeconds < 5)
        {
            if (_creditRefreshPending)
            {
                return;
            }

            _creditRefreshPending = true;
            // `RunOnce` calls back on the UI thread, so the flag and timestamp are only touched
            // there.
            DispatcherTimer.RunOnce(() =>
            {
                _creditRefreshPending = false;
                _lastCreditRefresh = DateTime.UtcNow;
                _ = _ctx.Shell.RefreshCreditsAsync();
            }, TimeSpan.FromSeconds(5) - elapsed);
            return;
        }

        _lastCreditRefresh = DateTime.UtcNow;
        _ = _ctx.Shell.RefreshCreditsAsync();
    }

    /// <summary>Test/diagnostic seam: force the controller into existence so its event wiring
    /// is live even before any frame is ever picked.</summary>
    internal MacScreenReaderController ControllerForTest => Controller();

    /// <summary>Test seams: the watched-frame outline and its toolbar.</summary>
    internal FrameOutlineWindow? FrameForTest => _frame;
    internal ScreenReaderFrameToolbar? ToolbarForTest => _toolbar;

    /// <summary>The settings-backed hotkey bindings, or the defaults when none are saved.</summary>
    private HotkeySettings Keys()
    {
        // With no saved bindings, a fresh `HotkeySettings` supplies the defaults.
        return _ctx.Host.Settings.Hotkeys ?? new HotkeySettings();
    }

    /// <summary>Hotkey label with the ⌃⌥⇧ prefix; digit keys ("D1") show as the digit.</summary>
    private static string ShiftHotkeyLabel(string keyName)
    {
        // Examples: `D1` gives `⌃⌥⇧1`, `F5` gives `⌃⌥⇧F5`, and a blank name gives `⌃⌥⇧?`. Only
        // two-character `D` plus digit names are shortened.
        var key = string.IsNullOrWhiteSpace(keyName) ? "?" : keyName;
        if (key.Length == 2 && key[0] == 'D' && char.IsDigit(key[1]))
        {
            key = key[1].ToString();
        }
        return "⌃⌥⇧" + key;
    }

    private void RefreshHotkeyHint()
    {
        var keys = Keys();
        // Rebuilt on construction, on activation and on every `HotkeysChanged`, so the hint tracks
        // rebinding.
        HotkeyHintText.Text = $"คีย์ลัด {ShiftHotkeyLabel(keys.ScreenReadRegion)} — เลือกกรอบ (กดซ้ำเพื่อหยุด) · {ShiftHotkeyLabel(keys.ScreenReadHideFrame)} — ซ่อน/แสดงกรอบ";
    }

    /// <summary>The ⓘ behind the headline: what the mode is for, how to drive it, what it costs.</summary>
    private void ModeHint_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _ctx.Shell.ShowHint(Title, HintBodyFor(ModeTag));
    }

    public string HintBodyFor(string modeTag)
    {
        // Keys and the saved voice are read on each call, so the hint body reflects current
        // bindings and the voice's cost note.
        var keys = Keys();
        var startKey = ShiftHotkeyLabel(keys.ScreenReadRegion);
        var hideKey = ShiftHotkeyLabel(keys.ScreenReadHideFrame);
        return "อ่านออกเสียงข้อความในกรอบที่เลือกบนหน้าจอ และอ่านซ้ำให้เองทุกครั้งที่ข้อความในกรอบเปลี่ยน\n\n"
            + "วิธีใช้\n"
            + "• กด “เริ่มแปล” ด้านล่าง หรือคีย์ลัด " + startKey + " → ลากเลือกกรอบบนจอ · กดซ้ำเพื่อหยุด\n"
            + "• กด " + hideKey + " ซ่อน/แสดงเส้นกรอบ โดยยังอ่านต่อตามปกติ\n"
            + "• แถบปุ่มเหนือกรอบ: ปิด (หยุดอ่าน) · ซ่อน (ซ่อนกรอบแต่ยังอ่าน) · แปล (เปิด-ปิดการแปลก่อนพูด)\n"
            + "• เลือกภาษาปลายทาง เสียงพากย์ และสไตล์การแปลได้ในการ์ดของโหมด\n\n"
            + "ค่าบริการ\n"
            + "• อ่านข้อความบนจอ (OCR) ในเครื่อง: ฟรี ไม่คิดเครดิต\n"
            + "• เสียงพูดภาษาไทยของ macOS: ฟรี ไม่คิดเครดิต\n"
            + "• ติ๊ก “แปลก่อนพูด”: คิดค่าแปลตามตัวอักษรจริง\n"
            + "• เสียงพากย์คุณภาพสูงบนคลาวด์ (ถ้าเลือก): คิดตามจำนวนตัวอักษรที่พูด\n\n"

            + "• กด \"เริ่มแปล\" ด้านล่าง → ลากเลือกกรอบบนจอ แล้วระบบจะอ่านข้อความในกรอบให้อัตโนมัติทุกครั้งที่เปลี่ยน · กด \"หยุด\" เพื่อเลิกอ่าน\n"
            + "• หรือกด " + startKey + " → เลือกกรอบด้วยคีย์ลัด (กดซ้ำเพื่อหยุด)\n"
            + "• แถบปุ่มเหนือกรอบ: ปิด (หยุดอ่าน) · ซ่อน (ซ่อนกรอบแต่ยังอ่านอยู่) · แปล เปิด-ปิด\n"
            + "• กด " + hideKey + " → ซ่อนหรือแสดงกรอบ โดยยังอ่านต่อตามปกติ\n"
            + "• ตั้งค่าการแปล ภาษาปลายทาง และเสียงพากย์ได้ที่กล่องด้านล่าง — ค่าใช้จ่ายแสดงไว้ท้ายการ์ด\n\n"
            + "ค่าใช้จ่าย\n" + TranslateNote() + "\n" + VoiceNote(ScreenReaderVoiceChoice.Parse(_ctx.Host.Settings.ScreenReaderVoice));
    }

    // --- combos ------------------------------------------------------------

    private void FillCombos()
    {
        // The `finally` resets the guard even if loading the style catalog or building items
        // throws.
        _filling = true;
        try
        {
            TargetLangCombo.ItemTemplate = PlainTemplate<TargetItem>(t => t.Text);
            // One item per supported target code, shown with its Thai label.
            TargetLangCombo.ItemsSource = ScreenReaderRegionWatch.TargetLanguages
                .Select(code => new TargetItem(code, ScreenReaderRegionWatch.TargetLabelThai(code))).ToList();

            // The loaded profiles are kept in `_styles`; the combo below is built from them.
            _styles = ScreenReaderStyleCatalog.Load(_ctx.Host.DataDirectory, LogInfo);
            StyleCombo.ItemTemplate = PlainTemplate<StyleItem>(s => s.Text);
            // The canonical style list, in its order, keeping only the styles that loaded.
            StyleCombo.ItemsSource = StyleProfileLoader.CanonicalStyleIds
                .Select(id => _styles.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)))
                .Where(p => p is not null)
                .Select(p => new StyleItem(p!, p!.Name))
                .ToList();

            // Voice entries go through `PriceText`, so their price tags are colored; the other
            // combos use plain text.
            VoiceCombo.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<VoiceItem>((item, _) =>
                PriceText(item?.Text ?? ""));
            // Runs while `_filling` is still true, and its own save and restore keeps it that way.
            RefreshVoiceItems();
        }
        finally
        {
            _filling = false;
        }
    }

    private static Avalonia.Controls.Templates.FuncDataTemplate<T> PlainTemplate<T>(Func<T, string> text)
        where T : class
    {
        // A null item renders as an empty 13-pt line instead of calling the text selector.
        return new Avalonia.Controls.Templates.FuncDataTemplate<T>((item, _) => new Avalonia.Controls.TextBlock
        {
            Text = item is null ? "" : text(item), FontSize = 13
        });
    }

    /// <summary>The voice combo's template line: the free / bills price tags get a color
    /// (green / red) — everything else renders plain.</summary>
    private static Avalonia.Controls.TextBlock PriceText(string text)
    {
        var block = new Avalonia.Controls.TextBlock
        {
            FontSize = 13,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        };
        var rest = text;
        // Each pass emits the plain text before the earliest tag, then the tag as a colored run,
        // and continues after it. Example: `A (ฟรี) B` gives `A `, a green `(ฟรี)`, then the plain
        // ` B`. Empty input produces no runs.
        while (rest.Length > 0)
        {
            var free = rest.IndexOf("(ฟรี)", StringComparison.Ordinal);
            var bill = rest.IndexOf("(คิดเครดิตทุกครั้ง)", StringComparison.Ordinal);
            int earliest;
            string tag;
            string hex;
            // When both tags occur, the one starting first is taken, so runs keep their order in
            // the text.
            if (free >= 0 && (bill < 0 || free < bill))
            {
                earliest = free;
                hex = "#4ADE80";
                tag = "(ฟรี)";
            }
            else if (bill >= 0)
            {
                earliest = bill;
                hex = "#F87171";
                tag = "(คิดเครดิตทุกครั้ง)";
            }
            else
            {
                earliest = -1;
                hex = "";
                tag = "";
            }

            if (earliest < 0)
            {
                block.Inlines!.Add(new Avalonia.Controls.Documents.Run(rest));
                break;
            }

            // A tag at the very start emits no empty plain run before it.
            if (earliest > 0)
            {
                block.Inlines!.Add(new Avalonia.Controls.Documents.Run(rest.Substring(0, earliest)));
            }

            block.Inlines!.Add(new Avalonia.Controls.Documents.Run(tag)
            {
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(hex))
            });
            // Advances past the tag; the loop ends when nothing remains or no further tag is
            // found.
            rest = rest.Substring(earliest + tag.Length);
        }

        return block;
    }

    /// <summary>Voice list: the local voice label for free voices, the paid voices by name;
    /// reselects the saved voice.</summary>
    private void RefreshVoiceItems()
    {
        // Saving and restoring the flag lets this run both alone and nested inside `FillCombos`
        // without clearing its guard early.
        var saved = _filling;
        _filling = true;
        try
        {
            // Every free voice shows the same local voice label; paid voices show their own Thai
            // name.
            var local = MacScreenReaderVoices.LocalVoiceLabel(_ctx.Speech);
            var items = ScreenReaderVoiceChoice.All
                .Select(v => new VoiceItem(v, v.IsPaid ? v.DisplayThai : local))
                .ToList();
            VoiceCombo.ItemsSource = items;
            var current = ScreenReaderVoiceChoice.Parse(_ctx.Host.Settings.ScreenReaderVoice);
            // Selection matches by option id; a saved id with no match falls back to the first
            // entry.
            VoiceCombo.SelectedItem = items.FirstOrDefault(i => i.Option.Id == current.Id) ?? items[0];
        }
        finally
        {
            _filling = saved;
        }
    }
}
