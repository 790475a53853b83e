using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

/// <summary>Detects which ONNX execution providers are available.</summary>
public interface IOnnxProviderProbe
{
    /// <summary>
    /// Runs detection of the available providers and returns the result.
    /// </summary>
    OnnxProviderProbeResult Probe();
}
