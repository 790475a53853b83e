using System.IO;
using System.Net.Http;
using System.Threading;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Api;
using ThaiGameTranslator.Translate.Services;

namespace ThaiGameTranslator.Mac.Services.Capture;

/// <summary>
/// Startup pack sync for the Mac app, reusing <see cref="PackSyncService"/>. This type
/// owns the startup wiring + status reporting only.
/// </summary>
public sealed class MacPackSync
{
    private readonly MacAppHost _host;
    private readonly ITranslationMemoryService? _memory;
    private readonly System.Action<string> _log;
    /// <summary>
    /// 0 means not started, 1 means started; it is flipped atomically so only one caller runs the
    /// sync.
    /// </summary>
    private int _started;

    public MacPackSync(MacAppHost host, ITranslationMemoryService? memory, System.Action<string> log)
    {
        _host = host;
        _memory = memory;
        _log = log;
    }

    /// <summary>
    /// True once <see cref="RunOnceAsync"/> has been invoked at least once this session.
    /// </summary>
    public bool HasRun => Volatile.Read(ref _started) != 0;

    /// <summary>
    /// Runs at most once per process — later calls return immediately.
    /// </summary>
    public async Task RunOnceAsync(System.Action<string> progress, CancellationToken ct = default)
    {
        // Marked as started before the memory check, so a run skipped for lack of memory is never
        // retried.
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        if (_memory is null)
        {
            _log("[mac-capture] Pack sync skipped: memory/path service unavailable");
            return;
        }

        try
        {
            var packsStatePath = Path.Combine(_host.DataDirectory, "packs_state.json");
            var packsState = new PacksStateService(packsStatePath);
            var sync = new PackSyncService(_host.ApiClient, _memory, packsState, _host.License, _host.Logger);
            // Progress captures the synchronization context at construction, so callbacks may run
            // on that context rather than inline.
            var progressReporter = new Progress<string>(msg => progress(msg));

            var result = await sync.SyncIfNeededAsync(progressReporter, ct).ConfigureAwait(false);
            _log($"[mac-capture] Pack sync result: skipped={result.Skipped} cancelled={result.Cancelled} " +
                 $"imported={result.PacksImported} rows={result.RowsImported} failed={result.Failed} error={result.Error ?? "-"}");
        }
        catch (Exception ex)
        {
            _log($"[mac-capture] Pack sync exception {ex.GetType().Name}: {ex.Message}");
        }
    }
}
