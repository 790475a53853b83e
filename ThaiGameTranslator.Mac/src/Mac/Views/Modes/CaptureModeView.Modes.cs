/*
 * Drives the capture card's mode, style and target-language pickers. When a window is selected,
 * its bundle is inspected for game capabilities and the result is stored on the target. The mode
 * list is then rebuilt so that detected game modes (HookText, GameFilePatch) come before the
 * capture modes, and one mode is chosen by a fixed priority. Style and language changes are saved
 * to host settings straight away and refresh the preview. Selections made by code clear
 * `_initialized` first, so change handlers that check it skip saving. `_captureMode`,
 * `_selectedGameMode`, `_modeItemsSignature` and `_lastModeRecommendation` are shared across these
 * methods.
 */
using Avalonia.Controls;
using Avalonia.Media;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Core.Services.ScreenReader;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class CaptureModeView : UserControl, IModeView, IDisposable, IModeRunState
{
    // true = executable/bundle อยู่ใต้โฟลเดอร์เกมนี้ (หรือเป็นตัวเดียวกัน)
    internal static bool BelongsToGame(string? executable, string? bundle, string? gamePath)
    {
        // A null, empty or whitespace game path matches nothing.
        if (string.IsNullOrWhiteSpace(gamePath)) return false;
        // Trailing slashes are trimmed so "/Games/Foo/" and "/Games/Foo" compare equal. The "/"
        // added in the prefix checks stops "/Games/Foo" from matching "/Games/FooBar/run".
        // Example: gamePath "/Games/Foo/" with executable "/Games/Foo/bin/run" gives root
        // "/Games/Foo", and the prefix "/Games/Foo/" matches. Comparisons are ordinal, so paths
        // that differ only in case do not match.
        string root = gamePath.TrimEnd('/');
        return string.Equals(bundle?.TrimEnd('/'), root, StringComparison.Ordinal)
               || executable?.StartsWith(root + "/", StringComparison.Ordinal) == true
               || bundle?.StartsWith(root + "/", StringComparison.Ordinal) == true;
    }

    // bundle ของหน้าต่างที่อาจเป็นเกม — ข้ามแอประบบ (/System/, /usr/)
    private static string? GameBundleFor(CaptureTarget target, (string? Executable, string? Bundle) paths)
    {
        // Only windows in the Unknown or Game category are considered; every other category yields
        // null.
        if (target.Category is not (WindowCategory.Unknown or WindowCategory.Game)) return null;
        // With no bundle path, the executable's directory is used instead.
        string? bundle = paths.Bundle ?? (paths.Executable is { } exe ? Path.GetDirectoryName(exe) : null);
        if (string.IsNullOrWhiteSpace(bundle)) return null;
        if (bundle.StartsWith("/System/", StringComparison.Ordinal) || bundle.StartsWith("/usr/", StringComparison.Ordinal)) return null;
        return bundle;
    }

    /// <summary>
    /// False when GameModes is null. In IsGameTarget below, &amp;&amp; binds tighter than ||, so a
    /// target also counts as a game when it has no game modes but has a non-empty engine name.
    /// </summary>
    private static bool HasGameModes(CaptureTarget t)
        => t.GameModes is { } modes && (modes.HookText || modes.FilePatch);

    // Electron / NW.js ไม่นับเป็นเกม
    private static bool IsGameTarget(CaptureTarget t)
        => HasGameModes(t) || t.GameModes?.Engine is { Length: > 0 } engine && engine is not ("Electron" or "NW.js");

    /// <summary>
    /// The inspection result is always written to the target, even when it is null. UI changes
    /// happen only if this target is still selected once the await finishes.
    /// </summary>
    private async Task InspectWindowGameAsync(CaptureTarget target, string bundle)
    {
        GameTargetModes? modes = null;
        // With no inspector registered, modes stays null and IsGameTarget returns false, so the
        // card falls back to capture modes only.
        IGameTargetInspector? inspector = _ctx.Get<IGameTargetInspector>();
        if (inspector != null)
        {
            try
            {
                // CancellationToken.None means inspection is not cancelled when the selection
                // changes; the ReferenceEquals check below is what drops stale results.
                modes = await inspector.InspectModesAsync(bundle, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // An inspection failure is logged and handled the same as "no modes found".
                Log("[mac-capture] window game inspect failed " + ex.Message);
            }
        }
        target.GameModes = modes;
        target.GameInspected = true;
        bool isGame = IsGameTarget(target);
        Log($"[mac-capture] [game-mode] window target inspected bundle=\"{bundle}\" engine={modes?.Engine ?? "(none)"} " +
            $"hookText={modes?.HookText ?? false} filePatch={modes?.FilePatch ?? false}");
        // The user may have picked another window during the await; updating the combo here would
        // overwrite that newer target's modes.
        if (!ReferenceEquals(SelectedTarget, target)) return;
        if (!isGame && inspector != null)
        {
            // The call is started without awaiting it, so the mode rebuild and status update below
            // are not delayed.
            _ = inspector.DescribeAsync(string.Empty, CancellationToken.None);
            Log("[mac-capture] [game-mode] window target is not a macOS game (engine=" + (modes?.Engine ?? "(none)") + ") — remembered game cleared");
        }
        // A non-game target passes null, so the list is rebuilt with capture modes only and the
        // OCR label.
        ApplyGameModes(isGame ? target : null, "window_game_detected");
        // Status priority: first the recommendation banner just set by RebuildModeItems, then the
        // inspector's description for engine-only games, then a generic "detected" message.
        if (isGame && _lastModeRecommendation is { } recommendation)
        {
            _ctx.Shell.SetStatus(recommendation);
        }
        else if (isGame && !HasGameModes(target))
        {
            // modes is non-null here, because being a game without game modes requires a non-empty
            // Engine, which is read from this same object.
            _ctx.Shell.SetStatus(modes!.Description);
        }
        else if (isGame)
        {
            _ctx.Shell.SetStatus(modes!.Engine is { Length: > 0 } engine
                ? "ตรวจพบเกม " + engine + " — เลือกโหมดแปลเกมได้"
                : "ตรวจพบเกม — เลือกโหมดแปลเกมได้");
        }
    }

    /// <summary>
    /// Test hook that runs the private inspection path directly.
    /// </summary>
    internal Task InspectWindowGameForTestAsync(CaptureTarget target, string bundle) => InspectWindowGameAsync(target, bundle);

    private void UpdateBrowseInfo()
    {
        CaptureTarget? target = SelectedTarget;
        // The panel is visible only for browsed-game targets; for other targets the old text stays
        // but is hidden.
        BrowseInfoText.IsVisible = target?.Kind == CaptureTargetKind.BrowsedGame;
        if (target?.Kind == CaptureTargetKind.BrowsedGame)
        {
            // A null description shows a "checking" placeholder until inspection fills it in.
            BrowseInfoText.Text = $"{target.BrowsedPath}\n{target.BrowsedDescription ?? "กำลังตรวจสอบ..."}";
        }
    }

    // โหลด Style จาก data/styles (copy มากับแอป) — เลือกแบบ/สีคำแปลที่นี่ ไม่ใช่ Settings
    private void LoadStyles()
    {
        // The path is resolved from the app base directory, not the working directory.
        _styles = new StyleProfileLoader().LoadFromDirectory(Path.Combine(AppContext.BaseDirectory, "data", "styles"));
        StyleCombo.ItemsSource = _styles;
        // The saved StyleId is matched case-insensitively, then the first style is used.
        // SelectedItem is null when no styles loaded.
        StyleCombo.SelectedItem = _styles.FirstOrDefault(s => string.Equals(s.Id, _ctx.Host.Settings.StyleId, StringComparison.OrdinalIgnoreCase))
                                  ?? _styles.FirstOrDefault();
        if (_styles.Count == 0) _ctx.Shell.SetStatus("ไม่พบไฟล์ Style JSON ใน data/styles");
        Log($"[mac-capture] [style-init] styles={string.Join(",", _styles.Select(s => s.Id))} selected={(StyleCombo.SelectedItem as StyleProfile)?.Id}");
    }

    private StyleProfile? SelectedStyle => StyleCombo.SelectedItem as StyleProfile;

    // เปลี่ยนสดไม่ต้องเริ่มใหม่: บันทึก Id แล้วรีเฟรชตัวอย่าง
    private void Style_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores events fired before initialization and during selections made by code.
        if (!_initialized) return;
        StyleProfile? s = SelectedStyle;
        Log($"[mac-capture] [style-select] selectedStyleId={s?.Id ?? "(none)"} label={s?.Name ?? "(none)"}");
        // A null selection keeps the old StyleId but still saves and refreshes the preview.
        if (s != null) _ctx.Host.Settings.StyleId = s.Id;
        _ctx.Host.SaveSettings();
        SchedulePreviewNow();
    }

    // โหลด "ภาษาปลายทาง" ไทย/อังกฤษ/ญี่ปุ่น/จีน/เกาหลี จากค่าที่เก็บไว้ — อ่านที่นี่จุดเดียว
    private void LoadTargetLangs()
    {
        // Each item's Tag holds the language code and its Content holds the Thai label.
        // SelectTargetLang and SelectedTargetLang both read Tag.
        TargetLangCombo.ItemsSource = OcrTargetLangs
            .Select(code => new ComboBoxItem { Content = ScreenReaderRegionWatch.TargetLabelThai(code), Tag = code })
            .ToList();
        SelectTargetLang(_ctx.Host.Settings.OcrTargetLang);
    }

    private void SelectTargetLang(string? code)
    {
        // Null becomes "th", then the code is trimmed and lowercased, e.g. " JA " becomes "ja". An
        // unknown code selects the first item.
        string want = (code ?? "th").Trim().ToLowerInvariant();
        TargetLangCombo.SelectedItem = TargetLangCombo.Items.OfType<ComboBoxItem>()
                                           .FirstOrDefault(i => (i.Tag as string) == want)
                                       ?? TargetLangCombo.Items.OfType<ComboBoxItem>().FirstOrDefault();
    }

    /// <summary>
    /// Falls back to "th" when nothing is selected.
    /// </summary>
    private string SelectedTargetLang() => (TargetLangCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "th";

    // บันทึกทันที — มีผลกับคำแปลรอบถัดไป
    private void TargetLang_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (!_initialized) return;
        string code = SelectedTargetLang();
        _ctx.Host.Settings.OcrTargetLang = code;
        _ctx.Host.SaveSettings();
        // Non-Thai targets get a longer status message stating that the change applies from the
        // next translation round.
        _ctx.Shell.SetStatus(code == "th"
            ? "ภาษาปลายทาง: ไทย"
            : $"ภาษาปลายทาง: {ScreenReaderRegionWatch.TargetLabelThai(code)} — ใช้ AI ล้วน (ไม่ใช้ความจำ/คำล็อกภาษาไทย) มีผลกับคำแปลรอบถัดไป");
        SchedulePreviewNow();
    }

    private static bool IsCaptureMode(TranslationMode m) => m is TranslationMode.GeneralFree or TranslationMode.Fast or TranslationMode.Smart
        or TranslationMode.CloudFast or TranslationMode.CloudSmart;

    // โหมดจับภาพ มีแค่ GeneralFree/Fast/Smart/CloudFast/CloudSmart — อื่น ๆ ห้ามปนการ์ดนี้.
    // 1 source of truth — UI ตัวเลือก + _captureMode init ใช้ตัวเดียว (ห้าม if-else แยก)
    internal static TranslationMode CardModeFor(TranslationMode saved) => saved switch
    {
        _ when IsCaptureMode(saved) => saved,
        _ => PickerModes[0],
    };

    /// <summary>
    /// The saved setting is only read here, never rewritten. A non-capture saved mode leaves the
    /// card on PickerModes[0].
    /// </summary>
    private void LoadModes()
    {
        var saved = _ctx.Host.Settings.TranslationMode; // ห้ามแก้/ล้าง ค่าที่ Windows รู้จัก (เช่น PresetChat)
        _captureMode = CardModeFor(saved);
        // The initial list has no game modes and the non-game label.
        RebuildModeItems(null, false, "init");          // แถวโหมด = รายการจับภาพทั่วไป
        Log($"[mac-capture] [mode-init] saved={TranslationModeMap.For(saved).Id} capture={TranslationModeMap.For(_captureMode).Id} " +
            $"label=\"{TranslationModeMap.For(_captureMode).DisplayNameThai}\" backend={MacAppHost.BackendModeFor(_captureMode) ?? "(null)"}" +
            (saved == _captureMode ? "" : " note=saved_mode_not_a_capture_mode"));
    }

    private void ApplyGameModes(CaptureTarget? browsedGame, string reason)
        => RebuildModeItems(browsedGame?.GameModes, browsedGame != null, reason);

    // สร้างรายการโหมดใหม่เฉพาะเมื่อ signature (เกม/รายการ/framework) เปลี่ยน แล้วเลือกโหมดที่เหมาะ
    private void RebuildModeItems(GameTargetModes? modes, bool isGame, string reason)
    {
        // Order: HookText, then GameFilePatch, then PickerModes. _captureMode is appended when
        // missing so the current mode stays selectable. Example: HookText only gives [HookText,
        // ...PickerModes].
        var items = new List<TranslationMode>();
        if (modes?.HookText == true)
        {
            items.Add(TranslationMode.HookText);
        }
        if (modes?.FilePatch == true)
        {
            items.Add(TranslationMode.GameFilePatch);
        }
        items.AddRange(PickerModes);
        if (!items.Contains(_captureMode))
        {
            items.Add(_captureMode);
        }

        ModeLabel.Text = isGame ? "โหมดแปลเกม" : "โหมด OCR / แปล";
        // The signature joins the game flag, the ordered mode list and the patch framework, e.g.
        // "True|HookText,GeneralFree,Smart,CloudSmart|". The same target inspected twice keeps the
        // existing items and tooltips.
        var signature = $"{isGame}|{string.Join(",", items)}|{modes?.PatchFramework}";
        // Rebuilding only on a signature change keeps the combo from resetting its items on
        // repeated inspections.
        if (signature != _modeItemsSignature)
        {
            _modeItemsSignature = signature;
            var mapped = new List<ComboBoxItem>(items.Count);
            foreach (TranslationMode mode in items)
            {
                var modeProfile = TranslationModeMap.For(mode);
                (string Foreground, string? Tip) display = mode switch
                {
                    TranslationMode.GameFilePatch => ("#FB923C", modes?.PatchFramework is { Length: > 0 } fw ? $"ตรวจพบ {fw}" : modes?.PatchReason),
                    TranslationMode.HookText => ("#22D3EE", modes?.Engine is { Length: > 0 } engine && engine != "Ren'Py"
                        ? $"ตรวจพบเกม {engine} — แปลด้วย Hook Text (ดึงข้อความขณะเล่นแล้วแสดงคำแปลไทย)"
                        : modes?.RenPyReason is { Length: > 0 } r ? $"ตรวจพบ Ren'Py — {r}" : "ตรวจพบ Ren'Py / Visual Novel"),
                    _ => (modeProfile.Cost <= 0 ? "#4CD964" : "#FF5252", modeProfile.HintTextThai)
                };
                
                var item = new ComboBoxItem
                {
                    Content = modeProfile.DisplayNameThai,
                    Tag = mode,
                    Foreground = new SolidColorBrush(Color.Parse(display.Foreground)),
                    FontWeight = FontWeight.SemiBold
                };
                
                if (!string.IsNullOrEmpty(display.Tip)) ToolTip.SetTip(item, display.Tip);
                
                mapped.Add(item);
            }
            bool wasInit = _initialized;
            // _initialized is cleared while ItemsSource is swapped so handlers treat the change as
            // non-user. The finally block restores it even if binding throws.
            _initialized = false;
            try { ModeCombo.ItemsSource = mapped; } finally { _initialized = wasInit; }
        }

        // Pick priority: detected HookText when the user never chose manually; then the remembered
        // manual game mode if it is listed; then detected FilePatch; otherwise the current capture
        // mode.
        bool manual = _ctx.Host.Settings.HasManuallySelectedGameMode;
        TranslationMode? memory = _prefs?.LastManualGameMode;
        TranslationMode pick;
        string status, source;
        if (modes?.HookText == true && !manual)                         { pick = TranslationMode.HookText;   status = "auto"; source = "renpy_detected"; }
        else if (isGame && manual && memory.HasValue && items.Contains(memory.Value)) { pick = memory.Value; source = "last_manual_game_mode"; status = "user"; }
        else if (modes?.FilePatch == true)                              { pick = TranslationMode.GameFilePatch;  status = "auto"; source = "recommended_game_file_patch"; }
        else                                                             { pick = _captureMode; status = manual ? "user" : "default"; source = isGame ? "game_capabilities" : "default"; }
        if (!items.Contains(pick)) pick = _captureMode;
        // Matches the chosen mode by Tag. items always contains _captureMode, so the First
        // fallback has something to return.
        var pickedItem = ModeCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag is TranslationMode m && m == pick)
                    ?? ModeCombo.Items.OfType<ComboBoxItem>().First();
        bool wasInitialized = _initialized;
        _initialized = false;
        // Same guard as above, so the code's own selection is not saved as a user choice.
        try { ModeCombo.SelectedItem = pickedItem; } finally { _initialized = wasInitialized; }

        // เก็บเฉพาะโหมดเกม (FilePatch/HookText); โหมดจับภาพทั่วไป = null
        _selectedGameMode = pick is TranslationMode.GameFilePatch or TranslationMode.HookText ? pick : null;
        // The hint follows the picked mode, not the item that was selected before.
        UpdateModeHint(pick);
        // Cleared on every rebuild so a banner from an earlier target is not shown again.
        _lastModeRecommendation = null;
        // HookText is available but the user manually chose something else, so the choice is kept
        // and only a status banner recommends HookText.
        if (isGame && modes?.HookText == true && manual && pick != TranslationMode.HookText)
        {
            Log($"[mac-capture] [game-mode] recommendation=HookText reason=renpy_detected userChoice={TranslationModeMap.For(pick).Id} action=banner_only");
            _lastModeRecommendation = EmitModeStatus(pick, true, $"renpy_detected_{TranslationModeMap.For(pick).Id}");
        }
        Log($"[mac-capture] [game-mode] options={string.Join(",", items.Select(m => TranslationModeMap.For(m).Id))} " +
            $"selected={TranslationModeMap.For(pick).Id} source={status} reason={source} label=\"{ModeLabel.Text}\" trigger={reason}");
    }

    /// <summary>
    /// Exposes the last banner text to tests.
    /// </summary>
    internal string? LastModeRecommendationForTest => _lastModeRecommendation;

    // ข้อความสถานะ mode ของ Mac; Ren'Py = HookText แนะนำเสมอ
    private string EmitModeStatus(TranslationMode mode, bool isRenPy, string reason)
    {
        // Maps the mode to a log id and message. All four OCR capture modes share the "OcrGame"
        // id, and other modes take their id from GameTranslationModeMap.
        var (id, message) = mode switch
        {
            TranslationMode.HookText => ("HookText", "Hook Text พร้อมแล้ว — รอข้อความใหม่จากเกม"),
            TranslationMode.GeneralFree => ("FreeGeneral", isRenPy ? RenPyRecommendationStatus : "โหมดทั่วไปพร้อมใช้งาน"),
            TranslationMode.Fast or TranslationMode.Smart or TranslationMode.CloudFast or TranslationMode.CloudSmart
                => ("OcrGame", isRenPy ? "พบ Hook Text สำหรับเกมนี้ แต่คุณเลือก OCR เกม" : "OCR เกมพร้อมใช้งาน — เลือกพื้นที่แล้วเริ่มแปล"),
            _ => (GameTranslationModeMap.From(mode).ToString(), isRenPy ? RenPyRecommendationStatus : "โหมดแปลพร้อมใช้งาน")
        };
        _ctx.Shell.SetStatus(message);
        Log($"[mac-capture] [game-mode-ui] status selected={id} reason={reason} isRenPy={isRenPy} message=\"{message}\"");
        // Returns the message so RebuildModeItems can store it for InspectWindowGameAsync to show
        // again.
        return message;
    }

    /// <summary>
    /// Picks up a capture mode changed in settings elsewhere. It skips when a game mode is active,
    /// when the saved mode is already current or not a capture mode, and when it is not in the
    /// list.
    /// </summary>
    private void SyncModeFromSettings(string reason)
    {
        if (_selectedGameMode != null) return;
        var saved = _ctx.Host.Settings.TranslationMode;
        if (saved == _captureMode || !IsCaptureMode(saved)) return;
        var item = ModeCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag is TranslationMode m && m == saved);
        if (item == null) return;
        bool wasInit = _initialized;
        _initialized = false;
        try { ModeCombo.SelectedItem = item; } finally { _initialized = wasInit; }
        Log($"[mac-capture] [mode-sync] reason={reason} {TranslationModeMap.For(_captureMode).Id} -> {TranslationModeMap.For(saved).Id} (global setting changed elsewhere)");
        // _captureMode is updated only after the combo selection succeeds.
        _captureMode = saved;
        UpdateModeHint(_captureMode);
    }

    /// <summary>
    /// With nothing selected, GeneralFree is used.
    /// </summary>
    private TranslationMode SelectedMode => ModeCombo.SelectedItem is ComboBoxItem c && c.Tag is TranslationMode m ? m : TranslationMode.GeneralFree;
    /// <summary>
    /// Null whenever a general capture mode is selected.
    /// </summary>
    internal TranslationMode? SelectedGameMode => _selectedGameMode;
    internal string ModeLabelText => ModeLabel.Text ?? string.Empty;
    /// <summary>
    /// Items without a TranslationMode tag are shown as "?".
    /// </summary>
    internal IReadOnlyList<string> ModeOptionIds => ModeCombo.Items.OfType<ComboBoxItem>()
        .Select(i => i.Tag is TranslationMode m ? TranslationModeMap.For(m).Id : "?").ToList();
    /// <summary>
    /// _initialized is not cleared here, so change handlers run as for a user pick. First throws if
    /// the mode is not listed.
    /// </summary>
    internal void PickModeForTest(TranslationMode mode) => ModeCombo.SelectedItem = ModeCombo.Items.OfType<ComboBoxItem>().First(i => i.Tag is TranslationMode m && m == mode);
}
