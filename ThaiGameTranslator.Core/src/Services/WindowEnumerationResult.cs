/*
 * Immutable record holding two window lists, the enumeration mode, and a count that defaults to
 * zero.
 */
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

public sealed record WindowEnumerationResult(
    IReadOnlyList<TargetWindowInfo> Windows,
    WindowEnumerationMode Mode,
    IReadOnlyList<TargetWindowInfo> AllEnumerated,
    int ProcessFallbackCount = 0);
