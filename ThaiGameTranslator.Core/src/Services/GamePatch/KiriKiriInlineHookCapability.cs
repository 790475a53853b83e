/*
 * Decides whether the inline render hook is available for a game folder. A truthy environment
 * variable enables it for every folder; otherwise a marker file under the folder's plugin
 * subfolder must exist. Blank folders, and any exception during the check, give false.
 */
using System;
using System.IO;

namespace ThaiGameTranslator.Core.Services.GamePatch
{
    public static class KiriKiriInlineHookCapability
    {
        public const string MarkerRelativePath = "plugin\\.tgt_inline_renderhook";
        public const string EnvVarName = "TGT_KIRIKIRI_INLINE_HOOK";

        public static bool IsAvailableFor(string gameFolder)
        {
            try
            {
                if (IsEnabledByEnv()) return true;
                if (string.IsNullOrWhiteSpace(gameFolder)) return false;
                string candidate = Path.Combine(gameFolder, MarkerRelativePath);
                return File.Exists(candidate);
            }
            catch
            {
                return false;
            }
        }

        public static bool IsEnabledByEnv()
        {
            string? v = Environment.GetEnvironmentVariable(EnvVarName);
            if (string.IsNullOrEmpty(v)) return false;
            // Matching ignores case, so "TRUE" or "Yes" enable the hook, while "0", "on" or any
            // other value does not.
            return v.Equals("1", StringComparison.OrdinalIgnoreCase)
                || v.Equals("true", StringComparison.OrdinalIgnoreCase)
                || v.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }
    }
}
