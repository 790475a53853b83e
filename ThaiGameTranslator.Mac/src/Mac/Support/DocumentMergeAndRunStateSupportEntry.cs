using System.Text;
using Avalonia.Media.Imaging;
using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Api.Tokens;
using ThaiGameTranslator.Core.Services.Documents;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Document;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Translate;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>Runtime proof of these document checks, one case at a time, independent of
/// every other selftest.
/// • The Document mode's run state reaches the App Nap guard: the view reports itself running
///   through IModeRunState, the window's lane and busy-lane list follow it on and off, and the
///   busy probe reports no problems.
/// • A merge cache hit with a held translation gets a settled answer: with Translate ticked
///   nothing is written and the held merge is kept for the translate flow; unticked, the
///   original text is written and the held translation is dropped.
/// • A merge cache hit with nothing held re-writes the conversion and continues to Translate.
/// • A failed new scan keeps the deep-rescan targets of the scan on screen.</summary>
public sealed class DocumentMergeAndRunStateSupportEntry : ISupportEntry
{
    /// <summary>
    /// The command-line switch that selects this selftest.
    /// </summary>
    public string Flag => "--document-p6-selftest";

    private MacAppHost _host = null!;
    private int _failures;
    private string _prefix = "";

    private void Log(string line) => _host.Logger.Info(_prefix + line);

    private void Check(string name, bool ok, string evidence)
    {
        if (!ok) _failures++;
        Log($"{(ok ? "PASS" : "FAIL")} {name}: {evidence}");
    }

    public async Task<int> RunAsync(MacAppHost host, string[] args,
        Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
    {
        _host = host;
        var marker = VoiceSelfTestLog.Arg(args, "marker") ?? $"d6{DateTime.Now:HHmmss}";
        _prefix = $"[mac-doc] p6-selftest {marker} ";
        var dir = Path.Combine(Path.GetTempPath(), "tgt-doc-p6", marker);
        Directory.CreateDirectory(dir);
        Log($"start out={dir}");

        MainWindow? window = null;
        try
        {
            window = new MainWindow(host) { ProbeMode = true };
            ((IShell)window).SelectMode("DocumentTranslate");
            var view = window.Views.OfType<DocumentModeView>().Single();

            foreach (Func<Task> step in new Func<Task>[]
            {
                () => { RunState(window, view); return Task.CompletedTask; },
                () => MergeHeldAsync(view, dir, translateTicked: true),
                () => MergeHeldAsync(view, dir, translateTicked: false),
                () => MergeCachedContinuesAsync(view, dir),
                () => RescanFailureAsync(view, dir),
            })
            {
                // Each case is isolated, so an exception counts as a failure and the remaining
                // cases still run.
                try { await step(); }
                catch (Exception e) { Check("step-crashed", false, e.ToString()); }
            }
        }
        finally { window?.ReleaseServices(); }

        Log($"done failures={_failures}");
        // Cleanup is best effort; the failure count is returned whether or not it succeeds.
        try { Directory.Delete(dir, recursive: true); } catch { }
        return _failures;
    }

    // ----------------------------------------------------------------- run state

    private void RunState(MainWindow window, DocumentModeView view)
    {
        IModeRunState? running = view;
        var idle = running?.IsRunning("DocumentTranslate");
        var laneIdle = window.LaneRunning("document");
        // Busy is toggled through the test hook. The mode's IsRunning, the window lane and the App
        // Nap busy-lane list must all follow it.
        view.SetBusyForTest(true);
        var busy = running?.IsRunning("DocumentTranslate");
        var laneBusy = window.LaneRunning("document");
        var guarded = window.BusyLanes().Contains("document");
        // Busy is cleared before the probe runs, so this selftest leaves no lane stuck as running.
        view.SetBusyForTest(false);
        var problems = window.BusyProbeProblems();

        Check("document-run-state",
            running != null && idle == false && busy == true && laneIdle == false && laneBusy == true
            && guarded && problems.Count == 0,
            $"IModeRunState={running != null}; idle IsRunning={idle} lane={laneIdle}; job running IsRunning={busy} lane={laneBusy} " +
            $"App Nap guard busy lanes has document={guarded}; probe problems=[{string.Join(",", problems)}] " +
            "(before: the guard reflected DocumentModeView._docBusy)");
    }

    // --------------------------------------------------------------- merge held

    /// <summary>A merge cache hit while a translation is held: with Translate ticked nothing is
    /// written, the held merge is kept and the translate flow is entered once; unticked, the
    /// original merged text is written, the held translation is dropped and the scan restored.</summary>
    private async Task MergeHeldAsync(DocumentModeView view, string dir, bool translateTicked)
    {
        var sub = Path.Combine(dir, translateTicked ? "merge-translate" : "merge-plain");
        Directory.CreateDirectory(sub);
        File.WriteAllText(Path.Combine(sub, "a.txt"), "First file.", Encoding.UTF8);
        File.WriteAllText(Path.Combine(sub, "b.txt"), "Second file.", Encoding.UTF8);
        var result = await view.TestMergeCacheHitWithHeldTranslationAsync(
            sub, translateTicked, withHeld: true);

        // When ticked, nothing must be written and the held merge must be kept for the translate
        // flow. When unticked, the original text is written and the held translation is dropped.
        if (translateTicked)
        {
            Check("merge-held-translation-translate",
                result.convertedPath == null && result.paidAlive && result.translateCalls == 1,
                $"translate ticked, cache hit on the held merge: converted file written={result.convertedPath != null} " +
                $"(before: yes, with the translated text) held kept for the free re-write={result.paidAlive} " +
                $"translate flow entered={result.translateCalls}");
        }
        else
        {
            Check("merge-held-translation-plain",
                result.convertedPath != null
                    && result.convertedText!.Contains("The original merged paragraph.", StringComparison.Ordinal)
                    && !result.convertedText.Contains("แปล:", StringComparison.Ordinal)
                    && !result.paidAlive && result.translateCalls == 0
                    && result.blockText == "The original merged paragraph.",
                $"translation unticked, cache hit on the held merge: converted file=\"{Path.GetFileName(result.convertedPath)}\" " +
                $"text=\"{result.convertedText!.Replace('\n', ' ').Trim()}\" (before: the paid translation) held dropped={!result.paidAlive} " +
                $"scan restored=\"{result.blockText}\"");
        }
    }

    /// <summary>A merge cache hit with nothing held: the converted file is re-written from the
    /// merged cache, and the Translate flow then continues.</summary>
    private async Task MergeCachedContinuesAsync(DocumentModeView view, string dir)
    {
        var sub = Path.Combine(dir, "merge-cached");
        Directory.CreateDirectory(sub);
        File.WriteAllText(Path.Combine(sub, "a.txt"), "First file.", Encoding.UTF8);
        File.WriteAllText(Path.Combine(sub, "b.txt"), "Second file.", Encoding.UTF8);
        var result = await view.TestMergeCacheHitWithHeldTranslationAsync(
            sub, translateTicked: true, withHeld: false);
        Check("merge-cache-hit-continues-to-translate",
            result.convertedPath != null && result.translateCalls == 1,
            $"cache hit, translate ticked, nothing held: conversion re-written={result.convertedPath != null} " +
            $"translate flow entered={result.translateCalls} " +
            "(Windows MergeSelectedFolderFilesAsync continues; before: the cached branch returned first — 0)");
    }

    // ------------------------------------------------------ quote-failure targets

    private async Task RescanFailureAsync(DocumentModeView view, string dir)
    {
        var shown = Path.Combine(dir, "shown.txt");
        File.WriteAllText(shown, "on screen", Encoding.UTF8);
        // A GUID name ensures the file does not exist, so the new scan is certain to fail.
        var missing = Path.Combine(dir, $"missing-{Guid.NewGuid():N}.pdf");
        // The screen starts with 2 spots, and after the failed scan the button must still have the
        // same 2.
        var result = await view.TestRescanFailureKeepsTargetsAsync(shown, missing, 2);
        Check("rescan-failure-keeps-deep-rescan-targets",
            result.Before == 2 && result.AfterTargets == 2 && result.ResultStillShown,
            $"report on screen with {result.Before} spot(s); a new scan failed ({result.Error ?? "returned no scan"}) → the button still has {result.AfterTargets} " +
            $"spot(s) of the scan on screen={result.ResultStillShown} (before: 0 — the failed scan's empty scanner replaced it, a dead button)");
    }
}
