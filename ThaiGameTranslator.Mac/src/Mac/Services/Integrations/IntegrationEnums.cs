/*
 * Status enums for integrations: reasons an asar write can fail, the action an extension chip
 * offers, the UI state of the browser extension, and the run state of a hook.
 */
namespace ThaiGameTranslator.Mac.Services.Integrations;

public enum AsarWriteProblem
{
    None,
    NotFound,
    ReadOnlyVolume,
    AppManagement,
    NoPermission,
    InUse,
    Other
}

public enum ExtensionChipAction
{
    None,
    Install,
    Reconnect
}

public enum ExtensionUiState
{
    NotInstalled,
    InstalledNotConnected,
    Connected,
    Disconnected,
    Error,
    Checking
}

public enum HookRunState
{
    Idle,
    WaitingForGame,
    RestartRequired,
    Connected,
    Failed
}
