using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// Execution-provider request for the ONNX OCR sidecar. <see cref="Auto"/> is resolved from the
/// detected capabilities.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum OcrAccelerationMode
{
    /// <summary>Choose from detected capabilities.</summary>
    Auto = 0,

    /// <summary>Force the CPU execution provider.</summary>
    Cpu,

    /// <summary>Force a GPU execution provider.</summary>
    Gpu,

    /// <summary>OpenVINO — Intel CPU/GPU/NPU.</summary>
    OpenVINO,
}
