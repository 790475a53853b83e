/*
 * Runs a command-line self-test of the browser bridge and related integrations when the
 * --integrations-selftest flag is given. RunAsync turns the arguments after the flag into a
 * marker, optional game and hold values and an ordered list of step names. It restores the account
 * session only when an account step is requested, starts either the app's shared bridge or an
 * isolated one, and runs each step in turn. Every check reports through Check and Result, which
 * log one PASS, FAIL or SKIP line tagged with the marker and count failures in _fails. A finally
 * block disposes the bridge, strips the fake extension's pairing rows, frees placeholder ports and
 * deletes the temporary folder, and the failure count becomes the return value.
 */
using System.Net;
using Avalonia.Controls.ApplicationLifetimes;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Services.Native;

namespace ThaiGameTranslator.Mac.Support;

public sealed partial class IntegrationsSupportEntry : ISupportEntry
{
    /// <summary>
    /// Set at the start of RunAsync; Log reads the logger from it, so nothing may log before
    /// RunAsync assigns it.
    /// </summary>
    private MacAppHost _host = null!;
    /// <summary>
    /// Number of FAIL results so far; only Result increments it, and RunAsync returns it, so
    /// skipped steps never add to it.
    /// </summary>
    private int _fails;

    public string Flag => "--integrations-selftest";

    /// <summary>
    /// Arguments after the flag are key=value options, the bare word allow-concurrent, or step
    /// names. For example "--integrations-selftest hold=30 bridge" runs bridge and then an appended
    /// hold step with 30, and because hold is present the shared bridge is used.
    /// </summary>
    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        _host = host;
        // Only the arguments after the flag are considered, so app arguments placed before it are
        // ignored here.
        var start = ISupportEntry.IndexOfFlag(args, Flag);
        var rest = args.Skip(start + 1).ToList();
        // The [7..] slice drops the seven characters of "marker="; without one, a marker such as
        // t143005 is built from the local time, and it tags every log line and names the temporary
        // folder.
        _marker = rest.FirstOrDefault(a => a.StartsWith("marker=", StringComparison.Ordinal))?[7..]
                  ?? $"t{DateTime.Now:HHmmss}";
        // "game=" and "hold=" are five characters long, hence [5..]; each value stays null when
        // its option is absent.
        var game = rest.FirstOrDefault(a => a.StartsWith("game=", StringComparison.Ordinal))?[5..];
        var holdArg = rest.FirstOrDefault(a => a.StartsWith("hold=", StringComparison.Ordinal))?[5..];
        var concurrent = rest.Contains("allow-concurrent");
        // A step is any remaining word with no '=' that does not start with "--"; restart,
        // showtest and allow-concurrent are treated as flags rather than steps. Order is kept and
        // a repeated name runs again.
        var steps = rest.Where(a => !a.Contains('=') && !a.StartsWith("--", StringComparison.Ordinal)
                                    && a is not ("restart" or "showtest" or "allow-concurrent")).ToList();
        if (steps.Count == 0)
        {
            // With no step named, the default list runs.
            steps = DefaultSteps.ToList();
        }
        // A hold= value on its own implies a hold step, appended last; it is not added when tab is
        // present because tab consumes the same value.
        if (holdArg != null && !steps.Contains("hold") && !steps.Contains("tab"))
        {
            steps.Add("hold");
        }

        // The logged list is the final one, after defaults and the implied hold.
        Log($"start steps={string.Join(',', steps)} pid={Environment.ProcessId}");

        // The session is restored before the bridge starts, and only when an account step runs.
        var skipped = new HashSet<string>();
        if (steps.Any(AccountSteps.Contains))
        {
            var others = MacProcesses.OtherAppInstances();
            if (others.Count > 0 && !concurrent)
            {
                // A second instance restoring at the same time can invalidate the refresh token
                // the other one still holds.
                foreach (var step in steps.Where(AccountSteps.Contains))
                {
                    // Skipped steps stay in the list and are later reported as SKIP, not FAIL.
                    skipped.Add(step);
                }
                Log("session NOT restored: other CyvoVik instances running pids="
                    + string.Join(',', others.Select(o => o.Pid))
                    + " (refresh-token rotation race) — account steps skipped; pass allow-concurrent to override");
            }
            else
            {
                // The restore gets ten seconds; a timeout or any other exception is only logged
                // and is not counted as a failure, so account steps then run without a restored
                // session.
                using var restore = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                try
                {
                    var restored = await host.Session.TryRestoreAsync(restore.Token);
                    Log($"session restored={restored}");
                }
                catch (Exception error)
                {
                    Log("session restore failed " + error.Message);
                }
            }
        }
        else
        {
            Log("session not restored (no account step)");
        }

        // A single tab or hold step switches the whole run to real mode, which changes the bridge
        // every other step uses.
        var real = steps.Any(s => s is "tab" or "hold");

        // In isolated mode the fixed discovery ports are occupied by placeholders; in real mode
        // discovery is left untouched and tested through.
        var blockers = real ? new List<System.Net.Sockets.TcpListener>() : HoldDiscoveryPorts();

        // Real mode uses the app's own shared bridge; isolated mode gets its own instance with
        // its state in a temporary folder.
        var isoDir = Path.Combine(Path.GetTempPath(), "tgt-bridge-" + _marker);
        // The folder is created in both modes, and the finally block tries to delete it in both.
        Directory.CreateDirectory(isoDir);
        var bridge = real
            ? MacBrowserBridgeService.GetOrCreate(host)
            : MacBrowserBridgeService.CreateIsolated(host, isoDir);
        await bridge.StartAsync();
        // placeholders is the number of discovery ports actually held, which is 0 in real mode.
        Log($"bridge mode={(real ? "shared" : "isolated")} url={bridge.Server.BridgeUrl} placeholders={blockers.Count}");

        try
        {
            // Steps run one after another in the given order and share this one bridge, so
            // whatever a step leaves on it is seen by the next.
            foreach (var step in steps)
            {
                if (skipped.Contains(step))
                {
                    Result("SKIP", step, "account step skipped (another app instance is running)");
                    continue;
                }
                // A step that throws is logged as FAIL under its own name and the loop continues
                // with the next step.
                try
                {
                    switch (step)
                    {
                        case "billing-identity":
                            await BillingIdentityAsync();
                            break;
                        case "repair":
                            Repair();
                            break;
                        case "hook-hotkey":
                            await HookHotkeyAsync();
                            break;
                        case "game-clear":
                            await GameClearAsync();
                            break;
                        case "game-modes":
                            await GameModesAsync();
                            break;
                        case "hook-session":
                            await HookSessionAsync();
                            break;
                        case "clipboard-source":
                            await ClipboardSourceAsync();
                            break;
                        case "ax-source":
                            await AxSourceAsync();
                            break;
                        case "patch-tracker":
                            await PatchTrackerAsync();
                            break;
                        case "ocr-learning":
                            await OcrLearningAsync();
                            break;
                        case "hook-consent":
                            await HookConsentAsync();
                            break;
                        case "dom-probe":
                            await DomProbeAsync(bridge);
                            break;
                        case "dom-memory":
                            await DomMemoryAsync(bridge);
                            break;
                        case "open-offthread":
                            await OpenOffThreadAsync();
                            break;
                        case "p5-ocr":
                            await BrowserOcrPipelineAsync();
                            break;
                        case "p5-region-text":
                            await RegionTextAsync(bridge);
                            break;
                        case "p5-dom-mascot":
                            await DomMascotAsync(bridge);
                            break;
                        case "p5-recovery":
                            await PatchRecoveryAsync();
                            break;
                        // p5 runs the four p5-* steps in this order; an exception in one stops the
                        // remaining ones and is reported once under the name p5.
                        case "p5":
                            await BrowserOcrPipelineAsync();
                            await RegionTextAsync(bridge);
                            await DomMascotAsync(bridge);
                            await PatchRecoveryAsync();
                            break;
                        // p8 and p9 are short aliases for the relay steps named beside them.
                        case "p8-relay-cap":
                        case "p8":
                            await RelayCapAsync();
                            break;
                        case "p9-relay-live":
                        case "p9":
                            await RelayLiveAsync();
                            break;
                        case "process-match":
                            await ProcessMatchAsync();
                            break;
                        case "loopback":
                            await LoopbackAsync(bridge);
                            break;
                        case "crop-dpr":
                            await CropDprAsync(bridge);
                            break;
                        case "ocr-langs":
                            OcrLangs();
                            break;
                        case "asar-shim":
                            await AsarShimAsync();
                            break;
                        case "patch-jobs":
                            await PatchJobsAsync();
                            break;
                        case "dialog-ui":
                            await DialogUiAsync(game);
                            break;
                        case "bridge":
                            await BridgeAsync(bridge);
                            break;
                        case "chip":
                            Chip();
                            break;
                        case "relays":
                            await RelaysAsync(bridge);
                            break;
                        case "games":
                            Games();
                            break;
                        case "renpy":
                            await RenPyAsync();
                            break;
                        case "ocr":
                            await OcrAsync(bridge);
                            break;
                        case "dom":
                            await DomAsync(bridge);
                            break;
                        case "tts":
                            await TtsAsync(bridge);
                            break;
                        case "renpy-live":
                            await RenPyLiveAsync(game);
                            break;
                        case "hold":
                            // hold and tab use the hold= value when it parses as an integer and 90
                            // otherwise, including when hold= is missing.
                            await HoldAsync(bridge, int.TryParse(holdArg, out var h) ? h : 90);
                            break;
                        case "tab":
                            await TabAsync(bridge, int.TryParse(holdArg, out var d) ? d : 90);
                            break;
                        case "mz":
                            await MzAsync(false);
                            break;
                        case "tyrano":
                            await TyranoAsync();
                            break;
                        case "chip-ui":
                            await ChipUiAsync();
                            break;
                        case "game-ui":
                            await GameUiAsync(game);
                            break;
                        case "mz-install":
                            await MzAsync(true);
                            break;
                        // An unknown step name is reported as SKIP and does not raise the failure
                        // count, so a misspelt step does not fail the run.
                        default:
                            Result("SKIP", step, "unknown step");
                            break;
                    }
                }
                catch (Exception error)
                {
                    // Only the exception's type name and message are kept, not its stack trace.
                    Result("FAIL", step, "threw " + error.GetType().Name + ": " + error.Message);
                }
            }
        }
        finally
        {
            // The pairing file path is read before Dispose so the cleanup still has it; the fake
            // rows are then removed from that file in both modes, shared bridge included.
            var pairingFile = bridge.PairingStore?.FilePath;
            bridge.Dispose();
            RemoveFakePairing(pairingFile);
            // Stopping the placeholder listeners frees the discovery ports again; errors from a
            // listener already closed are ignored.
            foreach (var blocker in blockers)
            {
                try { blocker.Stop(); } catch { /* already gone */ }
            }
            try { Directory.Delete(isoDir, recursive: true); } catch { /* fine */ }
        }
        Log($"done fails={_fails}");
        // 0 means every check passed or was skipped.
        return _fails;
    }

    /// <summary>
    /// Binds a loopback listener with a backlog of one on each of the 24 ports from 51787 to 51810
    /// and returns those that started, keeping them occupied while the isolated run lasts.
    /// </summary>
    private static List<System.Net.Sockets.TcpListener> HoldDiscoveryPorts()
    {
        var held = new List<System.Net.Sockets.TcpListener>();
        for (var port = 51787; port <= 51810; port++)
        {
            try
            {
                var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, port);
                // Start throws when the port cannot be bound, and that port is simply left out of
                // the returned list.
                listener.Start(1);
                held.Add(listener);
            }
            catch (Exception)
            {
                // Port busy (e.g. the app's own instance, or a leftover). Leave it.
            }
        }
        return held;
    }

    /// <summary>
    /// Removes the pairing rows the selftest's fake extension left in the pairing file;
    /// rows of any other extension stay.
    /// </summary>
    private void RemoveFakePairing(string path)
    {
        try
        {
            // A null path or a missing file means there is nothing to clean.
            if (path == null || !File.Exists(path))
            {
                return;
            }
            // The file must parse as a JSON object; a parse error, or a literal null, ends in the
            // catch below and is only logged.
            var root = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            // Without a paired_extensions array the file is left untouched.
            if (root["paired_extensions"] is not System.Text.Json.Nodes.JsonArray rows)
            {
                return;
            }
            // Rows match only on the fake extension's id, the same id the CORS preflight check
            // sends; a row whose extension_id is not a string makes GetValue throw, which ends the
            // cleanup in the log.
            var removed = rows
                .Where(r => r?["extension_id"]?.GetValue<string>() == "abcdefghijklmnopabcdefghijklmnop")
                .ToList();
            // When nothing matches, the file is not rewritten at all.
            if (removed.Count == 0)
            {
                return;
            }
            foreach (var row in removed)
            {
                rows.Remove(row);
            }
            // The new content goes to a sibling .tmp file, is restricted to the owner and only
            // then replaces the original by an overwriting move, so the permissions are set before
            // the file takes the pairing file's place.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            MacPairingTokenProtector.RestrictToOwner(tmp);
            File.Move(tmp, path, true);
            // The logged number is how many rows were removed.
            Log($"cleanup removed fake pairing rows={removed.Count}");
        }
        catch (Exception error)
        {
            Log("cleanup failed " + error.Message);
        }
    }

    /// <summary>
    /// Every line carries the "[mac-bridge] selftest" prefix and the run's marker, so one run's
    /// lines can be picked out of the shared log.
    /// </summary>
    private void Log(string msg) => _host.Logger.Info("[mac-bridge] selftest " + _marker + " " + msg);

    private void Result(string verdict, string check, string evidence)
    {
        // Only the verdict FAIL counts; PASS and SKIP are logged and nothing more.
        if (verdict == "FAIL")
        {
            _fails++;
        }
        Log($"{verdict} {check}: {evidence}");
    }

    /// <summary>
    /// Turns a condition into PASS or FAIL under the given check name, with the evidence logged
    /// either way.
    /// </summary>
    private void Check(bool ok, string check, string evidence) => Result(ok ? "PASS" : "FAIL", check, evidence);

    // ----------------------------------------------------------------- bridge

    private async Task BridgeAsync(MacBrowserBridgeService bridge)
    {
        // Checks, in order, listening, pairing storage, pairing over HTTP, token checks, a command
        // round trip, window recognition, chunked bodies and CORS; the checks after pairing send
        // the token that ext obtains.
        var server = bridge.Server;
        // The port must lie between 51787 and 52000 inclusive.
        Check(server.IsRunning && server.Port >= 51787 && server.Port <= 52000,
            "bridge.listen", $"url={server.BridgeUrl} bridgeId={server.BridgeId}");

        var pairingFile = bridge.PairingStore?.FilePath ?? string.Empty;
        var onDisk = File.Exists(pairingFile) ? await File.ReadAllTextAsync(pairingFile) : string.Empty;
        // On Windows the mode is taken as 0, so this check cannot pass there; elsewhere the file
        // must be exactly owner read and write, logged in octal as 600.
        var mode = File.Exists(pairingFile) && !OperatingSystem.IsWindows()
            ? File.GetUnixFileMode(pairingFile)
            : (UnixFileMode)0;
        // The session token must not appear verbatim in the file, so the stored form has to differ
        // from the plain token.
        Check(onDisk.Length > 0
              && !onDisk.Contains(server.SessionToken, StringComparison.Ordinal)
              && mode == (UnixFileMode.UserRead | UnixFileMode.UserWrite),
            "bridge.pairing-file",
            $"path={pairingFile} mode={Convert.ToString((int)mode, 8)} plaintextTokenInFile={onDisk.Contains(server.SessionToken)} keySource={bridge.Protector.KeySource}");

        // Reloading the pairing file must give back the same token, not a new one.
        var reread = new BrowserBridgePairingStore(pairingFile, new MacPairingTokenProtector(Path.GetDirectoryName(pairingFile)!));
        // A second store with its own protector over the same folder must read back the existing
        // entry; WasCreated being true would mean a new token had been minted.
        var loaded = reread.LoadOrCreate();
        Check(!loaded.WasCreated && loaded.PlainToken == server.SessionToken,
            "bridge.token-persists", $"wasCreated={loaded.WasCreated} sameToken={loaded.PlainToken == server.SessionToken}");

        // The fake extension is disposed when BridgeAsync returns.
        using var ext = new FakeExtension();

        // A fresh HttpClient with no session header is used, since hello needs no pairing; the
        // evidence keeps at most 160 characters.
        var hello = await new HttpClient().GetStringAsync(server.BridgeUrl + "/browser-bridge/hello");
        Check(hello.Contains("\"autoPairEndpoint\":\"/browser-bridge/auto-pair\"", StringComparison.Ordinal),
            "bridge.hello", hello.Length > 160 ? hello[..160] : hello);

        // A browser page can reach the loopback port; it must get nothing, least of all the token.
        var evil = new HttpRequestMessage(HttpMethod.Post, server.BridgeUrl + "/browser-bridge/auto-pair")
        {
            Content = new StringContent("{\"extension_id\":\"x\"}", System.Text.Encoding.UTF8, "application/json"),
        };
        // The web Origin header is what must cause the refusal; any status of 400 or above passes.
        evil.Headers.TryAddWithoutValidation("Origin", "https://evil.example");
        using (var response = await ext.Http.SendAsync(evil))
        {
            Check((int)response.StatusCode >= 400, "bridge.auto-pair-rejects-web-origin", $"status={(int)response.StatusCode}");
        }

        // Pairing fills ext.Token, which the later authenticated requests send.
        var paired = await ext.PairAsync(server.Port);
        Check(paired && ext.Token == server.SessionToken,
            "bridge.auto-pair", $"tokenLen={ext.Token.Length} matches={ext.Token == server.SessionToken}");

        // A wrong token on an authenticated endpoint is a 401.
        var rude = new HttpRequestMessage(HttpMethod.Post, server.BridgeUrl + "/browser-bridge/poll");
        rude.Headers.TryAddWithoutValidation("X-TGT-Session", "nope");
        using (var response = await ext.Http.SendAsync(rude))
        {
            Check(response.StatusCode == HttpStatusCode.Unauthorized, "bridge.rejects-bad-token", $"status={(int)response.StatusCode}");
        }

        // Empty poll (extension -> app): nothing queued yet.
        var emptyPoll = await ext.SendAsync(HttpMethod.Post, "poll", "{\"type\":\"poll\"}", true);
        // 204 No Content is the answer for an empty queue.
        Check(emptyPoll.Status == HttpStatusCode.NoContent, "bridge.poll-empty", $"status={(int)emptyPoll.Status}");
        await Task.Delay(300); // fire-and-forget state push from the handler

        // The 300 ms wait above gives the handler's background state update time to land before
        // this read.
        Check(bridge.IsConnected && bridge.State.Current.State == BrowserExtensionState.Connected,
            "bridge.connected-state", $"state={bridge.State.Current.State} ui={bridge.ResolveUiState()} ext={bridge.State.Current.ExtensionId}");

        // Round-trip a queued command through the real endpoints: the extension polls it out
        // and posts the result with its applied count; the awaiter must resolve with it.
        var id = server.QueueClearTranslationsCommand();
        // The poll must hand back the queued command, whose commandId has to equal the id the
        // queue call returned.
        var commandPoll = await ext.SendAsync(HttpMethod.Post, "poll", "{\"type\":\"poll\"}", true);
        var cmdNode = System.Text.Json.Nodes.JsonNode.Parse(commandPoll.Body);
        var gotId = cmdNode?["commandId"]?.GetValue<string>();
        // The waiter is started before the result is posted, so it is already waiting when the
        // result arrives; after five seconds it may yield null, hence the ?. below.
        var waiter = server.WaitForApplyResultAsync(id, TimeSpan.FromSeconds(5));
        var post = await ext.SendAsync(HttpMethod.Post, "result",
            System.Text.Json.JsonSerializer.Serialize(new { command_id = id, payload = new { type = "apply_translations", ok = true, applied = 3, errors = Array.Empty<string>() } }), true);
        var result = await waiter;
        Check(gotId == id && post.Status == HttpStatusCode.OK && result?.Applied == 3,
            "bridge.command-roundtrip",
            $"type={cmdNode?["type"]} postStatus={(int)post.Status} applied={result?.Applied}");

        // Browser windows are recognised; a non-browser window is refused.
        var chromeTarget = MacBrowserBridgeService.Describe(new NativeWindow(1, 2, "com.google.Chrome", "Google Chrome", "Example", default));
        var unknownTarget = MacBrowserBridgeService.Describe(new { AppName = "Brave Browser", Title = "x" });
        // Both described targets must be accepted and the third, another known browser id and
        // name, refused.
        Check(MacBrowserApps.IsSupportedBrowser(chromeTarget.Item1, chromeTarget.Item2)
              && MacBrowserApps.IsSupportedBrowser(unknownTarget.Item1, unknownTarget.Item2)
              && !MacBrowserApps.IsSupportedBrowser("com.apple.Safari", "Safari"),
            "bridge.browser-target-recognition",
            $"chrome={chromeTarget.Item1} anon={unknownTarget.Item2}");
        // A window of a non-browser app must make TryTranslateTabAsync return false rather than
        // throw.
        var notBrowser = await bridge.TryTranslateTabAsync(new { AppName = "TextEdit" }, CancellationToken.None);
        Check(!notBrowser, "bridge.try-translate-non-browser", "returns false for TextEdit");

        // A chunked POST must be accepted and its body read exactly.
        using (var chunkClient = new System.Net.Sockets.TcpClient())
        {
            // A raw socket is used so the request can be framed by hand with Transfer-Encoding:
            // chunked.
            await chunkClient.ConnectAsync(IPAddress.Loopback, server.Port);
            var stream = chunkClient.GetStream();
            var payload = "{\"tab_id\":9,\"url\":\"https://example.kr/a\",\"trigger\":\"source_select\"}";
            // The chunk size is the UTF-8 byte count in hex: this 67-byte payload gives "43", then
            // the data, then the zero-length chunk that ends the body.
            var framed = $"{System.Text.Encoding.UTF8.GetByteCount(payload):X}\r\n{payload}\r\n0\r\n\r\n";
            var request = $"POST /browser-bridge/page-language HTTP/1.1\r\nHost: 127.0.0.1:{server.Port}\r\nX-TGT-Session: {ext.Token}\r\n"
                          + $"Content-Type: application/json\r\nTransfer-Encoding: chunked\r\n\r\n{framed}";
            var requestBytes = System.Text.Encoding.UTF8.GetBytes(request);
            await stream.WriteAsync(requestBytes);
            // ReadToEndAsync returns only once the server closes the connection.
            var responseText = await new StreamReader(stream).ReadToEndAsync();
            // The response must be 200, and for this .kr page address it must carry effective_lang
            // ko.
            Check(responseText.StartsWith("HTTP/1.1 200", StringComparison.Ordinal) && responseText.Contains("\"effective_lang\":\"ko\"", StringComparison.Ordinal),
                "bridge.chunked-request", Short(responseText.Replace("\r\n", " | ")));
        }

        // Extension fetches from chrome-extension://<id> with the session header, so the
        // preflight must allow it; the echoed origin must be the extension's, never "*".
        var preflight = new HttpRequestMessage(HttpMethod.Options, server.BridgeUrl + "/browser-bridge/poll");
        // The same fake extension id whose rows RemoveFakePairing deletes afterwards.
        preflight.Headers.TryAddWithoutValidation("Origin", "chrome-extension://abcdefghijklmnopabcdefghijklmnop");
        using (var response = await ext.Http.SendAsync(preflight))
        {
            // The echoed Allow-Origin must start with the extension origin scheme, which rules out
            // a wildcard.
            Check(response.StatusCode == HttpStatusCode.NoContent
                  && response.Headers.TryGetValues("Access-Control-Allow-Origin", out var origins)
                  && origins.First().StartsWith("chrome-extension://"),
                "bridge.cors-preflight", $"status={(int)response.StatusCode}");
        }

        // Only a null default browser fails; whether it is supported and whether the extension is
        // installed locally are just logged.
        var defaultBrowser = MacBrowserApps.DefaultBrowserBundleId();
        Check(defaultBrowser != null, "bridge.default-browser",
            $"bundleId={defaultBrowser} supported={MacBrowserApps.IsSupportedBundleId(defaultBrowser)} installedLocally={MacBrowserApps.IsExtensionInstalledLocally()}");
    }

    /// <summary>
    /// Checks ExtensionChipPresenter against a fixed table: for each UI state the title, the action
    /// label (null meaning no button) and whether the install button shows must all match, each
    /// logged as chip.&lt;state&gt;.
    /// </summary>
    private void Chip()
    {
        foreach (var (state, title, action, showInstall) in new[]
        {
            (ExtensionUiState.NotInstalled, "ยังไม่ได้ติดตั้ง Extension", "ติดตั้ง Extension", false),
            (ExtensionUiState.InstalledNotConnected, "Extension ยังไม่เชื่อมต่อ", "เชื่อมต่อใหม่", true),
            (ExtensionUiState.Connected, "Extension เชื่อมต่อแล้ว", (string?)null, false),
            (ExtensionUiState.Disconnected, "Extension ไม่ตอบสนอง", "เชื่อมต่อใหม่", true),
            (ExtensionUiState.Error, "Extension มีปัญหา", "ลองอีกครั้ง", true),
            (ExtensionUiState.Checking, "กำลังตรวจสอบ Extension", (string?)null, true),
        })
        {
            // Map gets null as its second argument for every row.
            var c = ExtensionChipPresenter.Map(state, null);
            Check(c.Title == title && c.ActionLabel == action && c.ShowInstallButton == showInstall,
                $"chip.{state}", $"title=\"{c.Title}\" button=\"{c.ActionLabel}\" install={c.ShowInstallButton} dot={c.DotHex}");
        }

        // Early in a launch the chip must show "checking" rather than "not installed"; later it
        // may say "not installed", and an extension that was connected before reads as
        // disconnected instead.
        var fresh = new BrowserExtensionConnectionSnapshot(BrowserExtensionState.Unknown, DateTime.MinValue, "", null, null, "initial");
        // Resolve gets a snapshot, a callback giving the detected install state, whether the
        // extension was ever connected, the grace time elapsed in milliseconds and the failed
        // attempts. At 2,000 ms with no failures Checking must win over the callback's
        // NotInstalled; at 12,000 ms after 6 failures NotInstalled passes through.
        var early = ExtensionChipPresenter.Resolve(fresh, () => ExtensionUiState.NotInstalled, everConnected: false, graceElapsedMs: 2_000, failedAttempts: 0);
        var late = ExtensionChipPresenter.Resolve(fresh, () => ExtensionUiState.NotInstalled, everConnected: false, graceElapsedMs: 12_000, failedAttempts: 6);
        // The record copy changes only State to Disconnected; with everConnected true the same
        // late timing must give Disconnected rather than NotInstalled.
        var reconnect = ExtensionChipPresenter.Resolve(fresh with { State = BrowserExtensionState.Disconnected },
            () => ExtensionUiState.NotInstalled, everConnected: true, graceElapsedMs: 12_000, failedAttempts: 6);
        Check(early == ExtensionUiState.Checking && late == ExtensionUiState.NotInstalled && reconnect == ExtensionUiState.Disconnected,
            "chip.grace-gate", $"early={early} late={late} everConnectedNotInstalled={reconnect}");
    }
}
