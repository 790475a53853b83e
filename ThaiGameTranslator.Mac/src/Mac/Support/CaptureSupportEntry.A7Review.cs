using ThaiGameTranslator.Mac.Services;

namespace ThaiGameTranslator.Mac.Support;

public sealed partial class CaptureSupportEntry : ISupportEntry
{
    /// <summary>The A7 review scenario: "a7" as the token after the flag, in place of a run directory.</summary>
    private static bool IsCaptureA7Scenario(string[] args)
        => ISupportEntry.ValueAfter(args, "--capture-selftest") is { } token
           && token.Equals("a7", StringComparison.OrdinalIgnoreCase);

    /// <summary>The A7 review: the unit checks and the verification pass, rendering into a fresh
    /// temp run directory; 0 when both pass.</summary>
    private static class CaptureA7Review
    {
        internal static async Task<int> RunIfRequestedAsync(MacAppHost host, string[] args, Action<string> log)
        {
            var runDir = Path.Combine(Path.GetTempPath(), "captureselftest", "a7-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(runDir);
            log($"captureA7 review run={runDir}");
            var failures = await RunUnitsAsync(host, Environment.GetEnvironmentVariable("TGT_BROWSE_PATH") ?? "", log);
            failures += await ScreenChecksAsync(host, runDir, log);
            log($"=== captureA7 finished failures={failures} ===");
            return failures == 0 ? 0 : 1;
        }
    }
}
