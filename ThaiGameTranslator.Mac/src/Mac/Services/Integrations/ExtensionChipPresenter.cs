/*
 * Turns browser-extension connection status into what a status chip shows. Resolve maps a
 * connection snapshot to a UI state. For snapshot states it does not recognize, it asks the
 * caller's evidence function instead. It also softens NotInstalled: to Disconnected once a
 * connection has been seen, or to Checking during the cold-start window. Map then turns that state
 * into a title, detail text, dot color, optional action label and action, while ChipMessage gives
 * a one-line label. No state is kept between calls: elapsed time, attempt count and the
 * ever-connected flag all come from the caller.
 */
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// Pure presentation mapper for the browser-extension operational chip. No Avalonia types.
/// Chip colors: green (Connected) / yellow (waiting + recovery) / red (not installed, error).
/// </summary>
public sealed record ExtensionChipCopy(
    ExtensionUiState State,
    string Title,
    string Detail,
    string DotHex,
    string? ActionLabel,
    ExtensionChipAction Action,
    bool ShowInstallButton);

public static class ExtensionChipPresenter
{
    /// <summary>
    /// Minimum cold-start window before a not-installed state is allowed to escalate to red.
    /// </summary>
    public static readonly TimeSpan CheckingGracePeriod = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Number of consecutive failed reconnect attempts required to leave the silent
    /// <see cref="ExtensionUiState.Checking"/> state.
    /// </summary>
    public const int CheckingFailedAttemptThreshold = 5;

    /// <summary>
    /// Colors are plain hex strings so the mapper needs no UI color types; Map uses GreenHex only
    /// for Connected, RedHex for NotInstalled and Error, and YellowHex for every other state.
    /// </summary>
    public const string GreenHex = "#22C55E";
    public const string YellowHex = "#FACC15";
    public const string RedHex = "#FB7185";

    /// <summary>
    /// These texts are exposed for callers; nothing in this class reads them.
    /// </summary>
    public const string UnsupportedBrowserTitle = "Extension ไม่รองรับเบราว์เซอร์นี้";
    public const string UnsupportedBrowserStatus =
        "Extension ไม่รองรับเบราว์เซอร์เริ่มต้นของเครื่อง — กรุณาใช้ Chrome, Brave หรือ Edge";

    public const string ReconnectTitle = "เชื่อมต่อ Extension ใหม่";

    /// <summary>
    /// Evidence-based fallback mapper (used when no live snapshot exists yet).
    /// </summary>
    public static ExtensionUiState ResolveFromEvidence(bool live, int pairedExtensions, bool foundOnDisk)
    {
        // Order matters: a live connection wins even with no install evidence, and either a paired
        // extension or an on-disk find counts as installed.
        if (live) return ExtensionUiState.Connected;
        if (pairedExtensions > 0 || foundOnDisk) return ExtensionUiState.InstalledNotConnected;
        return ExtensionUiState.NotInstalled;
    }

    /// <summary>
    /// Maps the connection snapshot to a UI state with cold-start grace (so a clean
    /// install does NOT flash red on launch) limited by the failed-attempt threshold.
    /// </summary>
    public static ExtensionUiState Resolve(
        BrowserExtensionConnectionSnapshot snap,
        Func<ExtensionUiState> evidenceFallback,
        bool everConnected,
        long graceElapsedMs,
        int failedAttempts)
    {
        // evidenceFallback is invoked only for snapshot states outside the listed five, so the
        // caller can defer that work until it is needed.
        var ui = snap.State switch
        {
            BrowserExtensionState.Connected => ExtensionUiState.Connected,
            BrowserExtensionState.InstalledNotConnected => ExtensionUiState.InstalledNotConnected,
            BrowserExtensionState.Disconnected => ExtensionUiState.Disconnected,
            BrowserExtensionState.Error => ExtensionUiState.Error,
            BrowserExtensionState.NotInstalled => ExtensionUiState.NotInstalled,
            _ => evidenceFallback(),
        };

        // Both limits must hold: 4000 ms with 2 failures is in grace, but 4000 ms with 5 failures,
        // or 10000 ms with 0 failures, is not, since 10000 is not below 10000.
        var inGrace = graceElapsedMs < (long)CheckingGracePeriod.TotalMilliseconds
                      && failedAttempts < CheckingFailedAttemptThreshold;

        // The everConnected check runs first, so an extension seen earlier reports Disconnected
        // even inside the grace window; only NotInstalled is rewritten, and Error and the other
        // states pass through unchanged.
        if (ui == ExtensionUiState.NotInstalled && everConnected)
        {
            ui = ExtensionUiState.Disconnected;
        }
        else if (ui == ExtensionUiState.NotInstalled && inGrace)
        {
            ui = ExtensionUiState.Checking;
        }
        return ui;
    }

    /// <summary>
    /// The default arm covers NotInstalled and any value not listed above.
    /// </summary>
    public static string ChipMessage(ExtensionUiState ui) => ui switch
    {
        ExtensionUiState.Connected => "Extension เชื่อมต่อแล้ว",
        ExtensionUiState.InstalledNotConnected => "Extension ยังไม่เชื่อมต่อ",
        ExtensionUiState.Disconnected => "Extension ไม่ตอบสนอง",
        ExtensionUiState.Checking => "กำลังตรวจสอบ Extension",
        ExtensionUiState.Error => "Extension มีปัญหา",
        _ => "ยังไม่ได้ติดตั้ง Extension",
    };

    /// <summary>Maps a UI state to chip + optional reconnect action.</summary>
    public static ExtensionChipCopy Map(ExtensionUiState ui, string? errorReason = null)
    {
        // The default arm serves Checking and any unlisted value, with no action label; for Error,
        // a null, empty or whitespace-only errorReason falls back to the generic detail text.
        var (title, detail, dot, actionText, action) = ui switch
        {
            ExtensionUiState.NotInstalled => (
                "ยังไม่ได้ติดตั้ง Extension",
                "ติดตั้งผ่าน Browser เพื่อความเร็วในการใช้งาน",
                RedHex,
                "ติดตั้ง Extension",
                ExtensionChipAction.Install),
            ExtensionUiState.InstalledNotConnected => (
                "Extension ยังไม่เชื่อมต่อ",
                "ติดตั้งแล้ว กำลังลองเชื่อมต่อใหม่ทุก 2 วินาที",
                YellowHex,
                "เชื่อมต่อใหม่",
                ExtensionChipAction.Reconnect),
            ExtensionUiState.Connected => (
                "Extension เชื่อมต่อแล้ว",
                "พร้อมแปลข้อความจากหน้าเว็บ",
                GreenHex,
                null,
                ExtensionChipAction.None),
            ExtensionUiState.Disconnected => (
                "Extension ไม่ตอบสนอง",
                "เปิดเบราว์เซอร์หรือกดเชื่อมต่อใหม่อีกครั้ง",
                YellowHex,
                "เชื่อมต่อใหม่",
                ExtensionChipAction.Reconnect),
            ExtensionUiState.Error => (
                "Extension มีปัญหา",
                string.IsNullOrWhiteSpace(errorReason)
                    ? "เกิดข้อผิดพลาดในการเชื่อมต่อ Extension"
                    : errorReason!,
                RedHex,
                "ลองอีกครั้ง",
                ExtensionChipAction.Reconnect),
            _ => (
                "กำลังตรวจสอบ Extension",
                "ระบบกำลังเชื่อมต่อกับ Extension กรุณารอสักครู่",
                YellowHex,
                (string?)null,
                ExtensionChipAction.None),
        };

        // ShowInstallButton is derived from ui alone, not from the action chosen above: it is true
        // for every state except NotInstalled and Connected.
        return new ExtensionChipCopy(
            State: ui,
            Title: title,
            Detail: detail,
            DotHex: dot,
            ActionLabel: actionText,
            Action: action,
            ShowInstallButton: ui != ExtensionUiState.NotInstalled && ui != ExtensionUiState.Connected);
    }

    /// <summary>
    /// The browser name is appended in parentheses only when it is non-blank, so null or "  "
    /// yields the sentence with no parenthetical.
    /// </summary>
    public static string UnsupportedBrowserBody(string? name) =>
        "Extension ไม่รองรับการทำงานบนเบราว์เซอร์นี้" +
        (string.IsNullOrWhiteSpace(name) ? string.Empty : $" ({name})") +
        "\nกรุณาใช้ Chrome, Brave หรือ Edge\n" +
        "• ติดตั้ง Extension จาก Chrome Web Store (ฟรี)\n" +
        "• เปิดหน้าเว็บที่จะแปลในเบราว์เซอร์นั้น แล้วกด Refresh เลือกหน้าต่างใหม่";

    public static string ReconnectBody(bool connectedNow)
    {
        // When not connected, the reply is a two-line retry notice; when already connected, it is
        // a short confirmation.
        if (!connectedNow)
        {
            return "กำลังลองเชื่อมต่อ Extension ใหม่...\nหากยังไม่เชื่อมต่อ กรุณาเปิด popup ของ Extension เพื่อสั่ง pair อีกครั้ง";
        }
        return "Browser Extension เชื่อมต่ออยู่แล้ว";
    }
}
