using System.Text.Json;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

/// <summary>Connection state of the browser extension as seen by this app.</summary>
public enum BrowserExtensionState
{
    /// <summary>Nothing resolved yet.</summary>
    Unknown = 0,

    /// <summary>A status probe is in flight.</summary>
    Checking,

    /// <summary>Confirmed not installed.</summary>
    NotInstalled,

    /// <summary>Installed, but no paired ping has succeeded.</summary>
    InstalledNotConnected,

    /// <summary>A paired ping succeeded recently.</summary>
    Connected,

    /// <summary>Was connected, but the last confirmation is stale.</summary>
    Disconnected,

    /// <summary>A status probe returned something unexpected.</summary>
    Error,
}

/// <summary>Reasons for a <see cref="BrowserExtensionState"/> transition.</summary>
public static class BrowserExtensionStateReason
{
    /// <summary>
    /// Each constant is a snake_case label for what caused a state change; ErrorPath's value is
    /// "error", not "error_path".
    /// </summary>
    public const string Initial = "initial";
    public const string PollHit = "poll_hit";
    public const string StatusHit = "status_hit";
    public const string AutoPaired = "auto_paired";
    public const string HealthPing = "health_ping";
    public const string Stale = "stale";
    public const string BridgeStopped = "bridge_stopped";
    public const string NoPairingNoHit = "no_pairing_no_hit";
    public const string CheckRequested = "check_requested";
    public const string InstallTriggered = "install_triggered";
    public const string ErrorPath = "error";
}

/// <summary>
/// Abstraction over user-profile-bound encrypt/decrypt of the locally persisted pairing token.
/// </summary>
public interface IPairingTokenProtector
{
    /// <summary>Encrypt plaintext token bytes.</summary>
    byte[] Protect(byte[] plain);

    /// <summary>Decrypt previously protected token bytes.</summary>
    byte[] Unprotect(byte[] ciphertext);
}
