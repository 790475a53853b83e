using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.App.Services.RenPyHook;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Views.Overlay;
using ThaiGameTranslator.Overlay.Models;
using ThaiGameTranslator.Translate.Services;
using HookText = ThaiGameTranslator.App.Services.RenPyHook.RenPyHookCoordinator.HookText;

namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// macOS Ren'Py hook tier: install → heartbeat → billing-start → translate →
/// overlay flow, with the chrome/position/auto-hide reused from the shared
/// Avalonia overlay state (Live Speech style). All user-facing copy is Thai.
/// </summary>
public sealed class MacRenPyHookService : IDisposable
{
    private readonly MacAppHost _host;
    private readonly Action<string> _log;
    private readonly HookTextBillingSession _billing;
    private readonly CloudTranslator _translator;
    private readonly DispatcherTimer _idleTimer = new();
    private RenPyHookCoordinator? _coord;
    private SpeechSubtitleWindow? _overlay;
    private CancellationTokenSource? _watchCts;
    private string? _lastHash;
    private bool _overlayWired;
    private bool _dialogueHintShown;
    private string _previousLine = string.Empty;
    private volatile bool _hasShownFirstHookSuccessMascot;
    // Last known game window rect in physical screen coords.
    private Rect? _gameWindowRect;
    private long _gameWindowRectAtMs;

    // Mascot ownership constant — owner-checked in MacMascotService
    // so a permanent manual mascot can't be auto-replaced.
    internal const string HookMascotOwner = "RenPyHookSuccess";

    /// <summary>Test-only accessor for the FirstHookSuccess latch.</summary>
    internal bool HasShownFirstHookSuccessMascot => _hasShownFirstHookSuccessMascot;

    /// <summary>Injectable accessor for tests.</summary>
    internal Func<MacMascotService?> MascotProvider { get; set; } =
        () => MacIntegrations.Context?.Mascot;

    public HookRunState State { get; private set; }
    public string StatusText { get; private set; } = string.Empty;
    public MacGameInfo? Game { get; private set; }
    public int Port => _coord?.Port ?? 0;
    public string? HookPath => _coord?.InstalledHookPath;
    public bool IsRunning => _coord?.IsRunning == true;
    public bool IsHeartbeatReceived => _coord?.IsHeartbeatReceived == true;
    public HookTextBillingSession Billing => _billing;
    public int LinesTranslated { get; private set; }
    public int LinesReceived { get; private set; }
    public string? LastSource { get; private set; }
    public string? LastThai { get; private set; }

    /// <summary>Fires (worker thread) whenever the user-facing status changes.</summary>
    public event Action<string>? StatusChanged;

    /// <summary>Fires (worker thread) after each successfully translated line.</summary>
    public event Action<string, string>? LineTranslated;

    /// <summary>Fires after each successfully translated, billable line —
    /// the controller refreshes the credit display from here.</summary>
    public event Action? CreditsSpent;

    public MacRenPyHookService(MacAppHost host, Action<string> log,
        CloudTranslator? translator = null)
    {
        _host = host;
        _log = log;
        _translator = translator ?? CreateHookTextTranslator(host, log);
        _billing = new HookTextBillingSession(
            msg => _log("[mac-integrations] " + msg),
            (_, _) => CreditsSpent?.Invoke());
        // Auto-hide: after the last line, fade out (pinned lines stay).
        _idleTimer.Tick += (_, _) =>
        {
            _idleTimer.Stop();
            _log("[mac-integrations] [overlay-state] hide reason=idle source=renpy_hook");
            _overlay?.HideAnimated();
        };
    }

    /// <summary>
    /// Mutate State + StatusText and broadcast to
    /// <see cref="StatusChanged"/> subscribers.
    /// </summary>
    private void SetStatus(HookRunState state, string text)
    {
        // Permanent mascot trigger: first transition to RestartRequired
        // for this session switches the mascot into Onboarding mode so
        // the user sees a persistent character + message instead of a
        // 5-second transient ghost.
        if (state == HookRunState.RestartRequired && State != HookRunState.RestartRequired)
        {
            try
            {
                MascotProvider()?.SetMode(
                    MacMascotMode.Onboarding,
                    "user_action_required");
            }
            catch (Exception ex)
            {
                _log($"[mac-integrations] [mascot] set_mode failed {ex.Message}");
            }
        }

        State = state;
        StatusText = text;
        _log($"[mac-integrations] [renpy-hook] state={state} status=\"{text}\"");
        StatusChanged?.Invoke(text);
    }

    /// <summary>
    /// Translator for Ren'Py dialogue lines, resolving its backend mode
    /// through the interface-translation mode.
    /// </summary>
    internal static CloudTranslator CreateHookTextTranslator(
        MacAppHost host, Action<string> log)
    {
        CloudTranslator c = new(
            host.ApiClient, host.License, host.Session,
            null, null, host.Logger, new CommonUiDictionary(),
            () => MacAppHost.BackendModeFor(TranslationMode.HookText));
        c.QuotaExceeded += (_, message) =>
            log("[mac-integrations] [renpy-hook] translator quota exceeded: " + message);
        c.LicenseLapsed += (_, code) =>
            log("[mac-integrations] [renpy-hook] translator license lapsed: " + code);
        c.RateLimited += (_, retryAfter) =>
            log("[mac-integrations] [renpy-hook] translator rate limited, retry in " + retryAfter);
        return c;
    }

    /// <summary>The backend mode Hook Text/Narrator is billed under.</summary>
    public static string BillingModeLabel =>
        MacAppHost.BackendModeFor(TranslationMode.HookText) ?? "(per_char)";

    /// <summary>
    /// Install the hook into a detected Ren'Py game and start the local
    /// channel. Returns false (with a Thai reason in <see cref="StatusChanged"/>)
    /// when the game is not a Ren'Py game, credits are insufficient, or the
    /// install fails.
    ///
    /// <para>When <paramref name="startBilling"/> is true (the default), this
    /// method starts the <c>hook_text</c>-billed billing session itself. When
    /// false, the caller owns the billing session. The hook still installs,
    /// watches heartbeat and forwards translated text to the overlay either way.</para>
    /// </summary>
    public async Task<bool> StartAsync(MacGameInfo game, bool startBilling = true)
    {
        if (!game.HookText || string.IsNullOrEmpty(game.RenPyGameFolder))
        {
            SetStatus(HookRunState.Failed,
                "Hook Text ใช้ไม่ได้กับเกมนี้ — รองรับเฉพาะเกม Ren'Py บน macOS");
            return false;
        }

        // Balance check FIRST, before any install. A known balance below 1
        // blocks the start. Skipped when the caller already manages billing.
        double? balance = null;
        // The balance is read only for a fresh start: when billing is already active on a running
        // hook, no balance is fetched and the null balance later leaves the first-success guard
        // unset.
        if (startBilling && (!_billing.IsActive || !IsRunning))
        {
            balance = await _host.TryGetCreditBalanceAsync().ConfigureAwait(false);
            // A null balance (lookup failed) or a negative one does not block. Only a known value
            // in [0, 1) stops the start, e.g. 0.4 blocks but 1.0 passes.
            if (balance is >= 0 and < 1)
            {
                _log($"[mac-integrations] [billing-hook] session_start_blocked reason=insufficient_credits " +
                    $"balance={balance:N0}");
                SetStatus(HookRunState.Failed,
                    "เครดิตไม่เพียงพอ — Hook Text ต้องใช้อย่างน้อย 1 เครดิตต่อรอบ");
                return false;
            }
        }

        // Idempotent only for the same target. Switching games re-installs.
        if (_coord is { IsRunning: true } && string.Equals(
            Game?.RenPyGameFolder, game.RenPyGameFolder, StringComparison.Ordinal))
        {
            if (startBilling && !_billing.IsActive)
                StartBilling(game, balance);
            return true;
        }
        // Any previous coordinator, billing session and overlay state are torn down before the new
        // target is installed, so text from the old game cannot reach the new session.
        Stop("restart_for_new_target");

        Game = game;
        var gameFolder = game.RenPyGameFolder!;
        var hookPath = Path.Combine(gameFolder, "tgt_text_hook.rpy");

        // Restart proof via the hook file itself: capture the script mtime
        // and the game pid start time BEFORE (re)installing.
        var existedBefore = File.Exists(hookPath);
        var mtimeBefore = existedBefore ? File.GetLastWriteTimeUtc(hookPath) : (DateTime?)null;
        var gamePid = FindGameProcess(game);
        var gameStart = gamePid is { } p ? ProcessStartUtc(p) : null;

        // Install + host bind off the UI thread (file IO + TCP listen).
        var coord = new RenPyHookCoordinator(
            msg => _log("[mac-integrations] " + msg));
        // When the game folder isn't readable, RenPyGameFolder was already rejected above, so the
        // null-forgiving use of gameFolder here relies on that guard.
        bool ok = await Task.Run(() => coord.Start(gameFolder)).ConfigureAwait(false);
        if (!ok)
        {
            // A coordinator that failed to start is disposed and never stored in _coord, so Stop
            // and OnTextReady never see it.
            coord.Dispose();
            // When the folder isn't writable, explain how to grant access.
            bool writable = CanWrite(gameFolder);
            SetStatus(HookRunState.Failed, writable
                ? "ติดตั้ง Hook Text ไม่สำเร็จ — ใช้ OCR แทนได้"
                : "ติดตั้ง Hook Text ไม่สำเร็จ — macOS ไม่อนุญาตให้เขียนไฟล์ในแอปเกม: เปิด System Settings ▸ Privacy & Security ▸ App Management แล้วอนุญาต CyvoVik (หรือย้ายเกมออกจาก /Applications) แล้วลองใหม่");
            return false;
        }
        // The handler is attached before _coord is assigned and before the self-test, so no text
        // produced by the self-test is missed.
        coord.OnTextReady += OnTextReady;
        _coord = coord;
        coord.SelfTestAsync();

        var mtimeAfter = File.Exists(hookPath)
            ? File.GetLastWriteTimeUtc(hookPath) : (DateTime?)null;
        // The hook file counts as freshly written when it did not exist before
        // or its mtime moved forward with this install.
        var freshlyWritten = !existedBefore
                             || (mtimeAfter is { } a
                                 && mtimeBefore is { } b
                                 && a > b);
        // True when the game process started before the hook file's new mtime, meaning the running
        // game could not have loaded this file.
        var gameStartedBeforeHook = gameStart is { } gs
                                   && mtimeAfter is { } ma
                                   && gs < ma;

        _log($"[mac-integrations] [renpy-hook-debug] hookPath={hookPath} existedBefore={existedBefore} " +
            $"freshlyWritten={freshlyWritten} " +
            $"gamePid={(gamePid?.ToString() ?? "(not running)")} " +
            $"gameStart={(gameStart?.ToString("O") ?? "(unknown)")} port={coord.Port}");

        // Restart-required when the game is running AND either the file was
        // freshly written or the game started before the hook file's mtime.
        if (gamePid.HasValue && (freshlyWritten || gameStartedBeforeHook))
        {
            coord.MarkRestartRequired(freshlyWritten
                ? "file_freshly_written"
                : "game_started_before_hook_install");
            // Both branches bump the freshness grace, so the startup window applies whether or not
            // a restart is requested.
            coord.BumpFreshnessForStartupGrace();
            SetStatus(HookRunState.RestartRequired,
                "ติดตั้ง Hook Text แล้ว กรุณาปิด-เปิดเกมใหม่หนึ่งครั้ง");
        }
        else
        {
            // Covers BOTH "first install while game is closed" and "re-install
            // while the game is currently running" (where the heartbeat path
            // is what flips to Connected — see StartWatch).
            coord.BumpFreshnessForStartupGrace();
            SetStatus(HookRunState.WaitingForGame,
                gamePid is null
                    ? "ติดตั้ง Hook Text แล้ว — เปิดเกมเพื่อเริ่มแปล"
                    : "พบเกม Ren'Py — ใช้ Hook Text ก่อน OCR");
        }

        // Start a hook_text-billed session unless the caller owns billing.
        if (startBilling)
            StartBilling(game, balance);

        StartWatch(coord);
        return true;
    }

    /// <summary>
    /// Start a <see cref="HookTextBillingSession"/> for the hook_text tier.
    /// </summary>
    private void StartBilling(MacGameInfo game, double? balance)
    {
        _billing.Start(
            reason: "session_start",
            gamePath: game.BundlePath ?? game.Path,
            gameProcessId: FindGameProcess(game),
            // The balance the first billable line leaves (>= 0), for the session log.
            remainingCreditsForLog: balance is >= 0 ? balance.Value - 1d : null);
        // Cross-log line so the backend billing mode and the settings-driven
        // TranslationMode are unmistakable in a single log scan.
        _log($"[mac-integrations] [billing-hook] session_billing_identity backendMode={BillingModeLabel} " +
             $"userTranslationMode={_host.Settings.TranslationMode} (unchanged)");
    }

    /// <summary>
    /// Background poller: flips the UI from WaitingForGame → Connected
    /// once the game pings back, and checks for a missing hook load early.
    /// </summary>
    private void StartWatch(RenPyHookCoordinator coord)
    {
        // Any earlier poller is cancelled first. The loop also exits once _coord is no longer this
        // coordinator, so a stale poller never sets status for a replaced hook.
        _watchCts?.Cancel();
        var cts = _watchCts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            var announced = false;
            // 900 polls × 2 s gives roughly 30 minutes of watching, after which the status is no
            // longer updated by this loop.
            for (var i = 0; i < 900 && !cts.IsCancellationRequested && _coord == coord; i++)
            {
                // Cancellation during the delay throws; the catch turns that into a clean loop
                // exit.
                try { await Task.Delay(2000, cts.Token).ConfigureAwait(false); }
                catch { break; }
                // announced makes the Connected transition happen once per watch, even though the
                // heartbeat flag stays true on later polls.
                if (coord.IsHeartbeatReceived && !announced)
                {
                    announced = true;
                    // Clear the install-banner RestartRequired signal the
                    // moment the game confirms it loaded the fresh hook.
                    coord.ClearRestartRequired("heartbeat_received");
                    SetStatus(HookRunState.Connected,
                        "Hook Text พร้อมแล้ว — รอข้อความใหม่จากเกม");
                }
                else if (!coord.IsHeartbeatReceived && i is 4 or 15)
                {
                    // The return value is ignored; the call is made for its side effect of
                    // updating LastBlockReason, which is read next.
                    coord.ShouldBlockOcrFallback();
                    // Transport retrying → the game loaded the hook; the issue is
                    // the Desktop connection, NOT a game restart.
                    if (string.Equals(coord.LastBlockReason,
                            "renpy_hook_transport_retrying", StringComparison.Ordinal))
                    {
                        // The current State is passed back unchanged so only the text changes; a
                        // transport retry is not treated as a restart request.
                        SetStatus(State, "Hook Text โหลดแล้ว แต่ยังเชื่อมต่อ Desktop ไม่ได้ — กำลังลองเชื่อมต่อใหม่");
                    }
                    else
                    {
                        var snapshot = Game;   // capture once — Game may transition
                        if (snapshot is not null)
                        {
                            var gamePidNow = FindGameProcess(snapshot);
                            var runtimeLog = Path.Combine(
                                snapshot.RenPyGameFolder!, "tgt_text_hook_runtime.log");
                            var runtimeLogAbsent = !File.Exists(runtimeLog);
                            // A running game with no runtime log means the hook never loaded. If
                            // the game isn't running, nothing is reported because the next launch
                            // will load it.
                            if (gamePidNow.HasValue && runtimeLogAbsent)
                                SetStatus(HookRunState.RestartRequired,
                                    "เกมยังไม่ได้โหลด Hook Text — กรุณาปิด-เปิดเกมใหม่");
                        }
                    }
                }
            }
        });
    }

    public void Stop(string reason)
    {
        _watchCts?.Cancel();
        _watchCts = null;
        // Interlocked.Exchange makes sure only one caller gets the coordinator when Stop runs
        // concurrently, for example from Dispose and a new StartAsync, so it is disposed once.
        var coord = Interlocked.Exchange(ref _coord, null);
        if (coord is not null)
        {
            try { coord.OnTextReady -= OnTextReady; } catch { }
            try { coord.Dispose(); } catch { }
            _log("[mac-integrations] [renpy-hook] coordinator_disposed reason=" + reason);
        }
        // Billing is always ended, even with no coordinator. This closes a session the caller may
        // have started while the hook was down.
        try { _billing.End(reason); } catch { }
        // Clearing the dedupe hash lets the same first line be translated again after a restart.
        _lastHash = null;
        _previousLine = string.Empty;
        _dialogueHintShown = false;

        // Reset the first-success latch and mascot only when there was a
        // coordinator to dispose or the latch had been set.
        if (coord is not null
            || _hasShownFirstHookSuccessMascot)
        {
            _hasShownFirstHookSuccessMascot = false;
            _gameWindowRect = null;
            _log("[mac-integrations] [mascot-state] first_success_reset reason=coordinator_dispose");
            try
            {
                MascotProvider()?.SetMode(MacMascotMode.Onboarding, "coordinator_disposed");
            }
            catch (Exception ex)
            {
                _log($"[mac-integrations] [mascot] set_mode failed {ex.Message}");
            }
        }

        // The idle timer is a DispatcherTimer and the overlay is a UI window, so both are touched
        // only on the UI thread. Stop itself can run from a worker.
        Dispatcher.UIThread.Post(() =>
        {
            _idleTimer.Stop();
            _overlay?.HideImmediate();
        });
        // Idle is announced only when a coordinator actually stopped, so a Stop with nothing
        // running does not overwrite a Failed status.
        if (coord is not null) SetStatus(HookRunState.Idle, "หยุด Hook Text แล้ว");
    }

    /// <summary>
    /// Remove the hook from the game folder and delete its session record.
    /// </summary>
    public RenPyHookInstaller.InstallResult Uninstall(MacGameInfo game)
    {
        // The running hook is stopped only when it belongs to the game being uninstalled; another
        // game's hook keeps running.
        if (Game is not null && string.Equals(
            Game.RenPyGameFolder, game.RenPyGameFolder, StringComparison.Ordinal))
            Stop("uninstall");
        var result = RenPyHookInstaller.Uninstall(game.RenPyGameFolder!);
        RenPyHookSessionStore.Delete(game.RenPyGameFolder!);
        _log($"[mac-integrations] [renpy-hook] uninstall ok={result.Ok} reason={result.Reason}");
        return result;
    }

    /// <summary>
    /// User-driven restart: SIGTERM the game (it quits normally, autosave
    /// intact; it may show its own quit-confirm dialog which the USER
    /// answers, we never click it), then relaunch. When the game ignores
    /// the request past <paramref name="quitTimeout"/>, the user is asked
    /// to close it themselves instead.
    /// </summary>
    public async Task<bool> RestartGameAsync(TimeSpan? quitTimeout = null)
    {
        var game = Game;
        // Relaunch goes through the app bundle, so games known only by a content folder cannot be
        // restarted here.
        if (game?.BundlePath is null) return false;
        var pid = FindGameProcess(game);
        if (pid is { } p)
        {
            var ok = SendTerminate(p);
            _log($"[mac-integrations] [renpy-hook] restart_game quit_requested pid={p} sigterm={ok}");
            SetStatus(HookRunState.WaitingForGame,
                "กำลังปิดเกม — ถ้าเกมถามยืนยันการออก ให้กดยืนยันในเกม");
            var deadline = DateTime.UtcNow + (quitTimeout ?? TimeSpan.FromSeconds(30));
            // Polled every 250 ms until the process exits or the deadline passes (30 s by
            // default).
            while (DateTime.UtcNow < deadline && IsAlive(p))
                await Task.Delay(250).ConfigureAwait(false);
            // A game that ignores the request is never killed; the user is asked to close it
            // instead, and no relaunch happens.
            if (IsAlive(p))
            {
                _log($"[mac-integrations] [renpy-hook] restart_game quit_timeout pid={p} (not forced)");
                SetStatus(HookRunState.RestartRequired,
                    "เกมยังไม่ปิด — กรุณาปิดเกมเอง แล้วเปิดเกมใหม่อีกครั้ง");
                return false;
            }
        }
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
                { FileName = "/usr/bin/open" };
            psi.ArgumentList.Add(game.BundlePath);
            // The launched `open` process is disposed immediately; only the launch matters, not
            // its exit.
            System.Diagnostics.Process.Start(psi)?.Dispose();
            _log($"[mac-integrations] [renpy-hook] restart_game bundle={game.BundlePath} " +
                $"quitPid={(pid?.ToString() ?? "(none)")}");
            SetStatus(HookRunState.WaitingForGame,
                "กำลังเปิดเกมใหม่ — รอ Hook Text เชื่อมต่อ...");
            return true;
        }
        catch (Exception ex)
        {
            _log($"[mac-integrations] [renpy-hook] restart_game failed {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// One Ren'Py text arrived: dedupe, translate on a worker, then draw the
    /// Live Speech overlay with the hook overlay's chrome/position/auto-hide
    /// settings.
    /// </summary>
    private void OnTextReady(object? sender, HookText e)
    {
        // Null or whitespace text is dropped before counting, so LinesReceived counts only lines
        // with content.
        if (e is null || string.IsNullOrWhiteSpace(e.Text)) return;
        LinesReceived++;
        _log($"[mac-integrations] [renpy-hook] line_received kind={e.Kind} " +
             $"speaker={e.Speaker ?? "(none)"} textLen={e.Text.Length}");

        // This banner is shown once per hook session; Stop clears the flag.
        if (!_dialogueHintShown)
        {
            _dialogueHintShown = true;
            // Scope note: the hook captures Ren'Py dialogue; menus and other
            // text may need the OCR fallback. Stated once.
            SetStatus(HookRunState.Connected,
                "Hook Text Ren'Py ใช้สไตล์ Overlay เดียวกับแปลเสียงสด — รองรับบทพูดก่อน ข้อความเมนูอาจต้องใช้ OCR");
        }

        var hash = e.TextHash;
        // When the hook sends no hash, a lowercase hex SHA-1 of the UTF-8 text is used, so the
        // comparison below works the same either way.
        if (string.IsNullOrEmpty(hash))
            hash = Convert.ToHexString(System.Security.Cryptography.SHA1
                .HashData(System.Text.Encoding.UTF8.GetBytes(e.Text)))
                .ToLowerInvariant();
        // Only the immediately previous translated line is compared. A line repeated after a
        // different one is translated and billed again.
        if (string.Equals(hash, _lastHash, StringComparison.Ordinal))
        {
            _log($"[mac-integrations] [renpy-hook] duplicate_text_skipped " +
                $"kind={e.Kind} textLen={e.Text.Length}");
            Skip("duplicate", e.Text.Length);
            return;
        }
        if (!_translator.IsConfigured)
        {
            _log("[mac-integrations] [renpy-hook] translate_skipped reason=cloud_not_configured " +
                 $"kind={e.Kind}");
            Skip("cloud_not_configured", e.Text.Length);
            return;
        }
        // The compact "translating" mascot appears only after the first success. Before that, the
        // large first-success frame in ShowOverlay is the first mascot shown.
        if (_hasShownFirstHookSuccessMascot)
        {
            try
            {
                MascotProvider()?.ShowCompactForDialogue(
                    "hook_translation", "กำลังแปล...", _gameWindowRect);
            }
            catch (Exception ex)
            {
                _log($"[mac-integrations] [mascot] compact failed {ex.Message}");
            }
        }
        // Translation runs on the thread pool without being awaited. Two quick lines can translate
        // concurrently and finish out of order, and _lastHash is set only after success.
        _ = Task.Run(() => TranslateAndRenderAsync(e, hash));
    }

    private async Task TranslateAndRenderAsync(HookText e, string hash)
    {
        try
        {
            var styleId = _host.Settings.StyleId ?? "general";
            _log($"[mac-integrations] [translate-request] mode=game_hook_text " +
                 $"textSource=renpy_hook billingMode=hook_text " +
                 $"backendMode={BillingModeLabel} " +
                 $"userTranslationMode={_host.Settings.TranslationMode} " +
                 $"usageType=hook_text contextHint=renpy_text_hook " +
                 $"sourceChars={e.Text.Length} kind={e.Kind} " +
                 $"speaker={e.Speaker ?? "(none)"} styleId={styleId}");
            CloudTranslationResult? result = await CallAsync(
                e.Text, "renpy_hook_" + Environment.TickCount, styleId).ConfigureAwait(false);
            // One retry on an empty reply (transient server hiccup), then a
            // recorded skip.
            if (IsEmpty(result))
            {
                _log($"[mac-integrations] [renpy-hook] translate_retry reason=no_result " +
                     $"provider={result?.Provider ?? "(none)"} " +
                     $"skipReason={result?.SkipReason ?? "(none)"}");
                SetStatus(State,
                    "Hook Text รับข้อความแล้ว แต่ระบบแปลไม่ได้คืนผลลัพธ์ — กำลังลองใหม่");
                await Task.Delay(500).ConfigureAwait(false);
                var retry = await CallAsync(
                    e.Text, "renpy_hook_retry_" + Environment.TickCount, styleId).ConfigureAwait(false);
                if (IsEmpty(retry))
                {
                    // The skip reason is "provider_skip" when either attempt reported a
                    // SkipReason, otherwise "translation_failed". Nothing is charged and the
                    // current overlay is left alone.
                    Skip(!string.IsNullOrEmpty(retry?.SkipReason ?? result?.SkipReason)
                            ? "provider_skip" : "translation_failed", e.Text.Length);
                    var reason = retry?.SkipReason ?? result?.SkipReason
                                 ?? retry?.Provider ?? result?.Provider ?? "ไม่ทราบสาเหตุ";
                    SetStatus(State, "แปล Hook Text ไม่สำเร็จ — " + reason +
                        " (overlay เดิมยังคงอยู่)");
                    return;
                }
                // The retry is non-null here because IsEmpty returns true for null.
                result = retry!;
            }
            var thai = result!.TranslatedText;
            var cache = result.Cache ?? string.Empty;
            // Any cache value containing "hit" (case-insensitive), or exactly "local", counts as a
            // cache hit. The "local_hit" check is already covered by the "hit" test.
            var isCache = cache.Contains("hit", StringComparison.OrdinalIgnoreCase)
                          || cache.Equals("local", StringComparison.OrdinalIgnoreCase)
                          || cache.Equals("local_hit", StringComparison.OrdinalIgnoreCase);

            // Uniform charge/skip policy across every hook: a cache HIT or a
            // provider skip costs NO credits; only a real cache-miss
            // translation is billed, and only once the translation has
            // succeeded (never on failure).
            if (string.Equals(result.Provider, "skip", StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrEmpty(result.SkipReason))
                Skip("provider_skip", e.Text.Length);
            else if (isCache)
                Skip("cache_hit", e.Text.Length);
            else Charge(e.Text.Length);

            // The hash is recorded only after success, so a failed line can be retried when the
            // game sends it again.
            _lastHash = hash;
            LinesTranslated++;
            LastSource = e.Text;
            LastThai = thai;
            _log($"[mac-integrations] [renpy-hook] translate_done provider={result.Provider} cache={cache} " +
                 $"translatedLen={thai.Length}");
            LineTranslated?.Invoke(e.Text, thai);
            // Best-effort window-frame lookup for mascot positioning.
            // Doesn't gate the mascot — it falls back to its default
            // screen anchor when no window is found.
            await RefreshGameWindowRectAsync().ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
                ShowOverlay(thai, e.Kind, e.Speaker));
        }
        catch (Exception ex)
        {
            _log($"[mac-integrations] [renpy-hook] translate_failed " +
                 $"{ex.GetType().Name}: {ex.Message}");
            // Exceptions, including the 30 s timeout, are counted as skips and never charged.
            Skip("translation_failed", e.Text.Length);
        }
    }

    private async Task<CloudTranslationResult?> CallAsync(
        string text, string clientId, string styleId)
    {
        // 30s timeout per line.
        using CancellationTokenSource cts = new(TimeSpan.FromSeconds(30));
        // The cts timeout cancels the request after 30 s; the chunk timeout is a separate limit
        // passed to the translator.
        IReadOnlyList<CloudTranslationResult> results =
            await _translator.TranslateBatchAsync(new[]
            {
                new CloudTranslationItem(clientId, text, text, "en",
                    TextSourceType: "renpy_hook", ContextHint: "renpy_text_hook"),
            }, styleId, CloudTranslator.DebugCaptureChunkTimeout, cts.Token).ConfigureAwait(false);
        // An empty result list maps to null, which IsEmpty treats as a failed attempt.
        return results.Count > 0 ? results[0] : null;
    }

    /// <summary>
    /// A reply is treated as empty when it is a lone "-", comes from a provider marked skip, error,
    /// missing, timeout or untranslated, or equals the source text after trimming. Any of these
    /// triggers the retry and never a charge.
    /// </summary>
    private static bool IsEmpty(CloudTranslationResult? r) =>
        r is null || string.IsNullOrEmpty(r.TranslatedText)
        || r.TranslatedText == "-"
        || r.Provider is "skip" or "error" or "missing" or "timeout" or "untranslated"
        || string.Equals(r.TranslatedText.Trim(), r.SourceText.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// Charge a billable hook_text event to the active session (or log it
    /// when no session is active), then raise <see cref="CreditsSpent"/>.
    /// </summary>
    private void Charge(int chars)
    {
        // With no active session the charge is only logged, but CreditsSpent still fires so the
        // credit display refreshes.
        if (_billing.IsActive)
            _billing.RegisterCharge(chars);
        else
            _log($"[mac-integrations] [billing] usageType=hook_text " +
                 $"source=renpy_hook sourceChars={chars} billable=True");
        CreditsSpent?.Invoke();
    }

    /// <summary>
    /// Count the skip in the session summary; skipped lines never bill.
    /// </summary>
    private void Skip(string reason, int chars)
    {
        if (_billing.IsActive)
            _billing.RegisterSkip(reason, chars);
        else
            _log($"[mac-integrations] [billing] skip usageType=hook_text " +
                 $"source=renpy_hook sourceChars={chars} reason={reason}");
    }

    // ---------------------------------------------------------- overlay
    //
    // The SHARED Avalonia surface styled for speech — Thonburi,
    // 30px main text, 23px dim history, chrome controls (X / 📍 / Auto /
    // grip), x/y-only drag persistence.

    private void ShowOverlay(string thai, string kind, string? speaker)
    {
        var s = _host.Settings;
        // Keep the line visible at least a few seconds, scaling with length.
        var holdMs = Math.Max(2200, Math.Min(5000, 2200 + thai.Length * 18));
        if (!s.HookOverlayVisibleEnabled)
        {
            // Visibility OFF still records the translation and feeds the
            // status surface, but the overlay window stays hidden.
            _log("[mac-integrations] [renpy-hook-overlay] " +
                 "skipped reason=overlay_visibility_disabled");
            MaybeShowFirstHookSuccessFrameOrCompact(
                "แปล Hook Text สำเร็จ (overlay ปิดอยู่)", holdMs, "แปลแล้ว");
            StatusChanged?.Invoke("[Ren'Py] " + thai);
            return;
        }
        MaybeShowFirstHookSuccessFrameOrCompact(
            "แปล Hook Text สำเร็จ", holdMs, "แปลแล้ว");
        // One window is kept for the service's lifetime. Its own auto-hide is off because hiding
        // is driven by _idleTimer here.
        _overlay ??= new SpeechSubtitleWindow(msg => _log(msg)) { KeepAlive = true, AutoHide = false };
        // Handlers are attached only once (guarded by _overlayWired), so reusing the window never
        // stacks duplicate handlers.
        WireOverlay(_overlay);
        var (clampedX, clampedY) = ClampSavedPosition(
            s.HookOverlayPositionX, s.HookOverlayPositionY);
        var state = new SpeechSubtitleOverlayState(
            _previousLine, thai, IsVisible: true,
            FontFamily: "Thonburi", CurrentFontSize: 30, PreviousFontSize: 23, PendingAppendLine: "",
            ShowChrome: true, IsPinned: s.HookOverlayPinned,
            AutoHideEnabled: s.HookOverlayAutoHideEnabled,
            PanelLeft: clampedX, PanelTop: clampedY);
        _overlay.ApplyState(state);
        // The shown line becomes the dimmed history line for the next call; Stop clears it.
        _previousLine = thai;
        // A pinned overlay, or one with auto-hide off, stops the idle timer so the line stays up.
        if (s.HookOverlayPinned || !s.HookOverlayAutoHideEnabled)
            _idleTimer.Stop();
        else
            RestartIdle();
        _log($"[mac-integrations] [renpy-hook-overlay] show style=live_speech " +
             $"kind={kind} translatedLen={thai.Length} " +
             $"speaker={speaker ?? "(none)"} pinned={s.HookOverlayPinned} " +
             $"autoHide={s.HookOverlayAutoHideEnabled} " +
             $"x={(clampedX is { } cx ? ((int)cx).ToString() : "(default)")} " +
             $"y={(clampedY is { } cy ? ((int)cy).ToString() : "(default)")}");
    }

    private void RestartIdle()
    {
        _idleTimer.Stop();
        _idleTimer.Interval = TimeSpan.FromMilliseconds(
            Math.Clamp(_host.Settings.HookOverlayAutoHideMs, 1500, 120000));
        _idleTimer.Start();
    }

    private void WireOverlay(SpeechSubtitleWindow overlay)
    {
        if (_overlayWired) return;
        _overlayWired = true;
        overlay.PinToggled += (_, pinned) =>
        {
            // Each chrome toggle is saved at once and re-applied to the visible overlay so the
            // timer matches the new setting.
            _host.Settings.HookOverlayPinned = pinned;
            _host.SaveSettings();
            _log($"[mac-integrations] [overlay-chrome] pin={pinned} source=renpy_hook");
            Reapply();
        };
        overlay.AutoHideToggled += (_, enabled) =>
        {
            _host.Settings.HookOverlayAutoHideEnabled = enabled;
            _host.SaveSettings();
            _log($"[mac-integrations] [overlay-settings] autoHide={enabled} source=renpy_hook");
            Reapply();
        };
        overlay.CloseClicked += (_, _) =>
        {
            // X hides the overlay only — the hook channel keeps running.
            _log($"[mac-integrations] [overlay-chrome] close source=renpy_hook (engine keeps running)");
            _idleTimer.Stop();
            overlay.HideImmediate();
        };
        overlay.PanelDragCommitted += (_, point) =>
        {
            // x and y ONLY (width/height are not saved for Live Speech).
            _host.Settings.HookOverlayPositionX = point.X;
            _host.Settings.HookOverlayPositionY = point.Y;
            _host.SaveSettings();
            _log($"[mac-integrations] [overlay-position] saved " +
                 $"x={(int)point.X} y={(int)point.Y} source=renpy_hook");
        };
    }

    private void Reapply()
    {
        var overlay = _overlay;
        // A hidden overlay is not re-shown by a settings change; the new values take effect on the
        // next line.
        if (overlay is null || !overlay.IsSubtitleVisible) return;
        var s = _host.Settings;
        var (x, y) = ClampSavedPosition(s.HookOverlayPositionX, s.HookOverlayPositionY);
        var state = new SpeechSubtitleOverlayState(
            overlay.PreviousText, overlay.CurrentText, IsVisible: true,
            FontFamily: "Thonburi", CurrentFontSize: 30, PreviousFontSize: 23, PendingAppendLine: "",
            ShowChrome: true, IsPinned: s.HookOverlayPinned,
            AutoHideEnabled: s.HookOverlayAutoHideEnabled,
            PanelLeft: x, PanelTop: y);
        overlay.ApplyState(state);
        if (s.HookOverlayPinned || !s.HookOverlayAutoHideEnabled) _idleTimer.Stop();
        else RestartIdle();
    }

    // ---------------------------------------------------------- mascot

    /// <summary>
    /// First-success gate + auto-flip. In the compact mode the large
    /// ShowBriefly fires at most once per <see cref="MacRenPyHookService"/>
    /// instance (reset on <see cref="Stop"/>); every later successful line
    /// only updates the compact mascot.
    /// </summary>
    internal void MaybeShowFirstHookSuccessFrameOrCompact(
        string largeMessage, int largeHoldMs, string compactStatus)
    {
        var mascot = MascotProvider();
        if (mascot is null) return;
        var settings = _host.Settings;
        var kind = settings.GameplayMascotMode;
        var gameWindow = _gameWindowRect;
        try
        {
            if (kind == GameplayMascotMode.Hidden)
            {
                _log("[mac-integrations] [mascot] hidden_by_settings " +
                     "gameplayMode=Hidden source=renpy_hook");
                return;
            }
            if (kind == GameplayMascotMode.Full)
            {
                // Frame mode: large mascot on every successful line.
                mascot.ShowBriefly(largeMessage, largeHoldMs, null, gameWindow, HookMascotOwner);
                return;
            }

            // CompactCharacter (default): large ONCE on first success, compact after.
            var alwaysVisible = settings.GameplayMascotAlwaysVisible;
            // The compact idle hide is limited to 1 to 10 seconds.
            var idleHideMs = Math.Clamp(settings.CompactMascotIdleHideMs, 1000, 10000);
            // This latch gives one large frame per session; Stop resets it so the next hook
            // session shows the large frame again.
            if (!_hasShownFirstHookSuccessMascot)
            {
                _hasShownFirstHookSuccessMascot = true;
                _log("[mac-integrations] [mascot] first_success_frame shown=True source=renpy_hook");
                mascot.ShowBriefly(largeMessage, largeHoldMs, null, gameWindow, HookMascotOwner);
                // After the brief large-frame window, switch to compact mode.
                _ = Task.Delay(Math.Max(largeHoldMs - 200, 1500)).ContinueWith(_ =>
                {
                    // If Stop reset the latch during the delay, the switch is skipped so a
                    // disposed session doesn't flip the mascot back to compact.
                    if (!_hasShownFirstHookSuccessMascot) return;
                    _log("[mac-integrations] [mascot] switch_to_compact_after_first_success " +
                         $"source=renpy_hook transition={(alwaysVisible ? "compact_persistent" : "compact_transient")}");
                    mascot.SetMode(MacMascotMode.InGameCompact, "first_hook_success");
                    if (!alwaysVisible)
                        mascot.ScheduleCompactCharacterHide(idleHideMs, "idle_after_success");
                }, TaskScheduler.Default);
                return;
            }

            // Subsequent lines: compact only.
            _log("[mac-integrations] [mascot] suppress_large_frame " +
                 "reason=after_first_success source=renpy_hook");
            // Refresh status line so the on-screen balloon/label updates while
            // the character stays visible.
            mascot.UpdateStatus(compactStatus, null);
            if (alwaysVisible)
            {
                // Always-visible mode: refresh the compact status after a
                // brief moment while the compact character is shown.
                _ = Task.Delay(1000).ContinueWith(_ =>
                {
                    if (mascot.IsCompactShown) mascot.UpdateStatus("กำลังทำงาน...", null);
                }, TaskScheduler.Default);
                // No idle hide here — the compact character stays on.
            }
            else
            {
                mascot.ScheduleCompactCharacterHide(idleHideMs, "idle_after_success");
            }
        }
        catch (Exception ex)
        {
            _log($"[mac-integrations] [mascot] hook success mascot failed " +
                 $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Best-effort refresh of the cached game window frame. Debounced
    /// (5 s) so per-line translations don't spin window traversals.
    /// Leaves the prior cached value (or null) when the window is not found.
    /// </summary>
    private async Task RefreshGameWindowRectAsync()
    {
        try
        {
            var game = Game;
            if (game is null) return;
            var nowMs = Environment.TickCount64;
            // Lookups run at most once per 5 s. The timestamp is set before the lookup, so a
            // failed or unmatched lookup still waits the full interval.
            if (nowMs - _gameWindowRectAtMs < 5000) return;
            _gameWindowRectAtMs = nowMs;
            var pid = FindGameProcess(game);
            if (pid is not { } p) return;
            var windows = await MacHelper.Shared.GetWindowsAsync(includeOffSpace: true).ConfigureAwait(false);
            // Layer 0 + reasonable size.
            var hit = windows.FirstOrDefault(w =>
                       w.Pid == p && w.Layer == 0
                       && w.Bounds.Width > 100 && w.Bounds.Height > 100);
            if (hit is not null)
                _gameWindowRect = new Rect(hit.Bounds.X, hit.Bounds.Y,
                    hit.Bounds.Width, hit.Bounds.Height);
        }
        catch (Exception ex)
        {
            _log($"[mac-integrations] [mascot] game window lookup failed {ex.Message}");
        }
    }

    // ---------------------------------------------------------- helpers

    /// <summary>
    /// Clamp a saved overlay origin to the union of attached screens
    /// (reject far-offscreen saves). Returns null pair when either
    /// coordinate is missing.
    /// </summary>
    private static (double? X, double? Y) ClampSavedPosition(double? x, double? y)
    {
        // A saved position is used only when both coordinates exist; otherwise the overlay falls
        // back to its default placement.
        if (x is null || y is null) return (null, null);
        try
        {
            var filmY = MacScreens.VirtualFrame().TopLeft;
            // The check tests a point 40 px right and 20 px down from the saved origin, offset
            // from the virtual frame's top-left. The position is kept only if that point lies on
            // some attached screen.
            var candidate = new Avalonia.Point(filmY.X + x.Value + 40,
                filmY.Y + y.Value + 20);
            var onScreen = MacScreens.All().Any(s => s.Frame.Contains(candidate));
            return onScreen ? (x, y) : (null, null);
        }
        catch { return (null, null); }
    }

    public bool HideOverlayForUser()
    {
        var overlay = _overlay;
        if (overlay is null) return false;

        try
        {
            _log("[mac-integrations] [overlay-control] hotkey_close_overlay source=renpy_hook");
            _log("[mac-integrations] [overlay] hidden reason=user_closed source=renpy_hook");
            overlay.HideImmediate();
        }
        catch (Exception ex)
        {
            _log("[mac-integrations] [overlay] hotkey_close_failed " +
                $"{ex.GetType().Name}: {ex.Message}");
        }

        // The idle timer is stopped even when hiding threw, so it won't fire later on the closed
        // overlay.
        _idleTimer.Stop();
        return true;
    }

    /// <summary>Diagnostics helper: render one Thai line now (test button).</summary>
    internal void ShowTestLine(string thai)
    {
        Dispatcher.UIThread.Post(() => ShowOverlay(thai, "say", null));
    }

    /// <summary>Active overlay control, for the host's chrome visibility sync.</summary>
    internal SpeechSubtitleWindow? Overlay => _overlay;

    /// <summary>Pid of the game process the hook should report from.</summary>
    public static int? FindGameProcess(MacGameInfo game)
    {
        var contents = game.BundlePath is not null
            ? Path.Combine(game.BundlePath, "Contents")
            : game.ContentFolder;
        // The first process found under the bundle's Contents folder (or the content folder) is
        // used; with no path, there is no pid.
        return string.IsNullOrEmpty(contents) ? null : MacProcesses.FindUnder(contents);
    }

    private static bool SendTerminate(int pid) => MacProcesses.Terminate(pid);

    private static bool IsAlive(int pid) => MacProcesses.IsAlive(pid);

    private static DateTime? ProcessStartUtc(int pid)
    {
        try { return System.Diagnostics.Process.GetProcessById(pid).StartTime.ToUniversalTime(); }
        catch { return null; }
    }

    private static bool CanWrite(string folder)
    {
        try
        {
            // A uniquely named probe file is written and deleted to test write access; any failure
            // counts as not writable.
            var probe = Path.Combine(folder, $".tgt-write-probe-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "x");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    public void Dispose() => Stop("dispose");
}
