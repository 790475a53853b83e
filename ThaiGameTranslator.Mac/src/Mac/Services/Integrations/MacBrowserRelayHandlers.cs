/*
 * Relays browser-extension requests to the Mac app's services and answers each one with a result
 * record. Text-to-speech and style refinement go straight to the cloud API client. Page-language
 * requests pick a per-tab source language and keep it in a shared store. Region OCR requests run
 * on one of three routes before a shared translate step: DOM text sent by the extension, local
 * Apple Vision OCR tried over several preprocessing profiles, or cloud vision. The language store,
 * the region session tracker and the low-confidence streak map persist across calls, and all three
 * are keyed by the source key built from tab id and page URL. OcrAsync wraps every OCR route with
 * a billing scope and a session that it always closes; most failures come back as records with an
 * error code and a Thai message, while text-to-speech lets cancellation propagate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Translate.Services;
using OcrTextRegion = ThaiGameTranslator.Ocr.Models.OcrTextRegion;

namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// Mac relay handlers for the browser bridge: text-to-speech, style refine,
/// page-language detection and region OCR followed by translation.
/// </summary>
public sealed class MacBrowserRelayHandlers
{
    /// <summary>
    /// Host that supplies settings, session state, the API client, the translator and the data
    /// directory to every handler.
    /// </summary>
    private readonly MacAppHost _host;
    private readonly Action<string> _log;
    /// <summary>
    /// Per-source language state. PageLanguageAsync writes it; LangForRequest and
    /// PickBestLocalReadAsync read it back for later OCR requests from the same tab.
    /// </summary>
    private readonly ActiveSourceLanguageStore _languages;
    /// <summary>
    /// Region OCR sessions keyed by source key. OcrAsync starts and ends one around each request,
    /// and PageLanguageAsync only consults it for a log line.
    /// </summary>
    private readonly BrowserRegionSessionTracker _sessions;
    /// <summary>
    /// Built on first access to Learning, from the local or cloud OCR path. ExecutionAndPublication
    /// makes concurrent first callers share a single instance.
    /// </summary>
    private readonly Lazy<MacAdaptiveOcrLearning> _learning;

    /// <summary>
    /// Consecutive local reads for one tab with no candidate passing the gate before
    /// SuggestRedetect is set. For example, the third weak read in a row gives streak 3, and 3
    /// &gt;= 3.
    /// </summary>
    internal const int LowConfidenceStreakThreshold = 3;
    /// <summary>
    /// Minimum average confidence for IsPureSpacingRejection; a spacing-only miss also needs the
    /// letter ratio and spacing penalty thresholds below.
    /// </summary>
    internal const double PureSpacingMinConfidence = 0.8;
    internal const double PureSpacingMinLetterRatio = 0.75;
    /// <summary>
    /// Minimum English spacing penalty for a read to count as failing on spacing alone.
    /// </summary>
    internal const double PureSpacingMinPenalty = 5d;
    /// <summary>
    /// Thresholds shared by IsImageRelatedRejection, ImageReason and ShouldEscalateLocalOcr. Short
    /// text means fewer than 24 characters, and low coverage means more than 0 but under 0.2.
    /// </summary>
    internal const double ImageRelatedLowConfidence = 0.65;
    internal const double ImageRelatedLowCoverage = 0.2;
    internal const int ImageRelatedShortText = 24;

    /// <summary>
    /// Per-source count of consecutive low-confidence local results, with ordinal keys. A passing
    /// read removes the key, and so does a redetect or forced language in PageLanguageAsync. It is
    /// a concurrent map because every call on this instance shares it.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _lowConfidenceStreak = new(StringComparer.Ordinal);

    /// <summary>
    /// Settable OCR entry point, called once per preprocessing profile by PickBestLocalReadAsync.
    /// By default it goes to the shared Mac helper, and replacing it changes only the OCR call, not
    /// the scoring.
    /// </summary>
    internal Func<string, NativeOcrOptions, CancellationToken, Task<NativeOcrResult>> OcrRunner { get; set; } =
        (path, options, ct) => MacHelper.Shared.OcrAsync(path, options, ct);

    /// <summary>
    /// Wall-clock limit for escalation retries. It is checked before each retry profile, so a
    /// profile started just under the limit still runs to completion.
    /// </summary>
    internal static readonly TimeSpan EscalationBudget = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Targets accepted by RelayTargetLang; any other value falls back to "th".
    /// </summary>
    internal static readonly string[] TargetLangs = ["th", "en", "ja", "zh", "ko"];

    /// <summary>Batch timeout for the Free translation tier.</summary>
    internal static readonly TimeSpan FreeTierTranslateTimeout = TimeSpan.FromSeconds(110);

    /// <summary>
    /// Only stores the host and builds the shared stores. The learning component is deferred until
    /// the Learning property is first read.
    /// </summary>
    public MacBrowserRelayHandlers(MacAppHost host, Action<string> log)
    {
        _host = host;
        _log = log;
        _languages = new ActiveSourceLanguageStore(log);
        // Session tracker messages get the same "[mac-bridge] " prefix as this class's own log
        // lines.
        _sessions = new BrowserRegionSessionTracker(msg => log("[mac-bridge] " + msg), null);
        _learning = new Lazy<MacAdaptiveOcrLearning>(
            () => new MacAdaptiveOcrLearning(host.DataDirectory, log),
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    internal BrowserRegionSessionTracker Sessions => _sessions;

    public ActiveSourceLanguageStore Languages => _languages;

    /// <summary>
    /// Reading this the first time builds the learning component under the host data directory.
    /// </summary>
    public MacAdaptiveOcrLearning Learning => _learning.Value;

    /// <summary>
    /// Raised after work that may have cost credits: a successful TTS call, an applied refine, a
    /// cloud vision OCR call, and any translation not served from the local cache or integration
    /// memory.
    /// </summary>
    public event Action? CreditsSpent;

    /// <summary>
    /// Rejects unauthenticated and blank requests before any network call. It then maps the cloud
    /// response or ApiException status to a coded result: 401, 400, 402 or 502.
    /// </summary>
    public async Task<BrowserBridgeTtsResult> SynthesizeTtsAsync(BrowserBridgeTtsCommand cmd, CancellationToken ct)
    {
        if (!_host.Session.IsAuthenticated)
        {
            _log("[mac-bridge] BrowserTts: rejected reason=not_authenticated");
            return BrowserBridgeTtsResult.Failure(401, "not_authenticated", "ยังไม่ได้เข้าสู่ระบบ");
        }
        // Blank text is answered with 400 without contacting the cloud.
        if (string.IsNullOrWhiteSpace(cmd.Text))
            return BrowserBridgeTtsResult.Failure(400, "bad_request", "ไม่มีข้อความสำหรับอ่านออกเสียง");

        try
        {
            var resp = await _host.ApiClient.SynthesizeTtsAsync(
                new TtsSynthesizeRequest(cmd.Text, cmd.Voice, cmd.Model, null, null, null), ct, null).ConfigureAwait(false);
            // Success needs both the ok flag and non-empty audio. If either is missing the request
            // is reported as 502 upstream_error, and no credit event fires.
            if (!resp.Ok || string.IsNullOrEmpty(resp.AudioBase64))
            {
                _log("[mac-bridge] BrowserTts: cloud ok but missing audio → upstream_error");
                return BrowserBridgeTtsResult.Failure(502, "upstream_error", "ไม่ได้รับเสียงจากเซิร์ฟเวอร์");
            }
            _log($"[mac-bridge] BrowserTts: ok source={resp.Source} chars={resp.Chars} " +
                 $"creditsCharged={resp.CreditsCharged} balanceAfter={resp.BalanceAfter}");
            CreditsSpent?.Invoke();
            return BrowserBridgeTtsResult.Success(resp.AudioBase64, resp.Mime, resp.Source, resp.Chars, resp.CreditsCharged, resp.BalanceAfter);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (ApiException ex)
        {
            // A missing status becomes 502, so it lands in the generic upstream arm. Any status
            // outside 400, 401 and 402 also collapses to 502; for example, 429 gives
            // upstream_error.
            var status = ex.StatusCode ?? 502;
            _log($"[mac-bridge] BrowserTts: cloud ApiException code={ex.Code} status={status}: {ex.Message}");
            return status switch
            {
                402 => BrowserBridgeTtsResult.Failure(402, "insufficient_credits", "เครดิตไม่พอสำหรับอ่านออกเสียง"),
                401 => BrowserBridgeTtsResult.Failure(401, "not_authenticated", "เซสชันหมดอายุ กรุณาเข้าสู่ระบบใหม่"),
                400 => BrowserBridgeTtsResult.Failure(400, "bad_request", "คำขออ่านออกเสียงไม่ถูกต้อง"),
                _ => BrowserBridgeTtsResult.Failure(502, "upstream_error", "อ่านออกเสียงไม่สำเร็จ ลองใหม่อีกครั้ง"),
            };
        }
        catch (Exception ex)
        {
            // Non-API failures, such as network or serialization errors, are reported the same way
            // as an unknown upstream status.
            _log("[mac-bridge] BrowserTts: relay threw " + ex.GetType().Name + ": " + ex.Message);
            return BrowserBridgeTtsResult.Failure(502, "upstream_error", "อ่านออกเสียงไม่สำเร็จ ลองใหม่อีกครั้ง");
        }
    }

    /// <summary>
    /// Sends one block to the post-process endpoint in the chosen backend style mode. Requests that
    /// resolve to "general" return style_noop without a backend call. Backend error codes are
    /// mapped onto a smaller set the extension understands.
    /// </summary>
    public async Task<BrowserBridgeRefineResult> RefineAsync(BrowserBridgeRefineCommand cmd, CancellationToken ct)
    {
        if (!_host.Session.IsAuthenticated)
        {
            _log("[mac-bridge] BrowserRefine: rejected blockId=" + cmd.BlockId + " reason=not_authenticated");
            return Refused(cmd, "not_connected", "ยังไม่ได้เข้าสู่ระบบ");
        }
        // The request is refused only when both the source and the draft translation are blank;
        // either one alone is enough to proceed.
        if (string.IsNullOrWhiteSpace(cmd.SourceText) && string.IsNullOrWhiteSpace(cmd.TranslatedText))
            return Refused(cmd, "missing_metadata", "ข้อความนี้ไม่สามารถปรับสำนวนได้");

        // The desktop style profile feeds both the fallback style id below and the locked-term
        // glossary.
        var style = MacStyleProfiles.Load(_host.Settings.StyleId);
        // UseCurrentDesktopStyle discards the extension's requested style so the chain below falls
        // through to the desktop profile.
        string? requested = cmd.UseCurrentDesktopStyle ? null : cmd.RefineStyleId;
        // Precedence is the requested id, then the loaded profile id, the command's style id, the
        // app setting, and finally "general". The result is mapped, so unknown names also become
        // "general": "comedy" maps to ai_adaptive, while an unlisted id ends as a no-op.
        var effectiveRefineId = MapRefineStyleToBackendStyleMode(
            requested ?? style?.Id ?? cmd.StyleId ?? _host.Settings.StyleId ?? "general");
        // The general style means the base translation is already the target, so nothing is sent
        // and no credits are spent. The result has success false, code style_noop, and reports the
        // general style.
        if (string.Equals(effectiveRefineId, "general", StringComparison.Ordinal))
        {
            _log("[mac-bridge] BrowserRefine: style_noop blockId=" + cmd.BlockId + " (general on base translation)");
            return new BrowserBridgeRefineResult(cmd.BlockId, false, null, null, 0, false,
                "style_noop", "คำแปลนี้เป็นสำนวนทั่วไปอยู่แล้ว", "general", "ทั่วไป");
        }

        // An explicit label from the extension wins. Otherwise the Thai label comes from the
        // mapped mode, so aliases such as "jianghu" get the wuxia label.
        var refineLabel = cmd.RefineStyleLabel ?? GetDefaultRefineStyleLabel(effectiveRefineId);
        var glossary = BuildBackendGlossary(style);
        var appContext = BuildRefineAppContext(cmd);
        var request = new PostProcessApiRequest
        {
            StyleMode = effectiveRefineId,
            ContentType = "Novel",
            SourceKind = "BrowserDom",
            Glossary = glossary,
            Domain = string.IsNullOrWhiteSpace(cmd.Domain) ? null : cmd.Domain,
            AppContext = appContext,
            Blocks =
            [
                new PostProcessApiBlockRequest
                {
                    // An empty block id is replaced only inside the request; every result record
                    // still echoes cmd.BlockId.
                    BlockId = string.IsNullOrEmpty(cmd.BlockId) ? "refine" : cmd.BlockId,
                    SourceText = cmd.SourceText ?? string.Empty,
                    DraftThaiText = cmd.TranslatedText ?? string.Empty,
                    OcrRepairedText = string.IsNullOrWhiteSpace(cmd.OcrRepairedText) ? null : cmd.OcrRepairedText,
                    ContextBefore = string.IsNullOrWhiteSpace(cmd.ContextBefore) ? null : cmd.ContextBefore,
                    ContextAfter = string.IsNullOrWhiteSpace(cmd.ContextAfter) ? null : cmd.ContextAfter,
                }
            ],
        };
        _log($"[mac-bridge] BrowserRefine: queued blockId={cmd.BlockId} style={effectiveRefineId} " +
             $"srcLen={request.Blocks[0].SourceText.Length} draftLen={request.Blocks[0].DraftThaiText.Length} " +
             $"domain={request.Domain ?? "none"} app={appContext?.App ?? "none"} glossary={(glossary != null ? glossary.Count : 0)}");

        // Unlike TTS, cancellation here becomes a "cancelled" refusal rather than an exception.
        PostProcessApiResponse resp;
        try
        {
            resp = await _host.ApiClient.PostProcessAsync(request, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return Refused(cmd, "cancelled", "ยกเลิกการปรับสำนวน");
        }
        catch (Exception ex)
        {
            _log("[mac-bridge] BrowserRefine: backend threw " + ex.GetType().Name + ": " + ex.Message);
            return Refused(cmd, "provider_error", "ปรับสำนวนไม่สำเร็จ ลองใหม่อีกครั้ง");
        }

        if (!resp.Ok)
        {
            // A missing backend code is treated as provider_error. Both quota_exceeded and
            // rate_limited surface as insufficient_credits, and everything except timeout
            // collapses to provider_error.
            var backendCode = (resp.ErrorCode ?? "provider_error").ToLowerInvariant();
            var (code, message) = backendCode switch
            {
                "quota_exceeded" or "rate_limited" => ("insufficient_credits", "เครดิตไม่พอสำหรับปรับสำนวน"),
                "timeout" => ("timeout", "ปรับสำนวนใช้เวลานานเกินไป ลองใหม่อีกครั้ง"),
                _ => ("provider_error", "ปรับสำนวนไม่สำเร็จ ลองใหม่อีกครั้ง"),
            };
            _log($"[mac-bridge] BrowserRefine: kept_draft blockId={cmd.BlockId} backendCode={backendCode} mapped={code}");
            // Backend failures keep the provider and the effective style id and label, unlike
            // Refused, which carries neither.
            return new BrowserBridgeRefineResult(cmd.BlockId, false, null, resp.Provider, 0, false,
                code, message, effectiveRefineId, refineLabel);
        }

        // Takes the first non-blank polished text across the returned blocks. A response whose
        // blocks are all blank becomes a provider_error.
        var polished = resp.Blocks?
            .Select(b => b.PolishedThaiText)
            .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
        if (string.IsNullOrWhiteSpace(polished))
        {
            _log("[mac-bridge] BrowserRefine: backend ok but no polished_text blockId=" + cmd.BlockId);
            return new BrowserBridgeRefineResult(cmd.BlockId, false, null, resp.Provider, 0, false,
                "provider_error", "ไม่ได้รับข้อความที่ปรับแล้ว ลองใหม่อีกครั้ง", effectiveRefineId, refineLabel);
        }

        var usage = resp.Usage;
        // Tokens are input plus output; a response without usage reports 0.
        var usageTokens = usage != null ? usage.InputTokens + usage.OutputTokens : 0;
        _log($"[mac-bridge] BrowserRefine: applied blockId={cmd.BlockId} provider={resp.Provider ?? "?"} " +
             $"model={resp.Model ?? "?"} usageTokens={usageTokens} refineStyle={effectiveRefineId}");
        // Credits are signalled only when polished text is actually returned.
        CreditsSpent?.Invoke();
        return new BrowserBridgeRefineResult(cmd.BlockId, true, polished, resp.Provider, usageTokens, false,
            null, "ปรับสำนวนสำเร็จ", effectiveRefineId, refineLabel);
    }

    /// <summary>
    /// Local refusals carry no provider, style id or label.
    /// </summary>
    private static BrowserBridgeRefineResult Refused(BrowserBridgeRefineCommand cmd, string code, string message) =>
        new(cmd.BlockId, false, null, null, 0, false, code, message, null, null);

    /// <summary>
    /// The lookup is case-insensitive, and null maps to "general" like any unlisted id. Example:
    /// "Medieval" becomes "medieval" and maps to "historical".
    /// </summary>
    public static string MapRefineStyleToBackendStyleMode(string? refineId) =>
        (refineId ?? string.Empty).ToLowerInvariant() switch
        {
            "wuxia" or "yuthaphop" or "jianghu" => "wuxia",
            "fantasy" or "historical" or "historical_neutral" or "war_fantasy" or "medieval" => "historical",
            "thai_period" or "thai_ancient" => "thai_period",
            "ai_adaptive" or "comedy" => "ai_adaptive",
            _ => "general",
        };

    /// <summary>
    /// The label follows the mapped mode, so every alias of a mode, and every unknown id, shares
    /// that mode's label.
    /// </summary>
    public static string GetDefaultRefineStyleLabel(string? refineId) =>
        MapRefineStyleToBackendStyleMode(refineId) switch
        {
            "wuxia" => "จอมยุทธ",
            "historical" => "ย้อนยุค",
            "thai_period" => "ไทยย้อนยุค",
            "ai_adaptive" => "ตามใจ AI",
            _ => "ทั่วไป",
        };

    /// <summary>
    /// Returns null when there is no profile, no locked terms, or no term with both source and
    /// target non-empty. Ordinal keys keep case variants apart, and a repeated source keeps the
    /// last target seen.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? BuildBackendGlossary(StyleProfile? style)
    {
        if (style?.LockedTerms == null || style.LockedTerms.Count == 0)
            return null;

        var glossary = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var term in style.LockedTerms)
        {
            if (!string.IsNullOrEmpty(term.Source) && !string.IsNullOrEmpty(term.Target))
                glossary[term.Source] = term.Target;
        }
        return glossary.Count > 0 ? glossary : null;
    }

    /// <summary>
    /// Builds the optional app context for a refine request. Blank fields become null, except the
    /// app, which defaults to "extension".
    /// </summary>
    private static PostProcessAppContext? BuildRefineAppContext(BrowserBridgeRefineCommand cmd)
    {
        string? app = string.IsNullOrWhiteSpace(cmd.ContextApp) ? "extension" : cmd.ContextApp;
        string? provider = string.IsNullOrWhiteSpace(cmd.ContextProvider) ? null : cmd.ContextProvider;
        string? screenMode = string.IsNullOrWhiteSpace(cmd.ContextScreenMode) ? null : cmd.ContextScreenMode;
        IReadOnlyList<string>? neighbors = null;
        var raw = cmd.ContextNeighborTexts;
        if (raw != null && raw.Count > 0)
        {
            // Keeps at most the first 8 non-blank neighbour texts. A list made only of blank
            // entries yields no neighbours at all.
            var kept = raw.Where(s => !string.IsNullOrWhiteSpace(s)).Take(8).ToList();
            if (kept.Count > 0)
                neighbors = kept;
        }
        if (app == null && provider == null && screenMode == null && neighbors == null)
            return null;
        return new PostProcessAppContext { App = app, Provider = provider, ScreenMode = screenMode, NeighborTexts = neighbors };
    }

    /// <summary>
    /// Resolves a tab's source language and returns it with a version and confidence. A fresh
    /// stored entry is reused unless the user asked to redetect or forced a language. The work is
    /// synchronous, so the returned tasks are already complete.
    /// </summary>
    public Task<PageLanguageSummaryResponse> PageLanguageAsync(PageLanguageSummaryRequest req, CancellationToken ct)
    {
        // The same tab id and URL key is built by every OCR handler, which is how a decision made
        // here reaches later OCR requests.
        var sourceKey = OcrSourceKeyBuilder.ForBrowserTab(null, req.TabId, req.Url);
        // A redetect is recognised case-insensitively. A forced language is any non-blank value
        // other than "auto".
        var redetect = string.Equals(req.Trigger, "user_redetect", StringComparison.OrdinalIgnoreCase);
        var forced = !string.IsNullOrWhiteSpace(req.ForcedLang) &&
                     !string.Equals(req.ForcedLang, "auto", StringComparison.OrdinalIgnoreCase);
        // Clearing first means the decider below finds no hit for a user-driven request; the
        // reason records which of the two triggers caused the clear.
        if (redetect || forced)
            _languages.ClearForSource(sourceKey, forced ? "user_override" : "user_redetect");

        // This check only logs. The request goes on to update this tab's entry even when another
        // tab has the active session.
        if (_sessions.GetActiveOrRecent(sourceKey) is null && _sessions.HasActiveSessions)
        {
            _log($"[mac-bridge] BrowserBridge: page_language ignoredForActiveSession=true reason=tab_mismatch incomingSourceKey={sourceKey} " +
                 $"trigger={req.Trigger ?? "(none)"} — updating this tab's per-key entry only");
        }

        // A user redetect or override also drops the low-confidence streak, so SuggestRedetect
        // starts counting again from zero.
        if (redetect || forced)
            _lowConfidenceStreak.TryRemove(sourceKey, out _);

        // Checks the stored entry against the browser-tab TTL and reports a hit, a source change
        // or TTL expiry.
        var decision = OcrSourceLanguageDecider.EvaluateForRequest(_languages, sourceKey, OcrSourceKeyBuilder.BrowserTabTtl, null);
        // Cached answers are used only when nothing forced a fresh decision. Touch refreshes the
        // entry's use time; if it returns null, the decision's own state is reported.
        if (decision.IsHit && decision.State is not null && !redetect && !forced)
        {
            var hit = _languages.Touch(sourceKey) ?? decision.State;
            _log($"[mac-bridge] page_language cache_hit sourceKey={sourceKey} effectiveLang={hit.EffectiveLang} ver={hit.Version}");
            return Task.FromResult(new PageLanguageSummaryResponse
            {
                Ok = true,
                SourceKey = hit.SourceKey,
                EffectiveLang = hit.EffectiveLang,
                DetectedLang = hit.DetectedLang,
                LangSource = hit.LangSource,
                SelectedRecModel = hit.SelectedRecModel,
                Confidence = hit.Confidence,
                Version = hit.Version,
            });
        }

        // A stale entry is removed with its specific reason before the new decision replaces it.
        if (decision.Kind == OcrSourceLanguageDecider.DecisionKind.SourceChanged)
            _languages.ClearForSource(sourceKey, "source_changed_via_page_language");
        else if (decision.Kind == OcrSourceLanguageDecider.DecisionKind.TtlExpired)
            _languages.ClearForSource(sourceKey, "ttl_expired_via_page_language");

        // Declared page language precedence: HTML lang, then meta language, then og:locale.
        var declaredLang = !string.IsNullOrWhiteSpace(req.HtmlLang) ? req.HtmlLang
            : !string.IsNullOrWhiteSpace(req.MetaLanguage) ? req.MetaLanguage
            : req.OgLocale;
        // The forced language goes to the router only when forced is true, so "auto" is never
        // passed as a manual override.
        var route = MacPageLanguageRouter.Route(forced ? req.ForcedLang : null, declaredLang, req.BrowserLocale,
            req.Title, req.Url, req.VisibleTextSample, null);
        // Confidence comes from the router's reason. For example, html_lang gives 0.95, and an
        // unknown reason gives 0.3. A forced language later overrides this with 1.
        var confidence = route.Reason switch
        {
            "manual_override" => 1d,
            "html_lang" or "browser_locale" => 0.95,
            "dom_overlap_script" => 0.9,
            "surrounding_dom_script" => 0.85,
            "title_script" => 0.8,
            "url_hint" or "user_source_lang" or "previous_ocr_script" => 0.7,
            _ => 0.3,
        };
        // The stored SourceLang is the forced code or "auto", and ResolveEffectiveLang combines it
        // with the detected hint. The forced value is known non-blank here because forced checked
        // it.
        var sourceLang = forced ? req.ForcedLang! : "auto";
        var state = _languages.Set(new ActiveSourceLanguageState
        {
            SourceKey = sourceKey,
            SourceKind = "browser_tab",
            SourceLang = sourceLang,
            DetectedLang = route.LanguageHint,
            EffectiveLang = ActiveSourceLanguageState.ResolveEffectiveLang(sourceLang, route.LanguageHint, "auto"),
            LangSource = route.Reason,
            Confidence = forced ? 1d : confidence,
            SelectedDetModel = route.DetModel,
            SelectedRecModel = route.RecModel,
            PageUrl = req.Url,
            PageTitle = req.Title,
            TabId = req.TabId,
            DetectedAt = DateTimeOffset.UtcNow,
            LastUsedAt = DateTimeOffset.UtcNow,
            Version = 0,
        });
        _log($"[mac-bridge] page_language decided sourceKey={sourceKey} trigger={req.Trigger ?? "(unset)"} " +
             $"effectiveLang={state.EffectiveLang} langSource={state.LangSource} conf={state.Confidence:F2} ver={state.Version}");
        return Task.FromResult(new PageLanguageSummaryResponse
        {
            Ok = true,
            SourceKey = state.SourceKey,
            EffectiveLang = state.EffectiveLang,
            DetectedLang = state.DetectedLang,
            LangSource = state.LangSource,
            SelectedRecModel = state.SelectedRecModel,
            Confidence = state.Confidence,
            Version = state.Version,
        });
    }

    /// <summary>
    /// The billing scope and the session span the whole request, OCR and translation included. The
    /// target language is normalized once here and stamped onto whatever response comes back.
    /// </summary>
    public async Task<BrowserOcrResponse> OcrAsync(BrowserOcrRequest req, CancellationToken ct)
    {
        var targetLang = RelayTargetLang(req.TargetLang);
        using var relayBilling = CloudTranslator.BeginBrowserRelayBilling(RelayBackendMode(RelayTier(req).Mode), targetLang);
        var sessionSourceKey = OcrSourceKeyBuilder.ForBrowserTab(null, req.TabId, req.PageUrl);
        // The session uses the same source key as the language store, with the tab id as text and
        // the extension's viewport rectangle.
        _sessions.Start(req.BoxId, sessionSourceKey, req.TabId?.ToString(), null, req.PageUrl ?? string.Empty,
            req.ViewportRect.X, req.ViewportRect.Y, req.ViewportRect.Width, req.ViewportRect.Height);
        BrowserOcrResponse resp;
        try
        {
            resp = await OcrCoreAsync(req, ct).ConfigureAwait(false);
        }
        catch
        {
            _sessions.End(sessionSourceKey, "Exception", "handler_threw");
            throw;
        }
        // A normal return ends the session as Success or Failure, with the response's error code.
        _sessions.End(sessionSourceKey, resp.Ok ? "Success" : "Failure", resp.ErrorCode);
        return resp with { TargetLang = targetLang };
    }

    /// <summary>
    /// Routes a request. DOM-region requests come first; then cloud vision is used when forced, on
    /// a cloud_retry trigger, or when the tier uses cloud OCR; otherwise the request goes to local
    /// Vision.
    /// </summary>
    private async Task<BrowserOcrResponse> OcrCoreAsync(BrowserOcrRequest req, CancellationToken ct)
    {
        try
        {
            if (string.Equals(req.SourceKind, "browser_region_dom", StringComparison.Ordinal))
                return await RegionDomAsync(req, ct).ConfigureAwait(false);

            var profile = TranslationModeMap.For(RelayTier(req).Mode);
            if (req.ForceCloudVision || string.Equals(req.Trigger, "cloud_retry", StringComparison.Ordinal) || profile.UsesCloudOcr)
                return await CloudOcrAsync(req, ct).ConfigureAwait(false);
            return await LocalOcrAsync(req, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return OcrFail(req, "cancelled", "ยกเลิกแล้ว", "local", "local");
        }
        catch (Exception ex)
        {
            _log($"[mac-bridge] BrowserOcrBox: failed boxId={req.BoxId} {ex.GetType().Name}: {ex.Message}");
            return OcrFail(req, "ocr_engine_unavailable", "อ่านข้อความจากภาพไม่สำเร็จ ลองใหม่อีกครั้ง", "local", "local");
        }
    }

    /// <summary>
    /// Uses the text the extension read from the page DOM, so no image or OCR is involved and
    /// confidence is fixed at 1. Text that the guard recognises as the app's own overlay is
    /// rejected before translation.
    /// </summary>
    private async Task<BrowserOcrResponse> RegionDomAsync(BrowserOcrRequest req, CancellationToken ct)
    {
        var text = (req.DomSourceText ?? string.Empty).Trim();
        _log($"[mac-bridge] BrowserOcrBox: request received boxId={req.BoxId} trigger={req.Trigger ?? "drag"} route=browser_region_dom");
        if (text.Length == 0)
            return OcrFail(req, "ocr_empty", "ไม่พบข้อความในพื้นที่นี้", "browser_dom", "browser_dom", "browser_region_dom");
        if (TgtSelfTextGuard.Evaluate(text).IsSelfText)
            return OcrFail(req, "tgt_self_text_rejected", "พื้นที่นี้ทับกล่องของแอป ลองเลือกพื้นที่ใหม่อีกครั้ง", "browser_dom", "browser_dom", "browser_region_dom");
        var sourceLang = LangForRequest(req, text);
        return await TranslateOcrTextAsync(req, text, 1d, "browser_dom", "browser_dom", sourceLang, "browser_region_dom", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// When set, this replaces TranslateWithCacheAsync in TranslateOcrTextAsync, including the
    /// general-style retry.
    /// </summary>
    internal Func<StyleProfile, string, string?, CancellationToken, Task<(AiTranslationResult, BoxCache)>>? TranslateForTest { get; set; }

    /// <summary>One decoded <c>/ocr/box</c> candidate.</summary>
    internal sealed record CandidateRead(
        string Profile,
        string Text,
        IReadOnlyList<OcrTextRegion> Regions,
        BrowserOcrCandidateScorer.Score Score);

    /// <summary>Result of the local <c>/ocr/box</c> fan-out. <c>Best</c> is
    /// <c>null</c> when no candidate could be read;
    /// <c>PureSpacingMiss</c> is <c>true</c> when the best candidate's only
    /// English failure is missing word-separator spaces (see
    /// <see cref="IsPureSpacingRejection"/>), so repair runs instead of escalation.</summary>
    internal sealed record LocalOcrPick(
        CandidateRead? Best, bool AnyPassedGate, bool PureSpacingMiss,
        bool Escalated, IReadOnlyList<CandidateRead> Reads);

    /// <summary>
    /// Runs local OCR over a list of preprocessing profiles and stops at the first clean win;
    /// otherwise it keeps the highest-scoring read. It may then retry the remaining Auto profiles
    /// within EscalationBudget. The returned flags tell LocalOcrAsync whether any read passed the
    /// gate and whether the best failed only on English spacing.
    /// </summary>
    internal async Task<LocalOcrPick> PickBestLocalReadAsync(BrowserOcrRequest req, byte[] png, string? expectedLang, CancellationToken ct)
    {
        // LocalOcrAsync has already validated the size, so here it only feeds scoring and the log
        // line.
        MacBrowserOcrPreprocessor.TryReadSize(png, out var pngW, out var pngH);
        // Scoring uses the crop size in CSS pixels, so high-DPI captures are judged like their
        // on-screen size.
        var (cropW, cropH) = CssCropSize(pngW, pngH, req.DevicePixelRatio);
        var isManga = BrowserOcrCandidateScorer.IsMangaPageUrl(req.PageUrl);
        var pageHint = isManga ? BrowserOcrPageHint.Manga : BrowserOcrPageHint.WebText;
        var mode = _host.Settings.Debug.BrowserOcrPreprocessMode;
        var perfMode = _host.Settings.OcrPerformanceMode;
        var quality = _host.Settings.Debug.BrowserOcrLocalQuality;
        // With the Auto preprocess mode and a performance mode other than Accurate, the list is
        // raw plus the fast profiles for the page hint. Auto with Accurate gives raw plus every
        // Auto profile. Any other mode uses only that mode's profiles, without raw.
        var fastPath = mode == BrowserOcrPreprocessMode.Auto && perfMode != OcrPerformanceMode.Accurate;
        var languageState = _languages.GetForSource(OcrSourceKeyBuilder.ForBrowserTab(null, req.TabId, req.PageUrl));
        var stateSourceLang = languageState?.SourceLang;
        // A stored source language other than "auto" is a manual override, and the scorer is told
        // so.
        var isManualOverride = !string.IsNullOrEmpty(stateSourceLang) &&
                               !string.Equals(stateSourceLang, "auto", StringComparison.OrdinalIgnoreCase);

        List<(string, MacBrowserOcrPreprocessor.Options?)> profiles;
        if (fastPath)
        {
            profiles = [("raw", null)];
            profiles.AddRange(MacBrowserOcrPreprocessor.FastProfiles(pageHint).Select(p => (p.Item1, p.Item2)));
        }
        else if (mode == BrowserOcrPreprocessMode.Auto)
        {
            var all = MacBrowserOcrPreprocessor.Profiles(mode);
            profiles = [("raw", null), .. all];
        }
        else
        {
            profiles = MacBrowserOcrPreprocessor.Profiles(mode).ToList();
        }

        var session = _sessions.GetActiveOrRecent(OcrSourceKeyBuilder.ForBrowserTab(null, req.TabId, req.PageUrl));
        _log($"[mac-bridge] BrowserOcrBox: ocr started engine=apple_vision boxId={req.BoxId} mode={mode} perfMode={perfMode} fastPath={fastPath} " +
             $"pageHint={pageHint} candidates={profiles.Count} selectedProfiles=[{string.Join(",", profiles.Select(p => p.Item1))}] " +
             $"sessionId={session?.SessionId ?? "(none)"} crop={pngW}x{pngH} dpr={req.DevicePixelRatio:F2} scoredAs={cropW}x{cropH}css");

        var reads = new List<CandidateRead>();
        CandidateRead? best = null;
        var anyPassed = false;
        // Profile names already run. Each name is tried at most once across the first pass and the
        // escalation, including when the list repeats a name.
        var tried = new HashSet<string>(StringComparer.Ordinal);

        // Returns true only for a clean win that should stop the loop. It returns false for a
        // repeated name, a decode failure, a helper failure, or a read that is not good enough.
        async Task<bool> TryProfileAsync(string name, MacBrowserOcrPreprocessor.Options? opts)
        {
            if (!tried.Add(name))
                return false;
            ct.ThrowIfCancellationRequested();
            // A null render means the bytes could not be decoded for this profile; later profiles
            // still run.
            var candidate = MacBrowserOcrPreprocessor.Render(name, png, opts);
            if (candidate is null)
            {
                _log($"[mac-bridge] BrowserOcrBox: ocr_failed boxId={req.BoxId} profile={name} reason=decode_failed");
                return false;
            }

            // Each attempt writes to a unique temp file, deleted in the finally block. A failed
            // delete is swallowed so it cannot mask the OCR result.
            var tempPath = Path.Combine(Path.GetTempPath(), $"tgt-browser-ocr-{Guid.NewGuid():N}.png");
            NativeOcrResult result;
            try
            {
                await File.WriteAllBytesAsync(tempPath, candidate.Png, ct).ConfigureAwait(false);
                result = await OcrRunner(tempPath, new NativeOcrOptions
                {
                    Languages = VisionLanguagesFor(expectedLang),
                    Level = NativeOcrLevel.Accurate,
                }, ct).ConfigureAwait(false);
            }
            catch (MacHelperException ex)
            {
                _log($"[mac-bridge] BrowserOcrBox: ocr_failed boxId={req.BoxId} profile={name} reason={ex.Code}");
                return false;
            }
            finally
            {
                try { File.Delete(tempPath); } catch { }
            }

            // Blank regions are dropped and boxes rounded to whole pixels, with width and height
            // at least 1. Vision confidence is calibrated before scoring.
            var regions = result.Regions
                .Where(r => !string.IsNullOrWhiteSpace(r.Text))
                .Select(r => new OcrTextRegion
                {
                    Text = r.Text.Trim(),
                    X = (int)Math.Round(r.Box.X),
                    Y = (int)Math.Round(r.Box.Y),
                    Width = Math.Max(1, (int)Math.Round(r.Box.Width)),
                    Height = Math.Max(1, (int)Math.Round(r.Box.Height)),
                    Confidence = MacCaptureLoop.CalibrateVisionConfidence(r.Confidence),
                })
                .ToList();
            var text = result.Text.Trim();
            // Coverage is the summed region area over the rendered candidate's area, capped at 1
            // because overlapping boxes are counted twice. Example: regions of 100×20 and 50×20 on
            // a 200×100 render give 3000/20000 = 0.15. Long arithmetic keeps large images from
            // overflowing int.
            double coverage = 0d;
            if (candidate.Width > 0 && candidate.Height > 0 && regions.Count > 0)
            {
                long area = regions.Sum(r => (long)Math.Max(0, r.Width) * Math.Max(0, r.Height));
                coverage = Math.Min(1d, (double)area / ((long)candidate.Width * candidate.Height));
            }

            // Scoring gets the CSS crop size, while coverage above used the rendered candidate's
            // pixel size.
            var score = BrowserOcrCandidateScorer.Compute(text, regions, cropW, cropH, coverage, expectedLang, isManga, isManualOverride);
            var read = new CandidateRead(name, text, regions, score);
            reads.Add(read);
            _log($"[mac-bridge] BrowserOcrBox: candidate boxId={req.BoxId} profile={name} chars={score.CharCount} conf={score.AvgConfidence:F2} " +
                 $"letterRatio={score.LetterRatio:F2} garbageRatio={score.GarbageRatio:F2} regions={score.DetectedRegionCount} " +
                 $"coverage={score.TextCoverageRatio:F2} wrongScriptPenalty={score.WrongScriptPenalty:F2} " +
                 $"englishSpacingPenalty={score.EnglishSpacingPenalty:F1} score={score.Value:F1} accepted={score.Accepted} ms={result.Ms:F0}" +
                 (score.Reason == null ? string.Empty : " rejectReason=" + score.Reason));

            // Best follows the highest score whether or not the read passed the gate, so a
            // rejected read can still be returned. On a tie the earlier profile stays.
            if (best is null || score.Value > best.Score.Value)
                best = read;
            if (!BrowserOcrCandidateScorer.IsGoodEnough(score))
                return false;
            // For English pages, text with glued words cannot end the fan-out even if it scored
            // well enough, so the remaining profiles still run.
            if (string.Equals(expectedLang, "en", StringComparison.OrdinalIgnoreCase) &&
                BrowserOcrCandidateScorer.IsEnglishGluedText(text, out _, out var spacingReason))
            {
                _log($"[mac-bridge] BrowserOcrBox: early_exit_suppressed boxId={req.BoxId} profile={name} reason=english_glued_text spacing_reason={spacingReason}");
                return false;
            }
            // Only a clean win sets anyPassed, so after the loops anyPassed is true exactly when
            // some profile stopped a loop early.
            anyPassed = true;
            _log($"[mac-bridge] BrowserOcrBox: early_exit boxId={req.BoxId} profile={name} score={score.Value:F1} — clean win, skipping remaining fan-out");
            return true;
        }

        foreach (var (profile, opts) in profiles)
        {
            if (await TryProfileAsync(profile, opts).ConfigureAwait(false))
                break;
        }

        // A spacing-only miss is possible only when no read won; it routes the text to repair
        // instead of escalation.
        var pureSpacingMiss = best is not null && !anyPassed && IsPureSpacingRejection(best.Score, expectedLang);
        var escalated = false;
        // Escalation retries Auto profiles not yet tried. If every Auto profile has already run,
        // the retry list is empty and escalated stays false.
        if (best is not null && !pureSpacingMiss && ShouldEscalateLocalOcr(quality, anyPassed, best.Score))
        {
            var retry = MacBrowserOcrPreprocessor.Profiles(BrowserOcrPreprocessMode.Auto)
                .Where(p => !tried.Contains(p.Item1))
                .ToList();
            if (retry.Count > 0)
            {
                escalated = true;
                _log($"[mac-bridge] BrowserOcrBox: escalate boxId={req.BoxId} trigger={(anyPassed ? "always" : "gate_miss")} " +
                     $"imageReason={ImageReason(best.Score)} bestSoFar=profile={best.Profile} score={best.Score.Value:F1} " +
                     $"retry=[{string.Join(",", retry.Select(p => p.Item1))}]");
                var sw = Stopwatch.StartNew();
                var before = best;
                foreach (var (profile, opts) in retry)
                {
                    // The budget is checked before starting each profile, not during one.
                    if (sw.Elapsed > EscalationBudget)
                    {
                        _log($"[mac-bridge] BrowserOcrBox: escalate budget_spent boxId={req.BoxId} ms={sw.ElapsedMilliseconds}");
                        break;
                    }
                    if (await TryProfileAsync(profile, opts).ConfigureAwait(false))
                        break;
                }
                // A reference comparison shows whether any retry replaced the earlier best record.
                if (!ReferenceEquals(before, best))
                {
                    _log($"[mac-bridge] BrowserOcrBox: retry won boxId={req.BoxId} old={before.Score.Value:F1} new={best!.Score.Value:F1} profile={best.Profile}");
                }
            }
        }
        else if (pureSpacingMiss)
        {
            _log($"[mac-bridge] BrowserOcrBox: skip_escalate_pure_spacing boxId={req.BoxId} bestProfile={best!.Profile} " +
                 $"spacingPenalty={best.Score.EnglishSpacingPenalty:F1} — spacing-only failure, routing through repair");
        }

        // Reads holds every decoded candidate in the order tried, including those from escalation.
        return new LocalOcrPick(best, anyPassed, pureSpacingMiss, escalated, reads);
    }

    /// <summary>
    /// A non-finite ratio or one below 1 is treated as 1. Example: a 600×300 PNG at ratio 2 scores
    /// as 300×150; at 0.5 it stays 600×300.
    /// </summary>
    internal static (int, int) CssCropSize(int pngWidth, int pngHeight, double devicePixelRatio)
    {
        double dpr = double.IsFinite(devicePixelRatio) ? Math.Max(1d, devicePixelRatio) : 1d;
        return ((int)Math.Round(pngWidth / dpr), (int)Math.Round(pngHeight / dpr));
    }

    /// <summary>
    /// True only when every check holds: an English page, confidence at least 0.8, no wrong-script
    /// penalty, letter ratio at least 0.75, and spacing penalty at least 5. For example, confidence
    /// 0.92, letters 0.9 and penalty 6 give true; confidence 0.78 with the same values gives false.
    /// </summary>
    internal static bool IsPureSpacingRejection(BrowserOcrCandidateScorer.Score? score, string? effectiveLang)
    {
        if (score is null) return false;
        if (!string.Equals(effectiveLang, "en", StringComparison.OrdinalIgnoreCase)) return false;
        if (score.AvgConfidence < PureSpacingMinConfidence) return false;
        if (score.WrongScriptPenalty > 0d) return false;
        if (score.LetterRatio < PureSpacingMinLetterRatio) return false;
        if (score.EnglishSpacingPenalty < PureSpacingMinPenalty) return false;
        return true;
    }

    /// <summary>
    /// Any single sign is enough. A coverage of exactly 0 is treated as unknown, not low, so it
    /// does not trigger.
    /// </summary>
    internal static bool IsImageRelatedRejection(BrowserOcrCandidateScorer.Score? score)
    {
        if (score is null) return false;
        if (score.AvgConfidence < ImageRelatedLowConfidence) return true;
        if (score.WrongScriptPenalty > 0d) return true;
        if (score.TextCoverageRatio > 0d && score.TextCoverageRatio < ImageRelatedLowCoverage) return true;
        if (score.CharCount < ImageRelatedShortText) return true;
        if (score.HasLeadingGarbage) return true;
        return false;
    }

    /// <summary>
    /// Fast never escalates and Accurate always does. Any other quality escalates when nothing
    /// passed the gate, or when the winner looks like a poor crop. Example: a passing 20-character
    /// all-Latin read with no whitespace is already short, so it escalates.
    /// </summary>
    internal static bool ShouldEscalateLocalOcr(
        BrowserOcrLocalQuality quality, bool anyCandidatePassedGate, BrowserOcrCandidateScorer.Score bestScore)
    {
        if (quality == BrowserOcrLocalQuality.Fast) return false;
        if (quality == BrowserOcrLocalQuality.Accurate) return true;
        if (!anyCandidatePassedGate) return true;
        if (bestScore.CharCount < ImageRelatedShortText) return true;
        if (bestScore.TextCoverageRatio > 0d && bestScore.TextCoverageRatio < ImageRelatedLowCoverage) return true;
        if (bestScore.HasLeadingGarbage) return true;
        if (bestScore.IsAlmostAllLatin && bestScore.CharCount > 12 && !bestScore.HasWhitespace) return true;
        return false;
    }

    /// <summary>
    /// Names the first matching cause in the same order as IsImageRelatedRejection, for the
    /// escalation log. Short text is reported as missing_regions.
    /// </summary>
    private static string ImageReason(BrowserOcrCandidateScorer.Score s)
    {
        if (!IsImageRelatedRejection(s)) return "none";
        if (s.AvgConfidence < ImageRelatedLowConfidence) return "low_confidence";
        if (s.WrongScriptPenalty > 0d) return "wrong_script";
        if (s.TextCoverageRatio > 0d && s.TextCoverageRatio < ImageRelatedLowCoverage) return "low_coverage";
        if (s.CharCount < ImageRelatedShortText) return "missing_regions";
        return s.HasLeadingGarbage ? "leading_garbage" : "unknown";
    }

    /// <summary>
    /// Decodes and validates the extension's PNG and picks the best local read. It then either
    /// returns a classified rejection or repairs and translates the text. A per-tab streak of weak
    /// reads drives SuggestRedetect.
    /// </summary>
    private async Task<BrowserOcrResponse> LocalOcrAsync(BrowserOcrRequest req, CancellationToken ct)
    {
        // The byte count in the log is estimated as three quarters of the base64 length.
        _log($"[mac-bridge] BrowserOcrBox: request received boxId={req.BoxId} trigger={req.Trigger ?? "drag"} " +
             $"imageBytes={(req.ImagePngBase64?.Length ?? 0) * 3 / 4} route=local_vision");
        if (string.IsNullOrWhiteSpace(req.ImagePngBase64))
            return OcrFail(req, "ocr_no_image", "Extension รุ่นนี้ยังไม่ส่งภาพมาให้ OCR — อัปเดต Extension เป็นรุ่นใหม่", "apple_vision", "local");

        byte[] png;
        try
        {
            // Invalid base64 is reported as a damaged image instead of reaching the generic
            // exception handler.
            png = Convert.FromBase64String(req.ImagePngBase64);
        }
        catch
        {
            return OcrFail(req, "ocr_bad_image", "ภาพที่ได้รับเสียหาย ลองเลือกพื้นที่ใหม่", "apple_vision", "local");
        }
        if (!MacBrowserOcrPreprocessor.TryReadSize(png, out var width, out var height))
            return OcrFail(req, "ocr_bad_image", "อ่านภาพจาก Extension ไม่สำเร็จ ลองอีกครั้ง", "apple_vision", "local");
        if (width <= 0 || height <= 0)
            return OcrFail(req, "ocr_empty_crop", "พื้นที่ที่เลือกเล็กเกินไปสำหรับ OCR", "apple_vision", "local");

        // Before OCR the language hint can only use request fields, stored state and page
        // metadata; it is resolved again below with the OCR text.
        var expectedLang = LangForRequest(req, null);
        var pick = await PickBestLocalReadAsync(req, png, expectedLang, ct).ConfigureAwait(false);
        var best = pick.Best;
        if (best is null)
            return OcrFail(req, "ocr_failed", "OCR ไม่สำเร็จ ลองเลือกพื้นที่ใหม่อีกครั้ง", "apple_vision", "local");

        var text = best.Text;
        var confidence = best.Score.AvgConfidence;
        _log($"[mac-bridge] BrowserOcrBox: ocr completed boxId={req.BoxId} sourceLen={text.Length} regions={best.Regions.Count} " +
             $"confidence={confidence:F2} winner={best.Profile} candidatesTried={pick.Reads.Count} escalated={pick.Escalated} route=local_vision");
        if (text.Length == 0)
            return OcrFail(req, "ocr_empty", "ไม่พบข้อความในพื้นที่นี้", "apple_vision", "local");

        var sourceLang = LangForRequest(req, text);
        // Every local read with text is recorded for learning, including ones rejected just after.
        Learning.RecordLocalAttempt(req.BoxId, text, sourceLang, req.PageUrl, confidence);

        // A rejected best read returns a classified failure without calling translation. The
        // exception is a spacing-only miss, which continues into repair.
        if (!best.Score.Accepted && !pick.PureSpacingMiss)
        {
            var outcome = BrowserOcrRejectClassifier.Classify(best.Score.Reason, best.Regions);
            var thai = BrowserOcrRejectClassifier.PickThaiBody(outcome.IsWrongScript, false);
            _log($"[mac-bridge] BrowserOcrBox: candidates_rejected boxId={req.BoxId} code={outcome.ErrorCode} " +
                 $"reasons=[{string.Join(",", outcome.RejectReasons)}] effectiveLang={sourceLang ?? "(none)"} bestProfile={best.Profile} " +
                 $"bestScore={best.Score.Value:F1} previewLen={outcome.Preview?.Length ?? 0} skipping /translate/batch");
            var diagnostics = new BrowserOcrDiagnostics
            {
                RequestedRecModel = "apple_vision",
                EffectiveRecModel = "apple_vision",
                BestRejectedPreview = outcome.Preview,
                LikelyDictMisconfig = outcome.IsWrongScript ? false : (bool?)null,
            };
            return OcrFail(req, outcome.ErrorCode, thai, "apple_vision", "local") with
            {
                EffectiveLang = sourceLang,
                RequestedRecModel = diagnostics.RequestedRecModel,
                EffectiveRecModel = diagnostics.EffectiveRecModel,
                BestRejectedPreview = outcome.Preview,
                RejectReasons = outcome.RejectReasons,
                Diagnostics = diagnostics,
            };
        }

        // The self-text guard runs only on reads that passed the rejection check.
        if (TgtSelfTextGuard.Evaluate(text).IsSelfText)
            return OcrFail(req, "tgt_self_text_rejected", "พื้นที่นี้ทับกล่องของแอป ลองเลือกพื้นที่ใหม่อีกครั้ง", "apple_vision", "local");

        // Repair is told spacing is suspect on a spacing-only miss, any spacing penalty, or glued
        // English text in the winner.
        var spacingSuspect = pick.PureSpacingMiss || best.Score.EnglishSpacingPenalty > 0d ||
                             BrowserOcrCandidateScorer.IsEnglishGluedText(text, out _, out _);
        // Repair yields separate text for translation and for display. The displayed fields switch
        // to the repaired text only when repair applied and translation succeeded; RawOcrText
        // keeps the OCR output.
        var repair = await Learning.RepairLocalAsync(text, sourceLang, spacingSuspect, ct).ConfigureAwait(false);
        var resp = await TranslateOcrTextAsync(req, repair.ForTranslation, confidence, "apple_vision", "local", sourceLang, null, ct).ConfigureAwait(false);
        if (repair.Applied && resp.Ok)
        {
            resp = resp with
            {
                OriginalText = repair.ForResponse,
                SourceText = repair.ForResponse,
                RawOcrText = text,
                OcrRepairApplied = true,
            };
        }
        // Failed translations return here, so they never touch the low-confidence streak.
        if (!resp.Ok)
            return resp;

        var sourceKey = OcrSourceKeyBuilder.ForBrowserTab(null, req.TabId, req.PageUrl);
        // Low confidence means no candidate cleanly won. That includes spacing-only misses and
        // reads that were accepted but not good enough to stop the fan-out.
        var lowConfidence = !pick.AnyPassedGate;
        int streak;
        if (lowConfidence)
        {
            // AddOrUpdate starts a new key at 1 and otherwise increments the stored count in one
            // call.
            streak = _lowConfidenceStreak.AddOrUpdate(sourceKey, 1, (_, prev) => prev + 1);
        }
        else
        {
            _lowConfidenceStreak.TryRemove(sourceKey, out _);
            streak = 0;
        }
        var suggestRedetect = streak >= LowConfidenceStreakThreshold;
        _log($"[mac-bridge] BrowserOcrBox: result sent boxId={req.BoxId} ok=true engine=apple_vision lowConfidence={lowConfidence} " +
             $"streak={streak}/{LowConfidenceStreakThreshold} suggestRedetect={suggestRedetect}");
        return resp with { LowConfidence = lowConfidence, SuggestRedetect = suggestRedetect, Message = "สำเร็จ" };
    }

    /// <summary>
    /// Checks the cloud vision setting, the sign-in and the image, then probes the quota before
    /// sending the image. Text returned by the OCR goes through the shared translator, and
    /// successful results feed the learning component.
    /// </summary>
    private async Task<BrowserOcrResponse> CloudOcrAsync(BrowserOcrRequest req, CancellationToken ct)
    {
        _log($"[mac-bridge] BrowserOcrBox: request received boxId={req.BoxId} trigger={req.Trigger ?? "drag"} route=cloud_vision");
        if (_host.Settings.CloudVisionMode == CloudVisionMode.Off)
            return OcrFail(req, "cloud_unavailable", "Cloud Vision ยังไม่พร้อมใช้งาน", "cloud_vision", "cloud_vision");
        if (!_host.Session.IsAuthenticated)
            return OcrFail(req, "not_authenticated", "กรุณาเข้าสู่ระบบเพื่อใช้ Cloud Vision", "cloud_vision", "cloud_vision");
        if (string.IsNullOrWhiteSpace(req.ImagePngBase64))
            return OcrFail(req, "ocr_no_image", "Extension รุ่นนี้ยังไม่ส่งภาพมาให้ OCR — อัปเดต Extension เป็นรุ่นใหม่", "cloud_vision", "cloud_vision");

        CloudVisionQuotaResponse quota;
        try
        {
            quota = await _host.ApiClient.GetCloudVisionQuotaAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log("[mac-bridge] CloudOcr: quota_probe_failed " + ex.GetType().Name + ": " + ex.Message);
            return OcrFail(req, "quota_probe_failed", "ตรวจสอบโควต้า Cloud Vision ไม่สำเร็จ ลองอีกครั้ง", "cloud_vision", "cloud_vision");
        }
        _log($"[mac-bridge] CloudOcr: quota remaining={quota.Remaining} plan={quota.Plan} allowed={quota.Allowed} boxId={req.BoxId}");
        // An exhausted quota is reported with the remaining count and plan, so the extension can
        // show them without another probe.
        if (!quota.Allowed)
        {
            return OcrFail(req, "quota_exhausted", "หมดโควต้า Cloud Vision — ซื้อแพ็คเสริมหรือรอรอบถัดไป", "cloud_vision", "cloud_vision") with
            {
                CloudVisionRemaining = quota.Remaining,
                CloudVisionPlan = quota.Plan,
                CloudVisionQuotaExhausted = true,
            };
        }

        CloudVisionOcrResponse ocr;
        try
        {
            ocr = await _host.ApiClient.PostCloudVisionOcrAsync(new CloudVisionOcrRequest
            {
                ImageBase64 = req.ImagePngBase64,
                ImageFormat = "png",
                Mode = "document_text",
                ContextHint = "browser_region",
                ClientRequestId = req.BoxId,
            }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log("[mac-bridge] CloudOcr: post_failed " + ex.GetType().Name + ": " + ex.Message);
            return OcrFail(req, "cloud_ocr_failed", "เรียก Cloud Vision ไม่สำเร็จ ลองอีกครั้ง", "cloud_vision", "cloud_vision") with
            {
                CloudVisionRemaining = quota.Remaining,
                CloudVisionPlan = quota.Plan,
            };
        }

        // Either the message or the error code becomes the visible detail, with a generic text
        // when both are blank.
        if (ocr is null || !ocr.Ok)
        {
            var detail = ocr?.Message ?? ocr?.ErrorCode;
            return OcrFail(req, "cloud_ocr_failed",
                string.IsNullOrWhiteSpace(detail) ? "Cloud Vision ตอบกลับไม่สำเร็จ" : "Cloud Vision: " + detail,
                "cloud_vision", "cloud_vision") with
            {
                CloudVisionRemaining = quota.Remaining,
                CloudVisionPlan = quota.Plan,
            };
        }

        // The credit event fires as soon as the OCR call succeeds, even if the text turns out
        // empty or translation fails later.
        CreditsSpent?.Invoke();
        var items = ocr.Items ?? new List<CloudVisionOcrItem>();
        // Non-empty trimmed item texts are joined with newlines. Confidence is the mean over items
        // that report one, or 0.9 when none do.
        var text = string.Join("\n", items.Select(i => i.Text?.Trim() ?? string.Empty).Where(s => s.Length > 0));
        var confidences = items.Where(i => i.Confidence.HasValue).Select(i => i.Confidence!.Value).ToList();
        var conf = confidences.Count > 0 ? confidences.Average() : 0.9;
        if (text.Length == 0)
        {
            return OcrFail(req, "ocr_empty", "ไม่พบข้อความในพื้นที่นี้", "cloud_vision", "cloud_vision") with
            {
                CloudVisionRemaining = quota.Remaining,
                CloudVisionPlan = quota.Plan,
            };
        }

        var resp = await TranslateOcrTextAsync(req, text, conf, "cloud_vision", "cloud_vision", LangForRequest(req, text), null, ct).ConfigureAwait(false);
        resp = resp with { CloudVisionRemaining = quota.Remaining, CloudVisionPlan = quota.Plan };
        if (!resp.Ok)
            return resp;

        // Learning from the cloud read runs only after translation succeeds.
        var learned = await Learning.LearnFromCloudAsync(req.BoxId, req.PageUrl, text, conf, ct).ConfigureAwait(false);
        _log($"[mac-bridge] BrowserOcrBox: result sent boxId={req.BoxId} ok=true route=cloud_vision learningApplied={learned.Applied}");
        return resp with { LearningApplied = learned.Applied, LearningSummary = learned.Summary };
    }

    /// <summary>
    /// Shared final step for all three OCR routes. Text already in the target language returns
    /// without a request. Otherwise the text is cut at the tier's character cap, integration memory
    /// is checked, and the head is translated with one general-style retry. Credits are computed
    /// and any untranslated tail is attached.
    /// </summary>
    private async Task<BrowserOcrResponse> TranslateOcrTextAsync(
        BrowserOcrRequest req, string text, double confidence, string provider, string engine,
        string? sourceLang, string? sourceKind, CancellationToken ct)
    {
        var targetLang = RelayTargetLang(req.TargetLang);
        var isThaiTarget = targetLang == "th";
        // Style profiles and locked terms apply only to Thai targets; other targets use a bare
        // general profile.
        var style = (isThaiTarget ? MacStyleProfiles.Load(_host.Settings.StyleId) : null)
                    ?? new StyleProfile { Id = "general", Name = "general" };
        var glossary = style.LockedTerms ?? new List<LockedTerm>();
        // Unknown or automatic languages are sent as null, leaving detection to the backend.
        string? langForApi = sourceLang is null or "auto" or "unknown" ? null : sourceLang;

        // Text already in the target language is returned as-is with 0 credits, before any cap,
        // memory or cloud work.
        if (IsAlreadyInTarget(text, targetLang, sourceLang))
            return AlreadyInTarget(req, text, targetLang, confidence, provider, engine, sourceKind, sourceLang);

        var tier = RelayTier(req);
        var cap = TranslationModeMap.For(tier.Mode).CharCap;
        // Only the head is translated. The rest comes back untranslated with a partial notice.
        var (head, rest) = SplitAtCharCap(text, cap);
        if (rest.Length > 0)
        {
            _log($"[mac-bridge] BrowserOcrBox: over_char_cap boxId={req.BoxId} mode={TranslationModeMap.For(tier.Mode).Id} " +
                 $"picker={(tier.FromExtension ? "extension" : "app")} cap={cap} sourceLen={text.Length} translating={head.Length} untranslated={rest.Length}");
        }

        // The memory key adds "|target" for non-Thai targets, so the same text is remembered
        // separately per language. Example: "general|en" for English, and just the style id for
        // Thai.
        var memoryStyleId = (string.IsNullOrWhiteSpace(style.Id) ? "general" : style.Id) + (isThaiTarget ? string.Empty : "|" + targetLang);
        // A memory hit reports CacheHit with 0 credits and raises no credit event.
        var remembered = MacIntegrationMemory.Find(memoryStyleId, head, _log);
        if (remembered != null)
        {
            _log($"[mac-bridge] BrowserOcrBox: result sent boxId={req.BoxId} ok=true sourceLen={text.Length} " +
                 $"transLen={remembered.Length} provider={provider} cacheHit=true credits=0 untranslated={rest.Length}");
            return WithUntranslatedRest(req, new BrowserOcrResponse
            {
                BoxId = req.BoxId,
                Ok = true,
                OriginalText = text,
                SourceText = text,
                RawOcrText = text,
                TranslatedText = remembered,
                Provider = provider,
                OcrEngine = engine,
                Confidence = confidence,
                CacheHit = true,
                CreditsUsed = 0,
                SourceKind = sourceKind,
                EffectiveLang = sourceLang,
            }, text, rest, cap, tier);
        }

        var chunkTimeout = RelayTranslateTimeout(tier.Mode);
        var translate = TranslateForTest
            ?? ((st, tx, sl, c) => TranslateWithCacheAsync(st, tx, sl, chunkTimeout, c));

        AiTranslationResult result;
        BoxCache cache;
        try
        {
            (result, cache) = await translate(style, head, langForApi, ct).ConfigureAwait(false);
            // On failure or empty output, a non-general style gets one retry as general with the
            // same glossary. A TIMEOUT is not retried, since it would likely wait the full chunk
            // timeout again.
            if (!result.Success || string.IsNullOrWhiteSpace(result.TranslatedText))
            {
                if (!string.Equals(style.Id, "general", StringComparison.OrdinalIgnoreCase) && result.Error != "TIMEOUT")
                {
                    _log($"[mac-bridge] TranslateWithFallback: retrying boxId={req.BoxId} attempt=2 from={style.Id} to=general reason={result.Error}");
                    var fallbackStyle = new StyleProfile { Id = "general", Name = style.Name, LockedTerms = glossary };
                    (result, cache) = await translate(fallbackStyle, head, langForApi, ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return OcrFail(req, "cancelled", "ยกเลิกแล้ว", provider, engine, sourceKind);
        }
        catch (Exception ex)
        {
            _log($"[mac-bridge] BrowserOcr: translate_failed boxId={req.BoxId} {ex.GetType().Name}: {ex.Message}");
            return OcrFail(req, "translate_failed", "แปลข้อความไม่สำเร็จ ลองอีกครั้ง", provider, engine, sourceKind) with
            {
                OriginalText = text,
                SourceText = text,
                Confidence = confidence,
            };
        }

        if (!result.Success || string.IsNullOrWhiteSpace(result.TranslatedText))
        {
            // A backend "unchanged" or "skip" is checked against the target language again. For an
            // English target the page language is taken as "en", so the page condition in
            // IsAlreadyInTarget is met.
            var code = result.Error ?? "EMPTY";
            if (code is "TRANSLATION_UNCHANGED" or "SKIP" &&
                IsAlreadyInTarget(text, targetLang, targetLang == "en" ? "en" : sourceLang))
            {
                return AlreadyInTarget(req, text, targetLang, confidence, provider, engine, sourceKind, sourceLang);
            }
            // Other codes are described using the head length actually sent, not the full text
            // length.
            var (errorCode, message) = DescribeTranslateFailure(code, head.Length, cap, tier);
            _log($"[mac-bridge] BrowserOcrBox: translate_failed boxId={req.BoxId} code={code} sent={head.Length} cap={cap}");
            return OcrFail(req, errorCode, message, provider, engine, sourceKind) with
            {
                OriginalText = text,
                SourceText = text,
                Confidence = confidence,
            };
        }

        // Any cache other than Miss means no credits are charged. Only Local also skips the credit
        // event, since the backend was never charged.
        var cacheHit = cache != BoxCache.Miss;
        if (cache != BoxCache.Local)
            CreditsSpent?.Invoke();
        // The head, not the full text, is what gets remembered, matching the lookup above.
        MacIntegrationMemory.Save(memoryStyleId, head, result.TranslatedText, _log);
        var modeProfile = TranslationModeMap.For(tier.Mode);
        // On cloud-OCR tiers, DOM-region requests are charged one less than the tier cost, and the
        // charge is rounded up. Example: a cost of 2.5 gives 1.5, which becomes 2 credits; a cache
        // hit gives 0.
        var cost = modeProfile.UsesCloudOcr && sourceKind == "browser_region_dom" ? modeProfile.Cost - 1d : modeProfile.Cost;
        var credits = cacheHit ? 0 : (int)Math.Ceiling(cost);
        _log($"[mac-bridge] BrowserOcrBox: result sent boxId={req.BoxId} ok=true sourceLen={text.Length} " +
             $"transLen={result.TranslatedText.Length} provider={provider} cacheHit={cacheHit} cache={cache} credits={credits} " +
             $"untranslated={rest.Length}");
        return WithUntranslatedRest(req, new BrowserOcrResponse
        {
            BoxId = req.BoxId,
            Ok = true,
            OriginalText = text,
            SourceText = text,
            RawOcrText = text,
            TranslatedText = result.TranslatedText,
            Provider = provider,
            OcrEngine = engine,
            Confidence = confidence,
            CacheHit = cacheHit,
            CreditsUsed = credits,
            SourceKind = sourceKind,
            EffectiveLang = sourceLang,
        }, text, rest, cap, tier);
    }

    /// <summary>
    /// Example: "zh-TW" becomes zh, "EN-us" becomes en, and "pt-BR" becomes pt, which is unlisted
    /// and so falls back to th. Null or blank input also gives th.
    /// </summary>
    internal static string RelayTargetLang(string? targetLang)
    {
        var lang = (targetLang ?? string.Empty).Trim().ToLowerInvariant();
        if (lang.StartsWith("zh", StringComparison.Ordinal))
            lang = "zh";
        else if (lang.Length > 2 && lang[2] == '-')
            lang = lang.Substring(0, 2);
        return Array.IndexOf(TargetLangs, lang) < 0 ? "th" : lang;
    }

    internal static string TargetNameThai(string targetLang) => targetLang switch
    {
        "en" => "ภาษาอังกฤษ",
        "ja" => "ภาษาญี่ปุ่น",
        "zh" => "ภาษาจีน",
        "ko" => "ภาษาเกาหลี",
        _ => "ภาษาไทย",
    };

    /// <summary>
    /// Counts letters across five scripts and requires a 60% share of the target script; Japanese
    /// also needs at least one kana, and Chinese needs no kana or hangul. English needs 80% Latin
    /// and an English page language. Fewer than 2 letters returns false before Share divides.
    /// Example: "こんにちは世界" has 5 kana and 2 CJK, a share of 1.0, so it counts as Japanese.
    /// </summary>
    internal static bool IsAlreadyInTarget(string text, string targetLang, string? pageLang)
    {
        var ratios = OcrScriptLanguageGuard.ComputeRatios(text);
        int letters = ratios.LatinChars + ratios.KanaChars + ratios.CjkChars + ratios.HangulChars + ratios.ThaiChars;
        double Share(int n) => (double)n / letters;
        if (letters < 2)
            return false;

        var page = (pageLang ?? string.Empty).Trim().ToLowerInvariant();
        return targetLang switch
        {
            "th" => Share(ratios.ThaiChars) >= 0.6,
            "ko" => Share(ratios.HangulChars) >= 0.6,
            "ja" => ratios.KanaChars > 0 && Share(ratios.KanaChars + ratios.CjkChars) >= 0.6,
            "zh" => ratios.KanaChars == 0 && ratios.HangulChars == 0 && Share(ratios.CjkChars) >= 0.6,
            "en" => Share(ratios.LatinChars) >= 0.8 &&
                    (page == "en" || page.StartsWith("en-", StringComparison.Ordinal)),
            _ => false,
        };
    }

    /// <summary>
    /// Reports success with the source text as the translation and 0 credits. The notice is
    /// appended to the text only for extensions that do not render notices themselves.
    /// </summary>
    private BrowserOcrResponse AlreadyInTarget(
        BrowserOcrRequest req, string text, string targetLang, double confidence,
        string provider, string engine, string? sourceKind, string? sourceLang)
    {
        var notice = $"ข้อความนี้เป็น{TargetNameThai(targetLang)}อยู่แล้ว (ภาษาปลายทาง: {TargetNameThai(targetLang)}) — " +
                     "เปลี่ยน “ภาษาปลายทาง” ใน Extension ถ้าต้องการแปลเป็นภาษาอื่น";
        _log($"[mac-bridge] BrowserOcrBox: already_in_target boxId={req.BoxId} target={targetLang} sourceLen={text.Length} credits=0");
        return new BrowserOcrResponse
        {
            BoxId = req.BoxId,
            Ok = true,
            OriginalText = text,
            SourceText = text,
            RawOcrText = text,
            TranslatedText = req.SupportsPartialNotice ? text : text + "\n\nℹ\uFE0F " + notice,
            Notice = notice,
            Provider = provider,
            OcrEngine = engine,
            Confidence = confidence,
            CacheHit = false,
            CreditsUsed = 0,
            SourceKind = sourceKind,
            EffectiveLang = sourceLang,
        };
    }

    /// <summary>Translation tier for a relay request, and whether the extension picked it.</summary>
    internal readonly record struct RelayTierChoice(TranslationMode Mode, bool FromExtension);

    /// <summary>The picker wire id -> the Mac translation tier; the app setting when the request names none.</summary>
    internal RelayTierChoice RelayTier(BrowserOcrRequest req)
    {
        // A picker id sent by the extension wins over the app's translation mode setting.
        if (!string.IsNullOrWhiteSpace(req.TranslationMode))
            return new RelayTierChoice(TranslationModeMap.FromId(req.TranslationMode), FromExtension: true);
        return new RelayTierChoice(_host.Settings.TranslationMode, FromExtension: false);
    }

    /// <summary>How long one batch call waits on the cloud for the given tier.</summary>
    internal static TimeSpan RelayTranslateTimeout(TranslationMode tier) =>
        tier != TranslationMode.GeneralFree
            ? CloudTranslator.DebugCaptureChunkTimeout
            : FreeTierTranslateTimeout;

    internal static string RelayBackendMode(TranslationMode tier) =>
        CloudTranslator.BrowserRelayBackendMode(MacAppHost.BackendModeFor(tier));

    /// <summary>
    /// Cuts a too-long translation at a natural language boundary under the
    /// cap. Returns (head to translate, rest left as-is). Prefers a newline or
    /// a CJK sentence end / ellipsis, then a sentence end followed by
    /// whitespace, then a closing quote after a sentence end, then a space,
    /// then a hard cut — and never splits a surrogate pair. The head keeps at
    /// least half the cap.
    /// </summary>
    internal static (string head, string rest) SplitAtCharCap(string text, int cap)
    {
        // Example: cap 10 on "Hello. World again". Scanning down from i = 10, the first match is i
        // = 6, where '.' is followed by a space, so the head is "Hello." and the rest "World
        // again".
        if (cap <= 0 || text.Length <= cap) return (text, string.Empty);

        int half = cap / 2;
        int cut = -1;

        // The first pass scans cut positions from cap down to half + 1, testing the character just
        // before each position. Reading text[i] for the '.' case is in range because text.Length >
        // cap >= i.
        for (int i = cap; i > half && cut < 0; i--)
        {
            char c = text[i - 1];

            if (c == '\n' || c is '…' or '。' or '！' or '；' or '？')
            {
                cut = i;
            }
            else if (c is '!' or '.' or ';' or '?' && char.IsWhiteSpace(text[i]))
            {
                cut = i;
            }
            else if ((c is '"' or '\'' or ')' or '’' or '”' or '」' or '』' or '）') && i >= 2 &&
                     text[i - 2] is '!' or '.' or '?' or '。' or '！' or '？')
            {
                cut = i;
            }
        }

        // The second pass runs only when no punctuation boundary was found in the upper half of
        // the cap.
        for (int i = cap; cut < 0 && i > half; i--)
        {
            if (char.IsWhiteSpace(text[i - 1])) cut = i;
        }

        // The hard cut backs off one character if it would leave a high surrogate at the end of
        // the head.
        if (cut < 0) cut = char.IsHighSurrogate(text[cap - 1]) ? cap - 1 : cap;

        return (text[..cut].TrimEnd(), text[cut..].TrimStart());
    }

    /// <summary>
    /// Appends the "N of M translated" notice (nothing when everything
    /// fit). The counts ride the response fields; extensions that render the
    /// notice themselves (<c>SupportsPartialNotice</c>) keep a clean
    /// <c>TranslatedText</c>, older ones get the notice as a text tail.
    /// </summary>
    private static BrowserOcrResponse WithUntranslatedRest(
        BrowserOcrRequest req, BrowserOcrResponse resp, string text, string rest, int cap, RelayTierChoice tier)
    {
        // Text that fit within the cap is returned unchanged, with no partial fields set.
        if (rest.Length == 0) return resp;

        var notice = BuildPartialNotice(
            text.Length - rest.Length, text.Length, rest.Length,
            cap, tier);
        // BuildPartialNotice emits exactly one newline, so lines[0] is the counts line and
        // lines[^1] the next-step line.
        var lines = notice.Split('\n', 2);
        string translatedText = req.SupportsPartialNotice
            ? resp.TranslatedText
            : $"{resp.TranslatedText}\n\n⚠\uFE0F {lines[0]}\nยังไม่ได้แปล: “{Preview(rest, 120)}”\n{lines[^1]}";
        return resp with
        {
            TranslatedText = translatedText,
            PartialTranslation = true,
            TranslatedCharCount = text.Length - rest.Length,
            UntranslatedCharCount = rest.Length,
            UntranslatedText = rest,
            CharLimit = cap,
            PartialNotice = notice,
        };
    }

    /// <summary>Counts are grouped the way the rest of the GUI reads numbers (1,500).</summary>
    internal static string BuildPartialNotice(
        int translatedChars, int totalChars, int untranslatedChars,
        int cap, RelayTierChoice tier)
    {
        // Example: 1500 of 2300 characters with cap 1500 reads as 1,500 of 2,300 with 800 left.
        // The Free tier adds a suggestion to switch to Smart, quoting Smart's own cap.
        var inv = CultureInfo.InvariantCulture;
        var isFree = tier.Mode == TranslationMode.GeneralFree;
        var smartCap = TranslationModeMap.For(TranslationMode.Smart).CharCap;
        var limit = isFree
            ? "โหมดฟรีแปลได้ครั้งละไม่เกิน " + cap.ToString("N0", inv) + " ตัวอักษร"
            : "แปลได้ครั้งละไม่เกิน " + cap.ToString("N0", inv) + " ตัวอักษร";
        var next = isFree
            ? $"ลากเลือกเฉพาะส่วนที่เหลือเพื่อแปลต่อ หรือ{SwitchToSmart(tier)} เพื่อแปลได้ครั้งละ {smartCap.ToString("N0", inv)} ตัวอักษร"
            : "ลากเลือกเฉพาะส่วนที่เหลือเพื่อแปลต่อ หรือใช้ “แปลหน้าเว็บ” เพื่อแปลทั้งหน้า";
        return $"แปลแล้ว {translatedChars.ToString("N0", inv)} จาก {totalChars.ToString("N0", inv)} ตัวอักษร — " +
               $"ยังไม่ได้แปลอีก {untranslatedChars.ToString("N0", inv)} ตัวอักษร ({limit})\n{next}";
    }

    /// <summary>
    /// Maps a translate error code to an extension error code and a Thai message. Checks run in
    /// order, and the first ones match substrings. For example, FAIR_USE_LIMIT from MapBatchRow
    /// gets the credit message, while CLOUD_UNAVAILABLE gets the sign-in message. Credit, length,
    /// sign-in and account errors use translate_failed; rate, timeout, provider and unknown errors
    /// use translation_empty.
    /// </summary>
    internal static (string, string) DescribeTranslateFailure(string? code, int sentChars, int cap, RelayTierChoice tier)
    {
        var upper = (code ?? string.Empty).ToUpperInvariant();
        var inv = CultureInfo.InvariantCulture;
        if (upper.Contains("CREDIT") || upper.Contains("QUOTA") || upper.Contains("FAIR_USE") || upper == "PAYMENT_REQUIRED")
            return ("translate_failed", "เครดิตไม่พอสำหรับแปล กรุณาเติมเครดิต");
        if (upper is "TRANSLATE_TEXT_TOO_LONG" or "TRANSLATE_BATCH_REQUIRED")
        {
            return ("translate_failed",
                $"ข้อความยาว {sentChars.ToString("N0", inv)} ตัวอักษร เกินที่แปลได้ต่อครั้ง ({cap.ToString("N0", inv)} ตัวอักษร) — ลากเลือกพื้นที่ให้เล็กลง" +
                (tier.Mode == TranslationMode.GeneralFree ? " หรือ" + SwitchToSmart(tier) : string.Empty));
        }
        if (upper is "CLOUD_UNAVAILABLE" or "UNAUTHORIZED" or "AUTH_INVALID" or "NOT_AUTHENTICATED")
            return ("translate_failed", "ยังไม่ได้เข้าสู่ระบบ หรือเซสชันหมดอายุ — เข้าสู่ระบบในแอปทุกจอไทย แล้วลองอีกครั้ง");
        if (upper is "DEVICE_LIMIT_EXCEEDED" or "LICENSE_EXPIRED" or "FORBIDDEN")
            return ("translate_failed", "บัญชีนี้ยังใช้แปลบนเครื่องนี้ไม่ได้ (เครื่องครบจำนวนหรือสิทธิ์หมดอายุ) — ตรวจสอบบัญชีในแอปทุกจอไทย");
        if (upper is "RATE_LIMITED" or "TOO_MANY_REQUESTS")
            return ("translation_empty", "ส่งคำขอแปลถี่เกินไป — รอสักครู่แล้วลองอีกครั้ง");
        if (upper is "TIMEOUT" or "GATEWAY_TIMEOUT")
            return ("translation_empty", "เซิร์ฟเวอร์แปลตอบช้าเกินไป — ลากเลือกพื้นที่ให้เล็กลง หรือรอสักครู่แล้วลองอีกครั้ง");
        if (upper is "PROVIDER_RESTARTING" or "PROVIDER_UNAVAILABLE" or "SERVICE_UNAVAILABLE" or "BAD_GATEWAY")
            return ("translation_empty", "ระบบแปลไม่พร้อมชั่วคราว — รอสักครู่แล้วลองอีกครั้ง");
        return ("translation_empty", "แปลไม่สำเร็จ ลองอีกครั้ง");
    }

    /// <summary>
    /// The wording points to wherever the tier was chosen: the app setting or the extension picker.
    /// </summary>
    private static string SwitchToSmart(RelayTierChoice tier) =>
        !tier.FromExtension
            ? "เปลี่ยนโหมดในแอปทุกจอไทยเป็น “ฉลาด”"
            : "เปลี่ยน “โหมดการแปล” ใน Extension เป็น “ฉลาด”";

    /// <summary>
    /// Whitespace runs collapse to single spaces before the length check, so line breaks cannot
    /// push a preview past its limit.
    /// </summary>
    private static string Preview(string s, int max)
    {
        var flat = Regex.Replace(s, "\\s+", " ").Trim();
        return flat.Length <= max ? flat : flat.Substring(0, max) + "…";
    }

    /// <summary>
    /// Sends a one-item batch with a fixed id, passing the text in both text fields. A blank style
    /// id is sent as "general".
    /// </summary>
    private async Task<(AiTranslationResult, BoxCache)> TranslateWithCacheAsync(
        StyleProfile style, string text, string? sourceLang, TimeSpan chunkTimeout, CancellationToken ct)
    {
        var translator = _host.Translator;
        var rows = await translator.TranslateBatchAsync(
            [new CloudTranslationItem("browser-ocr-0", text, text, sourceLang, null, null, null, null, null, null, null)],
            string.IsNullOrWhiteSpace(style.Id) ? "general" : style.Id,
            chunkTimeout,
            ct).ConfigureAwait(false);
        // An empty batch is passed on as a null row, which MapBatchRow reports as
        // EMPTY_BATCH_RESPONSE.
        var mapped = MapBatchRow(rows.Count > 0 ? rows[0] : null, translator.IsConfigured);
        _log($"[mac-bridge] BrowserOcrBox: translate provider={(rows.Count > 0 ? rows[0].Provider : "(none)")} " +
             $"cache={(rows.Count > 0 ? rows[0].Cache : "(none)")} ok={mapped.Item1.Success} source={mapped.Item2}");
        return mapped;
    }

    /// <summary>
    /// Turns one batch row into a success flag, an error code and a cache class. An "error:X"
    /// provider yields X, known provider tags yield fixed codes, and "fallback" depends on whether
    /// the translator is configured. A "-" translation counts as empty. Example: cache tag
    /// "backend_hit" from a non-local provider gives Backend.
    /// </summary>
    internal static (AiTranslationResult, BoxCache) MapBatchRow(CloudTranslationResult? r, bool configured)
    {
        if (r is null)
            return (new AiTranslationResult(string.Empty, false, "EMPTY_BATCH_RESPONSE"), BoxCache.Miss);

        var provider = r.Provider ?? string.Empty;
        if (provider.StartsWith("error:", StringComparison.Ordinal))
            return (new AiTranslationResult(string.Empty, false, provider.Substring(6)), BoxCache.Miss);

        string? error = provider switch
        {
            "rate_limited" => "RATE_LIMITED",
            "fallback" => configured ? "FAIR_USE_LIMIT" : "CLOUD_UNAVAILABLE",
            "skip" => "SKIP",
            "error" => "ERROR",
            "untranslated" or "invalid_identity" => "TRANSLATION_UNCHANGED",
            "timeout" => "TIMEOUT",
            "missing" => "EMPTY_BATCH_RESPONSE",
            "empty" => "EMPTY",
            _ => null,
        };
        if (error != null || string.IsNullOrWhiteSpace(r.TranslatedText) || r.TranslatedText == "-")
            return (new AiTranslationResult(string.Empty, false, error ?? "EMPTY"), BoxCache.Miss);

        var cacheTag = r.Cache ?? string.Empty;
        // Local covers the local dictionary, any "local:" provider, and a "local" cache tag.
        // Otherwise a tag containing "hit" means Backend, and anything else is Miss.
        var cache = provider == "local_dictionary" || provider.StartsWith("local:", StringComparison.Ordinal) ||
                    cacheTag.Equals("local", StringComparison.OrdinalIgnoreCase)
            ? BoxCache.Local
            : cacheTag.Contains("hit", StringComparison.OrdinalIgnoreCase) ? BoxCache.Backend : BoxCache.Miss;
        return (new AiTranslationResult(r.TranslatedText, true, null), cache);
    }

    /// <summary>
    /// Error and Message carry the same Thai text, and all text fields start empty. Callers add
    /// text, confidence or quota fields with a with-expression.
    /// </summary>
    private static BrowserOcrResponse OcrFail(
        BrowserOcrRequest req, string code, string thai, string provider, string engine, string? sourceKind = null) =>
        new()
        {
            BoxId = req.BoxId,
            Ok = false,
            Error = thai,
            ErrorCode = code,
            Message = thai,
            OriginalText = string.Empty,
            SourceText = string.Empty,
            TranslatedText = string.Empty,
            Provider = provider,
            OcrEngine = engine,
            SourceKind = sourceKind,
        };

    /// <summary>
    /// Precedence: the request's effective language, then the stored tab state, then the router
    /// over page metadata and optional OCR text. "auto" at either of the first two steps falls
    /// through, and a router result of "unknown" becomes null.
    /// </summary>
    private string? LangForRequest(BrowserOcrRequest req, string? text)
    {
        if (!string.IsNullOrWhiteSpace(req.EffectiveLang) && req.EffectiveLang != "auto")
            return req.EffectiveLang;

        var sourceKey = OcrSourceKeyBuilder.ForBrowserTab(null, req.TabId, req.PageUrl);
        var state = _languages.GetForSource(sourceKey);
        var stored = state?.EffectiveLang;
        if (!string.IsNullOrEmpty(stored) && stored != "auto")
            return stored;

        var route = MacPageLanguageRouter.Route(null, req.HtmlLang, req.BrowserLocale, req.PageTitle, req.PageUrl, req.SurroundingDomText, text);
        return route.LanguageHint == "unknown" ? null : route.LanguageHint;
    }

    /// <summary>
    /// Every listed language except English also gets en-US as a second language, and simplified
    /// and traditional Chinese map to different scripts. An unlisted or null language gives an
    /// empty list.
    /// </summary>
    public static IReadOnlyList<string> VisionLanguagesFor(string? lang) =>
        (lang ?? string.Empty).ToLowerInvariant() switch
        {
            "en" => ["en-US"],
            "ja" => ["ja-JP", "en-US"],
            "ko" => ["ko-KR", "en-US"],
            "zh" or "zh-cn" or "zh-hans" => ["zh-Hans", "en-US"],
            "zh-tw" or "zh-hant" => ["zh-Hant", "en-US"],
            "th" => ["th-TH", "en-US"],
            "fr" => ["fr-FR", "en-US"],
            "de" => ["de-DE", "en-US"],
            "es" => ["es-ES", "en-US"],
            "it" => ["it-IT", "en-US"],
            "pt" => ["pt-BR", "en-US"],
            "vi" => ["vi-VT", "en-US"],
            _ => [],
        };

    /// <summary>
    /// Where a translation came from. Miss means a fresh cloud call; Backend means a backend cache
    /// hit with 0 credits reported; Local means a local source, which skips even the credit event.
    /// </summary>
    internal enum BoxCache
    {
        Miss,
        Backend,
        Local,
    }
}
