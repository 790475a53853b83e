using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ThaiGameTranslator.Mac.Services.Shell;

namespace ThaiGameTranslator.Mac.Services.Account;

/// <summary>
/// Startup coordinator for the macOS client.
///
/// Reports progress for a fixed list of startup steps and runs optional steps with a
/// soft timeout, so an optional step never blocks opening the app.
///
/// Step list (10 steps, 4 critical + 6 optional):
///   app_init, api_connect, account, open_app — critical.
///   license, credits, ocr_engine, browser_bridge, hook_capture, window_scan — optional;
///   failures are reported as Warning or Error and startup continues.
/// </summary>
public sealed class MacStartupCoordinator
{
    /// Soft timeout for version/update check in background.
    public static readonly TimeSpan VersionCheckTimeout = TimeSpan.FromSeconds(5);

    /// Soft timeout for OCR engine prewarm.
    public static readonly TimeSpan OcrEnginePrewarmTimeout = TimeSpan.FromSeconds(10);

    /// Soft timeout for session restore in background.
    public static readonly TimeSpan SessionRestoreTimeout = TimeSpan.FromSeconds(10);

    // Step metadata, in reporting order.
    private static readonly (string Id, string Title, string Body, bool Critical)[] StepMetadata =
    [
        ("app_init",       "เริ่มต้นแอป",                         "กำลังโหลดบริการพื้นฐาน...",             true),
        ("api_connect",    "ตรวจสอบการเชื่อมต่อ API",              "ตรวจสอบการตั้งค่าเซิร์ฟเวอร์...",        true),
        ("account",        "ตรวจสอบบัญชี",                        "กู้คืนเซสชันจากแคช...",                  true),
        ("license",        "ตรวจสอบ License",                     "ตรวจสอบสิทธิ์ใช้งาน...",                 false),
        ("credits",        "ตรวจสอบเครดิตและแพ็กเกจ",             "ตรวจสอบเครดิตคงเหลือ...",                false),
        ("ocr_engine",     "เตรียม OCR Engine",                   "กำลังเตรียม OCR Engine...",              false),
        ("browser_bridge", "เชื่อมต่อ Browser Extension",          "กำลังเชื่อมต่อ Browser Extension...",    false),
        ("hook_capture",   "เตรียมระบบ Hook / Clipboard / Screen Capture",
                                                  "ตรวจสอบ Screen Capture provider...",                    false),
        ("window_scan",    "ตรวจสอบหน้าต่างเป้าหมาย",             "สแกนหน้าต่างที่กำลังเปิด...",            false),
        ("open_app",       "เปิดหน้าแอป",                         "พร้อมใช้งาน",                            true),
    ];

    private readonly Action<string>? _log;

    public event Action<StartupStepProgress>? StepReported;

    /// Monotonic stopwatch started at coordinator creation.
    /// Use <see cref="StartupStepProgress.ElapsedMs"/> in log lines to profile open latency.
    private readonly Stopwatch _sw = Stopwatch.StartNew();

    public MacStartupCoordinator(Action<string>? log = null)
    {
        _log = log;
    }

    /// Returns true for critical steps (app_init, api_connect, account, open_app).
    public static bool IsCriticalStep(string id) =>
        id == "app_init" || id == "api_connect" || id == "account" || id == "open_app";

    public void Report(string id, StartupStepState state, string? message = null)
    {
        // Unknown ids are ignored silently, so a typo in a step id produces no progress event and
        // no log line.
        var idx = Array.FindIndex(StepMetadata, m => m.Id == id);
        if (idx < 0) return;
        var (stepId, title, body, critical) = StepMetadata[idx];

        // Each of the 10 steps owns a 10-point slot: index 3 (license) reports 30 while pending,
        // 34 while running and 40 once finished; open_app finishing reaches 100.
        int pct = state switch
        {
            StartupStepState.Pending => idx * 10,
            StartupStepState.Running => idx * 10 + 4,
            _ => (idx + 1) * 10,  // Success, Warning, Error, Deferred all reach full slot
        };

        // Clamp keeps Percent within 0–100 even if the step list grows past ten entries.
        var progress = new StartupStepProgress(
            StepId: stepId,
            Title: title,
            Description: body,
            Percent: Math.Clamp(pct, 0, 100),
            State: state,
            IsCritical: critical,
            ElapsedMs: _sw.ElapsedMilliseconds,
            Message: message ?? string.Empty);

        // Logging and listener calls are each guarded separately, so a throwing logger still lets
        // listeners receive the event.
        try
        {
            _log?.Invoke(
                $"[mac-account] startup step={stepId} state={state} pct={progress.Percent} " +
                $"t={progress.ElapsedMs}ms{(string.IsNullOrEmpty(message) ? "" : " msg=" + message)}");
        }
        catch { /* log must not break startup */ }

        // Listeners run synchronously on the reporting thread; a slow handler delays the step that
        // reported.
        try { StepReported?.Invoke(progress); } catch { /* listeners must not break startup */ }
    }

    /// <summary>
    /// Run an optional step with a soft timeout. Timeout is always a Warning, never
    /// an error or blocker. The provided <paramref name="work"/> receives a
    /// <see cref="CancellationToken"/> that fires on timeout.
    /// Exceptions in <paramref name="work"/> are caught and surfaced as Warning.
    /// Exception: <see cref="OptionalStepInformational"/> → Warning.
    /// Exception: <see cref="OptionalStepNotInstalled"/>   → Error.
    /// </summary>
    public async Task RunOptionalWithTimeoutAsync(
        string stepId,
        Func<CancellationToken, Task<string>> work,
        TimeSpan timeout)
    {
        Report(stepId, StartupStepState.Running);

        // The token fires at the soft timeout so cooperative work can stop itself; the CTS is
        // disposed when the method returns.
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            // WaitAsync gives a 250 ms grace beyond the token so work that ignores cancellation
            // still ends as a TimeoutException instead of hanging startup; e.g. a 5 s timeout
            // gives up at 5.25 s.
            var message = await work(cts.Token).WaitAsync(timeout + TimeSpan.FromMilliseconds(250)).ConfigureAwait(true);
            Report(stepId, StartupStepState.Success, message);
        }
        catch (OptionalStepInformational info)
        {
            Report(stepId, StartupStepState.Warning, info.Message);
        }
        catch (OptionalStepNotInstalled nle)
        {
            Report(stepId, StartupStepState.Error, nle.Message);
        }
        catch (OperationCanceledException)
        {
            // Both cancellation and the WaitAsync timeout map to the same Warning text, so callers
            // cannot tell which limit fired.
            Report(stepId, StartupStepState.Warning, $"timeout after {(int)timeout.TotalMilliseconds}ms — continuing");
        }
        catch (TimeoutException)
        {
            Report(stepId, StartupStepState.Warning, $"timeout after {(int)timeout.TotalMilliseconds}ms — continuing");
        }
        catch (Exception ex)
        {
            // Any other failure is downgraded to Warning; only OptionalStepNotInstalled yields
            // Error.
            Report(stepId, StartupStepState.Warning, ex.Message);
        }
    }

    /// Signals the final open_app step as successful.
    /// Separate helper so callers can emit it without building the full step sequence.
    public void ReportOpenApp()
    {
        // Emits Running before Success so listeners see the same two-phase sequence as for other
        // steps (94 then 100).
        Report("open_app", StartupStepState.Running);
        Report("open_app", StartupStepState.Success, "พร้อมใช้งาน");
    }

    // ---- Sentinel exception types for optional-step environment conditions ----

    /// Sentinel exception for optional-step conditions that are purely informational.
    /// Surfaces as a Warning.
    public sealed class OptionalStepInformational : Exception
    {
        public OptionalStepInformational(string message) : base(message) { }
    }

    /// Sentinel exception for optional-step conditions where a required artifact is
    /// absent. Surfaces as an Error.
    public sealed class OptionalStepNotInstalled : Exception
    {
        public OptionalStepNotInstalled(string message) : base(message) { }
    }
}
