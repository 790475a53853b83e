/*
 * Test doubles and helpers for the Mac integrations, nested inside IntegrationsSupportEntry. Most
 * of them hold public fields that the caller fills in before use, and their methods either record
 * what happened (counters, captured strings, event lists) or return scripted answers. Two contexts
 * run a fake browser-extension loop against the bridge. The loop polls for a command, answers it
 * with canned JSON and stops on cancellation or on a transport exception. The other helpers stand
 * in for the clipboard, the patch-job API, a confirm prompt, the translator and OCR, so that
 * routing, timing and captured payloads can be checked.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using ThaiGameTranslator.App.Models;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.App.Services.RenPyHook;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Translate.Services;
using IO = System.IO;

namespace ThaiGameTranslator.Mac.Support;

public sealed partial class IntegrationsSupportEntry : ISupportEntry
{
    private sealed partial class RenPyHookCapture {
        /// <summary>
        /// Serializes body to JSON and posts it to the loopback Ren'Py hook endpoint on svc.Port.
        /// Only the status code is returned: the response body is never read, and send failures
        /// propagate to the caller.
        /// </summary>
        internal async System.Threading.Tasks.Task<System.Net.HttpStatusCode> PostAsync(object body)
        {
            System.Net.Http.HttpRequestMessage request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, $"http://127.0.0.1:{svc.Port}/hook/renpy")
            {
                Content = new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json")
            };
            // With no session an empty token is still sent, so the status shows how the endpoint
            // treats a blank token. TryAddWithoutValidation skips header format checks.
            request.Headers.TryAddWithoutValidation("X-TGT-Token", session?.Token ?? "");
            using (System.Net.Http.HttpResponseMessage response = await http.SendAsync(request))
            {
                return response.StatusCode;
            }
        }
    }

    /// <summary>
    /// Models a pasteboard as a change counter plus content. GetTypes and GetText count their
    /// reads, so a caller can tell whether the source fetched content or stopped at the change
    /// count, which is not counted.
    /// </summary>
    private sealed class ClipboardFake {
        public long change;
        public int typeReads;
        public System.Collections.Generic.IReadOnlyList<string> types;
        public int textReads;
        public string text;
        public int front;
        public ThaiGameTranslator.Mac.Services.Integrations.MacClipboardTextSource src;
        public ClipboardFake()
        {
        }
        internal long GetChangeCount()
        {
            return change;
        }
        internal System.Collections.Generic.IReadOnlyList<string> GetTypes()
        {
            typeReads++;
            return types;
        }
        internal string GetText()
        {
            textReads++;
            return text;
        }
        internal int GetFrontmostProcess()
        {
            return front;
        }
        /// <summary>
        /// The counter is bumped before the text is stored, and src.Poll runs synchronously, so the
        /// source sees the new count at once. For example, change goes 3→4 and Poll observes 4
        /// together with the new text. src must be set, or this throws NullReferenceException.
        /// </summary>
        internal void SetText(string t)
        {
            change++;
            text = t;
            src.Poll();
        }
    }

    /// <summary>
    /// Talks raw TCP so the Host header is sent exactly as given, letting the bridge's handling of
    /// arbitrary Host values be observed.
    /// </summary>
    private sealed class BridgeHelloClient
    {
        public ThaiGameTranslator.Mac.Services.Integrations.MacBrowserBridgeService bridge;
        public BridgeHelloClient()
        {
        }
        internal async System.Threading.Tasks.Task<string> SendHelloAsync(string host)
        {
            System.Net.Sockets.TcpClient tcp = new System.Net.Sockets.TcpClient();
            try
            {
                await tcp.ConnectAsync(System.Net.IPAddress.Loopback, bridge.Server.Port);
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();
                // The request has no Connection header. ReadToEndAsync below returns only when the
                // server closes the socket, so the call lasts until the bridge ends the
                // connection. ASCII encoding turns any non-ASCII host character into '?'.
                byte[] request = System.Text.Encoding.ASCII.GetBytes("GET /browser-bridge/hello HTTP/1.1\r\nHost: " + host + "\r\n\r\n");
                await stream.WriteAsync(request, default(System.Threading.CancellationToken));
                // The result is the whole raw HTTP response, including the status line and
                // headers, not just the body.
                return await new System.IO.StreamReader(stream).ReadToEndAsync();
            }
            finally
            {
                // Disposing in finally closes the socket even when connecting or reading throws.
                if (tcp != null)
                {
                    tcp.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Scripted patch-job backend. Each queue entry is either a response object or an Exception. An
    /// Exception becomes a faulted task rather than a synchronous throw, so the caller's await sees
    /// it as a failed request.
    /// </summary>
    private sealed class PatchJobFake {
        public int activeCalls;
        public System.Collections.Generic.Queue<object> active;
        public int jobCalls;
        public System.Collections.Generic.Queue<object> jobs;
        public System.DateTime now;
        public int changes;
        public System.Collections.Generic.List<ThaiGameTranslator.Mac.Services.Integrations.PatchFlowStatus> mzEvents;
        public PatchJobFake()
        {
        }
        internal System.Threading.Tasks.Task<ThaiGameTranslator.Api.Models.GamePatchActiveJobResponse> GetActiveJobAsync(System.Threading.CancellationToken _)
        {
            activeCalls++;
            // An empty active queue yields a default "no active job" response (false, null
            // summary). Polling can therefore run past the end of the script without failing.
            object item = ((active.Count > 0) ? active.Dequeue() : new ThaiGameTranslator.Api.Models.GamePatchActiveJobResponse(false, (ThaiGameTranslator.Api.Models.GamePatchActiveJobSummary)null));
            if (!(item is System.Exception ex))
            {
                return System.Threading.Tasks.Task.FromResult<ThaiGameTranslator.Api.Models.GamePatchActiveJobResponse>((ThaiGameTranslator.Api.Models.GamePatchActiveJobResponse)item);
            }
            return System.Threading.Tasks.Task.FromException<ThaiGameTranslator.Api.Models.GamePatchActiveJobResponse>(ex);
        }
        internal System.Threading.Tasks.Task<ThaiGameTranslator.Api.Models.GamePatchJobStatus> GetJobStatusAsync(string id, System.Threading.CancellationToken _)
        {
            jobCalls++;
            // Unlike the active queue, an empty jobs queue makes Dequeue throw
            // InvalidOperationException synchronously. The script must hold one entry per expected
            // status call.
            object item = jobs.Dequeue();
            if (!(item is System.Exception ex))
            {
                return System.Threading.Tasks.Task.FromResult<ThaiGameTranslator.Api.Models.GamePatchJobStatus>((ThaiGameTranslator.Api.Models.GamePatchJobStatus)item);
            }
            return System.Threading.Tasks.Task.FromException<ThaiGameTranslator.Api.Models.GamePatchJobStatus>(ex);
        }
        /// <summary>
        /// A fixed clock: time moves only when the caller changes now, which makes elapsed-time
        /// logic deterministic.
        /// </summary>
        internal System.DateTime GetNow()
        {
            return now;
        }
        internal void OnProgressChanged(ThaiGameTranslator.Mac.Services.Integrations.MacPatchJobProgress _)
        {
            changes++;
        }
        internal void OnFlowStatus(ThaiGameTranslator.Mac.Services.Integrations.PatchFlowStatus s)
        {
            // Adds are locked on the list itself, so a reader that also locks mzEvents sees a
            // consistent snapshot.
            lock (mzEvents)
            {
                mzEvents.Add(s);
            }
        }
    }

    private sealed class ConfirmPromptFake
    {
        public System.Collections.Generic.List<string> asked;
        public ConfirmPromptFake()
        {
        }
        /// <summary>
        /// Records title, ok and cancel joined by '|' (the body is left out) and always declines by
        /// returning false.
        /// </summary>
        internal System.Threading.Tasks.Task<bool> ConfirmAsync(string title, string body, string ok, string cancel)
        {
            asked.Add(title + "|" + ok + "|" + cancel);
            return System.Threading.Tasks.Task.FromResult(false);
        }
    }

    private sealed class ProbeRouteContext {
        public IntegrationsSupportEntry.FakeExtension ext;
        public int probes;
        public System.Threading.CancellationTokenSource cts;
        public ThaiGameTranslator.Core.Models.AppSettings settings;
        public ThaiGameTranslator.Mac.Services.Integrations.MacBrowserBridgeService bridge;
        public ThaiGameTranslator.Core.Models.BrowserTextMode savedMode;
        public ProbeRouteContext()
        {
        }
        /// <summary>
        /// Fake extension loop. It polls, backs off 100 ms on a non-OK status or when no command is
        /// pending, and posts a result for each command. Cancellation is checked only at the top of
        /// each pass, and any exception from either send ends the loop.
        /// </summary>
        internal async System.Threading.Tasks.Task RunProbeExtensionAsync()
        {
            while (!cts.IsCancellationRequested)
            {
                System.ValueTuple<System.Net.HttpStatusCode, string> poll;
                try
                {
                    poll = await ext.SendAsync(System.Net.Http.HttpMethod.Post, "poll", "{\"type\":\"poll\"}", true);
                }
                catch
                {
                    break;
                }
                if (poll.Item1 != System.Net.HttpStatusCode.OK)
                {
                    await System.Threading.Tasks.Task.Delay(100);
                    continue;
                }
                JsonNode command = JsonNode.Parse(poll.Item2);
                string id = command["commandId"]?.GetValue<string>();
                string type = command["type"]?.GetValue<string>() ?? string.Empty;
                if (id == null)
                {
                    await System.Threading.Tasks.Task.Delay(100);
                    continue;
                }
                object result = new { ok = true };
                // Any type containing "probe" (case-insensitive) is counted and answered with an
                // unsupported_url failure. Every other command gets a bare ok=true reply.
                if (type.Contains("probe", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Interlocked because TranslateWithModeAsync resets and reads this counter
                    // while the loop runs.
                    System.Threading.Interlocked.Increment(ref probes);
                    result = new { source = "browser_probe", ok = false, reason = "unsupported_url", url = "chrome://extensions/", page_kind = "unknown" };
                }
                try
                {
                    // Replies use the command_id/payload envelope, echoing the polled commandId.
                    await ext.SendAsync(System.Net.Http.HttpMethod.Post, "result", System.Text.Json.JsonSerializer.Serialize(new { command_id = id, payload = result }), true);
                }
                catch
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Sets the text mode on the UI thread, resets the probe counter after that, then times one
        /// active-tab translation. It returns the route result, the probes answered during the call
        /// and the elapsed milliseconds. For example, a route that issues two probe commands yields
        /// Probes=2.
        /// </summary>
        internal async System.Threading.Tasks.Task<(ThaiGameTranslator.Mac.Services.Integrations.DomRouteResult Result, int Probes, long Ms)> TranslateWithModeAsync(ThaiGameTranslator.Core.Models.BrowserTextMode mode)
        {
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => settings.BrowserTextMode = mode);
            System.Threading.Interlocked.Exchange(ref probes, 0);
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            ThaiGameTranslator.Mac.Services.Integrations.DomRouteResult route = await bridge.Dom.TranslateActiveTabAsync("Story", "Brave", cts.Token);
            return (route, System.Threading.Volatile.Read(ref probes), stopwatch.ElapsedMilliseconds);
        }
        internal ThaiGameTranslator.Core.Models.BrowserTextMode RestoreMode()
        {
            // Assigns directly rather than through the dispatcher and returns the restored value.
            return settings.BrowserTextMode = savedMode;
        }
    }

    private sealed class MangaOverlayContext {
        public IntegrationsSupportEntry.FakeExtension ext;
        public string mangaJson;
        public string commandJson;
        public System.Threading.CancellationTokenSource cts;
        public MangaOverlayContext()
        {
        }
        /// <summary>
        /// Same poll/answer loop as the probe context, but with page-specific replies. The first
        /// extract_text gets a one-paragraph novel page and is stored in commandJson. Later ones
        /// get a manga page with no blocks and a viewport rect. apply_manga_overlays is captured in
        /// mangaJson and reports one overlay applied.
        /// </summary>
        internal async System.Threading.Tasks.Task RunMangaExtensionAsync()
        {
            while (!cts.IsCancellationRequested)
            {
                System.ValueTuple<System.Net.HttpStatusCode, string> poll;
                try
                {
                    poll = await ext.SendAsync(System.Net.Http.HttpMethod.Post, "poll", "{\"type\":\"poll\"}", true);
                }
                catch
                {
                    break;
                }
                if (poll.Item1 != System.Net.HttpStatusCode.OK)
                {
                    await System.Threading.Tasks.Task.Delay(100);
                    continue;
                }
                System.Text.Json.Nodes.JsonNode command = System.Text.Json.Nodes.JsonNode.Parse(poll.Item2);
                // The null-conditional on command covers a poll body that parses to the JSON
                // literal null, which falls through to the 100 ms back-off.
                string id = command?["commandId"]?.GetValue<string>();
                string type = command?["type"]?.GetValue<string>() ?? string.Empty;
                if (id == null)
                {
                    await System.Threading.Tasks.Task.Delay(100);
                    continue;
                }
                object result = new { ok = true };
                if (type == "apply_manga_overlays")
                {
                    mangaJson = poll.Item2;
                    result = new { source = "browser_manga_overlay_apply", ok = true, applied = 1, group_id = "g" };
                }
                else if (type == "extract_text" && commandJson != null)
                {
                    result = new { source = "browser_dom", ok = true, url = "https://manga.example/ch1", device_pixel_ratio = 2.0, rect_coordinate_space = "screen", blocks = System.Array.Empty<object>(), coordinate_conversion = new { zoom = 1.0, warnings = System.Array.Empty<string>(), viewport_rect = new { x = 120.0, y = 80.0, width = 400.0, height = 100.0 } } };
                }
                else if (type == "extract_text")
                {
                    commandJson = poll.Item2;
                    result = new { source = "browser_dom", ok = true, url = "https://novel.example/12", title = "Chapter 12", device_pixel_ratio = 2.0, rect_coordinate_space = "screen", blocks = new object[1]
                    {
                        new { id = "dom_block_00", text = "Chapter 12: The storm arrives at night.", rect = new { x = 420, y = 620, width = 600, height = 60 }, kind = "paragraph", confidence = 1.0 }
                    } };
                }
                try
                {
                    await ext.SendAsync(System.Net.Http.HttpMethod.Post, "result", System.Text.Json.JsonSerializer.Serialize(new { command_id = id, payload = result }), true);
                }
                catch
                {
                    break;
                }
            }
        }
    }

    private sealed class RelayTranslatorFake {
        /// <summary>
        /// resolve and build are reflected methods invoked on owner._host.Translator. Both fields
        /// and owner must be set before use.
        /// </summary>
        public System.Reflection.MethodInfo resolve;
        public string sent;
        public System.Reflection.MethodInfo build;
        public string[] wiki;
        public IntegrationsSupportEntry owner;
        public RelayTranslatorFake()
        {
        }
        internal string InvokeResolve()
        {
            // Invoked with no arguments, so resolve must be a parameterless method whose return
            // value is a string.
            return (string)resolve.Invoke(owner._host.Translator, null);
        }
        /// <summary>
        /// Captures the text that would be translated and returns a fixed Thai result with
        /// BoxCache.Miss, so no real translation call happens.
        /// </summary>
        internal System.Threading.Tasks.Task<System.ValueTuple<ThaiGameTranslator.Translate.Services.AiTranslationResult, ThaiGameTranslator.Mac.Services.Integrations.MacBrowserRelayHandlers.BoxCache>> TranslateFirstPartAsync(ThaiGameTranslator.Core.Models.StyleProfile _, string text, string __, System.Threading.CancellationToken ___)
        {
            sent = text;
            return System.Threading.Tasks.Task.FromResult((new ThaiGameTranslator.Translate.Services.AiTranslationResult("คำแปลส่วนแรก", true, null), ThaiGameTranslator.Mac.Services.Integrations.MacBrowserRelayHandlers.BoxCache.Miss));
        }
        /// <summary>
        /// Builds a one-item batch tagged with textSource, runs the reflected build with
        /// ("general", "en", false) and returns the request's Origin. This shows how textSource
        /// maps to Origin.
        /// </summary>
        internal string BuildOrigin(string textSource)
        {
            System.Collections.Generic.List<ThaiGameTranslator.App.Services.CloudTranslationItem> items = new System.Collections.Generic.List<ThaiGameTranslator.App.Services.CloudTranslationItem>();
            items.Add(new ThaiGameTranslator.App.Services.CloudTranslationItem("p8-0", "Hello there.", "Hello there.", "en", null, null, textSource, null, null, null, null));
            TranslateBatchRequest request = (TranslateBatchRequest)build.Invoke(owner._host.Translator, new object[4] { items, "general", "en", false });
            return request.Origin;
        }
        internal System.Threading.Tasks.Task<System.ValueTuple<ThaiGameTranslator.Translate.Services.AiTranslationResult, ThaiGameTranslator.Mac.Services.Integrations.MacBrowserRelayHandlers.BoxCache>> TranslateOcrAsync(ThaiGameTranslator.Core.Models.StyleProfile _, string text, string __, System.Threading.CancellationToken ___)
        {
            sent = text;
            return System.Threading.Tasks.Task.FromResult((new ThaiGameTranslator.Translate.Services.AiTranslationResult("คำแปล OCR", true, null), ThaiGameTranslator.Mac.Services.Integrations.MacBrowserRelayHandlers.BoxCache.Miss));
        }
        internal System.Threading.Tasks.Task<ThaiGameTranslator.Mac.Services.Native.NativeOcrResult> RecognizeAsync(string path, ThaiGameTranslator.Mac.Services.Native.NativeOcrOptions _, System.Threading.CancellationToken __)
        {
            int width;
            int height;
            ThaiGameTranslator.Mac.Services.Integrations.MacBrowserOcrPreprocessor.TryReadSize(System.IO.File.ReadAllBytes(path), out width, out height);
            int lineHeight = height / wiki.Length;
            return System.Threading.Tasks.Task.FromResult(new ThaiGameTranslator.Mac.Services.Native.NativeOcrResult(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(wiki, delegate(string line, int index)
            {
                return new ThaiGameTranslator.Mac.Services.Native.NativeOcrRegion(line, 1.0, new ThaiGameTranslator.Mac.Services.Native.NativeRect(width * 0.02, index * lineHeight + lineHeight * 0.1, width * 0.95, lineHeight * 0.8)) { Line = index };
            })), 12.0, "accurate", null, new[] { "en-US" }, System.Array.Empty<string>(), width, height));
        }
    }

    private sealed class RelayBoxRunner {
        public ThaiGameTranslator.Mac.Services.Integrations.MacBrowserRelayHandlers relay;
        public IntegrationsSupportEntry owner;
        public RelayBoxRunner()
        {
        }
        /// <summary>
        /// Sends one DOM-sourced box through relay.OcrAsync. The page URL is built as a Wikipedia
        /// subdomain of pageLang, TabId is fixed at 99, and BoxId joins tag with owner._marker. The
        /// result is logged and returned together with the elapsed seconds.
        /// </summary>
        internal async System.Threading.Tasks.Task<System.ValueTuple<ThaiGameTranslator.Core.Models.BrowserOcrResponse, double>> TranslateBoxAsync(string tag, string text, string pageLang, string target, string mode = "general_free")
        {
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            ThaiGameTranslator.Core.Models.BrowserOcrResponse response = await relay.OcrAsync(new ThaiGameTranslator.Core.Models.BrowserOcrRequest
            {
                BoxId = "p9-" + tag + "-" + owner._marker,
                SourceKind = "browser_region_dom",
                DomSourceText = text,
                PageUrl = "https://" + pageLang + ".wikipedia.org/wiki/P9",
                TabId = 99,
                EffectiveLang = pageLang,
                TranslationMode = mode,
                SupportsPartialNotice = true,
                TargetLang = target
            }, System.Threading.CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
            // Stopping before the log call keeps the logging cost out of the measured time.
            stopwatch.Stop();
            // A null TranslatedText is replaced with an empty string before being passed to Short.
            owner.Log($"p9 box {tag}: {stopwatch.Elapsed.TotalSeconds:F1}s ok={response.Ok} code={response.ErrorCode} target={response.TargetLang} " + $"credits={response.CreditsUsed} cacheHit={response.CacheHit} notice=\"{response.Notice}\" text=\"{IntegrationsSupportEntry.Short(response.TranslatedText ?? string.Empty)}\"");
            return (response, stopwatch.Elapsed.TotalSeconds);
        }
    }
}
