/*
 * Reports which ONNX providers a probe found, and any probe error.
 */
namespace ThaiGameTranslator.Core.Models;

public sealed record OnnxProviderProbeResult(
    IReadOnlyList<string> AvailableProviders,
    bool ProbeSucceeded,
    string ProbeError);
