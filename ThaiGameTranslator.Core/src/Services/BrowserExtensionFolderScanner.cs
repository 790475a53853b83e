using System;
using System.Collections.Generic;
using System.IO;

namespace ThaiGameTranslator.Core.Services
{
    /// <summary>
    /// Scans the user's browser profile folders for an unpacked "Browser
    /// Bridge" copy on disk. Used as a fallback when no pairing.txt has
    /// yet been written — pairing only fires after the extension has
    /// actually connected to the bridge, so on a fresh install the
    /// settings page would otherwise display "Не встановлено" even for a
    /// user who has the extension unpacked in chrome://extensions but is
    /// waiting for their browser session to connect. With this scanner
    /// that state can be promoted to InstalledNotConnected (still waiting
    /// for a poll, but the user knows the install step already happened).
    ///
    /// <para>The scanner is best-effort: IO/permissions exceptions while
    /// listing folders are swallowed and that folder is skipped. We never
    /// want it to fail a settings render.</para>
    /// </summary>
    public sealed class BrowserExtensionFolderScanner
    {
        /// <summary>
        /// Hard-coded extension ID for our Browser Bridge unpacked build.
        /// Stable since the manifest's `key` field is fixed. Override via
        /// constructor only for tests.
        /// </summary>
        public string ExtensionId { get; }

        private readonly Func<string, bool> _directoryExists;
        private readonly Func<string, IEnumerable<string>> _enumerateDirectories;
        private readonly Func<string, bool> _fileExists;
        private readonly Action<string>? _logger;

        /// <summary>
        /// All file-system access goes through these delegates, which lets callers substitute their
        /// own lookups. Null arguments fall back to System.IO.
        /// </summary>
        public BrowserExtensionFolderScanner(
            string? extensionId = null,
            Func<string, bool>? directoryExists = null,
            Func<string, IEnumerable<string>>? enumerateDirectories = null,
            Func<string, bool>? fileExists = null,
            Action<string>? logger = null)
        {
            // A null, empty or whitespace id falls back to the built-in id.
            ExtensionId = string.IsNullOrWhiteSpace(extensionId)
                ? "njddbljpbfhacgajdpefjkcknnapeaca"
                : extensionId!;
            _directoryExists = directoryExists ?? Directory.Exists;
            _enumerateDirectories = enumerateDirectories ?? Directory.EnumerateDirectories;
            _fileExists = fileExists ?? File.Exists;
            _logger = logger;
        }

        /// <summary>
        /// Walks %LOCALAPPDATA%\Google\Chrome\User Data\*\Extensions\&lt;id&gt;\*
        /// (and the Brave / Edge equivalents) and returns true if a
        /// folder containing manifest.json exists for our extension ID.
        /// </summary>
        public bool IsInstalledLocally()
        {
            foreach (var userDataRoot in EnumerateUserDataRoots())
            {
                if (!_directoryExists(userDataRoot)) continue;

                IEnumerable<string> profiles;
                try
                {
                    profiles = _enumerateDirectories(userDataRoot);
                }
                catch
                {
                    // If a root cannot be listed, only that browser is skipped; the scan carries
                    // on with the next root.
                    continue;
                }

                // The profiles sequence is enumerated lazily outside the try, so an exception
                // thrown during iteration is not caught here.
                foreach (var profile in profiles)
                {
                    // Every child of User Data is treated as a possible profile, including folders
                    // that are not profiles; they simply fail the directory check.
                    var extensionRoot = Path.Combine(profile, "Extensions", ExtensionId);
                    if (!_directoryExists(extensionRoot)) continue;

                    IEnumerable<string> versions;
                    try
                    {
                        versions = _enumerateDirectories(extensionRoot);
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (var version in versions)
                    {
                        var manifestPath = Path.Combine(version, "manifest.json");
                        // The first manifest.json found under any version folder ends the whole
                        // scan. Chrome is checked before Brave and Edge.
                        if (_fileExists(manifestPath))
                        {
                            _logger?.Invoke(
                                $"[extension-state] folder-scan match browser-root={userDataRoot} " +
                                $"profile={Path.GetFileName(profile)} version={Path.GetFileName(version)} " +
                                $"extensionId={ExtensionId}");
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Standard Chromium user-data roots on Windows. Exposed as a
        /// static helper so other diagnostics paths can reuse the same
        /// list — never inline the LOCALAPPDATA paths.
        /// </summary>
        public static IEnumerable<string> EnumerateUserDataRoots()
        {
            var local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            // If LOCALAPPDATA is unset the sequence is empty, so IsInstalledLocally returns false.
            if (string.IsNullOrEmpty(local)) yield break;

            yield return Path.Combine(local, "Google", "Chrome", "User Data");
            yield return Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data");
            yield return Path.Combine(local, "Microsoft", "Edge", "User Data");
        }
    }
}
