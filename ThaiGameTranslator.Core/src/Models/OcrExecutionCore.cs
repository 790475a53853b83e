namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// OCR execution strategy — when an OCR attempt is made.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum OcrExecutionStrategy
{
    /// <summary>OCR on an independent clock.</summary>
    Periodic = 0,

    /// <summary>OCR only once the visual-change gate reports a stable, changed image.</summary>
    AnalyzeImageUpdate = 1,

    /// <summary>OCR once a trigger event has fired and the captured image stopped changing.</summary>
    TriggerWaitStability = 2,

    /// <summary>Run exactly one OCR attempt per hotkey press.</summary>
    ManualOneShot = 3,
}

/// <summary>
/// Named trigger events. Values are bit flags so several events can be combined.
/// </summary>
[System.Flags]
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum OcrTriggerEvent
{
    /// <summary>
    /// Every member apart from None is a single bit, so a combination is tested with HasFlag or a
    /// bitwise and.
    /// </summary>
    None = 0,
    MouseLeftRelease = 1 << 0,
    EnterRelease = 1 << 1,
    CtrlRelease = 1 << 2,
    ShiftRelease = 1 << 3,
    AltRelease = 1 << 4,
    UserHotkey = 1 << 5,

    /// <summary>All trigger events combined.</summary>
    AllBriefDefaults = MouseLeftRelease | EnterRelease | CtrlRelease | ShiftRelease | AltRelease | UserHotkey,
}
