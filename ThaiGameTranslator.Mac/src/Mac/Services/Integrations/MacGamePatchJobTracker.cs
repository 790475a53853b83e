using ThaiGameTranslator.Api;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;

namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// Mac's background poller for game-patch (whole-game Patch mode) job progress.
/// Polls GET /game-patch/active-job when no job is known, and the job's own
/// status endpoint once a job id is known.
///
/// A single 2s-interval loop (never concurrent with itself — Task.Delay awaited
/// sequentially) runs on a pool thread until <see cref="Stop"/> cancels it.
/// Transient per-call failures (network blip, API error, no active job) never
/// stop the loop and never clear progress that was already received: the last
/// known progress stays visible until the API reports a real change.
/// <see cref="Changed"/> is raised only when the state actually changes.
/// </summary>
public sealed class MacGamePatchJobTracker : IDisposable
{
    /// <summary>Interval between polls, in milliseconds.</summary>
    public const int PollIntervalMs = 2000;

    // Injected (not a concrete MacApiClient) so the tracker is unit-testable.
    private readonly Func<CancellationToken, Task<GamePatchActiveJobResponse>> _active;
    private readonly Func<string, CancellationToken, Task<GamePatchJobStatus>> _job;
    private readonly Func<bool> _signedIn;
    private readonly Action<string> _log;
    private CancellationTokenSource? _cts;
    private MacPatchJobProgress? _current;
    private string? _lastProgressKey;
    private string? _lastProgressKeyJobId;

    // The last job that was cleared or reached a terminal state — a later
    // /active-job poll returning this same job is ignored instead of reloaded.
    private string? _terminalJobId;

    // Guards reads and writes of _current/_lastProgressKey*. Never held across
    // an await — every critical section below is a handful of field assignments.
    private readonly object _gate = new();

    // Injected so a test can make progress timing independent of DateTime.UtcNow;
    // drives SecondsSinceLastProgress.
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;
    /// <summary>
    /// The initial value matters only before the first SetCurrent call, which always resets it for
    /// a new job id.
    /// </summary>
    private DateTime _lastProgressChangeUtc = DateTime.UtcNow;

    public MacGamePatchJobTracker(
        Func<CancellationToken, Task<GamePatchActiveJobResponse>> active,
        Func<string, CancellationToken, Task<GamePatchJobStatus>> job,
        Func<bool> signedIn,
        Action<string> log)
    {
        _active = active;
        _job = job;
        _signedIn = signedIn;
        // The prefix is added once here, so every log line from the tracker carries the
        // integrations tag.
        _log = msg => log("[mac-integrations] " + msg);
    }

    /// <summary>Convenience only — the testable constructor above takes the two awaitable delegates directly.</summary>
    public static MacGamePatchJobTracker ForHost(MacAppHost host)
        => new(
            async ct => await host.ApiClient.GetActivePatchJobAsync(ct).ConfigureAwait(false),
            (id, ct) => host.ApiClient.GetGamePatchJobAsync(id, ct),
            () => host.Session.IsAuthenticated,
            host.Logger.Info);

    /// <summary>Last progress summary from <c>active-job</c> or <c>GET job/{{id}}</c>; null when no job.</summary>
    public MacPatchJobProgress? CurrentJob
    {
        get { lock (_gate) { return _current; } }
    }

    /// <summary>True while a job with IsActive == true is being polled.</summary>
    public bool HasActiveJob
    {
        get { var j = CurrentJob; return j is not null && j.IsActive; }
    }

    /// <summary>
    /// Raised once per state-changing update (from UpdateFromActive/
    /// UpdateFromJobStatus/ClearActiveJob) — argument is null when the job was
    /// cleared entirely. Raised on the polling thread; the host hops to the
    /// UI thread itself.
    /// </summary>
    public event Action<MacPatchJobProgress?>? Changed;

    public bool IsPolling => _cts is { IsCancellationRequested: false };

    public void Start()
    {
        // Check, store and hand-off are one critical section under _gate, so two
        // racing Start() calls can't both start a loop.
        System.Threading.CancellationToken token;
        lock (_gate)
        {
            // A cancelled source counts as stopped, so Start after Stop creates a new source and
            // launches a fresh loop.
            if (_cts is { IsCancellationRequested: false }) return;
            _cts = new CancellationTokenSource();
            token = _cts.Token;
            // The loop gets its own token copy, so Stop nulling _cts cannot make the running loop
            // read a different source.
            _ = Task.Run(() => PollLoopAsync(token));
        }
        _log("[patch-progress-ui] tracker_start");
    }

    public void Stop()
    {
        lock (_gate)
        {
            // Cancel can throw if a token callback throws; Stop swallows that so it always
            // completes and clears _cts.
            try { _cts?.Cancel(); } catch { }
            _cts = null;
        }
        _log("[patch-progress-ui] tracker_stop");
    }

    /// <summary>
    /// Explicit "this job is finished" hook — the host calls this after uninstall
    /// or sign-out so a stale "ready_to_install" summary can't linger once the
    /// job is gone. Fires Changed(null).
    /// </summary>
    public void ClearActiveJob(string reason)
    {
        // Record the terminal JobId BEFORE dropping _current — the very next
        // /active-job poll can still return this same job, which would otherwise
        // immediately re-latch it right after it was cleared.
        lock (_gate)
        {
            var jobId = _current?.JobId;
            if (jobId is not null) _terminalJobId = jobId;
        }
        _log("[patch-progress-ui] active_job_cleared reason=" + reason);
        SetCurrent(null);
    }

    /// <summary>
    /// One poll iteration — returns on every non-cancellation path (no active job,
    /// 404, or any API/exception failure), so the loop always reaches its next delay.
    /// A failed call keeps the last known progress and raises no Changed event.
    /// On a 404 for the current job, one /active-job check is made: the job is kept
    /// only if the account's active job is still the same job, otherwise it is cleared.
    /// Returns false when the job reached a terminal status.
    /// </summary>
    internal async Task<bool> PollOnceAsync(CancellationToken token)
    {
        if (!_signedIn())
        {
            if (CurrentJob is not null) ClearActiveJob("signed_out");
            return true;
        }
        // A failed job is not polled by id again. It falls back to /active-job, which can pick up
        // a retried or newer job.
        var jobId = CurrentJob is { } cur && cur.Status != "failed" ? cur.JobId : null;
        try
        {
            if (string.IsNullOrEmpty(jobId))
            {
                var active = await _active(token).ConfigureAwait(false);
                if (active?.HasActiveJob == true && active.Job is { } j)
                {
                    // A job remembered as finished or cleared is ignored while /active-job keeps
                    // returning it. The memo is released as soon as a different job id appears.
                    if (!string.IsNullOrEmpty(_terminalJobId)
                        && string.Equals(_terminalJobId, j.JobId, StringComparison.Ordinal))
                    {
                        _log("[patch-progress-ui] active_skipped jobId=" + j.JobId
                             + " reason=terminal_memo status=" + j.Status);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(_terminalJobId)) _terminalJobId = null;
                        UpdateFromActive(j);
                        _log("[patch-progress-ui] active_job_loaded jobId=" + j.JobId
                             + " status=" + j.Status);
                    }
                }
                else if (CurrentJob is not null)
                {
                    // No active job on the server clears a job that was loaded earlier, without
                    // recording a terminal id.
                    SetCurrent(null);
                }
                return true;
            }

            var status = await _job(jobId, token).ConfigureAwait(false);
            UpdateFromJobStatus(status);
            // Transport failures land in the catch blocks below and keep the last
            // known progress visible; only a server-delivered terminal status ends
            // the job here.
            if (status.Status is "cancelled" or "installed")
            {
                // The id is memoised here as well as in ClearActiveJob, which can find _current
                // already replaced. That keeps /active-job from reloading this job.
                lock (_gate) { _terminalJobId = jobId; }
                ClearActiveJob(status.Status);
                _log("[patch-progress-ui] poll_terminal jobId=" + jobId + " status=" + status.Status);
                return false;
            }
            // A failed job stays visible and is not memoised. The next poll skips it by id and
            // asks /active-job instead.
            if (status.Status == "failed")
            {
                _log("[patch-progress-ui] poll_terminal jobId=" + jobId + " status=failed");
                return false;
            }
            return true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (ApiException ex) when (ex.StatusCode == 404)
        {
            // Snapshot the current id once; a different job returned by the
            // active-job check must be ignored, not promoted into _current.
            var currentId = CurrentJob?.JobId;
            if (!string.IsNullOrEmpty(currentId))
            {
                try
                {
                    var active = await _active(token).ConfigureAwait(false);
                    if (active?.HasActiveJob == true
                        && active.Job is { } j
                        && string.Equals(j.JobId, currentId, StringComparison.Ordinal))
                    {
                        UpdateFromActive(j);
                        _log("[patch-progress-ui] poll_404_recovered_via_active jobId=" + currentId + " status=" + j.Status);
                        return true;
                    }
                }
                catch (Exception recoverEx) when (recoverEx is not OperationCanceledException)
                {
                    _log("[patch-progress-ui] poll_404_active_recover_failed err=" + recoverEx.GetType().Name + ": " + recoverEx.Message);
                }
                // The job is dropped only after the active-job check fails to confirm it.
                ClearActiveJob("job_404");
            }
            _log("[patch-progress-ui] poll_no_active_job status=404");
            return true;
        }
        catch (Exception ex)
        {
            _log("[patch-progress-ui] poll_failed err=" + ex.GetType().Name + ": " + ex.Message);
            return true;
        }
    }

    private async Task PollLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await PollOnceAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            try
            {
                await Task.Delay(PollIntervalMs, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>Exposed for tests — maps the compact /active-job payload onto <see cref="MacPatchJobProgress"/>.</summary>
    internal void UpdateFromActive(GamePatchActiveJobSummary a)
    {
        // When the summary reports no overall percentage, derive it from the
        // translated segment count.
        var overall = a.OverallProgressPercent;
        // Example: 30 of 120 segments with no reported percentage gives 25. The Math.Min keeps a
        // server count above the total at 100.
        if (overall == 0 && a.TranslatedSegments > 0 && a.TotalSegments > 0)
        {
            overall = Math.Min(100, (int)Math.Round((double)a.TranslatedSegments / a.TotalSegments * 100.0));
        }
        SetCurrent(new MacPatchJobProgress
        {
            JobId = a.JobId,
            GameTitle = a.GameTitle ?? string.Empty,
            Engine = a.Engine ?? string.Empty,
            StyleId = a.StyleId ?? string.Empty,
            Status = a.Status,
            OverallProgressPercent = overall,
            TranslatedSegments = a.TranslatedSegments,
            TotalSegments = a.TotalSegments,
            TranslatedBatches = a.TranslatedBatches,
            TotalBatches = a.TotalBatches,
            EtaSeconds = a.EtaSeconds,
            Message = a.Message ?? string.Empty,
            PatchManifestId = a.PatchManifestId,
            RequiresInstallConfirmation = a.RequiresInstallConfirmation == true,
            DataReadiness = a.DataReadiness,
            NextAction = a.NextAction,
            RefundedCredits = a.RefundedCredits,
            // ErrorMessage stays unset: /active-job carries no job-level error string.
        });
    }

    /// <summary>Exposed for tests — maps the full /job/{{id}} status onto <see cref="MacPatchJobProgress"/>.</summary>
    internal void UpdateFromJobStatus(GamePatchJobStatus s)
    {
        var totalBatches = s.TotalBatches ?? 0;
        var translatedBatches = s.TranslatedBatches ?? 0;
        var translatedSegments = s.TranslatedSegments ?? s.TranslatedCount ?? 0;
        // The server's percentage wins when present. The phase fallback is used only when it is
        // null, and the segment-ratio fallback only when the result is still 0.
        var overall = s.OverallProgressPercent ?? ComputeOverallPercentFallback(
            s.Status,
            s.UploadedBatches ?? 0,
            translatedBatches,
            totalBatches,
            s.PatchGenerationProgressPercent ?? 0);
        if (overall == 0 && translatedSegments > 0 && s.TotalSegments > 0)
        {
            overall = Math.Min(100, (int)Math.Round((double)translatedSegments / s.TotalSegments * 100.0));
        }
        // Carry over any field this response simply didn't include (null → prior
        // value) rather than blanking the UI.
        MacPatchJobProgress? prior;
        // The prior snapshot is taken outside SetCurrent's lock, so a concurrent update between
        // here and SetCurrent can be overwritten by fields merged from older state.
        lock (_gate) { prior = _current; }
        var next = new MacPatchJobProgress
        {
            JobId = s.JobId,
            GameTitle = s.GameTitle ?? prior?.GameTitle ?? string.Empty,
            Engine = s.Engine ?? prior?.Engine ?? string.Empty,
            StyleId = s.StyleId ?? prior?.StyleId ?? string.Empty,
            Status = s.Status,
            OverallProgressPercent = overall,
            UploadProgressPercent = s.UploadProgressPercent ?? 0,
            TranslatedSegments = translatedSegments,
            TotalSegments = s.TotalSegments,
            TranslatedBatches = translatedBatches,
            TotalBatches = totalBatches,
            EtaSeconds = s.EtaSeconds ?? ComputeEtaFallback(
                translatedBatches,
                totalBatches,
                s.AverageSecondsPerBatch),
            Message = s.Message ?? string.Empty,
            PatchManifestId = s.PatchManifestId ?? prior?.PatchManifestId,
            RequiresInstallConfirmation = s.RequiresInstallConfirmation == true,
            ErrorMessage = s.Error,
            NextAction = s.NextAction,
            DataReadiness = s.DataReadiness,
            RefundedCredits = s.RefundedCredits,
        };
        SetCurrent(next);
    }

    private void SetCurrent(MacPatchJobProgress? value)
    {
        // _current/_lastProgressKey* are read and written under _gate so a
        // read-modify-write of these fields can't be torn.
        lock (_gate)
        {
            // Same job and same progress key (status + overall + translated +
            // upload) keeps the last-change timestamp, so SecondsSinceLastProgress
            // grows while nothing changes; any key or job change resets it.
            var key = value is null ? null : $"{value.Status}|{value.OverallProgressPercent}|{value.TranslatedSegments}|{value.UploadProgressPercent}";
            var jobId = value?.JobId ?? string.Empty;
            if (!string.Equals(_lastProgressKeyJobId, jobId, StringComparison.Ordinal)
                || !string.Equals(_lastProgressKey, key, StringComparison.Ordinal))
            {
                _lastProgressKey = key;
                _lastProgressKeyJobId = jobId;
                _lastProgressChangeUtc = UtcNow();
            }
            if (value is not null)
            {
                // SecondsSinceLastProgress is written onto the new object before it is published,
                // so handlers never see a stale value.
                value.SecondsSinceLastProgress = (int)Math.Max(0, (UtcNow() - _lastProgressChangeUtc).TotalSeconds);
            }

            // Clearing when nothing is held raises no Changed event. Any non-null update raises
            // one, even if the progress key is unchanged.
            if (_current is null && value is null) return;
            _current = value;
        }

        try
        {
            // Handlers run on the caller's thread outside the lock. A handler that calls back into
            // the tracker cannot deadlock on _gate.
            Changed?.Invoke(value);
        }
        catch (Exception ex)
        {
            // Never let a throwing handler kill the poll loop.
            _log("[patch-progress-ui] changed handler threw " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Exposed for tests — per-status overall-progress rules used when the API
    /// doesn't report OverallProgressPercent.
    /// </summary>
    public static int ComputeOverallPercentFallback(
        string status,
        int uploadedBatches,
        int translatedBatches,
        int totalBatches,
        int patchGenerationPercent)
    {
        // Every post-generation status reads 100 no matter what the batch counts say, including a
        // zero total.
        if (status == "ready_to_install" || status == "installing" || status == "installed") return 100;
        if (totalBatches <= 0) return 0;
        return status switch
        {
            "uploading" => (int)Math.Round((double)uploadedBatches / totalBatches * 15.0),
            "translating" => 15 + (int)Math.Round((double)translatedBatches / totalBatches * 70.0),
            "generating_patch" => 85 + (int)Math.Round(patchGenerationPercent / 100.0 * 15.0),
            _ => 0,
        };
    }

    /// <summary>Exposed for tests — ETA from the remaining batches (2s per batch when no average is known).</summary>
    public static int ComputeEtaFallback(int translatedBatches, int totalBatches, double? averageSecondsPerBatch)
    {
        var remaining = Math.Max(0, totalBatches - translatedBatches);
        // A null, zero or negative average falls back to 2s per batch. For example, 4 of 10
        // batches done gives 6 × 2 = 12 seconds.
        var seconds = averageSecondsPerBatch is > 0 ? averageSecondsPerBatch.Value : 2.0;
        return (int)Math.Round(remaining * seconds);
    }

    public void Dispose()
    {
        Stop();
    }
}
