using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Account;
using ThaiGameTranslator.Mac.Services.Document;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Support;
using ThaiGameTranslator.Mac.Views.Account;
using ThaiGameTranslator.Mac.Views.Shell;

namespace ThaiGameTranslator.Mac;

public sealed partial class App : Application
{
    // ---- shell bootstrap ---------------------------------------------
    // Set once the host is built; the app menu reads it lazily.
    private static MacAppHost? _appHost;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Native macOS app menu.
        NativeMenu.SetMenu(this, BuildAppMenu(() => _appHost, () => ApplicationLifetime as IClassicDesktopStyleApplicationLifetime));
    }

    /// <summary>
    /// The application menu: About and Settings.
    /// </summary>
    internal static NativeMenu BuildAppMenu(
        Func<MacAppHost?> host,
        Func<IClassicDesktopStyleApplicationLifetime?> desktop)
    {
        var about = new NativeMenuItem("เกี่ยวกับelritec");
        about.Click += async (_, _) =>
        {
            var h = host();
            if (h == null) return;
            h.Logger.Info("[mac-shell] app menu: about");
            try
            {
                // Owned by the main window only while it is visible.
                var owner = desktop()?.MainWindow;
                // An owner that is not visible would tie the dialog to a hidden window, so the
                // dialog runs unowned instead.
                await MacModalDialog.InfoAsync(owner is { IsVisible: true } ? owner : null, "เกี่ยวกับelritec", AboutText(h), "รับทราบ");
            }
            catch (Exception ex) { h.Logger.Warn("[mac-shell] about dialog failed: " + ex.Message); }
        };

        var settings = new NativeMenuItem("ตั้งค่าเพิ่มเติม…") { Gesture = KeyGesture.Parse("Cmd+OemComma") };
        settings.Click += (_, _) =>
        {
            host()?.Logger.Info("[mac-shell] app menu: settings");
            // Settings only opens once the main window exists. During splash or login it is logged
            // and ignored.
            if (desktop()?.MainWindow is MainWindow main) main.OpenSettingsFromMenu();
        };

        return new NativeMenu
        {
            Items = { about, new NativeMenuItemSeparator(), settings },
        };
    }

    internal static string AboutText(MacAppHost host)
        => "elritec (CyvoVik) สำหรับ macOS\n"
           + $"เวอร์ชัน {host.Version.Version} (build {host.Version.BuildNumber}) · {host.Version.Channel}\n"
           + $"Apple Silicon · macOS {Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor}\n\n"
           + "© CyvoVik";

    /// <summary>
    /// Logs whether the bundled Thai UI face is available. The Window style
    /// in App.axaml names it, with Thonburi as the fallback.
    /// </summary>
    private static void RegisterUiFont(MacAppHost host)
    {
        try
        {
            bool loaded = MacDocFonts.NotoAvailable;

            host.Logger.Info($"[mac-shell] ui font CyvoVik Noto Sans Thai " +
                             $"loaded={loaded} registered={MacDocFonts.BundledRegistered}");
        }
        catch (Exception ex)
        {
            host.Logger.Warn("[mac-shell] ui font registration failed: " + ex.Message + " — Thonburi fallback");
        }
    }


    /// Catch-all wiring: GUI bugs that never reach a terminal still get a
    /// record. Every handler only LOGS, the original crash stays whole.
    private static void HookCrashLogging(MacAppHost host)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            host.Logger.Error("Unhandled AppDomain exception", e.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
            host.Logger.Warn($"[mac-account] unobserved task exception: {e.Exception.GetBaseException().GetType().Name}: {e.Exception.GetBaseException().Message}");
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
            host.Logger.Error("Unhandled Dispatcher exception", e.Exception);
    }

    /// <summary>
    /// The GUI app's .env home: a file the user opted into with
    /// <c>TGT_ENV_FILE</c> wins; otherwise an Application Support
    /// <c>.env</c> is picked up when present.
    /// </summary>
    private static DotEnvLoadResult? LoadDotEnv()
    {
        try
        {
            // An explicit TGT_ENV_FILE is never overridden. The Application Support file is used
            // only when the variable is empty or whitespace and the file exists.
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("TGT_ENV_FILE")))
            {
                string bundled = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "CyvoVik", ".env");
                if (File.Exists(bundled))
                    Environment.SetEnvironmentVariable("TGT_ENV_FILE", bundled);
            }
            return DotEnvLoader.LoadForDesktopApp(null);
        }
        catch
        {
            // A .env failure must not block start-up. A null result just skips the dotenv log
            // lines.
            return null;
        }
    }

    /// <summary>
    /// Records where credentials came from. Paths and key NAMES only.
    /// </summary>
    private static void LogDotEnv(MacAppHost host, DotEnvLoadResult? result)
    {
        try
        {
            if (result is not null)
            {
                if (result.FileExists && result.LoadedCount > 0)
                {
                    host.Logger.Info(
                        $"[dotenv] loaded path={MacLogPrivacy.Scrub(result.FilePath)} loadedCount={result.LoadedCount} " +
                        $"skippedCount={result.SkippedCount} keys={string.Join(",", result.LoadedKeys)}");
                }
                else if (result.FilePath is null)
                {
                    host.Logger.Info("[dotenv] not_found searched=[" +
                                     MacLogPrivacy.Scrub(string.Join("; ", result.SearchedPaths)) + "]");
                }
                foreach (string warning in result.Warnings)
                    host.Logger.Warn("[dotenv] warning " + warning);
            }

            DebugLogConfig cfg = DebugLogConfig.Default;
            host.Logger.Info($"[debug-log-config] preset={cfg.Preset ?? "(none)"} verbose={cfg.Verbose} silenceWarnings={cfg.SilenceWarnings}");
        }
        catch { }
    }

    // ---- support-entry dispatch --------------------------------------
    // Diagnostic launches: each ISupportEntry in this assembly claims a
    // command-line flag. A matching launch runs that entry instead of the
    // normal start-up and then exits the process.


    /// <summary>
    /// Every <see cref="ISupportEntry"/> in this assembly with a
    /// parameterless constructor, in a STABLE order (by flag).
    /// </summary>
    internal static IReadOnlyList<ISupportEntry> DiscoverSupportEntries()
        => typeof(App).Assembly.GetTypes()
            .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(ISupportEntry).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
            .Select(t => (ISupportEntry)Activator.CreateInstance(t)!)
            .OrderBy(e => e.Flag, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// The matching entry whose flag comes first on the command line, or
    /// null when the launch is an ordinary one.
    /// </summary>
    private static ISupportEntry? FindSupportEntry(string[] args)
        => DiscoverSupportEntries()
            .Where(e => e.Matches(args))
            .OrderBy(e => ISupportEntry.IndexOfFlag(args, e.Flag))
            .FirstOrDefault();

    /// <summary>
    /// Whether a support entry must pass the version gate first.
    /// </summary>
    internal static bool SupportEntriesCheckVersion => true;

    private static async Task RunSupportEntryAsync(
        ISupportEntry entry, MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Yield first so OnFrameworkInitializationCompleted can return and the framework finish
        // starting before the entry's work begins.
        await Task.Yield();
        int exitCode = 1;
        host.Logger.Info($"[mac-shell] support entry {entry.Flag} ({entry.GetType().Name}) start");

        MacKeychainTokenStore? store = host.ApiClient.TokenStore as MacKeychainTokenStore;
        // While the guard is open, requests to clear the saved login are counted instead of
        // applied. The finally block reports the count, so a support run cannot sign the user out.
        MacKeychainTokenStore.ClearGuard? guard = store?.BeginClearGuard("support-run");
        try
        {
            // Version gate first: a support run never starts under a
            // blocked version.
            if (SupportEntriesCheckVersion)
            {
                using var gate = new MacVersionGate(host);
                var (blocked, reason) = await gate.CheckBlockedAsync();
                host.Logger.Info($"[mac-shell] support entry {entry.Flag}: version gate blocked={blocked} ({reason})");
                if (blocked)
                {
                    // Exit code 3 means the version gate refused the run. 1 is the default for a
                    // crash, and any other value comes from the entry itself.
                    exitCode = 3;
                    host.Logger.Warn($"[mac-shell] support entry {entry.Flag} refused: this version must be updated first");
                    return;
                }
            }

            exitCode = await entry.RunAsync(host, args, desktop);
        }
        catch (Exception ex)
        {
            // Anything that escapes the entry is logged here with its reason.
            host.Logger.Info($"[mac-shell] support entry {entry.Flag} crashed: " + ex.Message);
        }
        finally
        {
            if (store != null && guard != null)
            {
                store.EndClearGuard(guard);
                if (guard.ClearRequests > 0)
                {
                    host.Logger.Info(
                        $"[mac-shell] support entry {entry.Flag} asked {guard.ClearRequests}× to " +
                        "clear the saved login — not applied (support runs never sign the user out)");
                }
            }
            host.Logger.Info($"[mac-shell] support entry {entry.Flag} exit={exitCode}");

            // Exit the process directly so the exit code reaches the caller.
            host.Logger.Info($"[mac-shell] support entry {entry.Flag}: exiting process");
            try { MacHelper.Shared.Dispose(); } catch { }
            // This is reached on every path, including the refused and crashed ones. The process
            // ends here, so code after awaiting this task never runs.
            Environment.Exit(exitCode);
        }
    }


    // ---- normal start-up ---------------------------------------------
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            base.OnFrameworkInitializationCompleted();
            return;
        }

        // The main window only exists after sign-in; until then windows come
        // and go, so shutdown is explicit.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // This runs before the host is built, so values loaded from .env are visible when
        // MacAppHost reads its configuration.
        DotEnvLoadResult? dotEnv = LoadDotEnv();

        MacAppHost host;
        try
        {
            host = new MacAppHost();
        }
        catch (Exception ex)
        {
            // No logger exists yet, so the failure goes to stderr.
            Console.Error.WriteLine(
                $"[mac-account] host init failed: {ex}");
            // Fire-and-forget is used because this method is synchronous. The dialog and shutdown
            // run on later dispatcher turns.
            _ = FailStartupAsync(desktop, splash: null,
                "เปิดแอปไม่สำเร็จ — ดูรายละเอียดใน Log");
            base.OnFrameworkInitializationCompleted();
            return;
        }
        HookCrashLogging(host);
        // Warm-up runs off the UI thread. Scrub calls made before it finishes still work, but may
        // be slower.
        _ = Task.Run(MacLogPrivacy.WarmUp);
        LogDotEnv(host, dotEnv);
        RegisterUiFont(host);
        // The menu reads the host through a lambda, so About stays a no-op until this assignment.
        // It is also a no-op when host creation failed.
        _appHost = host;
        MascotSprite.Log = host.Logger.Info;
        MacHelper.DefaultLog = line => host.Logger.Info(MacLogPrivacy.Scrub(line));
        // Both disposals are wrapped in try/catch so one failing does not skip the other.
        desktop.Exit += (_, _) =>
        {
            try { MacHelper.Shared.Dispose(); } catch { }
            try { MacAccountService.For(host).Dispose(); } catch { }
        };

        // Support entries are chosen after the host, logging and exit hooks are set up, so a
        // diagnostic run gets the same logger and disposal as a normal launch.
        ISupportEntry? supportEntry = FindSupportEntry(desktop.Args ?? Array.Empty<string>());
        if (supportEntry != null)
        {
            _ = RunSupportEntryAsync(supportEntry, host, desktop.Args ?? Array.Empty<string>(), desktop);
            base.OnFrameworkInitializationCompleted();
            return;
        }

        var preload = new MacPreloadWindow();
        preload.SetVersion(host.Version.Version, host.Version.Channel);
        desktop.MainWindow = preload;

        bool started = false;
        preload.Opened += async (_, _) =>
        {
            // Opened can fire more than once on the same window; the flag keeps start-up to a
            // single run.
            if (started) return;
            started = true;
            await RunStartupAsync(host, desktop, preload);
        };
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The window that may own an automatic sign-in dialog: the app's main
    /// window only while it is actually on screen; otherwise null, so the
    /// dialog runs unowned.
    /// </summary>
    internal static Window? AutoDialogOwner(Window? mainWindow)
        => mainWindow is MainWindow { IsVisible: true } m ? m : null;

    internal static async Task RunStartupAsync(
        MacAppHost host, IClassicDesktopStyleApplicationLifetime desktop, MacPreloadWindow firstSplash)
    {
        var splash = firstSplash;
        var shownAt = DateTime.UtcNow;
        // One coordinator per startup run; its progress drives the splash.
        MacStartupCoordinator coordinator = new(m => host.Logger.Info(m));
        coordinator.StepReported += p =>
        {
            // The splash is swapped or set to null around login, so progress goes to whichever
            // splash is current and is dropped while none is shown.
            var s = splash; if (s == null) return;
            try { s.ApplyProgress(p); } catch { }
        };
        MacAccountService account = MacAccountService.For(host);
        // Sign-in dialogs raised by the account service are owned by the main window only after it
        // is visible. During start-up they run unowned.
        account.DialogOwner = () => AutoDialogOwner(desktop.MainWindow);

        // Set when a login happened during start-up; only used for logging.
        DateTime? postLoginStartedAt = null;

        try
        {
            coordinator.Report("app_init", StartupStepState.Running);
            coordinator.Report("app_init", StartupStepState.Success, $"v{host.Version.Version} build {host.Version.BuildNumber}");

            // The native helper warms up in the background; the OCR step
            // below waits for it.
            Task<NativeHello?> helperWarmUp = MacHelper.Shared.WarmUpAsync();
            coordinator.Report("api_connect", StartupStepState.Running);
            string baseUrl = host.ApiClient.Options.BaseUrl;
            if (string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out _))
                coordinator.Report("api_connect", StartupStepState.Warning, "base_url ว่างหรือไม่ถูกต้อง");
            else
                coordinator.Report("api_connect", StartupStepState.Success, $"base_url={baseUrl}");

            // Server-driven version gate FIRST, before the session is
            // even looked at.
            using (var gate = new MacVersionGate(host))
            {
                // The gate runs before session restore, so a blocked version never touches stored
                // credentials. A false result exits with no login or license step.
                if (!await gate.RunAsync(splash))
                {
                    await DismissAsync(splash, shownAt);
                    desktop.Shutdown();
                    return;
                }
            }

            // Set when the user chose to start without the server.
            bool offlineMode = false;

            // Session restore, login and the license gate; the loop re-runs
            // on "ลองอีกครั้ง" or when the session is lost.
            while (true)
            {
                if (!host.Session.IsAuthenticated)
                {
                    coordinator.Report("account", StartupStepState.Running);
                    SessionRestoreOutcome outcome = await MacSessionRestore.RunAsync(
                        host,
                        MacStartupCoordinator.SessionRestoreTimeout,
                        m => host.Logger.Info(m));
                    coordinator.Report("account",
                        outcome == SessionRestoreOutcome.Restored ? StartupStepState.Success : StartupStepState.Warning,
                        outcome switch
                        {
                            SessionRestoreOutcome.Restored => "session restored",
                            SessionRestoreOutcome.NotRestored => "login required",
                            SessionRestoreOutcome.ApiTimeout => $"API timeout after {(int)MacStartupCoordinator.SessionRestoreTimeout.TotalMilliseconds}ms",
                            _ => "API error"
                        });

                    // An API timeout or API error offers retry / offline / exit.
                    if (outcome is SessionRestoreOutcome.ApiTimeout
                        or SessionRestoreOutcome.ApiError)
                    {
                        bool? choice = await MacModalDialog.ChooseAsync(
                            splash,
                            "เชื่อมต่อเซิร์ฟเวอร์ไม่ได้",
                            "ไม่สามารถเชื่อมต่อเซิร์ฟเวอร์ได้ในขณะนี้",
                            primary: "ลองอีกครั้ง", secondary: "เปิดแอปก่อน (ออฟไลน์)", cancel: "ปิดแอป");

                        host.Logger.Info("[mac-account] api-unavailable choice=" +
                                         (choice == true ? "retry" : choice == false ? "offline" : "exit"));

                        if (choice == true)
                        {
                            // Retry re-runs the restore from the top.
                            continue;
                        }
                        // A choice of false means "open offline". It is acted on only if no
                        // session exists yet, because a restore still running can finish while the
                        // dialog is open.
                        if (choice == false)
                        {
                            // Honoured only while no session exists; a restore
                            // that finished meanwhile runs the license gate.
                            if (!host.Session.IsAuthenticated)
                            {
                                // Offline mode leaves the loop without a license check. The credit
                                // refresh below is also skipped.
                                offlineMode = true;
                                break;
                            }
                            host.Logger.Info(
                                "[mac-account] restore finished while the offline choice was open — running the licence gate instead");
                        }
                        // Cancel / closed: exit without login or license.
                        if (choice == null)
                        {
                            await DismissAsync(splash, shownAt);
                            desktop.Shutdown();
                            return;
                        }
                    }

                    // An ApiTimeout or ApiError whose offline choice was overridden falls through
                    // here. It does not match NotRestored, so it goes on to the license gate with
                    // the restored session.
                    if (outcome == SessionRestoreOutcome.NotRestored)
                    {
                        await DismissAsync(splash, shownAt);
                        // Setting splash to null keeps the progress handler and later dismiss
                        // calls off the window that was just closed. It also makes the license
                        // gate and dialogs run without an owner until the post-login splash
                        // exists.
                        splash = null;
                        var login = new LoginWindow(host);
                        desktop.MainWindow = login;
                        bool authed = await login.ShowStandaloneAsync();
                        if (!authed)
                        {
                            host.Logger.Info("[mac-account] login cancelled at start-up — exiting");
                            desktop.Shutdown();
                            return;
                        }
                        // A fresh splash covers the rest of start-up.
                        splash = ShowPostLoginPreload(host, desktop);
                        shownAt = DateTime.UtcNow;
                        postLoginStartedAt = shownAt;
                    }
                }

                // A throw out of the gate counts as an aborted gate; only the
                // message is logged.
                coordinator.Report("license", StartupStepState.Running);
                bool licensed;
                try
                {
                    licensed = await account.RunLicenseGateAsync(splash, "startup");
                }
                catch (Exception ex)
                {
                    host.Logger.Warn("[mac-account] license gate threw: " + ex.Message);
                    licensed = false;
                }
                // A gate that threw is reported the same way as one that returned false.
                coordinator.Report("license", licensed ? StartupStepState.Success : StartupStepState.Warning, licensed ? "license ok" : "gate aborted");

                if (!licensed)
                {
                    // A lost session goes back through restore / login; an
                    // aborted gate with a live session exits.
                    if (!host.Session.IsAuthenticated) continue;
                    await DismissAsync(splash, shownAt);
                    desktop.Shutdown();
                    return;
                }
                break;
            }

            account.StartedOffline = offlineMode;
            if (!offlineMode)
            {
                // Server-authoritative credits (read only).
                coordinator.Report("credits", StartupStepState.Running);
                // Null means the refresh was skipped or failed. Start-up goes on with a warning
                // rather than stopping.
                MacCreditSnapshot? _balanceAtStartup = await account.RefreshCreditsAsync("startup");
                coordinator.Report("credits",
                    _balanceAtStartup == null ? StartupStepState.Warning : StartupStepState.Success,
                    _balanceAtStartup == null ? "credit refresh skipped" : "credit snapshot loaded");
                var plan = account.Plan;
                host.Logger.Info($"[mac-account] AccountState applied reason=startup_restore " +
                    $"plan={(plan.IsPaid ? plan.PlanName : "Free")} " +
                    $"credits={(account.Credits.CurrentBalance < 0 ? "(unset)" : ((long)account.Credits.CurrentBalance).ToString())} " +
                    $"isPaid={plan.IsPaid} isUsable={plan.IsUsable} source={plan.Source}");
            }

            // OCR warm-up: waits for the helper and reports whether Thai
            // recognition is available.
            await coordinator.RunOptionalWithTimeoutAsync(
                "ocr_engine",
                async ct =>
                {
                    // WaitAsync cancels only the wait. The warm-up started earlier keeps running
                    // after the step's timeout.
                    NativeHello? helloPrewarm = await helperWarmUp.WaitAsync(ct);
                    if (helloPrewarm == null)
                        throw new MacStartupCoordinator.OptionalStepInformational("ไม่พบ OCR Engine — จะลองเริ่มใหม่เมื่อเริ่มแปล");
                    var prewarmLangs = await MacHelper.Shared.GetOcrLanguagesAsync(ct);
                    // Thai is detected by any language code starting with "th", ignoring case. For
                    // example, "th-TH" counts.
                    bool hasThai = prewarmLangs.Item2.Any(l => l.StartsWith("th", StringComparison.OrdinalIgnoreCase));
                    return "OCR Engine พร้อมใช้งาน (Apple Vision" + (hasThai ? " · ไทย" : string.Empty) + ")";
                },
                MacStartupCoordinator.OcrEnginePrewarmTimeout);

            var main = new MainWindow(host);
            desktop.MainWindow = main;
            // The main window does not take focus when it first appears.
            main.ShowActivated = false;
            // Closing the main window ends the app.
            main.Closed += (_, _) => desktop.Shutdown(0);

            // Browser bridge warm-up while the splash is still up.
            await coordinator.RunOptionalWithTimeoutAsync(
                "browser_bridge",
                ct => ProbeBrowserBridgeAsync(host, main.Context, ct),
                TimeSpan.FromSeconds(6));

            // The 900 ms pause keeps the final splash progress visible before the window switch.
            // The catch stops a delay failure from reaching the start-up error path.
            try { await Task.Delay(900); } catch { }
            coordinator.ReportOpenApp();
            await TransitionToMainAsync(splash, shownAt, main);

            MacLaunchLocation.ShowNoticeIfNeededAsync(host, main);

            // Auto-activation is turned on only after the main window is shown, so device
            // activation cannot open dialogs over the splash.
            account.AutoActivationEnabled = true;
            if (account.NeedsDeviceActivation)
                account.ActivateAfterLicenseChangeAsync("startup_handover");

            if (postLoginStartedAt is { } pls)
            {
                host.Logger.Info($"[mac-account] preload post_login_done elapsedMs={(long)(DateTime.UtcNow - pls).TotalMilliseconds}");
            }

            host.Logger.Info($"[mac-account] startup complete offline={offlineMode} user={MacLogPrivacy.User(host.Session.CurrentUser?.Email)}");

            // Optional background checks after the main window is up.
            _ = Task.Run(async () =>
            {
                await coordinator.RunOptionalWithTimeoutAsync(
                    "hook_capture",
                    ct =>
                    {
                        MacPermissionState state = MacPermissions.ScreenRecordingState();
                        return Task.FromResult($"Screen Recording={state}");
                    },
                    TimeSpan.FromSeconds(2));

                await coordinator.RunOptionalWithTimeoutAsync(
                    "window_scan",
                    async ct =>
                    {
                        var wins = await MacHelper.Shared.GetWindowsAsync(true, ct);
                        return $"พบหน้าต่าง {wins.Count} รายการ";
                    },
                    TimeSpan.FromSeconds(5));
            });
        }
        catch (Exception ex)
        {
            host.Logger.Error("Startup error", ex);
            await FailStartupAsync(desktop, splash, "เปิดแอปไม่สำเร็จ:\n" + ex.Message);
        }
    }

    // Starts the browser bridge and waits up to five seconds for a paired
    // extension to connect. An unpaired install reports not-installed; a
    // paired one that stays silent is informational.
    private static async Task<string> ProbeBrowserBridgeAsync(
        MacAppHost host, Shell.ShellContext context, CancellationToken ct)
    {
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        string warmUp = await MacIntegrations.StartBridgeForPreloadAsync(host);
        host.Logger.Info("[mac-shell] preload " + warmUp);
        bool hasPairing = HasBridgePairing(host.DataDirectory);
        IBrowserBridge? bridge = context.Get<IBrowserBridge>() ?? MacIntegrations.Bridge
            ?? MacBrowserBridgeService.GetOrCreate(host);
        // The loop waits only when a pairing exists. It polls every 250 ms and stops at 5 s, at
        // the coordinator's cancellation, or once connected.
        while (!bridge.IsConnected && hasPairing && clock.ElapsedMilliseconds < 5_000 && !ct.IsCancellationRequested)
        {
            try { await Task.Delay(250, ct); }
            catch (OperationCanceledException) { break; }
        }
        if (bridge.IsConnected) return "เชื่อมต่อ Browser Extension แล้ว";
        // With no pairing file, a disconnected bridge is reported as not-installed instead of a
        // failed connection.
        if (!hasPairing) throw new MacStartupCoordinator.OptionalStepNotInstalled("ยังไม่ได้ติดตั้ง Browser Extension");
        throw new MacStartupCoordinator.OptionalStepInformational("ไม่สามารถเชื่อมต่อ Extension ได้ กรุณาลองเชื่อมต่อผ่าน Extension ในภายหลัง");
    }

    /// <summary>
    /// True only when the bridge pairing file lists at least one paired
    /// extension, at the root or under "pairing". Never throws;
    /// unreadable/malformed files simply report unpaired.
    /// </summary>
    internal static bool HasBridgePairing(string dataDirectory)
    {
        static bool NonEmpty(JsonElement parent)
        {
            if (parent.ValueKind != JsonValueKind.Object) return false;
            // Both snake_case and camelCase keys are accepted. An empty array counts as unpaired.
            foreach (string key in new[] { "paired_extensions", "pairedExtensions" })
                if (parent.TryGetProperty(key, out var v)
                    && v.ValueKind == JsonValueKind.Array && v.GetArrayLength() > 0) return true;
            return false;
        }

        try
        {
            string path = System.IO.Path.Combine(dataDirectory, "browser_bridge_pairing.json");
            if (!File.Exists(path)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            JsonElement root = doc.RootElement;
            // The root is checked first, then a nested "pairing" object. A non-object root makes
            // TryGetProperty throw, which the catch turns into false.
            return NonEmpty(root)
                || (root.TryGetProperty("pairing", out var pairing) && NonEmpty(pairing));
        }
        catch { return false; }
    }

    /// <summary>
    /// The splash shown after a start-up login while the account, license
    /// and credits load. Never throws toward start-up.
    /// </summary>
    private static MacPreloadWindow? ShowPostLoginPreload(
        MacAppHost host, IClassicDesktopStyleApplicationLifetime desktop)
    {
        try
        {
            var p = new MacPreloadWindow();
            p.SetVersion(host.Version.Version, host.Version.Channel);
            p.SetHeading("กำลังเตรียมระบบ...");
            p.SetStatusLine("กำลังโหลดข้อมูลบัญชีและแพ็กเกจ...");
            desktop.MainWindow = p;
            p.Show();
            host.Logger.Info("[mac-account] preload post_login_begin reason=login_success user=" + MacLogPrivacy.User(host.Session.CurrentUser?.Email));
            return p;
        }
        catch { return null; }  // no splash is strictly better than no start-up
    }

    private static async Task DismissAsync(MacPreloadWindow? splash, DateTime shownAt)
    {
        if (splash == null) return;
        try
        {
            // For example, a splash dismissed 100 ms after it appeared waits another 150 ms, so it
            // never flashes for less than 250 ms.
            var minVisible = TimeSpan.FromMilliseconds(250);
            var elapsed = DateTime.UtcNow - shownAt;
            if (elapsed < minVisible) await Task.Delay(minVisible - elapsed);
            await splash.BeginCloseAsync();
        }
        catch { try { splash.Close(); } catch { } }
    }

    // Splash → main: show the main window, close the splash, then bring
    // the main window forward.
    private static async Task TransitionToMainAsync(
        MacPreloadWindow? splash, DateTime shownAt, Window main)
    {
        // The main window is shown before the splash closes, so there is never a moment with no
        // window on screen.
        try { main.Show(); } catch { }
        await DismissAsync(splash, shownAt);
        try { main.Activate(); } catch { }
    }

    /// <summary>
    /// Modal error screen for failed start-ups: shows a message, then shuts
    /// down with a non-zero exit.
    /// </summary>
    private static async Task FailStartupAsync(
        IClassicDesktopStyleApplicationLifetime desktop, MacPreloadWindow? splash, string message)
    {
        try
        {
            // MinValue makes the elapsed time far larger than the minimum, so the error dismiss
            // skips the 250 ms wait.
            if (splash != null) await DismissAsync(splash, DateTime.MinValue);
            await MacModalDialog.InfoAsync(null, "elritec", message, "รับทราบ");
        }
        catch { }
        // This runs even when the dialog failed, so a failed start-up always ends with exit code
        // 1.
        desktop.Shutdown(1);
    }
}
