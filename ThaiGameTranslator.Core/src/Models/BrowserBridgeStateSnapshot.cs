/*
 * Bundles the bridge's paired, recently-seen and ready flags with its health and a reason.
 */
namespace ThaiGameTranslator.Core.Models;

public sealed record BrowserBridgeStateSnapshot(
    bool IsPaired,
    bool IsRecentlySeen,
    bool IsReady,
    BrowserBridgeHealth Health,
    string Reason);
