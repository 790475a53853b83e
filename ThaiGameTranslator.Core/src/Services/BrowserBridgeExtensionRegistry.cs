namespace ThaiGameTranslator.Core.Services;

/// <summary>Identity of the published browser extension.</summary>
public static class BrowserBridgeExtensionRegistry
{
    /// <summary>The store-signed extension's id; the folder scanner looks for the same id.</summary>
    public const string ProductionExtensionId = "njddbljpbfhacgajdpefjkcknnapeaca";
}
