/*
 * Runs two self-test checks and reports each through Result and Check under a labelled name. The
 * first check plays the browser extension against the DOM bridge and watches the mascot's begin
 * and end trace for a full-page pass and then a lazy pass. The second check runs game-patch job
 * recovery against a fake account API, using an RPG Maker MZ game folder that BuildMzFixture
 * writes to disk. The DOM check swaps the bridge's mascot provider, its trace hook and three
 * settings, and puts them all back in finally. The recovery check uses a separate host rooted in a
 * temp directory that is deleted afterwards.
 */
using System.Buffers;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Tokens;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services.GamePatch;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Integrations;
using System.IO;
using System.Text.Encodings.Web;
using Avalonia.Themes.Fluent;
using ThaiGameTranslator.Mac.Views;
using ThaiGameTranslator.Translate.Models;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Self-test entries for the DOM mascot lifecycle and patch recovery.
/// </summary>
public sealed partial class IntegrationsSupportEntry : ISupportEntry
{
    async Task DomMascotAsync(MacBrowserBridgeService bridge)
    {
        var memory = bridge.Dom.Memory;
        // Without memory the check fails before any setting or bridge hook is changed, so it
        // returns without running the cleanup in finally.
        if (memory is null)
        {
            Result("FAIL", "p5-dom-mascot.db", "translation memory unavailable");
            return;
        }
        // _marker makes the source text unique to this run, so finally can delete exactly this
        // memory entry.
        var source = "The ferryman waited " + _marker + " hours at the dock.";
        memory.Save("general", source, "คนแจวเรือรอที่ท่าเรือหลายชั่วโมง", TranslationSource.Ai);
        var settings = _host.Settings;
        // Snapshot of the three settings that are overwritten on the UI thread below; finally
        // writes this tuple back.
        var saved = (settings.PostProcessMode, settings.BrowserTextMode, settings.StyleId);

        // The window is created through the UI dispatcher and only serves as the owner handed to
        // the test mascot.
        var window = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => new Avalonia.Controls.Window());
        var mascot = new MacMascotService(window, _host) { SuppressWindows = true };
        var trace = new List<string>();
        // The bridge now gets this private mascot, and every trace call is stored as
        // "what=detail". The lock is needed because callbacks can arrive from the bridge's threads
        // while the test reads the list.
        bridge.Dom.MascotProvider = () => mascot;
        bridge.Dom.MascotTraceForTest = (what, detail) => { lock (trace) trace.Add(what + "=" + detail); };

        using var ext = new FakeExtension();
        // Stays null until pairing succeeds, so finally awaits the loop only if it was started.
        Task loop = null!;
        var applied = 0;
        // Upper bound for the fake extension loop; finally cancels it earlier.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        // Plays the extension side. It polls for a command, builds a canned reply for the command
        // type and posts it back. A thrown send ends the loop; a non-OK poll or a missing
        // commandId waits 100 ms and polls again.
        async Task Fulfill()
        {
            while (!cts.IsCancellationRequested)
            {
                (HttpStatusCode status, string body) polled;
                try { polled = await ext.SendAsync(HttpMethod.Post, "poll", "{\"type\":\"poll\"}", auth: true); }
                catch { return; }
                if (polled.status != HttpStatusCode.OK) { await Task.Delay(100); continue; }
                var node = JsonNode.Parse(polled.body)!;
                var id = node["commandId"]?.GetValue<string>();
                var type = node["type"]?.GetValue<string>() ?? string.Empty;
                if (id is null) { await Task.Delay(100); continue; }
                // summarize_page commands are skipped, and no result is posted for them.
                if (type == "summarize_page") continue;
                // The probe reports an article page, extraction returns one fragment "f1" that
                // carries the saved source text, and apply echoes the number of translations it
                // received.
                object result = type switch
                {
                    "probe_active_tab" => new
                    {
                        type = "browser_probe", success = true, strategy = "article", pageUrl = "https://example.com/ferry", title = "Ferry",
                        engine = "article", estimatedTextPass = "BrowserDomFullPage", retryPlan = new { delayMs = 1200, scrollFraction = 0.9, maxPasses = 6 }
                    },
                    "extract_full_page" => new
                    {
                        type = "browser_dom", success = true, pageUrl = "https://example.com/ferry", title = "Ferry",
                        detectedLanguage = "en",
                        fragments = new object[]
                        {
                            new { fragmentId = "f1", text = source, bbox = new { x = 0, y = 0, width = 100, height = 20 }, role = "paragraph" }
                        }
                    },
                    "apply_translations" => new
                    {
                        type = "apply_translations", success = true, applied = node["translations"]!.AsArray().Count,
                        failedFragmentIds = Array.Empty<string>()
                    },
                    _ => new { success = true }
                };
                // Counted with Interlocked because the test thread reads this value through
                // Volatile.Read. With the single fragment, one apply call raises it to 1.
                if (type == "apply_translations")
                    Interlocked.Add(ref applied, node["translations"]!.AsArray().Count);
                try
                {
                    // The result goes back with command_id set to the polled id, so the bridge can
                    // match it to the command it is waiting on.
                    await ext.SendAsync(HttpMethod.Post, "result", System.Text.Json.JsonSerializer.Serialize(new { command_id = id, payload = result }), auth: true);
                }
                catch { return; }
            }
        }

        try
        {
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                // PostProcessMode Off and DomOnly, with the "general" style, are set to match the
                // memory entry saved under "general". The previous values were captured in saved
                // and are restored in finally.
                settings.PostProcessMode = PostProcessMode.Off;
                settings.BrowserTextMode = BrowserTextMode.DomOnly;
                settings.StyleId = "general";
            });
            // Pairing uses the bridge server's live port. An early return here still runs finally.
            if (!await ext.PairAsync(bridge.Server.Port))
            {
                Result("FAIL", "p5-dom-mascot.pair", "could not pair");
                return;
            }
            loop = Task.Run(Fulfill);

            var waited = 0;
            // Waits up to 30 × 100 ms for the bridge to report a connection, then continues
            // whether or not it connected.
            while (waited < 30 && !bridge.IsConnected) { await Task.Delay(100); waited++; }
            var route = await bridge.Dom.TranslateActiveTabAsync("Ferry", "Brave", CancellationToken.None);
            waited = 0;
            // Waits up to 10 s until no DOM operation is active and at least one
            // apply_translations has been answered.
            while (waited < 100 && (bridge.Dom.HasActiveOperation || Volatile.Read(ref applied) < 1)) { await Task.Delay(100); waited++; }
            string[] traceA;
            // Takes a copy of the trace and clears it, so the lazy phase below starts counting
            // from an empty list.
            lock (trace) { traceA = trace.ToArray(); trace.Clear(); }
            var countA = mascot.ActiveCount;
            // Passes only if the route was accepted, the trace has exactly one DomFullPage begin
            // and one end with "completed", the mascot count is back to 0, and at least one apply
            // happened.
            Check(route.Accepted && traceA.Length == 2 && traceA[0] == "begin:DomFullPage=กำลังอ่านข้อความจากหน้าเว็บ..." && traceA[1] == "end:DomFullPage=completed" && countA == 0 && applied >= 1,
                "p5-dom-mascot.full-page", $"route={route.Reason} trace=[{string.Join(" | ", traceA)}] mascotCount={countA} applied={applied}");

            // Posts directly to the extract-more-now endpoint with force set, which should start a
            // lazy DomLazy pass for the same style.
            await ext.SendAsync(HttpMethod.Post, "extract-more-now", System.Text.Json.JsonSerializer.Serialize(new
            {
                styleId = "general", styleNameSnapshot = "ทั่วไป", force = true, captureMode = "BrowserDom", textPass = "DomText",
                origin = "chrome_extension", contentKind = "novel", requestId = "p5-mascot-" + _marker
            }), auth: true);
            waited = 0;
            // Checks the trace every 100 ms for up to 80 rounds and stops once a begin/end pair
            // (two entries) has arrived.
            while (waited < 80) { await Task.Delay(100); lock (trace) { if (trace.Count >= 2) break; } waited++; }
            string[] traceB;
            lock (trace) { traceB = trace.ToArray(); }
            Check(traceB.Length == 2 && traceB[0] == "begin:DomLazy=กำลังอ่านย่อหน้าใหม่..." && traceB[1] == "end:DomLazy=completed" && mascot.ActiveCount == 0,
                "p5-dom-mascot.lazy", $"trace=[{string.Join(" | ", traceB)}] mascotCount={mascot.ActiveCount}");
        }
        finally
        {
            // Cancelling first lets Fulfill leave its loop. Any exception from the loop is
            // swallowed so the restore steps below still run.
            cts.Cancel();
            if (loop is not null) { try { await loop; } catch { } }
            // Restores the provider that resolves the app context's mascot, which is null while no
            // context exists.
            bridge.Dom.MascotProvider = static () => MacIntegrations.Context?.Mascot;
            bridge.Dom.MascotTraceForTest = null;
            // The settings are written back on the UI thread, the same thread used to change them.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => (settings.PostProcessMode, settings.BrowserTextMode, settings.StyleId) = saved);
            try { memory.Delete("general", source); } catch { }
            try { mascot.Dispose(); } catch { }
        }
    }

    async Task PatchRecoveryAsync()
    {
        // All-local checks on the declared activeJob fields: the button fires exactly when an
        // ACTIVE remote job is unfinished, and the recovery card copy matches the spec.
        var card = MacPatchJobs.Describe(new GamePatchActiveJobSummary("job-x", "Tiny Quest", "RPGMakerMZ", "general", "waiting_for_upload",
            0, 0, 0, 0, 0, 0, null, null, null, null, null, null, null, null, null, null));
        // The card for a waiting_for_upload job must show the expected Thai title and body.
        // NeedsRecovery must be true for waiting_for_upload and uploading and false for queued.
        var copyOk = card.Title == "งานนี้ยังไม่ได้ส่งข้อความแปลขึ้นระบบ" && card.Body == "กรุณาเลือกโฟลเดอร์เกมเดิมเพื่อสแกนและส่งต่อ"
            && MacPatchJobs.NeedsRecovery("waiting_for_upload") && MacPatchJobs.NeedsRecovery("uploading") && !MacPatchJobs.NeedsRecovery("queued");
        const string CopyLabel = "p5-recovery.card-copy";
        Check(copyOk, CopyLabel, $"title=\"{card.Title}\" body=\"{card.Body}\" button=\"เลือกโฟลเดอร์เกมเดิม\"");

        // Same-job recovery: a fake API serves the scanned map + the job's batches; the
        // flow stages the CURRENT folder's map with the EXISTING job id, uploads the batches,
        // COMPLETEs exactly once, and polls the existing job to its
        // natural `failed` end (which surfaces the error + refund path). No credits, ever.
        var batchTexts = new List<string>();
        // Routes are keyed as "METHOD path", and all of them serve only job-rec-p5. The GET route
        // always answers status failed, with 122 credits refunded.
        var handlers = new Dictionary<string, AccountFakeApi.Handler>
        {
            ["POST /game-patch/jobs/job-rec-p5/patch-map/chunks"] = (ctx, _) =>
                AccountFakeApi.JsonAsync(ctx, 200, "{\"ok\":true,\"acceptedFiles\":1,\"fileCount\":1,\"segmentCount\":2}"),
            ["POST /game-patch/jobs/job-rec-p5/batches"] = async (ctx, _) =>
            {
                using var reader = new StreamReader(ctx.Request.InputStream);
                var body = JsonNode.Parse(await reader.ReadToEndAsync());
                var items = body?["items"]?.AsArray() ?? new JsonArray();
                // Records each item's sourceText, using an empty string when it is missing. The
                // lock guards against handlers running concurrently.
                lock (batchTexts) batchTexts.AddRange(items.Select(i => i?["sourceText"]?.GetValue<string>() ?? ""));
                // The reply accepts every item it received; for example, two items give accepted 2
                // and totalSegmentsSoFar 2.
                await AccountFakeApi.JsonAsync(ctx, 200, $"{{\"success\":true,\"batchIndex\":0,\"accepted\":{items.Count},\"rejected\":0,\"totalSegmentsSoFar\":{items.Count}}}");
            },
            ["POST /game-patch/jobs/job-rec-p5/batches/complete"] = (ctx, _) =>
                AccountFakeApi.JsonAsync(ctx, 200, "{\"success\":true,\"jobId\":\"job-rec-p5\",\"status\":\"queued\",\"totalSegments\":2,\"totalBatches\":1}"),
            ["GET /game-patch/job/job-rec-p5"] = (ctx, _) => AccountFakeApi.JsonAsync(ctx, 200,
                "{\"jobId\":\"job-rec-p5\",\"status\":\"failed\",\"jobType\":\"patch\",\"progressPercent\":0,\"estimatedCredits\":122,\"reservedCredits\":122,\"usedCredits\":0,\"refundedCredits\":122,\"totalSegments\":2,\"errorMessage\":\"selftest stop\"}"),
        };
        using var fake = new AccountFakeApi(handlers);
        // _marker keeps this run's temp tree separate from other runs.
        var dir = Path.Combine(Path.GetTempPath(), "tgt-p5-recovery-" + _marker);
        var tokens = new InMemoryTokenStore();
        await tokens.SetTokensAsync("acc-p5", "ref-p5");
        // A separate host with its own data folder and tokens, pointed at the fake API with a 5 s
        // timeout, so the app's real host is not touched.
        var host = new MacAppHost(Path.Combine(dir, "data"),
            new ApiOptions { BaseUrl = fake.BaseUrl, Timeout = TimeSpan.FromSeconds(5) }, tokens, _host.Logger);
        try
        {
            var layout = BuildMzFixture(Path.Combine(dir, "games"), "Tiny Quest");
            if (layout is null)
            {
                Result("FAIL", "p5-recovery.fixture", "the synthetic RPG Maker MZ game was not detected");
                return;
            }
            var flow = new MacRpgMakerPatchFlow(host, _host.Logger.Info);
            PatchFlowStatus? last = null;
            flow.StatusChanged += st => last = st;

            // Wrong game -> refuse (no upload); then recover the matching job.
            var refused = await flow.RecoverAsync("job-other", "Another Game", layout);
            var refusedTitle = last?.Title;
            var refusedCalls = fake.Hits("POST /game-patch/jobs/job-other/patch-map/chunks");
            var recovered = await flow.RecoverAsync("job-rec-p5", "Tiny Quest", layout);
            string[] stagedTexts;
            lock (batchTexts) stagedTexts = batchTexts.ToArray();
            // Passes only if the wrong game was refused with no calls, the right job got exactly
            // one patch-map upload and one complete, at least one batch and one poll, and no quote
            // or start call. The staged texts must include a fixture line. The flow must end false
            // with the failure title, because the fake job reports failed.
            var checkOk = !refused && refusedTitle == "โฟลเดอร์เกมนี้ไม่ตรงกับงานแปลเดิม" && refusedCalls == 0
                && fake.Hits("POST /game-patch/jobs/job-rec-p5/patch-map/chunks") == 1
                && fake.Hits("POST /game-patch/jobs/job-rec-p5/batches") >= 1
                && fake.Hits("POST /game-patch/jobs/job-rec-p5/batches/complete") == 1
                && fake.Hits("GET /game-patch/job/job-rec-p5") >= 1
                && fake.Hits("POST /game-patch/quote") == 0 && fake.Hits("POST /game-patch/jobs/start") == 0
                && stagedTexts.Contains("Welcome to our quiet town.") && recovered == false && last?.Title == "สร้างแพตช์ไม่สำเร็จ";
            const string ReadLabel = "p5-recovery.mz-same-job";
            Check(checkOk, ReadLabel,
                $"otherGame refused=\"{refusedTitle}\" calls={refusedCalls} | same job: patchMap={fake.Hits("POST /game-patch/jobs/job-rec-p5/patch-map/chunks")} " +
                $"batches={fake.Hits("POST /game-patch/jobs/job-rec-p5/batches")} complete={fake.Hits("POST /game-patch/jobs/job-rec-p5/batches/complete")} " +
                $"poll={fake.Hits("GET /game-patch/job/job-rec-p5")} quote={fake.Hits("POST /game-patch/quote")} start={fake.Hits("POST /game-patch/jobs/start")} " +
                $"texts=[{string.Join(" | ", stagedTexts)}] end=\"{last?.Title}\" (fake job answers failed — the poll surfaced it)");
        }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }

    /// <summary>
    /// Writes a minimal RPG Maker MZ game into a macOS app bundle path under
    /// Contents/Resources/app.nw and returns the layout the inspector detects there, or null.
    /// </summary>
    RpgMakerMzLayout? BuildMzFixture(string root, string name)
    {
        var dir = Path.Combine(root, name + ".app", "Contents", "Resources", "app.nw");
        Directory.CreateDirectory(Path.Combine(dir, "js", "plugins"));
        Directory.CreateDirectory(Path.Combine(dir, "data"));
        File.WriteAllText(Path.Combine(dir, "js", "rmmz_core.js"), "// rmmz_core stub");
        File.WriteAllText(Path.Combine(dir, "js", "plugins.js"), "var $plugins =\n[\n];\n");
        File.WriteAllText(Path.Combine(dir, "index.html"), "<html></html>");
        File.WriteAllText(Path.Combine(dir, "data", "System.json"),
            "{\"gameTitle\":\"" + name + "\",\"terms\":{\"basic\":[],\"commands\":[],\"params\":[],\"messages\":{}}}");
        // Index 0 is null and map id 1 is "Town", which pairs this entry with Map001.json below.
        File.WriteAllText(Path.Combine(dir, "data", "MapInfos.json"), "[null,{\"id\":1,\"name\":\"Town\"}]");
        // The single event "Guard" has a 101 command followed by two 401 text lines and a code 0
        // entry that ends the list, which gives two text segments.
        File.WriteAllText(Path.Combine(dir, "data", "Map001.json"), JsonSerializer.Serialize(new { events = new object?[]
        {
            null, new { id = 1, name = "Guard", pages = new[]
                       { new { list = new object[]
                               { new { code = 101, indent = 0, parameters = new object[] { string.Empty, 0, 0, 2, "Guard" } },
                                 new { code = 401, indent = 0, parameters = new object[] { "Welcome to our quiet town." } },
                                 new { code = 401, indent = 0, parameters = new object[] { "The inn is to the north." } },
                                 new { code = 0, indent = 0, parameters = Array.Empty<object>() } } } } }
        } }));
        // The .app bundle root is inspected rather than the app.nw folder; the MZ layout comes
        // back null if the game is not recognised.
        return new MacGameInspector(_host.Logger.Info).Inspect(Path.Combine(root, name + ".app"))?.RpgMakerMz;
    }
}
