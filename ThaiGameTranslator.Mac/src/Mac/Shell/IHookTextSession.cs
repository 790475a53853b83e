namespace ThaiGameTranslator.Mac.Shell;

// Shell-side seam over the hook-backed edit/capture session, so the shell
// builds and tests without it.
public interface IHookTextSession
{
    bool IsRunning { get; }
    event Action? Changed;
    /// <summary>
    /// The reason is passed through from the caller; the interface places no constraint on it.
    /// </summary>
    void End(string reason);

    // Display target for the embedded chip. Null when unknown / game not running yet.
    string? HookedGamePath => null;

    // True if at least one open caption overlay window was hidden.
    bool HideSubtitleForUser() => false;
}
