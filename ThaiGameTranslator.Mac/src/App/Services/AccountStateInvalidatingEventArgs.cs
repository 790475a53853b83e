namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Broadcast payload fired BEFORE an account-state transition network call (login, register,
/// verify-email, logout). Subscribers — notably the global-API suggestion telemetry client —
/// must treat the reference API's current identity as CHANGING: drop queued suggestions that
/// were uploaded under the old account, stop starting new work, and discard/recreate any
/// token-bound HTTP/socket objects as soon as the in-flight request settles. The event itself
/// only marks the window; it is deliberately NOT a post-request handshake.
/// </summary>
public sealed class AccountStateInvalidatingEventArgs : EventArgs
{
    public string Reason { get; }
    public AccountStateInvalidatingEventArgs(string reason)
        => Reason = string.IsNullOrWhiteSpace(reason) ? "unknown" : reason;
}
