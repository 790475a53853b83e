namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// The Obvirix Browser Bridge extension's well-known identifiers, shared by the detection service
/// and the settings UI.
/// </summary>
public static class ObvirixBridgeExtensionInfo
{
    /// <summary>The extension id, stable across reinstalls/machines.</summary>
    public const string ExtensionId = "EXTENSION_ID_PLACEHOLDER";

    /// <summary>
    /// The display name, kept here next to ExtensionId so the detection service and settings UI use
    /// the same text.
    /// </summary>
    public const string ExtensionName = "ObvirixThai Browser Bridge";

    /// <summary>Chrome Web Store listing URL.</summary>
    public const string InstallUrl = "https://chromewebstore.google.com/detail/obvirixthai-browser-bridg/EXTENSION_ID_PLACEHOLDER";
}
