using System;
using System.Collections.Concurrent;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Language-watcher hardening: one user chip is one
/// translation session. The session ties the browser extension's
/// /active-region beacon to the translation pipeline so that a
/// <c>stopped</c>, <c>target_lost</c>, or <c>target_hidden</c> beacon
/// can end the session it belongs to.
///
/// Lifecycle contract:
/// <list type="bullet">
///   <item><description>Each <c>Start</c> call overwrites any prior
///   session for the same source key — the user gets a
///   fresh ID for each chip lifecycle, even when the URL was already
///   active (e.g. page reload).</description></item>
///   <item><description><c>End</c> keeps the ended session in
///   <c>_bySourceKey</c> with its terminal status and
///   <c>EndedAtUtc</c> stamp.</description></item>
///   <item><description><i>"Active or recently active"</i> lookup:
///   <c>GetActiveOrRecent</c> returns the session while it is in flight
///   or while the elapsed time since <c>EndedAtUtc</c> is below
///   <c>PostTerminalGrace</c>; after that it returns null and evicts
///   the row.</description></item>
/// </list>
///
/// Status strings (kept as plain strings rather than an enum to keep
/// the wire log greppable):
/// <list type="bullet">
///   <item><description><c>InFlight</c> — session created on Start, no
///   terminal beacon yet.</description></item>
///   <item><description><c>Stopped</c> — /active-region stop received.</description></item>
///   <item><description><c>TargetLost</c> — /active-region target_lost
///   received.</description></item>
///   <item><description><c>TargetHidden</c> — /active-region target_hidden
///   received.</description></item>
/// </list>
///
/// Diagnostics: start and end each emit one log line with the shape
/// <c>BrowserRegionSession: [started|ended] sessionId=&lt;guid&gt; boxId=&lt;id&gt; sourceKey=&lt;key&gt; ...</c>
/// so log review can confirm exactly which session ID the beacon
/// landed on.
/// </summary>
public sealed record BrowserRegionSession(
    string SessionId,
    string BoxId,
    string SourceKey,
    string? TabId,
    string? WindowId,
    string Url,
    int OriginalViewportX,
    int OriginalViewportY,
    int OriginalViewportWidth,
    int OriginalViewportHeight,
    DateTimeOffset StartedAtUtc)
{
    /// <summary>Terminal status set at end-of-life. <c>InFlight</c> while the
    /// session is still active; one of Stopped / TargetLost / TargetHidden after.</summary>
    public string Status { get; init; } = "InFlight";

    /// <summary>Free-form human-readable reason captured at the most
    /// recent transition. Used by the wire log only.</summary>
    public string? Reason { get; init; }

    /// <summary>Wall-clock UTC at the moment the session was ended. Null
    /// while the session is still active. Drives the 60s
    /// <c>PostTerminalGrace</c> lookup window.</summary>
    public DateTimeOffset? EndedAtUtc { get; init; }

    /// <summary>Return a copy with Status / Reason / EndedAtUtc updated for
    /// a terminal transition. Idempotent — calling this twice with the
    /// same terminal status simply re-stamps the timestamps so the 60s
    /// grace clock is reset.</summary>
    public BrowserRegionSession MarkEnded(string status, string? reason = null, DateTimeOffset? at = null) =>
        this with { Status = status, Reason = reason, EndedAtUtc = at ?? DateTimeOffset.UtcNow };
}

/// <summary>
/// Session tracker. Owns the <c>_bySourceKey</c> map that
/// is consulted when applying a browser-sourced result to decide
/// (a) whether the source-key is still "ours" or has gone stale, and
/// (b) whether the snapshot language is foreign or can be applied
/// unconditionally. Stays narrowly scoped to that mid-session
/// lifecycle guard — folder-level session memory (saved translation
/// preset for a browser_window signature) is owned by
/// <c>BrowserTranslationSessionStore</c>.
/// </summary>
public sealed class BrowserRegionSessionTracker
{
    /// <summary>
    /// Grace window after a terminal beacon. The bridge polls every ~1s
    /// (12 times per pass) and a user may switch languages in rapid
    /// succession; a 60s window covers the polling fan-out plus a
    /// generous safety buffer without leaking memory across long
    /// browser sessions. After the grace expires the next call to
    /// <see cref="GetActiveOrRecent"/> evicts the row.
    /// </summary>
    public static readonly TimeSpan PostTerminalGrace = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Ordinal key comparison, so source keys that differ only in case are separate sessions.
    /// </summary>
    private readonly ConcurrentDictionary<string, BrowserRegionSession> _bySourceKey
        = new(StringComparer.Ordinal);
    private readonly Action<string>? _log;
    private readonly Func<DateTimeOffset> _nowUtc;

    public BrowserRegionSessionTracker(
        Action<string>? log = null,
        Func<DateTimeOffset>? nowUtc = null)
    {
        _log = log;
        // An injectable clock lets the 60s grace window be tested without waiting; by default it
        // reads the system UTC clock.
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Open a new session for a freshly-accepted <c>/active-region</c>
    /// begin. The caller is expected to have already verified
    /// <c>boxId</c> / <c>sourceKey</c> / <c>url</c> are non-empty.
    /// </summary>
    public BrowserRegionSession Start(
        string boxId,
        string sourceKey,
        string? tabId,
        string? windowId,
        string url,
        int rectX,
        int rectY,
        int rectW,
        int rectH)
    {
        // A fresh GUID in "N" format (32 hex characters, no hyphens) gives each chip lifecycle its
        // own ID, even when the same sourceKey restarts.
        var session = new BrowserRegionSession(
            SessionId: Guid.NewGuid().ToString("N"),
            BoxId: boxId,
            SourceKey: sourceKey,
            TabId: tabId,
            WindowId: windowId,
            Url: url ?? string.Empty,
            OriginalViewportX: rectX,
            OriginalViewportY: rectY,
            OriginalViewportWidth: rectW,
            OriginalViewportHeight: rectH,
            StartedAtUtc: _nowUtc());

        // Overwrites any prior session for the key, ended or in flight, so late results for the
        // old session ID no longer match.
        _bySourceKey[sourceKey] = session;
        _log?.Invoke(
            $"BrowserRegionSession: started sessionId={session.SessionId} " +
            $"boxId={boxId} sourceKey={sourceKey} tabId={tabId ?? "(none)"} " +
            $"url={url} rect=({rectX},{rectY} {rectW}x{rectH})");
        return session;
    }

    /// <summary>
    /// Close a session in response to a terminal beacon. Returns the
    /// finalized session (the caller uses its <c>SessionId</c> for the
    /// cancel cascade and the wire-log line). Returns <c>null</c> when
    /// no session exists for the key.
    /// </summary>
    public BrowserRegionSession? End(string sourceKey, string status, string? reason = null)
    {
        // Ending an unknown or already-evicted key does nothing and creates no row.
        if (!_bySourceKey.TryGetValue(sourceKey, out var existing))
        {
            return null;
        }

        // Ending an already-ended session re-stamps EndedAtUtc with the current time and
        // overwrites its status, restarting the grace clock.
        var ended = existing.MarkEnded(status, reason, _nowUtc());
        // The ended session stays in the map, not removed, so lookups still find it during the
        // grace window.
        _bySourceKey[sourceKey] = ended;
        _log?.Invoke(
            $"BrowserRegionSession: ended sessionId={ended.SessionId} " +
            $"boxId={ended.BoxId} sourceKey={sourceKey} status={status} " +
            $"reason={reason ?? "(none)"}");
        return ended;
    }

    /// <summary>
    /// Return the session for a (SourceKey) key if it is either
    /// in-flight OR has ended within the last
    /// <see cref="PostTerminalGrace"/>. Returns <c>null</c> when the
    /// session does not exist OR has cleared the grace window (in
    /// which case the row is also evicted from the map).
    /// </summary>
    public BrowserRegionSession? GetActiveOrRecent(string sourceKey)
    {
        if (!_bySourceKey.TryGetValue(sourceKey, out var session))
        {
            return null;
        }

        // An in-flight session never expires here, however old StartedAtUtc is.
        if (session.EndedAtUtc is null)
        {
            return session;
        }

        // Strictly less than: a session ended exactly 60s ago counts as expired.
        if (_nowUtc() - session.EndedAtUtc.Value < PostTerminalGrace)
        {
            return session;
        }

        // Eviction happens only when a lookup finds an expired row; untouched expired rows stay in
        // the map.
        _bySourceKey.TryRemove(sourceKey, out _);
        return null;
    }

    /// <summary>
    /// Decide whether a language observation arriving for
    /// <c>incomingSourceKey</c> should be dropped because a Browser session for a
    /// DIFFERENT sourceKey is still alive (in flight or within
    /// <see cref="PostTerminalGrace"/>). When the incoming key matches
    /// our key the snapshot keeps applying, so a normal page language
    /// switch on the box's URL still re-translates.
    /// </summary>
    public bool ShouldIgnoreForeignPageLanguage(string ourSourceKey, string? incomingSourceKey)
    {
        // The same key, including both null-free equal strings, always applies; a null incoming
        // key never equals ourSourceKey and falls through to the liveness check.
        if (string.Equals(ourSourceKey, incomingSourceKey, StringComparison.Ordinal))
        {
            return false;
        }

        // This lookup can evict our own expired row as a side effect.
        return GetActiveOrRecent(ourSourceKey) is not null;
    }

    /// <summary>Number of Browser sessions that are either in flight or
    /// ended within the last <see cref="PostTerminalGrace"/>.</summary>
    public int ActiveCount
    {
        get
        {
            // The clock is read once, so every row in this pass is judged against the same
            // instant.
            var now = _nowUtc();
            int active = 0;
            foreach (var kv in _bySourceKey)
            {
                var s = kv.Value;
                // This repeats the GetActiveOrRecent rule but never evicts, so expired rows stay
                // until a per-key lookup.
                if (s.EndedAtUtc is null)
                {
                    active++;
                    continue;
                }

                // The same strict less-than cutoff as the lookup, so a count and a lookup at the
                // same instant agree.
                if (now - s.EndedAtUtc.Value < PostTerminalGrace)
                {
                    active++;
                }
            }
            return active;
        }
    }

    /// <summary>True iff <see cref="ActiveCount"/> is above zero, i.e. at
    /// least one in-flight or in-grace Browser session exists.</summary>
    public bool HasActiveSessions => ActiveCount > 0;
}
