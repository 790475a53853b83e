using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Translate.Models;
using ThaiGameTranslator.Translate.Services;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Mac-side cloud translation bridge. Implements <see cref="IAiTranslationProvider"/>
/// so it plugs into the existing <c>TranslationService</c> as a normal AI fallback,
/// while exposing a richer batch API for the OCR overlay's parallel pipeline.
///
/// Translation strategy is selected ON THE SERVER via <c>style.id ∈ game | normal</c> plus
/// the optional <c>sourceLang</c>. The Mac client just sends raw text — no per-engine logic here.
///
/// Auth is the access token persisted by <see cref="LicenseService"/> (which owns login state).
/// The constructor takes the <see cref="LicenseService"/> + the <see cref="SessionService"/>. On every
/// request the current access token is read from <see cref="SessionService.State"/>. Sessions from a
/// prior build are restored by <see cref="LicenseService.ResumeSessionAsync"/> in <c>App.axaml.cs</c>.
/// </summary>
public sealed class CloudTranslator : IAiTranslationProvider
{
    public const int MaxBatchItems = 10;

    private readonly ThaiTranslatorApiClient _api;
    private readonly LicenseService _license;
    private readonly SessionService _session;
    private readonly HeartbeatScheduler? _heartbeat;
    private readonly ITranslationMemoryService? _memory;
    private readonly CommonUiDictionary? _commonDict;
    private readonly ThaiGameTranslator.Core.Services.AppLogger? _logger;
    private readonly Func<string?>? _backendModeProvider;

    /// <summary>
    /// Per-app-session quota-halt flag. Set the first time the server returns
    /// <c>FAIR_USE_LIMIT</c>. Once true, every subsequent
    /// <see cref="TranslateAsync"/> / <see cref="TranslateBatchAsync"/> call
    /// returns the original source without hitting the network — saves retry /
    /// network cost while the user sees a blocking modal. Cleared by
    /// <see cref="ResetQuotaHalt"/> which the caller invokes *before* the next
    /// capture so a fresh billing window can translate again.
    /// </summary>
    private volatile bool _quotaHalted;

    private string? _quotaMessage;

    public bool QuotaHalted => _quotaHalted;
    public string? QuotaMessage => _quotaMessage;

    /// <summary>
    /// When false (no access token), every call returns a soft-offline
    /// <see cref="AiTranslationResult"/> / identity batch so the pipeline falls through
    /// to the local-dictionary + graceful-skip fallback. No background refresh —
    /// <see cref="LicenseService.ResumeSessionAsync"/> handles cold start.
    /// </summary>
    public bool IsConfigured => _session.IsAuthenticated && !_quotaHalted;

    /// <summary>
    /// Default per-chunk wait budget for the realtime overlay path. Overlay
    /// refresh / region translate both want a fast swap-or-give-up so a slow
    /// upstream can't stall the OCR cycle. 10 s covers the typical case
    /// while still cutting off the long tail.
    ///
    /// Anyone using the realtime API gets this default. The desktop-debug
    /// OCR pipeline overrides to <see cref="DebugCaptureChunkTimeout"/> so
    /// the developer-grade capture path has the longer budget it was
    /// designed for.
    /// </summary>
    public static readonly TimeSpan RealtimeChunkTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Debug-capture chunk timeout. The Debug tab desktop pipeline takes
    /// more time per chunk: OCR + LLM tuned for accuracy over latency,
    /// plus user-initiated capture means no UI is waiting on the response.
    /// 25 s gives the LLM enough headroom for thai-liberty-dictionary hints
    /// injection on dense CPAC-style images without dropping chunks.
    /// </summary>
    public static readonly TimeSpan DebugCaptureChunkTimeout = TimeSpan.FromSeconds(25);

    /// <summary>
    /// Raised the first time the server hands back <c>FAIR_USE_LIMIT</c>.
    /// MainWindow subscribes to surface a blocking modal with the server's
    /// human message + remaining time-until-reset.
    /// </summary>
    public event EventHandler<string>? QuotaExceeded;

    /// <summary>
    /// Raised when the server refuses access: <c>LICENSE_EXPIRED</c>,
    /// <c>DEVICE_LIMIT_EXCEEDED</c>, <c>FORBIDDEN</c> or <c>AUTH_INVALID</c>.
    /// The shell reacts by leaving the signed-in state.
    /// </summary>
    public event EventHandler<string>? LicenseLapsed;

    /// <summary>
    /// Raised when the server explicitly rate-limits this client. This is a
    /// transient global cooldown, not an account-level quota halt.
    /// </summary>
    public event EventHandler<string>? RateLimited;

    public CloudTranslator(
        ThaiTranslatorApiClient api,
        LicenseService license,
        SessionService session,
        HeartbeatScheduler? heartbeat = null,
        ITranslationMemoryService? memory = null,
        ThaiGameTranslator.Core.Services.AppLogger? logger = null,
        CommonUiDictionary? commonDict = null,
        Func<string?>? backendModeProvider = null)
    {
        _api = api;
        _license = license;
        _session = session;
        _heartbeat = heartbeat;
        _memory = memory;
        _logger = logger;
        _commonDict = commonDict;
        // Read at request time, not captured once, so a desktop Settings toggle
        // between 精度 ⇄ バランス takes effect on the next OCR batch. While the
        // browser relay is in scope, the ambient alias below wins.
        _backendModeProvider = backendModeProvider;
    }

    /// <summary>
    /// Bridge identity for the desktop relay. It shares the desktop app's one
    /// quota + translate-memory bucket, but Edge captures/overlays separately.
    /// </summary>
    public const string BrowserRelayOrigin = "browser_ocr_relay";

    /// <summary>
    /// While <c>relayCloud.batches</c> runs the IDENTICAL request/response pipeline
    /// as the Mac's own <c>TranslateBatchInBatchesAsync</c> (see
    /// <c>OcrRelayHandler.HandleCloudBatchesAsync</c>) with only the item SOURCE
    /// switched to Edge's DOM text, ambient state re-points THIS translator —
    /// i.e. the SAME key-backed quota bucket and translate memory Mac 精度
    /// already uses. There is no second translator, no second key, no second
    /// client policy; the only client-version knob the relay is allowed to ask
    /// for is the backend alias ladder (<see cref="BrowserRelayBackendMode"/>).
    /// When false (the Mac's own calls), every member below is inert.
    /// </summary>
    private static readonly AsyncLocal<bool> s_browserRelayBilling = new();
    private static readonly AsyncLocal<string?> s_browserRelayBackendMode = new();
    private static readonly AsyncLocal<string?> s_browserRelayTargetLang = new();

    /// <summary>
    /// Open a relay-billing scope. Calls made while the returned scope is alive
    /// resolve <c>relayBilling</c> = true: Edge's capture is the item source, the
    /// origin/capture markers say so, and the shared memory store does NOT cache —
    /// the same contract <c>OcrTranslationHostedService</c> establishes around
    /// Mac 精度 OCR-region jobs. Dispose (or let it drop) to restore the scope
    /// this one opened.
    /// </summary>
    public static IDisposable BeginBrowserRelayBilling()
    {
        return BeginBrowserRelayBilling(null);
    }

    /// <summary>
    /// Scoped billing origin for the browser relay. Only the alias/privacy identity
    /// is overridden; credentials, quota, endpoints, release metadata, and UI mode
    /// remain shared with Obvirix App.
    /// </summary>
    public static IDisposable BeginBrowserRelayBilling(
        string? backendModeOverride,
        string? targetLangOverride = null)
    {
        // The prior values are captured before overwriting so nested scopes restore the outer
        // scope on dispose, not a blank state. AsyncLocal changes made here flow into awaited
        // calls but not back to callers that already forked.
        bool priorFlag = s_browserRelayBilling.Value;
        string? priorMode = s_browserRelayBackendMode.Value;
        string? priorTarget = s_browserRelayTargetLang.Value;
        s_browserRelayBilling.Value = true;
        // A blank override is stored as null. ResolveBackendMode then falls back to the desktop
        // mode mapped through BrowserRelayBackendMode.
        s_browserRelayBackendMode.Value = string.IsNullOrWhiteSpace(backendModeOverride)
            ? null
            : backendModeOverride;
        s_browserRelayTargetLang.Value = string.IsNullOrWhiteSpace(targetLangOverride)
            ? null
            : targetLangOverride;
        return new BrowserRelayBillingScope(priorFlag, priorMode, priorTarget);
    }

    /// <summary>
    /// <c>targetLang</c> for a batch/lookup POST. Defaults to Thai for the
    /// desktop (byte-identical to before this field existed); inside the
    /// browser-relay scope it resolves from the extension's active
    /// language-pair payload, falling back to Thai like the extension does —
    /// the x-api-key is shared, so the relay must send the same field.
    /// </summary>
    private static string BatchTargetLang()
        => s_browserRelayBilling.Value ? (s_browserRelayTargetLang.Value ?? "th") : "th";

    /// <summary>
    /// Whether an item with this <c>targetLang</c> may hit LOCAL resources
    /// (dictionary, mem://, translate-memory). Those stores are Thai strings
    /// keyed WITHOUT language; serving a Japanese miss from Thai content
    /// would be a wrong answer under a wrong parity key, so any non-Thai
    /// target goes straight to the API. Empty target defaults to Thai,
    /// matching the server.
    /// </summary>
    private static bool IsThaiTarget(string? targetLang)
    {
        // Any target starting with "th", ignoring case, counts as Thai. So do null and whitespace.
        string t = (targetLang ?? string.Empty).Trim();
        return t.Length == 0
            || t.StartsWith("th", StringComparison.OrdinalIgnoreCase);
    }

    public static bool InBrowserRelayBilling => s_browserRelayBilling.Value;

    /// <summary>
    /// Browser-relay ambient-scope identity override.
    ///
    /// The backend's two-hop alias ladder terminates as
    /// <c>desktop-api ⇄ scientific ⇄ production-supported</c>, where
    /// <c>desktop-api</c> grades like <c>accurate</c>. A Lv1–3 relay client must
    /// NEVER announce <c>desktop-api</c> — the pre-beta
    /// <c>version_migration_required</c> gate would reject every batch — so an
    /// accurate desktop selection translates through the relay as <c>balanced</c>.
    ///
    /// Contract-pinned: the mode travels as the REQUEST BODY's <c>backendMode</c>
    /// (see <c>OcrRelayHandler.HandleCloudBatchesAsync</c>), NEVER an
    /// <c>x-backend-mode</c> header — the server's desktop-only
    /// <c>isKnownBackendMode</c> includes <c>auto</c>, so a forged header could
    /// otherwise proclaim it. The client VERSION share field
    /// (<c>extensionVersion</c>/<c>releaseChannel</c>/...) is deliberately NOT
    /// overridden: it identifies the signed wire shape and is read from the shared
    /// <c>ExtensionVersionGuard</c>. The server independently enforces the SAME
    /// ladder for the relay (its aliasing is keyed on body/extension, never on UI),
    /// which is verified live by <c>scripts/relay-alias-probe.mjs</c>.
    ///
    /// Outside the relay scope the constructor-captured desktop mode passes
    /// through unchanged, so the Mac's own calls are byte-identical to before.
    /// </summary>
    public static string BrowserRelayBackendMode(string? desktopBackendMode)
    {
        // Only "accurate" is remapped. Any other value, including null, passes through unchanged,
        // so the null-forgiving operator can return null.
        return string.Equals(desktopBackendMode, "accurate", StringComparison.Ordinal)
            ? "balanced"
            : desktopBackendMode!;
    }

    /// <summary>
    /// The backend mode to announce for THIS call: the ambient relay override
    /// inside a billing scope, otherwise the provider's current desktop setting.
    /// Resolved per call (never cached) so neither a scope change nor a settings
    /// change is missed.
    /// </summary>
    private string? ResolveBackendMode()
    {
        // A non-null scoped override is sent as given, without the accurate-to-balanced mapping.
        if (s_browserRelayBilling.Value && s_browserRelayBackendMode.Value is { } scoped)
        {
            return scoped;
        }

        string? desktop = _backendModeProvider?.Invoke();
        return s_browserRelayBilling.Value ? BrowserRelayBackendMode(desktop) : desktop;
    }

    private sealed class BrowserRelayBillingScope : IDisposable
    {
        private readonly bool _prev;
        private readonly string? _prevMode;
        private readonly string? _prevTarget;
        private bool _disposed;

        public BrowserRelayBillingScope(bool previous, string? previousMode, string? previousTarget)
        {
            _prev = previous;
            _prevMode = previousMode;
            _prevTarget = previousTarget;
        }

        public void Dispose()
        {
            // Repeated Dispose is a no-op, so a second call cannot restore state that an inner
            // scope has since changed.
            if (_disposed) return;
            _disposed = true;
            s_browserRelayBilling.Value = _prev;
            s_browserRelayBackendMode.Value = _prevMode;
            s_browserRelayTargetLang.Value = _prevTarget;
        }
    }

    /// <summary>
    /// Called by the app shell once a fresh billing window (daily reset, or
    /// user-initiated key change) re-authorises translation. Lets the next
    /// <see cref="TranslateAsync"/> call re-enter the network path.
    /// </summary>
    public void ResetQuotaHalt()
    {
        _quotaHalted = false;
        _quotaMessage = null;
    }

    /// <summary>
    /// Single-string translate for the <see cref="IAiTranslationProvider"/> contract.
    /// Internally issues a 1-item batch call so the server-side cache + telemetry unify
    /// across both code paths.
    /// </summary>
    public async Task<AiTranslationResult> TranslateAsync(AiTranslationRequest request, CancellationToken ct = default)
    {
        // This check comes first so a halted session reports the quota message instead of the
        // generic CLOUD_UNAVAILABLE that IsConfigured would also produce.
        if (_quotaHalted)
        {
            return new AiTranslationResult(string.Empty, false,
                _quotaMessage ?? "FAIR_USE_LIMIT");
        }
        if (!IsConfigured) return new AiTranslationResult(string.Empty, false, "CLOUD_UNAVAILABLE");
        if (string.IsNullOrEmpty(request.SourceText))
        {
            // Empty input succeeds with empty output and never calls the server.
            return new AiTranslationResult(string.Empty, true, null);
        }

        // Local dictionary hit: zero-latency, zero-API-cost. Catches stable
        // UI strings (combat / difficulty / damage labels) without burning a
        // round-trip. Thai target only — this store is Thai text keyed
        // without language, never a Japanese answer (see IsThaiTarget).
        if (_commonDict is not null
            && IsThaiTarget(request.TargetLang)
            && _commonDict.TryLookup(request.SourceText, out string? localHit))
        {
            return new AiTranslationResult(localHit!, true, null);
        }

        // Browser DOM localized-ruby flows can attach a low-confidence kana
        // reading for the hovered kanji. The server schema intentionally wraps
        // pairs in a row object, matching the browser extension wire shape.
        IReadOnlyList<TranslateBatchRubyPair>? rubyPairs = null;
        IReadOnlyList<AiRubyPair>? sourceRubyPairs = request.RubyPairs;
        if (sourceRubyPairs is { Count: > 0 })
        {
            var wirePairs = new List<TranslateBatchRubyPair>(sourceRubyPairs.Count);
            foreach (var pair in sourceRubyPairs)
            {
                // Pairs with a blank kanji or reading are dropped. If none remain, RubyPairs is
                // sent as null rather than an empty list.
                if (string.IsNullOrWhiteSpace(pair.Kanji) ||
                    string.IsNullOrWhiteSpace(pair.Reading))
                {
                    continue;
                }

                wirePairs.Add(new TranslateBatchRubyPair(
                    pair.Kanji,
                    pair.Reading,
                    pair.Thai));
            }

            if (wirePairs.Count > 0)
            {
                rubyPairs = wirePairs;
            }
        }

        string styleId = request.Style?.Id ?? "general";
        bool preview = request.IsPreview;
        bool liveGameRegion = request.IsLiveGameRegion;
        bool browserDom = request.IsBrowserDom;
        bool screenReader = request.IsScreenReader;
        // Screen-reader, preview and live-region requests all turn off server memory and every
        // persistence flag for this call.
        bool unchangedReview = preview || liveGameRegion || screenReader;
        string? sourceKindWire = screenReader ? "ScreenReader"
            : preview ? "LivePreview"
            : liveGameRegion ? "GameRegionOcr"
            : browserDom ? "BrowserDom"
            : null;
        string? captureMethodWire = screenReader ? "AiOcrRegion"
            : preview ? "ManualInput"
            : liveGameRegion ? "AiOcrRegion"
            : browserDom ? "DomText"
            : null;
        // Screen-reader captures also take the live game-region request flags.
        string? originWire = screenReader ? "desktop_screen_reader"
            : preview ? "desktop_preview"
            : liveGameRegion ? "desktop_game_region"
            : browserDom ? "chrome_extension"
            : s_browserRelayBilling.Value ? BrowserRelayOrigin
            : null;
        // The OR comes after the wire labels on purpose. Screen-reader keeps its own labels but
        // still gets the game-region metadata and auto-detect flags below.
        liveGameRegion |= screenReader;
        string? providerHintWire = preview ? "preview_race"
            : browserDom ? "auto_dom"
            : null;
        IReadOnlyList<string>? providerHintOrderWire = preview
            ? ["opentyphoon", "openai"]
            : null;
        _logger?.Info(
            $"[cloud-translate] style={styleId} sourceLang={request.SourceLang ?? "(auto)"} " +
            $"source={(liveGameRegion ? "game_selected_ocr" : preview ? "live_preview" : "default")}");

        var batchReq = new TranslateBatchRequest(
            StyleId: styleId,
            TargetLang: string.IsNullOrWhiteSpace(request.TargetLang) ? "th" : request.TargetLang,
            DeviceId: _license.DeviceId,
            Items: new[]
            {
                new TranslateBatchItemRequest(
                    ClientId: "single-0",
                    SourceText: request.SourceText,
                    SourceLang: null,
                    SourceLangConfidence: null,
                    NormalizedSourceText: null,
                    TextSource: null,
                    OcrConfidence: null,
                    IsTranslatable: null,
                    SkipReason: null,
                    ContextHint: null,
                    RubyPairs: rubyPairs),
            },
            SourceLang: request.SourceLang,
            Mode: ResolveBackendMode(),
            SourceKind: sourceKindWire,
            CaptureMethod: captureMethodWire,
            Origin: originWire,
            ProviderHint: null,
            ProviderMode: providerHintWire,
            ContextHint: null,
            IncludeUnchanged: preview ? true : null,
            UseTranslationMemory: unchangedReview ? false : null,
            PersistServerCache: unchangedReview ? false : null,
            PersistTextRecords: unchangedReview ? false : null,
            FallbackProviders: providerHintOrderWire,
            SourceMetadata: liveGameRegion ? true : null,
            AutoDetectSourceLanguage: liveGameRegion ? true : null,
            DomRequestId: browserDom ? request.DomRequestId : null);

        try
        {
            TranslateBatchResponse cloudResponse =
                await _api.TranslateBatchAsync(batchReq, ct).ConfigureAwait(false);
            _heartbeat?.NoteActivity();
            TranslateBatchItemResult? item = cloudResponse.Items.Count > 0 ? cloudResponse.Items[0] : null;
            if (item is null) return new AiTranslationResult(string.Empty, false, "EMPTY_BATCH_RESPONSE");
            // A skip returns an empty failure with no text. An item error returns the source text
            // along with its code.
            if (item.Provider == "skip") return new AiTranslationResult(string.Empty, false, "SKIP");
            if (item.Provider == "error")
            {
                string code = item.Error?.Code ?? "ERROR";
                _logger?.Warn("cloud item error: " + code + " - " + item.Error?.Message);
                return new AiTranslationResult(item.SourceText, false, code);
            }
            // A success identical to the source after trimming is downgraded to
            // TRANSLATION_UNCHANGED, the same guard the batch path applies.
            if (!string.IsNullOrEmpty(item.TranslatedText)
                && string.Equals(item.TranslatedText.Trim(), item.SourceText.Trim(), StringComparison.Ordinal))
            {
                _logger?.Warn($"cloud single-item identity returned for: \"{item.SourceText}\"");
                return new AiTranslationResult(string.Empty, false, "TRANSLATION_UNCHANGED");
            }
            return new AiTranslationResult(item.TranslatedText, true, null);
        }
        catch (ApiException ex)
        {
            return HandleApiException(ex);
        }
    }

    /// <summary>
    /// Server-only cheap translate lookup. This pass deliberately does not call
    /// providers; callers use a null return as "fall through to /translate/batch".
    /// </summary>
    public async Task<IReadOnlyList<CloudTranslationLookupResult>?> LookupAsync(
        IReadOnlyList<CloudTranslationItem> items,
        string styleId,
        CancellationToken ct = default)
    {
        if (items is null || items.Count == 0) return Array.Empty<CloudTranslationLookupResult>();
        // A null return means "use /translate/batch". An empty list means there was nothing to
        // look up.
        if (!IsConfigured || _quotaHalted) return null;
        string deviceId = _license.DeviceId;

        var requestItems = new List<TranslateLookupItemRequest>(items.Count);
        foreach (var item in items)
        {
            if (string.IsNullOrEmpty(item.SourceText)) continue;
            requestItems.Add(new TranslateLookupItemRequest(
                ClientId: item.ClientId,
                SourceText: item.SourceText,
                SourceLang: item.SourceLang,
                NormalizedSourceText: item.NormalizedSourceText,
                ContextHint: item.ContextHint));
        }
        if (requestItems.Count == 0) return Array.Empty<CloudTranslationLookupResult>();

        // The lookup target follows the same rule as the batch path, which honours the relay target.
        var req = new TranslateLookupRequest(styleId, BatchTargetLang(), requestItems, PickCommonSourceLang(requestItems), null, deviceId);
        try
        {
            var response = await _api.TranslateLookupAsync(req, ct).ConfigureAwait(false);

            if (response is null || response.Items is null)
            {
                return Array.Empty<CloudTranslationLookupResult>();
            }

            var out_ = new List<CloudTranslationLookupResult>(response.Items.Count);
            foreach (var r in response.Items)
            {
                out_.Add(new CloudTranslationLookupResult(
                    r.ClientId,
                    r.Hit,
                    r.TranslatedText,
                    r.HitSource,
                    r.Provider,
                    r.SourceLang,
                    r.NormalizedText,
                    r.Quality));
            }
            return out_;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (ApiException ex)
        {
            _logger?.Warn(
                $"CloudTranslator.LookupAsync: ApiException {ex.StatusCode} {ex.Code} — " +
                $"falling through to /translate/batch");
            return null;
        }
        catch (Exception ex)
        {
            _logger?.Warn(
                $"CloudTranslator.LookupAsync: {ex.GetType().Name}: {ex.Message} — " +
                $"falling through to /translate/batch");
            return null;
        }
    }

    /// <summary>
    /// Source language shared by every lookup item, or null when any item has
    /// none or the items disagree.
    /// </summary>
    private static string? PickCommonSourceLang(IReadOnlyList<TranslateLookupItemRequest> items)
    {
        string? common = null;
        foreach (var item in items)
        {
            if (string.IsNullOrEmpty(item.SourceLang)) return null;
            if (common is null) common = item.SourceLang;
            else if (!string.Equals(common, item.SourceLang, StringComparison.Ordinal)) return null;
        }
        return common;
    }

    /// <summary>
    /// Realtime-path default overload. Identical to the explicit-timeout
    /// shape below but with <see cref="RealtimeChunkTimeout"/> baked in so
    /// overlay refresh / region translate / dev harness don't have to know
    /// about the variant — they get the responsive 10 s budget for free.
    /// Debug-capture callers should use the explicit overload with
    /// <see cref="DebugCaptureChunkTimeout"/>.
    /// </summary>
    public Task<IReadOnlyList<CloudTranslationResult>> TranslateBatchAsync(
        IReadOnlyList<CloudTranslationItem> items,
        string styleId,
        CancellationToken ct = default)
    {
        return TranslateBatchAsync(items, styleId, RealtimeChunkTimeout, ct);
    }

    /// <summary>
    /// Translate a heterogeneous batch. Items in the same batch may have different
    /// <c>textSource</c> types (e.g. OCR for the bright spot, DumpText for the rest) —
    /// the server uses <c>TextSourceType.AiOcrRegion</c> to decide whether to apply
    /// any DumpText-specific heuristic fallback.
    ///
    /// Failure mode: per-item identity fallback so the overlay never ends up with
    /// missing rows — same contract as the desktop client.
    /// </summary>
    public async Task<IReadOnlyList<CloudTranslationResult>> TranslateBatchAsync(
        IReadOnlyList<CloudTranslationItem> items,
        string styleId,
        TimeSpan perChunkTimeout,
        CancellationToken ct = default)
    {
        if (items == null || items.Count == 0) return Array.Empty<CloudTranslationResult>();

        bool thaiTarget = IsThaiTarget(BatchTargetLang());
        var pre = new List<CloudTranslationResult>(items.Count);
        var pending = new List<CloudTranslationItem>(items.Count);
        var seenPending = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            if (string.IsNullOrEmpty(item.SourceText))
            {
                pre.Add(new CloudTranslationResult(
                    item.ClientId, item.SourceText, string.Empty, "empty", "none", false));
                continue;
            }
            // Local stores hold Thai strings keyed without language. For a non-Thai relay target
            // they are bypassed so a Thai answer is never served for another language.
            if (thaiTarget && _commonDict is not null && _commonDict.TryLookup(item.SourceText, out string? localTh))
            {
                pre.Add(new CloudTranslationResult(
                    item.ClientId, item.SourceText, localTh!, "local_dictionary", "local", false));
                continue;
            }
            if (thaiTarget && _memory is not null)
            {
                try
                {
                    TranslationMemoryEntry? memoryTh = _memory.Find(styleId, item.SourceText);
                    // A memory entry equal to its source after trimming is ignored and the item
                    // goes to the API. This keeps a cached identity from posing as a translation.
                    if (memoryTh is not null
                        && !string.IsNullOrEmpty(memoryTh.TranslatedText)
                        && !string.Equals(
                            memoryTh.TranslatedText.Trim(),
                            item.SourceText.Trim(),
                            StringComparison.Ordinal))
                    {
                        pre.Add(new CloudTranslationResult(
                            item.ClientId, item.SourceText, memoryTh.TranslatedText, $"local:{memoryTh.SourceType}", "local", false));
                        continue;
                    }
                }
                catch { /* cache read failure is non-fatal */ }
            }
            // Dedupe noisy repeated meter / counter text when the SAME string
            // appears within one OCR batch (e.g. live-game damage numbers).
            if (seenPending.Add(item.SourceText))
            {
                pending.Add(item);
            }
        }

        // Every item was resolved locally or was empty. Matching by clientId is enough here
        // because nothing was deduped away in this case.
        if (pending.Count == 0) return Reorder(items, pre, byClientId: true);

        // Quota-halted short-circuit
        if (_quotaHalted || !IsConfigured)
        {
            IEnumerable<CloudTranslationResult> soft = pending.Select(m =>
                new CloudTranslationResult(
                    m.ClientId, m.SourceText, m.SourceText, "fallback", "none", false));
            // The deduped duplicates are still missing from this list. Reorder with byClientId
            // false lets them copy their twin's fallback row by source text.
            return Reorder(items, pre.Concat(soft), byClientId: false);
        }

        var merged = new List<CloudTranslationResult>(pre.Count + pending.Count);
        merged.AddRange(pre);
        var importRows = new List<PackImportRow>();

        // Pending items go out in chunks of MaxBatchItems. For example, 23 pending items become
        // chunks of 10, 10 and 3, each with its own timeout.
        for (int offset = 0; offset < pending.Count; offset += MaxBatchItems)
        {
            ct.ThrowIfCancellationRequested();

            // Mid-batch quota trip: server flipped to FAIR_USE_LIMIT in an earlier chunk.
            // Stop sending and identity-fill the rest of the queue without dispatching.
            if (_quotaHalted)
            {
                for (int j = offset; j < pending.Count; j++)
                {
                    var m = pending[j];
                    merged.Add(new CloudTranslationResult(
                        m.ClientId, m.SourceText, m.SourceText, "fallback", "none", false));
                }
                break;
            }

            int take = Math.Min(MaxBatchItems, pending.Count - offset);
            var chunk = pending.GetRange(offset, take);

            // Batch-level sourceLang: the value every item in the chunk shares.
            // When any item lacks one or the items disagree it stays null, so the
            // engine routes each row by its own sourceLang.
            string? chunkSourceLang = ComputeDominantSourceLang(chunk);
            string chunkLangDist = FormatChunkLangDist(chunk);
            _logger?.Info(
                $"cloud chunk: items={chunk.Count} lang_dist={chunkLangDist} " +
                $"batch_source_lang={chunkSourceLang ?? "(mixed/null)"}");

            // Diagnostic: confirm what we're sending. Critical for figuring out
            // why translations come back unchanged — if this line shows an unexpected
            // textSource (Unknown/Ui style), the apply-path upstream is the bug; if
            // it shows OCR but still the original text comes back, the cloud path
            // is broken.
            _logger?.Info($"CloudTranslate: request chunk={chunk.Count} style={styleId} timeout={perChunkTimeout.TotalSeconds:F0}s sourceLang={chunkSourceLang ?? "(mixed/null)"}");

            // Per-chunk request/response dump. Captures the exact fields that
            // decide provider + cache + effective sourceLang on the server, so
            // a postmortem of provider=fallback / cache=none can be done from
            // logs alone without redeploying. Sensitive content (the translated
            // text body) is snipped at 300 chars — enough to identify which row
            // matched, not enough to exfiltrate full game text into log files.
            string firstItemTrace = string.Empty;
            try
            {
                _logger?.Info(
                    $"[translate-request] mode={styleId} count={chunk.Count} " +
                    $"sourceLang={chunkSourceLang ?? "(none)"} targetLang={BatchTargetLang()}");
                for (int i = 0; i < chunk.Count; i++)
                {
                    var it = chunk[i];
                    if (i == 0)
                        firstItemTrace = $"id={it.ClientId} textSource={it.TextSourceType ?? "(none)"}";
                    _logger?.Info(
                        $"[translate-request] item[{i}] id={it.ClientId} " +
                        $"textSource={it.TextSourceType ?? "(none)"} " +
                        $"sourceLang={it.SourceLang ?? "(none)"} " +
                        $"contextHint={it.ContextHint ?? "(none)"} " +
                        $"textLen={it.SourceText?.Length ?? 0} " +
                        $"text=\"{SnipPayload(it.SourceText)}\"");
                }
            }
            catch { /* dev-diagnostic path — never propagate */ }

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout is per chunk, not for the whole call. Three chunks at 10 s can take up
            // to about 30 s in total.
            linked.CancelAfter(perChunkTimeout);
            var chunkSw = Stopwatch.StartNew();
            TranslateBatchResponse resp;
            try
            {
                resp = await SendChunkWithContractFallbackAsync(
                    chunk, styleId, chunkSourceLang, perChunkTimeout, linked.Token).ConfigureAwait(false);
                _heartbeat?.NoteActivity();
                chunkSw.Stop();
                _logger?.Info($"CloudTranslate: response results={resp.Items.Count} elapsedMs={chunkSw.ElapsedMilliseconds}");

                // Response-side per-item dump. Mismatched counts and missing
                // clientIds still cause identity fallback below.
                try
                {
                    int okCount = 0, skipCount = 0, errCount = 0, identityCount = 0, emptyCount = 0;
                    foreach (var r in resp.Items)
                    {
                        if (string.Equals(r.Provider, "skip", StringComparison.Ordinal)) skipCount++;
                        else if (string.Equals(r.Provider, "error", StringComparison.Ordinal)) errCount++;
                        else if (string.IsNullOrEmpty(r.TranslatedText)) emptyCount++;
                        else if (!string.IsNullOrEmpty(r.TranslatedText)
                              && string.Equals(r.TranslatedText.Trim(), r.SourceText.Trim(), StringComparison.Ordinal))
                            identityCount++;
                        else okCount++;
                    }
                    _logger?.Info(
                        $"[translate-response] items={resp.Items.Count} ok={okCount} " +
                        $"skip={skipCount} error={errCount} identity={identityCount} empty={emptyCount} " +
                        $"first=({firstItemTrace})");

                    for (int i = 0; i < resp.Items.Count; i++)
                    {
                        var r = resp.Items[i];
                        string semantic = r.Provider == "skip"
                            ? (r.SkipReason ?? "(none)")
                            : (r.Error?.Code ?? "(none)");
                        _logger?.Info(
                            $"[translate-response] item[{i}] id={r.ClientId} " +
                            $"provider={r.Provider ?? "(none)"} " +
                            $"cache={r.Cache ?? "(none)"} " +
                            $"sourceLang={r.SourceLang ?? "(none)"} " +
                            $"translatedLen={r.TranslatedText?.Length ?? 0} " +
                            $"reason={semantic} " +
                            $"translated=\"{SnipPayload(r.TranslatedText)}\"");
                    }
                }
                catch { /* dev-diagnostic path — never propagate */ }
            }
            catch (OperationCanceledException) when (linked.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                _logger?.Warn($"CloudTranslate: timeout chunk={chunk.Count} timeoutSec={perChunkTimeout.TotalSeconds:F0}");
                foreach (var m in chunk)
                    merged.Add(new CloudTranslationResult(
                        m.ClientId, m.SourceText, m.SourceText, "timeout", "none", false));
                continue;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                _logger?.Info($"CloudTranslate: cancelled chunk={chunk.Count}");
                throw;
            }
            catch (ApiException ex)
            {
                // This is called for its side effects only: the quota halt and the QuotaExceeded,
                // LicenseLapsed or RateLimited events. Its return value is not used on the batch
                // path.
                HandleApiException(ex);
                string prov = ex.Code == "RATE_LIMITED" || ex.Code == "TOO_MANY_REQUESTS"
                    ? "rate_limited"
                    : $"error:{ex.Code}";
                _logger?.Warn($"CloudTranslate: api_error chunk={chunk.Count} code={ex.Code} status={ex.StatusCode}");
                foreach (var m in chunk)
                    merged.Add(new CloudTranslationResult(
                        m.ClientId, m.SourceText, m.SourceText, prov, "none", false));
                continue;
            }

            // Index server results by clientId so out-of-order or partial responses still
            // map back deterministically. The user-facing semantic is documented in
            // CloudTranslationResult.ClientId.
            var byClientId = resp.Items.ToDictionary(r => r.ClientId);
            foreach (var m in chunk)
            {
                if (!byClientId.TryGetValue(m.ClientId, out var r))
                {
                    merged.Add(new CloudTranslationResult(
                        m.ClientId, m.SourceText, m.SourceText, "missing", "none", false));
                    continue;
                }

                // Server-side skip is the single-source-of-truth "stay silent" signal:
                // the decision engine has determined these source texts are non-translatable
                // (English, numeric, symbol-only, etc.). The Mac drops them from the overlay
                // entirely — no rendering, no cache pollution, no translation memory save.
                if (r.Provider == "skip")
                {
                    // A skipped row shows "-" with SaveLocal false, so it is never written to
                    // memory whatever the server sent.
                    merged.Add(new CloudTranslationResult(
                        m.ClientId,
                        m.SourceText,
                        "-",
                        "skip",
                        "none",
                        false,
                        HitSource: r.HitSource ?? "skip",
                        SourceLang: r.SourceLang,
                        NormalizedText: r.NormalizedText,
                        Quality: null,
                        SkipReason: r.SkipReason,
                        Warnings: r.Warnings));
                    continue;
                }

                // Server-side per-item error: backend ships error.code/message even
                // when the row could not be translated (provider outage, weak_source
                // guard, append_guard, etc.). Translate those into the same identity
                // pass-through the Mac always used so the overlay never has stale
                // prior-frame text leaking through.
                if (r.Provider == "error")
                {
                    string ec = r.Error?.Code ?? "ERROR";
                    string prov = string.Equals(ec, "TRANSLATION_UNCHANGED", StringComparison.Ordinal)
                        ? "untranslated"
                        : "error";
                    _logger?.Warn($"cloud item {prov} {m.ClientId}: {ec} - {r.Error?.Message}");
                    _logger?.Info(
                        $"CloudTranslate: item_failed clientId={m.ClientId} provider={prov} " +
                        $"cache=none source=\"{Snip(m.SourceText)}\"");
                    // Failed rows also render "-" rather than the source. Only
                    // TRANSLATION_UNCHANGED is relabelled "untranslated".
                    merged.Add(new CloudTranslationResult(
                        m.ClientId, m.SourceText, "-", prov, "none", false));
                    continue;
                }

                // Mac-parity identity guard: if the server claims success but the
                // translation is byte-equal to the source (with whitespace
                // normalization), treat it as a soft failure so the overlay
                // doesn't display "translated" text that's really just the
                // original. The cache flag is dropped to "none" too.
                if (!string.IsNullOrEmpty(r.TranslatedText)
                    && string.Equals(r.TranslatedText.Trim(), r.SourceText.Trim(), StringComparison.Ordinal))
                {
                    _logger?.Warn($"cloud item identity {m.ClientId}: \"{r.SourceText}\" returned unchanged");
                    _logger?.Info(
                        $"CloudTranslate: item_failed clientId={m.ClientId} provider=invalid_identity " +
                        $"cache=none source=\"{Snip(m.SourceText)}\"");
                    merged.Add(new CloudTranslationResult(
                        m.ClientId, m.SourceText, "-", "invalid_identity", "none", false));
                    continue;
                }

                merged.Add(new CloudTranslationResult(
                    m.ClientId,
                    m.SourceText,
                    r.TranslatedText,
                    r.Provider,
                    r.Cache,
                    r.SaveLocal,
                    r.HitSource,
                    r.SourceLang,
                    r.NormalizedText,
                    r.Quality,
                    r.SkipReason,
                    r.Warnings));

                // Batch the local memory writes — same shape as the desktop client so
                // the next OCR session sees consistent hits regardless of which side
                // the cache was populated from. Thai target only: this translator
                // is shared between the desktop app (Thai) and the browser relay,
                // and a Japanese answer must never enter a Thai-keyed memory.
                if (thaiTarget && r.SaveLocal && _memory is not null && !string.IsNullOrEmpty(r.SourceText))
                {
                    importRows.Add(new PackImportRow(
                        StyleId: styleId,
                        SourceText: r.SourceText,
                        TranslatedText: r.TranslatedText,
                        SourceType: $"Cloud:{r.Provider}"));
                }
            }
        }

        if (importRows.Count > 0 && _memory is not null)
        {
            // A failed memory write is logged and swallowed, so the translations already merged
            // are still returned.
            try { _memory.BulkImport(importRows); }
            catch (Exception ex) { _logger?.Warn("cloud cache batch-save failed: " + ex.Message); }
        }

        return Reorder(items, merged, byClientId: false);
    }

    private async Task<TranslateBatchResponse> SendChunkWithContractFallbackAsync(
        IReadOnlyList<CloudTranslationItem> chunk,
        string styleId,
        string? batchSourceLang,
        TimeSpan perChunkTimeout,
        CancellationToken ct)
    {
        bool stripContextHint = false;

        // The loop only repeats through the context-hint catch below, so it runs at most twice.
        while (true)
        {
            TranslateBatchRequest req = BuildBatchRequest(chunk, styleId, batchSourceLang, stripContextHint);
            try
            {
                // The HTTP timeout is set 5 s longer than the linked token's deadline. The
                // per-chunk cancellation therefore fires first and the timeout catch in the caller
                // applies.
                return await _api.TranslateBatchAsync(
                    req,
                    ct,
                    perChunkTimeout + TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            }
            catch (ApiException ex) when (!stripContextHint && IsContextHintRejection(ex))
            {
                _logger?.Warn(
                    $"cloud batch contract retry: stripping context_hint after backend rejected it " +
                    $"(code={ex.Code} status={ex.StatusCode} message={ShortMessage(ex.Message)})");
                stripContextHint = true;
            }
        }
    }

    private TranslateBatchRequest BuildBatchRequest(
        IReadOnlyList<CloudTranslationItem> chunk,
        string styleId,
        string? batchSourceLang,
        bool stripContextHint)
    {
        string? chunkSourceKindWire = null;
        string? chunkCaptureMethodWire = null;
        string? originWire = null;
        string? chunkLiveProviderHintWire = null;
        string? chunkLiveProviderModeWire = null;
        bool liveGameRegion = false;
        foreach (var item in chunk)
        {
            string textSource = (item.TextSourceType ?? string.Empty).ToLowerInvariant();
            // A DOM-type item settles the whole chunk as BrowserDom and stops the scan. The OCR
            // branches below do not break, so the last OCR-type item decides among them. Items
            // with an unrecognised textSource leave the previous values in place.
            if (textSource is "ui_dump" or "dom" or "browser_dom" or "extension_dom")
            {
                // Desktop BrowserDom capture wire (see
                // native/desktop/overlay_batch.rs). Producer sends
                // ui_dump today; keep the extension aliases for compatibility.
                chunkSourceKindWire = "BrowserDom";
                chunkCaptureMethodWire = "DomText";
                originWire = "chrome_extension";
                chunkLiveProviderHintWire = null;
                chunkLiveProviderModeWire = "auto_dom";
                liveGameRegion = false;
                break;
            }
            else if (textSource == "game_region_ocr")
            {
                chunkSourceKindWire = "GameRegionOcr";
                chunkCaptureMethodWire = "AiOcrRegion";
                originWire = "desktop_game_region";
                chunkLiveProviderHintWire = null;
                chunkLiveProviderModeWire = "auto_region";
                // Only game_region_ocr sets liveGameRegion. That disables server memory and
                // caching and turns on source metadata and auto-detect for the whole chunk.
                liveGameRegion = true;
            }
            else if (textSource is "ocr" or "debug_capture_ocr" or "region_ocr")
            {
                chunkSourceKindWire = "RegionCapture";
                chunkCaptureMethodWire = "OCR";
                originWire = "desktop_region";
                chunkLiveProviderHintWire = null;
                chunkLiveProviderModeWire = "auto_region";
            }
        }

        // Only fill the relay origin when no capture path assigned one. Inside
        // the browser-relay billing scope the relayed batches are marked with
        // their own origin.
        originWire ??= s_browserRelayBilling.Value ? BrowserRelayOrigin : null;

        // DIAGNOSTIC: for any recognised capture path, trace the settled wire
        // fields together with the chunk's most frequent source language.
        if (chunkSourceKindWire != null || chunkLiveProviderModeWire != null)
        {
            try
            {
                var langCounts = new Dictionary<string, int>();
                foreach (var item in chunk)
                {
                    string lang = (item.SourceLang ?? string.Empty).ToLowerInvariant();
                    if (string.IsNullOrEmpty(lang) || lang == "auto" || lang == "und") continue;
                    langCounts[lang] = langCounts.TryGetValue(lang, out int c) ? c + 1 : 1;
                }
                // Find top sourceLang by count; a tie prefers "en".
                string? topLang = null;
                int topCount = -1;
                foreach (var kvp in langCounts)
                {
                    // Ties go to "en" only when "en" is reached after the current leader. When
                    // "en" is seen first, the other key must strictly exceed its count to replace
                    // it.
                    if (kvp.Value > topCount || (kvp.Value == topCount && kvp.Key == "en"))
                    {
                        topLang = kvp.Key;
                        topCount = kvp.Value;
                    }
                }
                Trace.WriteLine(
                    $"[desktop-translate-request] sourceKind={chunkSourceKindWire ?? "(none)"} " +
                    $"captureMethod={chunkCaptureMethodWire ?? "(none)"} " +
                    $"origin={originWire ?? "(none)"} " +
                    $"providerHint={chunkLiveProviderHintWire ?? "(none)"} " +
                    $"providerMode={chunkLiveProviderModeWire ?? "(none)"} " +
                    $"sourceLang={topLang ?? "(none)"} " +
                    $"items={chunk.Count}");
            }
            catch { /* diagnostic must not throw */ }
        }

        string styleIdForBatch = styleId;
        string? resolvedBackendMode = ResolveBackendMode();
        return new TranslateBatchRequest(
            StyleId: styleIdForBatch,
            // snake_case keys must be present even when null so the backend DTO's
            // whitelist validation doesn't reject the request as MALFORMED_INPUT.
            TargetLang: BatchTargetLang(),
            DeviceId: _license.DeviceId,
            Items: chunk.Select(m => new TranslateBatchItemRequest(
                ClientId: m.ClientId,
                SourceText: m.SourceText,
                SourceLang: m.SourceLang,                    // Thai | EN | null, per-item from Mac detection
                SourceLangConfidence: m.SourceLangConfidence,
                NormalizedSourceText: m.NormalizedSourceText,
                TextSource: m.TextSourceType,
                OcrConfidence: m.OcrConfidence,
                IsTranslatable: m.IsTranslatable,
                SkipReason: m.SkipReason,
                // OCR-scene prior should outlive the first chunk without
                // teaching the model stale glossary text on DOM/manual batches.
                ContextHint: stripContextHint ? null : m.ContextHint,
                RubyPairs: null)).ToArray(),
            // Batch-level source_lang overrides per-item; we keep both. The server
            // uses the batch value as the canonical hint and falls back to per-item
            // when the batch is null (mixed-script chunks).
            SourceLang: batchSourceLang,
            Mode: resolvedBackendMode,
            SourceKind: chunkSourceKindWire,
            CaptureMethod: chunkCaptureMethodWire,
            Origin: originWire,
            ProviderHint: chunkLiveProviderHintWire,
            ProviderMode: chunkLiveProviderModeWire,
            ContextHint: null,
            // The OCR/live-game path is the surface where V1.5 polluted
            // results were observed. Recheck translation memory instead of
            // hiding that pollution behind a previous exact hit.
            IncludeUnchanged: null,
            UseTranslationMemory: liveGameRegion ? false : null,
            PersistServerCache: liveGameRegion ? false : null,
            PersistTextRecords: liveGameRegion ? false : null,
            FallbackProviders: null,
            SourceMetadata: liveGameRegion ? true : null,
            // Both live game-region surfaces — Mac 精度 OCR and the Chrome
            // Translate relay — auto-detect like the extension's aiOcr.js
            // DOM path. Left off, the server's requested sourceLang=null
            // resolves to the X-Api-Key plan default ("th"), classifies
            // every batch as target_match, and the OCR image Thai can
            // never translate. Single-language DOM batches still see
            // requested-null, so that path is unchanged.
            AutoDetectSourceLanguage: liveGameRegion ? true : null);
    }

    /// <summary>
    /// This matches a rejection only on status 400 or 422 and an exact ordinal substring of the
    /// server's message. Other wording is not treated as a context-hint rejection.
    /// </summary>
    public static bool IsContextHintRejection(ApiException? ex)
    {
        if (ex is null) return false;
        if (ex.StatusCode is not (400 or 422)) return false;

        string message = ex.Message ?? string.Empty;
        return message.Contains("context_hint should not exist", StringComparison.Ordinal);
    }

    private static string ShortMessage(string? msg)
    {
        if (string.IsNullOrEmpty(msg)) return string.Empty;
        return msg.Length <= 200 ? msg : msg[..200] + "…";
    }

    /// <summary>
    /// The item-level sourceLang shared by every item in the chunk, or null when
    /// the chunk is empty, any item has no sourceLang, or the items disagree.
    /// The result is sent as the batch-level source_lang.
    /// </summary>
    private static string? ComputeDominantSourceLang(IReadOnlyList<CloudTranslationItem> chunk)
    {
        // The engine's contract: batch-level source_lang MUST be consistent
        // across the chunk for it to take effect. Any internal mix → null
        // (engine will run per-row routing for mixed batches).
        string? chunkLang = null;
        foreach (var item in chunk)
        {
            // A single item with no sourceLang makes the whole chunk batch-level null, even if
            // every other item agrees.
            if (string.IsNullOrEmpty(item.SourceLang)) return null;
            if (chunkLang is null) chunkLang = item.SourceLang;
            else if (!string.Equals(chunkLang, item.SourceLang, StringComparison.Ordinal)) return null;
        }
        return chunkLang;
    }

    /// <summary>
    /// Render a chunk's per-item sourceLang distribution as a one-line,
    /// log-friendly summary like <c>"en=120 ja=108 (none)=8"</c>, most
    /// frequent first.
    /// </summary>
    private static string FormatChunkLangDist(IReadOnlyList<CloudTranslationItem> chunk)
    {
        if (chunk.Count == 0) return "(empty)";
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var item in chunk)
        {
            // Missing languages are counted under "(none)". For example, ja, ja, null gives "ja=2
            // (none)=1".
            string key = string.IsNullOrEmpty(item.SourceLang) ? "(none)" : item.SourceLang!;
            counts[key] = counts.TryGetValue(key, out int v) ? v + 1 : 1;
        }
        return string.Join(' ', counts.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key}={kv.Value}"));
    }

    private AiTranslationResult HandleApiException(ApiException ex)
    {
        _logger?.Warn($"cloud batch failed: {ex.Code} - {ex.Message}");

        switch (ex.Code)
        {
            // Quota: both codes halt further calls until ResetQuotaHalt.
            case "FAIR_USE_LIMIT":
            // TRANSLATION_QUOTA_EXCEEDED is reported under the FAIR_USE_LIMIT label too, so
            // subscribers see one message shape for both quota codes.
            case "TRANSLATION_QUOTA_EXCEEDED":
                string? quotaWindow = null;
                string? quotaLimit = null;
                string? quotaUsed = null;
                // Details values may be strings or numbers, so non-string values fall back to
                // their JSON text. Any missing field prints as "?".
                if (ex.Details is { } details)
                {
                    if (details.TryGetValue("window", out var el))
                        quotaWindow = el.ValueKind == JsonValueKind.String ? el.GetString() : el.ToString();
                    if (details.TryGetValue("limit_chars", out el))
                        quotaLimit = el.ToString();
                    if (details.TryGetValue("used_chars", out el))
                        quotaUsed = el.ToString();
                }
                string quotaMsg = $"FAIR_USE_LIMIT (window={quotaWindow ?? "?"}, used={quotaUsed ?? "?"}/{quotaLimit ?? "?"})";
                // First-hit halt: future TranslateAsync / TranslateBatchAsync calls
                // skip the network entirely. The user-facing modal is raised
                // by MainWindow's QuotaExceeded subscriber.
                _quotaMessage = quotaMsg;
                _quotaHalted = true;
                QuotaExceeded?.Invoke(this, quotaMsg);
                return new AiTranslationResult(string.Empty, false, quotaMsg);

            // Access refused or entitlement lost: surface to the shell.
            case "FORBIDDEN":
            case "LICENSE_EXPIRED":
            case "DEVICE_LIMIT_EXCEEDED":
                LicenseLapsed?.Invoke(this, ex.Code);
                return new AiTranslationResult(string.Empty, false, ex.Code);

            case "RATE_LIMITED":
            case "TOO_MANY_REQUESTS":
                // When the server sends no retry delay the event carries "0s".
                RateLimited?.Invoke(this, $"{ex.RetryAfterSeconds ?? 0}s");
                return new AiTranslationResult(string.Empty, false, ex.Code);

            case "AUTH_INVALID":
                LicenseLapsed?.Invoke(this, ex.Code);
                return new AiTranslationResult(string.Empty, false, ex.Code);

            default:
                return new AiTranslationResult(string.Empty, false, ex.Code);
        }
    }

    /// <summary>
    /// Restore caller's input order + length on the way out. Results are looked up
    /// by <c>ClientId</c> first; unless <paramref name="byClientId"/> is set, items
    /// without their own result fall back to the first result with the same source
    /// text (duplicates that were deduped before dispatch). Anything else becomes
    /// a "missing" identity row.
    /// </summary>
    private static IReadOnlyList<CloudTranslationResult> Reorder(
        IReadOnlyList<CloudTranslationItem> input,
        IEnumerable<CloudTranslationResult> results,
        bool byClientId = false)
    {
        var byClientIdMap = new Dictionary<string, CloudTranslationResult>(StringComparer.Ordinal);
        var bySource = new Dictionary<string, CloudTranslationResult>(StringComparer.Ordinal);
        foreach (var r in results)
        {
            // The indexer rather than Add means a repeated ClientId keeps the last result instead
            // of throwing.
            byClientIdMap[r.ClientId] = r;
            // TryAdd keeps the first result for a given source text, so a later duplicate cannot
            // overwrite the row that deduped items copy from.
            bySource.TryAdd(r.SourceText, r);
        }

        var ordered = new List<CloudTranslationResult>(input.Count);
        foreach (var item in input)
        {
            if (byClientIdMap.TryGetValue(item.ClientId, out var byIdMatch))
            {
                ordered.Add(byIdMatch);
                continue;
            }
            // Items dropped by the in-batch dedupe have no result of their own. They copy the
            // first result with the same source text but keep their own ClientId. Only the six
            // basic fields carry over; HitSource, Quality, SkipReason and Warnings are left at
            // their defaults.
            if (!byClientId && bySource.TryGetValue(item.SourceText, out var match))
            {
                ordered.Add(new CloudTranslationResult(
                    item.ClientId,
                    item.SourceText,
                    match.TranslatedText,
                    match.Provider,
                    match.Cache,
                    match.SaveLocal));
            }
            else
            {
                // Last resort when neither the clientId nor the source text matched: the row
                // echoes its own source marked "missing", so the output always has exactly one row
                // per input item, in input order.
                ordered.Add(new CloudTranslationResult(
                    item.ClientId,
                    item.SourceText,
                    item.SourceText,
                    "missing",
                    "none",
                    false));
            }
        }
        return ordered;
    }

    /// <summary>Output-friendly single-line preview of arbitrary text for strict logs.</summary>
    private static string Snip(string s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        string t = s.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        // Control whitespace is flattened so each logged preview stays on one line. For example,
        // an 81-character source logs its first 80 characters plus "…".
        return t.Length <= 80 ? t : t.Substring(0, 80) + "…";
    }

    /// <summary>
    /// Longer-preview variant of <see cref="Snip"/> for the per-item dump in
    /// <see cref="TranslateBatchAsync"/>. 300-char cap matches the existing
    /// <c>[decision-debug]</c> snippet length and is enough to identify which
    /// row in the server's <c>translation_records</c> table corresponds to
    /// what came back, without exfiltrating the full game script into log
    /// transports.
    /// </summary>
    private static string SnipPayload(string? s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        string t = s.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        return t.Length <= 300 ? t : t.Substring(0, 300) + "…";
    }

}
