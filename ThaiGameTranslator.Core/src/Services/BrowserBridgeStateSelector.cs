/*
 * Maps the paired flag, recent contact and the last ping outcome to one snapshot of readiness,
 * health and reason. The checks run top to bottom, and the first match wins.
 */
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Folds pairing, recent contact and the last ping outcome into one bridge state. A successful
/// ping or recent contact makes the bridge ready; a rejected token beats everything but success.
/// </summary>
public static class BrowserBridgeStateSelector
{
    public static BrowserBridgeStateSnapshot Decide(bool paired, bool connectedRecently, string lastPingOutcome)
    {
        // Each snapshot carries the caller's paired and recent-contact flags unchanged.
        BrowserBridgeStateSnapshot S(bool ready, BrowserBridgeHealth health, string reason) =>
            new(paired, connectedRecently, ready, health, reason);

        if (lastPingOutcome == BrowserBridgePingOutcome.Success)
            return S(true, BrowserBridgeHealth.Connected, BrowserBridgeStateReason.PingSucceeded);
        if (lastPingOutcome == BrowserBridgePingOutcome.TokenInvalid)
            return S(false, BrowserBridgeHealth.TokenInvalid, BrowserBridgeStateReason.TokenRejected);
        // An unpaired bridge with no recent contact is reported as not installed, even after a
        // network error or timeout.
        if (lastPingOutcome == BrowserBridgePingOutcome.NotInstalled || (!paired && !connectedRecently))
            return S(false, BrowserBridgeHealth.NotInstalled, BrowserBridgeStateReason.NoPairingNoContact);
        // Recent contact counts as ready even when the last ping ended in a network error or
        // timeout.
        if (connectedRecently)
            return S(true, BrowserBridgeHealth.Connected, BrowserBridgeStateReason.RecentlySeenNoPing);
        if (lastPingOutcome == BrowserBridgePingOutcome.NetworkError)
            return S(false, BrowserBridgeHealth.Error, BrowserBridgeStateReason.PairedNetworkError);
        if (lastPingOutcome == BrowserBridgePingOutcome.Timeout)
            return S(false, BrowserBridgeHealth.PairedButSleeping, BrowserBridgeStateReason.PairedSleeping);
        // A paired bridge with no recent contact and any other outcome string lands here.
        return S(false, BrowserBridgeHealth.NotInitialized, BrowserBridgeStateReason.NotStarted);
    }

    /// <summary>
    /// Puts every snapshot field on a single log line.
    /// </summary>
    public static string FormatStateLog(BrowserBridgeStateSnapshot s) =>
        $"[extension-state] ready={s.IsReady} health={s.Health} reason={s.Reason} paired={s.IsPaired} recentlySeen={s.IsRecentlySeen}";
}
