using System;
using System.Threading;
using System.Threading.Tasks;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// In-process cache for <see cref="LicenseStatus"/> and device-activation state.
/// Callers use <see cref="RefreshStatusAsync(CancellationToken)"/> and subscribe to
/// <see cref="LicenseChanged"/> to re-render in place.
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// Calls go through this client; the service adds caching, logging and the change event on top.
    /// </summary>
    private readonly ThaiTranslatorApiClient _api;
    private readonly AppLogger? _logger;

    public string DeviceId { get; }

    /// <summary>Last successful GET /license/status. Null if no fetch yet.</summary>
    public LicenseStatus? LastStatus { get; private set; }

    /// <summary>Last successful POST /device/activate. Null until activation completes.</summary>
    public DeviceRecord? CurrentDevice { get; private set; }

    /// <summary>Last fetch error message, or null.</summary>
    public string? LastFetchError { get; private set; }

    public event EventHandler? LicenseChanged;

    /// <summary>
    /// deviceId is fixed for this instance; activation and heartbeat both send it, and deactivation
    /// takes its id as an argument.
    /// </summary>
    public LicenseService(ThaiTranslatorApiClient api, string deviceId, AppLogger? logger = null)
    {
        _api = api;
        DeviceId = deviceId;
        _logger = logger;
    }

    public Task<LicenseStatus> RefreshStatusAsync(CancellationToken ct = default) =>
        RefreshStatusAsync(null, ct);

    /// <summary>
    /// Fetch the latest license status from the API and broadcast to subscribers.
    /// Throws on failure — callers should catch and surface a note.
    /// <paramref name="reason"/> is purely diagnostic — it shows up in the log so we can trace
    /// every refresh back to the caller that triggered it.
    /// </summary>
    public async Task<LicenseStatus> RefreshStatusAsync(string? reason, CancellationToken ct = default)
    {
        // Blank or whitespace reasons log as "unspecified", so every start, success and failure
        // line carries a reason token.
        var why = string.IsNullOrWhiteSpace(reason) ? "unspecified" : reason;
        _logger?.Info($"[license] GET /license/status start reason={why}");
        try
        {
            var status = await _api.GetLicenseStatusAsync(ct).ConfigureAwait(false);
            // LastStatus is replaced only on success; on failure it keeps the previous value and
            // only LastFetchError changes.
            LastStatus = status;
            // A success clears the earlier error, so subscribers stop showing a failure from a
            // previous attempt.
            LastFetchError = null;

            // The plan label is only for logging: an inactive license logs "Free", and an active
            // one with a blank plan logs "active".
            var plan = status.Active ? (string.IsNullOrWhiteSpace(status.License?.Plan) ? "active" : status.License!.Plan) : "Free";
            _logger?.Info($"[license] status refreshed plan={plan} active={status.Active} " +
                          $"devices={status.Devices?.Used ?? 0}/{status.Devices?.Limit ?? 0} reason={why}");

            RaiseChanged();
            return status;
        }
        catch (Exception ex)
        {
            LastFetchError = ex.Message;
            _logger?.Warn($"[license] fetch failed reason={why}: {ex.Message}");
            // The event fires before the rethrow, so subscribers see the error state even if the
            // caller ignores the exception.
            RaiseChanged();   // surface error state to UI
            throw;
        }
    }

    /// <summary>
    /// Activate the current device. On success the cached device is updated.
    /// Throws <see cref="ApiException"/> on API errors so callers can surface a precise message.
    /// </summary>
    public async Task<DeviceRecord> ActivateDeviceAsync(string deviceName, CancellationToken ct = default)
    {
        // CurrentDevice is set only after the API returns. If the call throws, the previous record
        // stays and no event is raised.
        var device = await _api.ActivateDeviceAsync(DeviceId, deviceName, ct).ConfigureAwait(false);
        CurrentDevice = device;
        _logger?.Info($"Device activated: id={device.Id} name={device.DeviceName}");
        RaiseChanged();
        return device;
    }

    /// <summary>
    /// Heartbeat. Returns the server's ok flag; logs and returns false on errors
    /// (so the caller schedule keeps running).
    /// </summary>
    public async Task<bool> HeartbeatAsync(CancellationToken ct = default)
    {
        try
        {
            // Heartbeat never throws. API and transport failures both return false, so the
            // scheduler's ticks keep running.
            var reply = await _api.HeartbeatAsync(DeviceId, ct).ConfigureAwait(false);
            return reply.Ok;
        }
        catch (ApiException ex)
        {
            _logger?.Warn($"Heartbeat failed: {ex.Code} - {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            _logger?.Warn($"Heartbeat transport error: {ex.Message}");
            return false;
        }
    }

    /// <summary>Free a device's slot.</summary>
    public async Task<bool> DeactivateDeviceAsync(string deviceId, CancellationToken ct = default)
    {
        try
        {
            // Deactivation leaves CurrentDevice and LastStatus untouched and raises no event, even
            // when deviceId equals DeviceId. Callers refresh the status to see the freed slot.
            await _api.DeactivateDeviceAsync(deviceId, ct).ConfigureAwait(false);
            _logger?.Info($"Device deactivated: {deviceId}");
            return true;
        }
        catch (ApiException ex)
        {
            _logger?.Warn($"Deactivate failed: {ex.Code} - {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            _logger?.Warn($"Deactivate transport error: {ex.Message}");
            return false;
        }
    }

    /// <summary>Drop the cached state.</summary>
    public void Reset()
    {
        LastStatus = null;
        LastFetchError = null;
        CurrentDevice = null;
        // The event fires even if nothing was cached, so subscribers always redraw after a reset.
        RaiseChanged();
    }

    /// <summary>
    /// Handlers run synchronously on the raising thread. After ConfigureAwait(false) that can be a
    /// thread-pool thread, so UI subscribers must marshal to the UI thread themselves.
    /// </summary>
    private void RaiseChanged() => LicenseChanged?.Invoke(this, EventArgs.Empty);
}
