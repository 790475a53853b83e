/*
 * Defines the contract for headless entry points that a launch flag selects and that yield a
 * process exit code, plus static helpers for finding a flag case-insensitively and reading the
 * argument after it. Two entries hand off to self-test routines that log through the host logger.
 * The third shows a permission guide window and finishes when that window closes.
 */
using Avalonia.Controls.ApplicationLifetimes;
using ThaiGameTranslator.Mac.Services;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// One self-test / headless entry point.
/// </summary>
public interface ISupportEntry
{
    /// <summary>The launch argument that selects this entry, e.g. "--native-selftest".</summary>
    string Flag { get; }

    /// <summary>
    /// True when <paramref name="args"/> selects this entry. Case-insensitive.
    /// </summary>
    public bool Matches(string[] args) => IndexOfFlag(args, Flag) >= 0;

    /// <summary>Argument following <paramref name="flag"/>, or null when absent.</summary>
    public static string? ValueAfter(string[] args, string flag)
    {
        var i = IndexOfFlag(args, flag);
        // Null both when the flag is absent and when it is the last argument, e.g. ["--x","5"]
        // gives "5" but ["--x"] gives null.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    /// <summary>
    /// The first match wins and -1 means no match; the comparison is ordinal ignoring case, so
    /// "--NATIVE-SELFTEST" also selects the entry.
    /// </summary>
    public static int IndexOfFlag(string[] args, string flag)
        => Array.FindIndex(args, a => a.Equals(flag, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Run the entry and return its exit code.
    /// </summary>
    Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop);
}

public sealed class NativeSupportEntry : ISupportEntry
{
    public string Flag => "--native-selftest";

    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        // The helper's default log is pointed at the host logger before the self-test starts, so
        // helper output during the run lands in the same log.
        ThaiGameTranslator.Mac.Services.Native.MacHelper.DefaultLog = host.Logger.Info;
        return await ThaiGameTranslator.Mac.Services.Native.MacHelperSelfTest.RunAsync(host.Logger.Info);
    }
}

public sealed class OverlaySupportEntry : ISupportEntry
{
    public string Flag => "--overlay-selftest";

    public Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
        => ThaiGameTranslator.Mac.Services.Overlay.OverlaySelfTest.RunAsync(host.Logger.Info);
}

public sealed class PermissionsSupportEntry : ISupportEntry
{
    public string Flag => "--permissions";

    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        // RunContinuationsAsynchronously keeps the code after the await from running inline inside
        // the Closed event handler.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var guide = new PermissionGuideWindow(host.Logger, true);
        guide.Closed += (_, _) => closed.TrySetResult();
        desktop.MainWindow = guide;
        guide.Show();
        await closed.Task;
        // Exit code 0 no matter how the guide window was closed.
        return 0;
    }
}
