using ThaiGameTranslator.Core.Models;
using System.Text.Json;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Language-independent log category identity.
/// </summary>
public enum LogCategory
{
    /// <summary>Application process start, version, and credential-path status.</summary>
    AppStart,

    /// <summary>Startup update check lifecycle.</summary>
    VersionCheck,

    /// <summary>Credits refresh and consume lifecycle.</summary>
    Credits,

    /// <summary>Automatic Starter Pack and Translation Pack synchronization.</summary>
    Packs,

    /// <summary>
    /// No values are set explicitly; members are numbered by position, so insert new ones only at
    /// the end if the numbers are stored.
    /// </summary>
    Extension,

    BrowserBridge,

    /// <summary>Window classifier — what it classified a captured window as and why.</summary>
    WindowClassifier,

    /// <summary>Game/process-name matching against the classified window list.</summary>
    GameMatch,

    /// <summary>Game file-patch save and install lifecycle.</summary>
    GamePatch,

    /// <summary>Capture, subtitle display, or Translation Style startup mode.</summary>
    ModeInit,

    Style,

    /// <summary>Hotkey actions.</summary>
    Hotkeys,

    /// <summary>Sign-in/out and account identity events.</summary>
    Account,

    /// <summary>Cloud or BYOK API key validation and provider requests.</summary>
    Api,

    /// <summary>Normal OCR lifecycle events.</summary>
    Ocr,

    /// <summary>OCR screen and region capture.</summary>
    OcrRegion,

    /// <summary>Image cropping, resizing, and preprocessing.</summary>
    OcrPreprocess,

    /// <summary>The local ONNX OCR sidecar process.</summary>
    OcrSidecar,

    /// <summary>Raw sidecar output at verbose detail only.</summary>
    OcrSidecarVerbose,

    /// <summary>OCR artifact files, correction data, and diagnostic exports.</summary>
    OcrArtifacts,

    /// <summary>OCR text analysis and language classification.</summary>
    TextAnalysis,

    /// <summary>Translation lifecycle.</summary>
    Translate,

    /// <summary>Translation request summary.</summary>
    TranslateRequest,

    /// <summary>Translation response summary.</summary>
    TranslateResponse,

    /// <summary>Provider selection and fallback.</summary>
    ProviderRouter,

    ThaiPolish,

    /// <summary>Translation memory lookup, save, replace, and delete.</summary>
    Memory,

    /// <summary>Text-to-speech and speech voice selection.</summary>
    Speech,

    /// <summary>Overlay lifecycle.</summary>
    Overlay,

    /// <summary>Repetitive overlay lifecycle detail.</summary>
    OverlayNoisy,

    /// <summary>Mascot runtime lifecycle and visibility transitions.</summary>
    Mascot,

    /// <summary>Per-step mascot detail, verbose.</summary>
    MascotVerbose,

    /// <summary>Performance measurements.</summary>
    Perf,

    /// <summary>Verbose performance measurements.</summary>
    PerfVerbose,

    Polling,
}

/// <summary>
/// Default is 0 and is the source when nothing overrides the logging settings.
/// </summary>
public enum LoggingConfigSource
{
    Default,
    EnvironmentVariable,
    SettingsFile,
}
