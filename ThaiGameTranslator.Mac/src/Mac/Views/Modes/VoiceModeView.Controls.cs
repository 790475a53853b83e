/*
 * Wires the voice mode panel's controls to the voice session and the host shell: start and stop,
 * alert dialogs, the translation history list with click and keyboard copy, the transcript and
 * meeting-recording notes, the billing status lines, the microphone card and the Live interpreter
 * target-language picker. Most handlers read or write state shared across this partial class, such
 * as _session, _voiceState and the mute bookkeeping fields. They then call refresh methods like
 * UpdateMicrophoneControlUi and ApplyLiveInterpreterSessionLockUi, which re-read device and
 * session state instead of trusting the last click. Mute ownership is tracked by device key and
 * id, so a mute the app set can be released when the input changes or is unmuted elsewhere.
 * Internal test seams expose state and drive the handlers the way a user gesture would.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Voice;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Voice;
using ThaiGameTranslator.Speech.Services;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VoiceModeView : UserControl, IModeView, IDisposable
{
    /// <summary>
    /// Looks up the capture-target service on every call. When it differs from the cached one, the
    /// Changed subscription moves from the old instance to the new one, so the indicator follows a
    /// single source and the old instance drops this view's handler. The looked-up value is
    /// returned and may be null.
    /// </summary>
    private ICaptureTargetInfo? AttachTargetInfo()
    {
        var info = _ctx.Get<ICaptureTargetInfo>();
        if (!ReferenceEquals(info, _targetInfo))
        {
            if (_targetInfo is not null) _targetInfo.Changed -= UpdateVoiceSourceIndicator;
            _targetInfo = info;
            if (info is not null) info.Changed += UpdateVoiceSourceIndicator;
        }
        return info;
    }

    private void UpdateVoiceSourceIndicator()
    {
        var info = AttachTargetInfo();
        // With no target service, the auto-target display name is shown in place of a selected
        // window.
        VoiceSourceAppText.Text = VoiceModeMessages.ComposeSourceIndicator(info is null ? AutoTargetDisplayName : info.SelectedDisplayName);
    }

    private string CurrentTitleHint()
    {
        var info = AttachTargetInfo();
        // Falls back to a fixed Thai label for the active screen when no target service is
        // available.
        return info is not null ? info.SelectedWindowTitle : "หน้าจอที่กำลังใช้งาน";
    }

    /// <summary>
    /// The folder emoji lies outside the Basic Multilingual Plane, so it takes two UTF-16 chars.
    /// Slicing from index 2 drops exactly that glyph, and Trim removes the following space, so "📁
    /// Games" becomes "Games". Ordinal comparison keeps culture rules away from the emoji.
    /// </summary>
    private static string StripFolderGlyph(string label)
        => label.StartsWith("📁", StringComparison.Ordinal) ? label[2..].Trim() : label;

    /// <summary>
    /// Shows the title and hint body chosen for the current mode tag.
    /// </summary>
    private void ModeHint_Click(object? sender, RoutedEventArgs e)
        => _ctx.Shell.ShowHint(TitleFor(_modeTag), HintBodyFor(_modeTag));

    /// <summary>
    /// Re-evaluated from the signed-in user's role; a null user or role hides the button.
    /// </summary>
    private void UpdateDebugCaptureVisibility()
        => DebugCaptureButton.IsVisible = IsDebugCaptureVisible(_ctx.Host.Session.CurrentUser?.Role);

    /// <summary>Test seam — current Voice-panel state.</summary>
    internal VoiceSessionState TestVoiceState => _voiceState;

    /// <summary>Test seam — one microphone-card UI refresh; returns (toggle checked, status text, app-muted, volume-muted).</summary>
    internal (bool toggleChecked, string status, bool muted, bool volumeMuted) TestMicCardTick()
    {
        // Runs a real refresh first, so the returned values are what the card just read from the
        // device.
        UpdateMicrophoneControlUi();
        return (MicrophoneEnabledToggleButton.IsChecked == true, MicrophoneStatusText.Text ?? string.Empty,
                _session.MicrophoneMuted, _volumeMuteHeld);
    }

    /// <summary>Test seam — apply the mic toggle exactly as a user gesture would be.</summary>
    internal void TestMicToggle(bool enabled)
    {
        // IsChecked is set before the handler runs because the handler reads the wanted state from
        // the button, not from its arguments. _micUiUpdating is not raised here, so the handler's
        // guard lets the call through.
        MicrophoneEnabledToggleButton.IsChecked = enabled;
        MicrophoneEnabledToggle_Click(this, new RoutedEventArgs());
    }

    /// <summary>Test seam — whether the card currently reports Microphone permission denied.</summary>
    internal bool TestMicPermissionDenied => _micPermissionDenied;

    /// <summary>
    /// Whether the debug-only capture button is shown. CEO only.
    /// </summary>
    internal static bool IsDebugCaptureVisible(string? role)
        => string.Equals(role, "ceo", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Starts the speech-cache sync only for an authenticated session and only while
    /// _speechCacheSynced is unset. The flag is set before the background task starts, so a second
    /// call during the sync returns early and a failed sync is not retried. An error string from
    /// the sync becomes the status text.
    /// </summary>
    private void RunSpeechCacheSyncOnce()
    {
        if (_speechCacheSynced || !_ctx.Host.Session.IsAuthenticated) return;
        _speechCacheSynced = true;
        _ = Task.Run(async () =>
        {
            var error = await _session.SyncSpeechCacheAsync();
            if (error is not null) _ctx.Shell.SetStatus(error);
        });
    }

    /// <summary>
    /// An event handler has to be async void; StartAsync does the work.
    /// </summary>
    private async void Start_Click(object? sender, RoutedEventArgs e)
        => await StartAsync();

    /// <summary>
    /// Reports whether Window capture is running. A test override short-circuits the lookup.
    /// Otherwise it takes the first of the main window's views whose mode tags include
    /// WindowCapture and asks it for its run state. A different owner, no such view, or a view that
    /// does not implement IModeRunState gives false.
    /// </summary>
    private bool CaptureRunActive()
    {
        if (CaptureRunningForTest is { } f) return f.Invoke();
        try
        {
            if (_ctx.Owner is MainWindow mw
                && mw.Views.FirstOrDefault(v => v.ModeTags.Contains("WindowCapture")) is IModeRunState w)
                return w.IsRunning("WindowCapture");
        }
        catch { /* No Window-capture view, or mid-teardown — fall through to false. */ }
        return false;
    }

    /// <summary>Test seam — simulates an active Window capture without standing up the real view.</summary>
    internal Func<bool>? CaptureRunningForTest { get; set; }

    /// <summary>Test seam — exposes <see cref="CaptureRunActive"/> so tests can pin the auto-stop decision.</summary>
    internal bool CaptureRunActiveForTest => CaptureRunActive();

    internal int StartRefusals { get; private set; }

    /// <summary>
    /// Fire-and-forget: the click handler does not await the stop task.
    /// </summary>
    private void Stop_Click(object? sender, RoutedEventArgs e)
        => _ = StopSessionAsync();

    /// <summary>
    /// Covers a stop that arrives after the view began starting but before the session reports
    /// starting or running. It raises _cancelViewStart, clears the view's starting flag, flips the
    /// buttons back and shows the stopped status, all without calling the session. Otherwise the
    /// session is asked to stop with the reason user_stop.
    /// </summary>
    private Task StopSessionAsync()
    {
        if (_voiceState.ViewStarting && !_session.IsStarting && !_session.IsRunning)
        {
            _cancelViewStart = true;
            _voiceState.ViewStarting = false;
            OnRunningChanged(false);
            _ctx.Shell.SetStatus(RealtimeSubtitleStatus.Stopped.ToThaiText());
            return Task.CompletedTask;
        }
        return _session.StopAsync("user_stop");
    }

    /// <summary>
    /// Keeps Start and Stop mutually exclusive and refreshes the controls whose state depends on a
    /// running session. The null patterns cover calls made before the buttons exist.
    /// </summary>
    private void OnRunningChanged(bool running)
    {
        if (StartButton is { } s) s.IsEnabled = !running;
        if (StopButton is { } st) st.IsEnabled = running;
        ApplyLiveInterpreterSessionLockUi();
        UpdateMicrophoneControlUi();
    }

    /// <summary>
    /// A credit alert offers a top-up only when an account UI service is registered; without one
    /// the when-clause fails and the alert falls through to the plain hint. A permission alert
    /// offers to open the macOS permission page. Every other kind is shown as a hint.
    /// </summary>
    private async Task ShowAlertAsync(VoiceAlert alert)
    {
        switch (alert.Kind)
        {
            case VoiceAlertKind.InsufficientCredits
                 when _ctx.Get<IAccountUi>() is { } account:
                if (await _ctx.Shell.ConfirmAsync(alert.Title, alert.Body,
                        "เติมเครดิต", "ปิด"))
                    await account.ShowTopUpAsync();
                break;
            case VoiceAlertKind.Permission:
                if (await _ctx.Shell.ConfirmAsync(
                        alert.Title, alert.Body, "เปิดหน้าสิทธิ์ macOS", "ปิด"))
                    await _ctx.Shell.ShowPermissionsAsync();
                break;
            default:
                _ctx.Shell.ShowHint(alert.Title, alert.Body);
                break;
        }
    }

    /// <summary>
    /// Each committed segment becomes one history row with its provider and latency, which is null
    /// when unknown.
    /// </summary>
    private void OnSegmentCommitted(VoiceCommittedSegment segment, long? latencyMs)
        => _history.Append(segment.OriginalText, segment.TranslatedText,
                           segment.Provider, latencyMs);

    private void ClearHistory_Click(object? sender, RoutedEventArgs e)
        => ClearHistory();

    /// <summary>
    /// Clears the rows, then confirms it in the status bar.
    /// </summary>
    private void ClearHistory()
    {
        _history.Clear();
        _ctx.Shell.SetStatus("ล้างประวัติเรียบร้อย");
    }

    /// <summary>Selecting a row copies its text (arrow keys / automation). The click path also checks the debounce so one press copies exactly once.</summary>
    private void VoiceHistoryList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Keyboard or automation selection copies the newly selected row. A cleared selection
        // gives no row and copies nothing.
        if (VoiceHistoryList.SelectedItem is VoiceHistoryRow row)
            _ = CopyRowAsync(row);
    }

    /// <summary>Single click copies this exact row.</summary>
    private void VoiceHistoryList_Tapped(object? sender, TappedEventArgs e)
    {
        // Skip a row that was just copied, so a press copies exactly once.
        var row = ((e.Source as Control)?.DataContext) as VoiceHistoryRow;
        // A tap outside any row has no VoiceHistoryRow DataContext and is ignored.
        if (row is null) return;
        // Example: a click that selects a row copies it via SelectionChanged and stamps the time.
        // The Tapped event for the same press arrives within 600 ms and is skipped. Tapping that
        // row again after 600 ms copies it again.
        if (ReferenceEquals(row, _lastCopiedRow)
            && DateTime.UtcNow - _lastCopiedAtUtc < TimeSpan.FromMilliseconds(600))
            return;
        _ = CopyRowAsync(row);
    }

    /// <summary>Ctrl/⌘+C copies the selected row explicitly.</summary>
    private void VoiceHistoryList_KeyDown(object? sender, KeyEventArgs e)
    {
        // Either Control or Command (Meta) counts, so both the Windows-style and the macOS
        // shortcut work.
        if (e.Key != Key.C) return;
        if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) == 0) return;
        if (VoiceHistoryList.SelectedItem is VoiceHistoryRow row)
        {
            _ = CopyRowAsync(row);
            // Marked handled only when a row was copied, so the key still travels on when nothing
            // is selected.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Row and time are stamped before the await, so a tap raised during the clipboard write is
    /// already debounced. A missing top level or clipboard is thrown and caught like any other
    /// clipboard failure, and both paths end in a status message rather than an escaping exception.
    /// </summary>
    private async Task CopyRowAsync(VoiceHistoryRow row)
    {
        _lastCopiedRow = row;
        _lastCopiedAtUtc = DateTime.UtcNow;
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard
                ?? throw new InvalidOperationException("ไม่มีคลิปบอร์ด");
            await clipboard.SetTextAsync(row.CopyText);
            _ctx.Shell.SetStatus($"คัดลอกข้อความ #{row.Index} แล้ว");
        }
        catch (Exception ex)
        {
            _ctx.Shell.SetStatus("คัดลอกไม่สำเร็จ: " + ex.Message);
        }
    }

    // Persist the toggle.
    private void SaveTranscriptFile_Changed(object? sender, RoutedEventArgs e)
    {
        // Skips changes raised while settings are loaded into the controls, and any change before
        // the context exists.
        if (_loading || _ctx is null) return;
        // Only a checked state counts as true; an unchecked or indeterminate state saves false.
        _ctx.Host.Settings.RealtimeSpeech.SaveTranscriptFile =
            (SaveTranscriptFileCheckBox.IsChecked == true);
        _ctx.Host.SaveSettings();
    }

    /// <summary>
    /// Shows the transcript note while a file is being written; hides it otherwise.
    /// </summary>
    private void OnTranscriptChanged(string? filePath)
    {
        // A null path means no transcript file is open, so the note is hidden.
        if (filePath is null) { VoiceTranscriptStatusPanel.IsVisible = false; return; }
        VoiceTranscriptStatusPanel.IsVisible = true;
        VoiceTranscriptStatusText.Text  = "กำลังบันทึกคำแปลเสียงไปที่ไฟล์";
        // Only the file name is shown, not the full path.
        VoiceTranscriptFileText.Text    = "ไฟล์: " + Path.GetFileName(filePath);
    }

    /// <summary>
    /// Null text ends the recording note by hiding the mascot; this branch leaves the transcript
    /// panel's visibility as it was. Non-null text reuses the transcript panel to show the
    /// recording status.
    /// </summary>
    private void OnMeetingRecordingChanged(string? text)
    {
        if (text is null)
        {
            HideMeetingMascot(null);
            return;
        }
        VoiceTranscriptStatusPanel.IsVisible = true;
        VoiceTranscriptStatusText.Text = text;
        ShowMeetingMascot("🎙️ กำลังบันทึกเสียง...");
    }

    private async void OpenVoiceTranscriptFolder_Click(object? sender, RoutedEventArgs e)
        => await OpenTranscriptFolderAsync();

    /// <summary>
    /// Tries to create the root folder, then opens today's dated folder when it exists and the root
    /// otherwise. The opener logs through the host logger, and a false result puts the failed path
    /// in the status bar.
    /// </summary>
    private async Task OpenTranscriptFolderAsync()
    {
        // Open TODAY's folder — the writer nests by date, so the root alone would show the empty parent.
        string date = VoiceTranscriptWriter.Paths.DateFolder(DateTime.Now), root = VoiceTranscriptWriter.Paths.Root();
        try { Directory.CreateDirectory(root); }
        catch { /* ignored — opening the parent is the fallback */ }
        var target = Directory.Exists(date) ? date : root;
        if (!await MacFolderOpener.OpenAsync(target, _ctx.Host.Logger.Info))
            _ctx.Shell.SetStatus("เปิดโฟลเดอร์ไม่สำเร็จ: " + target);
    }

    /// <summary>
    /// A null snapshot means billing stopped: the countdown timer stops and the idle line comes
    /// back. Each snapshot repaints the lines and starts the timer only if it is not already
    /// running.
    /// </summary>
    private void OnBillingChanged(VoiceBillingStateSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            _billingUiTimer.Stop();
            ApplyVoiceBillingIdleUi();
            return;
        }
        ApplyVoiceBillingSnapshot(snapshot);
        if (!_billingUiTimer.IsEnabled)
            _billingUiTimer.Start();
    }

    private void ApplyVoiceBillingSnapshot(VoiceBillingStateSnapshot snap)
    {
        // Seconds left in the current billing unit, measured from now to the unit's end time.
        int remaining = VoiceBillingMessages.RemainingSecondsToNextUnit(snap.CurrentUnitEndsAtUtc, DateTime.UtcNow);
        // Usable credits are floored for display, so 12.9 shows as 12. The session counts as
        // active whenever it has a session id.
        var (state, credits, countdown, low) = VoiceBillingMessages.ComposeStatus(new VoiceBillingMessages.StatusSnapshot(
            snap.SessionId is not null, snap.SpeechDetected, snap.CreditsCharged,
            (int)Math.Floor(snap.UsableCredits), remaining));
        VoicePriceText.Apply(VoiceBillingStateText, state);
        SetLine(VoiceBillingCreditsText, credits);
        SetLine(VoiceBillingCountdownText, countdown);
        SetLine(VoiceBillingLowBalanceText, low);
    }

    private void ApplyVoiceBillingIdleUi()
    {
        VoicePriceText.Apply(VoiceBillingStateText, "ยังไม่พูด = ยังไม่คิดเครดิต");
        SetLine(VoiceBillingCreditsText, null);
        SetLine(VoiceBillingCountdownText, null);
        SetLine(VoiceBillingLowBalanceText, null);
    }

    /// <summary>
    /// Null or empty text hides the line and clears it, so a stale value cannot reappear when the
    /// line is shown again.
    /// </summary>
    private static void SetLine(TextBlock block, string? text)
    {
        if (string.IsNullOrEmpty(text)) { block.IsVisible = false; block.Text = string.Empty; return; }
        VoicePriceText.Apply(block, text);
        block.IsVisible = true;
    }

    // ── Microphone card ──

    /// <summary>Re-checks Microphone permission and refreshes the card.</summary>
    private Task RefreshMicrophoneDeviceAsync()
    {
        // Denied and Restricted both count as denied; any other state lets the device be read.
        var permission = MacPermissions.MicrophoneState();
        _micPermissionDenied = permission == MacPermissionState.Denied
                            || permission == MacPermissionState.Restricted;
        UpdateMicrophoneControlUi();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns what the card shows: availability, device name, effective mute, whether any mute can
    /// be toggled, and an error. Checks run in this order: permission, device presence, release of
    /// a stale app mute, device mute, volume mute, then app-only mute. An unavailable device always
    /// reports muted and unsupported.
    /// </summary>
    private (bool available, string name, bool muted, bool supported, string error) ReadMicrophone()
    {
        if (_micPermissionDenied)
            return (false, string.Empty, true, false, "ยังไม่ได้อนุญาตไมโครโฟนใน System Settings");
        var snap = MicSnapshotForTest();
        if (!snap.Available) return (false, string.Empty, true, false, snap.Error);
        // Runs before any mute state is read, so a mute held on a former input is released first.
        ReleaseMuteOfPreviousInput(snap);
        // A writable input mute is authoritative, so the device's own mute flag is reported.
        if (snap.MuteSupported) return (true, snap.Name, snap.Muted, true, string.Empty);
        // No writable input mute: fall back to the Core Audio volume mute.
        if (snap.VolumeMuteSupported)
        {
            // The volume was unmuted outside the app while the app held the mute: release it.
            if (_session.MicrophoneMuted && !snap.VolumeMuted && _volumeMuteHeld)
            {
                _volumeMuteHeld = false;
                _session.MicrophoneMuted = false;
                _appMuteDeviceKey = null;
                int restored = MacMicrophoneDeviceControl.RestoreAllVolumes();
                _ctx.Host.Logger.Info($"[mac-voice] microphone volume changed outside the app — mute released (restored={restored})");
            }
            // Either the volume mute or the app's own capture mute counts as muted.
            return (true, snap.Name, snap.VolumeMuted || _session.MicrophoneMuted, true, string.Empty);
        }
        // Neither mute can be set, so only the app's capture mute decides.
        return (true, snap.Name, _session.MicrophoneMuted, false, string.Empty);
    }

    /// <summary>
    /// Compares the device the app muted with the current input. With the same key, the mute is
    /// kept and only a changed id is updated. With a different key and no mute still held, the key
    /// is just forgotten. With a different key while muted, volumes are restored and both mute
    /// flags and the key are cleared. A failed restore is logged, and the flags are cleared anyway.
    /// </summary>
    private void ReleaseMuteOfPreviousInput(MacMicrophoneSnapshot snap)
    {
        var held = _appMuteDeviceKey;
        if (held is null) return;
        uint heldId = _appMuteDeviceId;
        // Same physical device, different audio-object id this tick: re-enumeration, not an unplug. Track and keep enforcing the mute.
        if (string.Equals(held, snap.DeviceKey, StringComparison.Ordinal))
        {
            if (heldId != snap.DeviceId)
            {
                _appMuteDeviceId = snap.DeviceId;
                _ctx.Host.Logger.Info($"[mac-voice] muted input re-enumerated ({heldId} → {snap.DeviceId}, same UID \"{snap.Name}\") — mute kept");
            }
            return;
        }
        if (!_session.MicrophoneMuted && !_volumeMuteHeld) { _appMuteDeviceKey = null; return; }
        // A different DeviceKey means the physical input really changed (unplug/default swap). Release the app's own mute and restore the volumes.
        int volumeRestored = 0;
        try { volumeRestored = MacMicrophoneDeviceControl.RestoreAllVolumes(); }
        catch (Exception ex) { _ctx.Host.Logger.Info("[mac-voice] microphone volume restore failed: " + ex.Message); }
        _volumeMuteHeld = false;
        _session.MicrophoneMuted = false;
        _appMuteDeviceKey = null;
        _ctx.Host.Logger.Info($"[mac-voice] default input changed ({heldId} → {snap.DeviceId} \"{snap.Name}\") while muted — "
            + $"the previous input's mute released (volumes restored={volumeRestored})");
    }

    /// <summary>
    /// Records which device the app's mute targets; null clears ownership and resets the id to 0.
    /// </summary>
    private void HoldMuteOn(MacMicrophoneSnapshot? snap)
    {
        _appMuteDeviceKey = snap?.DeviceKey;
        _appMuteDeviceId = snap?.DeviceId ?? 0u;
    }

    /// <summary>Test seam — the device key the app's own mute currently targets.</summary>
    internal string? TestMicMuteKey => _appMuteDeviceKey;

    /// <summary>
    /// Reads the device on every refresh, so the card follows changes made outside the app. The
    /// level shows only when the mic is available, unmuted and its stream is running. Peak is
    /// scaled and clamped: a peak of 0.42 shows 42%, and 1.3 clamps to 100.
    /// </summary>
    private void UpdateMicrophoneControlUi()
    {
        // Skip while the card is hidden.
        if (!MicrophoneControlPanel.IsVisible) return;
        var (available, name, muted, supported, error) = ReadMicrophone();
        bool captureOn = available && !muted && _session.MicrophoneStream is { IsRunning: true } micStream;
        double levelPct = captureOn ? Math.Clamp(_session.MicrophoneStream!.Peak * 100, 0, 100) : 0;

        // The flag brackets the programmatic IsChecked write, so MicrophoneEnabledToggle_Click
        // returns early if it is invoked during the write. The finally block clears the flag even
        // if a setter throws.
        _micUiUpdating = true;
        try
        {
            MicrophoneEnabledToggleButton.IsEnabled = available;
            MicrophoneEnabledToggleButton.IsChecked = available && !muted;
        }
        finally { _micUiUpdating = false; }
        ToolTip.SetTip(MicrophoneEnabledToggleButton,
            available ? (muted ? "ไมโครโฟนปิดอยู่ - กดเพื่อเปิด" : "ไมโครโฟนเปิดอยู่ - กดเพื่อปิด")
                      : "ไม่พบไมโครโฟน");
        // Red slash + red border while muted or unavailable.
        bool muteVisual = !available || muted;
        MicrophoneMuteSlashPath.IsVisible = muteVisual;
        MicrophoneIconPath.Stroke = muteVisual ? Brush.Parse("#EF4444") : Brush.Parse("#22D3EE");
        MicrophoneEnabledToggleButton.BorderBrush = muteVisual ? Brush.Parse("#7F1D1D") : Brush.Parse("#1F2A4A");
        MicrophoneEnabledToggleButton.Background = muteVisual ? Brush.Parse("#1B1020") : Brush.Parse("#0B1020");

        // The unavailable line carries the error from ReadMicrophone, such as the permission
        // message.
        MicrophoneStatusText.Text = available
            ? name + " - " + (muted ? "ปิดอยู่" : "พร้อมใช้งาน")
            : "ไม่พบไมโครโฟน: " + error;
        // The meter shows the input peak as 0..100 %.
        MicrophoneLevelMeter.Value = levelPct;
        // A muted mic shows a label instead of a number; an unavailable one always shows 0%.
        MicrophoneLevelText.Text = available ? (muted ? "ปิดอยู่" : $"{levelPct:0}%") : "0%";
    }

    /// <summary>Device-level mute. Grants nothing — only silences a mic the app already has.</summary>
    private void MicrophoneEnabledToggle_Click(object? sender, RoutedEventArgs e)
    {
        if (_micUiUpdating) return;   // Ignore programmatic IsChecked pushes from the card refresh.
        bool wantEnabled = MicrophoneEnabledToggleButton.IsChecked == true;
        // Reading state first may release a stale mute; a fresh snapshot then chooses the path.
        var (available, deviceName, muted, supported, _) = ReadMicrophone();
        var snap = MicSnapshotForTest();
        // There are three paths. The volume-mute proxy is used when only the volume element is
        // writable, the real device mute when the input mute is writable, and the app-only mute
        // otherwise.
        if (supported && !snap.MuteSupported && snap.VolumeMuteSupported)
        {
            // No writable input mute: use the Core Audio volume element mute as the best available proxy.
            if (!MacMicrophoneDeviceControl.TrySetVolumeMuted(muted: !wantEnabled, out string vError, snap.DeviceId))
            {
                _session.MicrophoneMuted = !wantEnabled;   // Fall back to the app muting its own capture.
                // The volume was not muted, so the app holds no volume mute to release later.
                HoldMuteOn(wantEnabled ? null : snap); _volumeMuteHeld = false;
                _ctx.Host.Logger.Info($"[mac-voice] microphone volume mute failed ({vError}) — app mute={!wantEnabled}");
            }
            else
            {
                _session.MicrophoneMuted = !wantEnabled;   // Also mute the app's own capture.
                // _volumeMuteHeld records that the app muted the volume, so ReadMicrophone can
                // release it if the volume is unmuted elsewhere.
                HoldMuteOn(wantEnabled ? null : snap); _volumeMuteHeld = !wantEnabled;
                _ctx.Host.Logger.Info($"[mac-voice] microphone volume mute={!wantEnabled} device=\"{deviceName}\" (no settable Core Audio mute)");
            }
        }
        else if (supported)
        {
            _session.MicrophoneMuted = false;   // A real device mute replaces it.
            HoldMuteOn(null);                   // ...and there is nothing for the app to release.
            // On failure the card is re-read so the toggle snaps back to the device's real state,
            // and the success status is skipped.
            if (!MacMicrophoneDeviceControl.TrySetMuted(muted: !wantEnabled, out string error))
            {
                _ctx.Host.Logger.Info("[mac-voice] Microphone mute toggle failed: " + error);
                UpdateMicrophoneControlUi();
                _ctx.Shell.SetStatus("ควบคุมไมโครโฟนไม่สำเร็จ: " + error);
                return;
            }
            _ctx.Host.Logger.Info($"[mac-voice] microphone device mute={!wantEnabled} device=\"{deviceName}\"");
        }
        else
        {
            _session.MicrophoneMuted = !wantEnabled;   // App-only mute.
            HoldMuteOn(wantEnabled ? null : snap);
            _ctx.Host.Logger.Info($"[mac-voice] microphone app mute={!wantEnabled} (device has no settable mute)");
        }
        // Re-reads the device so the toggle shows the actual result, not just the clicked state.
        UpdateMicrophoneControlUi();
        _ctx.Shell.SetStatus(wantEnabled ? "เปิดไมโครโฟนแล้ว" : "ปิดไมโครโฟนแล้ว");
    }

    /// <summary>Target options are locked while a Live interpreter session runs.</summary>
    private bool IsLiveInterpreterTargetOptionsLocked()
        => _modeTag == "LiveInterpreter" && _session.IsRunning;

    /// <summary>Locks the target language / voice controls while a session runs.</summary>
    private void ApplyLiveInterpreterSessionLockUi()
    {
        // Locked only in Live interpreter mode while a session runs.
        bool locked = IsLiveInterpreterTargetOptionsLocked();

        // Closes an open picker before disabling it.
        if (locked) LiveInterpreterLanguageDropDownButton.Flyout?.Hide();
        LiveInterpreterLanguageDropDownButton.IsEnabled = !locked;
        ToolTip.SetTip(LiveInterpreterLanguageDropDownButton,
            locked ? "หยุดแปลก่อนเปลี่ยนภาษาปลายทาง" : "เลือกภาษาปลายทางที่จะแปลเป็นเสียง");
        LiveInterpreterLanguageFilterTextBox.IsEnabled = !locked;
        LiveInterpreterLanguageListBox.IsEnabled = !locked;
        LiveInterpreterVoiceGenderComboBox.IsEnabled = !locked;
        ToolTip.SetTip(LiveInterpreterVoiceGenderComboBox, locked ? "หยุดแปลก่อนเปลี่ยนเสียงพูดปลายทาง" : null);
        // The locked hint is rebuilt from the current language. When unlocked, only a hint that
        // still carries the stop-first wording is replaced; other hints stay as they are.
        if (locked)
            _liHint = "กำลังแปลเป็น " + SelectedLiveInterpreterLanguageDisplay() + " หากต้องการเปลี่ยนภาษาให้กดหยุดก่อน";
        else if (_liHint.Contains("กดหยุดก่อน", StringComparison.Ordinal))
            _liHint = "พร้อมแปลล่ามสดเป็น " + SelectedLiveInterpreterLanguageDisplay();
    }

    /// <summary>Note for the Live interpreter card.</summary>
    private void LiveInterpreterOptionsHint_Click(object? sender, RoutedEventArgs e)
        => _ctx.Shell.ShowHint("ตัวเลือกแปลล่ามสด", _liHint);

    /// <summary>
    /// Every opening starts with an empty filter and the full language list.
    /// </summary>
    private void LiveInterpreterLanguageFlyout_Opened(object? sender, EventArgs e)
    {
        SetLiveInterpreterFilterText(string.Empty);
        FilterLiveInterpreterLanguages(string.Empty);
        // Focus once the popup has set up its content.
        Dispatcher.UIThread.Post(() =>
        {
            LiveInterpreterLanguageFilterTextBox.Focus();
            LiveInterpreterLanguageFilterTextBox.SelectAll();
        }, DispatcherPriority.Input);
    }

    private void LiveInterpreterLanguageFilter_KeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
            {
                LiveInterpreterLanguageDropDownButton.Flyout?.Hide();
                e.Handled = true;
                break;
            }
            case Key.Enter:
            {
                // Enter applies the highlighted language, or the first filtered match when nothing
                // is highlighted. With no matches the key is left unhandled.
                var selected = LiveInterpreterLanguageListBox.SelectedItem as LiveInterpreterLanguage ?? _liVisible.FirstOrDefault();
                if (selected is not null)
                {
                    ApplyLiveInterpreterLanguageSelection(selected);
                    e.Handled = true;
                }
                break;
            }
            // Arrow down hands off to list navigation instead of moving the caret inside the search text box.
            case Key.Down:
            {
                LiveInterpreterLanguageListBox.Focus();
                // Seeds a selection so the arrow keys have a starting row.
                if (LiveInterpreterLanguageListBox.SelectedItem is null && _liVisible.Count > 0)
                    LiveInterpreterLanguageListBox.SelectedItem = _liVisible[0];
                e.Handled = true;
                break;
            }
        }
    }

    private void LiveInterpreterLanguageList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised while the list is refiltered are ignored, so rebuilding the
        // visible items does not apply a language.
        if (_liFiltering) return;
        if (LiveInterpreterLanguageListBox.SelectedItem is LiveInterpreterLanguage selected)
            ApplyLiveInterpreterLanguageSelection(selected);
    }

    private void ApplyLiveInterpreterLanguageSelection(LiveInterpreterLanguage selected)
    {
        // While locked, the list is re-selected to the saved language instead of the clicked one,
        // and the status explains why.
        if (IsLiveInterpreterTargetOptionsLocked())
        {
            // Keep the list and flyout caption aligned with the unchanged setting; otherwise
            // the next accidental click can apply the invisibly re-selected last-clicked item.
            SelectLiveInterpreterLanguage(_ctx.Host.Settings.RealtimeSpeech.LiveInterpreterTargetLanguage);
            LiveInterpreterLanguageDropDownButton.Flyout?.Hide();
            _ctx.Shell.SetStatus("หยุดแปลก่อนเปลี่ยนภาษาปลายทาง");
            return;
        }
        // The new code is stored in settings before the list is synced, the picker closed, the
        // hint updated and settings saved.
        _ctx.Host.Settings.RealtimeSpeech.LiveInterpreterTargetLanguage = selected.Code;
        SelectLiveInterpreterLanguage(selected.Code);
        LiveInterpreterLanguageDropDownButton.Flyout?.Hide();
        _liHint = "พร้อมแปลล่ามสดเป็น " + selected.DisplayName;
        _ctx.Host.SaveSettings();
    }
}
