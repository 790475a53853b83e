using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.App.Models;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Translate.Models;
using ThaiGameTranslator.Translate.Services;

namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// Chrome-extension DOM translation driver ("done on behalf of the browser"). Probes the
/// active tab, decides between web text and OCR, extracts the page's paragraphs and
/// translates them block by block, applying each result back into the page.
///
/// <list type="bullet">
///   <item>Extraction asks for up to 200 blocks per page.</item>
///   <item>Translation memory is checked BEFORE each backend call so re-translations
///         cost zero credits.</item>
/// </list>
/// When the extension is unreachable the router falls back to OCR, unless the user pinned
/// DOM-only mode, in which case Start is aborted instead.
/// </summary>
public sealed class MacBrowserDomTranslator : IDisposable
{
    private readonly MacAppHost _host;
    private readonly BrowserBridgeServer _server;
    private readonly Action<string> _log;
    internal const string DomFullPageMascotOwner = "DomFullPage";
    internal const string DomLazyMascotOwner = "DomLazy";
    private const int BatchSize = 20;

    public Action<string>? Status { get; set; }
    public Action<string>? Row { get; set; }
    public Action<double?>? Progress { get; set; }
    public event Action? CreditsSpent;

    /// <summary>Resolves the page language for a URL (null/"auto"/"unknown" mean
    /// "let the backend detect it").</summary>
    public Func<string, string?>? PageLanguageFor { get; set; }

    /// <summary>Owns generation + CTS + worker token + shutdown latch as one thing, so
    /// Stop/Resume/Dispose can't leak a translation that resurrects later.
    /// Serialized on the main thread; the worker only ever uses its own token.</summary>
    private readonly ExtensionDomTranslationCoordinator _ops = new();

    /// <summary>Source hashes of paragraphs already requested this chapter, so the lazy
    /// "translate newly loaded paragraphs" pass skips what's done. Guarded by
    /// <see cref="_hashGate"/> — the lazy loop adds from the worker thread while Stop
    /// clears on the main thread.</summary>
    private readonly HashSet<string> _translatedSourceHashes = new(StringComparer.Ordinal);
    private readonly object _hashGate = new();

    /// <summary>Mascot for the Extension DOM pipeline. Resolved per call so the
    /// OCR lane's lifecycle stays untouched. Disabled when the
    /// context isn't built (no UI host).</summary>
    internal Func<MacMascotService?>? MascotProvider { get; set; } =
        () => MacIntegrations.Context?.Mascot;

    private string _lastDomTargetLang = "th";

    public MacBrowserDomTranslator(MacAppHost host, BrowserBridgeServer server, Action<string> log)
    {
        _host = host;
        _server = server;
        _log = log;
    }

    /// <summary>True while a translation worker is actually running (the router must not
    /// start a second one while a stop is still draining).</summary>
    public bool HasActiveOperation => _ops.HasActiveOperation;

    /// <summary>
    /// Returns the owner key for EndDomMascot, or null when there is no mascot or Begin threw. A
    /// null owner makes the matching End a no-op.
    /// </summary>
    private string? BeginDomMascot(bool lazy, Rect? target)
    {
        try
        {
            var mascot = MascotProvider?.Invoke();
            if (mascot is null) { return null; }
            var owner = lazy ? DomLazyMascotOwner : DomFullPageMascotOwner;
            mascot.Begin(lazy ? "กำลังอ่านย่อหน้าใหม่..." : "กำลังอ่านข้อความจากหน้าเว็บ...",
                kind: lazy ? MacMascotTrigger.BackgroundPolling : MacMascotTrigger.UserInitiated,
                target: target, owner: owner);
            _log($"[mac-bridge] ProcessingMascot: begin owner={owner}");
            MascotTraceForTest?.Invoke("begin:" + owner,
                lazy ? "กำลังอ่านย่อหน้าใหม่..." : "กำลังอ่านข้อความจากหน้าเว็บ...");
            return owner;
        }
        catch (Exception ex)
        {
            _log($"[mac-bridge] ProcessingMascot: begin failed {ex.Message}");
            return null;
        }
    }

    /// <summary>Test seam: every Begin/End lands here (when set) so a test can observe
    /// which terminal paths clear the mascot.</summary>
    internal Action<string, string>? MascotTraceForTest { get; set; }

    private void EndDomMascot(string? owner, string reason)
    {
        // The trace fires before the provider lookup, so tests see every end even when the mascot
        // is unavailable.
        if (owner is not null) { MascotTraceForTest?.Invoke("end:" + owner, reason); }
        if (owner is null) { return; }
        try
        {
            MascotProvider?.Invoke()?.End(owner);
            _log($"[mac-bridge] ProcessingMascot: end owner={owner} reason={reason}");
        }
        catch (Exception ex)
        {
            _log($"[mac-bridge] ProcessingMascot: end failed {ex.Message}");
        }
    }

    /// <summary>
    /// Window ids of zero or below, a missing window, or a native failure all give null, which
    /// means no target rect.
    /// </summary>
    private static Rect? BrowserWindowRect(long windowId)
    {
        if (windowId <= 0) { return null; }
        try
        {
            var state = MacCaptureNative.ReadWindow(windowId);
            return state.Exists ? state.Bounds : null;
        }
        catch { return null; }
    }

    /// <summary>The cross-engine shared client memory (same instance the clipboard
    /// path uses), obtained via MacIntegrationMemory.Get; the namespace is qualified because
    /// ThaiGameTranslator.App.Services pulls in an unrelated local class of the same name.</summary>
    internal ThaiGameTranslator.Translate.Services.ITranslationMemoryService Memory =>
        MacIntegrationMemory.Get(_log);

    /// <summary>Fires whenever <see cref="HasActiveOperation"/> transitions, so the UI
    /// can recompute its Stop-active indication without polling.</summary>
    public event Action? ActiveChanged;

    private void RaiseActiveChanged()
    {
        try { ActiveChanged?.Invoke(); }
        catch (Exception ex)
        {
            _log($"[mac-bridge] [dom-stop] active-changed handler threw {ex.GetType().Name}: {ex.Message}");
        }
    }

    public async Task<DomRouteResult> TranslateActiveTabAsync(string? windowTitle, string? browserName, CancellationToken ct,
        string? bundleId = null, int browserPid = 0, long windowId = 0)
    {
        if (!_server.IsRunning || !_server.IsExtensionConnected)
        {
            return new DomRouteResult(Accepted: false, Reason: "extension_not_connected", Blocks: 0, StartCancelled: false);
        }

        var textMode = _host.Settings.BrowserTextMode;
        if (textMode == BrowserTextMode.OcrOnly)
        {
            _log("[mac-bridge] BrowserAutoRouter: selected AiOcrRegion reason=user_pinned_ocr_only");
            return new DomRouteResult(Accepted: false, Reason: "user_pinned_ocr_only", Blocks: 0, StartCancelled: false);
        }

        // Tell the user we're talking to their browser BEFORE the probe: on a heavy page
        // the capability round-trip alone can take several seconds.
        Status?.Invoke("กำลังตรวจชนิดหน้าเว็บ...");

        // Foreground first: a backgrounded browser may not answer the probe in time.
        _log($"[mac-bridge] TargetWindow: bring to foreground before browser probe pid={browserPid} window={windowId} bundle={bundleId ?? "-"}");
        await BringBrowserForwardAsync(bundleId, browserPid, windowId).ConfigureAwait(false);
        _log("[mac-bridge] BrowserStartRouter: foreground_wait_before_probe ms=350");
        // A cancelled ct throws here and ends the whole route before any probe is queued.
        await Task.Delay(350, ct).ConfigureAwait(false);

        // The picker hint scopes the probe to the SELECTED window's document.
        var hint = new BrowserTargetHint { Browser = browserName, WindowTitle = windowTitle, ProcessName = browserName };
        async Task<BrowserProbeResponse?> RunProbeAsync()
        {
            var cmdId = _server.QueueProbeActiveTabCommand(new BrowserProbeOptions
            {
                IncludeVisibleStats = true,
                IncludeArticleCandidates = true,
                TargetHint = hint,
            });
            _log($"[mac-bridge] BrowserAutoRouter: probe queued id={cmdId}");
            return await _server.WaitForProbeResultAsync(cmdId, TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
        }

        var probe = await RunProbeAsync().ConfigureAwait(false);
        bool retried = false;

        // First-probe grace: on a cold tab the in-page probe may reply unsupported before
        // its scripts are ready. Re-raise and ask once more after a longer settle.
        if (probe is not null && string.Equals(probe.Reason, "unsupported_url", StringComparison.OrdinalIgnoreCase))
        {
            _log($"[mac-bridge] BrowserAutoRouter: probe unsupported_url; retrying after foreground focus activeUrl={probe.Url} retry=True");
            await BringBrowserForwardAsync(bundleId, browserPid, windowId).ConfigureAwait(false);
            await Task.Delay(500, ct).ConfigureAwait(false);
            retried = true;
            probe = await RunProbeAsync().ConfigureAwait(false);
            if (probe is null)
            {
                _log("[mac-bridge] BrowserAutoRouter: probe retry timeout reason=no_result_in_5s");
            }
            else
            {
                _log($"[mac-bridge] BrowserAutoRouter: probe retry result pageKind={probe.PageKind} recommended={probe.RecommendedSourceMode} reason={probe.Reason}");
            }
        }

        // A timeout on the first probe or on the retry both end up here.
        if (probe is null)
        {
            _log("[mac-bridge] BrowserAutoRouter: probe timeout reason=no_result_in_5s");
            // DOM-only aborts Start; the auto path falls back to OCR.
            if (textMode == BrowserTextMode.DomOnly)
            {
                Status?.Invoke("Extension ไม่ตอบกลับ — ยกเลิกการเริ่มแปล");
                _log("[mac-bridge] BrowserAutoRouter: aborting Start reason=probe_timeout_dom_only");
                return new DomRouteResult(Accepted: false, Reason: "probe_timeout_dom_only", Blocks: 0, StartCancelled: true);
            }
            _log("[mac-bridge] BrowserAutoRouter: falling back to AiOcrRegion reason=probe_timeout_auto");
            Status?.Invoke("Extension ไม่ตอบกลับ — ใช้ OCR แทน");
            return new DomRouteResult(Accepted: false, Reason: "probe_timeout", Blocks: 0, StartCancelled: false);
        }

        // Reached only if the second probe also says unsupported_url. After the first probe this
        // reason only triggers the retry.
        if (retried && string.Equals(probe.Reason, "unsupported_url", StringComparison.OrdinalIgnoreCase))
        {
            _log("[mac-bridge] BrowserAutoRouter: probe retry failed reason=unsupported_url");
            if (textMode == BrowserTextMode.DomOnly)
            {
                Status?.Invoke("ไม่พบหน้าเว็บที่รองรับใน Browser — ยกเลิกการเริ่มแปล");
                _log("[mac-bridge] BrowserAutoRouter: aborting Start reason=probe_unsupported_url_after_retry_dom_only");
                return new DomRouteResult(Accepted: false, Reason: "probe_unsupported_url_after_retry_dom_only", Blocks: 0, StartCancelled: true);
            }
            _log("[mac-bridge] BrowserAutoRouter: fallback=AiOcrRegion reason=probe_unsupported_url_after_retry");
            return new DomRouteResult(Accepted: false, Reason: "probe_unsupported_url_after_retry", Blocks: 0, StartCancelled: false);
        }

        // Checked after the retry branches, so a retry that returns another non-OK reason lands
        // here.
        if (!probe.Ok)
        {
            _log("[mac-bridge] BrowserAutoRouter: probe failed reason=" + probe.Reason + " → " +
                 (textMode == BrowserTextMode.DomOnly ? "abort (DomOnly)" : "fallback AiOcrRegion"));
            if (textMode == BrowserTextMode.DomOnly)
            {
                Status?.Invoke("Extension ไม่ตอบกลับ — ยกเลิกการเริ่มแปล");
                return new DomRouteResult(Accepted: false, Reason: "probe_failed_dom_only", Blocks: 0, StartCancelled: true);
            }
            Status?.Invoke("Extension ไม่ตอบกลับ — ใช้ OCR แทน");
            return new DomRouteResult(Accepted: false, Reason: "probe_failed", Blocks: 0, StartCancelled: false);
        }

        _log($"[mac-bridge] BrowserAutoRouter: probe received pageKind={probe.PageKind} recommended={probe.RecommendedSourceMode} " +
             $"reason={probe.Reason} articleScore={probe.Stats.ArticleScore:F2} visibleChars={probe.Stats.VisibleTextChars}");

        // Manga URL short-circuit: known manga sites go to OCR BEFORE consulting the
        // DOM classifier.
        string? mangaHost = null, mangaPath = null;
        // If the URL does not parse, host and path stay null and the detector falls back to the
        // title and URL string.
        if (Uri.TryCreate(probe.Url, UriKind.Absolute, out var mangaProbeUri))
        {
            mangaHost = mangaProbeUri.Host;
            mangaPath = mangaProbeUri.AbsolutePath;
        }
        if (MangaPageDetector.IsMangaPage(probe.Title ?? windowTitle, probe.Url, mangaHost, mangaPath))
        {
            _log("[mac-bridge] BrowserAutoRouter: selected AiOcrRegion reason=manga_url_signal domain=" + (mangaHost ?? "?"));
            return new DomRouteResult(Accepted: false, Reason: "manga_url_signal", Blocks: 0, StartCancelled: false);
        }

        // Summary authority + shared classification policy. Short timeout + fail-open to
        // probe: a missing/late summary must never strand Start.
        WebContentRoutingDecision? decision = null;
        // Cancellation is rethrown, but any other failure leaves decision null so routing falls
        // back to the probe.
        try
        {
            var summaryId = _server.QueueSummarizePageCommand();
            var summary = await _server.WaitForSummaryResultAsync(summaryId, TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
            if (summary is not null)
            {
                decision = WebContentClassifier.Classify(summary);
                _log($"[mac-bridge] {WebContentClassifier.FormatClassificationLog(summary, decision)}");
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log($"[mac-bridge] WebContentClassifier: summary threw {ex.GetType().Name}: {ex.Message}");
        }

        // A usable summary decides; a null summary (timeout/fail) or an OCR verdict hands
        // the decision back to probe.RecommendedSourceMode.
        BrowserSourceMode mode;
        string routeMessage;
        // An OCR verdict from the summary is not final. The probe's recommendation decides
        // instead, and DomOnly can still force text.
        if (decision is not null && decision.RoutingAction != WebContentRoutingAction.UseOcrFallback)
        {
            mode = BrowserSourceModeSelector.FromProbeRecommendation(decision.RecommendedSourceMode);
            // DomOnly never routes to OCR, so an OCR recommendation becomes full-page text.
            if (textMode == BrowserTextMode.DomOnly && mode == BrowserSourceMode.AiOcrRegion) { mode = BrowserSourceMode.BrowserDomFullPage; }
            routeMessage = decision.ShouldUseDom || mode != BrowserSourceMode.AiOcrRegion
                ? "ตรวจพบหน้าเนื้อหา ใช้ข้อความจากเว็บโดยตรง"
                : "ไม่พบเนื้อหาแบบบทความ ลองเลือกกรอบ OCR";
        }
        else
        {
            mode = BrowserSourceModeSelector.FromProbeRecommendation(probe.RecommendedSourceMode);
            if (textMode == BrowserTextMode.DomOnly && mode == BrowserSourceMode.AiOcrRegion) { mode = BrowserSourceMode.BrowserDomFullPage; }
            routeMessage = decision is not null
                ? "หน้านี้มีข้อความจำนวนมาก ต้องการแปลจากข้อความเว็บหรือเลือกกรอบ OCR?"
                : (mode == BrowserSourceMode.AiOcrRegion ? "ไม่พบเนื้อหาแบบบทความ ลองเลือกกรอบ OCR" : "ตรวจพบหน้าเนื้อหา ใช้ข้อความจากเว็บโดยตรง");
        }
        Status?.Invoke(routeMessage);
        _log($"[mac-bridge] BrowserAutoRouter: selected {mode}");

        if (mode is not (BrowserSourceMode.BrowserDomFullPage or BrowserSourceMode.BrowserDomVisiblePage or BrowserSourceMode.MixedDomAndOcr))
        {
            return new DomRouteResult(Accepted: false, Reason: "router_selected_ocr", Blocks: 0, StartCancelled: false);
        }

        Status?.Invoke("กำลังอ่านข้อความจากหน้าเว็บ...");

        // Full-page extract with a tight timeout.
        var extractId = _server.QueueExtractFullPageCommand(new BrowserExtractFullPageOptions
        {
            Mode = mode == BrowserSourceMode.BrowserDomVisiblePage ? "visible" : "article",
            MaxBlocks = 200,
            IncludeVisibleRects = true,
            ContextHint = probe.PageKind ?? string.Empty
        });
        var dom = await _server.WaitForResultAsync(extractId, TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
        if (dom is null)
        {
            _log($"[mac-bridge] BrowserDomFullPage: extract_full_page timeout id={extractId} after 5s");
            return new DomRouteResult(Accepted: false, Reason: "extract_timeout", Blocks: 0, StartCancelled: false);
        }

        // Quality gate — don't waste credits on a thin result; outside DOM-only mode
        // hand it to OCR instead.
        var blockCount = dom.Blocks?.Count ?? 0;
        var totalChars = dom.Blocks?.Sum(b => b.Text?.Length ?? 0) ?? 0;
        var avgBlockChars = blockCount > 0 ? totalChars / blockCount : 0;
        _log($"[mac-bridge] BrowserDomFullPage: blocks={blockCount} chars={totalChars} url={dom.Url} ok={dom.Ok}");

        var qualityVerdict = BrowserDomQualityGate.Evaluate(totalChars, blockCount, avgBlockChars, probe.Stats.VisibleTextChars, probe.PageKind, dom.Ok);
        _log($"[mac-bridge] BrowserDomQuality: chars={totalChars} blocks={blockCount} avgBlockChars={avgBlockChars} " +
             $"verdict={(qualityVerdict.Accept ? "accept" : "reject")} reason={qualityVerdict.Reason}");
        // In DomOnly mode a rejected quality verdict still goes on to translation.
        if (!qualityVerdict.Accept && textMode != BrowserTextMode.DomOnly)
        {
            Status?.Invoke("ข้อความในหน้าเว็บน้อยเกินไป — ใช้ OCR แทน");
            return new DomRouteResult(Accepted: false, Reason: "dom_quality_" + qualityVerdict.Reason, Blocks: blockCount, StartCancelled: false);
        }

        // The op is begun only after every early return, so a fallback result never leaves an
        // active operation behind.
        var op = _ops.Begin(ct);
        RaiseActiveChanged();
        var mascotOwner = BeginDomMascot(lazy: false, BrowserWindowRect(windowId));
        var worker = Task.Run(async () =>
        {
            var endReason = "completed";
            try
            {
                // Awaited so a fault is observed and logged here.
                await TranslateBlocksAsync(dom, new DomRunContext(), resumeExisting: false, op.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { endReason = "cancelled"; _log($"[mac-bridge] [dom-stop] translation cancelled gen={op.Generation}"); }
            catch (Exception ex) { endReason = "exception"; _log($"[mac-bridge] DOM run failed {ex.GetType().Name}: {ex.Message}"); }
            finally { EndDomMascot(mascotOwner, endReason); _ops.Retire(op); RaiseActiveChanged(); }
        });
        // AttachTask runs after Task.Run. Until then StopAsync sees no worker and reports the
        // "extraction" phase.
        _ops.AttachTask(op, worker);
        return new DomRouteResult(Accepted: true, Reason: "dom_" + mode, Blocks: blockCount, StartCancelled: false);
    }

    /// <summary>Raises the picked browser window, then activates the browser by pid or,
    /// failing that, by bundle id.</summary>
    private async Task BringBrowserForwardAsync(string? bundleId, int pid, long windowId = 0)
    {
        try
        {
            await MacBrowserBridgeService.RaisePickedWindowAsync(pid, windowId, _log).ConfigureAwait(false);
            // Activating by pid runs on the UI thread. The bundle id is only tried when the pid is
            // missing or activation returned false.
            if (pid > 0 && await Dispatcher.UIThread.InvokeAsync(() => MacCaptureNative.Activate(pid)))
            {
                return;
            }
            if (!string.IsNullOrWhiteSpace(bundleId))
            {
                await MacBrowserApps.ActivateAsync(bundleId).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _log($"[mac-bridge] TargetWindow: bring to foreground failed {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Page-prefetch entry point (the bridge <c>extract_more</c> command): applies
    /// the optional per-request overrides, then runs the same lazy pass.</summary>
    public Task<int> ExtractMoreWithOptionsAsync(
        BrowserBridgeServer.ExtractMoreRequestOptions? opts, CancellationToken ct)
    {
        _log($"[mac-bridge] [dom-translate] extension_request styleId={opts?.StyleId ?? "(default)"} " +
             $"styleLabel=\"{opts?.StyleLabel ?? ""}\" contentType={opts?.ContentType ?? "(none)"} " +
             $"domRequestId={opts?.DomRequestId ?? "(none)"} forceRender={opts?.ForceRender ?? false} origin={opts?.Origin ?? "(none)"} " +
             $"targetLang={opts?.TargetLang ?? "(none)"}");
        // Blank overrides fall back to the same defaults DomRunContext uses, so an empty request
        // behaves like the plain lazy pass.
        var ctx = new DomRunContext(
            string.IsNullOrWhiteSpace(opts?.StyleId) ? null : opts!.StyleId!.Trim(),
            string.IsNullOrWhiteSpace(opts?.StyleLabel) ? null : opts!.StyleLabel,
            string.IsNullOrWhiteSpace(opts?.SourceKind) ? "BrowserDom" : opts!.SourceKind!,
            string.IsNullOrWhiteSpace(opts?.CaptureMethod) ? "DomText" : opts!.CaptureMethod!,
            string.IsNullOrWhiteSpace(opts?.Origin) ? "chrome_extension" : opts!.Origin!,
            string.IsNullOrWhiteSpace(opts?.ContentType) ? null : opts!.ContentType,
            string.IsNullOrWhiteSpace(opts?.DomRequestId) ? null : opts!.DomRequestId,
            TargetLang: MacBrowserRelayHandlers.RelayTargetLang(opts?.TargetLang));
        return ExtractMoreAsync(ctx, opts?.ForceRender ?? false, ct);
    }

    /// <summary>Asks the browser for any paragraphs that appeared since the last DOM pass
    /// and translates only the unseen ones. Returns the number of NEW blocks sent for
    /// translation, -1 when the extension is not connected.</summary>
    public Task<int> ExtractMoreAsync(CancellationToken ct) =>
        ExtractMoreAsync(new DomRunContext(), forceRender: false, ct);

    private async Task<int> ExtractMoreAsync(DomRunContext ctx, bool forceRender, CancellationToken ct)
    {
        if (!_server.IsExtensionConnected)
        {
            Status?.Invoke("Extension ไม่ได้เชื่อมต่อ");
            _log("[mac-bridge] LazyDom: skipped reason=extension_not_connected");
            return -1;
        }

        // Target language switch = fresh content: a stale "already translated" set would
        // skip paragraphs instead of re-rendering them.
        if (!string.Equals(ctx.TargetLang, _lastDomTargetLang, StringComparison.Ordinal))
        {
            forceRender = true;
        }

        // Lazy pass participates in the same generation/worker tracking as the full pass,
        // so cancelling reaches both lanes.
        var op = _ops.Begin(ct);
        RaiseActiveChanged();
        var loopCt = op.Token;
        bool launched = false;
        try
        {
            Status?.Invoke("กำลังตรวจหาย่อหน้าใหม่...");
            var commandId = _server.QueueExtractFullPageCommand(new BrowserExtractFullPageOptions
            {
                Mode = "article", MaxBlocks = 200, IncludeVisibleRects = true, ContextHint = "webnovel",
            });
            var dom = await _server.WaitForResultAsync(commandId, TimeSpan.FromSeconds(5), loopCt).ConfigureAwait(false);
            if (dom is null || dom.Blocks is null || dom.Blocks.Count == 0)
            {
                _log($"[mac-bridge] LazyDom: extract-more empty id={commandId}");
                Status?.Invoke("ไม่ได้รับย่อหน้าใหม่จาก Extension");
                return 0;
            }

            var fresh = new List<BrowserDomBlock>(dom.Blocks.Count);
            var alreadyTranslated = 0;
            foreach (var block in dom.Blocks)
            {
                var hash = ComputeBlockHash(block.Text ?? string.Empty);
                if (hash.Length == 0) { continue; }
                bool seen; lock (_hashGate) { seen = _translatedSourceHashes.Contains(hash); }
                // With forceRender, blocks that were already seen are still resent, and
                // resumeExisting is false, so the worker also clears the done-set.
                if (!forceRender && seen) { alreadyTranslated++; continue; }
                fresh.Add(block);
            }

            _log($"[mac-bridge] LazyDom: detected newBlocks={fresh.Count} extractedTotal={dom.Blocks.Count} " +
                 $"alreadyTranslated={alreadyTranslated} forceRender={forceRender}");
            if (fresh.Count == 0)
            {
                Status?.Invoke($"ไม่มีย่อหน้าใหม่ (ทั้งหมด {dom.Blocks.Count} ย่อหน้าเคยแปลแล้ว)");
                return 0;
            }

            // Last cancellation check before the worker starts. After this point the worker owns
            // retiring the op.
            loopCt.ThrowIfCancellationRequested();
            var synthetic = dom with { Blocks = fresh };
            var mascotOwner = BeginDomMascot(lazy: true, target: null);
            // Tracked like the full pass: Stop must be able to cancel an in-flight
            // lazy continuation. Each finishing worker retires only its own generation.
            var worker2 = Task.Run(async () =>
            {
                var endReason = "completed";
                try
                {
                    await TranslateBlocksAsync(synthetic, ctx,
                        resumeExisting: !forceRender, loopCt).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { endReason = "cancelled"; _log($"[mac-bridge] [dom-stop] translation cancelled gen={op.Generation}"); }
                catch (Exception ex) { endReason = "exception"; _log($"[mac-bridge] DOM run failed {ex.GetType().Name}: {ex.Message}"); }
                finally { EndDomMascot(mascotOwner, endReason); _ops.Retire(op); RaiseActiveChanged(); }
            });
            _ops.AttachTask(op, worker2);
            launched = true;
            return fresh.Count;
        }
        catch (OperationCanceledException)
        {
            _log($"[mac-bridge] LazyDom: extract-more cancelled gen={op.Generation}");
            return 0;
        }
        finally
        {
            // Launched path retires in its worker finally; everything else here.
            if (!launched) { _ops.Retire(op); RaiseActiveChanged(); }
        }
    }

    /// <summary>Stop button: cancels the active Extension-DOM operation through the
    /// generation coordinator, waits for it to actually stop, then announces Start again.
    /// Returns false when there was nothing to stop so the plugin can fall back to the
    /// OCR stop.</summary>
    public async Task<bool> StopAsync(string? reason)
    {
        var (op, worker) = _ops.CancelActive();
        if (op is null)
        {
            _log("[mac-bridge] [dom-stop] no_active_dom_operation reason=" + reason);
            return false;
        }

        _log($"[mac-bridge] [dom-stop] stop_extension_dom_translation reason={reason} gen={op.Generation} " +
             $"phase={(worker is null ? "extraction" : "translation")}");
        Status?.Invoke("กำลังหยุดแปล...");   // awaiting workers may take a moment

        // Waits for the worker so the "stopped" status is only shown once the work has really
        // ended. Worker exceptions were already logged inside it.
        try { if (worker is not null) { await worker.ConfigureAwait(false); } } catch { }

        Progress?.Invoke(null);
        Status?.Invoke("หยุดแปลแล้ว — พร้อมแปลต่อ");
        RaiseActiveChanged();
        return true;
    }

    /// <summary>Removes every injected translation element while leaving the original page
    /// text untouched, so the user can re-translate or fall back to the original.</summary>
    public async Task<int?> ClearPageTranslationsAsync()
    {
        if (!_server.IsExtensionConnected)
        {
            Status?.Invoke("Extension ไม่ได้เชื่อมต่อ — ไม่สามารถล้างคำแปลในหน้าเว็บ");
            return null;
        }
        var id = _server.QueueClearTranslationsCommand();
        Status?.Invoke("กำลังล้างคำแปลในหน้าเว็บ...");
        var response = await _server.WaitForApplyResultAsync(id, TimeSpan.FromSeconds(5), default).ConfigureAwait(false);
        _log(response is null ? $"[mac-bridge] BrowserDomClear: timeout id={id}" : $"[mac-bridge] BrowserDomClear: cleared={response.Applied} id={id} ok={response.Ok}");
        // Forget done hashes: a re-request after Clear must translate (and thus
        // re-inject) fresh.
        lock (_hashGate) { _translatedSourceHashes.Clear(); }
        return response?.Applied;
    }

    /// <summary>Restores every translated paragraph back to its original text.</summary>
    public async Task<int?> RestoreOriginalTextAsync()
    {
        if (!_server.IsExtensionConnected)
        {
            Status?.Invoke("Extension ไม่ได้เชื่อมต่อ — ไม่สามารถคืนข้อความเดิม");
            return null;
        }
        var id = _server.QueueRestoreOriginalTextCommand();
        Status?.Invoke("กำลังคืนข้อความเดิม...");
        var response = await _server.WaitForApplyResultAsync(id, TimeSpan.FromSeconds(5), default).ConfigureAwait(false);
        _log(response is null ? $"[mac-bridge] BrowserDomRestore: timeout id={id}" : $"[mac-bridge] BrowserDomRestore: restored={response.Applied} id={id} ok={response.Ok}");
        return response?.Applied;
    }

    /// <summary>Translation worker — runs off the main thread, respects CancellationToken at
    /// every block boundary.</summary>
    private async Task TranslateBlocksAsync(BrowserBridgeResponse dom, DomRunContext ctx, bool resumeExisting, CancellationToken ct)
    {
        // The lazy path only calls this with a non-empty block list, but the full pass can pass an
        // empty list, which ends at the total == 0 check.
        var blocks = dom.Blocks;
        var total = blocks.Count;
        // Stable per-run id (payload id or a fresh GUID) so every request of this pass can
        // be correlated.
        var domClickId = ctx.DomRequestId ?? $"domclick-{Guid.NewGuid():N}";
        _log($"[mac-bridge] [extension-dom] received blocks={total} resume={resumeExisting}");
        if (total == 0)
        {
            Status?.Invoke(resumeExisting ? "ไม่พบย่อหน้าใหม่" : "ไม่พบข้อความ HTML บนหน้านี้");
            return;
        }
        var targetLang = ctx.TargetLang;
        var thaiTarget = targetLang == "th";
        // No popup override → the desktop selection drives the polish style.
        var desktopStyle = thaiTarget ? MacStyleProfiles.Load(_host.Settings.StyleId) : null;
        var selectedStyleId = ctx.StyleOverride ?? desktopStyle?.Id ?? "general";
        // The draft style is "general" unless the popup overrides it. The desktop style only
        // affects the polish pass and the locked terms and name, not the draft id.
        var draftStyleId = (thaiTarget ? ctx.StyleOverride : null) ?? "general";
        var draftStyle = new StyleProfile
        {
            Id = draftStyleId,
            Name = desktopStyle?.Name ?? draftStyleId,
            LockedTerms = desktopStyle?.LockedTerms ?? new List<LockedTerm>(),
        };
        // Memory key: non-Thai targets are isolated per target language so the same
        // style on different targets never shares cache rows.
        var memoryStyleId = thaiTarget
            ? draftStyle.Id
            : draftStyle.Id + "|" + targetLang;
        _log($"[mac-bridge] [desktop-translate-request] sourceKind={ctx.SourceKind} captureMethod={ctx.CaptureMethod} origin={ctx.Origin} " +
             $"providerMode=auto_dom blocks={total} styleId={ctx.StyleOverride ?? "(desktop_default)"} " +
             $"contentType={ctx.ContentType ?? "(none)"} domRequestId={domClickId} targetLang={targetLang}");

        // A resumed DOM run only wants the newly revealed paragraphs; a fresh run wants a
        // clean pass.
        if (!resumeExisting)
        {
            lock (_hashGate)
            {
                _translatedSourceHashes.Clear();
            }
        }
        // Recorded before the loop, so the next lazy pass compares against the language of the run
        // that most recently started.
        _lastDomTargetLang = targetLang;
        Status?.Invoke(resumeExisting
            ? $"กำลังแปลเพิ่ม (ย่อหน้าที่โหลดใหม่: {total})"
            : $"กำลังเริ่มแปล {total} ย่อหน้า...");
        Progress?.Invoke(0);

        // One credit read per run: feeds the free-mode gate, failure classification and
        // the polish pre-flight.
        var balance = await _host.TryGetCreditBalanceAsync(ct).ConfigureAwait(false);
        var planActive = _host.License.LastStatus?.Active == true;
        var role = _host.Session.CurrentUser?.Role;
        var isCeoOrAdmin = string.Equals(role, "ceo", StringComparison.OrdinalIgnoreCase)
            || string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase);
        if (FreeModeDomAvailability.ShouldBlockDomTranslation(balance, isCeoOrAdmin, planActive))
        {
            _log($"[mac-bridge] BrowserDomFullPage: blocked reason=free_feature_blocked balance={balance?.ToString() ?? "unknown"} planActive={planActive}");
            Status?.Invoke("เครดิตฟรีหมดแล้ว — โหมดฟรีใช้ได้เฉพาะแปลจากกรอบ Region");
            Row?.Invoke(FreeModeDomAvailability.ComposeBanner());
            Progress?.Invoke(null);
            return;
        }

        var displayMode = _host.Settings.BrowserDomDisplayMode;
        var displayWire = BrowserDomDisplayModeWire.ToWireString(displayMode);

        var langHint = PageLanguageFor?.Invoke(dom.Url);
        // "auto", "unknown" or no hint send a null source language so the backend detects it.
        var sourceLang = (langHint is null or "auto" or "unknown") ? null : langHint;

        var translated = 0;
        var fromCache = 0;
        var fromAi = 0;
        var failed = 0;
        var skipped = 0;
        var rows = new List<DomRow>(total);
        // Ceiling division. Example: 45 blocks with BatchSize 20 gives (45+19)/20 = 3 batches of
        // 20, 20 and 5.
        var totalBatches = (total + BatchSize - 1) / BatchSize;
        for (var i = 0; i < total; i++)
        {
            if (ct.IsCancellationRequested) { break; }
            // A batch is only a status/log boundary; every block is still translated and applied
            // on its own.
            if (i % BatchSize == 0)
            {
                var batchLen = Math.Min(BatchSize, total - i);
                _log($"[mac-bridge] BrowserDomFullPage: batch {i / BatchSize + 1}/{totalBatches} items={batchLen}");
                Status?.Invoke($"กำลังแปล: ย่อหน้าที่ {i + 1}-{i + batchLen} จาก {total}");
            }

            var block = blocks[i];
            var sourceText = block.Text ?? string.Empty;
            if (string.IsNullOrWhiteSpace(sourceText)) { skipped++; continue; }
            var sourceHash = ComputeBlockHash(sourceText);
            // Checked again here, not only in the lazy filter, so a paragraph repeated within one
            // run, or finished by another run, is skipped instead of translated twice.
            bool alreadyDone; lock (_hashGate) { alreadyDone = sourceHash.Length > 0 && _translatedSourceHashes.Contains(sourceHash); }
            if (alreadyDone) { skipped++; continue; }
            var ruby = block.RubyPairs is { Count: > 0 } rs
                ? rs.Where(p => !string.IsNullOrWhiteSpace(p.Kanji) && !string.IsNullOrWhiteSpace(p.Reading))
                    .Select(p => new AiRubyPair(p.Kanji, p.Reading, p.Thai)).ToList()
                : null;
            // Pairs with a blank kanji or reading are dropped. If none remain, ruby becomes null
            // rather than an empty list.
            if (ruby is { Count: 0 }) { ruby = null; }

            if (MacBrowserRelayHandlers.IsAlreadyInTarget(sourceText, targetLang, langHint))
            {
                skipped++;
                if (sourceHash.Length > 0) { lock (_hashGate) { _translatedSourceHashes.Add(sourceHash); } }
                // Progress counts translated, failed and skipped blocks together, so it reaches
                // 1.0 only when every block is accounted for. The end-of-run log checks the same
                // sum.
                Progress?.Invoke((double)(translated + failed + skipped) / total);
                continue;
            }

            // Fallback ids are one-based and zero-padded. Example: index 6 gives "block_0007".
            var blockId = string.IsNullOrEmpty(block.Id) ? $"block_{i + 1:D4}" : block.Id;

            // Translation memory first: a hit costs no credits.
            var cached = MacIntegrationMemory.Find(memoryStyleId, sourceText, _log);
            if (cached is not null)
            {
                fromCache++;
                translated++;
                if (sourceHash.Length > 0) { lock (_hashGate) { _translatedSourceHashes.Add(sourceHash); } }
                rows.Add(new DomRow(i + 1, blockId, sourceText, cached));
                Row?.Invoke($"[{translated}/{total}] {Preview(sourceText)} → {Preview(cached)} (memory)");
                Progress?.Invoke((double)(translated + failed + skipped) / total);
                if (displayMode != BrowserDomDisplayMode.Hidden)
                {
                    DispatchApply(new List<BrowserApplyTranslationItem>
                    {
                        new() { BlockId = blockId, Order = i + 1, SourceHash = sourceHash, OriginalText = sourceText, TranslatedText = cached, Provider = "memory", Status = "translated" }
                    }, displayWire, targetLang: targetLang);
                }
                continue;
            }

            AiTranslationResult result;
            try
            {
                result = await _host.Translator.TranslateAsync(new AiTranslationRequest(
                    SourceText: sourceText, Style: draftStyle, TermGlossary: draftStyle.LockedTerms,
                    SourceLang: sourceLang, TargetLang: targetLang, RubyPairs: ruby,
                    IsBrowserDom: true, DomRequestId: domClickId), ct).ConfigureAwait(false);
                // An over-length reply is retried by splitting the block. Any other error falls
                // through to the normal failure handling below.
                if (result.Error is "TRANSLATE_TEXT_TOO_LONG" or "TRANSLATE_BATCH_REQUIRED")
                {
                    result = await TranslateInPiecesAsync(sourceText, draftStyle, sourceLang, targetLang, ruby, domClickId, i + 1, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (OperationCanceledException)
            {
                _log($"[mac-bridge] BrowserDomFullPage: block {i + 1} request_timeout — continuing with the next paragraph");
                result = new AiTranslationResult(string.Empty, Success: false, Error: "TIMEOUT");
            }
            catch (Exception ex)
            {
                failed++;
                // This log uses the zero-based index i, while the other per-block logs use i + 1.
                _log($"[mac-bridge] BrowserDomFullPage: block {i} translate failed {ex.GetType().Name}: {ex.Message}");
                continue;
            }

            var translatedText = result.TranslatedText ?? string.Empty;
            var ok = result.Success && !string.IsNullOrWhiteSpace(translatedText);
            // An unchanged/skip reply for text already in the target language is not a failure.
            if (!ok && (result.Error is "TRANSLATION_UNCHANGED" or "SKIP")
                && MacBrowserRelayHandlers.IsAlreadyInTarget(sourceText, targetLang, targetLang == "en" ? "en" : langHint))
            {
                skipped++;
                if (sourceHash.Length > 0) { lock (_hashGate) { _translatedSourceHashes.Add(sourceHash); } }
                Progress?.Invoke((double)(translated + failed + skipped) / total);
                continue;
            }

            if (!ok)
            {
                failed++;
                var reason = DomBlockFailureClassifier.Classify(MapFailureSource(result.Error), translatedText, balance);
                // A credit, quota or fair-use code overrides the classifier, so the page always
                // shows the top-up message for it.
                if (IsCreditCode(result.Error)) { reason = DomBlockFailureReason.InsufficientCredits; }
                var retryable = DomBlockFailureClassifier.IsRetryable(reason);
                var statusLabel = DomBlockFailureClassifier.ToStatusLabel(reason);
                _log($"[mac-bridge] [dom-translate-result] block={i + 1}/{total} ok=False errorCode={reason} " +
                     $"backend={result.Error ?? "(none)"} retryable={retryable}");
                Row?.Invoke($"[{i + 1}/{total}] {Preview(sourceText)} — {statusLabel}");
                if (displayMode != BrowserDomDisplayMode.Hidden)
                {
                    DispatchApply(new List<BrowserApplyTranslationItem>
                    {
                        new() { BlockId = blockId, Order = i + 1, SourceHash = sourceHash, OriginalText = sourceText, TranslatedText = DomFailureText(result.Error, retryable), Provider = "failed", Status = statusLabel }
                    }, displayWire, targetLang: targetLang);
                }
            }
            else
            {
                fromAi++;
                translated++;
                // Only successful AI results are written to memory. Failures and skips are never
                // cached, so a later run asks the backend again.
                MacIntegrationMemory.Save(memoryStyleId, sourceText, translatedText, _log);
                if (sourceHash.Length > 0) { lock (_hashGate) { _translatedSourceHashes.Add(sourceHash); } }
                rows.Add(new DomRow(i + 1, blockId, sourceText, translatedText));
                Row?.Invoke($"[{translated}/{total}] {Preview(sourceText)} → {Preview(translatedText)}");
                Progress?.Invoke((double)(translated + failed + skipped) / total);
                if (displayMode != BrowserDomDisplayMode.Hidden)
                {
                    DispatchApply(new List<BrowserApplyTranslationItem>
                    {
                        new() { BlockId = blockId, Order = i + 1, SourceHash = sourceHash, OriginalText = sourceText, TranslatedText = translatedText, Provider = "ai", Status = "translated" }
                    }, displayWire, targetLang: targetLang);
                }
            }
        }

        _log($"[mac-bridge] BrowserDomFullPage: translated={translated} cached={fromCache} ai={fromAi} failed={failed} " +
             $"skipped={skipped} total={total} ocrSkipped=True accountingOk={translated + failed + skipped == total || ct.IsCancellationRequested}");
        // Raised once per run and only when the backend was actually used. Runs served entirely
        // from memory do not signal spent credits.
        if (fromAi > 0) { CreditsSpent?.Invoke(); }
        Progress?.Invoke(null);
        // A cancelled run skips polish and the final summary. The rows gathered so far are
        // dropped.
        if (ct.IsCancellationRequested)
        {
            Status?.Invoke("หยุดแปลแล้ว — พร้อมแปลต่อ");
            return;
        }
        Status?.Invoke(failed > 0
            ? $"แปลแล้ว {translated}/{total} (ล้มเหลว {failed})"
            : $"แปลหน้าเว็บเสร็จแล้ว {translated}/{total} ย่อหน้า");

        // Polish only runs for Thai targets.
        if (!thaiTarget)
        {
            _log($"[mac-bridge] PostProcess: skipped reason=target_lang_{targetLang}");
            return;
        }
        await MaybePolishAsync(rows, selectedStyleId, dom.Url ?? string.Empty, desktopStyle, displayMode, displayWire, balance, ct).ConfigureAwait(false);
    }

    private async Task MaybePolishAsync(IReadOnlyList<DomRow> rows, string styleId, string pageUrl,
        StyleProfile? style, BrowserDomDisplayMode displayMode, string displayWire, double? balance, CancellationToken ct)
    {
        if (rows.Count == 0) { return; }
        var backendStyle = MacBrowserRelayHandlers.MapRefineStyleToBackendStyleMode(styleId);
        // Only these backend styles count as cloud styles for the CloudOnlyStyles and Balanced
        // gates.
        var cloudStyle = backendStyle is "wuxia" or "historical" or "thai_period" or "ai_adaptive";

        // Settings gate: the post-process mode and the quality setting decide whether
        // polish runs at all.
        {
            var gate = _host.Settings.PostProcessMode;
            var passesGate = gate switch
            {
                PostProcessMode.Off => false,
                PostProcessMode.NovelGameWuxiaOnly => cloudStyle,
                _ => true,
            };
            var passesQuality = _host.Settings.TranslationQuality switch
            {
                TranslationQuality.Fastest => false,
                TranslationQuality.Balanced => cloudStyle,
                _ => true, // AiPolished
            };
            if (!passesGate || !passesQuality)
            {
                _log($"[mac-bridge] PostProcess: skipped reason={(passesGate ? $"translation_quality_{_host.Settings.TranslationQuality}" : "disabled")} style={backendStyle}");
                return;
            }
        }

        // Balance pre-flight: skip before the round-trip when the balance is already known
        // empty; a null balance (unknown) proceeds unchanged.
        if (balance is { } knownBalance && knownBalance <= 0)
        {
            _log($"[mac-bridge] PostProcess: skipped reason=insufficient_credits balance=0 pre_flight=true style={backendStyle}");
            return;
        }

        // Per-block skip: no polish where the draft doesn't need it.
        var eligible = rows.Where(r => !PostProcessEligibility.Decide(r.Original, r.Translated, backendStyle).Skip).ToList();
        if (eligible.Count == 0) { return; }

        var blocks = eligible
            .Select((r, i) => new PostProcessApiBlockRequest
            {
                BlockId = r.BlockId,
                SourceText = r.Original,
                DraftThaiText = r.Translated,
                ContextBefore = i > 0 ? eligible[i - 1].Original : null,
                ContextAfter = i + 1 < eligible.Count ? eligible[i + 1].Original : null,
            })
            .ToList();
        _log($"[mac-bridge] PostProcess: queued backend style={backendStyle} blocks={blocks.Count}");

        try
        {
            var resp = await _host.ApiClient.PostProcessAsync(new PostProcessApiRequest
            {
                StyleMode = backendStyle,
                ContentType = "Novel",
                SourceKind = "BrowserDom",
                Blocks = blocks,
                Glossary = MacBrowserRelayHandlers.BuildBackendGlossary(style),
            }, ct).ConfigureAwait(false);

            if (!resp.Ok || resp.Blocks is null)
            {
                _log($"[mac-bridge] PostProcess: kept_draft reason={resp.ErrorCode ?? "unknown"} style={backendStyle}");
                return;
            }

            // ToDictionary throws on a duplicate BlockId. That exception is caught by the general
            // catch below and the draft is kept.
            var rowsById = eligible.ToDictionary(r => r.BlockId, StringComparer.Ordinal);
            var polishedItems = new List<BrowserApplyTranslationItem>();
            foreach (var block in resp.Blocks)
            {
                // Replies that are blank, unknown or have no id are dropped, so only matching
                // blocks are re-applied.
                if (string.IsNullOrEmpty(block.BlockId)
                    || string.IsNullOrWhiteSpace(block.PolishedThaiText)
                    || !rowsById.TryGetValue(block.BlockId, out var orig))
                { continue; }

                polishedItems.Add(new BrowserApplyTranslationItem
                {
                    BlockId = orig.BlockId,
                    Order = orig.Order,
                    SourceHash = ComputeBlockHash(orig.Original),
                    OriginalText = orig.Original,
                    TranslatedText = block.PolishedThaiText!,
                    Provider = "openai",
                    Status = "polished",
                });
            }

            if (displayMode != BrowserDomDisplayMode.Hidden && polishedItems.Count > 0)
            {
                DispatchApply(polishedItems, displayWire, phase: "postprocess");
            }
            _log($"[mac-bridge] PostProcess: applied blocks={polishedItems.Count} style={backendStyle} provider={resp.Provider ?? "openai"}");
            // Raised whenever the backend answers OK, even when no block was applied.
            CreditsSpent?.Invoke();
        }
        catch (OperationCanceledException) { /* user stop */ }
        catch (ApiException ex)
        {
            _log($"[mac-bridge] PostProcess: kept_draft reason={ex.Code} status={ex.StatusCode}");
        }
        catch (Exception ex)
        {
            _log($"[mac-bridge] PostProcess: backend call threw {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void DispatchApply(
        IReadOnlyList<BrowserApplyTranslationItem> items,
        string displayWire,
        string phase = "draft",
        string? targetLang = null)
    {
        // Items with no translated text are never sent to the page.
        var filtered = items.Where(i => !string.IsNullOrWhiteSpace(i.TranslatedText)).ToList();
        if (filtered.Count == 0) { return; }

        // Fire-and-forget the apply command; the acknowledgement is only logged.
        var commandId = _server.QueueApplyTranslationsCommand(new BrowserApplyTranslationsOptions
        {
            DisplayMode = displayWire,
            Phase = phase,
            TargetLang = targetLang,
            Translations = filtered,
        });
        // Fire-and-forget with its own 8s wait and no cancellation token, so the apply results are
        // still logged after Stop.
        _ = Task.Run(async () =>
        {
            var response = await _server.WaitForApplyResultAsync(commandId, TimeSpan.FromSeconds(8), default).ConfigureAwait(false);
            _log(response is null
                ? $"[mac-bridge] BrowserDomApply: timeout id={commandId} phase={phase}"
                : $"[mac-bridge] BrowserDomApply: result id={commandId} ok={response.Ok} applied={response.Applied} missing={response.MissingBlockIds.Count} phase={phase}");
        });
    }

    /// <summary>Maps a block's backend error to the source the classifier reads: an unchanged
    /// rejection is untranslated text, everything else a failed AI draft.</summary>
    private static TranslationSource MapFailureSource(string? error) =>
        string.Equals(error, "TRANSLATION_UNCHANGED", StringComparison.Ordinal)
            ? TranslationSource.Untranslated
            : TranslationSource.Ai;

    /// <summary>Cuts a block that exceeds the mode's char cap at a sentence boundary,
    /// translates each piece, rejoins, and returns it as one result.</summary>
    private async Task<AiTranslationResult> TranslateInPiecesAsync(
        string text, StyleProfile style, string? sourceLang, string targetLang,
        IReadOnlyList<AiRubyPair>? ruby, string domClickId, int blockNumber, CancellationToken ct)
    {
        var cap = TranslationModeMap.For(_host.Settings.TranslationMode).CharCap;
        // A mode with no cap borrows the Fast cap so the split loop always has a positive
        // limit.
        if (cap <= 0) { cap = TranslationModeMap.For(TranslationMode.Fast).CharCap; }

        var pieces = new List<string>();
        var rest = text.Trim();
        // This loop stops only when SplitAtCharCap shrinks the remainder. Empty pieces are
        // dropped, not sent.
        while (rest.Length > 0)
        {
            var (piece, remainder) = MacBrowserRelayHandlers.SplitAtCharCap(rest, cap);
            if (piece.Length > 0) { pieces.Add(piece); }
            rest = remainder;
        }
        _log($"[mac-bridge] BrowserDomFullPage: block {blockNumber} over_char_cap cap={cap} sourceLen={text.Length} pieces={pieces.Count}");

        var translated = new List<string>(pieces.Count);
        foreach (var piece in pieces)
        {
            // Send only the ruby pairs that occur inside this piece.
            var pieceRuby = ruby?.Where(p => piece.Contains(p.Kanji, StringComparison.Ordinal)).ToList();
            var result = await _host.Translator.TranslateAsync(new AiTranslationRequest(
                SourceText: piece, Style: style, TermGlossary: style.LockedTerms,
                SourceLang: sourceLang, TargetLang: targetLang, RubyPairs: pieceRuby is { Count: > 0 } ? pieceRuby : null,
                IsBrowserDom: true, DomRequestId: domClickId), ct).ConfigureAwait(false);
            if (!result.Success || string.IsNullOrWhiteSpace(result.TranslatedText))
            {
                return result; // first failing piece fails the whole block
            }
            translated.Add(result.TranslatedText.Trim());
        }
        // Pieces are trimmed and joined with single spaces, so original line breaks between pieces
        // are lost.
        return new AiTranslationResult(string.Join(" ", translated), Success: true, Error: null);
    }

    private static bool IsCreditCode(string? error) =>
        error is { } e && (e.Contains("CREDIT", StringComparison.OrdinalIgnoreCase)
                           || e.Contains("QUOTA", StringComparison.OrdinalIgnoreCase)
                           || e.Contains("FAIR_USE", StringComparison.OrdinalIgnoreCase));

    private static string DomFailureText(string? error, bool retryable)
    {
        var code = (error ?? string.Empty).ToUpperInvariant();
        if (IsCreditCode(error))
        {
            return "เครดิตไม่พอสำหรับแปลหน้าเว็บ — เติมเครดิตในแอปทุกจอไทย แล้วกดอีกครั้ง";
        }
        if (code is "CLOUD_UNAVAILABLE" or "UNAUTHORIZED" or "AUTH_INVALID")
        {
            return "ยังไม่ได้เข้าสู่ระบบ หรือเซสชันหมดอายุ — เข้าสู่ระบบในแอปทุกจอไทย แล้วกดอีกครั้ง";
        }
        if (code is "TRANSLATE_TEXT_TOO_LONG" or "TRANSLATE_BATCH_REQUIRED")
        {
            return "ย่อหน้านี้ยาวเกินที่แปลได้ต่อครั้ง — กดอีกครั้งเพื่อลองใหม่";
        }
        if (code is "RATE_LIMITED" or "TOO_MANY_REQUESTS")
        {
            return "ส่งคำขอแปลถี่เกินไป — รอสักครู่แล้วกดอีกครั้ง";
        }
        if (code is "TIMEOUT" or "GATEWAY_TIMEOUT")
        {
            return "เซิร์ฟเวอร์แปลตอบช้าเกินไป — กดอีกครั้งเพื่อลองใหม่";
        }
        return !retryable ? "ไม่สามารถแปลข้อความนี้ได้" : "แปลไม่สำเร็จชั่วคราว กดอีกครั้งเพื่อลองใหม่";
    }

    private static string Preview(string s)
    {
        var trimmed = s.Replace('\n', ' ').Trim();
        // Newlines are flattened and the text is capped at 80 chars. Example: 100 chars become the
        // first 80 plus "…".
        return trimmed.Length <= 80 ? trimmed : trimmed[..80] + "…";
    }

    /// <summary>
    /// Returns the first 16 lowercase hex chars of the UTF-8 SHA-1, or empty for null/empty text.
    /// Every caller treats an empty hash as "untracked", so such text is never recorded as done.
    /// Example: a 40-char hex digest is cut to its first 16 characters, which is 64 bits of the
    /// hash.
    /// </summary>
    public static string ComputeBlockHash(string sourceText)
    {
        if (string.IsNullOrEmpty(sourceText)) { return string.Empty; }
        var bytes = Encoding.UTF8.GetBytes(sourceText);
        var hash = SHA1.HashData(bytes);
        // The 16-char prefix is the key used both in the done-set and as the SourceHash sent to
        // the page, so changing its length breaks matching against hashes already injected.
        return Convert.ToHexString(hash).ToLowerInvariant()[..16];
    }

    public void Dispose() => _ops.Dispose();

    /// <summary>Resolved knobs for one extension DOM run.</summary>
    private sealed record DomRunContext(
        string? StyleOverride = null,
        string? StyleLabel = null,
        string SourceKind = "BrowserDom",
        string CaptureMethod = "DomText",
        string Origin = "chrome_extension",
        string? ContentType = null,
        string? DomRequestId = null,
        string TargetLang = "th");

    private sealed record DomRow(int Order, string BlockId, string Original, string Translated);

}
