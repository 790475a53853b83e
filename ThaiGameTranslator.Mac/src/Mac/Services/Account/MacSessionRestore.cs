/*
 * Restores a saved login on the Mac at startup. It reads the refresh token from the token store
 * and runs the session's restore within a time budget. When the store is the keychain, a clear
 * guard is held around the restore, so clear requests made during it can be counted and judged
 * afterwards. RunAsync runs RunOnceAsync up to twice. FinishGuardAsync uses the guard's clear
 * count and written-tokens flag to clear the keychain, report rotation, or spend the remaining
 * budget on a direct probe of the refresh endpoint or /auth/me. Only a clear refusal from the
 * server leads to clearing stored tokens; network, proxy and 5xx trouble keep them.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.App.Services;

namespace ThaiGameTranslator.Mac.Services.Account;

public static partial class MacSessionRestore
{
    /// <summary>
    /// Sentinel returned by a pass when a 401 came for a refresh token that the keychain has since
    /// replaced with a newer one; RunAsync answers it with one more pass that reads the newer
    /// token.
    /// </summary>
    private const SessionRestoreOutcome RotatedByOtherProcess = (SessionRestoreOutcome)(-1);
    /// <summary>
    /// Returned when a diagnostic check succeeded, either new tokens were saved or /auth/me
    /// answered, so a second restore is worth trying at once.
    /// </summary>
    private const SessionRestoreOutcome RetryNow = (SessionRestoreOutcome)(-2);   // resolved privately, never escapes RunAsync
    public static Task<SessionRestoreOutcome> RunAsync(MacAppHost host, TimeSpan timeout,
        Action<string> log, CancellationToken ct = default)
        => RunAsync(host.ApiClient, host.Session, timeout, log, ct);

    /// <summary>
    /// Runs at most two passes: the second happens only when the first returns a sentinel. Each
    /// pass gets the full timeout, so the total wait can reach about twice the timeout.
    /// </summary>
    public static async Task<SessionRestoreOutcome> RunAsync(ThaiTranslatorApiClient api, SessionService session,
        TimeSpan timeout, Action<string> log, CancellationToken ct = default)
    {
        var first = await RunOnceAsync(api, session, timeout, log, ct);

        if (first == RotatedByOtherProcess)
        {
            log("[mac-account] restore: refresh token was rotated by another ObvirixThai process — retrying with the new one");
            first = await RunOnceAsync(api, session, timeout, log, ct);
        }
        else if (first == RetryNow)   // the server answered the check; single retry
        {
            log("[mac-account] restore: the server answered the check — retrying the restore once");
            first = await RunOnceAsync(api, session, timeout, log, ct);
        }
        // A sentinel from the second pass becomes ApiError, so no third pass runs; for example,
        // rotation followed by rotation again reports ApiError.
        return first is RetryNow or RotatedByOtherProcess ? SessionRestoreOutcome.ApiError : first;
    }

    private static async Task<SessionRestoreOutcome> RunOnceAsync(ThaiTranslatorApiClient api,
        SessionService session, TimeSpan timeout, Action<string> log, CancellationToken ct)
    {
        // Null when the store is not the keychain type; then no guard is opened and the result
        // comes straight from TryRestoreAsync, with no diagnosis.
        var keychain = api.TokenStore as MacKeychainTokenStore;
        // Measures time spent in this pass so FinishGuardAsync probes only with what is left of
        // the timeout.
        var clock = Stopwatch.StartNew();

        string? refresh;
        // A failed read is treated like a missing token: the user must log in, and nothing is
        // retried.
        try { refresh = await api.TokenStore.GetRefreshTokenAsync(ct); }
        catch (Exception ex) { log($"[mac-account] restore: keychain read failed ({ex.Message}) — login required"); return SessionRestoreOutcome.NotRestored; }
        if (string.IsNullOrEmpty(refresh))
        {
            log("[mac-account] restore: no refresh token in keychain — login required");
            return SessionRestoreOutcome.NotRestored;
        }

        // Opened before the restore starts so that every clear request the restore makes is
        // counted on the guard; the log calls these deferred clears.
        var guard = keychain?.BeginClearGuard("restore");
        // CancellationToken.None keeps the restore running past the timeout or caller
        // cancellation; WaitAsync below only stops waiting for it.
        var restoreTask = session.TryRestoreAsync(CancellationToken.None);   // a late result is still handled after a timeout
        bool restored;
        // WaitAsync throws TimeoutException when the timeout passes; cancellation of ct raises a
        // different exception, which the general catch turns into ApiError.
        try { restored = await restoreTask.WaitAsync(timeout, ct); }
        catch (TimeoutException)
        {
            log($"[mac-account] restore: no answer within {(int)timeout.TotalMilliseconds} ms — tokens kept, offering retry/offline");
            // The continuation ends the guard whenever the late answer arrives; a faulted or
            // cancelled restore counts as not restored, and its outcome is only logged.
            if (keychain is not null && guard is not null)
                _ = restoreTask.ContinueWith(async t =>
                {
                    var r = t.Status == TaskStatus.RanToCompletion && t.Result;
                    await FinishGuardAsync(api, keychain, guard, r, refresh, log, background: true, ct);
                }, TaskScheduler.Default).Unwrap();
            return SessionRestoreOutcome.ApiTimeout;
        }
        catch (Exception ex)
        {
            // Ends the guard without judging its clear requests, so the stored tokens stay as they
            // are.
            if (keychain is not null && guard is not null) keychain.EndClearGuard(guard);
            log($"[mac-account] restore: failed ({ex.GetType().Name}: {ex.Message}) — tokens kept");
            return SessionRestoreOutcome.ApiError;
        }

        if (keychain is null || guard is null)
            return restored ? SessionRestoreOutcome.Restored : SessionRestoreOutcome.NotRestored;
        // The leftover budget can be negative: with a 5 s timeout and 4.5 s spent, 500 ms remain,
        // which is under MinProbeBudget, so no probe runs.
        return await FinishGuardAsync(api, keychain, guard, restored, refresh, log, background: false, ct, timeout - clock.Elapsed);
    }

    private static async Task<SessionRestoreOutcome> FinishGuardAsync(ThaiTranslatorApiClient api,
        MacKeychainTokenStore keychain, MacKeychainTokenStore.ClearGuard guard, bool restored,
        string usedRefreshToken, Action<string> log, bool background, CancellationToken ct,
        TimeSpan? budgetLeft = null)
    {
        // Ending the guard first fixes the clear count before it is read below.
        keychain.EndClearGuard(guard);
        var clears = guard.ClearRequests;   // read once; the guard is ended
        var tag = background ? " (late answer)" : string.Empty;

        if (restored)
        {
            log("[mac-account] restore: session restored" + tag);
            return SessionRestoreOutcome.Restored;
        }

        // Disambiguate a rejected refresh token vs one superseded by another writer
        // (keychain already holds a newer refresh token — that writer owns the slot).
        if (clears >= 2 && await keychain.WasRotatedSinceAsync(usedRefreshToken))
        {
            // In the foreground the sentinel makes RunAsync retry with the newer token; a late
            // background answer cannot retry, so it reports ApiError.
            log("[mac-account] restore: 401 for a superseded refresh token" + tag + " — keychain holds a newer one, not clearing");
            return background ? SessionRestoreOutcome.ApiError : RotatedByOtherProcess;
        }

        // Two or more clear requests during the restore count as a server rejection; a single
        // request falls through to the no-verdict path.
        if (clears >= 2)
        {
            log("[mac-account] restore: refresh token rejected by server (401)" + tag + " — clearing keychain, login required");
            // Clear failures are ignored; the outcome is NotRestored either way.
            // CancellationToken.None keeps the clear from being dropped on cancellation.
            try { await keychain.ClearNowAsync(CancellationToken.None); } catch { }
            return SessionRestoreOutcome.NotRestored;
        }

        // No clearing verdict.
        if (background)
        {
            // Background answers never probe, because nobody waits for their result.
            log($"[mac-account] restore: no verdict{tag} (deferred clears={clears}, refreshed={guard.TokensWritten}) — tokens kept");
            return SessionRestoreOutcome.ApiError;
        }

        // The 6 s fallback equals ProbeHttp's own timeout.
        var probe = budgetLeft ?? TimeSpan.FromSeconds(6);
        if (probe < MinProbeBudget)
        {
            log($"[mac-account] restore: no verdict and only {(int)Math.Max(0, probe.TotalMilliseconds)} ms of the budget left — tokens kept, offering retry/offline");
            return SessionRestoreOutcome.ApiError;
        }

        // The probe stops on caller cancellation or when the leftover budget runs out, whichever
        // comes first.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(probe);
        // TokensWritten separates a failure after a successful refresh, where /auth/me is checked,
        // from a failure of the refresh itself, where the refresh endpoint is checked.
        return guard.TokensWritten
            ? await DiagnoseMeFailureAsync(api, log, budget.Token)      // refreshed tokens exist; /auth/me failed
            : await DiagnoseRefreshFailureAsync(api, keychain, usedRefreshToken, log, budget.Token);
    }

    /// <summary>Asks the server directly about the stored refresh token when the restore gave no verdict.
    /// Never touches the keychain unless the server itself refuses the session.</summary>
    private static async Task<SessionRestoreOutcome> DiagnoseRefreshFailureAsync(ThaiTranslatorApiClient api,
        MacKeychainTokenStore keychain, string usedRefreshToken, Action<string> log, CancellationToken ct)
    {
        // Sends the same refresh token the restore used, so the answer is about that token.
        var probe = await ProbeRefreshAsync(api.Options, usedRefreshToken, ct);
        switch (probe.Kind)
        {
            case RefreshProbeKind.Accepted:
                // Saving the new pair lets the retried pass restore with it; the old refresh token
                // may already be spent.
                try { await keychain.SetTokensAsync(probe.Tokens!.AccessToken, probe.Tokens.RefreshToken, ct); }
                catch (Exception ex) { log($"[mac-account] restore: refresh worked on the check but the keychain write failed ({ex.Message}) — offering retry"); return SessionRestoreOutcome.ApiError; }
                log("[mac-account] restore: first refresh failed in transit, the check succeeded — new tokens saved");
                return RetryNow;
            case RefreshProbeKind.Unauthorized:
                // Same rotation check as in FinishGuardAsync: a 401 for a replaced token says
                // nothing about the newer one, so the keychain is left intact.
                if (await keychain.WasRotatedSinceAsync(usedRefreshToken))
                {
                    log("[mac-account] restore: check got 401 for a superseded refresh token — keychain holds a newer one");
                    return RotatedByOtherProcess;
                }
                log($"[mac-account] restore: refresh token rejected by server on the check ({probe.Detail}) — clearing keychain, login required");
                try { await keychain.ClearNowAsync(CancellationToken.None); } catch { }
                return SessionRestoreOutcome.NotRestored;
            case RefreshProbeKind.Refused:
                log($"[mac-account] restore: server refused the session ({probe.Detail}) — clearing keychain, login required");
                try { await keychain.ClearNowAsync(CancellationToken.None); } catch { }
                return SessionRestoreOutcome.NotRestored;
            case RefreshProbeKind.ServerUnavailable:
                log($"[mac-account] restore: server answered but is not available ({probe.Detail}) — tokens kept");
                return SessionRestoreOutcome.ApiError;   // 5xx/429: server-side trouble, NOT (yet) evidence of an invalid session
            default:
                log($"[mac-account] restore: could not reach the ObvirixThai API ({probe.Detail}) — tokens kept");
                return SessionRestoreOutcome.ApiError;
        }
    }

    /// <summary>The restore refreshed the tokens but reading the account failed: asks /auth/me once more
    /// with the new tokens. Tokens are kept whatever the answer.</summary>
    private static async Task<SessionRestoreOutcome> DiagnoseMeFailureAsync(ThaiTranslatorApiClient api,
        Action<string> log, CancellationToken ct)
    {
        try
        {
            // Uses the tokens the client now holds, which the restore refreshed.
            await api.GetMeAsync(ct);
            log("[mac-account] restore: tokens were refreshed and /auth/me answers now — retrying the restore");
            return RetryNow;
        }
        catch (ApiException ex) when (ex.StatusCode is 401 or 403)
        {
            // Reports login required but does not clear the keychain here.
            log($"[mac-account] restore: /auth/me refused the refreshed session (HTTP {ex.StatusCode} {ex.Code}) — login required");
            return SessionRestoreOutcome.NotRestored;
        }
        catch (Exception ex)
        {
            log($"[mac-account] restore: tokens were refreshed but /auth/me failed ({ex.GetType().Name}: {ex.Message}) — tokens kept");
            return SessionRestoreOutcome.ApiError;
        }
    }

    /// <summary>
    /// A separate shared client, so its 6 s timeout caps every probe regardless of the budget
    /// token.
    /// </summary>
    private static readonly HttpClient ProbeHttp = new()
    { Timeout = TimeSpan.FromSeconds(6) };
    /// <summary>
    /// Below this much remaining budget a probe is skipped as unlikely to finish.
    /// </summary>
    internal static readonly TimeSpan MinProbeBudget = TimeSpan.FromMilliseconds(750);

    internal enum RefreshProbeKind
    {
        Unreachable,        // could not reach / not the ObvirixThai API: keep tokens
        ServerUnavailable,  // 5xx / 408 / 429: server-side, not (yet) evidence of an invalid session: keep tokens
        Unauthorized,       // 401: session invalid
        Refused,            // clearing 4xx with a JSON body: session invalid
        Accepted            // 2xx with tokens
    }

    /// <summary>
    /// Tokens is set only for Accepted.
    /// </summary>
    internal sealed record RefreshProbe(RefreshProbeKind Kind, string Detail, AuthTokens? Tokens = null);

    internal static async Task<RefreshProbe> ProbeRefreshAsync(ApiOptions options, string refreshToken, CancellationToken ct = default)
    {
        HttpResponseMessage resp;
        try
        {
            // The trailing slash keeps the base path: a base path /v1 gives /v1/auth/refresh,
            // while without the slash the relative Uri would replace the last segment and give
            // /auth/refresh.
            var url = new Uri(new Uri(options.BaseUrl.TrimEnd('/') + "/"), "auth/refresh");
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(new Dictionary<string, string> { ["refresh_token"] = refreshToken })
            };
            if (!string.IsNullOrEmpty(options.UserAgent))
                try { req.Headers.UserAgent.ParseAdd(options.UserAgent); } catch { /* invalid product token */ }
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Any send failure, including the 6 s timeout or cancellation, is classed Unreachable,
            // which keeps the tokens.
            resp = await ProbeHttp.SendAsync(req, ct);
        }
        catch (Exception ex) { return new RefreshProbe(RefreshProbeKind.Unreachable, $"{ex.GetType().Name}: {ex.Message}"); }

        using (resp)
        {
            var status = (int)resp.StatusCode;
            string body;
            try { body = await resp.Content.ReadAsStringAsync(ct); }
            catch (Exception ex) { return new RefreshProbe(RefreshProbeKind.Unreachable, $"HTTP {status}, body unreadable: {ex.Message}"); }

            // Refused needs a JSON object body: proxy/CDN 4xx pages that are not JSON fall to Unreachable (tokens kept). Unauthorized is the status alone.
            JsonElement? root = null;
            // Only a JSON object sets root; an empty body, plain text, an array or a string leaves
            // it null. Clone keeps the element valid after the document is disposed.
            try { using var doc = JsonDocument.Parse(body); if (doc.RootElement.ValueKind == JsonValueKind.Object) root = doc.RootElement.Clone(); }
            catch (JsonException) { /* keep root = null: not JSON */ }
            var errCode = ReadErrorCode(root);
            var detail = $"HTTP {status}{(errCode is null ? "" : " " + errCode)}";

            if (resp.IsSuccessStatusCode)
            {
                AuthTokens? tokens = null;
                try { tokens = root is { } r ? JsonSerializer.Deserialize<AuthTokens>(r) : null; }
                catch (JsonException) { /* malformed 2xx body: not a session proof */ }
                // Both tokens must be non-empty; a 2xx without them is treated as not coming from
                // this API, and the tokens are kept.
                return tokens is { AccessToken.Length: > 0 } t && t.RefreshToken is { Length: > 0 }
                    ? new RefreshProbe(RefreshProbeKind.Accepted, detail, t)
                    : new RefreshProbe(RefreshProbeKind.Unreachable, $"{detail} without tokens (not the ObvirixThai API?)");
            }
            if (status == 401)
                return new RefreshProbe(RefreshProbeKind.Unauthorized, detail);
            // Refused needs both a listed status and a JSON object body, so an HTML 403 page falls
            // through to Unreachable.
            if (status is 400 or 403 or 409 or 410 or 422 && root is not null)
                return new RefreshProbe(RefreshProbeKind.Refused, detail);
            // Statuses not matched so far, such as 404, end in the final Unreachable.
            if (status >= 500 || status is 408 or 429)
                return new RefreshProbe(RefreshProbeKind.ServerUnavailable, detail);
            return new RefreshProbe(RefreshProbeKind.Unreachable, $"{detail} {(root is null ? "that is not a ObvirixThai API answer (not JSON)" : "is not a known answer")}");
        }
    }

    /// <summary>
    /// Looks in order at error.code, a string error, code, then errorCode; the first string found
    /// wins, and null means no code, which leaves the detail as just the HTTP status.
    /// </summary>
    private static string? ReadErrorCode(JsonElement? json)
    {
        if (json is not { } root) return null;
        if (root.TryGetProperty("error", out var err))
        {
            if (err.ValueKind == JsonValueKind.Object && err.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String)
                return c.GetString();
            if (err.ValueKind == JsonValueKind.String) return err.GetString();
        }
        foreach (var key in new[] { "code", "errorCode" })
            if (root.TryGetProperty(key, out var c) && c.ValueKind == JsonValueKind.String)
                return c.GetString();
        return null;
    }
}
