using System.Text.Json;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// Debug settings for development and troubleshooting.
/// </summary>
public sealed class DebugSettings
{
    /// <summary>
    /// JSON names are snake_case and differ from the property names, so renaming a property leaves
    /// saved settings intact but changing a JsonPropertyName string drops existing values on load.
    /// </summary>
    [JsonPropertyName("show_ocr_boxes")]
    public bool ShowOcrBoxes { get; set; }

    /// <summary>
    /// Like the other flags without an initializer, this defaults to false when the key is missing
    /// from the settings file.
    /// </summary>
    [JsonPropertyName("show_source_text")]
    public bool ShowSourceText { get; set; }

    [JsonPropertyName("show_confidence")]
    public bool ShowConfidence { get; set; }

    [JsonPropertyName("save_debug_capture")]
    public bool SaveDebugCapture { get; set; }

    [JsonPropertyName("save_ocr_json")]
    public bool SaveOcrJson { get; set; }

    [JsonPropertyName("save_prompt_debug")]
    public bool SavePromptDebug { get; set; }

    /// <summary>
    /// Missing keys keep the C# default, so older settings files load with every such flag off.
    /// </summary>
    [JsonPropertyName("verbose_skipped")]
    public bool VerboseSkipped { get; set; }

    /// <summary>
    /// Defaults to false when absent; setting it is an explicit opt-in.
    /// </summary>
    [JsonPropertyName("allow_dev_window_translation")]
    public bool AllowDevWindowTranslation { get; set; }

    /// <summary>
    /// When true, Browser OCR may use vision AI if sidecar OCR yields no usable text.
    /// </summary>
    [JsonPropertyName("ai_ocr_fallback_enabled")]
    public bool AiOcrFallbackEnabled { get; set; }

    /// <summary>
    /// When true, screen-read may try full-screen fallback capture if cached/bundle/mock-foreground are unavailable.
    /// Does not affect game or browser translation; capture path only.
    /// </summary>
    [JsonPropertyName("include_full_screen_fallback")]
    public bool IncludeFullScreenFallback { get; set; }

    /// <summary>
    /// When true, settings UI exposes additional screen-read OCR Advanced tuning options.
    /// Does not change screen_read_v1 runtime quality or prompts.
    /// </summary>
    [JsonPropertyName("show_advanced_ocr_settings")]
    public bool ShowAdvancedOcrSettings { get; set; }

    /// <summary>
    /// When true, overlay draws red/green bounding boxes per OCR item (Game / Screen Read hooks).
    /// Cyan overlays from Browser OCR ignore this flag.
    /// </summary>
    [JsonPropertyName("overlay_debug_bounds")]
    public bool OverlayDebugBounds { get; set; }

    /// <summary>
    /// Like the flags above, this stays off unless the settings file turns it on.
    /// </summary>
    [JsonPropertyName("perf_logs_enabled")]
    public bool PerfLogsEnabled { get; set; }

    /// <summary>
    /// OCR engine mode: "ai_sidecar_batch", "sidecar", "winrt", "deterministic", or "fallback".
    /// </summary>
    [JsonPropertyName("ocr_engine_mode")]
    public string OcrEngineMode { get; set; } = "ai_sidecar_batch";

    /// <summary>
    /// Preprocessing scale factor applied before AI OCR (default 2, range 1–4).
    /// </summary>
    [JsonPropertyName("ocr_scale")]
    public int OcrScale { get; set; } = 2;

    /// <summary>
    /// When true, preprocessing omits the browser toolbar / URL bar region.
    /// </summary>
    [JsonPropertyName("ignore_browser_toolbar")]
    public bool IgnoreBrowserToolbar { get; set; } = true;

    /// <summary>
    /// Language detection mode: "heuristic", "provider", or "auto".
    /// </summary>
    [JsonPropertyName("language_detector_mode")]
    public string LanguageDetectorMode { get; set; } = "auto";

    /// <summary>
    /// Optional path to the AI OCR sidecar executable. Empty means not configured.
    /// </summary>
    [JsonPropertyName("ai_ocr_sidecar_path")]
    public string AiOcrSidecarPath { get; set; } = string.Empty;

    /// <summary>
    /// When true, Browser OCR uses fixed stub regions (no foreground window / sidecar).
    /// </summary>
    [JsonPropertyName("debug_browser_ocr_stub")]
    public bool DebugBrowserOcrStub { get; set; }

    /// <summary>
    /// When true, Browser OCR saves a PNG crop beside the executable for stub diagnostics.
    /// </summary>
    [JsonPropertyName("debug_browser_ocr_save_crop")]
    public bool DebugBrowserOcrSaveCrop { get; set; }

    /// <summary>
    /// Browser OCR local EasyOCR ALL pass before translation (affects overlay positions).
    /// </summary>
    [JsonPropertyName("browser_ocr_preprocess_mode")]
    [JsonConverter(typeof(BrowserOcrPreprocessModeJsonConverter))]
    public BrowserOcrPreprocessMode BrowserOcrPreprocessMode { get; set; } =
        BrowserOcrPreprocessMode.Auto;

    /// <summary>
    /// Browser OCR local EasyOCR quality/speed after preprocess (affects overlay positions).
    /// </summary>
    [JsonPropertyName("browser_ocr_local_quality")]
    [JsonConverter(typeof(BrowserOcrLocalQualityJsonConverter))]
    public BrowserOcrLocalQuality BrowserOcrLocalQuality { get; set; } =
        BrowserOcrLocalQuality.Auto;
}
