using System.Text.Json;
using ThaiGameTranslator.Speech.Models;

namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// Background sync: pushes the locally-installed cache versions to the backend,
/// then applies the response — disabled entries are deleted and updated entries
/// are redownloaded and reinstalled.
///
/// Failures are non-fatal and are only logged.
/// </summary>
public sealed class SpeechCacheSyncService
{
    public sealed record SyncSummary(
        int Checked,
        int Disabled,
        int Updated,
        int FailedDownloads);

    private readonly LocalSpeechCacheStore _store;
    private readonly BackendSpeechCacheClient _client;
    private readonly Action<string>? _logger;

    public SpeechCacheSyncService(
        LocalSpeechCacheStore store,
        BackendSpeechCacheClient client,
        Action<string>? logger = null)
    {
        _store = store;
        _client = client;
        _logger = logger;
    }

    /// <summary>
    /// Run one sync round: read installed caches, ask backend which to update or
    /// disable, then apply each in turn. Returns counts for telemetry.
    /// </summary>
    public async Task<SyncSummary> SyncAsync(CancellationToken ct = default)
    {
        var installedIds = _store.ListInstalled();
        if (installedIds.Count == 0)
        {
            return new SyncSummary(0, 0, 0, 0);
        }

        // Version 0 stands in for a cache whose manifest is missing, so the backend still sees
        // every installed id.
        var occ = new List<(string CacheId, int Version)>(installedIds.Count);
        foreach (var id in installedIds)
        {
            var manifest = _store.LoadManifest(id);
            occ.Add((id, manifest?.Version ?? 0));
        }

        BackendSpeechCacheClient.SyncCheckResult result;
        try
        {
            result = await _client.SyncCheckAsync(occ, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.Invoke($"speech-cache sync failed: {ex.Message}");
            // On a failed check the installed count is still reported as checked, with no other
            // changes.
            return new SyncSummary(installedIds.Count, 0, 0, 0);
        }

        int disabledCount = 0;
        // Deletes run before downloads; each failure is logged and skipped so one bad entry does
        // not stop the rest.
        foreach (var id in result.Disabled)
        {
            try
            {
                // Counted only when Delete returns true, so ids that were not installed are not
                // included.
                if (_store.Delete(id)) disabledCount++;
            }
            catch (Exception ex)
            {
                _logger?.Invoke($"sync: delete disabled cacheId={id} failed: {ex.Message}");
            }
        }

        int updated = 0;
        int failed = 0;
        foreach (var update in result.Updates)
        {
            try
            {
                // Download and install are in one try, so a failed download leaves the old
                // installed package in place and counts as failed.
                var dl = await _client.DownloadPackageAsync(update.PackageUrl, ct).ConfigureAwait(false);
                _store.Install(update.CacheId, dl.Bytes);
                updated++;
                _logger?.Invoke($"sync: updated cacheId={update.CacheId} v={dl.PackageVersion}");
            }
            catch (Exception ex)
            {
                failed++;
                _logger?.Invoke($"sync: update cacheId={update.CacheId} failed: {ex.Message}");
            }
        }

        // The counts cover only this round; a cancellation during downloads is counted as a failed
        // download instead of being rethrown.
        return new SyncSummary(installedIds.Count, disabledCount, updated, failed);
    }
}
