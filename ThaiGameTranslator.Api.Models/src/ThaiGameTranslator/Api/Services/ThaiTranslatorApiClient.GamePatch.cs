/*
 * Maps each game-patch route to one call on the shared JSON helpers, escaping every job or
 * manifest id as a single path segment. The server-side job calls name a job id in their routes:
 * patch map chunks, cache hits, batches, batches complete, status, cancel, installed and
 * install-failed. The local job has its own quote, start, complete and cancel routes, with its
 * per-job routes under game-patch/local. Every call here is signed in, since none passes auth:
 * false. Calls whose route needs no extra data post an empty JSON object.
 */
using ThaiGameTranslator.Api.Models;

namespace ThaiGameTranslator.Api.Services;

/// <summary>
/// Game patch jobs: the server-side job (quote, start, patch map, batches, poll, download,
/// install report) and the local job that only reserves and settles credits (documents, video).
/// </summary>
public sealed partial class ThaiTranslatorApiClient
{
    /// <summary>
    /// Prices a job before it is started; the request model is serialised as it stands.
    /// </summary>
    public Task<GamePatchQuoteResponse> GamePatchQuoteAsync(GamePatchQuoteRequest request, CancellationToken ct = default)
        => PostAsync<GamePatchQuoteResponse>("game-patch/quote", request, ct);

    public Task<GamePatchJobStartResponse> GamePatchJobsStartAsync(GamePatchJobStartRequest request, CancellationToken ct = default)
        => PostAsync<GamePatchJobStartResponse>("game-patch/jobs/start", request, ct);

    /// <summary>
    /// Each call appends one chunk of the patch map to the named job.
    /// </summary>
    public Task<GamePatchJobPatchMapChunkResponse> GamePatchJobsAppendPatchMapChunkAsync(string jobId,
        GamePatchJobPatchMapRequest request, CancellationToken ct = default)
        => PostAsync<GamePatchJobPatchMapChunkResponse>($"game-patch/jobs/{Esc(jobId)}/patch-map/chunks", request, ct);

    /// <summary>
    /// Not tied to a job: the route takes no id, only the request body.
    /// </summary>
    public Task<GamePatchCacheCheckResponse> GamePatchCacheCheckAsync(GamePatchCacheCheckRequest request, CancellationToken ct = default)
        => PostAsync<GamePatchCacheCheckResponse>("game-patch/cache-check", request, ct);

    public Task<GamePatchJobCacheHitsResponse> GamePatchJobsAppendCacheHitsAsync(string jobId,
        GamePatchJobCacheHitsRequest request, CancellationToken ct = default)
        => PostAsync<GamePatchJobCacheHitsResponse>($"game-patch/jobs/{Esc(jobId)}/cache-hits", request, ct);

    /// <summary>
    /// Each batch is a separate POST under the job; the method adds no numbering of its own.
    /// </summary>
    public Task<GamePatchJobBatchResponse> GamePatchJobsUploadBatchAsync(string jobId, GamePatchJobBatchRequest request,
        CancellationToken ct = default)
        => PostAsync<GamePatchJobBatchResponse>($"game-patch/jobs/{Esc(jobId)}/batches", request, ct);

    /// <summary>
    /// The empty anonymous object serialises to {}, so the POST carries a JSON body while the job
    /// id alone picks the job.
    /// </summary>
    public Task<GamePatchJobBatchesCompleteResponse> GamePatchJobsBatchesCompleteAsync(string jobId, CancellationToken ct = default)
        => PostAsync<GamePatchJobBatchesCompleteResponse>($"game-patch/jobs/{Esc(jobId)}/batches/complete", new { }, ct);

    /// <summary>
    /// The route is the singular game-patch/job/{id}, unlike the jobs/{id} routes of the other
    /// calls.
    /// </summary>
    public Task<GamePatchJobStatus> GetGamePatchJobAsync(string jobId, CancellationToken ct = default)
        => GetAsync<GamePatchJobStatus>($"game-patch/job/{Esc(jobId)}", ct);

    /// <summary>GET game-patch/active-job: the user's unfinished job, if any.</summary>
    public Task<GamePatchActiveJobResponse> GetActivePatchJobAsync(CancellationToken ct = default)
        => GetAsync<GamePatchActiveJobResponse>("game-patch/active-job", ct);

    /// <summary>
    /// Posts {} as the body; the server's answer is parsed and returned.
    /// </summary>
    public Task<GamePatchJobCancelResponse> GamePatchJobCancelAsync(string jobId, CancellationToken ct = default)
        => PostAsync<GamePatchJobCancelResponse>($"game-patch/jobs/{Esc(jobId)}/cancel", new { }, ct);

    /// <summary>
    /// Takes a manifest id, not a job id.
    /// </summary>
    public Task<GamePatchDownloadResponse> GetGamePatchDownloadAsync(string manifestId, CancellationToken ct = default)
        => GetAsync<GamePatchDownloadResponse>($"game-patch/download/{Esc(manifestId)}", ct);

    /// <summary>GET game-patch/entitlement: the newest patch the user owns for this game, style and language.</summary>
    public Task<ResolveEntitlementResponse> ResolveEntitlementAsync(string gameFingerprintId, string styleId, string targetLang,
        CancellationToken ct = default)
        => GetAsync<ResolveEntitlementResponse>(
            $"game-patch/entitlement?gameFingerprintId={Esc(gameFingerprintId)}&styleId={Esc(styleId)}&targetLang={Esc(targetLang)}", ct);

    /// <summary>
    /// Reads no answer body: a failure status throws ApiException, and success returns nothing.
    /// </summary>
    public async Task MarkPatchJobInstalledAsync(string jobId, CancellationToken ct = default)
    {
        using var _ = await SendAsync(HttpMethod.Post, $"game-patch/jobs/{Esc(jobId)}/installed", () => JsonBody(new { }), ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the installed report, this one sends a request body and returns the server's parsed
    /// answer.
    /// </summary>
    public Task<ReportInstallFailedResponse> ReportPatchInstallFailedAsync(string jobId, ReportInstallFailedRequest request,
        CancellationToken ct = default)
        => PostAsync<ReportInstallFailedResponse>($"game-patch/jobs/{Esc(jobId)}/install-failed", request, ct);

    /// <summary>
    /// Takes the same request type as the local start call, so one request object can be quoted and
    /// then started.
    /// </summary>
    public Task<LocalPatchQuoteResponse> GamePatchLocalQuoteAsync(LocalPatchStartRequest request, CancellationToken ct = default)
        => PostAsync<LocalPatchQuoteResponse>("game-patch/quote-local", request, ct);

    /// <summary>POST game-patch/start: opens a local job and reserves its credits.</summary>
    public Task<LocalPatchStartResponse> GamePatchLocalStartAsync(LocalPatchStartRequest request, CancellationToken ct = default)
        => PostAsync<LocalPatchStartResponse>("game-patch/start", request, ct);

    /// <summary>
    /// Routes under game-patch/local/{id}, not game-patch/jobs/{id}.
    /// </summary>
    public Task<LocalPatchCompleteResponse> GamePatchLocalCompleteAsync(string jobId, LocalPatchCompleteRequest request,
        CancellationToken ct = default)
        => PostAsync<LocalPatchCompleteResponse>($"game-patch/local/{Esc(jobId)}/complete", request, ct);

    /// <summary>POST game-patch/local/{id}/cancel: ends a local job and refunds what it reserved.</summary>
    public Task<LocalPatchCancelResponse> GamePatchLocalCancelAsync(string jobId, LocalPatchCancelRequest request,
        CancellationToken ct = default)
        => PostAsync<LocalPatchCancelResponse>($"game-patch/local/{Esc(jobId)}/cancel", request, ct);
}
