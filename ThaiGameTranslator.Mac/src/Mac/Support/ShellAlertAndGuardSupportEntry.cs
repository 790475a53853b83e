using System.Diagnostics;
using Avalonia.Controls.ApplicationLifetimes;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Runs the shell alert and guard checks against a main window with notice windows suppressed. When an
/// `appnap[=seconds]` argument is given, the App Nap timing probe runs last, with a settle time
/// that defaults to 40 s.
/// </summary>
public sealed class ShellAlertAndGuardSupportEntry : ISupportEntry
{
    public string Flag => "--shell-p5-selftest";

    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        var log = host.Logger;
        var failures = 0;
        var marker = Guid.NewGuid().ToString("N")[..8];
        log.Info($"[mac-shell] p5 checks start marker={marker}");
        var window = new MainWindow(host) { SuppressNoticeWindows = true };
        try
        {
            failures += await ShellAlertAndGuardChecks.RunAsync(host, window, marker);

            var appNap = args.FirstOrDefault(a => a.StartsWith("appnap", StringComparison.OrdinalIgnoreCase));
            if (appNap is not null)
            {
                // Takes the text after the first '=' as the settle time; "appnap" alone, or text
                // after '=' that is not an integer, falls back to 40 s. "appnap=10" gives 10; a
                // zero or negative value skips the settle wait.
                var settle = appNap.Contains('=') && int.TryParse(appNap[(appNap.IndexOf('=') + 1)..], out var s) ? s : 40;
                failures += await AppNapProbeAsync(host, window, settle);
            }
        }
        catch (Exception e)
        {
            failures++;
            log.Info($"[mac-shell] p5 checks failed: {e}");
        }
        finally { window.ReleaseServices(); }
        log.Info($"[mac-shell] p5 checks finished marker={marker} failures={failures}");
        // Any number of failures, including one from an exception, maps to exit code 1.
        return failures == 0 ? 0 : 1;
    }

    // ---- App Nap ----------------------------------------------------------------------

    /// <summary>
    /// Measures async timer lateness first with nothing holding an activity, then while the activity
    /// guard holds one. The probe fails when the guard holds nothing or timers are late with the
    /// activity held; when the idle phase was not visibly throttled the verdict is a skip, not a failure.
    /// </summary>
    private static async Task<int> AppNapProbeAsync(MacAppHost host, MainWindow window, int settleSeconds)
    {
        var log = host.Logger;
        log.Info($"[mac-shell] app-nap probe: no window on screen; settle {settleSeconds}s, then 15 s of 100 ms delays per phase");

        var free = await PhaseAsync(settleSeconds);
        log.Info($"[mac-shell] app-nap probe phase=no-activity {free}");

        // Non-diagnostic activity source so the guard holds its own activity.
        var before = window.Context.Get<IVoiceSessionState>();
        var voice = new ShellRoutingAndNoticeChecks.FakeVoiceState();
        window.Context.Register<IVoiceSessionState>(voice);
        voice.Set(true);
        var guard = window.CreateActivityGuardForTest(null);
        guard.Start();
        // Read right after Start, so the verdict reflects whether the guard held an activity at
        // that point, not later.
        var held = guard.Held;
        var withActivity = await PhaseAsync(settleSeconds);
        log.Info($"[mac-shell] app-nap probe phase=activity-held({guard.HeldFor}, options=0x{guard.HeldOptions:X}) {withActivity}");

        guard.Dispose();
        voice.Set(false);
        // Puts back the earlier voice state so that later users of the context do not see the fake
        // one.
        if (before is not null) window.Context.Register<IVoiceSessionState>(before);

        bool? pass;
        string why;
        if (!held)
        {
            pass = false;
            why = "the guard did not hold an activity";
        }
        else if (withActivity.P95 > 60)
        {
            pass = false;
            why = $"late timers WITH the activity (p95 {withActivity.P95:0} ms)";
        }
        else if (free.P95 > 3 * Math.Max(20, withActivity.P95))
        {
            pass = true;
            why = "App Nap throttled the idle phase and the activity removed it";
        }
        else
        {
            pass = null;
            why = "App Nap did not throttle this headless process in the idle phase — the activity is held and timers are on time, " +
                  "but the before/after contrast is not shown";
        }
        log.Info($"[mac-shell] check app-nap-timing: {(pass is null ? "SKIP" : pass.Value ? "PASS" : "FAIL")} " +
            $"no-activity p50/p95/max={free.P50:0}/{free.P95:0}/{free.Max:0} ms · activity p50/p95/max={withActivity.P50:0}/{withActivity.P95:0}/{withActivity.Max:0} ms — {why}");
        // A skip returns 0, so only a definite failure adds to the failure count.
        return pass == false ? 1 : 0;
    }

    private static async Task<Lateness> PhaseAsync(int settleSeconds)
    {
        var until = Stopwatch.StartNew();
        while (until.Elapsed.TotalSeconds < settleSeconds)
            await Task.Delay(100).ConfigureAwait(false);
        var late = new List<double>();
        var sample = Stopwatch.StartNew();
        while (sample.Elapsed.TotalSeconds < 15)
        {
            var watch = Stopwatch.StartNew();
            await Task.Delay(100).ConfigureAwait(false);
            // A delay that finishes early counts as 0 ms late, so negative values never pull the
            // percentiles down.
            late.Add(Math.Max(0, watch.Elapsed.TotalMilliseconds - 100));
        }
        late.Sort();
        // Nearest-rank index over the sorted list, clamped to the last element. With 140 samples,
        // p95 picks index round(0.95 × 139) = 132.
        static double Pct(double p, ref List<double> l) => l[Math.Min(l.Count - 1, (int)Math.Round(p * (l.Count - 1)))];
        // Indexing throws if no sample was taken, but the loop above always records at least one
        // delay.
        return new Lateness(Pct(0.50, ref late), Pct(0.95, ref late), late[^1], late.Count);
    }

    private readonly record struct Lateness(double P50, double P95, double Max, int Samples)
    {
        public override string ToString() => $"samples={Samples} late_ms p50={P50:0.0} p95={P95:0.0} max={Max:0.0}";
    }
}
