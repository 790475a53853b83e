using System;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Voice-billing session service. One session spans a <see cref="StartAsync"/> /
/// <see cref="StopAsync"/> cycle. The tick loop runs concurrently on a background
/// Task and is cancelled via an internal CTS.
///
/// Start, speech-detected, stop and the tick loop acquire <see cref="_lock"/> while
/// resetting or reading <c>ActiveSessionId</c> so they can't observe an inconsistent state.
/// </summary>
public sealed class VoiceBillingSessionService : IDisposable
{
    /// <summary>
    /// Initial and maximum count of 1 make this a mutex. Every read or write of session state
    /// happens while holding it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(initialCount: 1, maxCount: 1);
    private readonly ThaiTranslatorApiClient _api;
    private readonly Action<string>? _logger;
    private readonly TimeSpan _tickInterval;

    private CancellationTokenSource? _tickCts;
    private Task? _tickLoopTask;

    // ---- observable state ----
    public string? ActiveSessionId { get; private set; }
    /// <summary>
    /// True once speech has been reported for the session (or the server said billing started).
    /// Drives whether the tick loop actually pings the ledger —
    /// before this flips, the tick loop is a silent no-op.
    /// </summary>
    public bool SpeechDetectedSent { get; private set; }
    public int CreditsCharged { get; private set; }
    public double UsableCredits { get; private set; }
    public int CurrentUnitIndex { get; private set; }
    public DateTime? CurrentUnitEndsAtUtc { get; private set; }

    /// <summary>
    /// Fires every time any session state field changes. Contains the full state snapshot so subscribers
    /// don't need to round-trip back via the public properties.
    /// </summary>
    public event Action<VoiceBillingStateSnapshot>? StateChanged;

    /// <summary>
    /// Fires when the server returns 402 <c>INSUFFICIENT_CREDITS_DURING_VOICE</c>
    /// from speech-detected or tick.
    /// The session is already stopped locally by the time this fires.
    /// </summary>
    public event Action<VoiceBillingInsufficientArgs>? InsufficientCreditsDuringVoice;

    public VoiceBillingSessionService(
        ThaiTranslatorApiClient api,
        Action<string>? logger = null,
        TimeSpan? tickInterval = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _logger = logger;
        // Defaults to 10 seconds between ledger ticks.
        _tickInterval = tickInterval ?? TimeSpan.FromSeconds(10);
    }

    /// <summary>
    /// Start a voice session. Throws on transport or API failure so the
    /// caller can abort the voice translation attempt.
    /// </summary>
    public async Task<VoiceSessionStartResponse> StartAsync(
        VoiceSessionSource source,
        string sourceAppName,
        string sourceLang,
        string? featureKey = null,
        string? targetLang = null,
        CancellationToken ct = default)
    {
        string? staleId = null;
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Only one local session is allowed at a time. A second Start throws before any
            // request is sent.
            if (ActiveSessionId is not null)
            {
                throw new InvalidOperationException(
                    $"VoiceBillingSessionService already has an active session ({ActiveSessionId})");
            }

            // A blank featureKey falls back to "voice_realtime_translate", and a blank targetLang
            // falls back to "th". The target is trimmed and lower-cased before sending.
            var fk = string.IsNullOrWhiteSpace(featureKey)
                ? "voice_realtime_translate"
                : featureKey.Trim();
            var tl = string.IsNullOrWhiteSpace(targetLang) ? "th" : targetLang.Trim().ToLowerInvariant();
            var request = new VoiceSessionStartRequest(
                FeatureKey: fk,
                Source: VoiceSessionSourceJson.ToWire(source),
                SourceAppName: sourceAppName,
                SourceLang: sourceLang,
                TargetLang: tl
            );

            VoiceSessionStartResponse resp;
            try
            {
                // The filter calls TryReadStaleSessionId only when the code matches. Without an
                // existingSessionId in the details, the exception propagates unchanged.
                resp = await _api.StartVoiceSessionAsync(request, ct).ConfigureAwait(false);
            }
            catch (ApiException ex)
                when (ex.Code == "VOICE_SESSION_ALREADY_ACTIVE" &&
                      TryReadStaleSessionId(ex, out staleId))
            {
                // Recovery path: backend still has a stale active session.
                // Force-stop it on the server, then retry.
                Log($"start race — stopping stale server session {staleId} and retrying");
                try
                {
                    // A failure here is only logged. The retry below decides the outcome, and if
                    // it throws, that exception reaches the caller.
                    await _api.StopVoiceSessionAsync(staleId, ct).ConfigureAwait(false);
                }
                catch (Exception ex2)
                {
                    Log($"stale session cleanup failed: {ex2.Message}");
                    // Fall through anyway — the second start attempt below
                    // will surface a clear error if the backend still won't
                    // accept us.
                }

                resp = await _api.StartVoiceSessionAsync(request, ct).ConfigureAwait(false);
            }

            // Local state is written only after a start succeeds, so a thrown start leaves
            // ActiveSessionId null.
            ActiveSessionId = resp.SessionId;
            // The server is the source of truth, so we mirror its billing-started
            // flag and never re-send speech-detected for this session.
            SpeechDetectedSent = resp.SpeechDetected || resp.BillingStarted;
            CreditsCharged = resp.CreditsCharged;
            UsableCredits = resp.UsableCredits;
            CurrentUnitIndex = resp.CurrentUnitIndex;
            CurrentUnitEndsAtUtc = ParseIsoUtcOrNull(resp.CurrentUnitEndsAt);

            Log($"start sessionId={resp.SessionId} " +
                $"usable={resp.UsableCredits}");

            RaiseStateChanged();
            // The tick loop is started while the lock is still held, so it cannot see a
            // half-written session.
            StartTickLoopLocked();
            return resp;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Idempotent — safe to call on every detected utterance. The internal
    /// <see cref="SpeechDetectedSent"/> flag short-circuits the second and
    /// later calls so the wallet gets charged once per session.
    /// </summary>
    public Task MarkSpeechDetectedOnceAsync(CancellationToken ct = default)
    {
        // Fast-path: avoid taking the lock when nothing pending.
        if (ActiveSessionId is null || SpeechDetectedSent)
        {
            // This unlocked check can read values that are about to change. The internal method
            // checks again under the lock before posting.
            return Task.CompletedTask;
        }
        return MarkSpeechDetectedInternalAsync(ct);
    }

    private async Task MarkSpeechDetectedInternalAsync(CancellationToken ct)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var sessionId = ActiveSessionId;
            // This second check under the lock keeps two concurrent callers from both posting
            // speech-detected.
            if (sessionId is null || SpeechDetectedSent)
            {
                return;
            }

            try
            {
                var resp = await _api.MarkVoiceSpeechDetectedAsync(sessionId, ct).ConfigureAwait(false);
                // The flag is set only after a successful response. Other failures propagate and
                // leave it false, so a later call will try again.
                SpeechDetectedSent = true;
                CreditsCharged = resp.Data.CreditsCharged;
                UsableCredits = resp.Data.UsableCredits;
                CurrentUnitIndex = resp.Data.CurrentUnitIndex;
                CurrentUnitEndsAtUtc = ParseIsoUtcOrNull(resp.Data.CurrentUnitEndsAt);

                Log($"speech-detected sessionId={sessionId} " +
                    $"credits={CreditsCharged} usable={UsableCredits}");

                RaiseStateChanged();
            }
            catch (ApiException ex)
                when (ex.Code == "INSUFFICIENT_CREDITS_DURING_VOICE" ||
                      ex.StatusCode == 402)
            {
                // A 402 status or the insufficient-credits code ends the session locally instead
                // of throwing to the caller.
                RaiseInsufficientAndStopLocked(ex);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Stop a voice session. Cancels the tick loop, posts the stop, fires
    /// <c>StateChanged</c> with the reset snapshot.
    /// </summary>
    public async Task<VoiceSessionStopData?> StopAsync(
        string? transcriptFilePath,
        CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A null session makes stop a no-op that returns null, so repeated stops are harmless.
            var sessionId = ActiveSessionId;
            if (sessionId is null)
            {
                Log("stop called with no active sessionId — no-op");
                return null;
            }

            Log("[voice-billing] stopping active sessionId=" + sessionId + " reason=user_stop");

            // Stop the tick loop BEFORE the stop POST, so no tick runs
            // concurrently with the stop.
            StopTickLoopLocked();

            try
            {
                // If the stop POST fails, local state is still cleared below and the method
                // returns null. Only a successful stop returns data.
                var resp = await _api.StopVoiceSessionAsync(sessionId, ct).ConfigureAwait(false);

                // UsableCredits is kept from the stop response, but ResetSessionStateLocked clears
                // CreditsCharged to 0 right after. The snapshot raised next therefore shows the
                // balance with zero charged.
                CreditsCharged = resp.Data.CreditsCharged;
                UsableCredits = resp.Data.UsableCredits;
                Log("[api] POST voice/session/" + sessionId + "/stop -> 200");
                Log($"[voice-billing] stopped sessionId={sessionId} creditsCharged={resp.Data.CreditsCharged}");
                Log($"stop sessionId={sessionId} " +
                    $"credits={resp.Data.CreditsCharged} " +
                    $"speech={resp.Data.SpeechDetected} " +
                    $"duration={resp.Data.DurationAfterSpeechSeconds}s");

                ResetSessionStateLocked();
                RaiseStateChanged();
                return resp.Data;
            }
            catch (ApiException apiEx)
            {
                Log("[api] POST voice/session/" + sessionId + "/stop -> " + apiEx.StatusCode + " code=" + apiEx.Code);
                Log("[voice-billing] stop sessionId=" + sessionId + " api-error — clearing local session");
                ResetSessionStateLocked();
                RaiseStateChanged();
                return null;
            }
            catch (Exception ex)
            {
                Log("[api] POST voice/session/" + sessionId + "/stop -> exception: " + ex.Message);
                Log("[voice-billing] stop sessionId=" + sessionId + " unexpected-error — clearing local session");
                // On stop failure we still clear the local session so the
                // caller isn't left with a half-stopped state.
                ResetSessionStateLocked();
                RaiseStateChanged();
                return null;
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    public VoiceBillingStateSnapshot Snapshot() =>
        new(
            ActiveSessionId,
            SpeechDetectedSent,
            CreditsCharged,
            UsableCredits,
            CurrentUnitIndex,
            CurrentUnitEndsAtUtc);

    public void Dispose()
    {
        // StopTickLoopLocked is called here without the lock, and then the lock is disposed.
        try { StopTickLoopLocked(); } catch { }
        try { _lock.Dispose(); } catch { }
    }

    // ------------------------------------------------------------------
    // Background tick loop.
    // ------------------------------------------------------------------

    private void StartTickLoopLocked()
    {
        // Caller already holds _lock. Cancel any previous loop first.
        StopTickLoopLocked();
        _tickCts = new CancellationTokenSource();
        var token = _tickCts.Token;
        // The token is captured in a local, so the loop keeps observing this source even after
        // _tickCts is replaced or set to null.
        _tickLoopTask = Task.Run(() => RunTickLoopAsync(token), token);
    }

    private void StopTickLoopLocked()
    {
        // Cancel comes before Dispose, so the loop's pending Delay or WaitAsync sees cancellation.
        // Both steps swallow errors, so a second call is harmless.
        try { _tickCts?.Cancel(); }       catch { }
        try { _tickCts?.Dispose(); }      catch { }
        _tickCts      = null;
        _tickLoopTask = null;
    }

    private async Task RunTickLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(_tickInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // This catches a cancellation that arrives right after the delay completes.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            // Snapshot under the shared lock so we don't race a concurrent stop.
            await _lock.WaitAsync(ct).ConfigureAwait(false);
            string? sessionId;
            bool activityPending;
            try
            {
                sessionId = ActiveSessionId;
                activityPending = SpeechDetectedSent;
            }
            finally
            {
                _lock.Release();
            }

            if (sessionId is null)
            {
                continue;
            }

            // No ledger ticks are sent until speech has been detected. The loop keeps waiting
            // instead of exiting, because speech may be reported later.
            if (!activityPending)
            {
                // Session armed but no speech detected yet.
                // Skip this cycle silently.
                continue;
            }

            try
            {
                var resp = await _api.TickVoiceSessionAsync(sessionId, ct).ConfigureAwait(false);
                await _lock.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // If the session was stopped or replaced while the tick was in flight, the
                    // response is discarded and the loop ends. This keeps old numbers from
                    // overwriting the new state.
                    if (ActiveSessionId != sessionId)
                    {
                        break;
                    }
                    CreditsCharged = resp.CreditsCharged;
                    UsableCredits = resp.UsableCredits;
                    CurrentUnitIndex = resp.CurrentUnitIndex;
                    CurrentUnitEndsAtUtc = ParseIsoUtcOrNull(resp.CurrentUnitEndsAt);
                    RaiseStateChanged();
                }
                finally
                {
                    _lock.Release();
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ApiException ex)
                when (ex.Code == "INSUFFICIENT_CREDITS_DURING_VOICE" || ex.StatusCode == 402)
            {
                // This wait uses CancellationToken.None, so the insufficient-credits handling
                // still completes if the loop's token is cancelled meanwhile.
                await _lock.WaitAsync(CancellationToken.None).ConfigureAwait(false);
                try
                {
                    RaiseInsufficientAndStopLocked(ex);
                }
                finally
                {
                    _lock.Release();
                }
                return;
            }
            catch (Exception ex)
            {
                // Any other error only logs this tick. The loop carries on and retries after the
                // next delay.
                Log($"tick sessionId={sessionId} unexpected-error: {ex.Message}");
                // Transient failure — keep ticking.
            }
        }
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private void RaiseInsufficientAndStopLocked(ApiException ex)
    {
        // The id is captured before the reset so the event args and the log still name the ended
        // session.
        var prevSessionId = ActiveSessionId;

        var args = new VoiceBillingInsufficientArgs(
            SessionId: prevSessionId,
            CreditsCharged: CreditsCharged,
            UsableCredits: ParseDoubleField(ex, "usableCredits", 0d),
            Pack: new VoiceBillingRecommendedPack(
                RecommendedPackId: ParseStringField(ex, "recommendedPackId", "mini"),
                RecommendedPackCredits: ParseIntField(ex, "recommendedPackCredits", 100),
                RecommendedPackPriceThb: ParseIntField(ex, "recommendedPackPriceThb", 59)),
            MessageTitle: ParseStringField(ex, "messageTitle", "เครดิตหมดระหว่างแปลเสียง"),
            MessageBody: ParseStringField(ex, "messageBody", ex.Message ?? ""));

        // State is cleared before the event is raised, so handlers observe a stopped session, as
        // the event's contract states.
        ResetSessionStateLocked();
        Log($"insufficient-credits-during-voice sessionId={prevSessionId} " +
            $"args.pack={args.Pack.RecommendedPackId}");
        StopTickLoopLocked();

        var snapshotArgs = args;
        try
        {
            // The event is raised on the thread pool so handlers never run under _lock. Their
            // exceptions are not caught by this try.
            _ = Task.Run(() => InsufficientCreditsDuringVoice?.Invoke(snapshotArgs));
        }
        catch (Exception ex2)
        {
            Log($"insufficient-event raise failed: {ex2.Message}");
        }
    }

    private void ResetSessionStateLocked()
    {
        // UsableCredits is intentionally not cleared, so the last known balance stays visible
        // between sessions.
        ActiveSessionId      = null;
        SpeechDetectedSent   = false;
        CreditsCharged       = 0;
        CurrentUnitIndex     = 0;
        CurrentUnitEndsAtUtc = null;
    }

    private void RaiseStateChanged()
    {
        var snapshot = Snapshot();
        // A throwing subscriber is logged and ignored, so state updates are never rolled back.
        try { StateChanged?.Invoke(snapshot); } catch (Exception ex) { Log($"StateChanged handler threw: {ex.Message}"); }
    }

    private static DateTime? ParseIsoUtcOrNull(string? iso)
    {
        // A string with no offset is treated as UTC. A string with an offset is converted to UTC.
        // Unparseable input returns null.
        if (string.IsNullOrWhiteSpace(iso)) return null;
        // .NET DateTime.Parse handles "Z" and offset; normalise to UTC.
        return DateTime.TryParse(iso, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt)
            ? dt
            : (DateTime?)null;
    }

    private static double ParseDoubleField(ApiException ex, string field, double fallback)
    {
        try
        {
            if (ex.Details is not null
                && ex.Details.TryGetValue(field, out var el)
                && el.ValueKind == JsonValueKind.Number
                && el.TryGetDouble(out var v))
            {
                return v;
            }
        }
        catch { }
        return fallback;
    }

    private static int ParseIntField(ApiException ex, string field, int fallback)
    {
        try
        {
            if (ex.Details is not null
                && ex.Details.TryGetValue(field, out var el)
                && el.ValueKind == JsonValueKind.Number
                && el.TryGetInt32(out var v))
            {
                return v;
            }
        }
        catch { }
        return fallback;
    }

    private static string ParseStringField(ApiException ex, string field, string fallback)
    {
        try
        {
            if (ex.Details is not null
                && ex.Details.TryGetValue(field, out var el)
                && el.ValueKind == JsonValueKind.String)
            {
                return el.GetString() ?? fallback;
            }
        }
        catch { }
        return fallback;
    }

    private static bool TryReadStaleSessionId(ApiException ex, out string sessionId)
    {
        // When this returns false, sessionId is empty and must not be used.
        sessionId = string.Empty;
        try
        {
            if (ex.Details is not null
                && ex.Details.TryGetValue("existingSessionId", out var el)
                && el.ValueKind == JsonValueKind.String)
            {
                var s = el.GetString();
                if (!string.IsNullOrWhiteSpace(s))
                {
                    sessionId = s;
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    private void Log(string msg)
    {
        // A logger that throws is swallowed so logging can never break billing flow.
        try { _logger?.Invoke($"[voice-billing] {msg}"); } catch { }
    }
}

/// <summary>Snapshot of session state, emitted on every change so subscribers don't need to poll.</summary>
public sealed record VoiceBillingStateSnapshot(
    string?   SessionId,
    bool      SpeechDetected,
    int       CreditsCharged,
    double    UsableCredits,
    int       CurrentUnitIndex,
    DateTime? CurrentUnitEndsAtUtc);
