using System;
using System.Threading;
using System.Threading.Tasks;
using ThaiGameTranslator.Mac.Services.Native;

namespace ThaiGameTranslator.Mac.Shell;

/// The capture window needs to know whether a browser window can be handed to the companion
/// extension before it falls back to OCR (Windows: MainWindow.Start → TryStartExtensionBrowserTabAsync).
///
/// Implemented by <see cref="Services.Integrations.MacBrowserBridge"/>; the host registers it as an
/// instance **and** as <see cref="IIntegration"/> so the initialize loop runs it later (init must
/// never block startup).
public interface IBrowserBridge : IIntegration
{
    /// Raised when the bridge's connection or page-translation state changes.
    event Action? StateChanged;

    /// Window is a supported browser. Pure catalogue lookup, no IO.
    bool IsBrowser(NativeWindow window);

    /// Route a start on a browser window: companion connected → overlay setup rides on the
    /// extension hello → active_tab DOM capture. Returns false when the window isn't a browser or
    /// the extension can't take it, so callers fall back to OCR cleanly (Windows: true=handled,
    /// false=fallback). <paramref name="cancel"/> is the watch's own token — cancelling it aborts
    /// the route + extension setup so a superseding router run / Stop / timeout halts instantly.
    Task<bool> TryTranslateTabAsync(NativeWindow window, CancellationToken cancel);

    /// Stop an in-flight browser start that the caller may have abandoned: cancel the pending
    /// <see cref="TryTranslateTabAsync"/> run and close the in-flight overlay/permission setup, so
    /// nothing unparented (translator bar / consent window) is left behind. A no-op when nothing is
    /// in flight. Called before every new directTab call per process; the global oneMenu restart
    /// includes the current pid so a browser can idempotently replace itself after recapture.
    void CancelPendingBrowserStart();

    /// True while an overlay (`overlay.create`) or screen-capture permission prompt is in flight —
    /// the watch defers until setups finish, like `_extensionOverlaySetupCompletion`.
    bool HasPendingOverlaySetup { get; }

    /// True while an extension-owned DOM page translation is active. The native capture window must not
    /// be rebuilt or resized over this route because it will clear the translated overlay.
    bool HasActivePageTranslation { get; }

    /// Stop the active extension-owned DOM page translation. Returns true when a translation was stopped.
    Task<bool> StopPageTranslationAsync(string reason);

    /// True when the last TryTranslateTabAsync bailed because the user dismissed the extension's
    /// permission prompt or chose "ใช้ OCR แทน" (see
    /// <see cref="Services.Integrations.MacBrowserBridge.ConsumeLastStartCancelled"/>). The watch
    /// launcher must NOT then start the OCR overlay — that used to smuggle the choice away.
    bool LastStartCancelled { get; }

    /// Register a session's main window so pid-routed actions (start page, etc.) can resolve it
    /// off the UI thread instead of via the static context. <see cref="MacAppHost.CreateSecondaryMainWindow"/>
    /// registers sessions 2..5; whichever window is active becomes the global prompt owner.
    void RegisterSessionMainWindow(int mainWindowPid, Avalonia.Controls.Window? window);

    /// Ask the extension for the selected tab's DOM title only. Used by Voice to notice when the
    /// tab under the mouse changed while the extension's active TTS gate is running.
    Task<string?> ProbeActiveTabTitleAsync(CancellationToken cancel, TimeSpan timeout);

    /// OCR overlay-frame capture beat: call RIGHT before the capture, with the native overlay rect
    /// in AppKit screen points. If the extension is rendering translations in that area, it
    /// suppresses them for ~280ms so OCR reads the region BEHIND the overlay (Windows:
    /// ExtensionBrowserOverlayBridge.CaptureBeatAsync). No-op when not connected — the 150ms
    /// debounce still applies.
    Task BeginCaptureBeatAsync(Avalonia.Rect nativeRect, CancellationToken cancel);

    /// Switch the active page to another available language. Windows calls
    /// `stop_translation {restoreOriginal:true}` first, waits for `original_restored`, then starts a
    /// fresh tab translation. Missing Windows stop/restore leaves Chrome's DOM stuck in the old lang.
    Task<bool> SwitchLanguageAsync(string targetLanguage, CancellationToken cancel, Avalonia.Rect? overlayRect = null);

    /// Text currently selected inside the extension-owned browser page (Windows:
    /// ExtensionBrowserOverlayBridge.GetBrowserSelectionAsync). Used by the Select Text to Speak
    /// pass so selection-reader Voice works in Chrome/Edge without OCR.
    Task<string?> GetBrowserSelectionAsync(CancellationToken cancel);
}
