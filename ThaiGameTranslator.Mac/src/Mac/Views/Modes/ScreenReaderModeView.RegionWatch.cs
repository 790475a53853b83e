/*
 * Connects the screen-reader mode's controls to the saved app settings and to the controller that
 * watches one screen region and speaks the text in it. While ApplySettingsToControls sets
 * `_filling`, the change handlers return early. Otherwise each handler writes its setting, saves,
 * and passes the value to the controller. The button path and the hotkey path share the `_picking`
 * flag. Each checks Screen Recording permission, runs PickAvatarFrameIfAutoAsync, picks a caption
 * rectangle and passes it to StartWatch. StartWatch loads every controller option from settings
 * before it starts the watch. UpdateRegionCard and RefreshButtons keep the card text and buttons
 * in step with the controller's watching state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services.ScreenReader;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Services.ScreenReader;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Overlay;
using ThaiGameTranslator.Mac.Views.ScreenReader;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class ScreenReaderModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    /// <summary>
    /// Setting `SelectedItem` or `IsChecked` below fires the change handlers. `_filling` makes them
    /// return early, so loading the controls never writes back or saves. The finally block clears
    /// the flag even if an assignment throws.
    /// </summary>
    private void ApplySettingsToControls()
    {
        AppSettings s = _ctx.Host.Settings;
        _filling = true;
        try
        {
            // The target code is normalized so it matches a `TargetItem.Code`. If nothing matches,
            // `FirstOrDefault` yields null and the selection is cleared.
            string target = ScreenReaderRegionWatch.NormalizeTarget(s.ScreenReaderTargetLang);
            TargetLangCombo.SelectedItem = (TargetLangCombo.ItemsSource as IEnumerable<TargetItem>)?
                                                .FirstOrDefault(t => t.Code == target)!;
            TranslateCheck.IsChecked = s.ScreenReaderTranslate;
            // The language combo is usable only while translation is on, the same rule
            // TranslateCheck_Changed applies.
            TargetLangCombo.IsEnabled = s.ScreenReaderTranslate;
            List<StyleItem> styleItems = (StyleCombo.ItemsSource as IEnumerable<StyleItem>)?.ToList() ?? [];
            // Style ids are matched case-insensitively. An unknown or empty saved id falls back to
            // the first style. The selection stays null only when the list is empty.
            StyleCombo.SelectedItem = styleItems.FirstOrDefault(x =>
                  string.Equals(x.Profile.Id, s.ScreenReaderStyleId, StringComparison.OrdinalIgnoreCase))
                                      ?? styleItems.FirstOrDefault();
            ShowFrameCheck.IsChecked = s.ScreenReaderShowFrame;
            DetectGenderCheck.IsChecked = s.ScreenReaderDetectGender;
        }
        finally { _filling = false; }
    }

    /// <summary>
    /// Capability fix steps take precedence. The Thai-voice install steps are used only when there
    /// are none and `offerThaiVoice` is true. An empty list hides the card. The title depends on
    /// `CanUse`: an optional voice install versus a required fix. Steps are numbered from 1, so
    /// ["a","b"] becomes "1. a\n2. b".
    /// </summary>
    private void RefreshFixCard()
    {
        (ScreenReaderCapabilityResult r, bool offerThaiVoice) = Controller().CapabilityDetail(refresh: false);
        IReadOnlyList<string> steps = r.FixStepsThai.Count > 0
                                          ? r.FixStepsThai
                                          : (offerThaiVoice
                                                 ? MacScreenReaderVoices.InstallThaiVoiceSteps()
                                                 : (IReadOnlyList<string>)[]);
        FixCard.IsVisible = steps.Count > 0;
        if (steps.Count == 0) return;
        FixTitleText.Text = r.CanUse ? "อยากได้เสียงไทย? ติดตั้งตามนี้" : "ใช้งานยังไม่ได้ — แก้ตามนี้";
        FixStepsText.Text = string.Join("\n", steps.Select((step, i) => $"{i + 1}. {step}"));
    }

    private async void OpenSpokenContent_Click(object? sender, RoutedEventArgs e) => await OpenSpokenContentAsync();

    private async Task OpenSpokenContentAsync()
    {
        await MacSpeechService.OpenSpokenContentSettingsAsync();
        // The status is set only after the settings page call has returned.
        _ctx.Shell.SetStatus("เปิดหน้า Spoken Content แล้ว — System voice ▸ Manage Voices ▸ ไทย เพื่อโหลดเสียงคุณภาพสูงเพิ่ม แล้วกลับมาเปิดโหมดนี้ใหม่เพื่อให้รายชื่อเสียงอัปเดต");
    }

    /// <summary>
    /// An explicit status wins. Otherwise, while watching with a `WatchRect`, the card shows its
    /// integer size and origin, e.g. "640×120 ที่ (100,800)", plus the remembered language if there
    /// is one. In any other case it shows the "no frame chosen" text. It always finishes by
    /// refreshing the buttons.
    /// </summary>
    private void UpdateRegionCard(string? status)
    {
        MacScreenReaderController? c = _controller;
        bool watching = c?.IsWatching ?? false;
        FrameStatusText.Text = status ?? (watching && c?.WatchRect is { } rc
                                          && MacScreenReaderController.Ints(rc) is var (x, y, w, h)
                                              ? $"กำลังดูกรอบ {w}×{h} ที่ ({x},{y})" +
                                                (c.RememberedLang is { } rl
                                                     ? " — ภาษาที่จำไว้: " + ScreenReaderVoicePicker.LanguageThaiName(rl)
                                                     : "")
                                              : "ยังไม่ได้เลือกกรอบ");
        RefreshButtons();
    }

    private void RefreshButtons()
    {
        // While watching, the start button becomes "pick a new frame". It is disabled during a
        // pick so a second pick cannot begin. Stop is enabled only while watching.
        bool watching = _controller?.IsWatching ?? false;
        TranslateButton.Content = watching ? "เลือกกรอบใหม่" : "เริ่มแปล";
        TranslateButton.IsEnabled = !_picking;
        StopButton.IsEnabled = watching;
    }

    // ── settings checkboxes / combo ──────────────────────────────────────────
    private void TranslateCheck_Changed(object? sender, RoutedEventArgs e)
    {
        // The handler does nothing while controls are being filled from settings or before a
        // context exists.
        if (_filling || _ctx is null) return;
        AppSettings s = _ctx.Host.Settings;
        s.ScreenReaderTranslate = TranslateCheck.IsChecked == true;
        _ctx.Host.SaveSettings();
        // The new flag goes to the controller, the language combo and the toolbar, so all three
        // agree.
        Controller().TranslateEnabled = s.ScreenReaderTranslate;
        TargetLangCombo.IsEnabled = s.ScreenReaderTranslate;
        _toolbar?.SetTranslateState(s.ScreenReaderTranslate);
        LogInfo($"{Log} translate={s.ScreenReaderTranslate}");
    }

    private void TargetLangCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_filling || _ctx is null || TargetLangCombo.SelectedItem is not TargetItem t) return;
        AppSettings s = _ctx.Host.Settings;
        // The code is normalized before saving so that ApplySettingsToControls can find it again.
        s.ScreenReaderTargetLang = ScreenReaderRegionWatch.NormalizeTarget(t.Code);
        _ctx.Host.SaveSettings();
        Controller().TargetLang = s.ScreenReaderTargetLang;
        LogInfo("[mac-screen-reader] target_lang=" + s.ScreenReaderTargetLang);
    }

    private void StyleCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_filling || _ctx is null || StyleCombo.SelectedItem is not StyleItem si) return;
        _ctx.Host.Settings.ScreenReaderStyleId = si.Profile.Id;
        _ctx.Host.SaveSettings();
        Controller().StyleId = si.Profile.Id;
        // The transliteration part is log text only: it reads "on" for the ids "wuxia" and
        // "historical" and changes no behaviour.
        LogInfo($"{Log} style={si.Profile.Id} locked_terms={si.Profile.LockedTerms.Count} " +
                $"chinese_name_translit={(si.Profile.Id is "wuxia" or "historical" ? "on" : "off (backend gate)")}");
    }

    private void VoiceCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_filling || _ctx is null || VoiceCombo.SelectedItem is not VoiceItem vi) return;
        AppSettings s = _ctx.Host.Settings;
        ScreenReaderVoiceOption v = vi.Option;
        // The chosen option is stored in its setting-string form. StartWatch later reads it back
        // with `ScreenReaderVoiceChoice.Parse`.
        s.ScreenReaderVoice = ScreenReaderVoiceChoice.ToSetting(v);
        // Back to Auto → forget the frame drawn for AI speakers.
        if (v.Id == "auto")
        {
            s.ScreenReaderAvatarRect = "";
            Controller().AvatarRect = null;
        }
        // One save covers both the voice and any cleared avatar frame.
        _ctx.Host.SaveSettings();
        Controller().Voice = v;
        LogInfo($"{Log} voice={v.Id} api={v.ApiName ?? "local"}" +
                (v.Id == "auto" ? " avatar_frame=cleared (will ask on next pick)" : ""));
        _ctx.Shell.SetStatus(VoiceNote(v));
    }

    private void DetectGenderCheck_Changed(object? sender, RoutedEventArgs e)
    {
        if (_filling || _ctx is null) return;
        AppSettings s = _ctx.Host.Settings;
        s.ScreenReaderDetectGender = DetectGenderCheck.IsChecked == true;
        // Turning detection on clears the saved avatar frame. The controller's current
        // `AvatarRect` is left unchanged until the next StartWatch, whose ApplyAvatarRect turns
        // the empty setting into null.
        if (s.ScreenReaderDetectGender) s.ScreenReaderAvatarRect = "";
        _ctx.Host.SaveSettings();
        MacScreenReaderController c = Controller();
        c.DetectGender = s.ScreenReaderDetectGender;
        LogInfo($"{Log} detect_gender={s.ScreenReaderDetectGender}");
    }

    private void ShowFrameCheck_Changed(object? sender, RoutedEventArgs e)
    {
        if (_filling || _ctx is null) return;
        AppSettings s = _ctx.Host.Settings;
        s.ScreenReaderShowFrame = ShowFrameCheck.IsChecked == true;
        _ctx.Host.SaveSettings();
        // The saved preference is applied to the frame at once, not just on the next start.
        SetFrameVisible(s.ScreenReaderShowFrame);
        LogInfo($"{Log} show_frame={s.ScreenReaderShowFrame} (saved preference)");
    }

    /// <summary>
    /// Builds the pricing note from the Thai label of the normalized target language. Its text
    /// depends only on whether translation is on.
    /// </summary>
    private string TranslateNote()
    {
        AppSettings s = _ctx.Host.Settings;
        string lang = ScreenReaderRegionWatch.TargetLabelThai(
                 ScreenReaderRegionWatch.NormalizeTarget(s.ScreenReaderTargetLang));
        return s.ScreenReaderTranslate
                   ? $"อ่านหน้าจอ/ตรวจภาษา: ฟรี · แปลเป็นภาษา{lang}: 2 เครดิต/1,000 ตัวอักษร " +
                     $"ขั้นต่ำ 0.15 เครดิต/ประโยค · ข้อความที่เป็นภาษา{lang}อยู่แล้วหรือประโยคเดิม ไม่คิดค่าแปล"
                   : "ไม่แปล: ฟรี — อ่านข้อความบนจอด้วยเสียงในเครื่องตามภาษาที่เห็น ไม่คิดเครดิต";
    }

    /// <summary>
    /// The checks run in order. A free option is reported as free whatever the sign-in state. A
    /// paid option when signed out reports the free local fallback. Only after both checks do the
    /// fixed-voice and auto texts apply.
    /// </summary>
    private string VoiceNote(ScreenReaderVoiceOption v)
    {
        string fallback = MacScreenReaderVoices.LocalVoiceName(_ctx.Speech);
        bool signedIn = _ctx.Host.Session.IsAuthenticated;
        bool auto = v.Id == "auto";
        if (!v.IsPaid) return "เสียง " + fallback + ": ฟรี";
        if (!signedIn) return "เสียงคุณภาพสูงต้องล็อกอินก่อน — ตอนนี้ใช้เสียง " + fallback + " (ฟรี) แทน";
        return !auto
                   ? $"เสียง {v.LabelThai}: ≈0.7 เครดิตต่อประโยคสั้น " +
                     "(คิดตามตัวอักษรที่พูด) · ประโยคที่เคยฟังแล้ว ไม่คิดซ้ำ"
                   : "เสียงออโต้: ต้องเลือก 2 กรอบ — กรอบรูป Avatar และกรอบคำพูด · " +
                     "เลือกเสียงชาย/หญิงตามเพศตัวละครในรูป ไม่รู้เพศใช้เสียงหญิง · " +
                     "คิดเครดิตทุกครั้ง ≈0.7 เครดิตต่อประโยคสั้น " +
                     "(ไม่ใช่โหมดฟรี) · ตรวจรูปเดิมซ้ำ ไม่คิดเครดิตเพิ่ม · " +
                     "ประโยคที่เคยฟังแล้ว ไม่คิดซ้ำ";
    }

    // ── translate (hotkey-first) ─────────────────────────────────────────────

    private void Translate_Click(object? sender, RoutedEventArgs e) => PickFromButtonAsync();

    private void Stop_Click(object? sender, RoutedEventArgs e) => StopWatch();

    /// <summary>
    /// The two-frame hint is shown only when auto voice and gender detection are both on.
    /// </summary>
    private string CaptionHint()
        => NeedsIdentityFrame() ? CaptionPickTwoFrameHint : CaptionPickHint;

    /// <summary>Two-frame auto still has to draw its identity square.</summary>
    private bool NeedsIdentityFrame()
        => ScreenReaderVoiceChoice.Parse(_ctx.Host.Settings.ScreenReaderVoice).Id == "auto"
        && _ctx.Host.Settings.ScreenReaderDetectGender;

    /// <summary>
    /// Returns true at once if permission is already granted. Otherwise it explains the need, opens
    /// the permissions UI and re-checks afterwards, so a grant made there lets the pick continue
    /// without another click.
    /// </summary>
    private async Task<bool> EnsureScreenRecordingAsync()
    {
        if (MacPermissions.ScreenRecordingState() == MacPermissionState.Granted) return true;

        LogInfo("[mac-screen-reader][watch] screen recording not granted — opening the permission guide");
        _ctx.Shell.SetStatus("ต้องอนุญาต Screen Recording ก่อน — โหมดนี้ต้องอ่านข้อความบนจอของแอปอื่น");
        UpdateRegionCard("ยังไม่ได้รับสิทธิ์ Screen Recording — " +
                         "อนุญาตให้ CyvoVik ก่อน แล้วกด “เริ่มแปล” ใหม่");
        await _ctx.Shell.ShowPermissionsAsync();
        return MacPermissions.ScreenRecordingState() == MacPermissionState.Granted;
    }

    private async Task PickFromButtonAsync()
    {
        // `_picking` is set before the first await, so a second click during the pick returns
        // immediately.
        if (_picking) return;
        _picking = true;
        RefreshButtons();
        try
        {
            if (!await EnsureScreenRecordingAsync()) return;
            await PickAvatarFrameIfAutoAsync();
            LogInfo("[mac-screen-reader][watch] pick region over every display (button)");
            // The 8-pixel minimum matches the smallest frame ApplyAvatarRect accepts. The owner
            // window is hidden while the user selects.
            RegionSelection? sel = await RegionSelectorWindow.SelectAsync(new RegionSelectorOptions
            {
                Hint = CaptionHint(),
                HintAccentHex = CaptionPickAccent,
                MinWidth = 8,
                MinHeight = 8,
                HideWhileSelecting = [_ctx.Owner],
                RestoreHiddenOnSuccess = true,
                Log = LogInfo,
            });
            // The main window is brought back before the watch starts. The call in the finally
            // block is then a no-op, because the flag has already been cleared.
            RestoreMainHiddenByAvatarPick();
            if (sel is null)
            {
                LogInfo("[mac-screen-reader][watch] pick cancelled reason=" + RegionSelectorWindow.LastCancelReason);
                _ctx.Shell.SetStatus("ยกเลิกการเลือกกรอบ");
                return;
            }
            StartWatch(sel.GlobalRect);
        }
        catch (Exception ex) { LogInfo($"{Log}[watch] pick FAILED: {ex.GetType().Name}: {ex.Message}"); }
        finally
        {
            // Also runs after cancellation, permission denial or an exception, so the window, the
            // flag and the buttons always recover.
            RestoreMainHiddenByAvatarPick();
            _picking = false;
            RefreshButtons();
        }
    }

    /// <summary>Hotkey entry — MUST be non-blocking.</summary>
    private async Task OnHotkeyScreenReadRegionAsync()
    {
        try
        {
            MacScreenReaderController c = Controller();
            // The hotkey toggles. When a watch is running, it stops the watch and speaks a
            // confirmation instead of picking.
            if (c.IsWatching)
            {
                StopWatch();
                // The speech task is not awaited, so the hotkey handler returns without waiting
                // for it to finish.
                c.SpeakAsync("หยุดอ่านกรอบแล้ว", false);
                return;
            }

            await PickUnderCursorAsync();
        }
        catch (Exception ex) { LogInfo($"{Log}[watch] hotkey pick FAILED: {ex.GetType().Name}: {ex.Message}"); }
    }

    internal Func<RegionSelectorOptions, Task<RegionSelection?>>? PickerForTest { get; set; }

    internal RegionSelectorOptions? LastPickOptions { get; private set; }

    internal Func<int>? FrontmostPidForTest { get; set; }

    internal Action<int>? ActivatePidForTest { get; set; }

    /// <summary>
    /// Same flow as PickFromButtonAsync, but without a catch. Exceptions reach
    /// OnHotkeyScreenReadRegionAsync, which logs them.
    /// </summary>
    private async Task PickUnderCursorAsync()
    {
        if (_picking) return;
        _picking = true;
        RefreshButtons();
        try
        {
            if (!await EnsureScreenRecordingAsync()) return;
            await PickAvatarFrameIfAutoAsync();
            Rect? rect = await PickRectUnderCursorAsync(
                             "caption", CaptionHint(), CaptionPickAccent, true);
            RestoreMainHiddenByAvatarPick();
            if (rect is null)
            {
                _ctx.Shell.SetStatus("ยกเลิกการเลือกกรอบ");
                return;
            }
            StartWatch(rect.Value);
        }
        finally
        {
            RestoreMainHiddenByAvatarPick();
            _picking = false;
            RefreshButtons();
        }
    }

    /// <summary>
    /// Counts each restore that runs with the flag set, including restores where the window was
    /// already visible.
    /// </summary>
    internal int MainRestoredAfterAvatarPickCount { get; private set; }

    private void RestoreMainHiddenByAvatarPick()
    {
        // The flag is cleared first, so repeated calls after one pick do nothing.
        if (!_mainHiddenByAvatarPick) return;
        _mainHiddenByAvatarPick = false;
        MainRestoredAfterAvatarPickCount++;
        if (_ctx.Owner.IsVisible) return;

        // The frontmost process is captured before `Show` so focus can be returned to it. A pid of
        // 0 means none, and no activation is attempted. Any failure from `Show` is swallowed.
        int prev = ScreenReaderFrameToolbar.FrontmostPid();
        try { _ctx.Owner.Show(); } catch { }
        if (prev != 0) ScreenReaderFrameToolbar.ActivatePid(prev, LogInfo);
        LogInfo($"{Log}[watch] main window shown again after the 2-frame pick (focus back to pid={prev})");
    }

    /// <summary>
    /// Parses the saved "x,y,w,h" string with the invariant culture. For example, "100,50,64.5,64"
    /// becomes NativeRect(100,50,64.5,64). A null setting, a field count other than four, a parse
    /// failure, or a width or height below 8 all give null.
    /// </summary>
    private void ApplyAvatarRect()
    {
        string[] p = (_ctx.Host.Settings.ScreenReaderAvatarRect ?? "").Split(',');
        Controller().AvatarRect = p.Length == 4
             && double.TryParse(p[0], System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double x)
             && double.TryParse(p[1], System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double y)
             && double.TryParse(p[2], System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double rw)
             && double.TryParse(p[3], System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double rh)
             && rw >= 8
             && rh >= 8
             ? new NativeRect(x, y, rw, rh) : null;
    }

    internal void StartWatch(Avalonia.Rect rect)
    {
        MacScreenReaderController c = Controller();
        AppSettings s = _ctx.Host.Settings;

        // The frame-visibility session starts from the saved show-frame preference before anything
        // else.
        _frameVisibility.StartSession(s.ScreenReaderShowFrame);

        // Translation is passed to the watch only when the translator is configured. With null,
        // foreign text is read untranslated.
        Func<string, string, string, Task<string>>? translate = _ctx.Host.Translator.IsConfigured
                                                                     ? TranslateForScreenReaderAsync
                                                                     : null;
        if (translate is null)
            LogInfo("[mac-screen-reader][watch] translate unavailable (not signed in / no cloud) — foreign text is read as-is");

        // All controller options are set before StartRegionWatch, so the first read of the region
        // already uses them.
        c.TranslateEnabled = s.ScreenReaderTranslate;
        string targetLang = ScreenReaderRegionWatch.NormalizeTarget(s.ScreenReaderTargetLang);
        c.TargetLang = targetLang;
        c.Voice = ScreenReaderVoiceChoice.Parse(s.ScreenReaderVoice);
        ApplyAvatarRect();
        c.DetectGender = s.ScreenReaderDetectGender;
        // A blank style id falls back to "general".
        c.StyleId = string.IsNullOrWhiteSpace(s.ScreenReaderStyleId) ? "general" : s.ScreenReaderStyleId;

        bool signedIn = _ctx.Host.Session.IsAuthenticated;
        // Cloud speech and the character-gender resolver need a signed-in session. Asking the user
        // for a gender needs only the detection setting.
        c.CloudTts = signedIn ? BuildCloudTts() : null;
        c.ResolveCharacterGender = s.ScreenReaderDetectGender && signedIn ? BuildCharacterResolver() : null;
        c.AskUserForGender = s.ScreenReaderDetectGender ? AskGenderAsync : null;

        // Line-chain wiring: observe + next-lines lookahead. Signed-in only.
        if (signedIn)
        {
            ThaiTranslatorApiClient api = _ctx.Host.ApiClient;
            // `c.StyleId` is read each time the delegate runs, so a later style change applies to
            // later reports. After `ConfigureAwait(false)` the code may continue off the UI
            // thread.
            c.ReportLineSuccession = async (prev, next, srcLang, tgtLang, translated, ct)
                    => await api.ObserveLineChainAsync(new LineChainObserveRequest(
                                                           prev, next, srcLang, tgtLang,
                                                           c.StyleId, translated), ct).ConfigureAwait(false);
            c.FetchNextLines = async (after, srcLang, tgtLang, ct) =>
            {
                IReadOnlyList<PredictedLine>? lines = (await api.NextLinesAsync(
                                                                     new LineChainNextRequest(after, srcLang,
                                                                         tgtLang, c.StyleId), ct)
                                                                 .ConfigureAwait(false))?.Lines;
                // A null or empty response becomes an empty array, so the controller never
                // receives null.
                return lines is null || lines.Count == 0
                    ? (IReadOnlyList<(string Src, string Translated)>)Array.Empty<(string Src, string Translated)>()
                    : lines.Select(l => (l.SourceText, l.TranslatedText)).ToList();
            };
        }
        else
        {
            // Signed out, the line-chain delegates are cleared so those set by an earlier
            // signed-in start are not reused.
            c.ReportLineSuccession = null;
            c.FetchNextLines = null;
        }

        // The Avalonia rectangle is copied field for field into a NativeRect for the controller.
        NativeRect native = new(rect.X, rect.Y, rect.Width, rect.Height);
        c.StartRegionWatch(native, translate);

        ShowFrame(rect);
        UpdateRegionCard(null);
        (int nx, int ny, int nw, int nh) = MacScreenReaderController.Ints(native);

        _ctx.Shell.SetStatus($"กรอบอ่านอัตโนมัติ {nw}×{nh} เริ่มแล้ว — เมื่อข้อความในกรอบเปลี่ยนจะพูดให้เอง");
        // Provenance logging is started and not awaited, so it cannot delay or block the watch.
        _ = LogRectProvenanceAsync(native);
    }

    internal void StopWatch()
    {
        // If no controller exists yet, this only hides the frame and refreshes the card.
        _controller?.StopRegionWatch();
        HideFrame();
        UpdateRegionCard(null);
    }

    /// <summary>
    /// Logs the top on-screen window under the watched rect and the display it sits on.
    /// Best-effort: any failure logs and moves on — never gates the watch.
    /// </summary>
    private async Task LogRectProvenanceAsync(NativeRect r)
    {
        try
        {
            // The window picked is the first listed one that is not this app, is on layer 0, and
            // contains the rectangle's centre (edges included). For example, rect
            // (100,800,640,120) has centre (420,860).
            double cx = r.X + r.Width / 2.0, cy = r.Y + r.Height / 2.0;
            NativeWindow? win = (await MacHelper.Shared.GetWindowsAsync(true))
                                    .FirstOrDefault(w => !w.IsOwnApp && w.Layer == 0
                                                     && cx >= w.Bounds.X && cx <= w.Bounds.X + w.Bounds.Width
                                                     && cy >= w.Bounds.Y && cy <= w.Bounds.Y + w.Bounds.Height);
            MacScreenInfo? scr = MacScreens.ScreenFor(new Rect(r.X, r.Y, r.Width, r.Height));

            string screenPart = $"{Log}[rect] screen={r} display=" +
                                (scr is null ? "-" : $"#{scr.Index} scale={scr.BackingScale:0.##}") + " ";

            // `window_rel` is the rectangle's offset from the window's top-left corner, rounded to
            // whole units.
            string windowPart = win is not null
                                    ? $"window_rel={r.X - win.Bounds.X:0},{r.Y - win.Bounds.Y:0} window={win.Bounds} " +
                                      $"app=\"{win.AppName}\" title=\"{win.Title}\""
                                    : "window=none";
            LogInfo(screenPart + windowPart);

        }
        catch (Exception ex) { LogInfo($"[mac-screen-reader][rect] provenance FAILED: {ex.Message}"); }
    }

    /// <summary>
    /// Returns null when no style id is saved or no loaded profile matches it case-insensitively.
    /// </summary>
    private StyleProfile? CurrentStyle()
    {
        string id = _ctx.Host.Settings.ScreenReaderStyleId;
        return string.IsNullOrWhiteSpace(id)
                   ? null
                   : _styles.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
    }
}
