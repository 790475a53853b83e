/*
 * Runs a self-test of the video tab and writes one PASS, FAIL or SKIP log line per check, each
 * tagged with a marker. It checks four things: that the speech recogniser refuses when permission
 * is missing, that the mask-engine texts name Apple Vision when no SAM 2.1 is found and SAM 2.1
 * when one is located, and that the bundled tool folder is added to PATH only once. The test
 * changes process-wide state (TGT_SAM2_PYTHON, PATH and the recogniser's test hooks), so each step
 * puts that state back in a finally block. The number of failed checks is returned.
 */
using System.Linq;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Services.Video;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Self-test for the video tab's mask-engine labels, the process PATH handling for the bundled tools,
/// and the speech recogniser's refusal when permission is missing.
/// </summary>
public sealed class VideoMaskEngineSupportEntry : ISupportEntry
{
    public string Flag => "--video-p7-selftest";

    public async System.Threading.Tasks.Task<int> RunAsync(
        MacAppHost host,
        string[] args,
        Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
    {
        // The marker comes from the "marker" argument, or else is "vd7" plus the local time, so
        // 14:03:09 gives "vd7140309". It labels every log line and names the temp folder.
        var marker = VoiceSelfTestLog.Arg(args, "marker") ?? "vd7" + System.DateTime.Now.ToString("HHmmss");
        var prefix = "[mac-video] p7-selftest " + marker + " ";
        var failures = 0;
        // A null result logs SKIP and is not counted. Only false adds to failures, so a run made
        // up only of passes and skips returns 0.
        void Check(string name, bool? ok, string evidence)
        {
            if (ok == false) failures++;
            host.Logger.Info($"{prefix}{(ok == null ? "SKIP" : ok.Value ? "PASS" : "FAIL")} {name}: {evidence}");
        }

        // Each marker gets its own folder, which the finally block deletes, files and all.
        var tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tgt-video-p7", marker);
        System.IO.Directory.CreateDirectory(tmp);
        host.Logger.Info($"{prefix}start");

        // Refuse at once with what to do, instead of asking for permission: nothing is asked, and every
        // refusal says why. The file is 64 zero bytes; the recogniser is never reached.
        try { await SpeechPermissionAsync(Check, tmp); }
        catch (System.Exception ex) { Check("speech-step-crashed", false, ex.ToString()); }

        MainWindow? window = null;
        // Both variables are saved before anything changes them, so the finally block can restore
        // them even after a crash.
        var sam2 = System.Environment.GetEnvironmentVariable("TGT_SAM2_PYTHON");
        var path = System.Environment.GetEnvironmentVariable("PATH");
        try
        {
            window = new MainWindow(host) { ProbeMode = true };
            // Single throws if there is no VideoModeView or more than one, and the catch below
            // logs that as step-crashed.
            var tab = System.Linq.Enumerable.Single(
                System.Linq.Enumerable.OfType<VideoModeView>(window.Views));
            ((IShell)window).SelectMode("VideoTranslate");
            // Both sides of the same truth: the note under the scene buttons and the mask pill must
            // describe the SAME engine, and with no SAM 2.1 installed that engine is the
            // Apple Vision frame mask. Still an honest "no" — the note says it does not track a matte.
            System.Environment.SetEnvironmentVariable("TGT_SAM2_PYTHON", null);
            // The variable is cleared before this call, so a non-null result means SAM 2.1 was
            // found some other way. In that case visionExpected is false and the Vision check is
            // logged as SKIP.
            var sam2Installed = Sam2MaskTool.Locate() != null;
            tab.TestReapplyMaskEngine();
            // The tuple order matters later: Item2 is behind, Item4 is tip, Item6 is none and
            // Item8 is redo.
            var (label, behind, button, tip, bg, none, row, redo) = tab.TestMaskEngineTexts();
            var visionExpected = !sam2Installed && MacForegroundMask.IsSupported;
            var visionHonest = visionExpected
                && label == "Apple Vision"
                && new[] { behind, button, tip, bg, row, redo }.All(
                    s => s.Contains("Apple Vision", System.StringComparison.Ordinal)
                        && !s.Contains("SAM 2.1", System.StringComparison.Ordinal))
                && none.Contains("บน Mac นี้ใช้ Apple Vision หาวัตถุทีละเฟรมในเครื่อง (ไม่ต้องติดตั้งเพิ่ม) — ไม่ติดตามวัตถุต่อเนื่องทั้งคลิปแบบ SAM 2.1 ขอบวัตถุจึงอาจกะพริบบ้าง", System.StringComparison.Ordinal);
            // Passing null instead of false turns this check into a SKIP on Macs where Vision is
            // not the expected engine.
            Check("mask-engine-labels-vision", visionExpected ? visionHonest : (bool?)null,
                $"venv installed={sam2Installed} vision supported={MacForegroundMask.IsSupported} engine={label}; "
                + $"layer=\"{behind}\" behind=\"{button}\" button=\"{tip}\" tip=\"{bg}\" "
                + $"bg=\"{row}\" row=\"{redo}\" (before: every one said SAM 2.1)");

            // And where the answer differs, it follows what IS on disk. A stand-in python next to the
            // bundled script and requirements.txt: the probe must find it, and the labels must
            // promise SAM 2.1.
            var script = Sam2MaskTool.ScriptPath();
            // The path must lie inside a .app bundle, so this part fails when the program is run
            // from outside a bundle.
            var scriptOk = script != null
                && script.Contains(".app/Contents/MacOS/tools/sam2/sam2_matte.py", System.StringComparison.Ordinal)
                && System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(script)!, "requirements.txt"));
            var venvPython = System.IO.Path.Combine(tmp, "python3");
            // The file only has to exist for Locate to find it. Its single comment line is never
            // read here.
            System.IO.File.WriteAllText(venvPython, "# selftest stand-in, never run\n");
            System.Environment.SetEnvironmentVariable("TGT_SAM2_PYTHON", venvPython);
            // The engine is applied again so the texts reflect the new TGT_SAM2_PYTHON value and
            // not the cached Vision state.
            tab.TestReapplyMaskEngine();
            var active = tab.TestMaskEngineTexts();
            var used = Sam2MaskTool.Locate();
            var promisesSam = used != null
                && active.Item1 == "SAM 2.1"
                && active.Item2.Contains("(SAM 2.1)", System.StringComparison.Ordinal)
                && active.Item4.StartsWith("Render SAM 2.1", System.StringComparison.Ordinal)
                && active.Item8 == "ฉากหน้า (SAM 2.1)"
                && !active.Item6.Contains("Apple Vision", System.StringComparison.Ordinal);
            Check("mask-engine-sam-when-installed", scriptOk && promisesSam,
                $"script={Scrub(script)} in bundle with requirements.txt={scriptOk}; TGT_SAM2_PYTHON=<temp file> → located={used != null} "
                + $"engine={active.Item1} layer=\"{active.Item2}\" button=\"{active.Item4}\" row=\"{active.Item8}\"");

            // Putting the bundled tool folder on PATH twice must append it only once, at the end.
            var bundledDir = System.IO.Path.Combine(tmp, "ffmpeg-dir");
            // If PATH is "/usr/bin", the expected result is "/usr/bin:<tmp>/ffmpeg-dir". If PATH
            // is unset, the expected result starts with a bare colon. The directory itself is
            // never created.
            var before = System.Environment.GetEnvironmentVariable("PATH") ?? "";
            VideoModeView.EnsureOnProcessPath(bundledDir);
            VideoModeView.EnsureOnProcessPath(bundledDir);
            var after = System.Environment.GetEnvironmentVariable("PATH") ?? "";
            // The located ffmpeg is only logged and does not affect the pass condition.
            var located = FfmpegTool.Locate()?.Ffmpeg;
            Check("sam-sidecar-path", after == before + ":" + bundledDir,
                $"appended once at the end={after == before + ":" + bundledDir}; bundled ffmpeg={Scrub(located) ?? "missing"}");
        }
        catch (System.Exception ex)
        {
            Check("step-crashed", false, ex.ToString());
        }
        finally
        {
            // Leave nothing behind that a later check reads.
            System.Environment.SetEnvironmentVariable("TGT_SAM2_PYTHON", sam2);
            // Restoring PATH also removes the directory the check appended.
            System.Environment.SetEnvironmentVariable("PATH", path);
            // The window is null if its constructor threw, so its services are released only when
            // it was built.
            window?.ReleaseServices();
            // A failed delete is ignored so cleanup cannot hide the results already counted.
            try { System.IO.Directory.Delete(tmp, true); } catch { }
        }
        host.Logger.Info($"{prefix}done failures={failures}");
        // The failure count is handed back to the caller unchanged.
        return failures;
    }

    /// <summary>
    /// Null is passed straight through, which lets callers fall back with ?? as the ffmpeg evidence
    /// does.
    /// </summary>
    private static string? Scrub(string? path)
        => path == null ? null : MacLogPrivacy.Scrub(path);

    static async System.Threading.Tasks.Task SpeechPermissionAsync(
        System.Action<string, bool?, string> check, string tmp)
    {
        var recognizer = new MacSpeechRecognizer();
        // The real state is only read for the log line and takes no part in the pass condition.
        var realState = MacPermissions.SpeechRecognitionState();
        // Without the Speech framework the check is a SKIP, and no file is written.
        if (!recognizer.IsSupported)
        {
            check("speech-permission-first-use", null, "no Speech framework");
            return;
        }
        var wav = System.IO.Path.Combine(tmp, "silence.wav");
        await System.IO.File.WriteAllBytesAsync(wav, new byte[64]);

        var calls = 0; var answers = new System.Collections.Generic.List<string>();
        try
        {
            // The hook counts each permission request and always answers no, so no system prompt
            // can appear.
            MacSpeechRecognizer.EnsurePermissionForTest = _ =>
            {
                calls++; return System.Threading.Tasks.Task.FromResult(false);
            };
            foreach (var state in new[] {
                MacPermissionState.Denied, MacPermissionState.Restricted,
                MacPermissionState.NotDetermined })
            {
                // Each loop pass gets its own state variable, so every lambda returns the state
                // for that pass.
                MacSpeechRecognizer.PermissionStateForTest = () => state;
                var refused = await recognizer.TranscribeFileAsync(wav, "th-TH");
                // "ok?!" stands in for an unexpected success. It cannot match the denied refusal,
                // so the check fails.
                answers.Add(refused.Ok ? "ok?!" : refused.Detail);
            }
            var missing = await recognizer.TranscribeFileAsync(
                System.IO.Path.Combine(tmp, "missing.wav"), "th-TH");
            // There are four transcribe calls, but the hook count must be exactly 3. Each of the
            // three states must also give a different message, and the denied message must match
            // PermissionRefusal and mention System Settings.
            var ok = calls == 3
                && answers.All(a => !a.Contains("สิทธิ์ macOS", System.StringComparison.Ordinal))
                && answers[0] == MacSpeechRecognizer.PermissionRefusal(MacPermissionState.Denied)
                && answers[0].Contains("System Settings", System.StringComparison.Ordinal)
                && answers.Distinct().Count() == 3 && !missing.Ok;
            check("speech-permission-first-use", ok,
                $"request called {calls}× for 3 refusals (0 for a missing file: {!missing.Ok}); denied=\"{answers[0]}\" | restricted=\"{answers[1]}\" | "
                + $"not-determined=\"{answers[2]}\" (before: \"กด “สิทธิ์ macOS” แล้วอนุญาตก่อน\" — a row that no longer exists); "
                + $"this Mac's real state={realState} (read only, no prompt)");
        }
        finally
        {
            // Clearing both hooks sends later callers back to the real permission path.
            MacSpeechRecognizer.EnsurePermissionForTest = null;
            MacSpeechRecognizer.PermissionStateForTest = null;
        }
    }
}
