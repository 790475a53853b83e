/*
 * Immutable value record holding acceptance, a reason and a block count.
 */
namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// StartCancelled is false unless the caller passes it.
/// </summary>
public sealed record DomRouteResult(
    bool Accepted,
    string Reason,
    int Blocks,
    bool StartCancelled = false);
