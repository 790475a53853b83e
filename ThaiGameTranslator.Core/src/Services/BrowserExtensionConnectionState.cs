using System;

namespace ThaiGameTranslator.Core.Services
{
    /// <summary>
    /// Snapshot of what the supervisor currently believes about the
    /// Browser Bridge Chrome extension, suitable for rendering directly
    /// in the settings page. Immutable value type.
    /// </summary>
    public sealed record BrowserExtensionConnectionSnapshot(
        BrowserExtensionState State,
        DateTime LastSeenAtUtc,
        string BridgeUrl,
        string? ExtensionId,
        string? Version,
        string Reason);

    /// <summary>
    /// Holder for the current best-known extension connection state. The
    /// supervisor inside the native host bridge calls the publish methods
    /// as it observes outcomes from the polling endpoints; the settings
    /// page reads <see cref="Current"/> and subscribes to
    /// <see cref="StateChanged"/> to render the state display.
    ///
    /// <para>Stale eviction: <see cref="IsConnected"/> is the canonical
    /// "is the extension really listening right now" check. It returns
    /// false when the last observed state is older than
    /// <see cref="StaleAfter"/>, even if the recorded <see cref="BrowserExtensionState"/>
    /// is still Connected. This means the UI flips to
    /// InstalledNotConnected / Disconnected on its own once the extension
    /// stops talking to us — we don't keep evaluating a connection that
    /// no longer exists.</para>
    /// </summary>
    public sealed class BrowserExtensionConnectionStateService
    {
        /// <summary>
        /// Set on the first Connected publish and never cleared for the life of this instance;
        /// Publish uses it to turn later NotInstalled publishes into Disconnected.
        /// </summary>
        public bool HasEverConnected
        {
            get { lock (_lock) { return _hasEverConnected; } }
        }

        public TimeSpan StaleAfter { get; init; } = TimeSpan.FromSeconds(10);

        private readonly object _lock = new();
        /// <summary>
        /// DateTime.MinValue marks "never seen"; IsConnected and DecayIfStale both test for it
        /// before doing the age subtraction.
        /// </summary>
        private BrowserExtensionConnectionSnapshot _current = new(
            BrowserExtensionState.Unknown,
            System.DateTime.MinValue,
            string.Empty,
            null,
            null,
            "initial");

        private readonly Action<string>? _logger;
        private bool _hasEverConnected;

        /// <summary>
        /// When true, state transitions are written to the logger so the
        /// user can confirm "extension active?" from the log when the
        /// settings page is unclear.
        /// </summary>
        public bool ShowDebugLogs { get; set; } = true;

        public BrowserExtensionConnectionStateService(Action<string>? logger = null)
        {
            _logger = logger;
        }

        /// <summary>Raised on every state transition. Subscribers (typically the settings UI) re-render.</summary>
        public event Action<BrowserExtensionConnectionSnapshot>? StateChanged;

        /// <summary>Snapshot of the canonical view right now.</summary>
        public BrowserExtensionConnectionSnapshot Current
        {
            get { lock (_lock) { return _current; } }
        }

        /// <summary>
        /// True when the stored state is Connected and the most recent
        /// observation is within <see cref="StaleAfter"/>. This is the
        /// method production code branches on; the settings page should
        /// trust it rather than comparing enum values directly.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                lock (_lock)
                {
                    if (_current.State != BrowserExtensionState.Connected) return false;
                    // A Connected snapshot carrying MinValue counts as not connected instead of
                    // being measured for age.
                    if (_current.LastSeenAtUtc == System.DateTime.MinValue) return false;
                    // With the default 10 s window, a snapshot last seen 9.5 s ago still reports
                    // true and one seen 10 s ago reports false, because the comparison is strict.
                    return (System.DateTime.UtcNow - _current.LastSeenAtUtc) < StaleAfter;
                }
            }
        }

        /// <summary>Extension just hit /events/poll with X-Extension-* headers — best trust signal.</summary>
        public void PublishConnected(string bridgeUrl, string? extensionId, string? version, string reason)
        {
            var snap = new BrowserExtensionConnectionSnapshot(
                BrowserExtensionState.Connected,
                System.DateTime.UtcNow,
                bridgeUrl ?? string.Empty,
                extensionId,
                version,
                reason ?? "poll_hit");
            Publish(snap);
        }

        /// <summary>
        /// Pairing + manifest exist locally but no recent /events/poll
        /// activity has been observed.
        /// </summary>
        public void PublishInstalledNotConnected(string bridgeUrl, string? extensionId, string reason)
        {
            // Current takes the lock separately from Publish, so a publish from another thread
            // between this read and Publish can be overwritten with older carried-over fields.
            var prior = Current;
            var snap = new BrowserExtensionConnectionSnapshot(
                BrowserExtensionState.InstalledNotConnected,
                prior.LastSeenAtUtc,
                bridgeUrl ?? string.Empty,
                extensionId ?? prior.ExtensionId,
                prior.Version,
                reason ?? "stale");
            Publish(snap);
        }

        /// <summary>
        /// No pairing.txt, no manifest of evidence — the extension isn't
        /// reachable from the native host. If we had been Connected
        /// previously, we flip to Disconnected so the user sees a
        /// coherent transition; otherwise we report NotInstalled.
        /// </summary>
        public void PublishNotInstalled(string bridgeUrl, string reason)
        {
            // The timestamp and identity are reset, but Publish may still rewrite the state to
            // Disconnected if Connected was ever seen.
            var snap = new BrowserExtensionConnectionSnapshot(
                BrowserExtensionState.NotInstalled,
                System.DateTime.MinValue,
                bridgeUrl ?? string.Empty,
                null,
                null,
                reason ?? "no_pairing_no_hit");
            Publish(snap);
        }

        /// <summary>We were Connected but crossed the StaleAfter window.</summary>
        public void PublishDisconnected(string bridgeUrl, string? extensionId, string reason)
        {
            var prior = Current;
            var snap = new BrowserExtensionConnectionSnapshot(
                BrowserExtensionState.Disconnected,
                prior.LastSeenAtUtc,
                bridgeUrl ?? string.Empty,
                extensionId ?? prior.ExtensionId,
                prior.Version,
                reason ?? "stale");
            Publish(snap);
        }

        public void PublishError(string bridgeUrl, string? extensionId, string message)
        {
            var prior = Current;
            var snap = new BrowserExtensionConnectionSnapshot(
                BrowserExtensionState.Error,
                prior.LastSeenAtUtc,
                bridgeUrl ?? string.Empty,
                extensionId ?? prior.ExtensionId,
                prior.Version,
                string.IsNullOrEmpty(message) ? "error" : message);
            Publish(snap);
        }

        /// <summary>User clicked Check/Refresh; transient state that the next probe will resolve.</summary>
        public void PublishChecking(string bridgeUrl, string reason)
        {
            var prior = Current;
            var snap = new BrowserExtensionConnectionSnapshot(
                BrowserExtensionState.Checking,
                prior.LastSeenAtUtc,
                bridgeUrl ?? string.Empty,
                prior.ExtensionId,
                prior.Version,
                reason ?? "check_requested");
            Publish(snap);
        }

        /// <summary>
        /// Replace the canonical snapshot and notify subscribers. No-op if
        /// the snapshot is identical to the previous one (avoids waking
        /// the settings page on every poll).
        /// </summary>
        public void Publish(BrowserExtensionConnectionSnapshot snapshot)
        {
            if (snapshot is null) return;
            BrowserExtensionConnectionSnapshot? prior;
            bool changed;
            lock (_lock)
            {
                // Never downgrade: once Connected has been observed since
                // process start, a NotInstalled publish (no fresh evidence of
                // install; manifest/pairing not currently visible) means the
                // extension is no longer reporting to us — we should show
                // Disconnected, not "не встановлено".
                if (snapshot.State == BrowserExtensionState.NotInstalled && _hasEverConnected)
                {
                    // The record's with-expression leaves LastSeenAtUtc at MinValue, so the
                    // resulting Disconnected snapshot carries no sighting time.
                    snapshot = snapshot with
                    {
                        State = BrowserExtensionState.Disconnected,
                        Reason = string.IsNullOrEmpty(snapshot.Reason) ? "stale" : snapshot.Reason,
                    };
                }

                if (snapshot.State == BrowserExtensionState.Connected)
                {
                    _hasEverConnected = true;
                }

                prior = _current;
                // LastSeenAtUtc and Reason are left out of the comparison. Repeated Connected
                // polls still store the fresh timestamp, but they raise no event and write no log.
                changed = prior.State != snapshot.State
                    || !string.Equals(prior.BridgeUrl, snapshot.BridgeUrl, System.StringComparison.Ordinal)
                    || !string.Equals(prior.ExtensionId ?? "", snapshot.ExtensionId ?? "", System.StringComparison.Ordinal)
                    || !string.Equals(prior.Version ?? "", snapshot.Version ?? "", System.StringComparison.Ordinal);
                // The snapshot is stored even when changed is false, which is what keeps
                // LastSeenAtUtc moving forward for IsConnected.
                _current = snapshot;
            }

            // Logging and the event run outside the lock so a subscriber can read Current or
            // publish again without deadlocking.
            if (changed)
            {
                if (ShowDebugLogs)
                {
                    _logger?.Invoke(
                        $"[extension-state] connected={(snapshot.State == BrowserExtensionState.Connected ? "true" : "false")} " +
                        $"state={snapshot.State} reason={snapshot.Reason} bridgeUrl={snapshot.BridgeUrl} " +
                        $"extensionId={snapshot.ExtensionId ?? "(none)"} " +
                        $"hasEverConnectedExtension={(HasEverConnected ? "true" : "false")}");
                }
                try
                {
                    StateChanged?.Invoke(snapshot);
                }
                catch
                {
                    // Subscribers shouldn't break supervisor — swallow.
                }
            }
        }

        /// <summary>
        /// Walks the snapshot forward to Disconnected if the last observed
        /// state is older than <see cref="StaleAfter"/>. The supervisor
        /// calls this on a periodic tick so the UI sees the transition
        /// even when no polls hit /events/poll (browser closed, bridge
        /// stopped, etc.). Idempotent: a no-op if we're not Connected.
        /// </summary>
        public bool DecayIfStale()
        {
            BrowserExtensionConnectionSnapshot snap;
            lock (_lock)
            {
                if (_current.State != BrowserExtensionState.Connected) return false;
                if (_current.LastSeenAtUtc == System.DateTime.MinValue) return false;
                // Uses the same strict window as IsConnected, so this flips state at exactly the
                // moment IsConnected starts returning false.
                if (System.DateTime.UtcNow - _current.LastSeenAtUtc < StaleAfter) return false;
                // Keeps LastSeenAtUtc, ExtensionId and Version, and only replaces State and
                // Reason.
                snap = _current with
                {
                    State = BrowserExtensionState.Disconnected,
                    Reason = "stale",
                };
                _current = snap;
            }

            // No change check is needed here because the early returns guarantee the state went
            // from Connected to Disconnected.
            if (ShowDebugLogs)
            {
                _logger?.Invoke(
                    $"[extension-state] connected=false state={snap.State} reason={snap.Reason} " +
                    $"bridgeUrl={snap.BridgeUrl} extensionId={snap.ExtensionId ?? "(none)"}");
            }
            try
            {
                StateChanged?.Invoke(snap);
            }
            catch
            {
                // ignore
            }
            // Returns true only when a transition happened, so the caller can tell a real decay
            // from a no-op tick.
            return true;
        }
    }
}
