/*
 * Sorts free-form log message text into a LogCategory for the Logs view filter by testing it
 * against an ordered table of prefix and substring rules. Classify walks that table in declaration
 * order and returns the category of the first rule that matches, so rule position decides the
 * outcome whenever several rules could apply. IsAlwaysAllowed is a separate, fixed chain of prefix
 * checks that yields a bool and does not consult the rule table. Both give their no-match result
 * for null or empty text, and the rule table is only read after static initialization.
 */
namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Stable per-line category for the Logs view filter.
/// </summary>
public enum LogCategory
{
    /// <summary>
    /// No member has an explicit value, so each underlying int follows declaration order: App is 0
    /// and State is 38. Inserting or reordering members shifts the numbers of every member after
    /// that point.
    /// </summary>
    App,
    AppStart,
    Account,
    ModeInit,
    Perf,
    Api,
    Overlay,
    OcrRegion,
    Ocr,
    OcrPreprocess,
    OcrSidecar,
    OcrSidecarVerbose,
    Speech,
    Translate,
    TranslateRequest,
    TranslateResponse,
    Memory,
    ProviderRouter,
    Credits,
    Packs,
    Hotkeys,
    Style,
    Mascot,
    WindowClassifier,
    GameMatch,
    GamePatch,
    Extension,
    BrowserBridge,
    VersionCheck,
    ThaiPolish,
    TextAnalysis,
    OcrArtifacts,
    OverlayNoisy,
    MascotVerbose,
    PerfVerbose,
    Polling,
    Basic,
    General,
    State
}

/// <summary>
/// Holds no instance state; every lookup is a pure function of the message string and the static
/// Rules table.
/// </summary>
public static class LogMessageCategoryClassifier
{
    /// <summary>
    /// Selects how a rule's token is tested against a message: at position zero only, or at any
    /// position.
    /// </summary>
    private enum MatchKind
    {
        /// <summary>
        /// True only when the message begins with the token, so "[overlay]" matches "[overlay]
        /// shown" but not "x [overlay]".
        /// </summary>
        StartsWith,
        /// <summary>
        /// True when the token occurs anywhere, the start included, so a Contains rule can catch
        /// messages that a later prefix rule was meant to own.
        /// </summary>
        Contains
    }

    /// <summary>
    /// One table entry: how to match, the literal text to look for, and the category to return on a
    /// match. Tokens are compared ordinally, so case and trailing spaces are significant.
    /// </summary>
    private readonly record struct Rule(MatchKind Match, string Token, LogCategory Category);

    private static readonly Rule[] Rules =
    [
        new(MatchKind.StartsWith, "[api] ", LogCategory.Api),

        new(MatchKind.StartsWith, "[license]", LogCategory.Account),
        new(MatchKind.StartsWith, "Session restored", LogCategory.Account),
        new(MatchKind.StartsWith, "Device activated", LogCategory.Account),
        new(MatchKind.StartsWith, "AccountState applied", LogCategory.Account),

        new(MatchKind.StartsWith, "[version-check]", LogCategory.VersionCheck),

        new(MatchKind.StartsWith, "[extension-state]", LogCategory.Extension),
        new(MatchKind.StartsWith, "[extension-state-ui]", LogCategory.Extension),
        new(MatchKind.StartsWith, "[extension-reconnect]", LogCategory.Extension),
        new(MatchKind.StartsWith, "BrowserBridge:", LogCategory.BrowserBridge),
        new(MatchKind.StartsWith, "BrowserBridgePairing:", LogCategory.BrowserBridge),

        new(MatchKind.StartsWith, "[window-classifier]", LogCategory.WindowClassifier),
        new(MatchKind.StartsWith, "Raw window:", LogCategory.WindowClassifier),
        new(MatchKind.StartsWith, "Window classify:", LogCategory.WindowClassifier),
        new(MatchKind.StartsWith, "Process fallback scan:", LogCategory.WindowClassifier),
        new(MatchKind.StartsWith, "GameSignatureDetect:", LogCategory.WindowClassifier),
        new(MatchKind.StartsWith, "EnumWindows:", LogCategory.WindowClassifier),
        new(MatchKind.StartsWith, "VirtualTarget:", LogCategory.WindowClassifier),
        new(MatchKind.Contains, " raw windows", LogCategory.WindowClassifier),

        new(MatchKind.StartsWith, "Calling /games/match", LogCategory.GameMatch),
        new(MatchKind.Contains, "games/match", LogCategory.GameMatch),
        new(MatchKind.StartsWith, "Game match response", LogCategory.GameMatch),

        new(MatchKind.StartsWith, "Whole-game mode", LogCategory.GamePatch),
        new(MatchKind.StartsWith, "[patch-capability]", LogCategory.GamePatch),
        new(MatchKind.StartsWith, "[game-capability]", LogCategory.GamePatch),
        new(MatchKind.StartsWith, "[patch-progress-ui]", LogCategory.GamePatch),
        new(MatchKind.StartsWith, "[patch-translate]", LogCategory.GamePatch),
        new(MatchKind.StartsWith, "[patch-polish]", LogCategory.GamePatch),
        new(MatchKind.StartsWith, "[patch-worker]", LogCategory.GamePatch),

        new(MatchKind.StartsWith, "[mode-init]", LogCategory.ModeInit),
        new(MatchKind.StartsWith, "[mode-select]", LogCategory.ModeInit),
        new(MatchKind.StartsWith, "[translation-mode]", LogCategory.ModeInit),
        new(MatchKind.StartsWith, "TextSourceRouter wired", LogCategory.ModeInit),
        new(MatchKind.StartsWith, "TextSourceCoordinator wired", LogCategory.ModeInit),
        new(MatchKind.StartsWith, "Loaded 5 styles", LogCategory.ModeInit),
        new(MatchKind.StartsWith, "User manually selected mode", LogCategory.ModeInit),
        new(MatchKind.StartsWith, "Target selected:", LogCategory.ModeInit),
        new(MatchKind.StartsWith, "Startup default target selected", LogCategory.ModeInit),
        new(MatchKind.StartsWith, "[run-mode]", LogCategory.ModeInit),

        new(MatchKind.StartsWith, "[style-select]", LogCategory.Style),
        new(MatchKind.StartsWith, "[style-route]", LogCategory.Style),
        new(MatchKind.StartsWith, "[style-init]", LogCategory.Style),
        new(MatchKind.StartsWith, "[style-normalize]", LogCategory.Style),

        new(MatchKind.StartsWith, "GlobalHotkey:", LogCategory.Hotkeys),

        new(MatchKind.StartsWith, "Pack manifest", LogCategory.Packs),
        new(MatchKind.StartsWith, "Pack sync", LogCategory.Packs),
        new(MatchKind.StartsWith, "speech-cache sync", LogCategory.Packs),

        new(MatchKind.StartsWith, "OCR engine selected", LogCategory.Ocr),
        new(MatchKind.StartsWith, "OCR retry engines", LogCategory.Ocr),
        new(MatchKind.StartsWith, "OCR mode effective", LogCategory.Ocr),
        new(MatchKind.StartsWith, "OCR batch pipeline", LogCategory.Ocr),
        new(MatchKind.StartsWith, "AI OCR fallback", LogCategory.Ocr),

        new(MatchKind.StartsWith, "LineSeg", LogCategory.OcrRegion),
        new(MatchKind.StartsWith, "[ocr-region]", LogCategory.OcrRegion),
        new(MatchKind.StartsWith, "[ocr-region-fallback]", LogCategory.OcrRegion),
        new(MatchKind.StartsWith, "[ocr-region-summary]", LogCategory.OcrRegion),
        new(MatchKind.StartsWith, "[region-ocr-text]", LogCategory.OcrRegion),
        new(MatchKind.StartsWith, "[region-ocr-translate]", LogCategory.OcrRegion),
        new(MatchKind.StartsWith, "[region-ocr-ux]", LogCategory.OcrRegion),
        new(MatchKind.StartsWith, "[region-ocr-rescue]", LogCategory.OcrRegion),
        new(MatchKind.StartsWith, "[region-ocr-repair]", LogCategory.OcrRegion),
        new(MatchKind.StartsWith, "[region-ocr-contamination]", LogCategory.OcrRegion),
        new(MatchKind.StartsWith, "[region-ocr-quality]", LogCategory.OcrRegion),
        new(MatchKind.StartsWith, "[renpy-hook]", LogCategory.OcrRegion),
        new(MatchKind.StartsWith, "[renpy-hook-debug]", LogCategory.OcrRegion),
        new(MatchKind.StartsWith, "[renpy-hook-runtime]", LogCategory.OcrRegion),
        new(MatchKind.StartsWith, "[game-engine-detect]", LogCategory.OcrRegion),
        new(MatchKind.StartsWith, "[game-text-source]", LogCategory.OcrRegion),
        new(MatchKind.StartsWith, "[region-ocr-stop]", LogCategory.OcrRegion),
        new(MatchKind.StartsWith, "[region-ocr-start]", LogCategory.OcrRegion),
        new(MatchKind.StartsWith, "[overlay] exclude_from_capture", LogCategory.Overlay),

        new(MatchKind.StartsWith, "[ocr-preprocess]", LogCategory.OcrPreprocess),
        new(MatchKind.StartsWith, "[ocr-quality]", LogCategory.Ocr),
        new(MatchKind.StartsWith, "[row-cleanup]", LogCategory.OcrPreprocess),

        new(MatchKind.StartsWith, "LanguageDetectorFactory", LogCategory.TextAnalysis),
        new(MatchKind.StartsWith, "Language detector warm-up", LogCategory.TextAnalysis),

        new(MatchKind.StartsWith, "AI OCR sidecar resolved", LogCategory.OcrSidecar),
        new(MatchKind.StartsWith, "PersistentSidecar:", LogCategory.OcrSidecar),
        new(MatchKind.StartsWith, "[sidecar]", LogCategory.OcrSidecar),
        new(MatchKind.StartsWith, "[sidecar-vn-ocr]", LogCategory.OcrSidecar),
        new(MatchKind.StartsWith, "rec_pool:", LogCategory.OcrSidecar),
        new(MatchKind.StartsWith, "ocr request:", LogCategory.OcrSidecar),
        new(MatchKind.Contains, "paddle\\utils", LogCategory.OcrSidecarVerbose),
        new(MatchKind.Contains, "Could not find files for the given pattern", LogCategory.OcrSidecarVerbose),

        new(MatchKind.StartsWith, "[voice-summary]", LogCategory.Speech),
        new(MatchKind.StartsWith, "[speech]", LogCategory.Speech),
        new(MatchKind.StartsWith, "[speech-ui]", LogCategory.Speech),
        new(MatchKind.StartsWith, "[voice-token]", LogCategory.Speech),
        new(MatchKind.StartsWith, "[voice-segment]", LogCategory.Speech),
        new(MatchKind.StartsWith, "BackendSpeech:", LogCategory.Speech),

        new(MatchKind.StartsWith, "ProgressiveTranslate:", LogCategory.Translate),
        new(MatchKind.StartsWith, "TranslationQuality:", LogCategory.Translate),
        new(MatchKind.StartsWith, "PostProcessMode:", LogCategory.Translate),
        new(MatchKind.StartsWith, "[cloud-translate]", LogCategory.TranslateRequest),
        new(MatchKind.StartsWith, "[translate-request]", LogCategory.TranslateRequest),
        new(MatchKind.StartsWith, "[translate-response]", LogCategory.TranslateResponse),
        new(MatchKind.StartsWith, "[translate-batch-debug]", LogCategory.TranslateRequest),
        new(MatchKind.StartsWith, "[desktop-translate-request]", LogCategory.TranslateRequest),
        new(MatchKind.StartsWith, "[translate-policy]", LogCategory.Translate),
        new(MatchKind.StartsWith, "[translate-skip]", LogCategory.Translate),
        new(MatchKind.StartsWith, "[translate-polish]", LogCategory.ThaiPolish),
        new(MatchKind.StartsWith, "[thai-polish]", LogCategory.ThaiPolish),
        new(MatchKind.StartsWith, "[thai-polish-policy]", LogCategory.ThaiPolish),
        new(MatchKind.StartsWith, "[translation-memory]", LogCategory.Memory),

        new(MatchKind.StartsWith, "AIProviderAvailability:", LogCategory.ProviderRouter),
        new(MatchKind.StartsWith, "[provider-router]", LogCategory.ProviderRouter),
        new(MatchKind.StartsWith, "[preview-router]", LogCategory.ProviderRouter),
        new(MatchKind.StartsWith, "[preview-race]", LogCategory.ProviderRouter),

        new(MatchKind.StartsWith, "[credits]", LogCategory.Credits),
        new(MatchKind.StartsWith, "[credit-", LogCategory.Credits),

        new(MatchKind.StartsWith, "[overlay]", LogCategory.Overlay),
        new(MatchKind.StartsWith, "OverlayPatch", LogCategory.Overlay),
        new(MatchKind.StartsWith, "[game-overlay]", LogCategory.Overlay),
        new(MatchKind.StartsWith, "OverlayPipeline:", LogCategory.Overlay),
        new(MatchKind.StartsWith, "OverlayVisibility:", LogCategory.Overlay),
        new(MatchKind.StartsWith, "OverlayForeground:", LogCategory.Overlay),
        new(MatchKind.StartsWith, "OverlayPending", LogCategory.Overlay),
        new(MatchKind.StartsWith, "OverlayPreserve:", LogCategory.Overlay),
        new(MatchKind.StartsWith, "OverlayClear:", LogCategory.Overlay),
        new(MatchKind.StartsWith, "OverlayDrop:", LogCategory.Overlay),
        new(MatchKind.StartsWith, "OverlayScope:", LogCategory.Overlay),
        new(MatchKind.StartsWith, "Overlay diagnostics", LogCategory.Overlay),
        new(MatchKind.StartsWith, "DesktopOverlay:", LogCategory.Overlay),
        new(MatchKind.StartsWith, "RenderTarget:", LogCategory.Overlay),
        new(MatchKind.StartsWith, "HistoryAppend:", LogCategory.Overlay),

        new(MatchKind.StartsWith, "ProcessingMascot:", LogCategory.Mascot),
        new(MatchKind.StartsWith, "ProcessingMascotOverlay:", LogCategory.Mascot),
        new(MatchKind.StartsWith, "[mascot-policy]", LogCategory.Mascot),
        new(MatchKind.StartsWith, "[mascot-overlay]", LogCategory.Mascot),

        new(MatchKind.StartsWith, "PerfLogs:", LogCategory.Perf),
        new(MatchKind.StartsWith, "[TGT API PERF]", LogCategory.Perf),

        new(MatchKind.StartsWith, "=== AppHost init ===", LogCategory.AppStart),
        new(MatchKind.StartsWith, "=== App start ===", LogCategory.AppStart),
        new(MatchKind.StartsWith, "[desktop-runtime]", LogCategory.AppStart),
        new(MatchKind.StartsWith, "Device id", LogCategory.AppStart),
        new(MatchKind.StartsWith, "API base_url", LogCategory.AppStart),
        new(MatchKind.StartsWith, "[startup-summary]", LogCategory.AppStart),

        new(MatchKind.StartsWith, "[preview-input]", LogCategory.Translate),
        new(MatchKind.StartsWith, "[preview-translate]", LogCategory.Translate)
    ];

    /// <summary>
    /// Returns true when the message starts with any prefix in a fixed list, and false otherwise.
    /// It is independent of Classify, so a message can pass both: "[voice-summary] done" returns
    /// true here and Speech from Classify. Each check returns as soon as it succeeds, so the order
    /// of the checks does not change the result.
    /// </summary>
    public static bool IsAlwaysAllowed(string message)
    {
        // Guards the StartsWith calls below, which would throw on a null receiver; empty text is
        // treated the same as no match.
        if (string.IsNullOrEmpty(message)) return false;

        // Ordinal comparison is case-sensitive and culture-independent, so "[DOTENV]" or
        // "[Dotenv]" would not pass this check.
        if (message.StartsWith("[dotenv]", StringComparison.Ordinal)) return true;
        if (message.StartsWith("[debug-log-config]", StringComparison.Ordinal)) return true;
        if (message.StartsWith("[permissions]", StringComparison.Ordinal)) return true;
        if (message.StartsWith("[capability]", StringComparison.Ordinal)) return true;
        if (message.StartsWith("[hotkey]", StringComparison.Ordinal)) return true;
        if (message.StartsWith("[mac-host]", StringComparison.Ordinal)) return true;
        // This open prefix accepts any bracketed tag beginning "[mac-", which includes
        // "[mac-host]" as well as tags not listed here.
        if (message.StartsWith("[mac-", StringComparison.Ordinal)) return true;
        if (message.StartsWith("[video]", StringComparison.Ordinal)) return true;
        if (message.StartsWith("[document]", StringComparison.Ordinal)) return true;
        if (message.StartsWith("[mascot]", StringComparison.Ordinal)) return true;
        // "[hook-runtime]" does not match "[hook-runtime-ui]" or "[hook-runtime-route]", because
        // the closing bracket differs from the hyphen at that position; those tags therefore need
        // the separate checks below.
        if (message.StartsWith("[hook-runtime]", StringComparison.Ordinal)) return true;
        // Has no colon, so it accepts "GlobalHotkey:" lines, which Classify files under Hotkeys,
        // and any other text that starts with this word.
        if (message.StartsWith("GlobalHotkey", StringComparison.Ordinal)) return true;
        if (message.StartsWith("[hook-runtime-ui]", StringComparison.Ordinal)) return true;
        if (message.StartsWith("[hook-runtime-route]", StringComparison.Ordinal)) return true;
        // As with the hook-runtime tags, each kirikiri-hook variant needs its own entry, because
        // "[kirikiri-hook]" ends in a bracket and does not prefix the hyphenated tags.
        if (message.StartsWith("[kirikiri-hook]", StringComparison.Ordinal)) return true;
        if (message.StartsWith("[kirikiri-hook-start]", StringComparison.Ordinal)) return true;
        if (message.StartsWith("[kirikiri-hook-ui]", StringComparison.Ordinal)) return true;
        if (message.StartsWith("[kirikiri-hook-capability]", StringComparison.Ordinal)) return true;
        if (message.StartsWith("[voice-summary]", StringComparison.Ordinal)) return true;
        if (message.StartsWith("[screen-reader]", StringComparison.Ordinal)) return true;
        // Reached only when every prefix above has failed, for example "[speech] ready", which
        // Classify still files under Speech.
        return false;
    }

    /// <summary>
    /// Returns the category of the first matching rule in Rules, or null. A null result covers both
    /// empty input and unrecognised text, so callers cannot tell these two cases apart.
    /// </summary>
    public static LogCategory? Classify(string message)
    {
        // Null or empty text short-circuits before the loop, which also keeps StartsWith and
        // IndexOf from running on a null string.
        if (string.IsNullOrEmpty(message)) return null;

        // A linear scan in table order. The cost grows with the number of rules for every
        // unmatched message, and the first hit ends the search.
        foreach (var rule in Rules)
        {
            // Each rule is tested only by its own MatchKind, so a StartsWith token that appears
            // later in the message is ignored. For example, "x [credits]" does not match
            // "[credits]".
            if (rule.Match == MatchKind.StartsWith && message.StartsWith(rule.Token, StringComparison.Ordinal))
                return rule.Category;
            // IndexOf with ordinal comparison returns -1 when the token is absent, so any index of
            // zero or more counts as a hit, including a token found at the very start of the
            // message.
            if (rule.Match == MatchKind.Contains && message.IndexOf(rule.Token, StringComparison.Ordinal) >= 0)
                return rule.Category;
        }

        // Text that no rule matches, such as "hello world", ends up here with no category.
        return null;
    }
}
