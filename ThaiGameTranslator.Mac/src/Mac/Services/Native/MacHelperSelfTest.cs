/*
 * Runs a fixed sequence of live checks against the native helper binary, logs one PASS, WARN, FAIL
 * or SKIP line per check and returns how many checks failed. Each check runs inside Step, which
 * times it and turns any exception into a FAIL. LineOut is the only place failures is counted.
 * Later checks reuse what earlier ones stored in shared locals (perms, displays, windows, front,
 * rectShot, windowShot) to pick capture targets, OCR input and whether to start the microphone.
 * Output files go to a temporary folder named after the marker, which is deleted only when nothing
 * failed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace ThaiGameTranslator.Mac.Services.Native;

/// <summary>
/// In-process exercise of every contract verb against the real <c>tgt-helper</c>.
/// Returns the number of checks that failed.
/// </summary>
public static class MacHelperSelfTest
{
    /// <summary>
    /// A null marker becomes "nt-" plus six hex characters, and a null helper becomes
    /// MacHelper.Shared once the binary is found; only FAIL verdicts add to the returned count.
    /// </summary>
    public static async Task<int> RunAsync(Action<string> log, string? marker = null,
        MacHelper? helper = null, CancellationToken ct = default)
    {
        // The marker is in every log line and in the output folder name, so the lines and files of
        // one run can be matched.
        marker ??= "nt-" + Guid.NewGuid().ToString("N")[..6];
        int failures = 0;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Only the exact verdict "FAIL" increments failures; WARN, SKIP and PASS are logged
        // without affecting the result.
        void LineOut(string verdict, string check, string evidence)
        {
            if (verdict == "FAIL") failures++;
            log($"[mac-native] selftest {marker} {verdict} {check}: {evidence}");
        }
        // Any exception from body, including cancellation through ct, is logged as a FAIL with the
        // elapsed time, so the run continues with the next check instead of aborting; a
        // MacHelperException also puts its Code in front of the message.
        async Task Step(string name, Func<Task<(string Verdict, string Evidence)>> body)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                var (verdict, evidence) = await body().ConfigureAwait(false);
                LineOut(verdict, name, $"{evidence} [{sw.ElapsedMilliseconds} ms]");
            }
            catch (Exception ex)
            {
                string code = ex is MacHelperException mhe ? mhe.Code + ": " : "";
                LineOut("FAIL", name, $"{code}{ex.Message} [{sw.ElapsedMilliseconds} ms]");
            }
        }

        // Created up front so every OutPath handed to the helper points into an existing folder.
        string outDir = Path.Combine(Path.GetTempPath(), "tgt-helper-selftest-" + marker);
        Directory.CreateDirectory(outDir);
        // Without a binary the run stops here with exactly one failure, and helper is never
        // resolved.
        string? bin = MacHelper.FindHelperBinary();
        if (bin == null)
        {
            LineOut("FAIL", "locate", "tgt-helper not found in " + AppContext.BaseDirectory);
            return failures;
        }
        LineOut("PASS", "locate", bin);
        helper ??= MacHelper.Shared;

        // Stays null if the permissions step throws; the responsible step then reports WARN and
        // the microphone check is skipped.
        NativePermissions? perms = null;
        await Step("hello", async () =>
        {
            NativeHello h = await helper.HelloAsync(ct);
            return ("PASS", $"v{h.Version} pid={h.Pid} parent={h.ParentPid} os={h.Os}");
        });
        await Step("permissions", async () =>
        {
            perms = await helper.GetPermissionsAsync(ct);
            return ("PASS", $"screenRecording={perms.ScreenRecording} accessibility={perms.Accessibility} " +
                            $"microphone={perms.Microphone}");
        });

        await Step("responsible", () =>
        {
            // A spawned child is "responsible" to its launching app, so when we are running out of
            // the bundle the helper must report our own pid as responsible.
            int appPid = Environment.ProcessId;
            // Verdicts: the responsible pid equals ours gives PASS; a mismatch while running
            // inside an app bundle gives FAIL; a mismatch otherwise, such as when launched from a
            // terminal, gives WARN.
            if (perms?.ResponsiblePid is not int r) return Task.FromResult(("WARN", "responsible pid unavailable on this OS"));
            bool andAppPid = r == appPid;
            string appPath = Environment.ProcessPath ?? "?";
            // Being inside a bundle is detected only by this substring in the executable path.
            bool fromBundle = appPath.Contains(".app/Contents/MacOS/", StringComparison.Ordinal);
            string verdict = andAppPid ? "PASS" : fromBundle ? "FAIL" : "WARN";
            return Task.FromResult((verdict,
                $"responsible={perms.ResponsiblePid} ({perms.ResponsiblePath}) app={appPid} ({appPath})" +
                (andAppPid ? "" : fromBundle ? "" : " — not running from the bundle, so a terminal is responsible")));
        });

        // Starts empty, so if the displays step throws, later code sees no display and skips
        // capture-rect.
        IReadOnlyList<NativeDisplay> displays = Array.Empty<NativeDisplay>();
        await Step("displays", async () =>
        {
            displays = await helper.GetDisplaysAsync(ct);
            NativeDisplay? main = displays.FirstOrDefault(d => d.IsMain);
            // Fails when no displays are returned or when none of them has IsMain set.
            string verdict = displays.Count > 0 && main != null ? "PASS" : "FAIL";
            return (verdict, string.Join("; ", displays.Select(d =>
                $"#{d.Id} {d.Name} {d.Bounds} scale={d.Scale.ToString(inv)}{(d.IsMain ? " main" : "")}")));
        });

        IReadOnlyList<NativeWindow> windows = Array.Empty<NativeWindow>();
        await Step("windows", async () =>
        {
            windows = await helper.GetWindowsAsync(true, ct);
            // FAIL only on an empty list; the evidence lists up to three windows whose Layer is 0.
            int ours = windows.Count(w => w.IsOwnApp);
            int titled = windows.Count(w => w.Title.Length > 0);
            string verdict = windows.Count > 0 ? "PASS" : "FAIL";
            return (verdict, $"{windows.Count} on-screen, {ours} CyvoVik, {titled} titled; top: " +
                             string.Join(" | ", windows.Where(w => w.Layer == 0).Take(3).Select(w => $"{w.AppName} '{w.Title}' {w.Bounds}")));
        });

        NativeFrontmost? front = null;
        await Step("frontmost", async () =>
        {
            front = await helper.GetFrontmostAsync(ct);
            return ("PASS", $"{front.AppName} pid={front.Pid} window={front.WindowId} '{front.Title}' {front.Bounds} via {front.Source}");
        });

        NativeCaptureResult? rectShot = null;
        // Falls back to the first display when none is flagged main.
        NativeDisplay? mainDisplay = displays.FirstOrDefault(d => d.IsMain) ?? displays.FirstOrDefault();
        if (mainDisplay == null) LineOut("SKIP", "capture-rect", "no display");
        else
        {
            // Centres a rectangle of at most 1600 by 900 points on the display, shrunk to the
            // display's size. Example: 2560x1440 at (0,0) gives width 1600, x=(2560-1600)/2=480,
            // height 900, y=270; a 1440x900 display gives (0,0,1440,900).
            var rect = new NativeRect(
                mainDisplay.Bounds.X + (mainDisplay.Bounds.Width - Math.Min(1600, mainDisplay.Bounds.Width)) / 2,
                mainDisplay.Bounds.Y + (mainDisplay.Bounds.Height - Math.Min(900, mainDisplay.Bounds.Height)) / 2,
                Math.Min(1600, mainDisplay.Bounds.Width), Math.Min(900, mainDisplay.Bounds.Height));
            await Step("capture-rect", async () =>
            {
                rectShot = await helper.CaptureAsync(new NativeCaptureRequest
                {
                    Rect = rect,
                    OutPath = Path.Combine(outDir, "rect.png")
                }, ct);
                // Expected pixel width is points times scale, e.g. 1600 × 2.0 = 3200; the returned
                // Source must also equal the requested rect.
                int expectedW = (int)Math.Round(rect.Width * mainDisplay.Scale);
                string verdict = rectShot.Width == expectedW && File.Exists(rectShot.Path) && rectShot.Source == rect
                    ? "PASS" : "FAIL";
                return (verdict, $"{rectShot.Width}x{rectShot.Height} px (expected width {expectedW}) scale={rectShot.Scale.ToString(inv)} " +
                                 $"source={rectShot.Source} capture={rectShot.CaptureMs.ToString(inv)}ms encode={rectShot.EncodeMs.ToString(inv)}ms " +
                                 $"digest={rectShot.Digest} file={rectShot.Path}");
            });
        }

        // Window capture, persisted to OutPath.
        long? target = front?.WindowId ?? windows.Where(x => x.Layer == 0 && !x.IsOwnApp && x.Bounds.Width >= 200 && x.Bounds.Height >= 150)
            .OrderByDescending(x => x.Bounds.Width * x.Bounds.Height).Select(x => (long?)x.Id).FirstOrDefault();
        NativeCaptureResult? windowShot = null;
        // target is the frontmost window id when known, otherwise the largest Layer 0 window not
        // belonging to this app that is at least 200x150; it is null only when neither exists.
        if (target == null) LineOut("SKIP", "capture-window", "no normal window on screen");
        else
        {
            await Step("capture-window", async () =>
            {
                windowShot = await helper.CaptureAsync(new NativeCaptureRequest
                {
                    WindowId = target,
                    OutPath = Path.Combine(outDir, "window.png")
                }, ct);
                // Only checks for a positive width and an existing file; the size is not compared
                // with the window bounds.
                string verdict = windowShot.Width > 0 && File.Exists(windowShot.Path) ? "PASS" : "FAIL";
                return (verdict, $"window {target}: {windowShot.Width}x{windowShot.Height} px source={windowShot.Source} " +
                                 $"capture={windowShot.CaptureMs.ToString(inv)}ms digest={windowShot.Digest} file={windowShot.Path}");
            });
            // Captures the same window again into a separate file; differing digests give WARN
            // rather than FAIL, and so does a failed capture-window, because windowShot is then
            // null.
            await Step("digest-stable", async () =>
            {
                NativeCaptureResult again = await helper.CaptureAsync(new NativeCaptureRequest
                {
                    WindowId = target,
                    OutPath = Path.Combine(outDir, "window2.png")
                }, ct);
                return windowShot != null && again.Digest == windowShot.Digest
                    ? ("PASS", $"two captures of window {target} → {again.Digest}")
                    : ("WARN", $"{windowShot?.Digest} then {again.Digest} — the window content moved between shots");
            });
        }

        // OCR reads the window capture when there is one, otherwise the rect capture.
        string? ocrSource = windowShot?.Path ?? rectShot?.Path;
        if (ocrSource == null) LineOut("SKIP", "ocr", "no capture to read");
        else
        {
            await Step("ocr", async () =>
            {
                NativeOcrResult ocr = await helper.OcrAsync(ocrSource, null, ct);
                string sample = string.Join(" | ", ocr.Regions.Take(5).Select(x => x.Text + " (" + x.Confidence.ToString("0.##", inv) + ")"));
                // Regions must come in reading order: each is on a later line than the one before,
                // or on the same line at an equal or greater X. With zero or one region, All is
                // true and the step passes.
                bool ordered = ocr.Regions.Zip(ocr.Regions.Skip(1))
                    .All(p => p.Second.Line > p.First.Line || (p.Second.Line == p.First.Line && p.Second.Box.X >= p.First.Box.X));
                string verdict = ordered ? "PASS" : "FAIL";
                return (verdict, $"{ocr.Regions.Count} regions on {ocr.Regions.Select(x => x.Line).Distinct().Count()} lines, reading order={ordered}, " +
                                 $"level={ocr.Level}, {ocr.Ms.ToString(inv)}ms, {ocr.ImageWidth}x{ocr.ImageHeight}: {sample}");
            });
            await Step("ocr-accurate", async () =>
            {
                NativeOcrResult ocr = await helper.OcrAsync(ocrSource, NativeOcrOptions.ThaiEnglishAccurate, ct);
                // Passes only when the helper reports the level as exactly "accurate".
                string verdict = ocr.Level == "accurate" ? "PASS" : "FAIL";
                return (verdict, $"{ocr.Regions.Count} regions, level={ocr.Level}, {ocr.Ms.ToString(inv)}ms");
            });
        }

        // The first call uses Fast Thai and English options with no skip digest. The second sends
        // the first call's digest. PASS needs the second call to report Unchanged. WARN means the
        // first call returned OCR but the second did not match. FAIL means the first call returned
        // no OCR. With no display and no target, the request carries a null WindowId.
        await Step("captureOcr", async () =>
        {
            // OCR a rect on the main display, or the target window when there is no display.
            NativeCaptureRequest request = mainDisplay != null
                ? new NativeCaptureRequest { Rect = new NativeRect(
                    mainDisplay.Bounds.X + (mainDisplay.Bounds.Width - Math.Min(1600, mainDisplay.Bounds.Width)) / 2,
                    mainDisplay.Bounds.Y + (mainDisplay.Bounds.Height - Math.Min(900, mainDisplay.Bounds.Height)) / 2,
                    Math.Min(1600, mainDisplay.Bounds.Width), Math.Min(900, mainDisplay.Bounds.Height)) }
                : new NativeCaptureRequest { WindowId = target };
            NativeCaptureOcrResult combo = await helper.CaptureOcrAsync(request,
                new NativeOcrOptions { Languages = new[] { "th-TH", "en-US" }, Level = NativeOcrLevel.Fast }, null, ct);
            // Repeated against the same frame with the first digest to skip on.
            NativeCaptureOcrResult again = await helper.CaptureOcrAsync(request,
                NativeOcrOptions.ThaiEnglish, combo.Digest, ct);
            string verdict = combo.Ocr != null && again.Unchanged ? "PASS" : combo.Ocr != null ? "WARN" : "FAIL";
            return (verdict, $"first: {combo.Ocr?.Regions.Count} lines level={combo.Ocr?.Level} " +
                             $"ocr={combo.Ocr?.Ms.ToString(inv)}ms total={combo.TotalMs.ToString(inv)}ms; " +
                             $"second with skipIfDigest: unchanged={again.Unchanged} total={again.TotalMs.ToString(inv)}ms");
        });
        // Ten 64x64 captures at the origin with no OutPath. Each must be marked temporary, the
        // newest file must exist, the oldest must be gone, and no more than eight may remain.
        await Step("capture-temp", async () =>
        {
            // Ten captures with no OutPath: the newest must still be on disk, the oldest gone,
            // and at most eight left behind.
            var made = new List<NativeCaptureResult>();
            for (int i = 0; i < 10; i++)
                made.Add(await helper.CaptureAsync(new NativeCaptureRequest { Rect = new NativeRect(0, 0, 64, 64) }, ct));
            int remaining = made.Count(x => x.Path != null && File.Exists(x.Path));
            bool rolled = made.All(x => x.IsTemporary) && File.Exists(made[^1].Path!) && !File.Exists(made[0].Path!)
                          && remaining <= 8;
            string verdict = rolled ? "PASS" : "FAIL";
            return (verdict, $"10 captures without OutPath → {remaining} still on disk " +
                             $"(newest kept, oldest gone), dir={Path.GetDirectoryName(made[^1].Path!)}");
        });
        await Step("icon", async () =>
        {
            // Uses the frontmost app's pid when known, otherwise this process; a file of 100 bytes
            // or less counts as FAIL.
            int pid = front?.Pid ?? Environment.ProcessId;
            string icon = await helper.GetIconPngAsync(pid, 64, Path.Combine(outDir, "icon.png"), ct);
            long size = new FileInfo(icon).Length;
            string verdict = size > 100 ? "PASS" : "FAIL";
            return (verdict, $"pid {pid} → {icon} ({size} bytes)");
        });

        await Step("mic-devices", async () =>
        {
            // An empty device list still passes; only an exception fails this step.
            IReadOnlyList<NativeMicDevice> devices = await helper.GetMicDevicesAsync(ct);
            string detail = devices.Count == 0 ? "no input devices" :
                string.Join("; ", devices.Select(d => $"{d.Name}{(d.IsDefault ? " (default)" : "")} {d.Transport} {d.Channels}ch uid={d.Uid}"));
            return ("PASS", detail);
        });

        // The using block disposes the stream even when start or stop throws. Frames are counted
        // for a fixed 2.5 s delay that does not observe ct. PASS needs at least one frame and no
        // CaptureFailed event. A missing Started event is only noted in the evidence.
        static async Task<(string Verdict, string Evidence)> AudioCheck(MacAudioStream stream)
        {
            using (stream)
            {
                long frames = 0;
                double maxLevel = 0;
                string? started = null;
                Exception? failed = null;
                stream.Started += s => started = s;
                stream.CaptureFailed += e => failed = e;
                stream.FrameAvailable += (pcm, _) =>
                {
                    // Incremented with Interlocked because FrameAvailable may be raised on another
                    // thread; maxLevel is kept as the highest Level seen at each frame.
                    Interlocked.Increment(ref frames);
                    maxLevel = Math.Max(maxLevel, stream.Level);
                };
                await stream.StartAsync().ConfigureAwait(false);
                await Task.Delay(2500).ConfigureAwait(false);
                await stream.StopAsync().ConfigureAwait(false);
                string detail = $"{frames} frames of {stream.FrameBytes} B in 2.5 s, max RMS {maxLevel:0.0000}" +
                                (started == null ? ", no 'started' event" : "") +
                                (failed == null ? "" : ", failed: " + failed.Message);
                return (failed == null && frames > 0 ? "PASS" : "FAIL", detail);
            }
        }

        await Step("audio-system", () => AudioCheck(MacAudioStream.SystemAudio(16000, log, helper)));

        // Starting the mic triggers a macOS permission prompt; only exercise it when the user has
        // already allowed us.
        if (perms?.Microphone == "authorized")
        {
            // Reached only when the reported microphone status is exactly "authorized"; any other
            // value, or unknown permissions, leads to the SKIP below.
            await Step("audio-mic", () => AudioCheck(MacAudioStream.Microphone(null, 16000, log, helper)));
        }
        else
        {
            LineOut("SKIP", "audio-mic", "microphone=" + (perms?.Microphone ?? "?") + " — not starting it, so no prompt appears");
        }

        // Kills the helper by the pid it reports, ignoring any error from the kill. After 300 ms,
        // the next hello must come from a different pid. It runs last so the kill cannot disturb
        // the earlier checks.
        await Step("restart-after-crash", async () =>
        {
            NativeHello before = await helper.HelloAsync(ct);
            try { System.Diagnostics.Process.GetProcessById(before.Pid).Kill(); } catch { }
            await Task.Delay(300, ct);
            NativeHello after = await helper.HelloAsync(ct);
            bool ok = after.Pid != before.Pid;
            return (ok ? "PASS" : "FAIL", $"killed pid {before.Pid}, next call answered from pid {after.Pid} " +
                             $"(starts={helper.StartCount})");
        });

        // The output folder is removed only on a clean run, and a failed delete is ignored;
        // otherwise it is kept and its path is logged for inspection.
        if (failures == 0)
        {
            try { Directory.Delete(outDir, true); } catch { }
            log($"[mac-native] selftest {marker} done: 0 failures");
        }
        else log($"[mac-native] selftest {marker} done: {failures} failure(s); files kept in {outDir}");
        return failures;
    }
}
