/*
 * Runs support checks on the browser relay path, with the cloud either stubbed or real.
 * RelayCapAsync and RelayTargetLangAsync share one MacBrowserRelayHandlers instance. They swap its
 * TranslateForTest hook to record what would reach the cloud, then check free-tier capping,
 * target-language normalization, batch target scoping, same-language echoes and style choice.
 * RelayLiveAsync sends similar requests to the real cloud with time limits and uses ScriptShare to
 * judge which script the output is in. FakeExtension plays a browser extension against the local
 * bridge over HTTP: it pairs, then polls for commands. The remaining static helpers build fake job
 * records, OCR results, step lists and files.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Threading;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.App.Services.RenPyHook;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.Mac.Support;

public sealed partial class IntegrationsSupportEntry : ISupportEntry
{
    /// <summary>
    /// Builds relay handlers with a stub translator and runs the two cap checks. The finally block
    /// always clears the stub, and then the same relay is handed on to the target-language checks.
    /// </summary>
    private async System.Threading.Tasks.Task RelayCapAsync()
    {
        // Stub cloud: each call is recorded and answered with a line naming how much it was sent.
        var relay = new MacBrowserRelayHandlers(_host, _host.Logger.Info);
        // Records every text the stub receives, so the checks can compare what the cloud saw with
        // what the response reports.
        var sent = new List<string>();
        relay.TranslateForTest = (_, text, _, _) =>
        {
            sent.Add(text);
            return Task.FromResult((new ThaiGameTranslator.Translate.Services.AiTranslationResult("คำแปล " + text.Length, true, null), MacBrowserRelayHandlers.BoxCache.Miss));
        };
        try
        {
            // The free tier sends at most its cap; the rest comes back untranslated with a notice.
            int cap = TranslationModeMap.For(TranslationMode.GeneralFree).CharCap;
            // Twelve sentences from LongRelayText; the check below expects this to exceed the free
            // cap and come back partial.
            string text = LongRelayText("cap");
            var free = await relay.OcrAsync(RelayRequest("cap-free", text, "general_free", true), CancellationToken.None);
            // Holds the last text sent to the stub, or empty when nothing was sent; sent.Count ==
            // 1 in the check rules out that case anyway.
            string head = sent.LastOrDefault() ?? "";
            // Passes only if there was exactly one cloud call and that head fit within the cap.
            // The untranslated count must equal source length minus translated count, and the
            // untranslated text must be a real suffix of the source. A null suffix becomes "-",
            // which the source, ending in a period, cannot end with. The translated text must be
            // the stub's reply for exactly the head's length.
            Check(free.Ok && sent.Count == 1 && head.Length <= cap && free.PartialTranslation
                  && free.CharLimit == cap && free.UntranslatedCharCount == text.Length - free.TranslatedCharCount
                  && text.EndsWith(free.UntranslatedText ?? "-", StringComparison.Ordinal)
                  && free.TranslatedText == "คำแปล " + head.Length && !string.IsNullOrEmpty(free.PartialNotice),
                "p8.relay-cap-free", $"sourceLen={text.Length} cap={cap} sent={head.Length} translated={free.TranslatedCharCount} untranslated={free.UntranslatedCharCount} notice=\"{Short(free.PartialNotice ?? "")}\"");

            // An extension that can't show the notice gets it as a tail of the translated text.
            var old = await relay.OcrAsync(RelayRequest("cap-old", text + " Again.", "general_free", false), CancellationToken.None);
            // This request passes false for SupportsPartialNotice and appends " Again." to give a
            // different source from the first request. The result must start with the stub's
            // prefix and carry the warning emoji with its variation selector inside the translated
            // text.
            Check(old.Ok && old.PartialTranslation && old.TranslatedText.StartsWith("คำแปล ", StringComparison.Ordinal)
                  && old.TranslatedText.Contains("⚠\uFE0F", StringComparison.Ordinal),
                "p8.relay-cap-old-extension", $"text=\"{Short(old.TranslatedText)}\"");
        }
        finally { relay.TranslateForTest = null; }
        // Runs after the finally, so the target checks start with TranslateForTest cleared and
        // install their own stubs.
        await RelayTargetLangAsync(relay);
    }
    /// <summary>
    /// Takes the relay from RelayCapAsync. It temporarily overrides the user's StyleId and the
    /// relay stub, and restores both in its finally block.
    /// </summary>
    private async System.Threading.Tasks.Task RelayTargetLangAsync(ThaiGameTranslator.Mac.Services.Integrations.MacBrowserRelayHandlers relay)
    {
        // Kept so StyleId can be swapped for the style check and put back afterwards.
        var settings = _host.Settings;
        // Target normalization: a primary language code, Thai by default and for unsupported codes;
        // a batch picks up the target of the active scope.
        Check(RelayTarget(null) == "th" && RelayTarget("") == "th" && RelayTarget("EN") == "en" && RelayTarget("zh-CN") == "zh"
              && RelayTarget("zh-TW") == "zh" && RelayTarget("ja-JP") == "ja" && RelayTarget("ko") == "ko" && RelayTarget("th-TH") == "th"
              && RelayTarget("fr") == "th",
            "p8.target-normalize", $"null→{RelayTarget(null)} EN→{RelayTarget("EN")} zh-CN→{RelayTarget("zh-CN")} ja-JP→{RelayTarget("ja-JP")} fr→{RelayTarget("fr")}");
        // Reflection on private members of CloudTranslator. If either method is renamed or its
        // parameters change, GetMethod returns null and the first call to P or Wire throws.
        var batchTarget = typeof(ThaiGameTranslator.App.Services.CloudTranslator).GetMethod("BatchTargetLang",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        var build = typeof(ThaiGameTranslator.App.Services.CloudTranslator).GetMethod("BuildBatchRequest",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        // Reads the current batch target language through the static method, which takes no
        // arguments.
        string P() => (string)batchTarget.Invoke(null, null)!;
        // Builds a one-item Chinese batch and returns the TargetLang of the request object the
        // translator would send, so the check covers what goes out, not only the internal value.
        string Wire() => ((ThaiGameTranslator.Api.Models.TranslateBatchRequest)build.Invoke(_host.Translator, new object[]
        {
            new List<ThaiGameTranslator.App.Services.CloudTranslationItem>
            {
                new("p8-t", "你好", "你好", "zh", null, null)
            },
            "general", "zh", false
        })!).TargetLang;
        // Sampled outside any billing scope, where the check expects Thai.
        string before = P();
        string scoped, wire, after;
        // The scope is disposed at the end of the using, so both readings inside it see the "en"
        // target and later readings should not.
        using (ThaiGameTranslator.App.Services.CloudTranslator
                   .BeginBrowserRelayBilling("general", "en"))
        {
            // A null wire target becomes "(null)", so it shows in the detail text and fails the
            // comparison.
            scoped = P(); wire = Wire() ?? "(null)";
        }
        // A scope opened with no arguments is expected to report Thai.
        using (ThaiGameTranslator.App.Services.CloudTranslator.BeginBrowserRelayBilling())
        {
            after = P();   // Scope without a target → Thai
        }
        // P() and Wire() run again after both scopes have closed, to confirm neither scope's
        // target stays in effect.
        Check(before == "th" && scoped == "en" && wire == "en" && after == "th" && P() == "th" && Wire() == "th",
            "p8.target-batch-scope", $"before={before} scope(en)={scoped} wire={wire} scope()={after} after={P()}");

        // Same-language decision (no credit): Thai text on a th page, Japanese kana, Chinese without kana
        Func<string, string, string?, bool> inLang = ThaiGameTranslator.Mac.Services.Integrations.MacBrowserRelayHandlers.IsAlreadyInTarget;
        // The second argument is the target and the third the page language. Latin text counts as
        // English only on an en page, Han text counts as Japanese only if kana is present, and
        // Thai text on a th target is accepted even with a null page language.
        Check(inLang("สวัสดีครับ วันนี้อากาศดี", "th", null)
              && inLang("Hello there, how are you?", "en", "en")
              && !inLang("Hello there, how are you?", "en", "zh")
              && inLang("こんにちは、元気ですか", "ja", "ja")
              && inLang("你好，今天天气很好", "zh", "zh")
              && !inLang("你好，今天天气很好", "ja", "zh")     // Han without kana = not Japanese
              && inLang("안녕하세요 반갑습니다", "ko", "ko")
              && !inLang("你好，今天天气很好", "en", "zh")    // Han on an en→zh page = translated already
              && !inLang("สวัสดีครับ", "en", "th"),           // A translation is never "in the target"
            "p8.target-already-in", "th/en(page en)/ja(kana)/zh(Han, no kana)/ko(Hangul) · Latin on a zh page is not 'English'");

        // Pipeline (stub cloud): an explicit target uses the general style, no target keeps the user's style
        string savedStyle = settings.StyleId;
        // "wuxia" differs from "general", so the recorded calls show which style each request
        // actually used.
        settings.StyleId = "wuxia";
        try
        {
            var calls = new List<string>();
            // Records "style:sourceLang" for each cloud call, so the checks can see the style, the
            // source language and whether a call happened at all.
            relay.TranslateForTest = (style, text, sl, c) =>
            {
                calls.Add($"{style.Id}:{sl}");
                return Task.FromResult((new ThaiGameTranslator.Translate.Services.AiTranslationResult("translated", true, null), ThaiGameTranslator.Mac.Services.Integrations.MacBrowserRelayHandlers.BoxCache.Miss));
            };
            // Embeds _marker so the text carries the run's tag, like every box id.
            string enText = "The lighthouse keeper " + _marker + " walked along the harbor at dawn.";
            // English text + target en → echo back with notice, 0 credits, no request made
            var same = await relay.OcrAsync(TargetLangRequest("en-same", enText, "en", "en", true), CancellationToken.None);
            // Same text plus " Again.", sent as a client without notice support, to check the echo
            // path for such clients.
            var oldClient = await relay.OcrAsync(TargetLangRequest("en-same-old", enText + " Again.", "en", "en", false), CancellationToken.None);
            // Both echo requests must finish with calls still empty. This shows the same-language
            // decision is made before the stub is reached and also gives the next check a clean
            // call list.
            Check(same.Ok && same.TranslatedText == enText && same.CreditsUsed == 0 && same.TargetLang == "en"
                  && (same.Notice ?? "").Contains("ภาษาอังกฤษอยู่แล้ว", StringComparison.Ordinal)
                  // 1.1.9: the text on the page is not replaced — the notice goes under it
                  && oldClient.Ok && oldClient.TranslatedText.StartsWith(enText, StringComparison.Ordinal)
                  && oldClient.TranslatedText.Contains("ℹ\uFE0F", StringComparison.Ordinal)
                  && calls.Count == 0,
                "p8.target-same-language", $"new ext: \"{same.TranslatedText}\" credits={same.CreditsUsed} target={same.TargetLang} notice=\"{same.Notice}\" · " +
                $"1.1.9: notice under the text={oldClient.TranslatedText.Contains("ℹ\uFE0F", StringComparison.Ordinal)} · requests={calls.Count}");

            // Japanese target goes out with the general style; no target → Thai with the user's style
            var ja = await relay.OcrAsync(TargetLangRequest("zh-ja", "封琛蹲在废墟前屏住呼吸" + _marker + "。", "zh", "ja"), CancellationToken.None);
            var th = await relay.OcrAsync(TargetLangRequest("zh-th", "封琛蹲在废墟前屏住呼吸" + _marker + "。", "zh", null), CancellationToken.None);
            // The ja and th requests carry identical Chinese text. Exactly two calls must follow,
            // in order: the explicit ja target with the general style, then the null target with
            // the user's wuxia style.
            Check(ja.Ok && ja.TargetLang == "ja" && th.Ok && th.TargetLang == "th"
                  && calls.SequenceEqual(new[] { "general:zh", "wuxia:zh" }),
                "p8.target-style", $"calls=[{string.Join(" ", calls)}] ja.target={ja.TargetLang} th.target={th.TargetLang}");

            // A "translation" identical to the source (AI did not translate) = TRANSLATION_UNCHANGED,
            // no credit consumed → the text stays as it is, NOT "failed"
            relay.TranslateForTest = (_, _, _, _) => Task.FromResult((new ThaiGameTranslator.Translate.Services.AiTranslationResult(string.Empty, false, "TRANSLATION_UNCHANGED"), ThaiGameTranslator.Mac.Services.Integrations.MacBrowserRelayHandlers.BoxCache.Miss));
            // Latin text on a zh page to en → a normal reply with a notice
            var latin = await relay.OcrAsync(TargetLangRequest("latin-zh",
                "Copyright " + _marker + " Example Books Ltd.", "zh", "en"), CancellationToken.None);
            // The stub now reports failure with the TRANSLATION_UNCHANGED code, yet the check
            // requires Ok, zero credits, target en and a notice. The relay must turn that code
            // into a normal reply rather than an error.
            Check(latin.Ok && latin.CreditsUsed == 0 && latin.TargetLang == "en"
                  && !string.IsNullOrEmpty(latin.Notice),
                "p8.target-unchanged-latin", $"ok={latin.Ok} code={latin.ErrorCode} notice=\"{latin.Notice}\"");
        }
        finally { settings.StyleId = savedStyle; relay.TranslateForTest = null; }
    }
    /// <summary>
    /// Joins twelve numbered sentences, each carrying the tag and _marker, and trims the trailing
    /// space so the text ends with "harbor.".
    /// </summary>
    private string LongRelayText(string tag) =>
        string.Concat(Enumerable.Range(1, 12).Select(i =>
            $"Sentence {i} of the {tag} check {_marker} describes the old lighthouse keeper by the harbor. ")).Trim();
    /// <summary>
    /// Uses a fresh relay with no stub, so every request reaches the real cloud and results depend
    /// on the network and the service.
    /// </summary>
    private async System.Threading.Tasks.Task RelayLiveAsync()
    {
        // Real cloud through the relay handlers
        var relay = new ThaiGameTranslator.Mac.Services.Integrations.MacBrowserRelayHandlers(_host,
            _host.Logger.Info);
        // Times each call with DateTime.UtcNow around OcrAsync and returns the response with the
        // elapsed seconds. Every request declares notice support and uses tab 93.
        async Task<(ThaiGameTranslator.Core.Models.BrowserOcrResponse Resp, double Sec)> Ask(string tag,
            string text, string pageLang, string? target, string mode)
        {
            var t0 = DateTime.UtcNow;
            var resp = await relay.OcrAsync(new BrowserOcrRequest
            {
                BoxId = "p9-" + tag + "-" + _marker,
                SourceKind = "browser_region_dom",
                DomSourceText = text,
                PageUrl = "https://example.com/p9",
                TabId = 93,
                EffectiveLang = pageLang,
                TranslationMode = mode,
                SupportsPartialNotice = true,
                TargetLang = target
            }, CancellationToken.None);
            return (resp, (DateTime.UtcNow - t0).TotalSeconds);
        }

        // (1) Free tier: a short Chinese line → Thai, within 30s
        string zhShort = "今天下雨了，她打开了那扇旧门，等雨停下来。" + _marker;
        // ScriptShare for "th" ignores Latin characters, so the Latin marker and any Latin words
        // in the output do not pull the Thai share below 0.9.
        var (shortResp, shortSec) = await Ask("th-short", zhShort, "zh", "th", "general_free");
        Check(shortResp.Ok && shortResp.TargetLang == "th" && shortResp.CreditsUsed == 0
              && ScriptShare(shortResp.TranslatedText ?? "", "th") >= 0.9
              && shortSec <= 30,
            "p9.free-short-thai", $"{shortSec:F1}s credits={shortResp.CreditsUsed} \"{Short(shortResp.TranslatedText ?? "")}\"");

        // (2) Free tier, longer chunk (several sentences) → Thai, within 25s
        string zhLong = "中华人民共和国是一个位於东亚的国家，国土面积约960万平方千米，位居世界各國第三位。"
                      + "中国以漢族傳統領域為核心，" + "涵蓋鄰太平洋的亞洲大陸東側大部區域，並與14個國家以陸地邊界接壤。"
                      + "全国行政区域划分为23個省、5個自治區、4個直轄市、" + "以及2個特别行政区，共計34個省級行政區。"
                      + "首都为北京市，城區常住人口最多城市为上海市。政治上依憲法採用人民代表大會制度，"
                      + "以社会主义为基础实行人民民主专政。" + _marker + "\n"
                      + "中國在1945年抗日戰爭勝利後，中國共產黨與當時一黨執政的中國國民黨存有的政治及軍事摩擦逐漸擴大，"
                      + "最終演變成雙方的第二次內戰；共产党及其下属的中国人民解放军在毛泽东领导下，對蔣中正領導的國民黨政府及其軍隊逐步取得軍事優勢。";
        // The detail reports partial and untranslated counts, but the check itself requires only
        // Ok, Thai output, no credits and the time bound.
        var (longResp, longSec) = await Ask("th-long", zhLong, "zh", "th", "general_free");
        Check(longResp.Ok && longResp.TargetLang == "th" && longResp.CreditsUsed == 0
              && ScriptShare(longResp.TranslatedText ?? "", "th") >= 0.9
              && longSec <= 25,
            "p9.free-long-thai-fast", $"{longSec:F1}s sourceLen={zhLong.Length} transLen={longResp.TranslatedText?.Length} " +
            $"partial={longResp.PartialTranslation} untranslated={longResp.UntranslatedCharCount}");

        // (3) Every other target works on free AND is fast
        string en = "The old lighthouse keeper " + _marker + " walked along the harbor every morning before sunrise.";
        // allOk is ANDed with each target's result, so one bad target fails the whole check while
        // every line is still recorded.
        var results = new List<string>();
        bool allOk = true;
        // Covers zh→en, en→ja, en→zh and en→ko. Each English source gets a different suffix so the
        // sources differ; the script threshold here is 0.8, not Thai's 0.9.
        foreach (var (target, text, lang) in new[] {
                     ("en", zhShort + " 他笑了。", "zh"), ("ja", en, "en"), ("zh", en + " Again.", "en"), ("ko", en + " Once more.", "en") })
        {
            var (r, sec) = await Ask("to-" + target, text, lang, target, "general_free");
            double share = ScriptShare(r.TranslatedText ?? "", target);
            bool ok = r.Ok && r.TargetLang == target && r.CreditsUsed == 0 && share >= 0.8 && sec <= 25;
            allOk &= ok;
            results.Add($"{target}: {(ok ? "ok" : "BAD")} {sec:F1}s share={share:F2} \"{Short(r.TranslatedText ?? "")}\"");
        }
        Check(allOk, "p9.targets", string.Join(" | ", results));

        // (4) The source is already in the destination language → echoed back with a notice, no credit
        var (same, sameSec) = await Ask("en-same", en + " Twice.", "en", "en", "general_free");
        // The echoed text must match the source exactly, and the two-second bound expects the
        // reply without a full translation round trip.
        Check(same.Ok && same.CreditsUsed == 0 && same.TranslatedText == en + " Twice."
              && !string.IsNullOrEmpty(same.Notice) && sameSec < 2,
            "p9.already-in-target", $"{sameSec:F2}s notice=\"{same.Notice}\"");

        // (5) Memory per target: the same text to en again is a cache hit, to th it is translated into Thai
        string enText = zhShort + " 他笑了。";
        // enText is exactly the source of the zh→en case in the loop above, which is why this
        // repeat is expected to be a cache hit. The same text to th must still come back in Thai.
        var (againEn, againSec) = await Ask("to-en-again", enText, "zh", "en", "general_free");
        var tViaTh = (await Ask("to-th-same-text", enText, "zh", "th", "general_free")).Resp;
        Check(againEn.Ok && againEn.CacheHit == true && againEn.CreditsUsed == 0
              && ScriptShare(againEn.TranslatedText ?? "", "en") >= 0.8
              && tViaTh.Ok
              && ScriptShare(tViaTh.TranslatedText ?? "", "th") >= 0.9,
            "p9.memory-per-target", $"en again {againSec:F2}s cacheHit={againEn.CacheHit} · th for the same text: \"{Short(tViaTh.TranslatedText ?? "")}\"");

        // (6) Smart mode to Thai costs one credit
        var (smart, smartSec) = await Ask("smart-th", "雨停了，远处传来了钟声。" + _marker, "zh", "th", "smart");
        // Smart mode is the only case here that must report exactly one credit used.
        Check(smart.Ok && smart.CreditsUsed == 1
              && ScriptShare(smart.TranslatedText ?? "", "th") >= 0.9 && smartSec <= 25,
            "p9.smart-thai", $"{smartSec:F1}s credits={smart.CreditsUsed} \"{Short(smart.TranslatedText ?? "")}\"");
    }
    /// <summary>
    /// Appended to every box id and to many source texts in these checks.
    /// </summary>
    private string _marker = "run";
    /// <summary>
    /// Call PairAsync first to set Base and Token, then set OnRequest to start polling. Dispose
    /// stops the poll loop and disposes the HTTP client.
    /// </summary>
    private sealed class FakeExtension : IDisposable
    {
        /// <summary>
        /// The 20-second timeout bounds every request, each poll included.
        /// </summary>
        public readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Used in the Origin header, in the authenticated headers and in the pairing body.
        /// </summary>
        public const string ExtensionId = "abcdefghijklmnopabcdefghijklmnop";
        /// <summary>
        /// Left empty until PairAsync sets it, so Req builds relative-looking URLs before pairing.
        /// </summary>
        public string Base = string.Empty;   // "http://127.0.0.1:port"
        public string Token = string.Empty;

        /// <summary>
        /// Every request gets a chrome-extension Origin; with auth it also gets the session token,
        /// the extension id and a fixed version header. TryAddWithoutValidation skips header format
        /// checks, and a JSON body is sent as UTF-8 application/json.
        /// </summary>
        public HttpRequestMessage Req(HttpMethod m, string path, string? json = null, bool auth = true)
        {
            var req = new HttpRequestMessage(m, Base + "/browser-bridge/" + path);
            req.Headers.TryAddWithoutValidation("Origin", "chrome-extension://" + ExtensionId);
            if (auth)
            {
                req.Headers.TryAddWithoutValidation("X-TGT-Session", Token);
                req.Headers.TryAddWithoutValidation("X-TGT-Extension-Id", ExtensionId);
                req.Headers.TryAddWithoutValidation("X-TGT-Extension-Version", "1.1.8");
            }
            if (json != null)
            {
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            return req;
        }

        /// <summary>
        /// HttpClient.SendAsync does not throw on error status codes, so callers get the status and
        /// body for non-200 answers too. The response is disposed after the body is read.
        /// </summary>
        public async Task<(HttpStatusCode Status, string Body)> SendAsync(HttpMethod m, string path, string? json = null, bool auth = true)
        {
            using var resp = await Http.SendAsync(Req(m, path, json, auth));
            return (resp.StatusCode, await resp.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Order matters: unauthenticated hello, unauthenticated auto-pair POST, token parse, then
        /// an authenticated status call. Any non-200 step returns false, and Base stays set either
        /// way.
        /// </summary>
        public async Task<bool> PairAsync(int port)
        {
            Base = $"http://127.0.0.1:{port}";
            var (hs, _) = await SendAsync(HttpMethod.Get, "hello", auth: false);
            if (hs != HttpStatusCode.OK) return false;
            string body = JsonSerializer.Serialize(new
            {
                extension_id = ExtensionId, extension_version = "1.1.8", browser = "Brave",
                source = "auto_bridge", extension_name = "CyvoVik Browser Bridge"
            });
            var (st, resp) = await SendAsync(HttpMethod.Post, "auto-pair", body, auth: false);
            if (st != HttpStatusCode.OK) return false;
            // A missing or null token becomes empty, which makes the final check return
            // false even if status answered OK.
            Token = JsonNode.Parse(resp)?["token"]?.GetValue<string>() ?? string.Empty;
            // The first request that presents the new token in its headers.
            var (ss, _) = await SendAsync(HttpMethod.Get, "status");
            return ss == HttpStatusCode.OK && Token.Length > 0;
        }

        /// <summary>
        /// Cancelled only by Dispose; it ends the poll loop.
        /// </summary>
        private readonly CancellationTokenSource _stop = new();
        private Func<FakeExtension, JsonObject, bool>? _onRequest;
        /// <summary>
        /// Set once by the first OnRequest assignment, so at most one poll loop runs.
        /// </summary>
        private Task? _polling;

        /// <summary>
        /// Answers the bridge's commands: once set, the extension polls and hands each command to
        /// it; true means the handler answered it.
        /// </summary>
        public Func<FakeExtension, JsonObject, bool>? OnRequest
        {
            get => _onRequest;
            // The first assignment starts the loop; later ones only swap the handler. Setting null
            // leaves the loop polling, but nothing answers commands.
            set { _onRequest = value; _polling ??= Task.Run(PollAsync); }
        }

        /// <summary>
        /// Posts a poll and, when a JSON object arrives and the handler returns true, polls again
        /// at once; otherwise it waits. Exceptions are swallowed while not stopped, parse errors
        /// and timeouts included. Once stopped, any exception ends the loop.
        /// </summary>
        private async Task PollAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    var (status, body) = await SendAsync(HttpMethod.Post, "poll", "{\"type\":\"poll\"}");
                    if (status == HttpStatusCode.OK && JsonNode.Parse(body) is JsonObject command
                        && _onRequest?.Invoke(this, command) == true)
                        continue;
                }
                catch when (!_stop.IsCancellationRequested) { }
                catch { break; }
                // Reached after failures, non-OK answers, non-object bodies and commands the
                // handler did not take.
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Cancelling before disposing Http means a poll that fails because the client was disposed
        /// hits the break clause instead of retrying. The poll task is not awaited.
        /// </summary>
        public void Dispose()
        {
            _stop.Cancel();
            Http.Dispose();
        }
    }
    /// <summary>
    /// Returns the desktop lifetime's windows, or an empty collection when there is no application
    /// or it is not a classic desktop lifetime.
    /// </summary>
    internal static IEnumerable<Window> AllWindows()
    {
        var lifetime = Avalonia.Application.Current?.ApplicationLifetime
                       as IClassicDesktopStyleApplicationLifetime;
        return lifetime?.Windows ?? [];
    }
    /// <summary>
    /// Builds a summary with a fixed title, mode and caller-chosen id, status, percent, ETA and
    /// engine; the other positional values are constants.
    /// </summary>
    internal static ThaiGameTranslator.Api.Models.GamePatchActiveJobSummary ActiveJobSummary(string id, string status, int pct,
        int eta = 0, string engine = "RPGMakerMZ") => new(
        id, "Harbor Tales", engine, "general", status, pct, 3, 10, 30, 100, eta, "กำลังแปล");
    /// <summary>
    /// Same idea for a full job status: pct is placed at two positions, translated at two, and eta
    /// last.
    /// </summary>
    internal static ThaiGameTranslator.Api.Models.GamePatchJobStatus LiveJobStatus(string id, string status, int pct,
        int eta = 0, string engine = "RPGMakerMZ", int translated = 30) => new(
        id, status, "patch", pct, 122, 122, 0, 0, 100, 0, 100,
        null, translated, null, null, null, "Harbor Tales", engine, null, pct,
        null, null, null, null, null, 10, null, 3, translated, null, null, eta);
    internal static NativeOcrResult OcrResultFor(string path, string[] lines)
    {
        MacBrowserOcrPreprocessor.TryReadSize(File.ReadAllBytes(path), out var w, out var h);
        int lh = h / Math.Max(1, lines.Length);
        var regions = lines.Select((l, i) => new NativeOcrRegion(l, 1.0,
            new NativeRect(w * 0.02, i * lh + lh * 0.1, w * 0.95, lh * 0.8)) { Line = i }).ToList();
        return new NativeOcrResult(regions, 12, "accurate", null,
            ["en-US"], [], w, h);
    }
    /// <summary>
    /// Page language is fixed at "en" and TargetLang is left unset; the box id uses the "p8-"
    /// prefix and tab 88.
    /// </summary>
    private BrowserOcrRequest RelayRequest(string tag, string text, string mode, bool newExtension) => new()
    {
        BoxId = "p8-" + tag + "-" + _marker,
        SourceKind = "browser_region_dom",
        DomSourceText = text,
        PageUrl = "https://example.com/p8",
        TabId = 88,
        EffectiveLang = "en",
        TranslationMode = mode,
        SupportsPartialNotice = newExtension
    };
    /// <summary>
    /// Thin wrapper over the relay's RelayTargetLang, used by the normalization check above.
    /// </summary>
    internal static string RelayTarget(string? v) =>
        ThaiGameTranslator.Mac.Services.Integrations.MacBrowserRelayHandlers.RelayTargetLang(v);
    /// <summary>
    /// Always uses the general_free mode. The "p8-t-" prefix and tab 87 keep these boxes apart from
    /// RelayRequest's.
    /// </summary>
    private BrowserOcrRequest TargetLangRequest(string tag, string text, string pageLang, string? target,
        bool newExtension = true) => new()
    {
        BoxId = "p8-t-" + tag + "-" + _marker,
        SourceKind = "browser_region_dom",
        DomSourceText = text,
        PageUrl = "https://example.com/p8t",
        TabId = 87,
        EffectiveLang = pageLang,
        TranslationMode = "general_free",
        SupportsPartialNotice = newExtension,
        TargetLang = target
    };
    /// <summary>
    /// Returns 0 for empty text, for unknown scripts, for "ja" with no kana and for "zh" with any
    /// kana. Example: 90 Thai, 10 Han and 50 Latin characters give th = 90/100 = 0.9, while en
    /// counts Latin over all, 50/150 ≈ 0.33.
    /// </summary>
    internal static double ScriptShare(string s, string script)
    {
        var r = OcrScriptLanguageGuard.ComputeRatios(s);
        int nonLatinChars = r.ThaiChars + r.KanaChars + r.CjkChars + r.HangulChars;
        int all = nonLatinChars + r.LatinChars;
        return script switch
        {
            "th" => nonLatinChars == 0 ? 0 : (double)r.ThaiChars / nonLatinChars,
            "ko" => nonLatinChars == 0 ? 0 : (double)r.HangulChars / nonLatinChars,
            "ja" => (nonLatinChars == 0 || r.KanaChars == 0) ? 0
                : (double)(r.KanaChars + r.CjkChars) / nonLatinChars,
            "zh" => (nonLatinChars == 0 || r.KanaChars > 0) ? 0 : (double)r.CjkChars / nonLatinChars,
            "en" => all == 0 ? 0 : (double)r.LatinChars / all,
            _ => 0
        };
    }
    /// <summary>
    /// Ordered list of step names kept apart from AccountSteps; neither relay-live name appears
    /// here.
    /// </summary>
    private static readonly string[] DefaultSteps =
    [
        "bridge", "chip", "relays", "games", "game-clear", "renpy",
        "billing-identity", "repair",
        "hook-hotkey", "process-match", "loopback", "crop-dpr", "ocr-langs",
        "asar-shim",
        "game-modes",
        "hook-session", "clipboard-source", "ax-source",
        "patch-tracker",
        "ocr-learning", "hook-consent",
        "dom-probe", "dom-memory",
        "open-offthread"
    ];
    /// <summary>
    /// Holds the step names excluded from DefaultSteps, including the live relay step.
    /// </summary>
    private static readonly HashSet<string> AccountSteps =
    [
        "ocr", "dom", "tts", "renpy-live", "mz", "mz-install", "tyrano", "tab",
        "patch-jobs", "p9", "p9-relay-live"
    ];
    /// <summary>
    /// Creates the parent directories and writes content, empty by default, so an existing file is
    /// overwritten. Null content only ensures the directory and returns the path without creating
    /// the file.
    /// </summary>
    private static string Touch(string root, string rel, string? content = "")
    {
        string p = Path.Combine(root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        if (content != null) File.WriteAllText(p, content);
        return p;
    }
    private sealed partial class RenPyHookCapture
    {
        /// <summary>
        /// AddLine locks on this list itself, so any code reading it while captures arrive should
        /// take the same lock.
        /// </summary>
        public List<(string, string)> lines;

        public ThaiGameTranslator.Mac.Services.Integrations.MacRenPyHookService svc;

        public ThaiGameTranslator.App.Services.RenPyHook.RenPyHookSessionStore.SessionRecord session;

        public System.Net.Http.HttpClient http;

        /// <summary>
        /// Appends one captured pair under the list's lock, so concurrent callers do not corrupt
        /// the list.
        /// </summary>
        internal void AddLine(string s, string t)
        {
            lock (lines) lines.Add((s, t));
        }
    }
}
