using System.Runtime.CompilerServices;
using Avalonia.Threading;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;

namespace ThaiGameTranslator.Mac.Services.Account;

/// <summary>
/// macOS account lifecycle: session, licence gate and device activation,
/// heartbeat and credit balance timers, badge and plan via shared App.Services.
/// Logout stops the timers, signs the session out, resets the licence and
/// clears the keychain.
/// </summary>
public sealed class MacAccountService : ILicenseInfo, IDisposable
{
    public const int VideoLicensePriceThb = 299;
    public const string VideoLicenseFeatureId = "video_editor";

    public MacAppHost Host { get; }
    public MacCreditBalance Credits { get; }
    public ThaiGameTranslator.App.Services.BillingService Billing { get; }
    public ThaiGameTranslator.App.Services.HeartbeatScheduler Heartbeat { get; }

    private Avalonia.Threading.DispatcherTimer? _creditTimer;
    private bool _deviceUsageRefreshAttempted;
    private bool _disposed;
    private bool _startedOffline;
    private int _interactiveSignIns;
    private static readonly ConditionalWeakTable<MacAppHost, MacAccountService> ByHost = new();

    /// <summary>Set when the app started without a signed-in session. When the
    /// session later turns Authenticated through a path that does not run the
    /// startup licence gate, the catch-up runs the gate and activates the
    /// device — unless an interactive sign-in is active, which runs the gate
    /// itself (see <see cref="OnInteractiveSignInEnded"/>). Setting it while
    /// the session is already signed in runs the catch-up at once.</summary>
    public bool StartedOffline
    {
        get => _startedOffline;
        set
        {
            _startedOffline = value;
            if (value && Host.Session.GateState == AuthGateState.Authenticated)
            {
                // The flag is cleared before the catch-up starts so SessionChanged does not start
                // a second one.
                _startedOffline = false;
                Host.Logger.Info("[mac-account] offline start but the session is already signed in — running the licence gate");
                _ = CatchUpAfterOfflineStartAsync();
            }
        }
    }

    public static MacAccountService For(MacAppHost host) =>
        ByHost.GetValue(host, static h => new MacAccountService(h));

    private MacAccountService(MacAppHost host)
    {
        Host = host;
        if (host.ApiClient.TokenStore is MacKeychainTokenStore keychain)
            keychain.Log = host.Logger.Info;
        Credits = new MacCreditBalance(host.ApiClient.TokenStore,
            host.ApiClient.Options.BaseUrl, host.Logger,
            ct => host.ApiClient.TryRefreshNowAsync(ct));
        Billing = new ThaiGameTranslator.App.Services.BillingService(host.ApiClient, host.Logger);
        Heartbeat = new ThaiGameTranslator.App.Services.HeartbeatScheduler(host.License, host.Logger);

        // Each step is isolated so one failing reset does not keep the others from running.
        host.Session.AccountStateInvalidating += (_, e) =>
        {
            host.Logger.Info($"[mac-account] invalidating state reason={e.Reason}");
            try { host.License.Reset(); }
            catch (Exception ex) { host.Logger.Warn($"[mac-account] License.Reset failed: {ex.Message}"); }
            try { Credits.Clear(e.Reason); }
            catch (Exception ex) { host.Logger.Warn($"[mac-account] credits clear failed: {ex.Message}"); }
            try { Heartbeat.Stop(); }
            catch { /* stop is idempotent */ }
            _deviceUsageRefreshAttempted = false;
        };
        // Posted to the UI thread because timers and the catch-up state are only touched there;
        // the event may arrive from any thread.
        host.Session.SessionChanged += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (Host.Session.GateState == AuthGateState.Authenticated)
            {
                EnsureProtectedTimersStarted("session_changed");
                // After an offline start the first authentication may arrive
                // through a path that never runs the startup licence gate; the
                // catch-up below runs it. An interactive sign-in in flight runs
                // the gate itself, so the catch-up waits for it to end (see
                // OnInteractiveSignInEnded).
                if (_startedOffline && _interactiveSignIns > 0)
                {
                    Host.Logger.Info("[mac-account] signed in after an offline start — the interactive sign-in runs the licence gate (no automatic catch-up)");
                }
                else if (_startedOffline)
                {
                    _startedOffline = false;
                    Host.Logger.Info("[mac-account] late session restore after an offline start — running the licence gate (activate-device)");
                    _ = CatchUpAfterOfflineStartAsync();
                }
            }
            else StopProtectedTimers($"session_state={Host.Session.GateState}");
            RaiseChanged();
        });
        host.License.LicenseChanged += (_, _) =>
        {
            // Licence active without a device on this Mac: re-run the
            // activation; otherwise make sure the heartbeat runs.
            if (Host.License.LastStatus?.Active == true)
            {
                // The activation check runs on the UI thread because it reads and sets state
                // shared with the UI-thread gate paths.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (NeedsDeviceActivation)
                        _ = ActivateAfterLicenseChangeAsync("license_changed");
                    else
                        StartHeartbeatIfLicensed("license_changed");
                });
            }
            RaiseChanged();
        };
        Credits.BalanceChanged += (_, _, _) => RaiseChanged();
    }

    /// <summary>
    /// Marks an interactive sign-in as active until the returned scope is
    /// disposed, so the offline catch-up never runs the licence gate while
    /// the interactive sign-in is still running its own.
    /// </summary>
    public IDisposable BeginInteractiveSignIn()
    {
        _interactiveSignIns++;
        return new InteractiveScope(this);
    }

    internal bool InteractiveSignInActive => _interactiveSignIns > 0;

    private void OnInteractiveSignInEnded()
    {
        // Only the last of overlapping interactive sign-ins runs the catch-up.
        if (_interactiveSignIns > 0 || !_startedOffline || _disposed) return;
        if (Host.Session.GateState != AuthGateState.Authenticated) return;
        // The session turned Authenticated while the interactive sign-in was
        // active, so the catch-up deferred itself; run it now.
        _startedOffline = false;
        Host.Logger.Info("[mac-account] interactive sign-in ended without running the licence gate, but the session is signed in — running the catch-up");
        _ = CatchUpAfterOfflineStartAsync();
    }

    /// <summary>
    /// Enables the automatic device activation after a licence change.
    /// </summary>
    public bool AutoActivationEnabled { get; set; }

    /// <summary>
    /// True when the licence is active but this Mac has no activated device
    /// and an automatic activation may run now: enabled, none in flight,
    /// signed in, and the backoff after the last failure has elapsed.
    /// </summary>
    internal bool NeedsDeviceActivation =>
        ShouldAutoActivate(AutoActivationEnabled, _activationInFlight,
            Host.Session.GateState == AuthGateState.Authenticated,
            Host.License.LastStatus?.Active, Host.License.CurrentDevice is not null,
            DateTime.UtcNow - _lastAutoActivationFailureUtc);

    /// <summary>
    /// True when every condition holds and the 2-minute backoff after the last
    /// failed attempt has elapsed.
    /// </summary>
    internal static bool ShouldAutoActivate(
        bool enabled, bool inFlight, bool authenticated, bool? licenceActive,
        bool deviceActivated, TimeSpan sinceLastFailure) =>
        enabled && !inFlight && authenticated && licenceActive == true &&
        !deviceActivated && sinceLastFailure > TimeSpan.FromMinutes(2);

    /// <summary>
    /// Supplies the window that owns the device-limit dialog.
    /// </summary>
    internal Func<Avalonia.Controls.Window?>? DialogOwner { get; set; }

    /// <summary>Last time an automatic activation ended without a device.
    /// Backoff floor for <see cref="NeedsDeviceActivation"/>.</summary>
    private DateTime _lastAutoActivationFailureUtc = DateTime.MinValue;

    /// <summary>Serialises the latch — at most one consume attempt at a time.</summary>
    private bool _activationInFlight;

    /// <summary>
    /// Test seam (leave null in production). Replaces the activate-device
    /// attempt after a licence change; returning false applies the backoff.
    /// </summary>
    internal Func<Avalonia.Controls.Window?, ThaiGameTranslator.Api.Models.LicenseStatus, string, System.Threading.Tasks.Task<bool>>? ActivateOverrideForTest { get; set; }

    internal async Task ActivateAfterLicenseChangeAsync(string reason)
    {
        // NeedsDeviceActivation also blocks re-entry through _activationInFlight, which is set
        // only after this check; both run on the UI thread, so no second activation starts between
        // them.
        if (!NeedsDeviceActivation) return;
        if (Host.License.LastStatus is not { } status) return;
        _activationInFlight = true;
        try
        {
            Host.Logger.Info($"[mac-account] licence is active without a device on this Mac — activating reason={reason}");
            var owner = DialogOwner?.Invoke();
            var stub = ActivateOverrideForTest;
            if (stub is not null)
            {
                // The test seam skips the outcome handling below, including heartbeat start and
                // refresh.
                if (!await stub(owner, status, reason)) _lastAutoActivationFailureUtc = DateTime.UtcNow;
                return;
            }
            DeviceActivation outcome;
            try { outcome = await ActivateDeviceAsync(owner, status, reason, automatic: true); }
            catch (Exception ex)
            {
                _lastAutoActivationFailureUtc = DateTime.UtcNow;
                Host.Logger.Warn($"[mac-account] activate-device after licence change failed: {ex.Message}");
                return;
            }
            switch (outcome)
            {
                case DeviceActivation.Activated:
                    StartHeartbeatIfLicensed(reason);
                    _ = RefreshAllAsync("device_activated");
                    break;
                // Automatic activation still closes the app when the user explicitly picks
                // "ปิดแอป".
                case DeviceActivation.CloseApp:
                    Host.Logger.Info("[mac-account] device-limit dialog → ปิดแอป");
                    ShutdownApp("device_limit_close_app");
                    break;
                case DeviceActivation.SignedOut:
                    break; // the dialog already signed the session out.
                case DeviceActivation.Deferred:
                    _lastAutoActivationFailureUtc = DateTime.UtcNow;
                    Host.Logger.Info($"[mac-account] device-limit dialog closed without a choice — not now; session kept, retried on a later licence change reason={reason}");
                    break;
            }
        }
        finally
        {
            _activationInFlight = false;
            RaiseChanged();
        }
    }

    internal Action<string>? ShutdownOverrideForTest { get; set; }

    private void ShutdownApp(string reason)
    {
        if (ShutdownOverrideForTest is { } stub) { stub(reason); return; }
        (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    /// <summary>
    /// Late-restore counterpart of the startup licence gate (see
    /// <see cref="StartedOffline"/>). Runs after the session is already
    /// authenticated; when the gate fails while the session is still signed
    /// in, the app shuts down. Otherwise the credits are refreshed.
    /// </summary>
    private async Task CatchUpAfterOfflineStartAsync()
    {
        try
        {
            // Passing automatic=true makes a dismissed device-limit dialog defer instead of
            // closing the app. A false result with the session already signed out leaves the app
            // running signed out; credits are still refreshed after that.
            if (!await AfterReloginAsync(DialogOwner?.Invoke(), true))
            {
                if (Host.Session.IsAuthenticated)
                {
                    Host.Logger.Info("[mac-account] device-limit dialog after a late restore → ปิดแอป");
                    ShutdownApp("late_restore_close_app");
                    return;
                }
            }
            await RefreshCreditsAsync("late_restore");
        }
        catch (Exception ex)
        {
            Host.Logger.Warn($"[mac-account] catch-up after offline start failed: {ex.Message}");
        }
        RaiseChanged();
    }

    public event Action? Changed;

    private void RaiseChanged()
    {
        // Changed always fires on the UI thread; calls from other threads are re-posted.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(RaiseChanged);
            return;
        }
        // A throwing subscriber is logged so it cannot break the caller's flow.
        try { Changed?.Invoke(); }
        catch (Exception ex) { Host.Logger.Warn($"[mac-account] Changed handler threw: {ex.Message}"); }
    }

    public AuthUser? User => Host.Session.CurrentUser;
    public bool IsAuthenticated => Host.Session.IsAuthenticated;
    public string? Role => User?.Role;
    /// <summary>
    /// Role checks ignore case; a null role is neither.
    /// </summary>
    public bool IsCeo => string.Equals(Role, "ceo", StringComparison.OrdinalIgnoreCase);
    public bool IsAdminOrCeo => IsCeo || string.Equals(Role, "admin", StringComparison.OrdinalIgnoreCase);

    public ThaiGameTranslator.App.Services.AccountPlan Plan =>
        ThaiGameTranslator.App.Services.AccountPlanMapper.FromLicenseStatus(Host.License.LastStatus);

    public ThaiGameTranslator.App.Services.PlanBadgeMetadata.Badge Badge =>
        Host.License.LastStatus is null
            ? ThaiGameTranslator.App.Services.PlanBadgeMetadata.Unknown
            : ThaiGameTranslator.App.Services.PlanBadgeMetadata.Resolve(Plan.PlanId);

    public bool OwnsVideoEditor
    {
        get
        {
            var status = Host.License.LastStatus;
            // Staff roles own the video editor regardless of licence status.
            if (!string.IsNullOrWhiteSpace(Role))
            {
                if (Role.Equals("admin", StringComparison.OrdinalIgnoreCase) ||
                    Role.Equals("ceo", StringComparison.OrdinalIgnoreCase) ||
                    Role.Equals("superadmin", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            if (status is null) return false;
            return status.Limits?.VideoEditor == true ||
                   status.License?.Features?.VideoEditor == true;
        }
    }

    /// <summary>
    /// Shows "—" when signed out or before any status has loaded.
    /// </summary>
    public string PlanName => Host.License.LastStatus is null || !IsAuthenticated ? "—" : Badge.DisplayName;

    Task ILicenseInfo.RefreshAsync() => RefreshLicenseAsync("license_info");

    public string LicenseInfoLine
    {
        get
        {
            // Checked in order: signed out, then a fetch error shows offline even when an older
            // status is cached.
            if (!IsAuthenticated) return "ยังไม่ได้เข้าสู่ระบบ";
            if (!string.IsNullOrEmpty(Host.License.LastFetchError))
                return "สถานะบัญชี: ออฟไลน์";
            if (Host.License.LastStatus is not { } status)
                return "แพ็กเกจ: กำลังโหลด...";
            var usage = FormatDeviceUsageLine(status);
            // The "-/-" text doubles as the missing-usage signal, so changing that literal in
            // FormatDeviceUsageLine disables this refresh. The flag limits it to one refresh per
            // account state; AccountStateInvalidating clears it again.
            if (usage == "เครื่อง -/-" && !_deviceUsageRefreshAttempted)
            {
                _deviceUsageRefreshAttempted = true;
                Host.Logger.Info("[mac-account] deviceUsage missing; refreshing status once");
                _ = RefreshLicenseAsync("device_usage_missing");
            }
            return $"แพ็กเกจ • {usage}";
        }
    }

    public string FormatDeviceUsageLine(LicenseStatus status)
    {
        // Each count takes the first non-null of four status shapes in this order; if either count
        // is missing the line shows "-/-".
        int? used = status.Devices?.Used ?? status.DeviceUsage?.Used ?? status.Device?.Used ?? status.ActiveDevices;
        int? max = status.Devices?.Limit ?? status.DeviceUsage?.Limit ?? status.Device?.Limit ?? status.MaxDevices;
        if (used is null || max is null) return "เครื่อง -/-";
        var normalized = used.Value;
        // A signed-in account always occupies at least this Mac, so a reported used count of 0 or
        // less shows as 1 when a positive limit is known. Example: used=0, max=3 gives "เครื่อง
        // 1/3". A zero limit leaves the count as reported.
        if (IsAuthenticated && max.Value > 0 && normalized <= 0) normalized = 1;
        return $"เครื่อง {normalized}/{max}";
    }

    public async Task<bool> RefreshLicenseAsync(string reason)
    {
        if (!IsAuthenticated) return false;
        try
        {
            var status = await Host.License.RefreshStatusAsync(reason);
            var plan = ThaiGameTranslator.App.Services.AccountPlanMapper.FromLicenseStatus(status);
            Host.Logger.Info(
                $"[mac-account] license refreshed reason={reason} plan={plan.PlanId} paid={plan.IsPaid} " +
                $"devices={FormatDeviceUsageLine(status)} videoEditor={OwnsVideoEditor}");
            return true;
        }
        catch (Exception ex)
        {
            Host.Logger.Warn($"[mac-account] license refresh failed reason={reason}: {ex.Message}");
            return false;
        }
    }

    public Task<MacCreditSnapshot> RefreshCreditsAsync(string source) => Credits.RefreshAsync(source);

    public async Task RefreshAllAsync(string reason)
    {
        await RefreshLicenseAsync(reason);
        await RefreshCreditsAsync(reason);
    }

    /// <summary>
    /// Treated as the session being invalid, unlike transport errors.
    /// </summary>
    static bool IsAuthFailure(ApiException ex) =>
        ex.StatusCode == 401 ||
        ex.Code is "AUTH_INVALID" or "NO_TOKEN" or "UNAUTHORIZED" or "Unauthorized";

    internal static bool IsDeviceLimit(ApiException ex) =>
        string.Equals(ex.Code, "DEVICE_LIMIT_REACHED", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(ex.Code, "DEVICE_LIMIT_EXCEEDED", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Device counts for the device-limit dialog. The status fields win; the
    /// error details' "limit" covers a missing or zero limit, and a missing
    /// active count falls back to the limit.
    /// </summary>
    internal static (int Active, int Limit) DeviceLimitCounts(ApiException ex, LicenseStatus? status)
    {
        int? limit = status?.Devices?.Limit ?? status?.DeviceUsage?.Limit
            ?? status?.Device?.Limit ?? status?.MaxDevices;
        // The error details' "limit" is read only when the status gives no positive limit; it may
        // arrive as a JSON number or a numeric string, and anything else leaves the limit
        // unchanged.
        if ((limit is null || limit.Value <= 0) &&
            ex.Details is { } details && details.TryGetValue("limit", out var el))
        {
            if (el.ValueKind == System.Text.Json.JsonValueKind.Number && el.TryGetInt32(out var n)) limit = n;
            else if (el.ValueKind == System.Text.Json.JsonValueKind.String &&
                     int.TryParse(el.GetString(), out var s)) limit = s;
        }
        int? active = status?.Devices?.Used ?? status?.DeviceUsage?.Used ?? status?.Device?.Used ?? status?.ActiveDevices;
        // The server refused because the limit is full, so a missing or zero active count is shown
        // as the limit itself. Example: limit=2 and no usage fields gives (2, 2); with neither
        // known the result is (0, 0).
        if ((active is null || active.Value <= 0) && limit is not null && limit.Value > 0) active = limit;
        return (active ?? 0, limit ?? 0);
    }

    enum DeviceActivation
    {
        Activated,
        SignedOut,
        CloseApp,
        Deferred,
    }

    async Task<DeviceActivation> ActivateDeviceAsync(Avalonia.Controls.Window? owner, LicenseStatus status, string reason, bool automatic = false)
    {
        DeviceRecord device;
        var choice = default(ThaiGameTranslator.Mac.Views.Account.MacModalDialog.Choice);
        bool autoDismiss = false;
        // Loops only while the user picks retry; every other answer breaks out. Only the
        // device-limit error is caught here, so any other exception from the activation leaves
        // this method to the caller.
        while (true)
        {
            try
            {
                device = await Host.License.ActivateDeviceAsync(MacSystemInfo.ComputerName);
                Host.Logger.Info($"[mac-account] license gate: device activated name=\"{ThaiGameTranslator.Mac.Services.Shell.MacLogPrivacy.Scrub(device.DeviceName)}\" platform={device.Platform} reason={reason}");
                return DeviceActivation.Activated;
            }
            catch (ApiException ex) when (IsDeviceLimit(ex))
            {
                var (active, max) = DeviceLimitCounts(ex, status);
                Host.Logger.Warn($"[mac-account] license gate: {ex.Code} {active}/{max} reason={reason} — device-limit dialog");
                choice = await ThaiGameTranslator.Mac.Views.Account.MacModalDialog.ChooseDetailedAsync(
                    owner, "อุปกรณ์ครบสิทธิ์แล้ว",
                    string.Concat($"บัญชีนี้ใช้ครบจำนวนอุปกรณ์แล้ว ({active}/{max})\n\n",
                            "ลองใหม่ = กดหลังออกจากระบบในอุปกรณ์อื่นแล้ว\nออกจากระบบ = เข้าด้วยบัญชีอื่น"),
                    "ลองใหม่", "ออกจากระบบ",
                    "ปิดแอป",
                    danger: false);
                // "ลองใหม่" runs the consume call again. For an automatic caller
                // a dismissed dialog means "not now" (deferred); otherwise a
                // dismiss closes the app.
                autoDismiss = automatic && choice == ThaiGameTranslator.Mac.Views.Account.MacModalDialog.Choice.Dismissed;
                var answer = choice switch
                {
                    ThaiGameTranslator.Mac.Views.Account.MacModalDialog.Choice.Primary => "retry",
                    ThaiGameTranslator.Mac.Views.Account.MacModalDialog.Choice.Alternative => "logout",
                    ThaiGameTranslator.Mac.Views.Account.MacModalDialog.Choice.Cancel => "close_app",
                    _ => autoDismiss ? "dismissed(not_now)" : "dismissed(close_app)",
                };
                Host.Logger.Info($"[mac-account] device-limit dialog answer={answer} automatic={automatic}");
                if (choice != ThaiGameTranslator.Mac.Views.Account.MacModalDialog.Choice.Primary) break;
            }
        }
        // Sign-out happens here, after the loop, so the caller sees SignedOut with the session
        // already gone and must not sign out again.
        if (choice == ThaiGameTranslator.Mac.Views.Account.MacModalDialog.Choice.Alternative)
        {
            await SignOutAsync("device_limit_logout");
            RaiseChanged();
            return DeviceActivation.SignedOut;
        }
        return autoDismiss ? DeviceActivation.Deferred : DeviceActivation.CloseApp;
    }

    public async Task<bool> RunLicenseGateAsync(
        Avalonia.Controls.Window? owner, string reason = "startup")
    {
        if (!IsAuthenticated)
        {
            Host.Logger.Info("[mac-account] license gate skipped reason=no_token");
            return false;
        }
        try
        {
            var status = await Host.License.RefreshStatusAsync(reason);
            // An inactive licence passes the gate as the Free plan without activating a device.
            if (!status.Active)
            {
                Host.Logger.Info("[mac-account] license gate: inactive — treating as Free plan");
                return true;
            }
            return await ActivateDeviceAsync(owner, status, reason) == DeviceActivation.Activated;
        }
        catch (ApiException ex) when (IsAuthFailure(ex))
        {
            Host.Logger.Warn($"[mac-account] license gate: {ex.Code} — session is no longer valid");
            await SignOutAsync("license_auth_invalid");
            return false;
        }
        catch (Exception ex)
        {
            Host.Logger.Warn($"[mac-account] license gate transport error: {ex.Message}");
            return await ThaiGameTranslator.Mac.Views.Account.MacModalDialog.ConfirmAsync(
                owner, "ตรวจสิทธิ์ใช้งานไม่ได้",
                $"เชื่อมต่อเซิร์ฟเวอร์ตรวจสิทธิ์ไม่ได้:\n{ex.Message}",
                "ใช้ต่อแบบออฟไลน์", "ปิดแอป", false);
        }
    }

    /// <summary>
    /// True when the session is authenticated, the licence is active, but
    /// this Mac has no activated device.
    /// </summary>
    bool PaidWithoutDevice
    {
        get
        {
            if (Host.Session.GateState != AuthGateState.Authenticated) return false;
            return Host.License.LastStatus?.Active == true && Host.License.CurrentDevice is null;
        }
    }

    /// <summary>
    /// After a re-login: refreshes the licence, activates this Mac's device
    /// when the licence is active, then starts the protected timers. Returns
    /// false when the device-limit dialog signed the session out or closed
    /// the app; a dismissed dialog keeps the session.
    /// </summary>
    public Task<bool> AfterReloginAsync(Avalonia.Controls.Window? owner = null)
        => AfterReloginAsync(owner, automatic: false);

    /// <summary>The licence gate run in flight, shared by concurrent callers.</summary>
    Task<bool>? _reloginGate;

    /// <summary>Number of gate runs started; read by tests.</summary>
    internal int ReloginGateRuns { get; private set; }

    /// <summary>Whether the gate run in <see cref="_reloginGate"/> was started automatically.</summary>
    bool _reloginGateAutomatic;

    /// <summary>
    /// Single-flight: a caller joins a gate run still in flight. An
    /// interactive caller that finds an automatic run waits for it and then
    /// runs the gate itself if this Mac is still paid without a device.
    /// </summary>
    internal Task<bool> AfterReloginAsync(Avalonia.Controls.Window? owner, bool automatic)
    {
        var running = _reloginGate;
        // A completed gate task is never reused; a new call after completion always starts a fresh
        // run.
        if (running is not null && !running.IsCompleted)
        {
            // An interactive caller replaces the automatic run with a follow-up so that later
            // interactive callers join the follow-up rather than the automatic run, and it may
            // show its own dialog if the automatic one deferred.
            if (!automatic && _reloginGateAutomatic)
            {
                Host.Logger.Info("[mac-account] licence gate already running (automatic) — interactive caller waits, then re-checks the device");
                var followUp = FollowAutomaticGateAsync(running, owner);
                _reloginGate = followUp;
                _reloginGateAutomatic = false;
                return followUp;
            }
            Host.Logger.Info($"[mac-account] licence gate already running — {(automatic ? "automatic" : "interactive")} caller joins it");
            return running;
        }
        var task = AfterReloginOnceAsync(owner, automatic);
        _reloginGate = task;
        _reloginGateAutomatic = automatic;
        return task;
    }

    /// <summary>Interactive follow-up to an automatic gate run: when that run
    /// succeeded but left this Mac paid without a device, the gate runs once
    /// more, interactively. Otherwise the automatic run's outcome stands.</summary>
    async Task<bool> FollowAutomaticGateAsync(Task<bool> automaticRun, Avalonia.Controls.Window? owner)
    {
        var outcome = await automaticRun;
        // A false outcome means the app closed or the session signed out, so no second gate runs.
        if (!outcome || !PaidWithoutDevice) return outcome;
        Host.Logger.Info("[mac-account] the automatic licence gate left this Mac without an activated device (not now / transport) — running the interactive gate");
        return await AfterReloginOnceAsync(owner, automatic: false);
    }

    private async Task<bool> AfterReloginOnceAsync(Avalonia.Controls.Window? owner, bool automatic)
    {
        ReloginGateRuns++;
        // Hold the activation guard while the gate runs so a LicenseChanged
        // raised meanwhile does not start a second activation; the previous
        // value is restored afterwards.
        bool wasInFlight = _activationInFlight;
        _activationInFlight = true;
        try
        {
        var reason = automatic ? "late_restore" : "relogin";
        try
        {
            var status = await Host.License.RefreshStatusAsync(reason);
            if (status.Active)
            {
                try
                {
                    var outcome = await ActivateDeviceAsync(owner, status, reason, automatic);
                    // Deferred still returns true and starts the timers: the session is kept, and
                    // the failure time delays the next automatic activation by the 2-minute
                    // backoff.
                    if (outcome == DeviceActivation.Deferred)
                    {
                        _lastAutoActivationFailureUtc = DateTime.UtcNow;
                        Host.Logger.Info($"[mac-account] device-limit dialog closed without a choice — not now; session kept reason={reason}");
                    }
                    else if (outcome != DeviceActivation.Activated)
                    {
                        // CloseApp or SignedOut: callers treat false as
                        // "stay signed out".
                        return false;
                    }
                }
                catch (ApiException ex)
                {
                    Host.Logger.Warn($"[mac-account] re-login activate-device failed: {ex.Code} - {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Host.Logger.Warn($"[mac-account] re-login license refresh failed: {ex.Message}");
        }
        EnsureProtectedTimersStarted(reason);
        return true;
        }
        finally
        {
            _activationInFlight = wasInFlight;
        }
    }

    public void EnsureProtectedTimersStarted(string reason)
    {
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => EnsureProtectedTimersStarted(reason));
            return;
        }
        if (_disposed) return;
        var gate = Host.Session.GateState;
        if (gate != AuthGateState.Authenticated)
        {
            Host.Logger.Info($"[mac-account] protected timers NOT started — gate={gate} reason={reason}");
            return;
        }
        // Refreshes credits at once on every call, even when the timer is already running.
        _ = RefreshCreditsAsync("mainwindow_timer");
        // The timer is created once and reused across sign-ins; Stop only disables it.
        _creditTimer ??= CreateCreditTimer();
        if (!_creditTimer.IsEnabled)
        {
            _creditTimer.Start();
            Host.Logger.Info($"[mac-account] credit balance timer started (60 s) reason={reason}");
        }
        StartHeartbeatIfLicensed(reason);
    }

    void StartHeartbeatIfLicensed(string reason)
    {
        if (Host.Session.GateState != AuthGateState.Authenticated) return;
        // Free or unknown licences get no heartbeat.
        if (Host.License.LastStatus?.Active != true)
        {
            Host.Logger.Info($"[mac-account] heartbeat not started — licence {(Host.License.LastStatus is null ? "unknown" : "inactive (Free)")} reason={reason}");
            return;
        }
        try { Heartbeat.Start(); }
        catch (Exception ex) { Host.Logger.Warn($"[mac-account] heartbeat start failed: {ex.Message}"); }
    }

    public void StopProtectedTimers(string reason)
    {
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => StopProtectedTimers(reason));
            return;
        }
        Host.Logger.Info($"[mac-account] stopping protected timers reason={reason}");
        try { _creditTimer?.Stop(); } catch { /* stopped on logout */ }
        try { Heartbeat.Stop(); } catch { /* heartbeat stop is idempotent */ }
    }

    public bool CreditTimerRunning => _creditTimer?.IsEnabled == true;

    private Avalonia.Threading.DispatcherTimer CreateCreditTimer()
    {
        var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        timer.Tick += async (_, _) => await RefreshCreditsAsync("mainwindow_timer");
        return timer;
    }

    public async Task LogoutAsync()
    {
        var who = User?.Email ?? "(none)";
        try
        {
            // Timers stop before sign-out so no tick calls the API during or after it.
            StopProtectedTimers("logout");
            await SignOutAsync("logout");
            Host.Logger.Info($"[mac-account] logout done user={who}");
        }
        catch (Exception ex)
        {
            Host.Logger.Warn($"[mac-account] logout failed: {ex.Message}");
        }
        RaiseChanged();
    }

    private async Task SignOutAsync(string reason)
    {
        // The session is signed out before the keychain is cleared; a keychain failure is only
        // logged.
        await Host.Session.LogoutAsync();
        Host.License.Reset();
        if (Host.ApiClient.TokenStore is MacKeychainTokenStore keychain)
        {
            try { await keychain.ClearNowAsync(); }
            catch (Exception ex)
            {
                Host.Logger.Warn($"[mac-account] keychain delete failed reason={reason}: {ex.Message}");
            }
        }
    }

    public void Dispose()
    {
        // Dispose runs at most once; after it timers cannot be started again.
        if (_disposed) return;
        _disposed = true;
        try { _creditTimer?.Stop(); } catch { /* ignore */ }
        try { Heartbeat.Dispose(); } catch { /* ignore */ }
        try { Credits.Dispose(); } catch { /* ignore */ }
    }

    /// <summary>Ends one interactive sign-in on the first Dispose; later
    /// calls are ignored (see <see cref="StartedOffline"/>).</summary>
    private sealed class InteractiveScope : IDisposable
    {
        private readonly MacAccountService _owner;
        private int _done;
        public InteractiveScope(MacAccountService owner) => _owner = owner;
        public void Dispose()
        {
            // Interlocked makes a repeated or concurrent Dispose end the sign-in only once.
            if (Interlocked.Exchange(ref _done, 1) != 0) return;
            // Clamped at zero so the count never goes negative.
            _owner._interactiveSignIns = Math.Max(0, _owner._interactiveSignIns - 1);
            _owner.OnInteractiveSignInEnded();
        }
    }
}
