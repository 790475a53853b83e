/*
 * Vocabulary for the startup checklist: a string id for each startup step, and the states a step
 * moves through, from pending and running to success, warning or error.
 */
namespace ThaiGameTranslator.Mac.Services.Account;

public static class StartupStepIds
{
    /// <summary>
    /// These ids are compared as plain strings, so any code that looks a step up by id must match
    /// the lowercase, underscored text exactly.
    /// </summary>
    public const string AppInit = "app_init";
    public const string ApiConnect = "api_connect";
    public const string Account = "account";
    public const string License = "license";
    public const string Credits = "credits";
    public const string OcrEngine = "ocr_engine";
    public const string BrowserBridge = "browser_bridge";
    public const string HookCapture = "hook_capture";
    public const string WindowScan = "window_scan";
    public const string OpenApp = "open_app";
}

public enum StartupStepState
{
    Pending,
    Running,
    Success,
    Warning,
    Error
}
