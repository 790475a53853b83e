using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Api;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Translate.Services;

namespace ThaiGameTranslator.Mac.Services.Capture;

/// <summary>
/// Translation front for the capture engine. Thai targets go through
/// <see cref="CloudTranslator"/>; other targets are sent straight to the server's
/// batch translate endpoint in chunks, with error mapping and gate events the user
/// must act on.
/// </summary>
public sealed class MacCaptureTranslation
{
    /// <summary>
    /// Owns the API client, license and settings that both paths read on every send.
    /// </summary>
    private readonly MacAppHost _host;
    private readonly System.Action<string> _log;
    private readonly System.Func<TranslationMode> _modeProvider;

    public CloudTranslator Cloud { get; }
    public TranslationService Service { get; }

    /// <summary>
    /// The requested <see cref="TranslationMode"/>. Per-request; not persisted.
    /// </summary>
    public TranslationMode Mode => _modeProvider();

    /// <summary>
    /// <c>backend_mode</c> for the current <see cref="TranslationMode"/>, re-read on each access.
    /// </summary>
    public string BackendMode => MacAppHost.BackendModeFor(_modeProvider());

    /// <summary>Shared durable translation memory. May be <c>null</c> if it
    /// can't be initialized.</summary>
    public ITranslationMemoryService? Memory { get; }

    public string MemoryNote { get; }

    /// <summary>Raised when a cloud gate condition is hit that the capture engine
    /// should surface to the user (quota exceeded, license lapse, rate limit).
    /// Arg1: code, Arg2: displayed message.</summary>
    public event System.Action<string, string>? GateEvent;

    public CommonUiDictionary CommonDictionary { get; } = new();

    public MacCaptureTranslation(MacAppHost host, System.Func<TranslationMode> modeProvider, System.Action<string> log)
    {
        _host = host;
        _log = log;
        _modeProvider = modeProvider;

        // A failure to open the memory store is caught here so capture still runs; Memory stays
        // null and the note records the reason.
        try
        {
            var paths = new AppDataPathService();
            var memory = new TranslationMemoryService(paths, new HashService());
            memory.EnsureCreated();
            Memory = memory;
            MemoryNote = "DB: " + paths.GetDatabasePath();
        }
        catch (System.Exception ex)
        {
            Memory = null;
            MemoryNote = "Memory disabled: " + ex.Message;
        }

        // The note can hold a local database path, so it is scrubbed before it reaches the log.
        log(Shell.MacLogPrivacy.Scrub("[mac-capture] translation memory: " + MemoryNote));

        // The backend mode is passed as a provider, not a value, so each Thai request picks up the
        // mode current at send time.
        Cloud = new CloudTranslator(
            host.ApiClient,
            host.License,
            host.Session,
            memory: Memory,
            logger: host.Logger,
            commonDict: CommonDictionary,
            backendModeProvider: BackendModeForRequest);

        Service = new TranslationService(
            new TextNormalizer(),
            new LockedTermMatcher(),
            Memory,
            Cloud,
            new LockedTermPostProcessor(),
            CommonDictionary);

        // Each gate event from the Thai path is re-raised with the same codes and message shapes
        // that MapApiError builds for the non-Thai path, so one handler serves both.
        Cloud.QuotaExceeded += (_, msg) => GateEvent?.Invoke(QuotaCode, $"⚠ Cloud quota: {msg}");
        Cloud.LicenseLapsed += (_, code) => GateEvent?.Invoke(code, $"⚠ License: {code} — refreshing...");
        Cloud.RateLimited += (_, retry) => GateEvent?.Invoke(RateLimitedCode, $"Rate limited (retry in {retry})");
    }

    // ----- quota / license gates --------------------------------------

    private const string QuotaCode = "FAIR_USE_LIMIT";
    /// <summary>
    /// Both quota codes map to this one latch code; both rate-limit codes map to RATE_LIMITED.
    /// </summary>
    private const string RateLimitedCode = "RATE_LIMITED";

    // Latched when the non-Thai direct-translate path hits the fair-use limit; OR-ed with
    // Cloud.QuotaHalted so either path halts every later send.
    private volatile bool _otherTargetQuotaHalted;
    /// <summary>
    /// Written just before the volatile flag is set, so a reader that sees the flag set also sees
    /// this message.
    /// </summary>
    private string? _otherTargetQuotaMessage;

    /// <summary>
    /// True once a fair-use limit has been seen on either the Thai path
    /// (<see cref="CloudTranslator"/>'s own latch) or the non-Thai direct-translate path.
    /// </summary>
    public bool QuotaHalted => _otherTargetQuotaHalted || Cloud.QuotaHalted;

    /// <summary>
    /// Test seam: replaces the whole of <see cref="TranslateBatchAsync"/>.
    /// </summary>
    internal Func<IReadOnlyList<CloudTranslationItem>, string /*styleId*/, string /*targetLang*/, CancellationToken, Task<IReadOnlyList<CloudTranslationResult>>>? BatchForTest { get; set; }

    /// <summary>
    /// Test seam: replaces the transport of the non-Thai path, which otherwise sends the
    /// <see cref="TranslateBatchRequest"/> through the host's API client.
    /// </summary>
    internal Func<TranslateBatchRequest, CancellationToken, Task<TranslateBatchResponse>>? SendOtherTargetForTest { get; set; }

    /// <summary>
    /// Maps an <see cref="ApiException"/> to the gate code and message to raise (if any), the
    /// per-item provider tag, and whether the quota latch must be set along with its message.
    /// </summary>
    internal static (string? GateCode, string? GateMessage, string Provider, bool QuotaLatchSet, string? QuotaMessage)
        MapApiError(ApiException ex)
    {
        // Codes not listed below only tag the items; they raise no gate event and never latch the
        // quota.
        switch (ex.Code)
        {
            case QuotaCode or "TRANSLATION_QUOTA_EXCEEDED":
            {
                string? window = null, limit = null, used = null;
                if (ex.Details is not null)
                {
                    if (ex.Details.TryGetValue("window", out var w))
                        window = w.ValueKind == System.Text.Json.JsonValueKind.String ? w.GetString() : w.ToString();
                    if (ex.Details.TryGetValue("limit_chars", out var l)) limit = l.ToString();
                    if (ex.Details.TryGetValue("used_chars", out var u)) used = u.ToString();
                }
                // Missing details show as "?", for example "FAIR_USE_LIMIT (window=?,
                // used=1200/1000)" when the window is absent.
                var detail = $"FAIR_USE_LIMIT (window={window ?? "?"}, used={used ?? "?"}/{limit ?? "?"})";
                return (QuotaCode, $"⚠ Cloud quota: {detail}", "error:" + ex.Code, true, detail);
            }
            case "FORBIDDEN" or "LICENSE_EXPIRED" or "DEVICE_LIMIT_EXCEEDED" or "AUTH_INVALID":
                return (ex.Code, $"⚠ License: {ex.Code} — refreshing...", "error:" + ex.Code, false, null);
            case RateLimitedCode or "TOO_MANY_REQUESTS":
                // A missing Retry-After value shows as 0s.
                return (RateLimitedCode, $"Rate limited (retry in {ex.RetryAfterSeconds.GetValueOrDefault()}s)", "rate_limited", false, null);
            default:
                return (null, null, "error:" + ex.Code, false, null);
        }
    }

    /// <summary>Whether <paramref name="code"/> is a license gate code rather than the
    /// quota or rate-limit code.</summary>
    public static bool IsLicenseLapseCode(string code) =>
        code is not (QuotaCode or RateLimitedCode);

    /// <summary>
    /// Test-only seam: raises <see cref="GateEvent"/> directly.
    /// </summary>
    internal void RaiseGateForTest(string code, string message) => GateEvent?.Invoke(code, message);

    /// <summary>Whether the cloud path is usable at all right now.</summary>
    public bool IsConfigured => ConfiguredOverrideForTest?.Invoke() ?? Cloud.IsConfigured;

    /// <summary>
    /// Test-only seam: overrides the <see cref="IsConfigured"/> result.
    /// </summary>
    internal Func<bool>? ConfiguredOverrideForTest { get; set; }

    /// <summary>
    /// Translates one batch of OCR items on the cloud path. Thai (or unset) targets go
    /// through <see cref="CloudTranslator"/>; other targets go straight to the direct
    /// server translate contract.
    /// </summary>
    public async Task<System.Collections.Generic.IReadOnlyList<CloudTranslationResult>> TranslateBatchAsync(
        System.Collections.Generic.IReadOnlyList<CloudTranslationItem> items,
        string? styleId,
        string? targetLang,
        TimeSpan perChunkTimeout,
        CancellationToken ct)
    {
        // An empty batch returns at once, sending nothing and raising no gate event.
        if (items.Count == 0) return Array.Empty<CloudTranslationResult>();

        if (BatchForTest is { } batch)
            return await batch(items, styleId, targetLang, ct).ConfigureAwait(false);

        // A null, blank or "th" target takes the Thai path; any other code, compared exactly, goes
        // direct.
        if (string.IsNullOrWhiteSpace(targetLang) || targetLang == "th")
            return await Cloud.TranslateBatchAsync(items, styleId, perChunkTimeout, ct).ConfigureAwait(false);

        return await TranslateOtherTargetAsync(items, styleId, targetLang, perChunkTimeout, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads Thai translations already held by the shared memory; returns <c>null</c> for
    /// other targets.
    /// </summary>
    public Task<IReadOnlyList<CloudTranslationLookupResult>?> LookupAsync(
        IReadOnlyList<CloudTranslationItem> items,
        string? styleId,
        string? targetLang,
        CancellationToken ct) =>
        targetLang == "th" && BatchForTest is null
            ? Cloud.LookupAsync(items, styleId, ct)
            : Task.FromResult<IReadOnlyList<CloudTranslationLookupResult>?>(null);

    /// <summary>
    /// Non-Thai target path — direct translate through the API client, 10 items per chunk
    /// with a per-chunk timeout. When the quota is halted the remaining items return their
    /// original text as <c>fallback</c> without sending.
    /// </summary>
    private async Task<IReadOnlyList<CloudTranslationResult>> TranslateOtherTargetAsync(
        IReadOnlyList<CloudTranslationItem> items,
        string? styleId,
        string targetLang,
        TimeSpan perChunkTimeout,
        CancellationToken ct)
    {
        const int chunkSize = 10;
        var results = new System.Collections.Generic.List<CloudTranslationResult>(items.Count);

        // For 25 items, chunks start at 0, 10 and 20 with sizes 10, 10 and 5.
        for (var start = 0; start < items.Count; start += chunkSize)
        {
            var chunk = items.Skip(start).Take(chunkSize).ToList();
            // Checked before each chunk, so a quota hit in one chunk (or on the Thai path) stops
            // every later chunk in the same batch.
            if (QuotaHalted)
            {
                // Once halted, every remaining item in the batch gets a fallback result, keeping
                // one result per input item.
                _log($"[mac-capture] translate target={targetLang} quota_halted items={items.Count - start} reason={_otherTargetQuotaMessage ?? "thai_path_halted"}");
                foreach (var item in items.Skip(start))
                    results.Add(new CloudTranslationResult(item.ClientId, item.SourceText, item.SourceText, "fallback", "none", false));
                break;
            }

            // One game_region_ocr item is enough to switch the whole chunk's source, OCR and
            // backend tags to the game-region values.
            var hasScreenAiItem = chunk.Any(m => m.TextSourceType == "game_region_ocr");
            var wireItems = chunk.Select(m => new TranslateBatchItemRequest(
                m.ClientId,
                m.SourceText,
                m.SourceLang,
                m.SourceLangConfidence,
                m.NormalizedSourceText,
                m.TextSourceType,
                m.OcrConfidence,
                m.IsTranslatable,
                m.SkipReason,
                m.ContextHint)).ToArray();
            var backendMode = BackendModeForRequest();
            var sourceType = hasScreenAiItem ? "GameRegionOcr" : "RegionCapture";
            var ocrSource = hasScreenAiItem ? "AiOcrRegion" : "OCR";
            var ocrBackend = hasScreenAiItem ? "desktop_game_region" : "desktop_region";
            var request = new TranslateBatchRequest(
                styleId,
                targetLang,
                _host.License.DeviceId,
                wireItems,
                null,
                null,
                backendMode,
                sourceType,
                ocrSource,
                ocrBackend,
                null,
                "auto_region",
                null,
                false,
                false,
                hasScreenAiItem ? false : null,
                null,
                null,
                null,
                null);

            // The linked source cancels on either the caller's token or the per-chunk timeout; it
            // is disposed at the end of each iteration.
            using var chunkCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            chunkCts.CancelAfter(perChunkTimeout);
            try
            {
                var response = SendOtherTargetForTest is { } send
                    ? await send(request, chunkCts.Token).ConfigureAwait(false)
                    : await _host.ApiClient.TranslateBatchAsync(request, chunkCts.Token).ConfigureAwait(false);
                // ToDictionary throws if the response repeats a ClientId.
                var byClient = response.Items.ToDictionary(r => r.ClientId);
                foreach (var item in chunk)
                {
                    // Items the server left out still get a "missing" result, so the output stays
                    // aligned with the input.
                    if (!byClient.TryGetValue(item.ClientId, out var r))
                    {
                        results.Add(new CloudTranslationResult(item.ClientId, item.SourceText, item.SourceText, "missing", "none", false));
                        continue;
                    }

                    if (r.Provider == "skip")
                    {
                        // Server skipped the item; its skip reason is carried through.
                        results.Add(new CloudTranslationResult(
                            item.ClientId,
                            item.SourceText,
                            "-",
                            "skip",
                            "none",
                            false,
                            SkipReason: r.SkipReason));
                    }
                    else if (r.Provider == "error" || r.Error is not null)
                    {
                        var code = r.Error?.Code ?? "ERROR";
                        results.Add(new CloudTranslationResult(
                            item.ClientId,
                            item.SourceText,
                            "-",
                            code == "TRANSLATION_UNCHANGED" ? "untranslated" : "error",
                            "none",
                            false));
                    }
                    else if (string.Equals(r.TranslatedText?.Trim(), item.SourceText.Trim(), StringComparison.Ordinal))
                    {
                        // The response came back identical to the source: not usable as a translation.
                        results.Add(new CloudTranslationResult(item.ClientId, item.SourceText, "-", "invalid_identity", "none", false));
                    }
                    else
                    {
                        results.Add(new CloudTranslationResult(
                            item.ClientId,
                            item.SourceText,
                            r.TranslatedText ?? string.Empty,
                            r.Provider ?? "cloud",
                            r.Cache ?? "none",
                            false,
                            r.HitSource,
                            SourceLang: r.SourceLang));
                    }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Chunk watchdog fired: session continues, these items stay as source.
                foreach (var item in chunk)
                    results.Add(new CloudTranslationResult(item.ClientId, item.SourceText, item.SourceText, "timeout", "none", false));
            }
            catch (ApiException ex)
            {
                var (gateCode, gateMessage, tag, quotaLatchSet, quotaMessage) = MapApiError(ex);
                // Latching here halts later chunks and later batches until the object is
                // recreated, since nothing clears the flag.
                if (quotaLatchSet)
                {
                    _otherTargetQuotaMessage = quotaMessage;
                    _otherTargetQuotaHalted = true;
                }
                _log($"[mac-capture] translate target={targetLang} api_error code={ex.Code} status={ex.StatusCode} " +
                     $"gate={gateCode ?? "-"} tag={tag}{(quotaLatchSet ? " quota_halted=true" : string.Empty)}");
                // Every item in the chunk keeps its original text; only gate codes raise an event.
                foreach (var item in chunk)
                {
                    results.Add(new CloudTranslationResult(
                        item.ClientId,
                        item.SourceText,
                        item.SourceText,
                        tag,
                        "none",
                        false));
                }
                if (gateCode is not null)
                {
                    // A throwing handler is logged and swallowed, so the remaining chunks are
                    // still sent.
                    try { GateEvent?.Invoke(gateCode, gateMessage!); }
                    catch (Exception gateEx) { _log($"[mac-capture] gate handler threw {gateEx.GetType().Name}: {gateEx.Message}"); }
                }
            }
        }

        return results;
    }

    // Logs only when the backend mode actually changes, not once per request.
    private string? _lastLoggedBackendMode = "(unset)";

    private string? BackendModeForRequest()
    {
        var mode = _modeProvider();
        var backendMode = MacAppHost.BackendModeFor(mode);
        if (!string.Equals(backendMode, _lastLoggedBackendMode, StringComparison.Ordinal))
        {
            _lastLoggedBackendMode = backendMode;
            // Logs both the per-request mode and the global setting, so a mismatch between the two
            // shows in the log.
            _log($"[mac-capture] [billing] request mode={TranslationModeMap.For(mode).Id} backend_mode={backendMode ?? "(null = per-char)"} " +
                 $"globalTranslationMode={TranslationModeMap.For(_host.Settings.TranslationMode).Id}");
        }
        return backendMode;
    }
}
