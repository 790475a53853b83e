/*
 * Collects every StepReported event from MacStartupCoordinator while the test reports steps
 * directly and runs three optional steps: one that succeeds, one that throws
 * OptionalStepNotInstalled and one that times out. It then opens the app and checks the exact
 * sequence of step ids, percents and states, plus the messages, titles and critical flags.
 */
using ThaiGameTranslator.Mac.Services.Account;

namespace ThaiGameTranslator.Tests.MacServices;

public class MacStartupCoordinatorTests
{
    [Fact]
    public async Task Steps_report_their_slot_and_optional_failures_never_throw()
    {
        var coordinator = new MacStartupCoordinator();
        var seen = new List<StartupStepProgress>();
        coordinator.StepReported += seen.Add;

        coordinator.Report("license", StartupStepState.Running);
        // An unknown step id is expected to raise no event, since it has no slot in the sequence
        // below.
        coordinator.Report("no_such_step", StartupStepState.Success);
        await coordinator.RunOptionalWithTimeoutAsync("ocr_engine", _ => Task.FromResult("ready"), TimeSpan.FromSeconds(5));
        await coordinator.RunOptionalWithTimeoutAsync("browser_bridge",
            _ => throw new MacStartupCoordinator.OptionalStepNotInstalled("not installed"), TimeSpan.FromSeconds(5));
        await coordinator.RunOptionalWithTimeoutAsync("window_scan",
            async ct => { await Task.Delay(Timeout.Infinite, ct); return ""; }, TimeSpan.FromMilliseconds(50));
        coordinator.ReportOpenApp();

        // Each optional step reports Running, then its end state 6 percent higher. Not installed
        // gives Error, a timeout gives Warning, and none of them throws.
        Assert.Equal(
            new[] { ("license", 34, StartupStepState.Running), ("ocr_engine", 54, StartupStepState.Running),
                    ("ocr_engine", 60, StartupStepState.Success), ("browser_bridge", 64, StartupStepState.Running),
                    ("browser_bridge", 70, StartupStepState.Error), ("window_scan", 84, StartupStepState.Running),
                    ("window_scan", 90, StartupStepState.Warning), ("open_app", 94, StartupStepState.Running),
                    ("open_app", 100, StartupStepState.Success) },
            seen.Select(p => (p.StepId, p.Percent, p.State)));
        // A successful step's message is the value its task returned.
        Assert.Equal("ready", seen[2].Message);
        Assert.Equal("เตรียม OCR Engine", seen[2].Title);
        // open_app is a critical step; ocr_engine is optional and not critical.
        Assert.True(seen[^1].IsCritical);
        Assert.False(seen[2].IsCritical);
        Assert.StartsWith("timeout after 50ms", seen[6].Message);
    }
}
