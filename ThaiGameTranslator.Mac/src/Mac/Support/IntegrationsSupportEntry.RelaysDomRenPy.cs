/*
 * Self-test routines that drive the app's integration endpoints and record each outcome through
 * Check or Result. The relay, DOM and TTS routines each pair a FakeExtension with the bridge
 * server's port and send HTTP requests, judging status codes and JSON bodies. In the DOM routine,
 * a background task answers the bridge's polls while the main flow starts a translation and waits
 * for translated blocks to come back. The game routines plant small directory trees under the temp
 * folder, named with _marker, and run MacGameInspector on them. The Ren'Py routine then installs
 * the hook, sends heartbeat and say calls over loopback with the session token, checks the
 * overlay, dedupe, billing and uninstall, and deletes its folder.
 */
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.App.Services.RenPyHook;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Views.Overlay;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Integration surfaces, end to end: the extension relays (page language, refine, TTS, live-interpreter audio),
/// the hosted-browser DOM round-trip including an extension-initiated translation, the game inspector against
/// planted layouts, and the whole Ren'Py hook — heartbeat, say dispatch, overlay chrome, dedupe, billing.
/// </summary>
public sealed partial class IntegrationsSupportEntry : ISupportEntry
{
    /// <summary>
    /// Each endpoint gets one request and one independent check, so a failed check is recorded and
    /// the rest still run; only a failed pairing ends the method early.
    /// </summary>
    private async Task RelaysAsync(MacBrowserBridgeService bridge)
    {
        using var ext = new FakeExtension();
        if (!await ext.PairAsync(bridge.Server.Port)) { Result("FAIL", "relays.pair", "could not pair"); return; }

        // The first call carries full page metadata with html_lang "ja-JP", and the check requires
        // effective_lang to come back as the bare "ja".
        var page = await ext.SendAsync(HttpMethod.Post, "page-language", System.Text.Json.JsonSerializer.Serialize(new { profile = 7, url = "https://example.jp/novel/1", title = "テスト", html_lang = "ja-JP", target_lang = "th-TH", sample_text = "これは日本語の文章です", source = "source_select" }));
        var pageJson = JsonNode.Parse(page.Body);
        Check(page.Status == HttpStatusCode.OK && pageJson?["effective_lang"]?.GetValue<string>() == "ja", "relays.page-language", $"status={(int)page.Status} body={Short(page.Body)}");
        // The second call for the same profile and URL omits html_lang and sample text, yet
        // expects lang_source "html_lang", so it passes only if the earlier detection for that URL
        // is reused.
        var cached = await ext.SendAsync(HttpMethod.Post, "page-language", System.Text.Json.JsonSerializer.Serialize(new { profile = 7, url = "https://example.jp/novel/1", source = "source_select" }));
        Check(JsonNode.Parse(cached.Body)?["lang_source"]?.GetValue<string>() == "html_lang", "relays.page-language-cache", Short(cached.Body));

        var refine = await ext.SendAsync(HttpMethod.Post, "refine", System.Text.Json.JsonSerializer.Serialize(new
        {
            block_id = "b1",
            source_text = "Hello there",
            translated_text = "สวัสดี",
            game_title = "general",
            genre = "general",
        }));
        // The expected refusal follows sign-in state: "style_noop" when authenticated,
        // "not_connected" otherwise, matched as an ordinal substring of the body.
        var expectedRefine = _host.Session.IsAuthenticated ? "style_noop" : "not_connected";
        Check(refine.Body.Contains(expectedRefine, StringComparison.Ordinal), "relays.refine-typed-refusal", $"expected={expectedRefine} status={(int)refine.Status} body={Short(refine.Body)}");

        // An empty text field must be rejected with 400 before any synthesis happens.
        var tts = await ext.SendAsync(HttpMethod.Post, "tts-synthesize", "{\"text\":\"\"}");
        Check(tts.Status == HttpStatusCode.BadRequest, "relays.tts-validation", $"status={(int)tts.Status} body={Short(tts.Body)}");

        // The payload is 3200 zero bytes declared as mono PCM at 16000 Hz.
        var liveAudio = await ext.SendAsync(HttpMethod.Post, "live-interpreter-inbound-audio", System.Text.Json.JsonSerializer.Serialize(new
        {
            data_base64 = Convert.ToBase64String(new byte[3200]), mime = "audio/pcm;rate=16000", channels = 1,
        }));
        // Passes on either the typed "not_running" refusal or any status of 400 or above, so both
        // forms of refusal count.
        Check(liveAudio.Body.Contains("not_running", StringComparison.Ordinal) || (int)liveAudio.Status >= 400, "relays.live-audio-typed-refusal", $"status={(int)liveAudio.Status} body={Short(liveAudio.Body)}");

        var stop = await ext.SendAsync(HttpMethod.Post, "stop-translation", "{}");
        Check(stop.Status == HttpStatusCode.OK, "relays.stop-translation", $"status={(int)stop.Status} body={Short(stop.Body)}");

        // A DOM OCR request with a 10×10 viewport and an empty title must answer "ocr_empty"
        // rather than fail.
        var ocrEmpty = await ext.SendAsync(HttpMethod.Post, "ocr-request", System.Text.Json.JsonSerializer.Serialize(new { box_id = "box-empty", source_kind = "browser_region_dom", page_title = "", page_url = "https://example.com", viewport_rect = new { x = 0, y = 0, width = 10, height = 10 } }));
        Check(ocrEmpty.Body.Contains("ocr_empty", StringComparison.Ordinal), "relays.ocr-dom-empty", Short(ocrEmpty.Body));
    }

    /// <summary>
    /// The overloads chain down to the full version, defaulting to 44 pt text on a 640×120 canvas.
    /// </summary>
    private static byte[] RenderTextPng(string text) => RenderTextPng(text, fontSize: 44);

    private static byte[] RenderTextPng(string text, double fontSize)
        => RenderTextPng(text, fontSize, 640, 120);

    /// <summary>
    /// Draws black Helvetica text on a white background at x = 20 and returns the encoded image
    /// bytes.
    /// </summary>
    private static byte[] RenderTextPng(string text, double fontSize, int width, int height)
    {
        var rtb = new RenderTargetBitmap(new PixelSize(width, height));
        using (var dc = rtb.CreateDrawingContext())
        {
            dc.FillRectangle(Brushes.White, new Rect(0, 0, width, height));
            // Vertically centred, but never lower than 30 px from the top.
            var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Helvetica"), fontSize, Brushes.Black);
            // Example: with height 120 and text 50 high, the centred y is 35, which Min caps at
            // 30; text taller than the canvas gives a negative y, which Max clamps to 0.
            dc.DrawText(formatted, new Point(20, Math.Min(30, Math.Max(0, (height - formatted.Height) / 2))));
        }
        using var ms = new MemoryStream();
        // Save encodes the bitmap into the memory stream, and ToArray copies out every byte
        // written.
        rtb.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Plays the content script's part so the bridge can run a full extract, translate and apply
    /// round trip started by the extension.
    /// </summary>
    private async Task DomAsync(MacBrowserBridgeService bridge)
    {
        using var ext = new FakeExtension();
        if (!await ext.PairAsync(bridge.Server.Port)) { Result("FAIL", "dom.pair", "could not pair"); return; }

        // Answer extension polls like the content script would: extraction gets a known English page, apply
        // gets ack. The extension timeline is milliseconds, so the loop answers immediately and never in a busy spin.
        var applied = new List<string>();
        // The 60-second token bounds the responder loop even if the session never finishes.
        using var loopCts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var loop = Task.Run(async () =>
        {
            while (!loopCts.IsCancellationRequested)
            {
                (HttpStatusCode Status, string Body) poll;
                // A thrown send ends the loop for good, while a non-OK poll waits 150 ms and tries
                // again.
                try { poll = await ext.SendAsync(HttpMethod.Post, "poll", "{\"type\":\"poll\"}"); }
                catch { break; }
                if (poll.Status != HttpStatusCode.OK) { await Task.Delay(150); continue; }
                var msg = JsonNode.Parse(poll.Body)!;
                var commandId = msg["commandId"]!.GetValue<string>();
                var type = msg["type"]!.GetValue<string>();
                // Replies are chosen by command type: extraction returns two English paragraph
                // blocks, apply returns an ack counting the translations it got, and any other
                // command gets a bare ok.
                object result = type switch
                {
                    "extract_full_page" => new
                    {
                        source = "browser_dom", ok = true, url = "https://example.com/story", title = "Story", html_lang = "en",
                        blocks = new object[]
                        {
                            new { block_id = "p1", text = "The rain stopped at dawn.", rect = new { x = 0, y = 0, w = 100, h = 20 }, tag = "paragraph" },
                            new { block_id = "p2", text = "She opened the old door.", rect = new { x = 0, y = 30, w = 100, h = 20 }, tag = "paragraph" },
                        },
                    },
                    "apply_translations" => new
                    {
                        type = "apply_translations", ok = true, applied = msg["translations"]!.AsArray().Count, skipped = Array.Empty<string>(),
                    },
                    _ => new { ok = true },
                };
                // Each applied translation is stored as "block_id=translated_text" under a lock,
                // because the main flow reads the same list while this task writes it.
                if (type == "apply_translations")
                    foreach (var t in msg["translations"]!.AsArray())
                        lock (applied) applied.Add($"{t!["block_id"]}={t["translated_text"]}");
                // The reply echoes the command id so the bridge can pair it with the command it
                // issued.
                await ext.SendAsync(HttpMethod.Post, "result", System.Text.Json.JsonSerializer.Serialize(new { command_id = commandId, payload = result }));
            }
        });

        // Drive it the way the toolbar button does and watch for the session to come ALL THE WAY BACK: extract →
        // translate in-process → apply → ack.
        var trigger = await ext.SendAsync(HttpMethod.Post, "extract-more-now",
            System.Text.Json.JsonSerializer.Serialize(new { target = "general", target_thai = "ทั่วไป", force = true, title = "BrowserDom", domain = "DomText", source = "chrome_extension", game_key = "novel", profile_id = "selftest-" + _marker }));
        Log($"dom extract-more-now status={(int)trigger.Status} body={Short(trigger.Body)}");
        // Waits up to 80 × 250 ms = 20 s, and leaves early once both blocks have been applied.
        for (var i = 0; i < 80; i++)
        {
            await Task.Delay(250);
            lock (applied) if (applied.Count >= 2) break;
        }
        // Cancelling only stops the loop at its next check; awaiting it lets any send in flight
        // finish, and errors from the loop are swallowed.
        loopCts.Cancel();
        try { await loop; } catch { }
        string[] snapshot;
        lock (applied) snapshot = applied.ToArray();
        // Passes only if at least two blocks were applied and every translated part holds a
        // character in U+0E00–U+0E7F; Split with a limit of 2 keeps any '=' inside the
        // translation.
        Check(snapshot.Length >= 2 && snapshot.All(a => a.Split('=', 2)[1].Any(c => c is >= (char)0x0E00 and <= (char)0x0E7F)),
            "dom.extension-initiated-translate", "applied=" + string.Join(" | ", snapshot));
    }

    /// <summary>
    /// Real Thai text must come back as base64 audio longer than 100 characters; mime, character
    /// count, credits charged and balance are logged for diagnosis.
    /// </summary>
    private async Task TtsAsync(MacBrowserBridgeService bridge)
    {
        using var ext = new FakeExtension();
        if (!await ext.PairAsync(bridge.Server.Port)) { Result("FAIL", "tts.pair", "could not pair"); return; }
        var response = await ext.SendAsync(HttpMethod.Post, "tts-synthesize",
            "{\"text\":\"สวัสดีครับ วันนี้อากาศดีมาก เราไปเดินเล่นที่สวนกันเถอะ\"}");
        var body = JsonNode.Parse(response.Body);
        Check(response.Status == HttpStatusCode.OK && (body?["audio_base64"]?.GetValue<string>()?.Length ?? 0) > 100,
            "tts.relay", $"status={(int)response.Status} mime={body?["mime"]} chars={body?["chars"]} credits={body?["credits_charged"]} balanceAfter={body?["balance_after"]}");
    }

    /// <summary>
    /// Each planted tree holds only the marker files for one engine, so detection has to rest on
    /// those artifacts.
    /// </summary>
    private void Games()
    {
        // A synthetic installed game per engine. The inspector must detect each from its
        // artifacts alone — the same evidence a real game directory carries.
        var root = Path.Combine(Path.GetTempPath(), "tgt-games-" + _marker);
        Directory.CreateDirectory(root);
        // Creates any missing parent folders before writing, so deep bundle paths can be planted
        // in a single call.
        void Plant(string relativePath, string content)
        {
            var file = Path.Combine(root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, content);
        }
        Plant("RenPyGame.app/Contents/MacOS/RenPyGame", "#!");
        Plant("RenPyGame.app/Contents/Resources/autorun/game/script.rpyc", "x");
        Plant("RenPyGame.app/Contents/Resources/autorun/game/archive.rpa", "x");
        Plant("RenPyGame.app/Contents/Resources/autorun/renpy/__init__.py", "x");
        Plant("MzGame.app/Contents/Resources/app.nw/js/rmmz_core.js", "x");
        Plant("MzGame.app/Contents/Resources/app.nw/js/plugins.js", "var $plugins = [];");
        Plant("MzGame.app/Contents/Resources/app.nw/data/Map001.json", "{}");
        Plant("MzGame.app/Contents/Resources/app.nw/data/System.json", "{}");
        // The asar stub is four filler bytes followed by a header JSON with a "tyrano" entry under
        // "files".
        Plant("Tyrano.app/Contents/Resources/app.asar", "....{\"files\":{\"tyrano\":{}}}");
        Plant("UnityGame.app/Contents/Frameworks/UnityPlayer.dylib", "x");
        Plant("UnityGame.app/Contents/Frameworks/GameAssembly.dylib", "x");
        Plant("UnityGame.app/Contents/Resources/Data/il2cpp_data/Metadata/global-metadata.dat", "x");
        Plant("KiriKiri/game.exe", "MZ");
        Plant("KiriKiri/data.xp3", "XP3");

        var inspector = new MacGameInspector(_host.Logger.Info);
        // Only the Ren'Py rows expect HookText true; the second row starts at the executable
        // inside the bundle, so the inspector must walk up to the .app.
        var expectations = new (string App, string Engine, bool HookText)[]
        {
            ("RenPyGame.app", "Ren'Py", true),
            ("RenPyGame.app/Contents/MacOS/RenPyGame", "Ren'Py", true),   // from inside the bundle — must resolve
            ("MzGame.app", "RPG Maker MZ", false),
            ("Tyrano.app", "TyranoScript", false),
            ("UnityGame.app", "Unity (IL2CPP)", false),
            ("KiriKiri", "KiriKiri", false),
        };
        foreach (var (app, engine, hook) in expectations)
        {
            var info = inspector.Inspect(Path.Combine(root, app));
            // A null result makes pass false, which keeps the dereference of info.HookText on the
            // right side of && from being reached.
            var pass = info?.Engine == engine && info.HookText == hook;
            // Slashes in the path become underscores so that each check name stays a single token.
            Check(pass, $"games.{app.Replace('/', '_')}", $"engine={info?.Engine} hook={info?.HookText} renpyGame={info?.RenPyGameFolder} windowsOnly={info?.WindowsOnlyModes.Count} desc=\"{info?.DescriptionThai}\"");
        }
        // Cleanup is best effort, and a failed delete does not change any result.
        try { Directory.Delete(root, true); } catch { }
    }

    /// <summary>
    /// Runs the whole hook lifecycle against a minimal autorun bundle: detect, install, heartbeat,
    /// auth, say, overlay, dedupe, billing, uninstall.
    /// </summary>
    private async Task RenPyAsync()
    {
        // A macOS .app carrying autorun Ren'Py; the inspector must find it hook-capable.
        var root = Path.Combine(Path.GetTempPath(), "tgt-renpy-" + _marker);
        var gameDir = Path.Combine(root, "Hooky.app", "Contents", "Resources", "autorun", "game");
        Directory.CreateDirectory(gameDir);
        Directory.CreateDirectory(Path.Combine(root, "Hooky.app", "Contents", "Resources", "autorun", "renpy"));
        File.WriteAllText(Path.Combine(gameDir, "script.rpyc"), "x");

        var info = new MacGameInspector(_host.Logger.Info).Inspect(Path.Combine(root, "Hooky.app"));
        // Every later step needs a hook-capable info, so a failed detection ends the test here.
        if (info is null || !info.HookText) { Result("FAIL", "renpy.detect", "engine=" + info?.Engine); return; }

        var svc = new MacRenPyHookService(_host, _host.Logger.Info);
        var lines = new List<(string Original, string Translated)>();
        svc.LineTranslated += (o, t) => lines.Add((o, t));
        var started = await svc.StartAsync(info);
        // A successful install must write tgt_text_hook.rpy into the game folder with the live
        // port substituted and no "{PORT}" placeholder left.
        var hookFile = Path.Combine(gameDir, "tgt_text_hook.rpy");
        var hookBody = File.Exists(hookFile) ? await File.ReadAllTextAsync(hookFile) : "";
        Check(started && hookBody.Contains(svc.Port.ToString()) && !hookBody.Contains("{PORT}"), "renpy.install",
            $"port={svc.Port} hook={hookFile} scriptVersion={RenPyHookInstaller.GetInstalledScriptVersion(gameDir)} state={svc.State}");

        // The stored session supplies the token each hook call sends in the X-TGT-Token header.
        var session = RenPyHookSessionStore.Load(gameDir);
        using var http = new HttpClient();

        async Task<HttpStatusCode> RenPyCall(object payload)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{svc.Port}/hook/renpy")
            {
                Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
            };
            request.Headers.TryAddWithoutValidation("X-TGT-Token", session.Token);
            using var response = await http.SendAsync(request);
            return response.StatusCode;
        }

        var hb = await RenPyCall(new { kind = "heartbeat", text = "renpy 8.5 tgt_text_hook v5", timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        // The 300 ms pause gives the service time to process the heartbeat before its flag is
        // read.
        await Task.Delay(300);
        Check(svc.IsHeartbeatReceived, "renpy.heartbeat", $"status={(int)hb}");
        // A request with a wrong token must be refused with 401.
        using var unauthorized = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{svc.Port}/hook/renpy") { Content = new StringContent("{}") };
        unauthorized.Headers.TryAddWithoutValidation("X-TGT-Token", "wrong");
        using (var u = await http.SendAsync(unauthorized)) Check(u.StatusCode == HttpStatusCode.Unauthorized, "renpy.rejects-bad-token", $"status={(int)u.StatusCode}");
        var say = await RenPyCall(new { kind = "say", speaker = "Sylvie", text = "Are you ready to go home?", textHash = "h1", timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        // Polls for up to 15 s; it stops on the first translated line, or, when no translator is
        // configured, as soon as a line has been received.
        for (var i = 0; i < 60; i++) { await Task.Delay(250); lock (lines) if (lines.Count > 0) break; if (!_host.Translator.IsConfigured && svc.LinesReceived > 0) break; }
        (string Original, string Translated) first;
        lock (lines) first = lines.FirstOrDefault();
        // Signed out, exactly one line must be received and none translated; a test line is then
        // shown so the overlay check still has text.
        if (!_host.Session.IsAuthenticated)
        {
            // CREDITS contract: nothing consumes while signed out, so the line is received but NEVER translated.
            var ok = svc.LinesReceived == 1 && svc.LinesTranslated == 0;
            Check(ok, "renpy.line-received-signed-out", $"status={(int)say} received={svc.LinesReceived} translated={svc.LinesTranslated} (translate skipped: not signed in, nothing billed)");
            svc.ShowTestLine("ทดสอบ Overlay ของ Hook Text — บทพูดจากเกมจะแสดงตรงนี้");
        }
        else
        {
            // Signed in, the first translated line must contain at least one Thai character.
            Check(first.Translated?.Any(c => c >= 0x0E00 && c <= 0x0E7F) == true, "renpy.translate",
                $"status={(int)say} src=\"{first.Original}\" thai=\"{first.Translated}\" backendMode={MacRenPyHookService.BillingModeLabel} userMode={_host.Settings.TranslationMode}");
        }
        await Task.Delay(400);
        var overlay = svc.Overlay;
        // Needs an overlay that exists with its subtitle and chrome both visible and non-empty
        // text.
        var chromeVisible = overlay is not null && overlay.IsSubtitleVisible && overlay.ChromeVisible && overlay.CurrentText.Length > 0;
        Check(chromeVisible, "renpy.overlay-with-chrome", $"visible={overlay?.IsSubtitleVisible} chrome={overlay?.ChromeVisible} text=\"{overlay?.CurrentText}\" strip={overlay?.ChromeStripGlobalBounds}");

        // Dedupe: the same line within the window must not translate twice.
        var before = svc.LinesTranslated;
        // Same text and hash 900 ms later; after 1.5 s the translated count must be unchanged.
        await RenPyCall(new { kind = "say", speaker = "Sylvie", text = "Are you ready to go home?", textHash = "h1", timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 900 });
        await Task.Delay(1500);
        Check(svc.LinesTranslated == before, "renpy.dedupe", $"lines={svc.LinesTranslated}");

        // Billing: one credit at start, one more once past 1000 chars.
        var billing = new HookTextBillingSession(_host.Logger.Info);
        billing.Start("selftest", info.Path);
        billing.RegisterCharge(600); billing.RegisterCharge(600);
        var credits = billing.CreditsCharged;
        billing.End("selftest");
        Check(credits == 2, "renpy.billing-session", $"creditsAfter1200chars={credits} (1 at start + 1 past 1000)");

        // Stops the service and hides the overlay before uninstalling, then requires a reported
        // success and the hook file gone.
        svc.Stop("selftest_done");
        svc.Overlay?.HideImmediate();
        var uninstall = svc.Uninstall(info);
        Check(uninstall.Ok && !File.Exists(hookFile), "renpy.uninstall", $"ok={uninstall.Ok} reason={uninstall.Reason}");
        try { Directory.Delete(root, true); } catch { }
    }

    /// <summary>
    /// Reads the private _backendModeProvider field by reflection; the result is null when the
    /// field is missing or holds no Func&lt;string&gt;.
    /// </summary>
    private static Func<string>? ModeProviderOf(CloudTranslator t)
        => typeof(CloudTranslator).GetField("_backendModeProvider", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(t) as Func<string>;
}
