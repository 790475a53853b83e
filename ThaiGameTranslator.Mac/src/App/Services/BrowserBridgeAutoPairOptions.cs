using System;
using System.Collections.Generic;

namespace ThaiGameTranslator.App.Services
{
    /// <summary>
    /// Decides which Chrome extension ids may auto-pair with the browser bridge.
    /// </summary>
    public sealed class BrowserBridgeAutoPairOptions
    {
        /// <summary>When set, only this extension id is accepted.</summary>
        public string? ProductionExtensionId { get; init; }

        /// <summary>When true and no production id is set, any extension id is accepted.</summary>
        public bool AllowAnyChromeExtensionInDev { get; init; }

        /// <summary>Known development extension ids.</summary>
        public IReadOnlyList<string> DevExtensionIds { get; init; } = Array.Empty<string>();

        public static BrowserBridgeAutoPairOptions PermissiveDev()
            => new BrowserBridgeAutoPairOptions { AllowAnyChromeExtensionInDev = true };

        public static BrowserBridgeAutoPairOptions Strict(string productionExtensionId)
            => new BrowserBridgeAutoPairOptions { ProductionExtensionId = productionExtensionId };

        /// <summary>
        /// The placeholder entry never equals a real id, so this preset behaves like PermissiveDev:
        /// any non-blank id is accepted.
        /// </summary>
        public static BrowserBridgeAutoPairOptions ProductionWithDevFallback()
            => new BrowserBridgeAutoPairOptions
            {
                DevExtensionIds = new[] { "DEV_EXTENSION_ID_PLACEHOLDER" },
                AllowAnyChromeExtensionInDev = true,
            };

        /// <summary>
        /// Order matters: a production id overrides everything, then the dev list, then the dev
        /// flag. Comparisons ignore case.
        /// </summary>
        public bool IsExtensionAllowed(string extensionId)
        {
            if (string.IsNullOrWhiteSpace(extensionId)) { return false; }

            // A production id rejects every other id even when AllowAnyChromeExtensionInDev is
            // true.
            if (!string.IsNullOrEmpty(ProductionExtensionId))
            {
                return string.Equals(ProductionExtensionId, extensionId, StringComparison.OrdinalIgnoreCase);
            }

            if (DevExtensionIds.Count > 0)
            {
                foreach (var id in DevExtensionIds)
                {
                    if (string.Equals(id, extensionId, StringComparison.OrdinalIgnoreCase)) { return true; }
                }
                // A dev id that is not listed still passes when AllowAnyChromeExtensionInDev is
                // true, so the list only narrows access when that flag is false.
                return AllowAnyChromeExtensionInDev;
            }

            return AllowAnyChromeExtensionInDev;
        }
    }
}
