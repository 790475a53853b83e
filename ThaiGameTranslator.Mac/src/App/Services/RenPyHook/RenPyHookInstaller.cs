using System.Text;

namespace ThaiGameTranslator.App.Services.RenPyHook;

/// <summary>
/// Install / Uninstall the Ren'Py hook file into a selected
/// game folder. The hook is built by interpolating the loopback port and
/// session token into `tgt_text_hook.rpy`. After substitution the hook
/// script body is identical across sessions; only the two literals
/// change.
///
/// Idempotency rule: calling Install twice with the same port+token is a
/// no-op at the FS level — the second call returns true with
/// Reason="install_skip already_current_version_same_session". Calling
/// Install with a stale token (e.g. the user restarted the app between
/// sessions) rewrites the file via a same-name temp file + move.
/// </summary>
public static class RenPyHookInstaller
{
    public sealed record InstallResult(
        bool Ok,
        string HookPath,
        string Reason);

    /// <summary>File name of the hook script written into the game folder.</summary>
    public const string HookFileName = "tgt_text_hook.rpy";

    /// <summary>
    /// Append-only diagnostics written by the installed hook template.
    /// File name is fixed so Settings → Game Text can tail it for support.
    /// </summary>
    public const string RuntimeLogFileName = "tgt_text_hook_runtime.log";

    /// <summary>
    /// Embedded hook template — assembly logical name. The embedded
    /// template is the single source of truth.
    /// </summary>
    public const string EmbeddedResourceName = "tgt.renpy.tgt_text_hook.rpy";

    /// <summary>Hook script version recorded in the session store.</summary>
    public const string ScriptVersion = "5";

    /// <summary>
    /// Write the hook into <paramref name="gameFolder"/> with the port and
    /// token substituted. Skips the write when the file already holds the
    /// same content; otherwise purges compiled leftovers
    /// (<c>.rpyc</c>/<c>.rpyb</c>) and replaces the file via a
    /// <c>.partial</c> temp file + <c>File.Move</c>.
    /// </summary>
    public static InstallResult Install(string gameFolder, int port, string token)
    {
        try
        {
            if (string.IsNullOrEmpty(gameFolder))
            {
                return new InstallResult(false, string.Empty, "game_folder_empty");
            }
            if (!Directory.Exists(gameFolder))
            {
                return new InstallResult(false, gameFolder, "game_folder_missing");
            }
            // 0 is rejected, so an unstarted listener port cannot be baked into the script.
            if (port <= 0 || port > 65535)
            {
                return new InstallResult(false, gameFolder, "port_out_of_range");
            }
            if (string.IsNullOrWhiteSpace(token))
            {
                return new InstallResult(false, gameFolder, "token_empty");
            }

            var template = LoadTemplate();
            if (template is null)
            {
                return new InstallResult(false, gameFolder, "embedded_resource_missing");
            }

            // Backslashes, quotes and line breaks are removed before the token is substituted into
            // the template. If the token contains any of them, the value written differs from the
            // listener's token.
            var safeToken = token
                .Replace("\\", string.Empty)
                .Replace("\"", string.Empty)
                .Replace("\r", string.Empty)
                .Replace("\n", string.Empty);
            var content = template
                .Replace("TGT_PORT_PLACEHOLDER", port.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Replace("TGT_TOKEN_PLACEHOLDER", safeToken);

            var hookPath = Path.Combine(gameFolder, HookFileName);
            var tmpPath = hookPath + ".partial";

            if (File.Exists(hookPath))
            {
                try
                {
                    var existing = File.ReadAllText(hookPath, Encoding.UTF8);
                    // The comparison is against the fully substituted text. A different port,
                    // token or template body forces a rewrite, and an identical one leaves the
                    // file and its compiled output untouched.
                    if (string.Equals(existing, content, StringComparison.Ordinal))
                    {
                        return new InstallResult(true, hookPath, "install_skip already_current_version_same_session");
                    }
                }
                catch { /* fall through to rewrite */ }
            }

            // Purge compiled leftovers so Ren'Py recompiles the fresh script.
            var purged = 0;
            // Compiled copies are only purged when the source actually changes. A failed delete is
            // skipped and leaves purged unchanged.
            foreach (var name in new[] { "tgt_text_hook.rpyc", "tgt_text_hook.rpyb" })
            {
                var path = Path.Combine(gameFolder, name);
                if (File.Exists(path))
                {
                    try
                    {
                        File.Delete(path);
                        purged++;
                    }
                    catch { /* ignore individual delete failures */ }
                }
            }

            File.WriteAllText(
                tmpPath,
                content,
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            if (File.Exists(hookPath))
            {
                // The old file is deleted first because File.Move without overwrite throws when
                // the target exists. If this delete fails, the Move throws and the catch reports
                // an exception, leaving the .partial file behind.
                try { File.Delete(hookPath); } catch { /* ignore */ }
            }
            File.Move(tmpPath, hookPath);

            return new InstallResult(
                true,
                hookPath,
                purged > 0 ? $"ok purged_compiled={purged}" : "ok");
        }
        catch (Exception ex)
        {
            return new InstallResult(false, gameFolder ?? string.Empty, "exception:" + ex.GetType().Name + ":" + ex.Message);
        }
    }

    /// <summary>
    /// Remove the hook file from a game folder. No-op when the file is
    /// missing. Cleans up compiled leftovers, the append-only diagnostic log
    /// and the hook config file too; no other state.
    /// </summary>
    public static InstallResult Uninstall(string gameFolder)
    {
        try
        {
            if (string.IsNullOrEmpty(gameFolder))
            {
                return new InstallResult(false, string.Empty, "game_folder_empty");
            }
            var hookPath = Path.Combine(gameFolder, HookFileName);
            var removedFiles = 0;
            // Every name is attempted independently, so one locked file does not stop the rest. Ok
            // is true even when none existed.
            foreach (var name in new[] { HookFileName, "tgt_text_hook.rpyc", "tgt_text_hook.rpyb", RuntimeLogFileName, "tgt_text_hook.config.json" })
            {
                var path = Path.Combine(gameFolder, name);
                if (File.Exists(path))
                {
                    try
                    {
                        File.Delete(path);
                        removedFiles++;
                    }
                    catch { /* ignore individual delete failures */ }
                }
            }
            // The result carries hookPath even when that file was absent, so callers always see
            // where the hook would live.
            return new InstallResult(true, hookPath, $"removed_files={removedFiles}");
        }
        catch (Exception ex)
        {
            return new InstallResult(false, gameFolder ?? string.Empty, "exception:" + ex.GetType().Name + ":" + ex.Message);
        }
    }

    /// <summary>
    /// Returns true when the hook file is present in <paramref name="gameFolder"/>.
    /// The Settings UI maps this to its "Installed (port {N})" status text.
    /// </summary>
    public static bool IsInstalled(string gameFolder)
    {
        try
        {
            if (string.IsNullOrEmpty(gameFolder)) return false;
            return File.Exists(Path.Combine(gameFolder, HookFileName));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the version marker from the first line of the installed hook
    /// file. Null when the file is missing, unreadable or carries no marker.
    /// </summary>
    public static string? GetInstalledScriptVersion(string gameFolder)
    {
        const string marker = "# TGT_RENPY_HOOK_VERSION=";
        try
        {
            if (string.IsNullOrEmpty(gameFolder)) return null;
            var hookPath = Path.Combine(gameFolder, HookFileName);
            if (!File.Exists(hookPath)) return null;
            using var reader = new StreamReader(hookPath, Encoding.UTF8);
            var firstLine = reader.ReadLine() ?? string.Empty;
            // The marker may appear anywhere on the first line. Everything after it is returned,
            // trimmed.
            var idx = firstLine.IndexOf(marker, StringComparison.Ordinal);
            if (idx < 0) return null;
            return firstLine.Substring(idx + marker.Length).Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 2.6.7 Ren'Py pipeline integrity — read the runtime log the embedded
    /// hook template appends to. Returns at most <paramref name="lastN"/>
    /// lines, oldest first, so the user-facing status surface can show
    /// what the hook reported about itself. Empty list when the log doesn't
    /// exist or can't be read.
    ///
    /// Pure read; never throws. The whole file is read rather than seeking,
    /// since the runtime log stays small per session.
    /// </summary>
    public static IReadOnlyList<string> TailRuntimeLog(string gameFolder, int lastN = 20)
    {
        try
        {
            if (string.IsNullOrEmpty(gameFolder)) return Array.Empty<string>();
            var logPath = Path.Combine(gameFolder, RuntimeLogFileName);
            if (!File.Exists(logPath)) return Array.Empty<string>();
            var lines = File.ReadAllLines(logPath, Encoding.UTF8);
            // A lastN of zero or less still returns the whole file when it is empty. Otherwise
            // Array.Copy with a non-positive length throws and yields an empty list.
            if (lines.Length <= lastN) return lines;
            var tail = new string[lastN];
            Array.Copy(lines, lines.Length - lastN, tail, 0, lastN);
            return tail;
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static string? LoadTemplate()
    {
        // Embedded template only.
        try
        {
            using var stream = typeof(RenPyHookInstaller).Assembly.GetManifestResourceStream(EmbeddedResourceName);
            // Null here becomes "embedded_resource_missing" in Install instead of an exception.
            if (stream is null) return null;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch
        {
            return null;
        }
    }
}
