
namespace ThaiGameTranslator.Core.Services.ScreenReader;

/// <summary>What one watch cycle decided, and why.</summary>
/// <param name="Action">What the watch loop does this cycle.</param>
/// <param name="Text">The text the action works on, when there is one.</param>
/// <param name="Lang">The language tag of <paramref name="Text"/>, when there is one.</param>
/// <param name="RememberedLang">
/// The watch session's source language after this decision — what the caller
/// carries into the next cycle.
/// </param>
/// <param name="Reason">Short machine-stable token, safe in the log (never dialogue text).</param>
public sealed record RegionWatchDecision(
    RegionWatchAction Action,
    string? Text,
    string? Lang,
    string? RememberedLang,
    string Reason);
