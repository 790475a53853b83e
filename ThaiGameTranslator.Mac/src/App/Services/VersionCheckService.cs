/*
 * Asks the API whether the running build is current, keeps the answer in memory and in
 * last-check.json under a per-user state folder, and records optional-update dismissals in
 * dismissed.json. When a check fails, Last is cleared and HasCachedForceBlock reads the file from
 * the last successful check, so a force-update verdict survives network failures. Dismissals last
 * 24 hours and apply only to the exact version string dismissed.
 */
using System.Text.Json;
using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.App.Services;

public sealed class VersionCheckService
{
    private readonly ThaiTranslatorApiClient _api;
    private readonly ApiSettingsService _settings;
    private readonly AppVersionInfo _versionInfo;
    private readonly AppLogger? _logger;
    /// <summary>
    /// Every state file lives here; creating the folder is best effort, and each later read or
    /// write catches its own failures.
    /// </summary>
    private readonly string _stateDir;

    /// <summary>
    /// After a check exactly one of Last and LastError is set: success fills Last and clears
    /// LastError, failure does the reverse.
    /// </summary>
    public VersionCheckResponse? Last { get; private set; }
    public string? LastError { get; private set; }

    public VersionCheckService(
        ThaiTranslatorApiClient api,
        ApiSettingsService settings,
        AppVersionInfo versionInfo,
        AppLogger? logger = null)
    {
        _api = api;
        _settings = settings;
        _versionInfo = versionInfo;
        _logger = logger;
        _stateDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CyvoVik", "version-state");
        try { Directory.CreateDirectory(_stateDir); } catch { }
    }

    /// <summary>
    /// Any exception, including cancellation, yields null after logging whether a cached force
    /// block exists; acting on that block is left to the caller through HasCachedForceBlock.
    /// </summary>
    public async Task<VersionCheckResponse?> CheckAsync(CancellationToken ct = default)
    {
        _logger.InfoCat(LogCategory.General,
            $"[version-check] start current={_versionInfo.Version} channel={_versionInfo.Channel} arch={_versionInfo.Arch}");
        try
        {
            var r = await _api.CheckVersionAsync(
                    _versionInfo.Version,
                    _versionInfo.Arch,
                    _versionInfo.BuildNumber,
                    ct)
                .ConfigureAwait(false);
            Last = r;
            LastError = null;
            // Every successful answer is persisted, including ones no longer requiring an update,
            // so a later offline check sees the newest verdict rather than an old block.
            PersistLastResponse(r);
            _logger.InfoCat(LogCategory.General,
                $"[version-check] result status={r.Status} latest={r.LatestVersion ?? "-"} " +
                $"force={r.ForceUpdate} canContinue={r.CanContinue}");
            return r;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            Last = null;
            var hasCachedForceBlock = HasCachedForceBlock();
            _logger?.Warn(
                $"[version-check] failed network_error cachedForceUpdate={hasCachedForceBlock} " +
                $"allowContinue={!hasCachedForceBlock} err={ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Blocked when the cached answer has UpdateRequired set or status "blocked" or
    /// "force_update_required"; no cache or an unreadable one counts as not blocked.
    /// </summary>
    public bool HasCachedForceBlock()
    {
        var cached = LoadLastResponse();
        if (cached is null) return false;
        return cached.UpdateRequired ||
               cached.Status == "blocked" ||
               cached.Status == "force_update_required";
    }

    public VersionCheckResponse? LoadLastResponse()
    {
        try
        {
            var path = Path.Combine(_stateDir, "last-check.json");
            if (!File.Exists(path)) return null;
            // A missing file, a read error and malformed JSON all come back as null.
            return JsonSerializer.Deserialize<VersionCheckResponse>(File.ReadAllText(path));
        }
        catch
        {
            return null;
        }
    }

    private void PersistLastResponse(VersionCheckResponse resp)
    {
        try
        {
            var path = Path.Combine(_stateDir, "last-check.json");
            File.WriteAllText(path, JsonSerializer.Serialize(resp));
        }
        catch (Exception ex)
        {
            _logger?.Warn("[version-check] persist_failed err=" + ex.Message);
        }
    }

    /// <summary>
    /// Only one entry is kept, so dismissing a newer version replaces the earlier dismissal.
    /// </summary>
    private sealed class DismissEntry
    {
        [System.Text.Json.Serialization.JsonPropertyName("version")] public string Version { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("dismissedAt")] public DateTimeOffset DismissedAt { get; set; }
    }

    public bool IsOptionalUpdateDismissed(string? latestVersion)
    {
        if (string.IsNullOrWhiteSpace(latestVersion)) return false;
        try
        {
            var path = Path.Combine(_stateDir, "dismissed.json");
            if (!File.Exists(path)) return false;
            var entry = JsonSerializer.Deserialize<DismissEntry>(File.ReadAllText(path));
            if (entry is null) return false;
            if (!string.Equals(entry.Version, latestVersion, StringComparison.Ordinal)) return false;
            // Example: dismissed at 10:00 UTC, a check at 09:59 UTC next day returns true, from
            // 10:00 on false. The version match is ordinal and case-sensitive.
            return DateTimeOffset.UtcNow < entry.DismissedAt.AddHours(24);
        }
        catch
        {
            return false;
        }
    }

    public void DismissOptionalUpdate(string latestVersion)
    {
        if (string.IsNullOrWhiteSpace(latestVersion)) return;
        try
        {
            var path = Path.Combine(_stateDir, "dismissed.json");
            var entry = new DismissEntry
            {
                Version = latestVersion,
                DismissedAt = DateTimeOffset.UtcNow
            };
            // Overwrites any previous dismissal; a write failure is only logged and the version
            // stays undismissed.
            File.WriteAllText(path, JsonSerializer.Serialize(entry));
            _logger.InfoCat(LogCategory.General,
                $"[version-check] dismissed version={latestVersion} ttl=24h");
        }
        catch (Exception ex)
        {
            _logger?.Warn("[version-check] dismiss_persist_failed err=" + ex.Message);
        }
    }
}
