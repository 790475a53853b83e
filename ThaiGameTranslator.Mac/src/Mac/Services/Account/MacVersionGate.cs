using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Api.Tokens;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Views.Account;

namespace ThaiGameTranslator.Mac.Services.Account
{
    /// <summary>
    /// The startup version gate for the macOS client (backend platform "mac"):
    ///   1. observe — runs the version check with the mac platform and the
    ///      running arch through its own API client (in-memory token store).
    ///   2. act    — up-to-date → proceed; optional update → update dialog
    ///      (optionally handed to the background download); forced/blocked →
    ///      the dialog is shown and the app closes.
    /// Offline never blocks unless a force block was cached earlier.
    /// </summary>
    public sealed class MacVersionGate : IDisposable
    {
        /// <summary>The platform the Mac client identifies as.</summary>
        public const string BackendPlatform = "mac";

        private readonly MacAppHost _host;
        private readonly ThaiTranslatorApiClient _api;

        public MacVersionGate(MacAppHost host)
        {
            _host = host;
            // Its own API client with an in-memory token store, not the host's
            // authenticated client.
            _api = new ThaiTranslatorApiClient(new ApiOptions
            {
                BaseUrl = host.ApiClient.Options.BaseUrl,
                Timeout = host.ApiClient.Options.Timeout,
                MaxRetriesOn429 = 0,
                AppVersion = host.ApiClient.Options.AppVersion,
                Platform = BackendPlatform,
                Channel = host.ApiClient.Options.Channel,
                UserAgent = host.ApiClient.Options.UserAgent,
            }, new InMemoryTokenStore(), (AppLogger?)null);

            VersionInfo = BuildMacVersionInfo(host);
            Service = new VersionCheckService(_api,
                 new ApiSettingsService(System.IO.Path.Combine(host.DataDirectory, "api_settings.json")),
                 VersionInfo,
                 host.Logger);
            Installer = new MacUpdateInstaller(host);
        }

        /// <summary>The version identity reported to the backend.</summary>
        public AppVersionInfo VersionInfo { get; }

        public VersionCheckService Service { get; }

        public MacUpdateInstaller Installer { get; }

        /// <summary>
        /// The running process architecture as a token: arm64 / x64 / x86, otherwise any.
        /// </summary>
        public static string CurrentArch
        {
            get => RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.Arm64 => "arm64",
                Architecture.X64 => "x64",
                Architecture.X86 => "x86",
                _ => "any",
            };
        }

        /// <summary>
        /// Writes a minimal version.json into a "version-mac" folder of the data
        /// directory so the version check reports version / build number / channel /
        /// platform / arch. Falls back to the host's version info when the write fails.
        /// </summary>
        private static AppVersionInfo BuildMacVersionInfo(MacAppHost host)
        {
            var dir = System.IO.Path.Combine(host.DataDirectory, "version-mac");
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(
                    System.IO.Path.Combine(dir, "version.json"),
                    System.Text.Json.JsonSerializer.Serialize(new
                    {
                        // Key names as AppVersionInfo reads them.
                        version = host.Version.Version,
                        buildNumber = host.Version.BuildNumber,
                        channel = host.Version.Channel,
                        platform = BackendPlatform,
                        arch = CurrentArch,
                    }));
                // The version check reads the identity from this folder, so it reports platform
                // "mac" and the running arch instead of the host's values.
                return new AppVersionInfo(dir, host.Logger);
            }
            catch (Exception ex)
            {
                host.Logger.Warn($"[mac-account] version identity write failed: {ex.Message}");
                // If the write fails, the host's version info is used, which may not carry the
                // "mac" platform or the arch.
                return host.Version;
            }
        }

        /// <summary>
        /// Runs the gate. Returns true = continue startup (account check next);
        /// false = the app must close (forced/blocked update — the dialog was up).
        /// </summary>
        public async Task<bool> RunAsync(Window owner)
        {
            // Bounded latency: an unreachable backend costs at most this timeout
            // before continuing offline.
            VersionCheckResponse? resp;
            try
            {
                // WaitAsync only stops the wait, not CheckAsync itself; a timeout becomes a null
                // response and is handled like offline. Other exceptions from CheckAsync are not
                // caught here and propagate to the caller.
                resp = await Service.CheckAsync().WaitAsync(MacStartupCoordinator.VersionCheckTimeout);
            }
            catch (TimeoutException)
            {
                _host.Logger.Warn("[mac-account] version-check network timeout — treating as offline");
                resp = null;
            }
            if (resp == null)
            {
                // Offline is allowed unless an earlier response left a cached force block; only
                // that cached state can close the app without a reachable backend.
                if (Service.HasCachedForceBlock())
                {
                    _host.Logger.Warn("[mac-account] version-check offline_with_cached_force_block — refusing to continue");
                    await MacModalDialog.InfoAsync(owner, "ต้องอัปเดต",
                        "ไม่สามารถตรวจสอบเวอร์ชันได้ และเวอร์ชันนี้ถูกระงับใช้งานก่อนหน้านี้ กรุณาเชื่อมต่ออินเทอร์เน็ตเพื่ออัปเดต", "รับทราบ");
                    return false;
                }

                _host.Logger.Info("[mac-account] version-check offline soft-warning, continuing");
                return true;
            }

            _host.Logger.Info($"[mac-account] version-check platform={BackendPlatform} arch={CurrentArch} current={VersionInfo.Version} " +
                               $"status={resp.Status} latest={resp.LatestVersion ?? "-"} force={resp.ForceUpdate} canContinue={resp.CanContinue}");

            if (IsUpToDate(resp))
                return true;

            // An optional update whose version was already dismissed is not
            // offered again.
            var blockingForRollout = IsBlocking(resp);
            // Forced or blocked responses skip this check, so dismissing an optional update can
            // never suppress a later forced one for the same version.
            if (!blockingForRollout && !string.IsNullOrWhiteSpace(resp.LatestVersion)
                && Service.IsOptionalUpdateDismissed(resp.LatestVersion))
            {
                _host.Logger.Info($"[mac-account] version-check optional_update_dismissed_skip latest={resp.LatestVersion}");
                return true;
            }

            // A forced gate gets no download manager, so the download cannot be handed to the
            // background while the app is about to close.
            var dlg = new UpdateWindow(resp, Installer, _host.Logger,
                blockingForRollout ? null : MacDownloadManager.For(_host));
            await dlg.ShowAsync(owner);

            if (blockingForRollout)
            {
                _host.Logger.Info($"[mac-account] version-check forced gate latest={resp.LatestVersion} " +
                                   $"user={(dlg.UserChoseDownload ? "downloaded" : "exited")} — closing app");
                return false; // forced gate: do NOT continue into the normal UI
            }

            // Optional update declined: remember the offered version.
            if (!dlg.UserChoseDownload && !string.IsNullOrWhiteSpace(resp.LatestVersion))
            {
                // The dismissal is recorded only when the user did not choose download and a
                // version string is present; an empty or blank version is never stored.
                Service.DismissOptionalUpdate(resp.LatestVersion);
            }

            // Verified in the dialog but not launched: mark the downloaded installer as ready.
            if (dlg.VerifiedInDialog && !dlg.InstallerLaunched && !string.IsNullOrWhiteSpace(resp.DownloadUrl))
            {
                // The target path falls back to "latest" as the version segment when the response
                // carries no LatestVersion.
                ShellUpdateNotice.SetReady(
                    Installer.GetTargetPath(resp.DownloadUrl!, resp.LatestVersion ?? "latest"),
                    resp.LatestVersion);
            }

            _host.Logger.Info($"[mac-account] version-check optional offered latest={resp.LatestVersion} " +
                               $"user={(dlg.HandedToBackground ? "downloading-in-background" : (dlg.UserChoseDownload ? "downloaded" : "later"))}");
            // Returns false when the installer was started from the dialog, so startup does not
            // continue into the normal UI while the installer runs.
            return !dlg.InstallerLaunched; // never continue behind a launched installer
        }

        /// <summary>
        /// Read-only probe: asks the version check whether the user should be blocked.
        /// It never downloads, launches installers, exits, or mutates dialog state.
        /// </summary>
        public async Task<(bool Blocked, string Reason)> CheckBlockedAsync()
        {
            VersionCheckResponse? resp;
            try
            {
                resp = await Service.CheckAsync().WaitAsync(MacStartupCoordinator.VersionCheckTimeout);
            }
            catch (TimeoutException)
            {
                resp = null;
            }
            catch (Exception ex)
            {
                // Probe errors never crash the app; only a cached force block blocks.
                return (Service.HasCachedForceBlock(),
                    $"check failed ({ex.GetType().Name}); cached force block={Service.HasCachedForceBlock()}");
            }

            if (resp == null)
            {
                return Service.HasCachedForceBlock()
                    ? (true, "offline with a cached force block")
                    : (false, "offline — no cached block");
            }

            var blocked = IsBlocking(resp);
            return (blocked, $"status={resp.Status} latest={resp.LatestVersion ?? "-"} force={resp.ForceUpdate} canContinue={resp.CanContinue}");
        }

        /// <summary>True when the response describes this build as current.</summary>
        internal static bool IsUpToDate(VersionCheckResponse resp)
            => resp.Status == "latest"
               || (!resp.UpdateAvailable && !resp.ForceUpdate
                   && resp.Status != "blocked"
                   && resp.Status != "force_update_required");

        /// <summary>
        /// A build that IsUpToDate accepts is never blocking, even if CanContinue is false. For
        /// example, Status "latest" with CanContinue false still proceeds.
        /// </summary>
        internal static bool IsBlocking(VersionCheckResponse resp)
            => !IsUpToDate(resp)
               && (resp.Status == "blocked"
                   || resp.Status == "force_update_required"
                   || resp.ForceUpdate
                   || !resp.CanContinue);

        /// <summary>
        /// Disposes only the client this gate created; the host's client is left alone.
        /// </summary>
        public void Dispose() => _api.Dispose();
    }
}
