/*
 * Self-tests for two integration areas. The clipboard test builds a clipboard text source over
 * fake pasteboard closures and walks it through one ordered scenario: idle, armed, provided,
 * filtered, other app, concealed, stale, ended and degraded. Each step depends on the state the
 * earlier steps left behind. The browser tests pair a fake extension with the bridge server's
 * port, then drive OCR and region-text or manga-overlay commands. The region test answers the
 * bridge's commands from inside the fake extension and inspects what was sent. Every outcome is
 * reported through Check or Result.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ThaiGameTranslator.App.TextSources;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Support;

public sealed partial class IntegrationsSupportEntry : ISupportEntry
{
    private async Task ClipboardSourceAsync()
    {
        // The closures capture these locals, so changing them between polls simulates new copies,
        // app switches and pasteboard type lists; textReads counts Text calls, which lets the
        // checks prove that content was never read.
        var changeCount = 100L;
        var text = "already on the clipboard before the watch";
        var types = new[] { "public.utf8-plain-text" };
        var front = 4242;
        var textReads = 0;
        var typeReads = 0;
        var access = new MacClipboardTextSource.PasteboardAccess(
            ChangeCount: () => changeCount,
            Types: () => types,
            Text: () => { textReads++; return text; },
            FrontmostPid: () => front);
        var source = new MacClipboardTextSource(_host.Logger.Info, TimeSpan.FromHours(1), access);
        // The test drives polling itself through Copy and does not wait for the interval.
        source.Start();

        // Each call is one detected pasteboard change: new text, a change count one higher, then
        // an immediate poll.
        void Copy(string copied)
        {
            text = copied;
            changeCount++;
            source.Poll();
        }

        // The run began a minute earlier, so every copy made during the test counts as newer than
        // the run start. The stale context below reverses this.
        var context = new TextSourceContext { RunStartedUtc = DateTime.UtcNow.AddMinutes(-1) };

        // Before the source is armed, a copy is neither read nor queued.
        var enabledIgnored = textReads + typeReads;
        Copy("Copied while no capture run is active");
        // Before Arm, passing needs zero content reads, nothing providable and an unavailable
        // source.
        var preRunDiscarded = textReads == 0 && !source.CanProvide(context) && !source.IsAvailable;

        // Arming records pid 4242 as the app to watch. The following checks expect the clipboard
        // content present at arming to be neither read nor queued.
        source.Arm(front);
        var armReads = textReads;
        var queuedWithoutRun = source.CanProvide(context);
        Copy("Hello there, traveller.");
        var queued = source.CanProvide(context);

        // The combined check expects exactly one item with the copied text and no bounding box.
        var first = await source.ProvideAsync(context, CancellationToken.None);

        // Everything non-translatable is dropped at ingestion, before any provider sees it.
        Copy("Hello there, traveller.");   // duplicate across copies
        Copy(" ");                         // whitespace-only
        Copy("a");                         // too short
        Copy("สวัสดีครับ ยินดีต้อนรับ");     // already Thai
        // True only if none of the four filtered copies above left anything to provide.
        var dropped = !source.CanProvide(context);

        // The input is 6000 + 1 + 6000 = 12001 characters, and the check expects one item of
        // exactly 10000 characters, so long text is expected to be cut.
        Copy(new string('x', 6000) + " " + new string('y', 6000));
        var longBatch = await source.ProvideAsync(context, CancellationToken.None);

        // Copies made while another app is frontmost are not read.
        front = 999;
        // Snapshot of the read count. The check passes only if the copy made while pid 999 is
        // frontmost causes no Text call.
        var browserReads = textReads;
        Copy("Copied in a browser tab");
        var otherAppNotRead = textReads == browserReads && !source.CanProvide(context);

        // Password-manager exclusion signal: no read, not a translation source.
        front = 4242;
        // The concealed marker is listed next to plain text. The check expects the content to stay
        // unread even though plain text is offered.
        types = new[] { "org.nspasteboard.ConcealedType", "public.utf8-plain-text" };
        var concealedReads = textReads;
        Copy("hunter2-correct-horse");
        var concealedNotRead = textReads == concealedReads && !source.CanProvide(context);

        // Staleness: a run that started after the copy ignores the older clipboard.
        types = new[] { "public.utf8-plain-text" };
        Copy("Press any key to continue");
        // A run start one second in the future places the previous copy before the run, so it must
        // be ignored.
        var staleContext = new TextSourceContext { RunStartedUtc = DateTime.UtcNow.AddSeconds(1) };
        var staleIgnored = !source.CanProvide(staleContext);

        // A capture run ending closes ingestion again.
        source.EndRun();
        Copy("Copied after the run ended");
        // After EndRun the source must report itself unarmed and still provide nothing for the
        // earlier valid context.
        var afterRunIgnored = !source.Armed && !source.CanProvide(context);

        // Offering null is expected to return false.
        var inert = source.Offer(null);
        source.Dispose();

        // A source without injected access reads only the change count.
        var degraded = new MacClipboardTextSource(null, TimeSpan.FromHours(1), null);
        degraded.Start();
        degraded.Arm(0);
        var degradedCount = degraded.LastChangeCount;
        degraded.Poll();
        var degradedQueued = degraded.CanProvide(context);
        degraded.Dispose();

        Check(degradedCount >= 0 && !degradedQueued,
            "text.clipboard-nspasteboard",
            $"generalPasteboard changeCount={degradedCount} queued={degradedQueued} (changeCount only; content never read)");
        // One combined check covers the whole armed scenario, including the expected priority of
        // 5. A single false term fails the entire entry.
        Check(enabledIgnored == 0
                && preRunDiscarded
                && armReads == 0
                && !queuedWithoutRun
                && queued
                && first.Count == 1 && first[0].Text == "Hello there, traveller." && first[0].BoundingBox is null
                && dropped
                && longBatch.Count == 1 && longBatch[0].Text.Length == 10000
                && staleIgnored
                && !inert
                && otherAppNotRead && concealedNotRead
                && afterRunIgnored
                && source.Priority == 5,
            "text.clipboard-source",
            $"readsAtEnable={enabledIgnored} idleIgnored={preRunDiscarded} readsAtArm={armReads} baselineQueued={queuedWithoutRun} newCopyQueued={queued} " +
            $"first=\"{first.FirstOrDefault()?.Text}\" dup/space/short/thai dropped={dropped} 12k→{longBatch.FirstOrDefault()?.Text.Length} " +
            $"otherAppNotRead={otherAppNotRead} concealedNotRead={concealedNotRead} staleBeforeRun={staleIgnored} afterRunIgnored={afterRunIgnored} priority={source.Priority}");
    }

    private async Task OcrAsync(MacBrowserBridgeService bridge)
    {
        using var ext = new FakeExtension();
        // If pairing fails, a FAIL result is recorded and the OCR request is never sent.
        if (!await ext.PairAsync(bridge.Server.Port))
        {
            Result("FAIL", "ocr.pair", "could not pair");
            return;
        }

        // The image is rendered from known English text, so the recognised text can be matched
        // against "morning".
        var png = RenderTextPng("Good morning friend");
        var (status, body) = await ext.SendAsync(HttpMethod.Post, "ocr-request", JsonSerializer.Serialize(new
        {
            box_id = "box-vision", selection_mode = "drag", page_url = "https://example.com/a", quad_count = 3,
            viewport_rect = new { x = 10, y = 10, width = 400, height = 80 },
            image_png_base64 = Convert.ToBase64String(png),
            ocr_model = "general_free",
            source_lang = "en"
        }), true);
        var node = JsonNode.Parse(body);
        // Fields that are absent come back as empty strings, so the check fails cleanly instead of
        // throwing on null.
        var native = node?["original_text"]?.GetValue<string>() ?? "";
        var translation = node?["translated_text"]?.GetValue<string>() ?? "";
        Check(node?["ok"]?.GetValue<bool>() == true && native.Contains("morning", StringComparison.OrdinalIgnoreCase) && translation.Length > 0,
            "ocr.local-vision-translate", $"engine={node?["engine"]} original=\"{native}\" thai=\"{translation}\"");
    }

    private async Task RegionTextAsync(MacBrowserBridgeService bridge)
    {
        using var ext = new FakeExtension();
        if (!await ext.PairAsync(bridge.Server.Port))
        {
            Result("FAIL", "p5-region-text.pair", "could not pair");
            return;
        }

        string? commandJson = null;
        string? mangaJson = null;
        // This handler answers the two command types at once with canned replies, keyed by the
        // command's commandId. It keeps the outgoing command JSON for the assertions below and
        // returns false for any other request.
        ext.OnRequest = (_, e) =>
        {
            if (e.TryGetPropertyValue("type", out var kind)
                && kind?.GetValue<string>() == "extract_text")
            {
                commandJson = e.ToJsonString();
                MacBrowserBridgeService.CompleteRegionTextCommand(
                    e["commandId"]!.GetValue<string>(),
                    """{"ok":true,"blocks":[{"id":"p5-block","text":"Chapter 12","box":"line","viewport":{"x":210,"y":310,"width":300,"height":30},"confidence":0.96}]}""");
                return true;
            }
            if (e.TryGetPropertyValue("type", out kind)
                && kind?.GetValue<string>() == "apply_manga_overlays")
            {
                mangaJson = e.ToJsonString();
                MacBrowserBridgeService.CompleteRegionMangaOverlayCommand(
                    e["commandId"]!.GetValue<string>(),
                    """{"ok":true,"version":216,"visible":true,"group_id":"tgt-manga-p5","layout":"grouped_bubble","items":[{"translated_text":"จะไปไหนน่ะ?","bbox_viewport_css":{"x":220,"y":100,"width":100,"height":100},"font_source":46}],"selected_rect_viewport_css":{"x":120,"y":10,"width":100,"height":100}}""");
                return true;
            }
            return false;
        };

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The Safari AppleScript batch runs on a background thread alongside the bridge calls. It
        // stops through cts, either after 30 seconds or when the finally block cancels it.
        var safariBatchTask = Task.Run(() =>
            MacBrowserBridgeService.ApplyNativeRegionTextBatchToSafariAppleScriptSync(
                typeof(MacBrowserBridgeService).Assembly,
                [[0, "Japanese", false, 2.0, "Chapter 12", "Chapter 12"]],
                cts.Token));
        try
        {
            // Waits at most 30 × 100 ms = 3 s for a connection, then continues even if none was
            // made.
            for (var i = 0; i < 30 && !bridge.IsConnected; i++) await Task.Delay(100);
            var result = await bridge.ReadRegionTextAsync(
                new Avalonia.Rect(200, 300, 400, 100), 2, "Brave", CancellationToken.None);
            var first = result?.Blocks.FirstOrDefault();
            var command = commandJson is null ? null : JsonNode.Parse(commandJson);
            var rect = command?["selectionRect"];
            var x = rect?["x"]?.GetValue<int>();
            var width = rect?["width"]?.GetValue<int>();
            // Points × the capture's backing scale.
            var dpiScale = command?["extractContext"]?["dpiScale"]?.GetValue<double>();
            // Selection (200,300,400,100) at scale 2 should be sent as x = 200×2 = 400 and width =
            // 400×2 = 800. The canned block viewport (210,310,300,30) should come back unchanged
            // as the block's Global rect.
            Check(first is not null
                    && first.Text.StartsWith("Chapter 12", StringComparison.Ordinal)
                    && first.Global == new Avalonia.Rect(210, 310, 300, 30)
                    && x == 400 && width == 800 && dpiScale == 2,
                "p5-region-text.extract",
                $"sent rect x={x} width={width} dpi_scale={dpiScale} (global points × backing scale) → block \"{first?.Text}\" global={first?.Global} url={result?.Url}");

            var injected = await bridge.ApplyMangaOverlaysAsync(
                "tgt-manga-p5",
                new Avalonia.Rect(200, 300, 400, 100),
                2,
                [new BrowserMangaOverlayRow("WHERE ARE YOU GOING?", "จะไปไหนน่ะ?", new Avalonia.Rect(300, 320, 100, 40))],
                CancellationToken.None);
            var injectedNode = mangaJson is null ? null : JsonNode.Parse(mangaJson);
            var item = injectedNode?["items"]?[0];
            var bubble = item?["bbox_viewport_css"];
            var selected = injectedNode?["selectedRectViewportCss"];
            // These assertions inspect the outgoing overlay command recorded by the handler, not
            // the canned reply. They compare its group, layout, first item's bubble box, selected
            // rect and translated text with fixed values.
            Check(injected
                    && injectedNode?["groupId"]?.GetValue<string>() == "tgt-manga-p5"
                    && injectedNode?["layout"]?.GetValue<string>() == "grouped_bubble"
                    && bubble?["x"]?.GetValue<double>() == 220
                    && bubble?["y"]?.GetValue<double>() == 100
                    && bubble?["width"]?.GetValue<double>() == 100
                    && selected?["x"]?.GetValue<double>() == 120
                    && item?["translated_text"]?.GetValue<string>() == "จะไปไหนน่ะ?",
                "p5-region-text.manga-inject",
                $"confirmed={injected} group={injectedNode?["groupId"]}"
                + $" layout={injectedNode?["layout"]} box(viewport css)=({selected?["x"]},{selected?["y"]} {selected?["width"]}x{selected?["height"]})"
                + $" bubble=({bubble?["x"]},{bubble?["y"]} {bubble?["width"]}x{bubble?["height"]}) \"{item?["translated_text"]}\"");
        }
        finally
        {
            // Cancel first, then await while swallowing any exception. This way the background
            // batch has finished, cancelled or faulted, before the method returns, and its outcome
            // never affects the checks.
            cts.Cancel();
            try
            {
                await safariBatchTask;
            }
            catch
            {
            }
        }
    }
}
