/*
 * Holds the persisted application settings as one mutable object. Most properties carry a
 * snake_case JSON name and an initializer, so both a new instance and a JSON document that lacks a
 * key end up with the defaults shown. Nested groups such as hotkeys, debug, runtime, realtime
 * speech, text analysis, image stability and OCR text similarity are created eagerly. FixedFrame
 * and Audio start as null, so readers must check them for null. HeadlessAudioProofEnabled is never
 * serialized.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

public sealed class AppSettings
{
   // Window State
   public double MainWindowWidth { get; set; } = 0;
   /// <summary>
   /// The main-window size and maximized flag have no JsonPropertyName, so they are written under
   /// the serializer's naming for their C# names. Width and height start at 0.
   /// </summary>
   public double MainWindowHeight { get; set; } = 0;
   public bool MainWindowMaximized { get; set; } = false;

   // Overlay Settings
   /// <summary>Master toggle for the hook-mode overlay.</summary>
   [JsonPropertyName("hook_overlay_visible_enabled")]
   public bool HookOverlayVisibleEnabled { get; set; } = true;
   [JsonPropertyName("hook_overlay_pinned")]
   public bool HookOverlayPinned { get; set; } = false;
   /// <summary>
   /// The overlay position is nullable, so null rather than 0 is its unset state; both coordinates
   /// start as null.
   /// </summary>
   [JsonPropertyName("hook_overlay_position_x")]
   public double? HookOverlayPositionX { get; set; }
   [JsonPropertyName("hook_overlay_position_y")]
   public double? HookOverlayPositionY { get; set; }
   /// <summary>
   /// 8000 ms gives 8 seconds before the hook overlay hides. This delay applies together with the
   /// HookOverlayAutoHideEnabled flag below.
   /// </summary>
   [JsonPropertyName("hook_overlay_auto_hide_ms")]
   public int HookOverlayAutoHideMs { get; set; } = 8000;
   [JsonPropertyName("hook_overlay_auto_hide_enabled")]
   public bool HookOverlayAutoHideEnabled { get; set; } = true;
   [JsonPropertyName("font_family")]
   public string FontFamily { get; set; } = "Leelawadee UI";
   [JsonPropertyName("font_size")]
   public int FontSize { get; set; } = 28;
   /// <summary>
   /// The overlay opacity defaults to 0.85.
   /// </summary>
   [JsonPropertyName("overlay_opacity")]
   public double OverlayOpacity { get; set; } = 0.85;
   [JsonPropertyName("style_id")]
   public string StyleId { get; set; } = "general";
   /// <summary>
   /// No fixed frame is configured by default, so code that reads it gets null.
   /// </summary>
   [JsonPropertyName("fixed_frame")]
   public FixedFrameSettings? FixedFrame { get; set; } = null;


   // Capture Settings
   [JsonPropertyName("capture_interval_ms")]
   public int CaptureIntervalMs { get; set; } = 1000;

   [JsonPropertyName("last_process_name")]
   public string? LastProcessName { get; set; }

   [JsonPropertyName("last_window_title")]
   public string? LastWindowTitle { get; set; }
   /// <summary>
   /// The source mode is a free string rather than an enum and defaults to "WindowCapture".
   /// </summary>
   [JsonPropertyName("source_mode")]
   public string SourceMode { get; set; } = "WindowCapture";



   // Hotkey Settings
   [JsonPropertyName("hotkeys")]
   public HotkeySettings Hotkeys { get; set; } = new();

   // Audio Settings
   [JsonPropertyName("audio")]
   public AudioSettings? Audio { get; set; }

   // Debug Settings
   [JsonPropertyName("debug")]
   public DebugSettings Debug { get; set; } = new();

   // Development / Maintenance Settings
   [JsonPropertyName("runtime")]
   public RuntimeSettings Runtime { get; set; } = new();

   [JsonPropertyName("realtime_speech")]
   public RealtimeSpeechSettings RealtimeSpeech { get; set; } = new();

   /// <summary>
   /// Caps the number of cloud calls in one cycle, with a default of 100.
   /// </summary>
   [JsonPropertyName("cloud_call_limit_per_cycle")]
   public int CloudCallLimitPerCycle { get; set; } = 100;

   /// <summary>
   /// This property has no initializer, so it starts at the enum's zero-valued member.
   /// </summary>
   [JsonPropertyName("browser_text_mode")]
   public BrowserTextMode BrowserTextMode { get; set; }

   [JsonPropertyName("browser_dom_display_mode")]
   public BrowserDomDisplayMode BrowserDomDisplayMode { get; set; } = BrowserDomDisplayMode.InlineBelowOriginal;

   [JsonPropertyName("post_process_mode")]
   public PostProcessMode PostProcessMode { get; set; } = PostProcessMode.OnAfterDraft;

   [JsonPropertyName("translation_quality")]
   public TranslationQuality TranslationQuality { get; set; } = TranslationQuality.Balanced;

   [JsonPropertyName("cloud_vision_mode")]
   public CloudVisionMode CloudVisionMode { get; set; } = CloudVisionMode.ManualOnly;

   [JsonPropertyName("cloud_vision_slow_hint_dismissed")]
   public bool CloudVisionSlowHintDismissed { get; set; } = false;

   [JsonPropertyName("ocr_performance_mode")]
   public OcrPerformanceMode OcrPerformanceMode { get; set; } = OcrPerformanceMode.Balanced;

   [JsonPropertyName("screen_reader_voice")]
   public string ScreenReaderVoice { get; set; } = "pattara";

   [JsonPropertyName("screen_reader_translate")]
   public bool ScreenReaderTranslate { get; set; } = true;

   /// <summary>
   /// Like BrowserTextMode, TranslationMode has no initializer and starts at its enum's zero-valued
   /// member.
   /// </summary>
   [JsonPropertyName("translation_mode")]
   public TranslationMode TranslationMode { get; set; }

   [JsonPropertyName("screen_reader_target_lang")]
   public string ScreenReaderTargetLang { get; set; } = "th";

   [JsonPropertyName("screen_reader_detect_gender")]
   public bool ScreenReaderDetectGender { get; set; } = false;

   [JsonPropertyName("has_manually_selected_game_mode")]
   public bool HasManuallySelectedGameMode { get; set; } = false;

   [JsonPropertyName("screen_reader_style_id")]
   public string ScreenReaderStyleId { get; set; } = "general";

   [JsonPropertyName("ocr_target_lang")]
   public string OcrTargetLang { get; set; } = "th";

   /// <summary>
   /// The avatar rectangle is kept as a string, and the empty string is its default.
   /// </summary>
   [JsonPropertyName("screen_reader_avatar_rect")]
   public string ScreenReaderAvatarRect { get; set; } = "";

   [JsonPropertyName("screen_reader_show_frame")]
   public bool ScreenReaderShowFrame { get; set; } = true;

   [JsonPropertyName("lazy_dom_mode")]
   public LazyDomMode LazyDomMode { get; set; } = LazyDomMode.Manual;

   [JsonPropertyName("ocr_acceleration")]
   public OcrAccelerationMode OcrAcceleration { get; set; } = OcrAccelerationMode.Auto;

   [JsonPropertyName("ocr_execution_strategy")]
   public OcrExecutionStrategy OcrExecutionStrategy { get; set; } = OcrExecutionStrategy.Periodic;

   [JsonPropertyName("ocr_content_profile")]
   public OcrContentProfile OcrContentProfile { get; set; } = OcrContentProfile.MangaBubble;

   /// <summary>
   /// Holds one prompt preference per browser kind and starts empty.
   /// </summary>
   [JsonPropertyName("browser_prompt_preferences")]
   public Dictionary<BrowserKind, BrowserExtensionPromptPreference> BrowserPromptPreferences { get; set; } = new();

   [JsonPropertyName("sidecar_transport")]
   public OcrSidecarTransport SidecarTransport { get; set; } = OcrSidecarTransport.TempFile;

   // Text Analysis (Advanced)
   [JsonPropertyName("text_analysis")]
   public TextAnalysisSettings TextAnalysis { get; set; } = new();

   [JsonPropertyName("image_stability")]
   public ImageStabilitySettings ImageStability { get; set; } = new();

   /// <summary>
   /// The image consistency threshold defaults to 0.95.
   /// </summary>
   [JsonPropertyName("image_consistency_threshold")]
   public double ImageConsistencyThreshold { get; set; } = 0.95;

   /// <summary>
   /// Same-string suppression ("string stability") settings for the OCR pipeline.
   /// </summary>
   [JsonPropertyName("ocr_text_similarity")]
   public OcrTextSimilaritySettings OcrTextSimilarity { get; set; } = new();

   /// <summary>
   /// The sidecar lifecycle defaults to Persistent.
   /// </summary>
   [JsonPropertyName("sidecar_lifecycle")]
   public SidecarLifecycle SidecarLifecycle { get; set; } = SidecarLifecycle.Persistent;

   // RPGMaker patch-setup defaults.
   //   - UseSelectedFont: whether the patch uses the globally selected font.
   //   - FontFamily: optional override; empty when not set.
   [JsonPropertyName("rpgmaker_patch_use_selected_font")]
   public bool RpgMakerPatchUseSelectedFont { get; set; } = true;

   [JsonPropertyName("rpgmaker_patch_font_family")]
   public string RpgMakerPatchFontFamily { get; set; } = string.Empty;

   // Mascot Settings (in ms)
   [JsonPropertyName("compact_mascot_auto_hide_ms")]
   public int CompactMascotAutoHideMs { get; set; } = 2000;

   /// <summary>
   /// The compact mascot uses two delays, 2000 ms for auto-hide and 3000 ms for idle-hide.
   /// </summary>
   [JsonPropertyName("compact_mascot_idle_hide_ms")]
   public int CompactMascotIdleHideMs { get; set; } = 3000;

   /// <summary>
   /// The compact mascot is drawn at half scale, 0.5, while the floating mascot below uses 1.0.
   /// </summary>
   [JsonPropertyName("compact_mascot_scale")]
   public double CompactMascotScale { get; set; } = 0.5;

   // Floating mascot overlay. Enabled by default.
   [JsonPropertyName("mascot_enabled")]
   public bool MascotEnabled { get; set; } = true;

   [JsonPropertyName("mascot_scale")]
   public double MascotScale { get; set; } = 1.0;

   /// <summary>
   /// The mascot position is a nullable int, unlike the double hook-overlay position, and null is
   /// its unset state.
   /// </summary>
   [JsonPropertyName("mascot_pos_x")]
   public int? MascotPosX { get; set; }

   [JsonPropertyName("mascot_pos_y")]
   public int? MascotPosY { get; set; }

   [JsonPropertyName("gameplay_mascot_mode")]
   public GameplayMascotMode GameplayMascotMode { get; set; } = GameplayMascotMode.Compact;

   [JsonPropertyName("gameplay_mascot_behavior")]
   public GameplayMascotBehavior GameplayMascotBehavior { get; set; } = GameplayMascotBehavior.Transient;

   /// <summary>
   /// The gameplay mascot starts in Compact mode with Transient behavior and is not always visible.
   /// </summary>
   [JsonPropertyName("gameplay_mascot_always_visible")]
   public bool GameplayMascotAlwaysVisible { get; set; } = false;

   /// <summary>Switched on by the capture self-test around its verification pass only; never saved.</summary>
   [JsonIgnore]
   public bool HeadlessAudioProofEnabled { get; set; }
}
