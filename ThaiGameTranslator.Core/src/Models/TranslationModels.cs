using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>Which audio is captured.</summary>
public enum AudioCaptureMode
{
    /// <summary>
    /// Serialized by number since no string converter is attached; append new members at the end.
    /// </summary>
    SystemAudio = 0,
    SelectedProcessAudio,
    Microphone,
}

/// <summary>How a game is translated.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum GameTranslationMode
{
    /// <summary>
    /// FreeGeneral is 0, the value when the mode is unset.
    /// </summary>
    FreeGeneral = 0,
    HookText,
    OcrGame,
}

/// <summary>When translation post-processing runs.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PostProcessMode
{
    /// <summary>
    /// Off is 0, so post-processing does not run unless a mode is chosen.
    /// </summary>
    Off = 0,
    OnAfterDraft,
    NovelGameWuxiaOnly,
    QualityOnly,
}

/// <summary>Provider choice for realtime translation.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RealtimeProviderMode
{
    /// <summary>
    /// AutoFast is 0, the provider choice when none is set.
    /// </summary>
    AutoFast = 0,
    GeminiFast,
    DeepL,
    NormalQuality,
}

/// <summary>Translation mode.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TranslationMode
{
    /// <summary>
    /// GeneralFree is 0, the value when the mode is unset.
    /// </summary>
    GeneralFree = 0,
    Fast,
    Smart,
    CloudFast,
    CloudSmart,
    BepInExFullGame,
    GameFilePatch,
    HookText,
}

/// <summary>Translation quality level.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TranslationQuality
{
    Fastest = 0,
    Balanced,
    AiPolished,
}

/// <summary>Where the text to translate comes from.</summary>
public enum TranslationSourceMode
{
    /// <summary>
    /// No string converter is attached, so values are stored as numbers; append new members at the
    /// end.
    /// </summary>
    WindowCapture = 0,
    FixedWindowFrame,
    Audio,
    MeetingRecord,
    LiveInterpreter,
    ScreenReader,
    DocumentTranslate,
    VideoTranslate,
}
