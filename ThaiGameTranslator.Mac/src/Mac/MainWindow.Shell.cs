using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ThaiGameTranslator.App.Models;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Overlay;
using ThaiGameTranslator.Mac.Views.Video;

namespace ThaiGameTranslator.Mac;

// The Avalonia shell window. SetStatus is the global notifier every view reports through.
public sealed partial class MainWindow : Window, IShell, IShellNotifier
{
    // Public so the same dialog the toolbar's Request Permissions button opens can be
    // driven from elsewhere.
    public Task ShowPermissionsAsync() =>
        Dispatcher.UIThread.CheckAccess()
            ? ShowPermissionsAsync(autoRequest: false)
            : Dispatcher.UIThread.InvokeAsync(() => ShowPermissionsAsync(autoRequest: false));

    private async Task ShowPermissionsAsync(bool autoRequest)
    {
        // Waits until the dialog closes before anything below it re-reads the capabilities.
        await new PermissionGuideWindow(_host.Logger, autoRequest).ShowDialog(this);
        _host.LogCapabilities(_platform.GetCapabilities());
        RefreshPermissionBanner();
        // Raised after the banner refresh so listeners see the updated capabilities that were just
        // logged.
        PermissionsChanged?.Invoke();
        // After a grant, give the hotkeys another try.
        RestartHotkeys();
        // Show the active view's idle wording for its lane.
        if (_activeView is { } live)
            ShowStatusText(live.IdleStatusFor(_activeTag));
    }

    private async void RequestPermissions_Click(object? sender, RoutedEventArgs e) => await ShowPermissionsAsync();

    // ---------- status + bottom panel ----------

    // IShellNotifier.SetStatus — the one global sink for machine status. It is
    // marshalled to the UI thread here so callers can report from background work.
    public void SetStatus(string message)
    {
        // Posts rather than invokes, so a background caller never blocks on the UI thread; the
        // status text, the Log tab and the mascot all update later, on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => SetStatus(message)); return; }
        ShowStatusText(message);
        AppendPanel(ShellPanelTab.Log, message);
        _mascot.Report(message);
    }

    private void ShowStatusText(string message)
    {
        _statusFull = message;
        ShellStatusText.Text = message;
        ToolTip.SetTip(ShellStatusText, message);
    }

    // IShellNotifier.SetStatusSegments — the status bar's three parts: engine,
    // language, and queue size + whether a job is running. Any part stays as-is when
    // its argument is null, so a lane reports only what it owns.
    public void SetStatusSegments(string? engine = null, string? language = null, int? queue = null)
    {
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => SetStatusSegments(engine, language, queue)); return; }
        if (engine is not null)
        {
            ShellEngineText.Text = engine;
            ShellEngineText.IsVisible = engine.Length > 0;
        }
        if (language is not null)
        {
            ShellLangText.Text = language;
            ToolTip.SetTip(ShellLangText, language.Length > 0 ? language : null);
            ShellLangText.IsVisible = ShellLangSeparator.IsVisible = language.Length > 0;
        }
        if (queue is { } n)
        {
            // Any positive count is shown as "running"; zero shows the empty queue with no running
            // state.
            ShellQueueText.Text = n > 0 ? $"คิว {n} · กำลังทำ" : "คิว 0";
        }
    }

    // Back to the empty state: default engine text, empty queue, no language.
    private void ResetStatusSegments() =>
        SetStatusSegments(DefaultEngineText, string.Empty, 0);

    // IShellNotifier.SetProgress: a determinate fraction in [0,1], or null to hide the bar.
    public void SetProgress(double? fraction)
    {
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => SetProgress(fraction)); return; }
        ShellProgressBar.IsVisible = fraction is not null;
        if (fraction is { } f)
        {
            // Clamped so an out-of-range fraction such as 1.2 shows as a full bar instead of going
            // past the end.
            ShellProgressBar.Value = Math.Clamp(f, 0, 1);
        }
    }

    // The status cell's hint button shows the bar's explanation as a hint popup.
    private void StatusHint_Click(object? sender, RoutedEventArgs e) => ShowStatusHint();

    internal void ShowStatusHint()
    {
        var videoLane = _activeTag == VideoTag;
        var body = _statusFull;
        if (_activeView is { } live)
        {
            if (videoLane)
            {
                // Video: the live line + the view's own lane hint.
                body = (body.Length > 0 ? body + "\n\n" : string.Empty) + live.HintBodyFor(_activeTag);
            }
            else
            {
                // Other lanes: the view supplies its own idle text.
                var idle = live.IdleStatusFor(_activeTag);
                // The idle text is skipped when it matches the current status so the hint never
                // repeats the same line.
                if (!string.IsNullOrEmpty(idle) && idle != body)
                {
                    body = (body.Length > 0 ? body + "\n\n" : string.Empty) + idle;
                }
            }
        }
        // An empty or whitespace-only status falls back to the default ready text.
        if (string.IsNullOrWhiteSpace(body)) body = "พร้อมใช้งาน";
        ShowHint(videoLane ? "สถานะและค่าบริการ" : "สถานะ", body);
    }

    // Status-bar panel button: opens the video view's own bottom tab when the Video
    // mode is active, the shared log panel otherwise.
    private void ShellPanelToggle_Click(object? sender, RoutedEventArgs e) => TogglePanel();

    private void ShellPanelClose_Click(object? sender, RoutedEventArgs e) => SetPanelOpen(false);

    private void TogglePanel()
    {
        // While the Video mode is active and the shared panel is closed, the view's
        // own tab is tried first; if it declines, the shared panel toggles.
        if (_activeTag == VideoTag && !ShellBottomPanel.IsVisible && OpenVideoBottomTab(_panelTab.ToString().ToLowerInvariant()))
        {
            return;
        }
        SetPanelOpen(!ShellBottomPanel.IsVisible);
    }

    // Opens the video view's bottom tab by reflection; a view without OpenBottomTab
    // declines and the caller's fallback runs.
    private bool OpenVideoBottomTab(string tab)
    {
        if (!_viewByTag.TryGetValue(VideoTag, out var view))
        {
            return false;
        }
        var method = view.GetType().GetMethod("OpenBottomTab", new[] { typeof(string) });
        if (method is null)
        {
            return false;
        }
        try
        {
            // Invoke wraps the view's own exception in a TargetInvocationException, so the inner
            // message is the one logged below.
            method.Invoke(view, new object[] { tab });
            return true;
        }
        catch (Exception ex)
        {
            _host.Logger.Warn($"[mac-shell] video bottom tab {tab} failed: " + (ex.InnerException?.Message ?? ex.Message));
            return false;
        }
    }

    private void SetPanelOpen(bool open)
    {
        ShellBottomPanel.IsVisible = open;
        ShellPanelSplitter.IsVisible = open;
        // Row 3 is the panel row; height 0 collapses it while keeping the last dragged height in
        // _panelHeight for the next open.
        WorkArea.RowDefinitions[3].Height = open ? new GridLength(_panelHeight) : new GridLength(0);
        if (open) RenderPanel();
    }

    // Keeps the panel height the operator dragged to, never below the minimum.
    private void RememberPanelHeight()
    {
        var height = WorkArea.RowDefinitions[3].ActualHeight;
        // A drag below the minimum is not remembered; if the panel is open the row snaps back up
        // to MinPanelHeight.
        if (height >= MinPanelHeight)
        {
            _panelHeight = height;
        }
        else if (ShellBottomPanel.IsVisible)
        {
            WorkArea.RowDefinitions[3].Height = new GridLength(_panelHeight = MinPanelHeight);
        }
        _host.Logger.Info($"[mac-shell] bottom panel resized to {_panelHeight:0}");
    }

    private void ShellPanelTab_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string tag } && Enum.TryParse(tag, out ShellPanelTab t)) SetPanelTab(t);
    }

    // Clear removes the shown tab's entries from the buffer, not just the render,
    // and raises PanelChanged.
    private void ShellPanelClear_Click(object? sender, RoutedEventArgs e)
    {
        // Holds the same lock as AppendPanel, so a background append cannot interleave with the
        // removal.
        lock (_panel) _panel.RemoveAll(x => x.Tab == _panelTab);
        RenderPanel();
        PanelChanged?.Invoke(_panelTab);
    }

    // Show the chosen tab and mark its button with the "on" class.
    private void SetPanelTab(ShellPanelTab tab)
    {
        _panelTab = tab;
        foreach (var b in ShellPanelTabs.Children.OfType<Button>())
            b.Classes.Set("on", b.Tag as string == tab.ToString());
        RenderPanel();
    }

    public void AppendPanel(ShellPanelTab tab, string message)
    {
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => AppendPanel(tab, message)); return; }
        if (string.IsNullOrWhiteSpace(message)) return;
        lock (_panel)
        {
            _panel.Add(new PanelEntry(tab, DateTime.Now, message.Trim()));
            // The buffer is shared across all tabs and keeps only the newest PanelLimit entries,
            // dropping the oldest first.
            if (_panel.Count > PanelLimit) _panel.RemoveRange(0, _panel.Count - PanelLimit);
        }
        // An error pops the panel open on its tab, except in the Video mode; the entry
        // stays in the buffer either way.
        if (tab == ShellPanelTab.Error && _activeTag != VideoTag && !ShellBottomPanel.IsVisible)
        {
            SetPanelTab(ShellPanelTab.Error);
            SetPanelOpen(true);
        }
        else if (ShellBottomPanel.IsVisible && tab == _panelTab) RenderPanel();
        if (tab == ShellPanelTab.Error)
        {
            RaiseCreditGateAlert(message);
        }
        PanelChanged?.Invoke(tab);
    }

    public IReadOnlyList<string> PanelEntries(ShellPanelTab tab)
    {
        // Locked because entries are added only on the UI thread, but this may be read from other
        // threads.
        lock (_panel) return _panel.Where(x => x.Tab == tab).Select(x => $"{x.At:HH:mm:ss}  {x.Text}").ToList();
    }

    private void RenderPanel()
    {
        ShellPanelBody.Children.Clear();
        List<PanelEntry> entries;
        lock (_panel) entries = _panel.Where(x => x.Tab == _panelTab).ToList();
        if (entries.Count == 0)
        {
            ShellPanelBody.Children.Add(new TextBlock { Text = _panelTab switch
            {
                ShellPanelTab.Queue => "ยังไม่มีงานในคิว",
                ShellPanelTab.Transcript => "ยังไม่มีข้อความที่ถอดได้",
                ShellPanelTab.Error => "ไม่มีข้อผิดพลาด",
                _ => "ยังไม่มีบันทึก",
            }, FontSize = 12, Foreground = Brush.Parse("#94A3B8") });
            return;
        }
        // Transcript keeps reading order and shows the first 320 entries; the other tabs show the
        // newest 200, newest on top.
        foreach (var e in _panelTab == ShellPanelTab.Transcript
            ? entries.Take(320)
            : entries.AsEnumerable().Reverse().Take(200))
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("62,*") };
            row.Children.Add(new TextBlock { Text = e.At.ToString("HH:mm:ss"), FontSize = 11, FontFamily = new FontFamily("Menlo"), Foreground = Brush.Parse("#94A3B8") });
            var txt = new ThaiTextBlock { Text = e.Text, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse(e.Tab == ShellPanelTab.Error ? "#FB7185" : "#E2E8F0") };
            Grid.SetColumn(txt, 1);
            row.Children.Add(txt);
            ShellPanelBody.Children.Add(row);
        }
    }

    // ---------- app-wide global alert ----------

    // An account-state invalidation dismisses the global alert.
    private void OnAccountStateInvalidating(object? sender, AccountStateInvalidatingEventArgs e)
    {
        // The key is read before Dismiss so the log line can name which alert was cleared.
        var dismissed = _alerts.Active?.Key;
        _alerts.Dismiss();
        _host.Logger.Info(
            $"[mac-shell] account state invalidating reason={e.Reason} — global alert dismissed ({dismissed ?? "none shown"})");
    }

    // ---------- busyness (App Nap) ----------

    private void StartActivityGuard()
    {
        // Idempotent: a second start, a released window or probe mode never creates another guard.
        if (ProbeMode || _released || _activityGuard is not null)
        {
            return;
        }
        _activityGuard = new ShellActivityGuard(BusyLanes, line => _host.Logger.Info(line));
        _activityGuard.Start();
    }

    internal ShellActivityGuard? ActivityGuard => _activityGuard;

    // Test hook: a guard over the real BusyLanes with an injected begin action.
    internal ShellActivityGuard CreateActivityGuardForTest(Func<ulong, string, MacProcessActivity?> begin)
        => new(BusyLanes, line => _host.Logger.Info(line), begin);

    // The lanes that currently run a job. A lane's own run state wins; the probed
    // member is read only when the lane reports nothing.
    internal IReadOnlyList<string> BusyLanes()
    {
        var busy = new List<string>();
        if (LaneRunning("capture") == true) busy.Add("capture");
        // The voice lane's own run state wins; the session check is only consulted when the lane
        // reports null.
        if ((LaneRunning("voice") ?? VoiceSessionRunning()) == true) busy.Add("voice");
        foreach (var (lane, member, property) in BusyProbes)
        {
            if ((LaneRunning(lane) ?? ReadBusyFlag(lane, member, property)) == true) busy.Add(lane);
        }
        // These services may be absent or throw while starting up or shutting down; a failure only
        // drops that lane from the list.
        try { if (_context.Get<IHookTextSession>()?.IsRunning == true) busy.Add("hook-text"); } catch { }
        try { if (_context.Get<IBrowserBridge>()?.HasActivePageTranslation == true) busy.Add("extension-page"); } catch { }
        return busy;
    }

    // Every busy probe must resolve on its owning view: either the view implements
    // IModeRunState, or it has the bool member the probe names.
    internal IReadOnlyList<string> BusyProbeProblems()
    {
        var problems = new List<string>();
        foreach (var (lane, member, property) in BusyProbes)
        {
            var view = _views.FirstOrDefault(v => v.ModeTags.Any(t => LaneFor(t) == lane));
            if (view is null)
            {
                problems.Add($"{lane}: no view");
                continue;
            }
            if (view is IModeRunState)
            {
                continue;
            }
            var field = view.GetType().GetField(member, BindingFlags.NonPublic | BindingFlags.Instance);
            // The member must be a bool field, or, when a property is named, a field whose type
            // has a bool property of that name; a missing field or property yields null, which
            // never equals typeof(bool), so it counts as a problem.
            if ((field is null ? null : property is null ? field.FieldType : field.FieldType.GetProperty(property)?.PropertyType) != typeof(bool))
            {
                problems.Add($"{lane}: {view.GetType().Name} has no IModeRunState and no bool {member}{(property is null ? "" : "." + property)}");
            }
        }
        return problems;
    }

    // The probes whose view exists and does not implement IModeRunState.
    internal IReadOnlyList<string> BusyProbeLanesInUse() =>
        BusyProbes
            .Where(p => _views.FirstOrDefault(v => v.ModeTags.Any(t => LaneFor(t) == p.Lane)) is { } view
                && view is not IModeRunState)
            .Select(p => $"{p.Lane}({p.Member}{(p.Property is null ? "" : "." + p.Property)})")
            .ToList();

    // Reads a private instance field on the first view whose ModeTags map to the lane,
    // optionally a property of that field's value. Null when the lane or member is
    // unseen — the caller treats null as idle; a missing member is logged once.
    private bool? ReadBusyFlag(string lane, string member, string? property)
    {
        try
        {
            var view = _views.FirstOrDefault(v => v.ModeTags.Any(t => LaneFor(t) == lane));
            if (view is null)
            {
                return null;
            }
            var key = lane + "." + member;
            // The reflection lookup is cached per lane and member, including a null result, so a
            // missing member is looked up and logged only once.
            if (!_busyMembers.TryGetValue(key, out var memberInfo))
            {
                memberInfo = view.GetType().GetField(member, BindingFlags.NonPublic | BindingFlags.Instance);
                _busyMembers[key] = memberInfo;
            }
            if (memberInfo is not FieldInfo field)
            {
                if (_busyProbeLogged.Add(key))
                {
                    _host.Logger.Info($"[mac-shell] app-nap: {lane} has no IModeRunState and no {member} — its job is not seen (treated as idle)");
                }
                return null;
            }
            var value = field.GetValue(view);
            if (property is null)
            {
                // A field that is not a bool gives null here, which BusyLanes treats the same as
                // idle.
                return value as bool?;
            }
            if (value is null)
            {
                // A null field value means nothing of that lane's work exists yet, so the lane is
                // idle rather than unknown.
                return false;
            }
            return value.GetType().GetProperty(property)?.GetValue(value) as bool?;
        }
        catch
        {
            return null;
        }
    }

    // ---------- secure input ----------

    // Secure input stops the event tap from receiving keys, so the shell tells the
    // operator why the hotkeys are dead. Probed every two seconds.
    private void StartSecureInputWatch()
    {
        // Same guards as the activity guard, so at most one timer ever runs.
        if (ProbeMode || _released || _secureInputTimer is not null)
        {
            return;
        }
        _secureInputTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // The tick does not await; a slow holder lookup can overlap later ticks, which
        // _secureInputLooking covers.
        _secureInputTimer.Tick += (_, _) => _ = EvaluateSecureInputAsync(SecureInputMonitor.IsOn());
        _secureInputTimer.Start();
    }

    // Called on every detection tick. On a change the holder name is resolved once per
    // on-period, off the UI thread. While secure input stays on and the hotkeys use the
    // event tap, the warning alert is shown; if another alert holds the slot, a status
    // line is written once instead.
    internal async Task EvaluateSecureInputAsync(bool on, Func<string>? holderOverride = null)
    {
        // Only a change of state resets the deferral and looks up the holder; later ticks with the
        // same state skip straight to the alert checks below.
        if (on != _secureInputOn)
        {
            _secureInputOn = on;
            _secureInputDeferred = false;
            if (!on)
            {
                _secureInputHolder = null;
                _host.Logger.Info("[mac-shell] secure input off — global hotkeys receive keys again");
                _alerts.Dismiss(SecureInputAlertKey);
                return;
            }
            // Set while the holder lookup is awaited so that a tick arriving meanwhile returns at
            // the guard below instead of showing the alert with no holder name.
            _secureInputLooking = true;
            try
            {
                _secureInputHolder = holderOverride is null
                    ? await Task.Run(SecureInputMonitor.HolderName)
                    : holderOverride();
            }
            finally
            {
                _secureInputLooking = false;
            }
            _host.Logger.Info(
                $"[mac-shell] secure input on (held by {_secureInputHolder ?? "unknown"}) — the event tap gets no keys; " +
                $"hotkeys={_hotkeys.State} mechanism={_hotkeys.Mechanism} tapInUse={_hotkeys.UsesEventTap}");
        }

        // Re-checks after the await: a tick may have turned secure input off while the holder name
        // was being resolved.
        if (!on || !_secureInputOn || _secureInputLooking)
        {
            return;
        }
        // Without the event tap the hotkeys still receive keys, so there is nothing to warn about;
        // a test override forces the path regardless.
        if (!(_hotkeys.UsesEventTap || holderOverride is not null))
        {
            return;
        }
        var active = _alerts.Active;
        if (active?.Key == SecureInputAlertKey)
        {
            return;
        }
        // Another alert keeps the slot; the status line is written once per on-period, guarded by
        // _secureInputDeferred, instead of on every two-second tick.
        if (active is not null)
        {
            if (_secureInputDeferred)
            {
                return;
            }
            _secureInputDeferred = true;
            _host.Logger.Info("[mac-shell] secure input banner waits — \"" + active.Key + "\" holds the alert slot (not replaced); status line instead");
            SetStatus("คีย์ลัดทั่วระบบหยุดชั่วคราว — " + (_secureInputHolder is null ? "แอปอื่น" : "“" + _secureInputHolder + "”") + " เปิด Secure Input อยู่");
            return;
        }
        // Reached once the slot is free again, so a deferred warning still appears as an alert
        // later in the same on-period.
        _secureInputDeferred = false;
        _alerts.Show(SecureInputAlertKey, ShellAlertCenter.Severity.Warning, "คีย์ลัดทั่วระบบหยุดชั่วคราว", SecureInputMonitor.Message(_secureInputHolder));
    }

    // ---------- hotkeys ----------

    private void BindHotkeys()
    {
        // Set before binding so matched keys are consumed and do not also reach the focused app.
        _hotkeys.ConsumeMatchedKeys = true;
        LogConflicts(_hotkeys.BindSettings(_host.Settings.Hotkeys, action => RouteHotkey((HotkeyAction)action)));
        BindFixedHotkeys();
    }

    // The fixed combos: ⌃⌥⇧T sets the region unless the settings already use it,
    // plus the legacy ⌃⇧T and ⌃⇧O.
    private void BindFixedHotkeys()
    {
        const MacHotkeyModifiers legacy = MacHotkeyModifiers.Shift | MacHotkeyModifiers.Control;
        // Only an action-bound settings entry on ⌃⌥⇧T blocks the fixed combo; the set-region
        // binding is then removed so two bindings never share the key.
        var taken = _hotkeys.Bindings.FirstOrDefault(b =>
            b.Action.HasValue && b.Modifiers == MacHotkeyModifiers.ControlOptionShift && string.Equals(b.KeyName, "T", StringComparison.OrdinalIgnoreCase));
        if (taken is not null)
        {
            _hotkeys.Unbind("set-region");
            _host.Logger.Info("[mac-shell] hotkey ⌃⌥⇧T is " + taken.Id + " in the settings — set-region not bound (Windows: RegisterHotKey fails)");
        }
        else
        {
            _hotkeys.Bind("set-region", "ตั้งกรอบซับไตเติลเกม", "T", MacHotkeyModifiers.ControlOptionShift,
                () => _ = RunHotkeyCommandAsync("capture.set-region", "⌃⌥⇧T", null));
        }
        // Both legacy combos are rebound on every call, the same as set-region, so a rebind from
        // settings restores them.
        _hotkeys.Bind("legacy-start-stop", "เริ่ม/หยุดแปล (คีย์ลัดเดิม)", "T", legacy,
            () => ToggleStartStopAsync("legacy ⌃⇧T"));
        _hotkeys.Bind("legacy-toggle-overlay", "ซ่อน/แสดง Overlay (คีย์ลัดเดิม)", "O", legacy,
            () => _ = RunHotkeyCommandAsync("capture.toggle-overlay", "legacy ⌃⇧O", () =>
            {
                RouteHotkey(HotkeyAction.ToggleOverlay);
                return Task.CompletedTask;
            }));
    }

    private async Task RunHotkeyCommandAsync(string commandId, string combo, Func<Task>? fallback)
    {
        try
        {
            // A registered command wins over the fallback; with neither, the press is only logged.
            if (HasCommand(commandId))
            {
                _host.Logger.Info("[mac-shell] hotkey " + combo + " → " + commandId);
                await RunCommandAsync(commandId);
                return;
            }
            if (fallback is not null)
            {
                await fallback();
                return;
            }
            _host.Logger.Info($"[mac-shell] hotkey {combo}: {commandId} not registered in this build");
        }
        catch (Exception ex)
        {
            _host.Logger.Info("[mac-shell] hotkey " + combo + " failed: " + ex.Message);
            AppendPanel(ShellPanelTab.Error, "คีย์ลัดทำงานไม่สำเร็จ: " + ex.Message);
        }
    }

    private void LogConflicts(IReadOnlyList<MacHotkeyConflict> conflicts)
    {
        foreach (var conflict in conflicts)
        {
            _host.Logger.Info($"[mac-shell] hotkey conflict {conflict.Kind}: {conflict.Message}");
            AppendPanel(ShellPanelTab.Error, "คีย์ลัด: " + conflict.Message);
        }
    }

    /// <summary>
    /// Rebinding the settings may free or take ⌃⌥⇧T, so the fixed combos are re-evaluated after it
    /// and before HotkeysChanged fires.
    /// </summary>
    public void RebindHotkeys()
    {
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(RebindHotkeys); return; }
        LogConflicts(_hotkeys.Rebind(_host.Settings.Hotkeys, action => RouteHotkey((HotkeyAction)action)));
        BindFixedHotkeys();
        HotkeysChanged?.Invoke();
    }
}
