using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// macOS port of the Windows <c>BrowserExtensionBridgeService</c>: owns the loopback
/// <see cref="BrowserBridgeServer"/>, generates + persists the browser-extension pairing
/// token (via <see cref="MacPairingTokenProtector"/> instead of DPAPI), exposes the
/// extension connection state the macOS Extension chip renders, and relays OCR / page-
/// language requests from the connected extension to the macOS translation + cloud OCR
/// services. No WebSocket/host browser bridging on macOS.
/// </summary>
public sealed class MacBrowserBridgeService : IBrowserBridge, IDisposable
{
    private static readonly object SharedGate = new();
    private static MacBrowserBridgeService? _shared;
    // Every live bridge's server, so a reply that comes back outside the extension's /result post
    // reaches the server that queued its command.
    private static readonly ConcurrentDictionary<BrowserBridgeServer, byte> LiveServers = new();

    // When the pinned browser already has the extension connected, start
    // region/manga goes straight through the extension and skips the capture popup.
    // One decision per (browser kind, session) so concurrent Starts cannot stack
    // two modal prompts; repeat Starts reuse the answer without re-asking.
    private readonly Dictionary<BrowserKind, BrowserExtensionPromptPreference> _sessionPromptPrefs = new();

    private readonly MacAppHost _host;
    private readonly Action<string> _log;
    private readonly System.Threading.Timer _decayTimer;
    private Task? _startTask;
    private bool _disposed;
    private ExtensionUiState? _lastUi;
    private bool _loggedInitialChecking;
    private volatile EvidenceSnapshot? _evidenceCache;
    private int _evidenceRefreshing;
    internal int EvidenceBackgroundReads;

    static MacBrowserBridgeService()
    {
        // Registered once per process in the static constructor, so every instance shares one
        // observer and the static command maps it fills.
        HttpListener.RequestObserver += ObserveResultBody;
    }

    /// <summary>
    /// The single app-wide bridge: the server, DOM translator, relay handlers and a
    /// single <see cref="StateChanged"/> per process. The browser Start path and the
    /// settings/popup connection panel use the SAME instance, so the connection the
    /// panel establishes is the exact instance every later Start sees — one instance
    /// per window instead let a connection minted in the panel be invisible to the
    /// Start path (split-brain). <see cref="GetOrCreate"/>.
    /// </summary>
    public static MacBrowserBridgeService GetOrCreate(MacAppHost host)
    {
        lock (SharedGate)
        {
            // The first caller's data directory wins; later callers get the existing instance
            // regardless of the host they pass.
            return _shared ??= new MacBrowserBridgeService(host, host.DataDirectory);
        }
    }

    /// <summary>Test seam: a non-shared instance bound to an isolated data directory.</summary>
    internal static MacBrowserBridgeService CreateIsolated(MacAppHost host, string dataDirectory)
    {
        return new MacBrowserBridgeService(host, dataDirectory);
    }

    /// <summary>The live shared instance, or null if the bridge was never started this session.</summary>
    public static MacBrowserBridgeService? Current
    {
        get { lock (SharedGate) { return _shared; } }
    }

    public BrowserBridgeServer Server { get; }
    public BrowserExtensionConnectionStateService State { get; }
    public BrowserExtensionReconnectService Reconnect { get; }
    public MacBrowserDomTranslator Dom { get; }
    public MacBrowserRelayHandlers Relays { get; }
    public BrowserBridgePairingStore? PairingStore { get; }
    public MacPairingTokenProtector Protector { get; }

    /// <summary>Shell for status/progress feedback from the browser flows (optional).</summary>
    public Mac.Shell.IShell? Shell { get; set; }

    /// <summary>Last start failure (e.g. port conflict), or null when listening fine.</summary>
    public string? StartError { get; private set; }

    public event Action? StateChanged;

    private MacBrowserBridgeService(MacAppHost host, string dataDirectory)
    {
        _host = host;
        // Messages already tagged with a "[mac-" prefix are left as is, so explicit tags are not
        // double-prefixed.
        _log = msg => host.Logger.Info(msg.StartsWith("[mac-", StringComparison.Ordinal) ? msg : "[mac-bridge] " + msg);

        var pairingDir = dataDirectory;
        Protector = new MacPairingTokenProtector(pairingDir, _log);
        try
        {
            PairingStore = new BrowserBridgePairingStore(
                Path.Combine(pairingDir, "browser_bridge_pairing.json"),
                Protector);
            _log($"BrowserBridgePairing: store ready path={PairingStore.FilePath}");
        }
        catch (Exception ex)
        {
            // Without a store the server is built without persistence, so the pairing token lives
            // only for this process.
            _log($"BrowserBridgePairing: store init failed {ex.GetType().Name}: {ex.Message} — ephemeral token");
        }

        // Auto-pair must cover a fresh install: the installed store-signed
        // CyvoVik Browser Bridge carries the production key AND this store
        // seeds under development mode (its updates already come from the
        // download center while that's true), so allow the pinned-id fallback
        // here — otherwise the installed extension can never auto-pair when no
        // unpacked dev extension happens to match this BridgeId.
        var autoPair = BrowserBridgeAutoPairOptions.ProductionWithDevFallback();

        Server = PairingStore != null
            ? new BrowserBridgeServer(PairingStore, _log, autoPair)
            : new BrowserBridgeServer(_log, autoPair);
        // Ten seconds without traffic makes the state stale; the decay timer below checks this
        // once a second.
        State = new BrowserExtensionConnectionStateService(_log) { StaleAfter = TimeSpan.FromSeconds(10), ShowDebugLogs = false };
        Server.ConnectionStateService = State;
        Server.ShowDebugStateLogs = false;
        LiveServers[Server] = 0;

        Reconnect = new BrowserExtensionReconnectService(
            State,
            ct => { State.DecayIfStale(); return Task.CompletedTask; },
            _log,
            showDebugLogs: false,
            interval: TimeSpan.FromMilliseconds(2000));

        Relays = new MacBrowserRelayHandlers(host, _log);
        // Browser batches snapshot the page target language at schedule
        // time, not at native-language mutation time.
        Dom = new MacBrowserDomTranslator(host, Server, _log)
        {
            PageLanguageFor = url => string.IsNullOrWhiteSpace(url)
                ? null
                : Relays.Languages.GetForSource(
                    OcrSourceKeyBuilder.ForBrowserTab(null, null, url))?.EffectiveLang
                  ?? Relays.Languages.Current?.EffectiveLang,
        };
        Dom.Status = msg => Shell?.SetStatus(msg);
        Dom.Row = msg => Shell?.AppendPanel(Mac.Shell.ShellPanelTab.Log, "[Extension] " + msg);
        // Progress = the headline capture progress bar, and only in capture modes —
        // the WindowCapture strip is gated on the live mode, so in Text/Manga the
        // extension's dom progress would stay a 0%-invisible widget while its total
        // bytes still inflate the visual total (1.5G stuck then mysteriously 5/1.5G).
        Dom.Progress = pct =>
        {
            var shell = Shell;
            // The tag is compared as an exact string, so any other mode, or a null shell, drops
            // the progress update.
            if (shell != null && shell.ActiveModeTag == "WindowCapture")
            {
                shell.SetProgress(pct);
            }
        };
        Dom.CreditsSpent += OnCreditsSpent;
        Dom.ActiveChanged += RaiseStateChanged;
        Relays.CreditsSpent += OnCreditsSpent;

        // Wire relay handlers onto the bridge server.
        Server.RefineHandler = Relays.RefineAsync;
        Server.TtsSynthesizeHandler = Relays.SynthesizeTtsAsync;
        Server.PageLanguageHandler = Relays.PageLanguageAsync;
        Server.BrowserOcrHandler = Relays.OcrAsync;
        Server.ExtractMoreHandler = ct => Dom.ExtractMoreAsync(ct);
        Server.ExtractMoreWithOptionsHandler = (opts, ct) => Dom.ExtractMoreWithOptionsAsync(opts, ct);
        Server.ResolveTargetLang = MacBrowserRelayHandlers.RelayTargetLang;
        // The token is not passed to StopAsync, so a stop once requested runs to completion.
        Server.StopTranslationHandler = ct => Dom.StopAsync("user_stop_extension");
        // The bridged page feeds inbound audio for Live 2-Sided; on a
        // desktop host it has no Live Interpreter consumer, so refuse cleanly.
        Server.LiveInterpreterInboundAudioHandler = LiveInterpreterInboundAudioAsync;

        State.StateChanged += _ => RaiseStateChanged();
        // Once a second, re-evaluate staleness independently of HTTP traffic so a
        // reconnecting/dead extension fades to Offline instead of staying green.
        _decayTimer = new System.Threading.Timer(_ =>
        {
            // Exceptions are swallowed because a throw on a timer thread would otherwise terminate
            // the process.
            try { State.DecayIfStale(); RaiseStateChanged(); } catch { }
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    /// <summary>Start the loopback listener once (idempotent). Safe to call when another window is already serving.</summary>
    public Task StartAsync()
    {
        // The shared lock makes concurrent first calls get one task; later calls return the same
        // task, even a faulted start.
        lock (SharedGate)
        {
        if (_startTask != null)
            return _startTask;

        _startTask = Task.Run(() =>
        {
            try
            {
                // Blocking inside Task.Run keeps the lock-held section short: only task creation
                // happens under the lock.
                Server.StartAsync().GetAwaiter().GetResult();
                StartError = null;
                // Runs only after a successful start; an empty path is passed when there is no
                // pairing store.
                MacPairingTokenProtector.RestrictToOwner(PairingStore?.FilePath ?? string.Empty);
                _log($"[mac-bridge] bridge listening url={Server.BridgeUrl}/browser-bridge/ bridgeId={Server.BridgeId} " +
                     $"keySource={Protector.KeySource} pairingFile={PairingStore?.FilePath}");
            }
            catch (Exception ex)
            {
                StartError = "เปิดช่องเชื่อมต่อ Extension ไม่สำเร็จ: " + ex.Message;
                _log("[mac-bridge] bridge start failed " + ex.GetType().Name + ": " + ex.Message);
                // Publish a fatal Error state so the chip can surface it, then keep
                // retrying in the background.
                try { State.PublishError(string.Empty, null, StartError); } catch { }
            }

            // The reconnect loop is started whether or not the listener came up, so a failed start
            // still has its state decayed and retried.
            try { Reconnect.EnsureStarted(); }
            catch (Exception rex) { _log("[mac-bridge] reconnect start failed: " + rex.Message); }

            RaiseStateChanged();
        });

        return _startTask;
        }
    }

    public void Dispose()
    {
        // Not synchronized; two concurrent Dispose calls could both pass this check.
        if (_disposed) return;
        _disposed = true;
        // Timer first, then reconnect and DOM, then the server, so no tick or relay fires against
        // a stopped server.
        try { _decayTimer.Dispose(); } catch { }
        try { Reconnect.Dispose(); } catch { }
        try { Dom.Dispose(); } catch { }
        try { Server.StopAsync().GetAwaiter().GetResult(); } catch { }
        try { Server.Dispose(); } catch { }
        LiveServers.TryRemove(Server, out _);
        // Only clears the shared slot when this is the shared instance, so disposing an isolated
        // test instance leaves the app-wide one alive.
        lock (SharedGate) { if (ReferenceEquals(_shared, this)) _shared = null; }
    }

    /// <summary>Resolve the four-state Extension chip (Checking/Installed/NotInstalled/Connected).</summary>
    public ExtensionUiState ResolveUiState()
    {
        var ui = ExtensionChipPresenter.Resolve(State.Current, ResolveFromEvidence,
            State.HasEverConnected, Reconnect.GraceElapsedMs, Reconnect.FailedAttemptCount);

        // Per design-system.md §7.9: during the initial reconnect grace window
        // the chip must read as "Checking" — never a green "Offline" flash.
        if (ui == ExtensionUiState.Checking && !_loggedInitialChecking)
        {
            _loggedInitialChecking = true;
            _log($"[mac-bridge] [extension-state-ui] initial_ui_state=Checking grace_elapsed_ms={Reconnect.GraceElapsedMs} failed_attempt_count={Reconnect.FailedAttemptCount}");
        }

        // The chip log line fires on transitions only, not on every UI tick.
        if (_lastUi != ui)
        {
            _lastUi = ui;
            _log($"[mac-bridge] [extension-state-ui] chip text=\"{ExtensionChipPresenter.ChipMessage(ui)}\" reason={State.Current.Reason}");
        }

        return ui;
    }

    /// <summary>
    /// After a reinstall (or a lost pairing file) the extension can't auto-pair
    /// even though it's installed — but the evidence is local: its pairing token
    /// lives in the browser profile's local storage (which survives uninstall),
    /// with no manifest and no install flag to look for. Walk every known
    /// Chromium profile for the CyvoVik Browser Bridge origin; presence of
    /// its leveldb means it has paired.
    /// </summary>
    private ExtensionUiState ResolveFromEvidence()
    {
        // A live connection short-circuits the evidence read entirely, including the first-time
        // synchronous read.
        if (Server.IsExtensionConnected) return ExtensionUiState.Connected;

        // The evidence walk reads a pairing JSON + walks Chromium profile dirs —
        // fine on a background thread, but it must never run on the UI thread's
        // grace tick (a single File.ReadAllText there is enough to stutter the
        // window). Serve the last snapshot and refresh it in the background.
        var cached = _evidenceCache;
        if (cached == null)
        {
            // First access (startup): one synchronous read so the initial chip
            // doesn't flash NotInstalled before it's known.
            var ui = ReadEvidence();
            _evidenceCache = new EvidenceSnapshot(DateTime.UtcNow, ui);
            return ui;
        }

        // The compare-exchange lets only one background refresh run at a time; other callers keep
        // returning the cached state until it finishes.
        if (DateTime.UtcNow - cached.At >= TimeSpan.FromSeconds(5)
            && Interlocked.CompareExchange(ref _evidenceRefreshing, 1, 0) == 0)
        {
            Task.Run(() =>
            {
                try
                {
                    var state = ReadEvidence();
                    // The counter is only observed by tests that check reads happen off the
                    // calling thread.
                    Interlocked.Increment(ref EvidenceBackgroundReads);
                    var previous = _evidenceCache;
                    // StateChanged is only raised when the resolved chip state actually differs,
                    // so a steady state does not redraw every 5 seconds.
                    var changed = previous == null || previous.State != state;
                    _evidenceCache = new EvidenceSnapshot(DateTime.UtcNow, state);
                    if (changed) RaiseStateChanged();
                }
                catch { /* advisory */ }
                finally { Volatile.Write(ref _evidenceRefreshing, 0); }
            });
        }

        return cached.State;
    }

    // Internal: tests drive the same resolver branch the chip's UI tick uses.
    internal ExtensionUiState ResolveFromEvidenceForTest() => ResolveFromEvidence();

    // Internal test seam: age the cache past its refresh interval without the
    // real 5-second wait, so a test can assert the chip path never blocks on it.
    internal void AgeEvidenceForTest()
    {
        var cached = _evidenceCache;
        // Moving At back 10 seconds crosses the 5-second threshold so the next resolve starts a
        // background refresh.
        if (cached != null) _evidenceCache = cached with { At = cached.At - TimeSpan.FromSeconds(10) };
    }

    private sealed record EvidenceSnapshot(DateTime At, ExtensionUiState State);

    private ExtensionUiState ReadEvidence()
    {
        // Paired-ids evidence from the on-disk pairing JSON. The file is the
        // reconnect key source of truth (its own header says it outlives the
        // page session) — an empty paired list there after an extension uninstall
        // that wiped page storage must not read as "not installed".
        var pairedCount = 0;
        try
        {
            var file = PairingStore?.FilePath;
            var json = file == null ? null
                : File.Exists(file) ? File.ReadAllText(file) : null;
            if (!string.IsNullOrWhiteSpace(json))
            {
                using var doc = JsonDocument.Parse(json);
                // Both spellings are read and the larger count wins, so a file written with either
                // key counts its paired entries.
                foreach (var name in new[] { "pairedExtensions", "paired_extensions" })
                {
                    if (doc.RootElement.TryGetProperty(name, out var list) &&
                        list.ValueKind == JsonValueKind.Array)
                    {
                        pairedCount = Math.Max(pairedCount, list.GetArrayLength());
                    }
                }
            }
        }
        catch { pairedCount = 0; }

        bool pageStorage;
        try
        {
            // The profile walk only runs when the pairing file shows no pairs; a non-zero count
            // already answers the question.
            pageStorage = pairedCount == 0 && MacBrowserApps.IsExtensionInstalledLocally();
        }
        catch { pageStorage = false; }

        return ExtensionChipPresenter.ResolveFromEvidence(
            Server.IsExtensionConnected, pairedCount, pageStorage);
    }

    private void RaiseStateChanged()
    {
        // Skipping the post when nobody is subscribed avoids touching the dispatcher before the UI
        // is up.
        if (StateChanged == null) return;
        // State changes arrive from the loopback HTTP thread, the heartbeat /
        // reconnect tick, and the UI tick — all marshal before subscribers touch Avalonia.
        try
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Each handler throw is logged and swallowed so one subscriber cannot break the
                // dispatcher loop.
                try { StateChanged?.Invoke(); }
                catch (Exception ex) { _log("[mac-bridge] StateChanged handler threw " + ex.Message); }
            });
        }
        catch { /* app shutting down */ }
    }

    private void OnCreditsSpent()
    {
        var shell = Shell;
        if (shell is null) return;
        // Refresh runs off the raising thread so a slow credits fetch never blocks the DOM or
        // relay path that reported spending.
        _ = Task.Run(async () =>
        {
            try { await shell.RefreshCreditsAsync(); } catch { }
        });
    }

    /// <summary>
    /// Open the Chrome Web Store listing so the user can install the MVP extension, and
    /// flip the chip to "installed, not connected" optimistically until the extension
    /// actually connects. Returns (title, body) for an alert when the default browser
    /// is unsupported, otherwise null.
    /// </summary>
    public (string title, string body)? InstallExtension()
    {
        // The Browser Bridge is Web Store-distributed, so the install CTA goes to
        // the Chrome Web Store listing and opens on the user's default browser. An
        // unsupported default browser (Safari, Firefox) short-circuits with a toast
        // instead of opening the wrong browser.
        var supported = MacBrowserApps.DefaultBrowserSupportsExtension(out var defaultBrowser);
        _log($"[mac-bridge] [extension-browser-check] defaultBrowser={defaultBrowser ?? "(unknown)"} supported={supported}");
        if (!supported)
        {
            Shell?.SetStatus("Extension ไม่รองรับเบราว์เซอร์เริ่มต้นของเครื่อง — กรุณาใช้ Chrome, Brave หรือ Edge");
            return ("Extension ไม่รองรับเบราว์เซอร์นี้", ExtensionChipPresenter.UnsupportedBrowserBody(MacBrowserApps.DisplayName(defaultBrowser)));
        }

        var storeUrl = "https://chromewebstore.google.com/detail/browser-bridge/EXTENSION_ID_PLACEHOLDER";
        var opened = MacBrowserApps.OpenUrl(storeUrl, defaultBrowser);
        _log($"[mac-bridge] [extension-state-ui] open install page url={storeUrl} browser={defaultBrowser ?? "(default)"} opened={opened}");

        try
        {
            State.PublishInstalledNotConnected(Server.BridgeUrl, Server.LastPairedExtensionId, "install_triggered");
            Reconnect.EnsureStarted();
        }
        catch (Exception ex) { _log("[mac-bridge] post-install publish failed " + ex.Message); }

        return null;
    }

    /// <summary>Re-evaluate extension availability; returns (title, body) for an alert.</summary>
    public (string title, string body) ReconnectExtension()
    {
        try { Reconnect.EnsureStarted(); } catch { }
        // Clearing the task only when the server is not running lets StartAsync try again; a
        // running server keeps its completed task.
        if (!Server.IsRunning) _startTask = null;
        StartAsync();

        // Read right after the restart is kicked off, so it reports the state at request time
        // rather than after a reconnect.
        var connected = Server.IsExtensionConnected;
        _log($"[mac-bridge] [extension-state] user_reconnect_request connected={connected}");

        // Targeted feedback (design-system §7.9): a Reconnect the user can see —
        // an instant alert either way.
        return ("เชื่อมต่อ Extension ใหม่", ExtensionChipPresenter.ReconnectBody(connected));
    }

    // ---- IBrowserBridge ---------------------------------------------------------

    /// <summary>Whether the extension bridge currently has a connected browser.</summary>
    public bool IsConnected => Server.IsRunning && Server.IsExtensionConnected;

    /// <summary>
    /// Try to drive DOM translation for the active browser tab. On macOS the
    /// Chrome/Edge tab is described by its (bundle id, app name) or window title.
    /// </summary>
    public async Task<bool> TryTranslateTabAsync(object? target, CancellationToken ct)
    {
        LastStartCancelled = false;
        try
        {
            var (bundleId, appName, title) = Describe(target);
            if (!MacBrowserApps.IsSupportedBrowser(bundleId, appName))
            {
                _log("[mac-bridge] TryTranslateTab: not a supported browser bundle=" + (bundleId ?? "?") + " app=" + (appName ?? "?"));
                return false;
            }

            // A connected bridge skips the prompt logic; otherwise a false result ends the start
            // without translating.
            if (!IsConnected && !await EnsureConnectedForStartAsync(bundleId, appName, ct).ConfigureAwait(false))
            {
                return false;
            }

            // Targets other than the two native types give pid 0, which RaisePickedWindowAsync
            // treats as nothing to raise.
            var pid = target is NativeWindow nw ? nw.Pid : target is NativeFrontmost nf ? nf.Pid : 0;
            // The exact window the user picked, so the pre-translation raise and
            // the extension's capture target it instead of a same-titled window
            // on another monitor.
            var windowId = PickedWindowId(target);
            var result = await Dom
                .TranslateActiveTabAsync(title, MacBrowserApps.DisplayName(bundleId) is { Length: > 0 } dn ? dn : appName, ct, bundleId, browserPid: pid, windowId: windowId)
                .ConfigureAwait(false);
            LastStartCancelled = result.StartCancelled;
            _log($"[mac-bridge] TryTranslateTab: accepted={result.Accepted} reason={result.Reason} blocks={result.Blocks} startCancelled={result.StartCancelled}");
            return result.Accepted;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex)
        {
            _log("[mac-bridge] TryTranslateTab failed " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Text Source Expert bridged fetch: ask the connected
    /// extension for the real DOM text inside the picked region and map every
    /// block rect into global points. Returns null when the extension is not
    /// connected; a timeout or query error yields an empty, timed-out result.
    /// </summary>
    public async Task<ThaiGameTranslator.Mac.Shell.BrowserRegionTextResult?> ReadRegionTextAsync(
        Avalonia.Rect globalBox, double backingScale, string browserName, CancellationToken ct)
    {
        if (!IsConnected)
        {
            return null;
        }
        // A sub-point selection cannot map to any device pixel, so it is rejected before a command
        // is queued.
        if (globalBox.Width < 1 || globalBox.Height < 1)
        {
            return new BrowserRegionTextResult(false, "invalid_selection_rect",
                Array.Empty<BrowserRegionTextBlock>(), string.Empty);
        }

        // A missing or non-positive scale falls back to 2, the Retina factor; e.g. a 100x50 point
        // box becomes 200x100 device pixels.
        double scale = backingScale > 0 ? backingScale : 2.0;

        var extractRect = new BrowserSelectionRect
        {
            // Global points → backing-store pixels: the scale used here is the
            // same one ToGlobalBlocks falls back to when the reply carries no DPR.
            X = (int)Math.Round(globalBox.X * scale),
            Y = (int)Math.Round(globalBox.Y * scale),
            Width = (int)Math.Round(globalBox.Width * scale),
            Height = (int)Math.Round(globalBox.Height * scale),
            CoordinateSpace = BrowserRectSpace.Screen,
        };

        var extractContext = new BrowserExtractContext
        {
            DpiScale = scale,
            TargetBrowser = browserName ?? string.Empty,
            TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        string? commandId;
        BrowserBridgeResponse? resp;
        try
        {
            commandId = Server.QueueExtractCommand(extractRect, extractContext);
            resp = await Server.WaitForResultAsync(commandId, RegionTextTimeout, ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled Start is not a fallback trigger — the caller sees the
            // cancellation and reports it, without OCR or a Chrome relaunch.
            throw;
        }
        catch (Exception ex)
        {
            _log($"[mac-bridge] BrowserDomTextSource: query failed reason=parse_error exception={ex.GetType().Name} extractMs={sw.ElapsedMilliseconds}");
            return new BrowserRegionTextResult(false, "dom_query_error:" + ex.GetType().Name,
                Array.Empty<BrowserRegionTextBlock>(), string.Empty, QueryError: true);
        }

        // A null reply means the wait timed out rather than an error reply.
        if (resp == null)
        {
            _log($"[mac-bridge] BrowserDomTextSource: timeout after {RegionTextTimeout.TotalSeconds:F0}s");
            return new BrowserRegionTextResult(false, "timeout",
                Array.Empty<BrowserRegionTextBlock>(), string.Empty, QueryError: true);
        }

        var blocks = ToGlobalBlocks(resp, scale);
        _log($"[mac-bridge] BrowserDomTextSource: blocks={blocks.Count} chars={blocks.Sum(b => b.Text.Length)} extractMs={sw.ElapsedMilliseconds} " +
             $"blockSpace={(string.IsNullOrEmpty(resp.RectCoordinateSpace) ? "screen" : resp.RectCoordinateSpace)} dpr={resp.DevicePixelRatio:0.##} ok={resp.Ok}");
        return new BrowserRegionTextResult(resp.Ok, resp.Error, blocks, resp.Url);
    }

    /// <summary>
    /// Map a BrowserDomText response to global points. The
    /// extension tags the block coordinate space; an untagged response counts as
    /// "screen". Screen rects are divided by the reply's devicePixelRatio (or the
    /// fallback scale when it carries none); any other space, or an empty rect,
    /// maps to an empty rect so it can never be read as screen points.
    /// </summary>
    internal static IReadOnlyList<BrowserRegionTextBlock> ToGlobalBlocks(
        BrowserBridgeResponse resp, double fallbackScale)
    {
        if (resp.Blocks == null || resp.Blocks.Count == 0)
        {
            return Array.Empty<BrowserRegionTextBlock>();
        }

        var space = string.IsNullOrEmpty(resp.RectCoordinateSpace)
            ? "screen"
            : resp.RectCoordinateSpace;
        var dpr = resp.DevicePixelRatio > 0 ? resp.DevicePixelRatio : fallbackScale;

        var result = new List<BrowserRegionTextBlock>(resp.Blocks.Count);
        foreach (var b in resp.Blocks)
        {
            // Blank blocks are dropped, so the result count can be lower than the reply's block
            // count.
            if (string.IsNullOrWhiteSpace(b.Text)) continue;
            var rect = b.Rect;
            // Example: a screen-space rect of 200x100 with a DPR of 2 becomes 100x50 global
            // points.
            Avalonia.Rect global =
                string.Equals(space, "screen", StringComparison.OrdinalIgnoreCase)
                    && rect.Width > 0 && rect.Height > 0
                ? new Avalonia.Rect(rect.X / dpr, rect.Y / dpr, rect.Width / dpr, rect.Height / dpr)
                : default;
            result.Add(new BrowserRegionTextBlock(b.Text.Trim(), global, 1.0));
        }

        return result;
    }

    /// <summary>The picked window id for a bridged start, when the target carries one (TargetWindow id guard).</summary>
    internal static long PickedWindowId(object? target) =>
        target is NativeWindow nw ? nw.Id
        : target is NativeFrontmost { WindowId: { } wid } ? wid
        : 0;

    /// <summary>
    /// Bring the picked window forward before a bridged browser fetch
    /// (production rule: the translated page capture must run against the
    /// foreground tab of the window the user picked). Captures stay
    /// background-capable (window bounds, not input focus), but a same-titled
    /// window on another display must not be what a slow OCR/DOM pipeline ends
    /// up targeting by the time the extension imports blocks. Id- and
    /// bounds-specific (the pid overload would hit a same-pid Safari sibling);
    /// failure just leaves the pipeline unraised when the window is gone.
    /// </summary>
    internal static async Task<bool> RaisePickedWindowAsync(int pid, long windowId, Action<string> log)
    {
        // Both a pid and a window id are required; a zero from an unknown target leaves the window
        // unraised.
        if (pid <= 0 || windowId <= 0) return false;
        try
        {
            // The native restore call runs on the thread pool so the awaiting caller's thread is
            // not blocked.
            var raised = await Task.Run(() =>
                Capture.MacCaptureNative.RestoreWindow(pid, windowId)).ConfigureAwait(false);
            log($"[mac-bridge] TargetWindow: raise picked window pid={pid} window={windowId} raised={raised}");
            return raised;
        }
        catch (Exception ex)
        {
            log("[mac-bridge] TargetWindow: raise failed " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>True when the last TryTranslateTabAsync call was cancelled deliberately (e.g. user cancelled the connect prompt).</summary>
    public bool LastStartCancelled { get; private set; }

    /// <summary>True while a bridged-page translation has any work, overlay or queue state.</summary>
    public bool HasActivePageTranslation => Dom.HasActiveOperation;

    /// <summary>Stop every piece of bridged-page work: observer, queues, rows and the extension-overlay DOM.</summary>
    public async Task<bool> StopPageTranslationAsync(string reason)
    {
        try
        {
            return await Dom.StopAsync(reason).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log("[mac-bridge] [dom-stop] stop failed " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    // ---- Manga / comic bridged parity ---------------------------------------

    /// <summary>How long a bridged DOM extract (region text or viewport certification) waits for the extension's reply.</summary>
    internal static readonly TimeSpan RegionTextTimeout = TimeSpan.FromSeconds(5);
    /// <summary>Minimum extension version that supports the page Crop selector.</summary>
    private static readonly Version CropExtensionMinVersion = new(1, 1, 8);

    /// <summary>commandId → device pixel ratio the extension measured on a crop selection; drained by <see cref="CropDivisor"/>.</summary>
    private static readonly ConcurrentDictionary<string, double> CropDpr = new(StringComparer.Ordinal);
    /// <summary>commandId → content viewport rect (CSS px) certified by an extract reply; drained by the awaiting ApplyMangaOverlaysAsync caller.</summary>
    private static readonly ConcurrentDictionary<string, BrowserViewportRect> ViewportByCommand = new(StringComparer.Ordinal);

    // selected_rect_viewport_css certified on the last successful bridged manga overlay apply, keyed by the exact group box. A translation resume re-applies the persisted rows onto a tab the user navigated meanwhile; without the certification probe it refused, and the console fell back to a popup-window overlay that covered the bridge's own button strip. Page coordinates don't move on back/forward, so the cache replays the very same placement with zero extra round-trips.
    private (Rect box, BrowserViewportRect viewport)? _mangaBoxViewport;

    /// <summary>
    /// Observes raw bridge result bodies and records the viewport rect and crop DPR
    /// the extension reports, keyed by command id.
    /// </summary>
    internal static void ObserveResultBody(string path, byte[] body)
    {
        // Only result posts are inspected, and bodies over 256 KiB are skipped so the observer
        // never decodes a large payload on every request.
        if (!path.EndsWith("/browser-bridge/result", StringComparison.OrdinalIgnoreCase) ||
            body.Length == 0 || body.Length > 256 * 1024)
        {
            return;
        }

        var json = Encoding.UTF8.GetString(body);
        // The substring test is a cheap prefilter; the full JSON parse only runs when the key is
        // present.
        if (json.Contains("\"coordinate_conversion\"", StringComparison.Ordinal) &&
            TryParseViewportRect(json) is { } viewport)
        {
            // Entries are drained by their consumers, but unanswered commands would pile up;
            // clearing everything past 64 bounds memory at the cost of dropping pending ones.
            if (ViewportByCommand.Count > 64) ViewportByCommand.Clear();
            ViewportByCommand[viewport.id] = viewport.rect;
        }

        if (json.Contains("\"dpr\"", StringComparison.Ordinal) &&
            TryParseCropDpr(json) is { } crop)
        {
            // Same bound as the viewport map: past 64 stale crop entries the whole map is cleared
            // rather than evicted one by one.
            if (CropDpr.Count > 64) CropDpr.Clear();
            CropDpr[crop.id] = crop.dpr;
        }
    }

    /// <summary>
    /// Viewport-CSS rect for a global manga-group box from the rect that certified
    /// it. The bridge expects selected_rect_viewport_css in the content viewport's
    /// CSS (layout) pixels while the native group rect is screen points, so this
    /// equals the classic box→device→CSS certification whenever the selection spans
    /// the whole content viewport — which the console's capture UX guarantees: every
    /// native region/manga/popup path root-focuses the picked window's tab document,
    /// the committed limitation is one tab = one overlay root, and the viewport rect
    /// itself proves the picked window's content renders exactly there (a floating
    /// desktop window covering the tab breaks that proof). Offsets stay proportional
    /// because one CSS px spans whole screen points (HiDPI guarantee), so selection
    /// and screenshot crop agree point-exact.
    /// </summary>
    internal static BrowserViewportRect MapToViewport(
        Rect global, Rect box, BrowserViewportRect viewport)
    {
        // Example: a 400x300-point box certified as an 800x600 CSS viewport gives sx = sy = 2, so
        // a bubble at box offset (10,20) maps to viewport.X+20, viewport.Y+40.
        var sx = viewport.Width / box.Width;
        var sy = viewport.Height / box.Height;
        return new BrowserViewportRect
        {
            X = Math.Round(viewport.X + (global.X - box.X) * sx, 1),
            Y = Math.Round(viewport.Y + (global.Y - box.Y) * sy, 1),
            Width = Math.Round(global.Width * sx, 1),
            Height = Math.Round(global.Height * sy, 1),
        };
    }

    /// <summary>
    /// Parse a content-viewport rect relay ("coordinate_conversion.viewport_rect" on a crop-vendor or overlay "applied" line) — the DOM→window-space certification input: viewport CSS pixels and native window points are 1:1 once the page window's document is root-focused (the production front-tab rule). Rects with no command id or zero area drop.
    /// </summary>
    internal static (string id, BrowserViewportRect rect)? TryParseViewportRect(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("command_id", out var idEl) ||
                idEl.GetString() is not { Length: > 0 } id)
            {
                return null;
            }

            if (!root.TryGetProperty("payload", out var payload) ||
                payload.ValueKind != JsonValueKind.Object ||
                !payload.TryGetProperty("coordinate_conversion", out var cc) ||
                !cc.TryGetProperty("viewport_rect", out var vr))
            {
                return null;
            }

            double D(string n) => vr.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Number
                ? e.GetDouble() : double.NaN;

            var rect = new BrowserViewportRect { X = D("x"), Y = D("y"), Width = D("width"), Height = D("height") };
            // Missing x or y reads as NaN and drops the rect, as does a zero or negative width or
            // height, so a partial reply can never certify a placement.
            return double.IsNaN(rect.X) || double.IsNaN(rect.Y) || rect.Width <= 0 || rect.Height <= 0
                ? null
                : (id, rect);
        }
        catch
        {
            // diag-only
            return null;
        }
    }

    /// <summary>
    /// Parse the crop selector's DPR relay ({"command_id","payload":{"dpr"}}). Values
    /// outside (0, 16) or lines without a string command id drop.
    /// </summary>
    internal static (string id, double dpr)? TryParseCropDpr(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("command_id", out var idEl) || idEl.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            if (!root.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (!payload.TryGetProperty("dpr", out var dprEl) || dprEl.ValueKind != JsonValueKind.Number)
            {
                return null;
            }

            var dpr = dprEl.GetDouble();
            // Only a ratio strictly between 0 and 16 is kept; 0, negative or absurdly large values
            // drop so CropDivisor falls through to its next source.
            return dpr > 0 && dpr < 16
                ? (idEl.GetString()!, dpr)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Divisor that turns the extension's device-pixel crop rect into global points:
    /// the DPR certified for this command, else the response's ratio when above 1,
    /// else the primary screen's backing scale (2 when unknown).
    /// </summary>
    internal static double CropDivisor(string commandId, double modelRatio, double? primaryScale)
    {
        // TryRemove drains the certified entry, so each crop command's DPR is used at most once
        // and cannot leak into a later command with another id.
        if (CropDpr.TryRemove(commandId, out var certified) && certified > 0)
        {
            return certified;
        }

        // A ratio of exactly 1 is treated as unknown and skipped, so a reply that defaults to 1 on
        // a HiDPI screen falls through to the primary screen's scale.
        if (modelRatio > 1)
        {
            return modelRatio;
        }

        // Example: no certified DPR, a model ratio of 1 and an unknown screen give a divisor of 2,
        // so a 400x300 device rect becomes 200x150 points.
        return primaryScale is > 0 ? primaryScale.Value : 2.0;
    }

    /// <summary>Thai explanation shown when the connected extension is too old for page Crop.</summary>
    public static string ExtensionTooOldThai(string? current)
    {
        return "Extension ที่ต่ออยู่คือเวอร์ชัน " + (string.IsNullOrWhiteSpace(current) ? "ไม่ทราบ" : current) +
               " — Crop เฉพาะโซนบนหน้าเว็บต้องใช้ 1.1.8 ขึ้นไป\n" +
               "• ผู้ใช้ทั่วไป: รอ Chrome Web Store อัปเดตให้ (ฟรี) หรือกด \"ติดตั้ง Extension\" เพื่อเปิดหน้า Store\n" +
               "• ทดสอบตอนนี้: chrome://extensions → เปิด Developer mode → Load unpacked → โฟลเดอร์ browser-extension ในรีโป (หรือแตก zip 1.1.8 ใน browser-extension/dist)\n" +
               "• โหลดแล้วกด \"เชื่อมต่อใหม่\" ที่ชิป Extension แล้วกด Crop อีกครั้ง";
    }

    /// <summary>
    /// Apply the region's bubble rows to the pinned browser tab as bridge overlay cards (mac-manga-render-mode-and-regression.md R2). Certified geometry required: the mapping native window points → window-space CSS picks up the browser zoom/sidebar offset in its inclusive scale factor, so uncertified geometry must never place cards. The certified viewport is cached per group box; otherwise one extract probe re-certifies it before the cards are placed.
    /// </summary>
    public async Task<bool> ApplyMangaOverlaysAsync(
        string groupId, Avalonia.Rect boxGlobal, double backingScale,
        IReadOnlyList<ThaiGameTranslator.Mac.Shell.BrowserMangaOverlayRow> rows,
        CancellationToken ct)
    {
        if (!IsConnected || rows.Count == 0 || boxGlobal.Width < 1 ||
            boxGlobal.Height < 1)
        {
            return false;
        }

        // Certify the browser DOM↔viewport CSS rect once for this native group box
        // (commands stay window-space; the rect also renders the indicator stencil).
        // While the cached entry keys this exact box it replays with zero extra
        // round-trips (a tab revisited), otherwise one probe runs — which only
        // current 1.1.8-class extensions answer; older ones keep the console fallback.
        try
        {
            var cached = _mangaBoxViewport;
            // The cache hits only when the box is exactly equal; any shifted or resized box forces
            // a new certification probe.
            BrowserViewportRect? viewport = cached is { } c && c.box == boxGlobal ? c.viewport : null;

            if (viewport is null)
            {
                var scale = backingScale > 0 ? backingScale : 2.0;
                var recert = Server.QueueExtractCommand(
                    new BrowserSelectionRect
                    {
                        X = (int)Math.Round(boxGlobal.X * scale),
                        Y = (int)Math.Round(boxGlobal.Y * scale),
                        Width = (int)Math.Round(boxGlobal.Width * scale),
                        Height = (int)Math.Round(boxGlobal.Height * scale),
                        CoordinateSpace = BrowserRectSpace.Screen,
                    },
                    new BrowserExtractContext
                    {
                        DpiScale = scale,
                        TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    });
                // The reply itself is discarded; the viewport arrives through ObserveResultBody,
                // which runs on the HTTP path before the waiter resumes.
                _ = await Server.WaitForResultAsync(recert, RegionTextTimeout, ct).ConfigureAwait(false);
                // A reply with no coordinate_conversion leaves nothing to remove, so viewport
                // stays null and overlays are skipped below.
                if (ViewportByCommand.TryRemove(recert, out var rect))
                {
                    // The cache is only written after a successful certification, so a failed
                    // probe never replaces a good cached viewport.
                    _mangaBoxViewport = (boxGlobal, viewport = rect);
                }
            }

            if (viewport is null)
            {
                _log("[mac-bridge] BrowserMangaOverlayApply: skipped reason=no_viewport_rect (desktop overlay keeps the bubbles)");
                return false;
            }

            var items = rows.Select((r, i) => new BrowserMangaOverlayItem
            {
                ClientId = $"manga_bubble_{i:D2}",
                RowIndex = i,
                SourceText = r.SourceText,
                TranslatedText = r.TranslatedText,
                BboxViewportCss = MapToViewport(r.Global, boxGlobal, viewport),
                Status = "Translated",
            }).ToList();

            var commandId = Server.QueueApplyMangaOverlaysCommand(new BrowserApplyMangaOverlaysOptions
            {
                GroupId = groupId,
                Layout = "grouped_bubble",
                SelectedRectViewportCss = viewport,
                Items = items,
            });
            var resp = await Server.WaitForResultAsync(commandId, TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            _log($"[mac-bridge] OverlayApply: groupId={groupId} items={items.Count} layout=grouped_bubble ok={resp?.Ok} " +
                 $"box=({viewport.X:0},{viewport.Y:0} {viewport.Width:0}x{viewport.Height:0})css persist_on_stop=True");
            return resp?.Ok ?? false;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex)
        {
            _log("[mac-bridge] BrowserMangaOverlayApply failed " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>Completes a pending region-text (extract) command with its reply, as the extension's /result post would.</summary>
    public static bool CompleteRegionTextCommand(string commandId, string payloadJson) => CompleteCommand(commandId, payloadJson);

    /// <summary>Completes a pending manga-overlay command with its reply, as the extension's /result post would.</summary>
    public static bool CompleteRegionMangaOverlayCommand(string commandId, string payloadJson) => CompleteCommand(commandId, payloadJson);

    private static bool CompleteCommand(string commandId, string payloadJson)
    {
        // The same observer the /result posts pass through records any viewport or DPR the reply certifies.
        ObserveResultBody(BrowserBridgeServer.DefaultUrlPrefix + "result",
            Encoding.UTF8.GetBytes($"{{\"command_id\":{JsonSerializer.Serialize(commandId)},\"payload\":{payloadJson}}}"));
        var response = JsonSerializer.Deserialize<BrowserBridgeResponse>(payloadJson);
        return response is not null && LiveServers.Keys.Any(server => server.CompleteResult(commandId, response));
    }

    /// <summary>
    /// Safari runs no bridge extension, so a region's translated rows (index, language, vertical, scale,
    /// original, translated) are written into its front tab through osascript's "do JavaScript": each
    /// text node that reads the original takes the translation, and its element is marked with the app's
    /// name. Blocks until the script ends or <paramref name="ct"/> cancels; false where osascript is
    /// missing (not macOS) or the script fails.
    /// </summary>
    public static bool ApplyNativeRegionTextBatchToSafariAppleScriptSync(
        System.Reflection.Assembly app, IReadOnlyList<object[]> rows, CancellationToken ct)
    {
        var js = "(function(rows,app){var n=0,w=document.createTreeWalker(document.body,NodeFilter.SHOW_TEXT),t;"
            + "while(t=w.nextNode()){var r=rows.find(function(r){return t.nodeValue.trim()===r[4];});"
            + "if(r){t.nodeValue=t.nodeValue.replace(r[4],r[5]);if(t.parentElement)t.parentElement.dataset.tgtRegionText=app;n++;}}return n;})("
            + JsonSerializer.Serialize(rows) + "," + JsonSerializer.Serialize(app.GetName().Name) + ")";
        var script = "tell application \"Safari\" to do JavaScript \"" + js.Replace("\\", "\\\\").Replace("\"", "\\\"")
            + "\" in current tab of front window";
        try
        {
            using var osascript = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/bin/osascript")
            {
                ArgumentList = { "-e", script },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            })!;
            using var kill = ct.Register(() => { try { osascript.Kill(); } catch (InvalidOperationException) { } });
            osascript.WaitForExit();
            return !ct.IsCancellationRequested && osascript.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    public string? LastCropStatus { get; private set; }

    /// <summary>
    /// Crop feed (browser-extension-bridge.md §5.3): select the active tab and let
    /// the shared extension-side selector let the user drag a region *on the page*,
    /// then hand back that rect as global points for the studio's Select Crop overlay.
    /// </summary>
    public async Task<Avalonia.Rect?> SelectCropRegionAsync(object? target, CancellationToken ct)
    {
        // Set first so every early return leaves a cancel status unless a more specific one
        // replaces it.
        LastCropStatus = "ยกเลิกการเลือกกรอบ";

        var (bundleId, appName, title) = Describe(target);
        if (!MacBrowserApps.IsSupportedBrowser(bundleId, appName))
        {
            LastCropStatus = "Extension ไม่รองรับเบราว์เซอร์นี้ — กรุณาใช้ Chrome, Brave หรือ Edge";
            Shell?.SetStatus("Extension ไม่รองรับเบราว์เซอร์นี้ — กรุณาใช้ Chrome, Brave หรือ Edge");
            Shell?.ShowHint("Extension ไม่รองรับเบราว์เซอร์นี้",
                ExtensionChipPresenter.UnsupportedBrowserBody(appName ?? bundleId));
            return null;
        }

        // Production rule: a bridged crop requires the extension connected
        // *before* opening the drag overlay — NEVER install-before-selection. An
        // unconnected extension means the user has no usable bridge for this
        // Crop (their visible capture still works), so surface Install/Reconnect
        // immediately instead of dragging a page rect that can never be read
        // (fix-console-bridge-gating-3; the mac bridge is WebStore-distributed,
        // so the install action is always available).
        var uiState = ResolveUiState();
        // Any state other than Connected, including Checking, ends the crop without opening the
        // selector.
        if (uiState != ExtensionUiState.Connected)
        {
            var install = uiState == ExtensionUiState.NotInstalled;
            LastCropStatus = install
                ? "ครอปหน้าเว็บต้องติดตั้ง Extension ก่อน — กำลังเปิดหน้าติดตั้ง แล้วกด Crop อีกครั้ง"
                : "Extension ยังไม่เชื่อมต่อ — กำลังลองเชื่อมต่อใหม่ แล้วกด Crop อีกครั้ง";
            Shell?.SetStatus(LastCropStatus);
            _log($"[mac-bridge] Crop: browser target but extension state={uiState} → {(install ? "install" : "reconnect")}");
            if (install)
            {
                if (InstallExtension() is { } installHint)
                {
                    Shell?.ShowHint(installHint.title, installHint.body);
                }
            }
            else
            {
                var (hintTitle, hintBody) = ReconnectExtension();
                Shell?.ShowHint(hintTitle, hintBody);
            }
            return null;
        }

        var version = State.Current.Version;
        // An unparsable or missing version skips this check; an unanswered command below catches
        // extensions too old to reply.
        if (Version.TryParse(version, out var v) && v < CropExtensionMinVersion)
        {
            LastCropStatus = $"Extension เวอร์ชัน {version} ยังไม่รองรับ Crop — ต้องอัปเดตเป็น {CropExtensionMinVersion} ขึ้นไป";
            Shell?.SetStatus(LastCropStatus);
            Shell?.ShowHint("ต้องอัปเดต Extension", ExtensionTooOldThai(version));
            return null;
        }

        var cropPid = target is NativeWindow cw ? cw.Pid : target is NativeFrontmost cf ? cf.Pid : 0;
        // Production rule — root-focus invariant: the drag overlay must sit on a
        // window whose CSS pixels are 1:1 with screen points, so the extension
        // owns the pinned browser's FOCUSED TAB and the picked rect round-trips
        // into that exact window. The Options/capture flows raising the window
        // first is not enough on its own (the tab can sit on any window), and a
        // tab that re-root-focuses later would invite the crop into a
        // different window — one captured page, one overlay root. Awaited: the
        // raise must CHANGE WHICH TAB RENDERS before the drag, or Chrome creates
        // sibling overlay windows per CSS layout viewport (native proof).
        await RaisePickedWindowAsync(cropPid, PickedWindowId(target), _log).ConfigureAwait(true);
        if (!string.IsNullOrEmpty(bundleId))
        {
            await MacBrowserApps.ActivateAsync(bundleId).ConfigureAwait(true);
        }

        Shell?.SetStatus("ลากกรอบบนหน้าเว็บในเบราว์เซอร์ (Esc ยกเลิก)");
        var commandId = Server.QueueSelectCropRegionCommand(title);
        // Two minutes allows the user to drag by hand; a null reply after it counts as a timeout.
        var resp = await Server.WaitForResultAsync(commandId, TimeSpan.FromSeconds(120), ct).ConfigureAwait(false);

        var rect = resp?.SelectedScreenRect;
        // An answered, not-cancelled reply with no rect is read as an older extension, distinct
        // from a timeout or cancel.
        if (resp != null && !resp.Cancelled && rect == null)
        {
            // Connected but the extension never answered the command at all —
            // capability mismatch (selection shipped in 1.1.8), not a cancel.
            LastCropStatus = "Extension ไม่ตอบคำสั่ง Crop — ต้องอัปเดต Extension เป็น 1.1.8 ขึ้นไป";
            Shell?.SetStatus(LastCropStatus);
            Shell?.ShowHint("ต้องอัปเดต Extension", ExtensionTooOldThai(version));
            return null;
        }

        if (resp is not { Ok: true } || rect is not { IsValid: true })
        {
            var why = resp == null
                ? "หมดเวลา / Extension ไม่ตอบ"
                : resp.Cancelled ? "ยกเลิก" : resp.Error ?? "ไม่สำเร็จ";
            LastCropStatus = "ยกเลิกการเลือกกรอบ (" + why + ")";
            Shell?.SetStatus("ยกเลิกการเลือกกรอบ");
            _log($"[mac-bridge] Crop: extension select failed ok={resp?.Ok} cancelled={resp?.Cancelled} error={resp?.Error} why={why}");
            return null;
        }

        // The extension sends DEVICE pixels; divide by the DPR it measured on the
        // same selection, else the response's ratio, else the primary screen's
        // backing scale.
        double? primaryScale;
        try { primaryScale = MacScreens.Primary()?.BackingScale; }
        catch { primaryScale = null; }
        var divisor = CropDivisor(commandId, resp.DevicePixelRatio, primaryScale);
        // Guards the division below; CropDivisor already returns a positive value in every branch
        // shown, so this only matters if that changes.
        if (divisor <= 0) divisor = 1;
        var global = new Avalonia.Rect(rect.X / divisor, rect.Y / divisor, rect.Width / divisor, rect.Height / divisor);
        _log($"[mac-bridge] Crop: extension rect px=({rect.X},{rect.Y} {rect.Width}x{rect.Height}) dpr={divisor} global={global}");
        Shell?.SetStatus("ครอปโซนแล้ว — กดเริ่มแปล (ล้างกรอบถ้าจะกลับไปลากใหม่ทุกครั้ง)");
        LastCropStatus = null;
        return global;
    }

    private async Task<bool> EnsureConnectedForStartAsync(string bundleId, string appName, CancellationToken ct)
    {
        var browser = KindFor(bundleId, appName);
        var mode = _host.Settings.BrowserTextMode;
        var savedPref = _host.Settings.BrowserPromptPreferences?.TryGetValue(browser, out var persisted) == true
            ? persisted
            : BrowserExtensionPromptPreference.Ask;
        // A decision made earlier this session overrides the saved preference for the same browser
        // kind.
        var pref = _sessionPromptPrefs.TryGetValue(browser, out var sessionPref) ? sessionPref : savedPref;

        var decision = BrowserExtensionPromptDecision.Decide(browser, mode, IsConnected, pref);
        _log($"[mac-bridge] BrowserExtensionPrompt: decide browser={browser} mode={mode} connected={IsConnected} pref={pref} → action={decision.Action} reason={decision.Reason}");

        switch (decision.Action)
        {
            case BrowserExtensionPromptDecision.Action.UseExtensionDirectly:
                // Connected already, so no readiness wait or prompt.
                return true;
            case BrowserExtensionPromptDecision.Action.ShowExtensionPrompt:
                break;
            default:
                // Any other action means proceed without the extension.
                return false;
        }

        // Auto preference: the prompt is suppressed, but the live bridge may still hold
        // paired sockets that simply have not re-announced. Give client-nudged
        // reconnect one bounded window (~8 s) before proceeding via OCR — the
        // prompt stays reserved for a genuinely absent extension.
        if (Server.IsRunning)
        {
            Shell?.SetStatus("กำลังเชื่อมต่อ Extension อัตโนมัติ...");
            var snap = await Server.EnsureReadyAsync(TimeSpan.FromSeconds(8), ct).ConfigureAwait(false);
            _log($"[mac-bridge] {BrowserBridgeStateSelector.FormatStateLog(snap)}");
            // Either the snapshot or a direct recheck counts, since the connection may land just
            // after the snapshot.
            if (snap.IsReady || IsConnected)
            {
                Shell?.SetStatus("เชื่อมต่อ Extension แล้ว");
                return true;
            }

            if (mode == BrowserTextMode.Auto)
            {
                // Auto mode remembers the OCR fallback for this session so later Starts skip the
                // 8-second wait.
                _sessionPromptPrefs[browser] = BrowserExtensionPromptPreference.DontAskUseOcr;
                Shell?.SetStatus("ยังไม่พบ Extension ใช้ OCR แทน");
                _log("[mac-bridge] BrowserBridgeEnsureReady: fallback=AiOcrRegion mode=Auto reason=" + snap.Reason);
                return false;
            }
        }

        var owner = MacIntegrations.Context?.Owner;
        // Without an owner window there is nowhere to show the modal, so the start falls back to
        // OCR.
        if (owner is null) return false;

        var outcome = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var window = new Views.Integrations.BrowserExtensionPromptWindow(this, bundleId,
                MacBrowserApps.DisplayName(bundleId) is { Length: > 0 } dn ? dn : appName ?? "Browser", _log);
            return await window.ShowDialog<Views.Integrations.BrowserExtensionPromptWindow.Outcome>(owner);
        });

        _log($"[mac-bridge] BrowserExtensionPrompt: closed outcome={outcome} browser={browser}");

        switch (outcome)
        {
            case Views.Integrations.BrowserExtensionPromptWindow.Outcome.Connect:
                // The dialog pairs through the shared GetOrCreate instance, but
                // defend anyway: re-check the real flag rather than trusting it.
                return IsConnected;
            case Views.Integrations.BrowserExtensionPromptWindow.Outcome.UseOcr:
                _sessionPromptPrefs[browser] = BrowserExtensionPromptPreference.DontAskUseOcr;
                Shell?.SetStatus("Extension ไม่ได้เชื่อมต่อ ใช้ OCR แทน...");
                return false;
            case Views.Integrations.BrowserExtensionPromptWindow.Outcome.DontAsk:
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var settings = _host.Settings;
                    // The dictionary is created on first use so a settings file without the key
                    // still saves.
                    settings.BrowserPromptPreferences ??= new Dictionary<BrowserKind, BrowserExtensionPromptPreference>();
                    _host.Settings.BrowserPromptPreferences[browser] = BrowserExtensionPromptPreference.DontAskUseOcr;
                    _host.SaveSettings();
                });
                // The session entry is dropped because the saved preference now carries the same
                // answer.
                _sessionPromptPrefs.Remove(browser);
                return false;
            default:
                // Only dismissal marks the start as deliberately cancelled; the OCR choices return
                // false without it.
                LastStartCancelled = true;
                Shell?.SetStatus("ยกเลิกการเริ่มแปล");
                return false;
        }
    }

    private static BrowserKind KindFor(string? bundleId, string? appName)
    {
        var bundle = (bundleId ?? string.Empty).ToLowerInvariant();
        var name = (appName ?? string.Empty).ToLowerInvariant();
        // Brave and Edge are tested before Chrome because their names can also contain chrome-like
        // strings; order decides the match.
        if (bundle.StartsWith("com.brave.browser") || name.StartsWith("brave")) return BrowserKind.Brave;
        if (bundle.StartsWith("com.microsoft.edgemac") || name.Contains("edge")) return BrowserKind.Edge;
        if (bundle.StartsWith("com.google.chrome") || bundle.StartsWith("org.chromium") || name.Contains("chrome") || name.Contains("chromium")) return BrowserKind.Chrome;
        if (bundle.Contains("firefox") || name.Contains("firefox")) return BrowserKind.Firefox;
        if (bundle.Contains("opera") || name.Contains("opera")) return BrowserKind.Opera;
        return BrowserKind.Unknown;
    }

    /// <summary>Best-effort (bundleId, appName, title) from a NativeWindow/NativeFrontmost/active-shell target.</summary>
    internal static (string? bundleId, string? appName, string? title) Describe(object? target)
    {
        if (target is not null)
        {
            if (target is NativeWindow nativeWindow)        return (nativeWindow.BundleId, nativeWindow.AppName, nativeWindow.Title);
            if (target is NativeFrontmost nativeFrontmost)  return (nativeFrontmost.BundleId, nativeFrontmost.AppName, nativeFrontmost.Title);
            // A dotted string with no spaces is taken as a bundle id; anything else only as an app
            // name.
            if (target is string name)                      return (name.Contains('.') && !name.Contains(' ') ? name : null, name, null);

            // Best-effort reflection for the active shell target object.
            var t = target.GetType();
            foreach (var prop in t.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                // A property holding a native window type is followed first, since it carries all
                // three values directly.
                if (prop.PropertyType == typeof(NativeWindow) || prop.PropertyType == typeof(NativeFrontmost))
                {
                    var nested = prop.GetValue(target);
                    if (nested is not null) return Describe(nested);
                }
            }
            return (
                ReadString(t, target, ["BundleId", "BundleIdentifier", "Bundle"]),
                ReadString(t, target, ["AppName", "ApplicationName", "ProcessName", "OwnerName", "Owner"]),
                ReadString(t, target, ["Title", "WindowTitle", "Display", "Name"]));
        }
        return (null, null, null);
    }

    public Func<ThaiGameTranslator.Core.Models.BrowserBridgeLiveInterpreterInboundAudioCommand, CancellationToken, Task<ThaiGameTranslator.Core.Models.BrowserBridgeLiveInterpreterInboundAudioResult>>? InboundAudioHandler { get; set; }

    private Task<ThaiGameTranslator.Core.Models.BrowserBridgeLiveInterpreterInboundAudioResult>
        LiveInterpreterInboundAudioAsync(
            ThaiGameTranslator.Core.Models.BrowserBridgeLiveInterpreterInboundAudioCommand cmd,
            CancellationToken ct)
    {
        var handler = InboundAudioHandler;
        // A host-installed handler takes over; otherwise the request is refused with 503.
        if (handler is not null) return handler(cmd, ct);

        _log("[mac-bridge] live-interpreter inbound audio refused reason=no_desktop_consumer");
        return Task.FromResult(ThaiGameTranslator.Core.Models.BrowserBridgeLiveInterpreterInboundAudioResult.Failure(
            503, "not_running", "แอป macOS ใช้เสียงระบบ/ไมโครโฟนสำหรับล่ามสดโดยตรง"));
    }

    private static string? ReadString(Type t, object target, string[] names)
    {
        foreach (var name in names)
        {
            var value = t.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase)?.GetValue(target);
            // The first non-empty string value among the candidate names wins, matched
            // case-insensitively.
            if (value is not null && value.ToString() is { Length: > 0 } s) return s;
        }
        return null;
    }
}
