using System.Text.Json;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Voice;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Integrations;

namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// Registers the Mac integrations into the running shell: the browser-bridge service, the
/// live-interpreter browser link, the game inspector, the Ren'Py Hook Text service, the text
/// sources, the shared patch-job tracker and the shell command palette entries.
/// </summary>
public static class MacIntegrations
{
    /// <summary>Hook Text's bundle-signature notice: writing the hook script into the game's
    /// <c>.app</c> breaks its signature, which is reversible by removing the hook.</summary>
    public const string HookInstallTitle = "ติดตั้ง Hook Text";
    public const string HookInstallBody =
        "Hook Text จะเขียนไฟล์ tgt_text_hook.rpy ลงในแอปเกม (.app)\n" +
        "ทำให้ลายเซ็นดิจิทัลของแอปไม่ตรงเดิม — ถ้า macOS ไม่ยอมเปิดเกม (แจ้งว่าแอปเสียหาย)\n" +
        "ให้กด ถอด Hook Text ในหน้าต่างโหมดแปลเกม เพื่อคืนเกมเป็นแบบเดิม";

    /// <summary>The attached shell (null until <see cref="Attach"/>).</summary>
    public static ShellContext? Context => _ctx;

    /// <summary>The mounted browser-bridge service (null until <see cref="Attach"/>).</summary>
    public static MacBrowserBridgeService? Bridge { get; private set; }

    /// <summary>The mounted game inspector (null until <see cref="Attach"/>).</summary>
    public static MacGameInspector? Games { get; private set; }

    /// <summary>The mounted Ren'Py Hook Text service (null until <see cref="Attach"/>).</summary>
    public static MacRenPyHookService? RenPy { get; private set; }

    private static ShellContext? _ctx;

    // ── Game-file patch flows ─────────────────────────────────────────
    //
    // Lazily created on first use (lock-protected); both flows share the same
    // job tracker and credit refresh.

    private static MacRpgMakerPatchFlow? _mz;

    /// <summary>The RPG Maker MV/MZ patch flow, created on first use.</summary>
    public static MacRpgMakerPatchFlow MzFlow(MacAppHost host)
    {
        // Both flows share this lock with Attach and the tracker setup, so a flow is built at most
        // once even when the tracker's Changed handler and a UI caller race to create it.
        lock (Gate)
        {
            if (_mz != null) return _mz;
            var flow = new MacRpgMakerPatchFlow(host, host.Logger.Info);
            _mz = flow;
            // Handlers are attached only here, inside the null check, so each flow subscribes once
            // no matter how often MzFlow is called.
            flow.StatusChanged += ForwardPatchStatus;
            flow.CreditsChanged += RefreshCredits;
            // The tracker must exist before a flow can show tracked jobs; the Locked variant
            // assumes Gate is already held.
            EnsureTrackerLocked(host);
            return flow;
        }
    }

    private static MacAsarPatchFlow? _asar;

    /// <summary>The sibling asar patch flow — same shared job tracker and credit refresh as
    /// the RPG Maker flow.</summary>
    public static MacAsarPatchFlow AsarFlow(MacAppHost host)
    {
        lock (Gate)
        {
            // Same once-only subscription as MzFlow; both flows feed the one status forwarder and
            // credit refresh.
            if (_asar != null) return _asar;
            var flow = new MacAsarPatchFlow(host, host.Logger.Info);
            _asar = flow;
            flow.StatusChanged += ForwardPatchStatus;
            flow.CreditsChanged += RefreshCredits;
            EnsureTrackerLocked(host);
            return flow;
        }
    }

    /// <summary>True while EITHER sibling flow has an in-flight job (any engine).</summary>
    public static bool PatchBusy => _mz?.IsBusy == true || _asar?.IsBusy == true;

    /// <summary>True while either flow is still running locally.</summary>
    public static bool PatchRunningLocally => _mz?.IsRunningLocally == true || _asar?.IsRunningLocally == true;

    // Job tracker: ONE instance shared program-wide by both flows.
    public static MacGamePatchJobTracker? Tracker { get; private set; }
    private static MacAppHost? _trackerHost;

    /// <summary>Construct the shared job tracker once (under <see cref="Gate"/> from the flows).</summary>
    private static void EnsureTrackerLocked(MacAppHost host)
    {
        // Only the first call builds the tracker and keeps its host, so the host of a later call
        // is ignored.
        if (Tracker != null) return;
        _trackerHost = host;
        Tracker = MacGamePatchJobTracker.ForHost(host);
        // The tracker reports every job through ProjectTrackedJob, which picks the flow by engine.
        Tracker.Changed += ProjectTrackedJob;
    }

    /// <summary>Routes a tracked job only to the flow of the engine the job belongs to.</summary>
    internal static void ProjectTrackedJob(MacPatchJobProgress? job)
    {
        MacRpgMakerPatchFlow? mz; MacAsarPatchFlow? asar;
        // The fields are copied under the lock, but the lock is released before MzFlow or AsarFlow
        // run, which take Gate again.
        lock (Gate) { mz = _mz; asar = _asar; }
        var host = _trackerHost;
        // Once a tracker host is known, both flows are created on demand, so a job still reaches
        // its flow even if the user never opened it.
        if (host != null) { mz ??= MzFlow(host); asar ??= AsarFlow(host); }
        // Only the exact engine name "RPGMakerMZ", in any case, counts as MZ; every other engine
        // and a null job go to the asar flow, or clear both.
        var isMz = job != null && string.Equals(job.Engine, "RPGMakerMZ", StringComparison.OrdinalIgnoreCase);
        // Each flow gets either its own job or null, so the other flow drops a job it no longer
        // owns.
        mz?.ApplyTrackedJob(isMz ? job : null);
        asar?.ApplyTrackedJob(job != null && !isMz ? job : null);
    }

    private static void StartTrackerWhenShown(ShellContext ctx)
    {
        // This runs without Gate held, so it goes through EnsureTracker, which takes the lock.
        if (Tracker == null) EnsureTracker(ctx.Host);   // no flow was opened before Attach: build it now
        if (ctx.Owner.IsVisible)
        {
            Tracker?.Start();
            return;
        }
        // The handler removes itself on the first Opened, so the tracker starts only once even if
        // the window opens again.
        EventHandler? onOpened = null;
        onOpened = (_, _) =>
        {
            ctx.Owner.Opened -= onOpened;
            Tracker?.Start();
        };
        ctx.Owner.Opened += onOpened;
    }

    /// <summary>Lock-guarded call of <see cref="EnsureTrackerLocked"/> for flows opened after Attach.</summary>
    private static void EnsureTracker(MacAppHost host)
    {
        lock (Gate) EnsureTrackerLocked(host);
    }

    private static void ForwardPatchStatus(PatchFlowStatus s)
    {
        // Status from the tracker and status while a job is busy are not echoed to the shell; only
        // the outcome of a local run is.
        if (s.FromTracker) return;
        if (s.IsBusy) return;
        // While the game window is open it shows the status itself, so the shell line is skipped.
        if (ThaiGameTranslator.Mac.Views.Integrations.GameIntegrationWindow.IsOpen) return;
        Context?.Shell.SetStatus($"แปลไฟล์เกม — {s.Title}");
        // Newlines are turned into spaces so that an error fills a single line in the panel.
        if (s.IsError) Context?.Shell.AppendPanel(ShellPanelTab.Error, $"แปลไฟล์เกม — {s.Title}: {s.Body.Replace('\n', ' ')}");
    }

    /// <summary>Re-reads the credit balance so the shell shows the amount after a spend.</summary>
    private static void RefreshCredits()
    {
        var shell = Context?.Shell;
        // Runs off the UI thread and drops failures, so a failed balance read never breaks the
        // patch or hook that spent credits.
        if (shell != null) _ = Task.Run(async () => { try { await shell.RefreshCreditsAsync(); } catch { } });
    }

    /// <summary>One-shot repair: a <c>HookText</c> translation mode that the user never picked
    /// explicitly is reverted to the default mode; a marker file makes it run once per install.</summary>
    internal static bool RepairStrayHookTextMode(AppSettings settings, string dataDirectory,
        Action save, Action<string> log)
    {
        var marker = Path.Combine(dataDirectory, ".integrations-hooktext-mode-repair-v1");
        try
        {
            // Once the marker exists the repair never runs again, even if HookText is later
            // selected by other means.
            if (File.Exists(marker)) return false;
            var repaired = false;
            if (settings.TranslationMode == TranslationMode.HookText
                && settings.HasManuallySelectedGameMode != true)
            {
                // A new AppSettings supplies the default mode, so this line follows any change to
                // that default.
                settings.TranslationMode = new AppSettings().TranslationMode; // the default
                save();
                repaired = true;
                log($"[mac-integrations] [billing-hook] repaired stray translation_mode HookText -> {settings.TranslationMode} (not user-chosen)");
            }
            // The marker is written even when nothing was repaired, which makes the check run once
            // per data directory.
            Directory.CreateDirectory(dataDirectory);
            File.WriteAllText(marker, DateTime.UtcNow.ToString("O"));
            return repaired;
        }
        catch (Exception ex)
        {
            log($"[mac-integrations] [billing-hook] mode repair failed {ex.Message}");
            // On failure no marker is written, so the repair is tried again on the next Attach.
            return false;
        }
    }

    /// <summary>Lock-protects the single mount and the lazy flow/tracker creation.</summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Fires once the integration services are registered, posted on the UI thread at the end
    /// of <see cref="Attach"/>.
    /// </summary>
    public static event Action? Attached;

    /// <summary>
    /// Starts the browser bridge ahead of <see cref="Attach"/> and returns the extension status
    /// line for the preload. Waits briefly for the extension to connect; failures are logged and
    /// reported as a problem status instead of thrown.
    /// </summary>
    public static async Task<string?> StartBridgeForPreloadAsync(MacAppHost host)
    {
        try
        {
            var bridge = MacBrowserBridgeService.GetOrCreate(host);
            await bridge.StartAsync().ConfigureAwait(false);
            // Give the extension a brief chance to connect before reporting the state.
            for (var i = 0; i < 6 && !bridge.IsConnected; i++) await Task.Delay(250).ConfigureAwait(false);
            // Connected takes priority over a start error; only without either does the bridge
            // resolve its own state.
            var uiState = bridge.IsConnected ? ExtensionUiState.Connected
                : bridge.StartError != null ? ExtensionUiState.Error
                : bridge.ResolveUiState();
            return "เชื่อมต่อ Browser Extension: " + ExtensionChipPresenter.ChipMessage(uiState);
        }
        catch (Exception ex)
        {
            host.Logger.Info($"[mac-bridge] preload bridge start failed {ex.Message}");
            return "เชื่อมต่อ Browser Extension: Extension มีปัญหา";
        }
    }

    /// <summary>
    /// Mount the integrations. Idempotent (an Attach with the SAME context is a no-op).
    /// </summary>
    public static void Attach(ShellContext ctx)
    {
        lock (Gate)
        {
            // Only an identical context is a no-op; a different context replaces _ctx and runs the
            // whole mount again, adding a second set of handlers.
            if (ReferenceEquals(_ctx, ctx)) return;
            _ctx = ctx;
        }

        // Repair any install whose settings were seeded with a HookText mode the user never chose.
        var host = ctx.Host;
        Action<string> log = m => host.Logger.Info(m);
        RepairStrayHookTextMode(host.Settings, host.DataDirectory, host.SaveSettings, log);

        var bridge = MacBrowserBridgeService.GetOrCreate(host);
        Bridge = bridge;
        bridge.Shell = ctx.Shell;
        // Fire-and-forget: Attach does not wait for the bridge to listen, and the status comes
        // from the preload path.
        _ = bridge.StartAsync();
        ctx.Register<IBrowserBridge>(bridge);
        ctx.Register<ILiveInterpreterBrowserLink>(new MacLiveInterpreterBrowserLink(bridge, log));

        // Services survive a re-Attach with a new context and are reused, but they are registered
        // on each context.
        Games ??= new MacGameInspector(log);
        ctx.Register<IGameTargetInspector>(Games);

        // Event handlers read Context when they fire, so after a re-Attach they reach the newest
        // shell.
        if (RenPy == null)
        {
            RenPy = new MacRenPyHookService(host, log);
            RenPy.StatusChanged += text => Context?.Shell.SetStatus(text);
            RenPy.LineTranslated += (src, thai) => Context?.Shell.AppendPanel(ShellPanelTab.Transcript, $"[Ren'Py] {src} → {thai}");
            RenPy.CreditsSpent += RefreshCredits;
        }

        // The stop hotkey tears a running hook down.
        WireHookStopHotkey(ctx.Hotkeys, () => RenPy, log);
        ctx.Register<IHookTextSession>(new MacHookTextSession(() => RenPy, log));

        RegisterTextSources(ctx, log);

        RegisterCommands(ctx);

        // The tracker starts once the owner window is actually on screen.
        StartTrackerWhenShown(ctx);

        // Shutdown is tied to the closing of the owner window, not to application exit.
        ctx.Owner.Closed += (_, _) => Shutdown();

        host.Logger.Info("[mac-bridge] integrations attached (IBrowserBridge + IGameTargetInspector + IHookTextSession + text sources registered)");
        // Posted so observers run on the next dispatcher turn.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => Attached?.Invoke());
    }

    // ─── Text sources ───
    public static MacClipboardTextSource? Clipboard { get; private set; }
    public static MacAccessibilityTextSource? Accessibility { get; private set; }

    private static void RegisterTextSources(ShellContext ctx, Action<string> log)
    {
        Clipboard ??= new MacClipboardTextSource(log);
        // Start is called on every Attach, even when an existing source is reused.
        Clipboard.Start();
        Accessibility ??= new MacAccessibilityTextSource(log);

        var clipboard = Clipboard;
        var accessibility = Accessibility;
        void Wire(ITextSourceRegistry registry)
        {
            registry.Register(clipboard);
            registry.Register(accessibility);
        }
        // If the registry already exists the sources are added now; otherwise the wiring waits
        // until it is registered.
        if (ctx.Get<ITextSourceRegistry>() is { } registry)
        {
            Wire(registry);
            return;
        }
        Action<Type>? onRegistered = null;
        onRegistered = type =>
        {
            // Ignores other service types and keeps waiting; after the first successful wire it
            // unsubscribes so the sources are added only once.
            if (type != typeof(ITextSourceRegistry) || ctx.Get<ITextSourceRegistry>() is not { } r) return;
            ctx.ServiceRegistered -= onRegistered;
            Wire(r);
        };
        ctx.ServiceRegistered += onRegistered;
    }

    /// <summary>The stop-hotkey action stops a running Ren'Py hook.</summary>
    internal static void WireHookStopHotkey(MacGlobalHotkeys hotkeys, Func<MacRenPyHookService?> hook, Action<string> log)
    {
        hotkeys.HotkeyFired += binding =>
        {
            // A binding with no action counts as the default enum value and is ignored unless that
            // value is Stop.
            if (binding.Action.GetValueOrDefault() != MacHotkeyAction.Stop) return;
            var service = hook();
            if (service is not { IsRunning: true }) return;
            log($"[mac-integrations] [renpy-hook] stop via hotkey {binding.Display}");
            service.Stop("user_stop");
        };
    }

    // ─── Command palette ───
    // Every integration action the shell can drive, routed through the browser bridge and the
    // game-side services.

    private static void RegisterCommands(ShellContext ctx)
    {
        var shell = ctx.Shell;

        // ── Bridge transport ──
        shell.RegisterCommand("integrations.extension-install", "ติดตั้ง Extension",
            async () =>
            {
                if (Bridge?.InstallExtension() is (var hintTitle, var hintBody)) shell.ShowHint(hintTitle, hintBody);
                await Task.CompletedTask;
            });
        shell.RegisterCommand("integrations.extension-reconnect", "เชื่อมต่อ Extension ใหม่",
            async () =>
            {
                if (Bridge == null) return;
                var (reconnectTitle, reconnectBody) = Bridge.ReconnectExtension();
                shell.ShowHint(reconnectTitle, reconnectBody);
                await Task.CompletedTask;
            });

        // ── Page translation ──
        shell.RegisterCommand("integrations.translate-page", "แปลหน้าเว็บผ่าน Extension",
            async () =>
            {
                if (Bridge == null) return;
                if (!Bridge.IsConnected) { shell.SetStatus("Extension ไม่ได้เชื่อมต่อ"); return; }
                // Only the cancellation token is named; the other arguments are passed as null or
                // zero.
                var result = await Bridge.Dom.TranslateActiveTabAsync(
                    null, null, System.Threading.CancellationToken.None, null, 0, 0L);
                if (!result.Accepted)
                    shell.SetStatus($"แปลหน้าเว็บผ่าน Extension ไม่ได้ ({result.Reason}) — ใช้ OCR แทนได้");
            });
        shell.RegisterCommand("integrations.translate-new-paragraphs", "แปลย่อหน้าใหม่ที่โหลดมา",
            async () => { if (Bridge != null) await Bridge.Dom.ExtractMoreAsync(default(System.Threading.CancellationToken)); });
        shell.RegisterCommand("integrations.clear-page-translations", "ล้างคำแปลในหน้าเว็บ",
            async () => { if (Bridge != null) await Bridge.Dom.ClearPageTranslationsAsync(); });
        shell.RegisterCommand("integrations.restore-original-text", "คืนข้อความเดิม",
            async () => { if (Bridge != null) await Bridge.Dom.RestoreOriginalTextAsync(); });
        shell.RegisterCommand("integrations.stop-page-translation", "หยุดแปลหน้าเว็บ",
            async () => { if (Bridge != null) await Bridge.Dom.StopAsync("user_stop_desktop"); });

        // ── Game modes window ──
        shell.RegisterCommand("integrations.game-modes", "โหมดแปลเกม (Hook Text / แปลไฟล์เกม)",
            () => OpenGameWindowAsync(null));

        // ── Hook Text start/stop ──
        shell.RegisterCommand("integrations.hook-text-stop", "หยุด Hook Text",
            async () =>
            {
                RenPy?.Stop("user_stop");
                await Task.CompletedTask;
            });
        shell.RegisterCommand("integrations.hook-text-start", "เริ่ม Hook Text",
            () => StartHookTextFromCardAsync(ctx, null));
    }

    /// <summary>
    /// Card start of Hook Text: resolves the card's game, opens the game window when no Hook
    /// Text game is known, asks for bundle-signature consent where needed, then starts the hook
    /// and opens the game window when the start did not succeed or the hook needs attention.
    /// </summary>
    internal static async Task StartHookTextFromCardAsync(ShellContext ctx, string? cardGamePath = null)
    {
        var game = await ResolveCardGameAsync(Games, cardGamePath, ctx.Host.Logger.Info);
        // Without a known Hook Text game, the window is opened so the user can pick or inspect one
        // instead of failing silently.
        if (RenPy == null || game is null || !game.HookText)
        {
            ctx.Host.Logger.Info($"[mac-integrations] [renpy-hook] card start: no Hook Text game (last={game?.Path ?? "(none)"}) — opening the game window");
            await OpenGameWindowAsync(game);
            return;
        }
        if (!await ConfirmHookInstallAsync(game,
                (title, body, ok, cancel) => ctx.Shell.ConfirmAsync(title, body, ok, cancel),
                ctx.Host.Logger.Info))
        {
            ctx.Shell.SetStatus("ยกเลิกการติดตั้ง Hook Text");
            return;
        }
        ctx.Host.Logger.Info($"[mac-integrations] [renpy-hook] card start game={game.Path}");
        // The window opens when StartAsync returns false, or when it succeeds but leaves the hook
        // in RestartRequired or Failed.
        var openWindow = !await RenPy.StartAsync(game, true);
        if (!openWindow)
            openWindow = RenPy.State is HookRunState.RestartRequired or HookRunState.Failed;
        if (openWindow) await OpenGameWindowAsync(game);
    }

    /// <summary>Resolves the game a card refers to; without a card path the inspector's last
    /// game is used.</summary>
    internal static async Task<MacGameInfo?> ResolveCardGameAsync(MacGameInspector? games, string? cardGamePath, Action<string> log)
    {
        var last = games?.Last;
        // Without a card path the inspector's last game is returned without change; if there is no
        // inspector, the result is null.
        if (string.IsNullOrWhiteSpace(cardGamePath) || games == null) return last;
        var game = await games.RememberCardGameAsync(cardGamePath, System.Threading.CancellationToken.None);
        if (!ReferenceEquals(game, last))
            log($"[mac-integrations] [renpy-hook] card start resolves the card's game path={cardGamePath} (inspector last was {last?.Path ?? "(none)"})");
        return game;
    }

    /// <summary>
    /// Asks for consent before the hook modifies a game inside its app bundle; games that do not
    /// need consent pass without asking.
    /// </summary>
    internal static async Task<bool> ConfirmHookInstallAsync(
        MacGameInfo? game, Func<string, string, string, string, Task<bool>> confirm, Action<string> log)
    {
        if (!NeedsBundleConsent(game)) return true;
        var accepted = await confirm(HookInstallTitle, HookInstallBody, HookInstallTitle, "ยกเลิก");
        // Reaching this line means NeedsBundleConsent returned true, so game and its BundlePath
        // are non-null.
        log($"[mac-integrations] [renpy-hook] bundle-signature consent game={game!.BundlePath} accepted={accepted}");
        return accepted;
    }

    /// <summary>Consent is needed only when the Ren'Py game folder lies inside the app bundle
    /// and the hook script is not there yet.</summary>
    internal static bool NeedsBundleConsent(MacGameInfo? game)
    {
        if (string.IsNullOrEmpty(game?.BundlePath) || string.IsNullOrEmpty(game.RenPyGameFolder)) return false;
        // The trailing slash stops a sibling path such as "Game.app2/..." from matching
        // "Game.app"; the match is case-sensitive.
        var bundlePrefix = game!.BundlePath!.TrimEnd('/') + "/";
        if (!game!.RenPyGameFolder!.StartsWith(bundlePrefix, StringComparison.Ordinal)) return false;
        // If the script is already present, the bundle was changed before and nothing new is
        // asked.
        return !File.Exists(Path.Combine(game.RenPyGameFolder!, "tgt_text_hook.rpy"));
    }

    /// <summary>
    /// Shows the game integration window for the given game, or the inspector's last game.
    /// </summary>
    public static async Task OpenGameWindowAsync(MacGameInfo? game)
    {
        var ctx = _ctx;
        // Does nothing before Attach, because the window needs the context and both services.
        if (ctx == null || RenPy == null || Games == null) return;

        var window = GameIntegrationWindow.Show(ctx, Games, RenPy, game ?? Games.Last);
        await Task.CompletedTask;
    }

    private static void Shutdown()
    {
        // Each step is isolated so that one failure does not skip the rest; the bridge is disposed
        // last.
        try { Tracker?.Stop(); } catch { }
        try { Clipboard?.Stop(); } catch { }
        try { RenPy?.Stop("app_shutdown"); } catch { }
        try { Bridge?.Dispose(); } catch { }
    }
}
