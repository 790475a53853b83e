using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Shell;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Voice;
using MacPermissions = ThaiGameTranslator.Mac.Services.MacPermissions;
using ThaiGameTranslator.Mac.Views.Modes;

namespace ThaiGameTranslator.Mac;

/// <summary>
/// The single companion window of the native Mac shell.
///
/// Shape mirrors Windows <c>CompanionOverlay</c>: a top bar (logo / mode / panel toggle /
/// command palette), a mode sidebar, one content card that hosts the active mode view, and a
/// bottom bar with the FINAL Start/Stop command row. Switching a sidebar entry reuses the
/// tag mapping through <see cref="ModeTag"/> and raises the shell mode-change event.
/// Lifecycle logic lives in the mode views and services; this shell only wires navigation,
/// the command palette/bottom panel, and the mascot.
/// </summary>
public sealed partial class MainWindow : Window, IShell, IShellNotifier
{
    internal List<ShellCommand> BuildShellCommands()
    {
        var cmds = new List<ShellCommand>();

        // Navigation
        foreach (var li in ModeList.Items.OfType<ListBoxItem>())
        {
            if (li.Tag is not string { Length: > 0 } tag) continue;
            cmds.Add(new ShellCommand("ไปที่โหมด: " + ModeTitle(tag), "เปลี่ยนโหมดการทำงาน",
                () => { SelectMode(tag); return Task.CompletedTask; }));
        }

        // Shell actions
        cmds.Add(new ShellCommand("เปิด/ปิด แผงงานด้านล่าง", "คิวงาน · บันทึก · ข้อความที่ถอดได้ · ข้อผิดพลาด",
            () => { TogglePanel(); return Task.CompletedTask; }));
        cmds.Add(new ShellCommand("ตั้งค่าเพิ่มเติม", "เปิดลิ้นชักของโหมดที่ใช้อยู่",
            () => { OpenModeDrawer(); return Task.CompletedTask; }));

        // Current mode's own commands
        var modeCmds = SafeViewCommands();
        var title = ModeTitle(_activeTag);
        // Start/Stop have their own dedicated palette rows (which carry the current mode's
        // verb) — drop any mode-provided command literally titled "เริ่มแปล"/"หยุด" so the
        // palette doesn't show a duplicate.
        foreach (var c in modeCmds.Where(c => c.Title is not ("เริ่มแปล" or "หยุด")))
            cmds.Add(new ShellCommand(c.Title, string.IsNullOrWhiteSpace(c.Subtitle) ? title : c.Subtitle, c.Run));

        // Bottom-bar actions
        cmds.Add(new ShellCommand("เริ่มแปล", "ปุ่มเริ่มที่แถบล่าง",
            async () => await StartActiveModeAsync("palette")));
        cmds.Add(new ShellCommand("หยุด", "หยุดงานที่กำลังทำ",
            async () => await StopActiveModeAsync("palette")));
        cmds.Add(new ShellCommand("ตั้งคีย์ลัด", "ตั้งค่าแอป", OpenHotkeyDialogAsync));
        cmds.Add(new ShellCommand("Mascot", "ตั้งค่าแอป", OpenMascotSettingsAsync));
        cmds.Add(new ShellCommand("สิทธิ์ macOS", PermissionsPaletteSubtitle(MacPermissions.ReadAll()), ShowPermissionsAsync));

        // Account / membership surface — only when an account UI is registered
        if (AccountAvailable("account.redeem"))
            cmds.Add(new ShellCommand("คูปอง / Redeem", "ตั้งค่าแอป", () => RunAccountAsync(a => a.ShowRedeemAsync(), "account.redeem")));
        if (AccountAvailable("account.upgrade"))
            cmds.Add(new ShellCommand("อัปเกรดแพ็กเกจ", "ตั้งค่าแอป", () => RunAccountAsync(a => a.ShowUpgradeAsync(), "account.upgrade")));

        // Registered command routes — every per-mode command that isn't already covered by the
        // mode's own palette rows or the shell actions above. GlobalLaneCommands are always
        // listed; a <mode>.* command appears only while that mode's lane is active, else the
        // palette would list unrelated modes' leftovers. capture.debug-capture is listed for
        // the CEO role only; the command stays registered either way.
        List<(string Title, string Hint)> routes;
        // Routes are copied under the lock so ListInPalette and the adds below run without holding
        // it.
        lock (_commandsGate)
            routes = _commands.Select(c => (c.Item1, c.Item2)).ToList();
        var active = LaneFor(_activeTag);
        foreach (var (id, routeTitle) in routes)
        {
            if (!ListInPalette(id, active)) continue;
            // A route whose title matches an earlier row is skipped, so mode and shell rows win
            // over registered routes with the same title.
            if (cmds.Any(c => c.Title == routeTitle)) continue;
            // Separate local captured by the run lambda for this route id.
            var captured = id;
            cmds.Add(new ShellCommand(routeTitle, CommandHint(id), async () => await RunCommandAsync(captured), id));
        }
        return cmds;
    }

    /// <summary>Capability lane a ModeTag belongs to; null when the mode has no lane-scoped
    /// commands.</summary>
    internal static string? LaneFor(string tag) => tag switch
    {
        CaptureModeTag => "capture",
        "MeetingRecord" or "Audio" or "LiveInterpreter" => "voice",
        "ScreenReader" => "screen-reader",
        "DocumentTranslate" => "document",
        VideoTag => "video",
        _ => null,
    };

    /// <summary>Lane a <c>&lt;lane&gt;.…</c> command-route id belongs to; null for ids
    /// outside the mode lanes.</summary>
    internal static string? ModeLaneOf(string id)
    {
        foreach (var lane in ModeLanes)
        {
            // The trailing dot keeps a lane from matching an id that only shares its prefix, e.g.
            // "capture" does not claim "captureX.start".
            if (id.StartsWith(lane + ".", StringComparison.Ordinal)) return lane;
        }
        return null;
    }

    /// <summary>true for the <c>&lt;lane&gt;.start</c> / <c>.stop</c> /
    /// <c>.toggle-start-stop</c> run routes: the bottom-bar Start/Stop buttons are the
    /// palette's START/STOP entries (they carry the current mode's verb), so the routes
    /// themselves stay off the palette.</summary>
    internal static bool IsRunCommand(string id)
    {
        var lane = ModeLaneOf(id);
        if (lane == null) return false;
        // Remainder after "<lane>."; e.g. "voice.toggle-start-stop" gives "toggle-start-stop".
        var rest = id[(lane.Length + 1)..];
        return rest is "start" or "stop" or "toggle-start-stop";
    }

    /// <summary>Whether a registered command id is shown in the ⌘K palette right now:
    /// never the shell/selftest diagnostics/run routes; <c>capture.debug-capture</c> for
    /// CEO only; GlobalLaneCommands always; a <c>&lt;mode&gt;.…</c> command only while that
    /// mode's lane is active.</summary>
    internal bool ListInPalette(string id, string? activeLane)
    {
        // Shell and selftest routes never appear, even when they are listed in GlobalLaneCommands,
        // because this check runs first.
        if (id.StartsWith("shell.", StringComparison.Ordinal)
            || id.StartsWith("selftest.", StringComparison.Ordinal)) return false;
        if (IsRunCommand(id)) return false;
        if (id == "capture.debug-capture" && !IsCeo()) return false;
        if (GlobalLaneCommands.Contains(id)) return true;
        var lane = ModeLaneOf(id);
        // Ids outside every mode lane (for example account.* or integrations.*) are always listed;
        // lane ids only for the active lane.
        return lane == null || lane == activeLane;
    }

    private bool IsCeo() =>
        string.Equals(_host.Session.CurrentUser?.Role, "ceo", StringComparison.OrdinalIgnoreCase);

    /// <summary>Palette subtitle for a registered command route (id-prefix based).</summary>
    internal string CommandHint(string id)
    {
        if (GlobalLaneCommands.Contains(id)) return "ตั้งค่าแอป";
        // Head is the text before the first dot; an id with no dot, or starting with a dot, uses
        // the whole id.
        var head = id.IndexOf('.') is var i && i > 0 ? id[..i] : id;
        return head switch
        {
            "capture" => ModeTitle(CaptureModeTag),
            "voice" => LaneFor(_activeTag) == "voice" ? ModeTitle(_activeTag) : "โหมดแปลเสียง",
            "screen-reader" => ModeTitle("ScreenReader"),
            "document" => ModeTitle("DocumentTranslate"),
            "video" => ModeTitle(VideoTag),
            "account" => "บัญชี",
            "integrations" => "Extension / โหมดแปลเกม",
            "shell" => "ตั้งค่าแอป",
            _ => "คำสั่งเพิ่มเติม",
        };
    }

    /// <summary>The active mode view's own palette commands, isolated: a throwing
    /// implementation yields the remaining shell/global commands instead of nothing.</summary>
    private List<PaletteCommand> SafeViewCommands()
    {
        try
        {
            // Materialised inside the try so a lazily evaluated enumerator that throws is caught
            // here too.
            return _activeView?.PaletteCommands.ToList() ?? new List<PaletteCommand>();
        }
        catch (Exception ex)
        {
            _host.Logger.Warn($"[mac-shell] palette commands of {_activeTag} failed: {ex.Message}");
            return new List<PaletteCommand>();
        }
    }

    /// <summary>
    /// Whether a capability lane currently reports running work, read from the live
    /// <see cref="IModeRunState"/> of a mode in that lane; otherwise from the voice session
    /// state or the capture card's Stop button.
    /// <c>null</c> = state unknown — callers treat that as "not running".
    /// </summary>
    internal bool? LaneRunning(string? lane)
    {
        if (lane == null) return null;
        // The test override only wins when it returns a value; a null answer falls through to the
        // live state.
        if (LaneRunningOverrideForTest?.Invoke(lane) is { } o) return o;
        try
        {
            // The active mode's tag is preferred so its own IModeRunState answers; another lane
            // uses the first registered view tag mapped to it. Example: lane "voice" while Audio
            // is active reads Audio, not MeetingRecord.
            var tag = lane == LaneFor(_activeTag)
                ? _activeTag
                : _views.SelectMany(v => v.ModeTags).FirstOrDefault(t => LaneFor(t) == lane);
            if (tag != null && _viewByTag.TryGetValue(tag, out var v) && v is IModeRunState rs)
                return rs.IsRunning(tag);
            // Shapes without a typed IModeRunState: read the card's own controls.
            return lane switch
            {
                "voice" => VoiceSessionRunning(),
                "capture" => CaptureRunFromStopButton(),
                _ => null,
            };
        }
        catch (Exception ex)
        {
            _host.Logger.Warn($"[mac-shell] running state of {lane} failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Whether the capture lane lives: false when the capture card's Stop button is disabled;
    /// true when it is enabled and neither a voice session nor a Hook Text session may own
    /// that Stop; null (unknown) otherwise.
    /// </summary>
    private bool? CaptureRunFromStopButton()
    {
        if (!_captureView.StopEnabledForTest) return false;
        var voice = VoiceSessionRunning();
        var session = _context.Get<IHookTextSession>()?.IsRunning;
        // A background Hook Text session beside a running page is treated like a voice
        // ownership signal.
        if (voice != true && session != true) return true;
        return null;
    }

    private bool? VoiceSessionRunning()
    {
        if (_context.Get<IVoiceSessionState>() is { } s) return s.IsRunning;
        var voice = _views.OfType<VoiceModeView>().FirstOrDefault();
        // Fallback when no session state is registered: the voice card's Stop button enablement
        // stands in for running.
        if (voice?.FindControl<Button>("StopButton") is not { } b)
        {
            // Logged once per window so repeated palette and Start/Stop queries do not flood the
            // log.
            if (!_loggedNoVoiceState)
            {
                _loggedNoVoiceState = true;
                _host.Logger.Warn("[mac-shell] voice running state unknown: no IVoiceSessionState registered and the voice card has no StopButton");
            }
            return null;
        }
        return b.IsEnabled;
    }

    /// <summary>Whether the Start/Stop button label would be STOP (the capture lane runs).</summary>
    internal bool StartStopWouldStop() => LaneRunning("capture") == true;

    /// <summary>
    /// Bottom-bar / palette START. Lane <c>&lt;lane&gt;.start</c> wins; a lane with only
    /// the two-way <c>.toggle-start-stop</c> (the screen reader card) is started only when
    /// not running; otherwise the mode view's own plain "เริ่ม…" row runs — for the
    /// document lane the "จัดการเอกสาร" row stands in when there is none.
    /// </summary>
    internal async Task<string> StartActiveModeAsync(string source)
    {
        var (route, run) = BeginStartActiveMode(source);
        await run;
        return route;
    }

    /// <summary>The route plus the in-flight run; <see cref="StartStopWouldStop"/> may
    /// already flip to STOP while it is in flight.</summary>
    private (string Route, Task Run) BeginStartActiveMode(string source)
    {
        var lane = LaneFor(_activeTag);
        var start = lane is null ? null : lane + ".start";
        if (start != null && HasCommand(start))
        {
            _host.Logger.Info($"[mac-shell] {source}: start → {start} (mode {_activeTag})");
            return (start, RunCommandAsync(start));
        }
        var toggle = lane is null ? null : lane + ".toggle-start-stop";
        // The toggle is fired only when the lane is not known to be running, since toggling a
        // running lane would stop it instead of starting.
        if (toggle != null && HasCommand(toggle) && LaneRunning(lane) != true)
        {
            _host.Logger.Info($"[mac-shell] {source}: start → {toggle} (mode {_activeTag}; {start} not registered)");
            return (toggle, RunCommandAsync(toggle));
        }
        var modeCmds = SafeViewCommands();
        // Takes the first view row whose title starts with "เริ่ม"; the "จัดการเอกสาร" row is a
        // fallback for the document lane only.
        var viewStartRow = modeCmds.FirstOrDefault(c => c.Title.StartsWith("เริ่ม", StringComparison.Ordinal))
            ?? (lane == "document" ? modeCmds.FirstOrDefault(c => c.Title == "จัดการเอกสาร") : null);
        if (viewStartRow != null)
        {
            _host.Logger.Info($"[mac-shell] {source}: start → view row \"{viewStartRow.Title}\" (mode {_activeTag}; {start} not registered)");
            Task run;
            // A synchronous throw from the row is wrapped into a faulted task so callers see the
            // failure when awaiting, not while the route is chosen.
            try { run = viewStartRow.Run(); }
            catch (Exception ex) { run = Task.FromException(ex); }
            return ("view:" + viewStartRow.Title, run);
        }
        _host.Logger.Info($"[mac-shell] {source}: mode {_activeTag} has no start command ({start ?? "no lane"} not registered)");
        SetStatus(ModeTitle(_activeTag) + " — ยังเริ่มจากคำสั่งนี้ไม่ได้ กดปุ่มเริ่มในหน้าโหมดนี้แทน");
        // The "missing:" prefix tells ToggleStartStopAsync that nothing was started, so no Started
        // notice is raised.
        return ("missing:" + (lane ?? _activeTag), Task.CompletedTask);
    }

    /// <summary>
    /// Bottom-bar / palette STOP. Lane <c>&lt;lane&gt;.stop</c> wins; a running lane with
    /// only the two-way <c>.toggle-start-stop</c> is toggled back off; otherwise the mode
    /// view's own plain stop row runs ("หยุด…" / "ยกเลิก…"), else the Stop hotkey route.
    /// </summary>
    internal async Task<string> StopActiveModeAsync(string source)
    {
        var lane = LaneFor(_activeTag);
        var id = lane is null ? null : lane + ".stop";
        var toggle = lane is null ? null : lane + ".toggle-start-stop";
        string route;
        if (id != null && HasCommand(id))
        {
            _host.Logger.Info($"[mac-shell] {source}: stop → {id} (mode {_activeTag})");
            await RunCommandAsync(id);
            route = id;
        }
        else if (toggle != null && HasCommand(toggle) && LaneRunning(lane) == true)
        {
            _host.Logger.Info($"[mac-shell] {source}: stop → {toggle} (mode {_activeTag}; {id} not registered)");
            await RunCommandAsync(toggle);
            route = toggle;
        }
        else
        {
            var modeCmds = SafeViewCommands();
            var stop = modeCmds.FirstOrDefault(c => c.Title.StartsWith("หยุด", StringComparison.Ordinal)
                || c.Title.StartsWith("ยกเลิก", StringComparison.Ordinal));
            if (stop != null)
            {
                _host.Logger.Info($"[mac-shell] {source}: stop → view row \"{stop.Title}\" (mode {_activeTag})");
                await stop.Run();
                route = "view:" + stop.Title;
            }
            else
            {
                // Anything that may still be running: the active lane (unless known stopped),
                // the capture lane, or a Hook Text session.
                var running = LaneRunning(lane) != false || LaneRunning("capture") == true
                    || _context.Get<IHookTextSession>()?.IsRunning == true;
                _host.Logger.Info($"[mac-shell] {source}: stop → Stop hotkey route (mode {_activeTag})");
                var handled = RouteHotkey(HotkeyAction.Stop);
                route = "hotkey:Stop";
                // In-page extension translation is a real run: a mode without its own
                // dispatch still stops the page through the capture lane.
                if (!handled && _context.Get<IBrowserBridge>() is { } bridge
                    && bridge.HasActivePageTranslation && HasCommand("capture.stop"))
                {
                    _host.Logger.Info($"[mac-shell] {source}: extension page translation running → capture.stop (Windows StopButton_Click DOM-STOP-2; mascot left as it is)");
                    await RunCommandAsync("capture.stop");
                    return route + ":page-translation";
                }
                // The mascot is dismissed only when the hotkey was taken and something was
                // believed running; otherwise the route returns early with ":unhandled" when
                // nobody took Stop.
                if (!handled || !running)
                {
                    // Nothing was stopping: no silent mascot dismissal.
                    _host.Logger.Info($"[mac-shell] {source}: nothing stopped (handled={handled} running={running}) — mascot left as it is");
                    return route + (handled ? "" : ":unhandled");
                }
            }
        }
        // Reached only after Stop actually did something.
        _mascot.DismissByUser();
        return route;
    }

    /// <summary>Test seam: force <see cref="LaneRunning"/> answers (lane → running).</summary>
    internal Func<string, bool?>? LaneRunningOverrideForTest { get; set; }

    /// <summary>Test seam: which route <see cref="ToggleStartStopAsync"/> took last.</summary>
    internal string? LastStartStopRoute { get; private set; }

    internal string? LastUpdatePromptBody { get; private set; }

    /// <summary>
    /// ⌘T / Start-Stop: stop the capture run when it is doing work, otherwise start the
    /// active mode.
    /// </summary>
    private async Task ToggleStartStopAsync(string source)
    {
        try
        {
            var lane = LaneFor(_activeTag);
            if (LaneRunning("capture") == true)
            {
                var (stopRoute, stopRun) = BeginStopCaptureRun(lane, source);
                // The notice is raised before the async stop completes.
                LastStartStopRoute = stopRoute;
                // The Stopped notice fires before the stop run is awaited, so it is raised even
                // when that run later throws; the catch below then writes the error to the panel.
                Notify("Stopped");
                await stopRun;
                return;
            }
            if (CaptureTargetMissing())
            {
                LastStartStopRoute = "no-target";
                _host.Logger.Info($"[mac-shell] {source}: no window target picked — not started (mode {_activeTag}, Windows WindowComboBox check)");
                // The cause is shown in the status line; the toast repeats it.
                SetStatus("Hotkey: ยังไม่ได้เลือกหน้าต่างเป้าหมาย");
                Notify("เลือกหน้าต่างก่อนเริ่ม");
                return;
            }
            string route, fire;
            Task run;
            if (lane == "capture" && HasCommand("capture.toggle-start-stop"))
            {
                fire = "capture.toggle-start-stop";
                _host.Logger.Info($"[mac-shell] {source} → {fire} (no capture run → start)");
                run = RunCommandAsync(fire);
                route = fire;
            }
            else
            {
                // Route is prefixed "start:", but fire keeps the raw route so the "missing:"
                // prefix check below still sees it.
                var (r, t) = BeginStartActiveMode(source);
                route = "start:" + r;
                fire = r;
                run = t;
            }
            LastStartStopRoute = route;
            // Only a started run is "Started": a missing start command must not announce
            // a start that did not happen. Whether the routed run finished before the
            // notice is raised is recorded alongside.
            if (!fire.StartsWith("missing:", StringComparison.Ordinal))
            {
                // Records whether Started was announced while the routed run was still pending; a
                // synchronous command may already be complete here, leaving this false.
                StartedNoticeBeforeRunCompleted = !run.IsCompleted;
                Notify("Started");
            }
            await run;
        }
        catch (Exception ex)
        {
            _host.Logger.Info($"[mac-shell] {source} failed: {ex.Message}");
            AppendPanel(ShellPanelTab.Error, "คีย์ลัดทำงานไม่สำเร็จ: " + ex.Message);
        }
        finally
        {
            // Runs on every path, including failures and the early no-target return.
            _activityGuard?.Evaluate("start-stop");
        }
    }

    /// <summary>
    /// True when the last "Started" notice was raised while the started run had not yet
    /// completed.
    /// </summary>
    internal bool StartedNoticeBeforeRunCompleted { get; private set; }

    /// <summary>
    /// The capture lane is running. Stop, in order: the screen reader when it is the active
    /// lane (the capture run keeps going); a live Hook Text session; the capture card's
    /// toggle or its own stop when capture is the active lane; otherwise the capture run
    /// behind the active mode through <c>capture.stop</c> or the capture card's Stop hotkey.
    /// </summary>
    private (string Route, Task Run) BeginStopCaptureRun(string? lane, string source)
    {
        // Screen reader first: a running reader wins over a capture run behind it, and the
        // capture run (and its mascot) keep going.
        if (lane == "screen-reader" && HasCommand("screen-reader.stop"))
        {
            _host.Logger.Info($"[mac-shell] {source}: capture run going, screen reader on screen → screen-reader.stop only (Windows StopButton_Click: StopScreenReaderWatch; the capture run keeps going)");
            return ("stop:screen-reader.stop", RunCommandAsync("screen-reader.stop"));
        }
        // Hook Text next when its session is the live one.
        if (HookTextRunning() && HasCommand("integrations.hook-text-stop"))
        {
            _host.Logger.Info($"[mac-shell] {source}: capture run going with Hook Text → integrations.hook-text-stop only (Windows StopButton_Click order)");
            return ("stop:integrations.hook-text-stop", RunCommandAsync("integrations.hook-text-stop"));
        }
        if (lane == "capture" && HasCommand("capture.toggle-start-stop"))
        {
            _host.Logger.Info($"[mac-shell] {source} → capture.toggle-start-stop (capture run going → stop)");
            return ("capture.toggle-start-stop", RunCommandAsync("capture.toggle-start-stop"));
        }
        if (lane == "capture")
        {
            // Capture is the active lane without a toggle command, so stopping goes through the
            // full STOP routing, including the mascot dismissal.
            return ("stop:capture", StopActiveModeAsync(source));
        }
        if (HasCommand("capture.stop"))
        {
            _host.Logger.Info($"[mac-shell] {source}: capture run behind {_activeTag} → capture.stop");
            return ("stop-capture-behind", RunCommandAsync("capture.stop"));
        }
        // Last resort: hands Stop straight to the capture card; false means the card did not take
        // it.
        if (_captureView.HandleHotkey(HotkeyAction.Stop))
        {
            _host.Logger.Info($"[mac-shell] {source}: stopped the capture run behind {_activeTag}");
            return ("stop-capture-behind", Task.CompletedTask);
        }
        _host.Logger.Info($"[mac-shell] {source}: capture run behind {_activeTag} — the capture card did not take Stop");
        return ("stop-capture-behind:unhandled", Task.CompletedTask);
    }

    /// <summary>Test seam: force the Hook Text session answer for the Stop-branch tests.</summary>
    internal Func<bool>? HookTextRunningOverrideForTest { get; set; }

    private bool HookTextRunning()
    {
        if (HookTextRunningOverrideForTest is { } o) return o();
        // Any failure reading the session counts as not running, so Stop routing falls through to
        // the capture branches.
        try { return _context.Get<IHookTextSession>()?.IsRunning ?? false; }
        catch { return false; }
    }

    /// <summary>Windows WindowComboBox check: no window target picked → starting must not
    /// fire a capture. Only when a target-info service is registered.</summary>
    private bool CaptureTargetMissing() =>
        _context.Get<ICaptureTargetInfo>() is { } info
        && string.IsNullOrWhiteSpace(info.SelectedDisplayName);

    /// <summary>
    /// SelfTest/probe only: suppress notice windows entirely.
    /// </summary>
    internal bool SuppressNoticeWindows { get; set; }

    /// <summary>Last short notice shown (testable without UI inspection).</summary>
    internal string? LastNotice { get; private set; }

    void IShellNotifier.Notify(string message) => Notify(message);

    internal void Notify(string message)
    {
        // Off the UI thread the notice is reposted to the UI thread, so LastNotice is set later,
        // not when this returns.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => Notify(message));
            return;
        }
        LastNotice = message;
        _host.Logger.Info($"[mac-shell] notice \"{message}\"");
        // No notice windows from the SelfTest/probe host, before the window was first
        // opened, or once the shell was released.
        if (ProbeMode || _released || !_openedOnce || SuppressNoticeWindows)
            return;
        try
        {
            // The toast window is created lazily on first use and reused for later notices; 2000
            // is its display duration.
            _toast ??= new ShellToastWindow(m => _host.Logger.Info(m));
            _toast.ShowNotice("ทุกจอไทย", message, 2000);
        }
        catch (Exception ex)
        {
            _host.Logger.Warn("[mac-shell] notice failed: " + ex.Message);
        }
    }

    /// <summary>Pure case-insensitive substring filter (testable without UI).</summary>
    internal static List<ShellCommand> Filter(IEnumerable<ShellCommand> all, string? query)
    {
        var q = (query ?? string.Empty).Trim();
        // An empty or whitespace-only query lists every command unfiltered.
        if (q.Length == 0) return all.ToList();
        return all.Where(c => c.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                           || c.Hint.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private void FillPalette(string? query)
    {
        var items = Filter(BuildShellCommands(), query);
        ShellPaletteList.Items.Clear();
        foreach (var cmd in items)
        {
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = cmd.Title, FontSize = 13, Foreground = Brush.Parse("#E2E8F0") });
            sp.Children.Add(new TextBlock { Text = cmd.Hint, FontSize = 11, Foreground = Brush.Parse("#94A3B8") });
            ShellPaletteList.Items.Add(new ListBoxItem { Content = sp, Tag = cmd });
        }
        // The first row is preselected so Enter can run it right away; an empty result leaves no
        // selection.
        if (ShellPaletteList.ItemCount > 0) ShellPaletteList.SelectedIndex = 0;
    }

    /// <summary>Titles of the currently shown palette rows (for tests).</summary>
    internal IReadOnlyList<string> PaletteRows =>
        ShellPaletteList.Items.OfType<ListBoxItem>()
            .Select(i => ((ShellCommand)i.Tag!).Title).ToList();
}
