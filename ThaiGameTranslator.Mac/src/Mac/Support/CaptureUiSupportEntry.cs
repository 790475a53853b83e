/*
 * Boots the real UI for a timed capture self-test. It refuses unless an environment variable opts
 * in, then sets the capture view's test switches and tries to restore the saved session. It shows
 * the main window in capture mode, may run one scripted command after a delay, and closes the
 * window when time runs out, logging credits before and after. Returns 2 on refusal and 0
 * otherwise.
 */
using Avalonia.Controls.ApplicationLifetimes;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// The UI-boot entry for the probe harness: REAL cloud-restored login, the REAL main
/// window bound to the host, and the Capture mode selected.
/// </summary>
public sealed class CaptureUiSupportEntry : ISupportEntry
{
    public string Flag => "--capture-ui-selftest";

    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        void Log(string m) => host.Logger.Info("[mac-capture] ui-selftest " + m);

        if (Environment.GetEnvironmentVariable("TGT_CAPTURE_UI_TEST") != "1")
        {
            Log("refused: TGT_CAPTURE_UI_TEST=1 is not set");
            return 2;
        }
        CaptureModeView.TestAllowStartWithoutLogin = true;
        CaptureModeView.TestShowDebugCapture = true;

        // [8..] drops the "seconds=" prefix, so "seconds=45" gives 45. Values outside 10 to 600
        // are clamped, and a missing or unparsable value gives 150.
        var seconds = int.TryParse(args.FirstOrDefault(a => a.StartsWith("seconds=", StringComparison.OrdinalIgnoreCase))?[8..], out var s)
            ? Math.Clamp(s, 10, 600)
            : 150;

        // The 10-second token bounds only the session restore; the credit query is not given it.
        using (var restore = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
        {
            var restored = await host.Session.TryRestoreAsync(restore.Token);
            var credits = await host.TryGetCreditBalanceAsync();
            Log($"session restored={restored} credits={credits?.ToString("0.##") ?? "?"}");
        }

        var window = new MainWindow(host);
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        desktop.MainWindow = window;
        window.Show();
        ((IShell)window).SelectMode("WindowCapture");
        Log($"main window shown for {seconds} s");

        // Optional scripted command.
        string? commandId = null;
        var run = args.FirstOrDefault(a => a.StartsWith("run=", StringComparison.OrdinalIgnoreCase));
        if (run != null)
        {
            // Expects "run=<commandId>@<delaySeconds>". For example, "run=ocr@5" runs "ocr" 5 s
            // after start, with the delay clamped to 1 through the run length; any other shape is
            // ignored.
            var parts = run[4..].Split('@');
            if (parts.Length == 2 && int.TryParse(parts[1], out var runIn))
            {
                commandId = parts[0];
                // The command is posted to the UI thread and not awaited, so the timeout below
                // does not wait for it.
                _ = Task.Delay(TimeSpan.FromSeconds(Math.Clamp(runIn, 1, seconds))).ContinueWith(_ =>
                    Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                    {
                        // Flow commands are sent to the REAL main window; no temp subwindow.
                        Log($"running command {commandId}");
                        var ok = await ((IShell)window).RunCommandAsync(commandId);
                        Log($"command {commandId} finished ok={ok}");
                    }));
            }
        }

        await Task.WhenAny(closed.Task, Task.Delay(TimeSpan.FromSeconds(seconds)));
        // Closes the window only if it was not already closed during the run.
        if (!closed.Task.IsCompleted) window.Close();

        var after = await host.TryGetCreditBalanceAsync();
        Log($"closed credits={after?.ToString("0.##") ?? "?"}");
        return 0;
    }
}
