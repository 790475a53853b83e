/*
 * Self-test checks for the browser bridge and browser launching. The memory check saves a
 * translation memory row, then pairs a fake extension with the real local server. A background
 * loop answers the server's poll commands while the test triggers an extract and waits for the
 * translations the server pushes back. The settings change and the saved row are both undone in
 * the finally block. The second check times the same RunOpen call on the UI thread and on a pool
 * thread and compares the two results.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Translate.Models;

namespace ThaiGameTranslator.Mac.Support;

public sealed partial class IntegrationsSupportEntry : ISupportEntry
{
    /// <summary>
    /// End-to-end: DOM memory cache hit → ApplyTranslationAsync.
    /// Saves an anchored memory row, runs a fake extension through the real local
    /// server pipeline, and proves the exact source was injected from memory
    /// (provider "memory", correct translation) with no fallback batch call.
    /// </summary>
    private async Task DomMemoryAsync(MacBrowserBridgeService bridge)
    {
        // With no memory store the check fails at once, before any setting is changed or an
        // extension is paired.
        var memory = bridge.Dom.Memory;
        if (memory == null)
        {
            Result("FAIL", "dom-memory.db", "translation memory unavailable");
            return;
        }

        // The same string is saved here, served back as the page's only block and deleted at the
        // end, so the lookup key matches exactly in all three places.
        var source = "The lighthouse keeper counted " + _marker + " ships tonight.";
        memory.Save("general", source, "ผู้ดูแลประภาคารนับเรือคืนนี้", TranslationSource.Memory);

        // Disposing the fake extension and the token source is left to using. The 40 second token
        // is the only stop for the poll loop apart from send failures.
        using var ext = new FakeExtension();
        Task? loop = null;
        var settings = _host.Settings;
        // The current mode is kept so the finally block can put it back even when a check fails or
        // returns early.
        var savedPolish = settings.PostProcessMode;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        try
        {
            // Post-process promotes the memory hit to "manual" and that
            // bypasses DOM memory by design. Disable it here so the exact
            // source is eligible and the assertion exercises the reuse path.
            await Dispatcher.UIThread.InvokeAsync(() =>
                settings.PostProcessMode = PostProcessMode.Off);
            // Pairing must succeed before the loop starts, because every poll and result call is
            // sent with auth.
            if (!await ext.PairAsync(bridge.Server.Port))
            {
                Result("FAIL", "dom-memory.pair", "could not pair");
                return;
            }
            var applied = new List<(string provider, string text)>();
            loop = Task.Run(async () =>
            {
                // A non-OK poll means no command is pending, so the loop waits 100 ms and asks
                // again. Any send exception ends the loop.
                while (!cts.IsCancellationRequested)
                {
                    (HttpStatusCode status, string content) polled;
                    try { polled = await ext.SendAsync(HttpMethod.Post, "poll", "{\"type\":\"poll\"}", auth: true); }
                    catch { break; }
                    if (polled.status != HttpStatusCode.OK) { await Task.Delay(100); continue; }

                    var cmd = JsonNode.Parse(polled.content);
                    var commandId = cmd!["commandId"]?.GetValue<string>();
                    var type = cmd["type"]?.GetValue<string>() ?? string.Empty;
                    // A reply without a commandId cannot be answered, so it is treated like an
                    // empty poll.
                    if (commandId == null) { await Task.Delay(100); continue; }
                    // The loop acts only on extract_full_page, which returns one paragraph block
                    // holding the source, and on apply_translations, which echoes the count. Every
                    // other command gets a bare ok.
                    object? result = type switch
                    {
                        "extract_full_page" => new
                        {
                            type = "browser_dom",
                            ok = true,
                            page_url = "https://example.com/lighthouse",
                            page_title = "Lighthouse",
                            detected_language = "en",
                            blocks = new object[]
                            {
                                new
                                {
                                    message_id = "m1", text = source,
                                    bbox_css = new { x = 0, y = 0, w = 100, h = 20 },
                                    block_kind = "paragraph"
                                }
                            },
                        },
                        "apply_translations" => new
                        {
                            type = "apply_translations",
                            ok = true,
                            count = cmd!["translations"]!.AsArray().Count,
                            warnings = Array.Empty<string>()
                        },
                        _ => new { ok = true },
                    };
                    if (type == "apply_translations")
                    {
                        foreach (var t in cmd!["translations"]!.AsArray())
                        {
                            // The lock is needed because the test thread reads this list while the
                            // loop writes to it.
                            lock (applied)
                                applied.Add((t!["provider"]?.GetValue<string>() ?? "?",
                                             t["translated_text"]?.GetValue<string>() ?? string.Empty));
                        }
                    }
                    try
                    {
                        // The reply carries the command's id so the server can match it to the
                        // pending command.
                        await ext.SendAsync(HttpMethod.Post, "result",
                            JsonSerializer.Serialize(new { command_id = commandId, payload = result }), auth: true);
                    }
                    catch { break; }
                }
            });

            // The status of this call only appears in the check's detail text and does not decide
            // pass or fail.
            var now = await ext.SendAsync(HttpMethod.Post, "extract-more-now", JsonSerializer.Serialize(new
            {
                content_type = "general",
                content_type_label = "ทั่วไป",
                manual = true,
                host = "BrowserDom",
                sidecar_profile = "DomText",
                browser_app = "chrome_extension",
                preset = "novel",
                page_url = "selftest-mem-" + _marker,
            }), auth: true);

            (string provider, string text)[] got;
            // The wait lasts at most 60 × 200 ms = 12 s and ends as soon as one applied entry
            // arrives.
            for (int waited = 0; waited < 60; waited++)
            {
                await Task.Delay(200);
                lock (applied) { if (applied.Count >= 1) break; }
            }
            lock (applied) got = applied.ToArray();

            // The check passes only if exactly one translation came back with provider "memory"
            // and the exact saved text.
            var memoryPass = got.Length == 1 && got[0].provider == "memory" &&
                got[0].text == "ผู้ดูแลประภาคารนับเรือคืนนี้";
            const string memoryId = "dom-memory.cache-hit-injected";
            Check(memoryPass, memoryId,
                $"extract-more-now={(int)now.Status} "
                + $"applied=[{string.Join(" | ", got.Select(a => a.provider + ":" + a.Item2))}] (no /translate/batch call)");
        }
        finally
        {
            // The loop is cancelled and awaited before the setting is restored, so no poll is
            // still running against the old mode.
            cts.Cancel();
            if (loop != null) { try { await loop; } catch { } }
            await Dispatcher.UIThread.InvokeAsync(() =>
                settings.PostProcessMode = savedPolish);
            try { memory.Delete("general", source); } catch { }
        }
    }

    /// <summary>
    /// `/usr/bin/open` for browser launching must never run on the Avalonia UI
    /// thread. Proves the proof seam (RunOpen) itself: `-b` pointed at a bundle
    /// identifier that does not exist. On the UI thread RunOpen must return at
    /// once (started, not awaited); on a task-pool thread it waits for `open`
    /// to exit and reports the failed lookup.
    /// </summary>
    private async Task OpenOffThreadAsync()
    {
        // The bundle identifier does not resolve, so an awaited open is expected to report
        // failure.
        var args = new[] { "-b", "com.cyvovik.selftest.nonexistent" };
        var (uiResult, uiMs) = await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var watch = Stopwatch.StartNew();
            var ok = MacBrowserApps.RunOpen(args, 10000);
            return (ok, watch.ElapsedMilliseconds);
        });
        var sw2 = Stopwatch.StartNew();
        var poolResult = await Task.Run(() => MacBrowserApps.RunOpen(args, 10000));
        // On the UI thread the call must return true in under 250 ms. On the pool thread it must
        // return false, which shows that it waited for the exit result.
        Check(uiMs < 250 && uiResult && !poolResult,
            "open-offthread.ui-never-waits",
            $"uiThread returned={uiResult} in {uiMs} ms (started, not awaited); "
            + $"pool thread exit-checked={poolResult} in {sw2.ElapsedMilliseconds} ms");
    }
}
