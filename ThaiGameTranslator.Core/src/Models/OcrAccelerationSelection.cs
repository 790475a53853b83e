/*
 * Describes the outcome of choosing OCR acceleration: the requested versus applied mode, the
 * chosen provider, and why it fell back.
 */
namespace ThaiGameTranslator.Core.Models;

public sealed record OcrAccelerationSelection(
    OcrAccelerationMode RequestedMode,
    OcrAccelerationMode AppliedMode,
    string SelectedProvider,
    IReadOnlyList<string> FallbackChain,
    IReadOnlyList<string> AvailableProviders,
    bool FellBackToCpu,
    string Reason);
