/*
 * Runs self-checks for the Mac integrations, and each check records a named result through Check,
 * or a SKIP through Result. The hook, game-inspection and hotkey checks build a throwaway app
 * bundle under the temp folder that the inspector is expected to report as Ren'Py. They run real
 * MacGameInspector and MacRenPyHookService objects against it, then uninstall the hook and delete
 * the folder. The AX check does pure rectangle math first. It reads a live window of another app
 * only when Accessibility is available and a suitable window exists. The repair check works on
 * fresh AppSettings objects and counts save callbacks instead of touching the host's settings.
 */
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.App.TextSources;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Translate;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Integration foundation checks: AX inside-fraction math, accessibility source gating (screen run,
/// foreign window), billing client identity + mode separation, game target clear, hook hotkey
/// wiring, stray-HookText mode repair. Reports SKIP where the local build shape doesn't apply
/// (no live AX window).
/// </summary>
public sealed partial class IntegrationsSupportEntry : ISupportEntry
{
    /// <summary>The hook dialogue client carries its own identity, never the user's cloud engine
    /// mode; starting the hook never rewrites the user's mode.</summary>
    async Task BillingIdentityAsync()
    {
        // These are the host's shared settings, so the mode is captured before it is changed and
        // put back in the finally block, even if a step throws.
        var s = _host!.Settings;
        var original = s.TranslationMode;
        // GeneralFree is the user mode that must survive a billed hook start unchanged.
        s.TranslationMode = TranslationMode.GeneralFree;
        // The temp root is keyed by _marker, and everything the check creates lives under it so
        // one recursive delete removes it.
        var root = Path.Combine(Path.GetTempPath(), "tgt-billing-" + _marker);
        try
        {
            // Bundle layout: Contents/Resources/autorun holds a game folder with a script.rpyc and
            // a sibling renpy folder; games.inspect-modes expects this shape to report HookText
            // on, FilePatch off and engine Ren'Py.
            var game = Path.Combine(root, "Billy.app", "Contents", "Resources", "autorun", "game");
            Directory.CreateDirectory(game);
            Directory.CreateDirectory(Path.Combine(root, "Billy.app", "Contents", "Resources", "autorun", "renpy"));
            File.WriteAllText(Path.Combine(game, "script.rpyc"), "x");
            // Inspect is called synchronously here, and its result feeds both StartAsync and
            // Uninstall.
            var info = new MacGameInspector(_host!.Logger.Info).Inspect(Path.Combine(root, "Billy.app"));
            var svc = new MacRenPyHookService(_host!, _host!.Logger.Info);
            // The hook's translator is private and is read by reflection; if the field is missing
            // or not a CloudTranslator, hook is null and the identity check fails instead of
            // throwing.
            var hook = typeof(MacRenPyHookService).GetField("_translator",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.GetValue(svc) as CloudTranslator;
            // A null mode provider shows as the per_char label. The check passes only when the two
            // clients are distinct objects, the hook's client has no provider, and the user's
            // client yields general.
            var hookBackendMode = hook is null ? "(no client)" : ModeProviderOf(hook)?.Invoke() ?? "(null=per_char)";
            var userBackendMode = ModeProviderOf(_host.Translator)?.Invoke() ?? "(null=per_char)";
            Check(hook is not null && !ReferenceEquals(hook, _host.Translator)
                  && hookBackendMode == "(null=per_char)" && userBackendMode == "general",
                "billing.hook-client-identity",
                $"hookClientSeparate={!ReferenceEquals(hook, _host.Translator)} hookBackendMode={hookBackendMode} userBackendMode={userBackendMode}");

            // This is the only check that starts with billing on; the others pass false.
            var started = await svc.StartAsync(info, startBilling: true);
            // The mode is read while the billed session is still active, so a rewrite during the
            // session is caught, not only one left after stop.
            var during = s.TranslationMode;
            var billingActive = svc.Billing.IsActive;
            svc.Stop("selftest_done");
            // The pause after Stop comes before the final mode and state are read, so a change
            // made while stopping still shows in modeAfter.
            await Task.Delay(300);
            Check(started && billingActive && during == TranslationMode.GeneralFree
                  && s.TranslationMode == TranslationMode.GeneralFree,
                "billing.user-mode-untouched",
                $"started={started} billingActive={billingActive} modeDuring={during} modeAfter={s.TranslationMode} state={svc.State}");
            // Uninstall runs only when nothing threw earlier; the finally block still restores the
            // mode and deletes the folder either way.
            svc.Uninstall(info);
        }
        finally
        {
            s.TranslationMode = original;
            // Cleanup errors are swallowed so a leftover temp file cannot turn a passing check
            // into an exception.
            try { Directory.Delete(root, true); } catch { }
        }
    }

    /// <summary>Selection cleared: an empty path sets the remembered game info to null and
    /// fires LastChanged with null.</summary>
    async Task GameClearAsync()
    {
        var root = Path.Combine(Path.GetTempPath(), "tgt-clear-" + _marker);
        try
        {
            var game = Path.Combine(root, "Clear.app", "Contents", "Resources", "autorun", "game");
            Directory.CreateDirectory(game);
            Directory.CreateDirectory(Path.Combine(root, "Clear.app", "Contents", "Resources", "autorun", "renpy"));
            File.WriteAllText(Path.Combine(game, "script.rpyc"), "x");
            var inspector = new MacGameInspector(_host!.Logger.Info);
            var events = new List<string>();
            // Each LastChanged firing logs the engine, or (null) for a cleared target. The pass
            // needs the latest entry to be (null), so the clear must be announced and not only
            // stored.
            inspector.LastChanged += info => events.Add(info?.Engine ?? "(null)");
            // DescribeAsync is called through the interface. It must return non-null and leave
            // Last with HookText before the clear step means anything.
            var described = await ((IGameTargetInspector)inspector).DescribeAsync(Path.Combine(root, "Clear.app"), default);
            var hadGame = inspector.Last?.HookText == true;
            // An empty path is the clear signal: it must return null and reset Last to null.
            var cleared = await ((IGameTargetInspector)inspector).DescribeAsync(string.Empty, default);
            // The pause gives a LastChanged raised after DescribeAsync returns time to reach the
            // events list before it is checked.
            await Task.Delay(200);
            var pass = described is not null && hadGame && cleared is null
                       && inspector.Last is null && events.LastOrDefault() == "(null)";
            Check(pass, "games.clear-on-empty-path",
                $"described=\"{described}\" hadGame={hadGame} afterEmpty={inspector.Last?.Engine ?? "(none)"} events=[{string.Join(',', events)}]");
        }
        finally { try { Directory.Delete(root, true); } catch { } }
    }

    /// <summary>Folder shape → suitable modes and engine; a plain folder offers none;
    /// a cleared path → none and forgets the remembered game.</summary>
    async Task GameModesAsync()
    {
        var root = Path.Combine(Path.GetTempPath(), "tgt-modes-" + _marker);
        try
        {
            var game = Path.Combine(root, "Modes.app", "Contents", "Resources", "autorun", "game");
            Directory.CreateDirectory(game);
            Directory.CreateDirectory(Path.Combine(root, "Modes.app", "Contents", "Resources", "autorun", "renpy"));
            File.WriteAllText(Path.Combine(game, "script.rpyc"), "x");
            // A bare folder with no bundle layout; InspectModesAsync must still return a result,
            // with both HookText and FilePatch false.
            var plain = Path.Combine(root, "Plain");
            Directory.CreateDirectory(plain);
            // The inspector is held as the interface, as callers hold it, and cast back to
            // MacGameInspector only to read Last.
            IGameTargetInspector inspector = new MacGameInspector(_host!.Logger.Info);
            var renpy = await inspector.InspectModesAsync(Path.Combine(root, "Modes.app"), default);
            // Inspecting the Ren'Py bundle must also remember it as Last.
            var remembered = (inspector as MacGameInspector)?.Last?.HookText == true;
            var other = await inspector.InspectModesAsync(plain, default);
            // An empty path must return null and also clear the remembered game set by the Ren'Py
            // inspection.
            var none = await inspector.InspectModesAsync(string.Empty, default);
            var pass = renpy is { HookText: true, FilePatch: false, Engine: "Ren'Py" }
                       && remembered
                       && other is { HookText: false, FilePatch: false }
                       && none is null && ((MacGameInspector)inspector).Last is null;
            Check(pass, "games.inspect-modes",
                $"renpy=[hook={renpy?.HookText} patch={renpy?.FilePatch} engine={renpy?.Engine}] remembered={remembered} " +
                $"plain=[hook={other?.HookText} patch={other?.FilePatch} \"{other?.Description}\"] empty→{(none is null ? "null" : "set")} last={((MacGameInspector)inspector).Last?.Engine ?? "(none)"}");
        }
        finally { try { Directory.Delete(root, true); } catch { } }
    }

    /// <summary>The hook session adapter: End on a session that never started does not throw;
    /// End stops a running hook; the state changes reach Changed subscribers.</summary>
    async Task HookSessionAsync()
    {
        var root = Path.Combine(Path.GetTempPath(), "tgt-hooksession-" + _marker);
        try
        {
            var game = Path.Combine(root, "Session.app", "Contents", "Resources", "autorun", "game");
            Directory.CreateDirectory(game);
            Directory.CreateDirectory(Path.Combine(root, "Session.app", "Contents", "Resources", "autorun", "renpy"));
            File.WriteAllText(Path.Combine(game, "script.rpyc"), "x");
            var info = new MacGameInspector(_host!.Logger.Info).Inspect(Path.Combine(root, "Session.app"));
            var svc = new MacRenPyHookService(_host!, _host!.Logger.Info);
            // The session gets the service through a delegate, so it acts on the same svc that is
            // started below.
            IHookTextSession session = new MacHookTextSession(() => svc, _host!.Logger.Info);
            var changes = 0;
            session.Changed += () => changes++;
            var idleEnd = true;
            // End before anything has started must not throw; any exception flips idleEnd to
            // false.
            try { session.End("mode_change"); } catch { idleEnd = false; }
            var started = await svc.StartAsync(info, startBilling: false);
            var running = session.IsRunning;
            // End on the running session must stop svc itself. Both session.IsRunning and
            // svc.IsRunning are checked afterwards, and changes > 0 shows Changed fired at least
            // once.
            session.End("target_change");
            await Task.Delay(150);
            Check(idleEnd && started && running && !session.IsRunning && !svc.IsRunning && changes > 0,
                "hook.session-adapter",
                $"idleEndNoThrow={idleEnd} started={started} runningBefore={running} runningAfterEnd={session.IsRunning} changedEvents={changes} state={svc.State}");
            svc.Uninstall(info);
        }
        finally
        {
            try { Directory.Delete(root, true); } catch { }
        }
    }

    /// <summary>
    /// The macOS AX source's geometry contract and bounds: a node counts as inside the asked
    /// region when ≥ 60% of it lies inside; it never serves the screen run (window id 0); and it
    /// reads only the on-screen window matching the pid and window number.
    /// </summary>
    async Task AxSourceAsync()
    {
        // 5a. Inside-fraction math without AX.
        var asked = new Avalonia.Rect(100, 100, 400, 200);
        // Asked spans x 100–500 and y 100–300. The first node lies wholly inside and gives 1.0.
        // The second spans x 450–550, so 50 of its 100 width is inside and it gives 0.5. The third
        // lies wholly outside and gives 0.0.
        var inside = MacAccessibilityTextSource.InsideFraction(new Avalonia.Rect(120, 120, 100, 20), asked);
        var half = MacAccessibilityTextSource.InsideFraction(new Avalonia.Rect(450, 120, 100, 20), asked);
        var outside = MacAccessibilityTextSource.InsideFraction(new Avalonia.Rect(600, 400, 100, 20), asked);
        Check(inside == 1.0 && Math.Abs(half - 0.5) < 0.001 && outside == 0.0, "text.ax-inside-fraction",
            $"inside={inside:0.##} half={half:0.##} outside={outside:0.##} (kept when ≥ 0.6)");

        // 5b. The screen run is not served by this source.
        var fixed_ = new MacAccessibilityTextSource(_host!.Logger.Info);
        // WindowId 0 marks the screen run. CanProvide must be false even though a pid and region
        // are set.
        var screenCtx = new TextSourceContext { TargetPid = 4242, WindowId = 0, SelectedRegion = asked };
        var screenRun = !fixed_.CanProvide(screenCtx);
        Check(screenRun, "text.ax-window-runs-only", $"screen run (window id 0) served={fixed_.CanProvide(screenCtx)}");

        // 5c. Live: one real on-screen window, read bounded; the wrong window id on the same
        // process reads nothing, and a region a quarter of the window keeps only inside items.
        if (!fixed_.IsAvailable)
        {
            // Missing Accessibility is reported as SKIP, not a failure; the message names the two
            // causes the check allows for.
            Result("SKIP", "text.ax-source-live", "Accessibility not granted to this app (or TGT_AX_TEXT_SOURCE=0)");
            return;
        }
        IReadOnlyList<NativeWindow> windows;
        // A failed window listing is also a SKIP, carrying the exception message.
        try { windows = await MacHelper.Shared.GetWindowsAsync(); }
        catch (Exception ex) { Result("SKIP", "text.ax-source-live", "window list failed " + ex.Message); return; }
        // Picks the first window of another app at layer 0 that is larger than 200×150.
        var target = windows.FirstOrDefault(w => !w.IsOwnApp && w.Layer == 0
                                                 && w.Bounds.Width > 200 && w.Bounds.Height > 150);
        if (target is null) { Result("SKIP", "text.ax-source-live", "no on-screen window of another app"); return; }
        // The region covers the whole window, so every returned item should be at least 60% inside
        // it.
        var region = new Avalonia.Rect(target.Bounds.X, target.Bounds.Y, target.Bounds.Width, target.Bounds.Height);

        // Read runs on the thread pool so the AX calls do not block the caller.
        var read = await Task.Run(() => fixed_.Read(target.Pid, target.Id, region));
        // The same pid with the window id offset by one million must match no window: zero
        // windows, zero texts, and a return under 1500 ms.
        var foreign = await Task.Run(() => fixed_.Read(target.Pid, target.Id + 1_000_000, region));
        var foreignSkipped = foreign.Windows == 0 && foreign.Results.Count == 0 && foreign.Ms < 1500;
        Check(foreignSkipped, "text.ax-other-window-not-read", $"app=\"{target.AppName}\" wrong id → windows={foreign.Windows} texts={foreign.Results.Count} skipped={foreign.Skipped} ms={foreign.Ms}");

        // When the real window id gets no AX window, the check still confirms the read stayed
        // bounded and empty, then skips the live check.
        if (read.Windows == 0)
        {
            var degradesHonestly = read.Ms < 1500 && read.Results.Count == 0;
            Check(degradesHonestly, "text.ax-source-bounded", $"app=\"{target.AppName}\" no AXWindow for id {target.Id} skipped={read.Skipped} ms={read.Ms}");
            Result("SKIP", "text.ax-source-live", $"app=\"{target.AppName}\" pid={target.Pid}: window {target.Id} not answered ({read.Skipped}; screen locked?)");
            return;
        }
        // Every result needs a bounding box; a single result without one makes allInside false.
        var allInside = read.Results.All(r => r.BoundingBox is { } b
            && MacAccessibilityTextSource.InsideFraction(new Avalonia.Rect(b.X, b.Y, b.Width, b.Height), region) >= 0.6);
        // The top-left quarter is half the width and half the height, so an 800×600 window gives a
        // 400×300 region at the same origin.
        var quarter = new Avalonia.Rect(region.X, region.Y, region.Width / 2, region.Height / 2);
        var readQ = await Task.Run(() => fixed_.Read(target.Pid, target.Id, quarter));
        var quarterSubset = readQ.Results.All(r => r.BoundingBox is { } b
            && MacAccessibilityTextSource.InsideFraction(new Avalonia.Rect(b.X, b.Y, b.Width, b.Height), quarter) >= 0.6);
        var ctx = new TextSourceContext
        {
            TargetPid = target.Pid, WindowId = target.Id,
            SelectedRegion = region,
        };
        // ProvideAsync, reached through a context, must return as many items as the direct Read of
        // the same region.
        var provide = await fixed_.ProvideAsync(ctx, default);
        // The pass needs exactly one window answered, every rule above, and a source Priority of
        // 20.
        var pass = read.Windows == 1 && allInside && read.Ms < 1500 && provide.Count == read.Results.Count
                   && quarterSubset && fixed_.Priority == 20;
        Check(pass, "text.ax-source-live",
            $"app=\"{target.AppName}\" pid={target.Pid} window={target.Id} windows={read.Windows} texts={read.Results.Count} " +
            $"skipped={read.Skipped} ms={read.Ms} quarterTexts={readQ.Results.Count} allInside={allInside} provide={provide.Count} " +
            $"avgChars={(read.Results.Count == 0 ? 0 : read.Results.Average(r => r.Text.Length)):0}");
    }

    /// <summary>
    /// With the hook running, the stop key stops hook text IO and leaves the hook idle.
    /// </summary>
    async Task HookHotkeyAsync()
    {
        var root = Path.Combine(Path.GetTempPath(), "tgt-hookkey-" + _marker);
        try
        {
            var game = Path.Combine(root, "Keys.app", "Contents", "Resources", "autorun", "game");
            Directory.CreateDirectory(game);
            Directory.CreateDirectory(Path.Combine(root, "Keys.app", "Contents", "Resources", "autorun", "renpy"));
            File.WriteAllText(Path.Combine(game, "script.rpyc"), "x");
            var info = new MacGameInspector(_host!.Logger.Info).Inspect(Path.Combine(root, "Keys.app"));
            var svc = new MacRenPyHookService(_host!, _host!.Logger.Info);
            // The a => a() dispatcher runs each hotkey action inline, so the stop is complete when
            // DispatchForTest returns. The using disposes the hotkeys when the try block ends.
            using var hotkeys = new MacGlobalHotkeys(a => a(), _host!.Logger.Info);
            // Default HotkeySettings supply the Stop key, which is sent with Control+Option.
            var settings = new HotkeySettings();
            hotkeys.BindSettings(settings);
            // The wiring takes a delegate for the service, so the key acts on the svc started
            // below.
            MacIntegrations.WireHookStopHotkey(hotkeys, () => svc, _host!.Logger.Info);

            var started = await svc.StartAsync(info, startBilling: false);
            var running = svc.IsRunning;
            var dispatched = hotkeys.DispatchForTest(settings.Stop, MacHotkeyModifiers.ControlOption);
            // The hook must be not running and also back in the Idle state, not some other stopped
            // state.
            Check(started && running && dispatched && !svc.IsRunning
                  && svc.State == HookRunState.Idle,
                "hook.stop-hotkey",
                $"key=⌃⌥{settings.Stop} dispatched={dispatched} runningBefore={running} runningAfter={svc.IsRunning} state={svc.State}");
            svc.Uninstall(info);
        }
        finally
        {
            try { Directory.Delete(root, true); } catch { }
        }
    }

    /// <summary>A stray HookText mode is repaired exactly once per root and only when the game
    /// mode was never chosen by hand.</summary>
    void Repair()
    {
        var root = Path.Combine(Path.GetTempPath(), "tgt-repair-" + _marker);
        Directory.CreateDirectory(root);
        try
        {
            var saves = 0;
            // HookText with no manual game-mode choice is the case the repair is meant to handle.
            var s = new AppSettings { TranslationMode = TranslationMode.HookText, HasManuallySelectedGameMode = false };
            // The first call for this root must return true and call the save callback once.
            var first = MacIntegrations.RepairStrayHookTextMode(s, root, () => saves++, _host!.Logger.Info);
            // The mode is set back to HookText before the second call, so a false result shows the
            // once-per-root rule and not merely a mode that was already changed.
            s.TranslationMode = TranslationMode.HookText;
            var second = MacIntegrations.RepairStrayHookTextMode(s, root, () => saves++, _host!.Logger.Info);
            // A subfolder of root; paired with HasManuallySelectedGameMode true, the call must
            // return false and leave the mode as HookText.
            var sameRoot = Path.Combine(root, "b");
            var chosen = new AppSettings { TranslationMode = TranslationMode.HookText, HasManuallySelectedGameMode = true };
            var other = MacIntegrations.RepairStrayHookTextMode(chosen, sameRoot, () => saves++, _host!.Logger.Info);
            // saves == 1 means only the first of the three calls saved, across both settings
            // objects.
            Check(first && !second && s.TranslationMode == TranslationMode.HookText && !other
                  && chosen.TranslationMode == TranslationMode.HookText && saves == 1,
                "repair.stray-hooktext",
                $"repairedFirst={first} secondRun={second} userChosenTouched={other} saves={saves}");
        }
        finally
        {
            try { Directory.Delete(root, true); } catch { }
        }
    }
}
