using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services
{
    /// <summary>
    /// Decides whether to show the first-launch extension prompt (Ukrainian text
    /// nudging the user to install the Web Page Bridge extension) for a given
    /// (browserKind, mode, persisted preference, current connection state) tuple.
    /// Pure logic — no UI, no IO. The actual dialog is created by the frontend.
    /// </summary>
    public static class BrowserExtensionPromptDecision
    {
        public enum Action
        {
            ShowExtensionPrompt,
            UseExtensionDirectly,
            UseOcrFallback
        }

        public sealed record Decision(Action Action, string Reason);

        public static Decision Decide(
            BrowserKind kind,
            BrowserTextMode mode,
            bool extensionConnected,
            BrowserExtensionPromptPreference preference)
        {
            // These checks run in order and the first match wins: browser kind, then mode, then
            // connection, then the stored preference.
            if (!BrowserTargetDetector.IsSupportedForExtension(kind))
            {
                return new Decision(Action.UseOcrFallback, "unsupported_browser_kind");
            }
            if (mode == BrowserTextMode.OcrOnly)
            {
                return new Decision(Action.UseOcrFallback, "ocr_only_mode");
            }
            // A live connection wins over any saved preference, so users who pinned OCR still get
            // the extension once it connects.
            if (extensionConnected)
            {
                return new Decision(Action.UseExtensionDirectly, "already_connected");
            }
            if (preference == BrowserExtensionPromptPreference.DontAskUseOcr)
            {
                return new Decision(Action.UseOcrFallback, "user_pinned_ocr");
            }
            // While disconnected, this preference is treated the same as pinned OCR; only the
            // reason string differs.
            if (preference == BrowserExtensionPromptPreference.DontAskUseDomWhenConnected)
            {
                return new Decision(Action.UseOcrFallback, "user_pinned_dom_only_when_connected");
            }
            return new Decision(Action.ShowExtensionPrompt, "ask");
        }
    }
}
