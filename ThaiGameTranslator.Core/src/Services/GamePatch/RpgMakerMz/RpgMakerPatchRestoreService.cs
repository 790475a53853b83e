/*
 * Undoes an RPG Maker MZ patch install by reading the JSON install manifest and reversing its
 * effects in order. Data files are copied back from per-file backups, plugins.js is either copied
 * back from its backup or edited to drop only the patch entry, and the staged plugin file is
 * deleted. Only then is the manifest removed. RestoreFromGameRoot only locates the manifest under
 * the game root's .thaigamepatch folder and hands off to RestoreFromManifest. Most failures come
 * back through RestoreResult instead of being thrown, and a failed backup copy leaves the manifest
 * in place.
 */
using System.Text;
using System.Text.Json;

namespace ThaiGameTranslator.Core.Services.GamePatch.RpgMakerMz;

/// <summary>
/// Restores data files + plugins.js from a Thai Game Translator
/// install manifest.
/// </summary>
public sealed class RpgMakerPatchRestoreService
{
    /// <summary>
    /// Every use goes through ?.Invoke, so passing no logger silences all step logging.
    /// </summary>
    private readonly Action<string>? _logger;

    public RpgMakerPatchRestoreService(Action<string>? logger = null)
    {
        _logger = logger;
    }

    public RestoreResult RestoreFromGameRoot(string gameRoot)
    {
        // A blank or nonexistent root fails early with zero files restored, before any manifest
        // lookup.
        if (string.IsNullOrWhiteSpace(gameRoot) || !Directory.Exists(gameRoot))
        {
            return new RestoreResult(false, "gameRoot missing", 0);
        }

        string manifestPath = Path.Combine(gameRoot, ".thaigamepatch", "install.json");
        if (!File.Exists(manifestPath))
        {
            return new RestoreResult(false, "install manifest not found", 0);
        }
        return RestoreFromManifest(manifestPath);
    }

    public RestoreResult RestoreFromManifest(string manifestPath)
    {
        if (!File.Exists(manifestPath))
        {
            return new RestoreResult(false, "manifest not found: " + manifestPath, 0);
        }

        RpgMakerInstallManifest? manifest;
        try
        {
            using var fs = File.OpenRead(manifestPath);
            // Deserialize returns null for a JSON null literal, handled below; I/O errors and
            // malformed JSON land in the catch instead.
            manifest = JsonSerializer.Deserialize<RpgMakerInstallManifest>(fs);
        }
        catch (Exception ex)
        {
            return new RestoreResult(false, "manifest read failed: " + ex.Message, 0);
        }
        if (manifest is null)
        {
            return new RestoreResult(false, "manifest deserialised to null", 0);
        }

        _logger?.Invoke("[rpgmaker-patch-uninstall] restore_start backup=" + manifest.BackupDir);
        int count = 0;
        bool copyFailed = false;

        // 1. Restore data files from per-file backups.
        foreach (RpgMakerInstallManifest.DataFileBackup backup in manifest.DataFileBackups)
        {
            // Paths resolve against the manifest's recorded GameRoot, not the caller's argument.
            // Stored forward slashes become native separators, e.g. "data/Map001.json" becomes
            // data\Map001.json on Windows.
            string gameFile = Path.Combine(
                manifest.GameRoot,
                backup.RelativePath.Replace('/', Path.DirectorySeparatorChar));

            // A missing backup is skipped without setting copyFailed, so the restore can still
            // report success.
            if (!File.Exists(backup.BackupPath))
            {
                _logger?.Invoke(
                    "[rpgmaker-patch-uninstall] backup_missing file=" + backup.RelativePath);
                continue;
            }
            try
            {
                File.Copy(backup.BackupPath, gameFile, overwrite: true);
                count++;
                _logger?.Invoke(
                    "[rpgmaker-patch-uninstall] restore_file file=" + backup.RelativePath);
            }
            catch (Exception ex)
            {
                _logger?.Invoke(
                    $"[rpgmaker-patch-uninstall] restore_failed file={backup.RelativePath} " +
                    $"err={ex.GetType().Name}: {ex.Message}");
                // The loop keeps going after a failure so the remaining files are still restored.
                copyFailed = true;
            }
        }

        // 2. Restore plugins.js to its backup state.
        if (!string.IsNullOrEmpty(manifest.PluginsJsBackup)
            && File.Exists(manifest.PluginsJsBackup))
        {
            string? livePluginsJs = ResolveLivePluginsJs(manifest);
            if (livePluginsJs is not null)
            {
                try
                {
                    File.Copy(manifest.PluginsJsBackup, livePluginsJs, overwrite: true);
                    count++;
                    _logger?.Invoke(
                        "[rpgmaker-patch-uninstall] restore_plugins_js path=" + livePluginsJs);
                }
                catch (Exception ex)
                {
                    _logger?.Invoke(
                        $"[rpgmaker-patch-uninstall] restore_plugins_js_failed " +
                        $"err={ex.GetType().Name}: {ex.Message}");
                    copyFailed = true;
                }
            }
        }
        else
        {
            // No usable backup. Use the textual editor to remove just
            // our entry, leaving the rest of the file in place.
            string? livePluginsJs = ResolveLivePluginsJs(manifest);
            if (livePluginsJs is not null && File.Exists(livePluginsJs))
            {
                try
                {
                    string original = File.ReadAllText(livePluginsJs);
                    var edit = PluginsJsEditor.RemovePluginEntry(original);
                    // The file is rewritten only when the editor reports it removed an entry; any
                    // other reason leaves plugins.js untouched.
                    if (edit.Reason == "removed_existing")
                    {
                        // UTF8Encoding(false) writes the text without a byte-order mark.
                        File.WriteAllText(livePluginsJs, edit.PatchedText, new UTF8Encoding(false));
                        _logger?.Invoke(
                            "[rpgmaker-patch-uninstall] plugins_js_entry_removed path=" + livePluginsJs);
                    }
                }
                catch (Exception ex)
                {
                    // A failed textual edit is only logged; it does not set copyFailed, so it
                    // cannot block success or manifest deletion.
                    _logger?.Invoke(
                        $"[rpgmaker-patch-uninstall] plugins_js_edit_failed " +
                        $"err={ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        // 3. Remove the staged plugin copy.
        if (!string.IsNullOrEmpty(manifest.PluginFile) && File.Exists(manifest.PluginFile))
        {
            try
            {
                // Like the edit step, a failed delete is logged but does not mark the restore
                // incomplete.
                File.Delete(manifest.PluginFile);
                _logger?.Invoke("[rpgmaker-font-patch] removed_plugin path=" + manifest.PluginFile);
            }
            catch (Exception ex)
            {
                _logger?.Invoke(
                    $"[rpgmaker-font-patch] remove_plugin_failed " +
                    $"err={ex.GetType().Name}: {ex.Message}");
            }
        }

        if (copyFailed)
        {
            _logger?.Invoke($"[rpgmaker-patch-uninstall] restore_incomplete files={count}");
            // FilesRestored is reported as 0 here even when some files were copied; the actual
            // count appears only in the log line.
            return new RestoreResult(false, "restore incomplete; manifest kept", 0);
        }

        // 4. Delete the install manifest itself — it should reflect the
        //    absence of an installed patch.
        try { File.Delete(manifestPath); } catch { /* best effort */ }

        _logger?.Invoke($"[rpgmaker-patch-uninstall] restore_ok files={count}");
        // Success is reported once the manifest was read and no backup copy failed;
        // FilesRestored counts data files plus plugins.js when it was copied back, and the textual
        // entry removal is not counted.
        return new RestoreResult(true, "restored", count);
    }

    /// <summary>
    /// Resolve the live <c>plugins.js</c> path from the manifest's
    /// recorded game root + the backup file's path relative to the
    /// backup directory; without a backup path, from the plugin file,
    /// whose plugins folder sits next to plugins.js.
    /// </summary>
    private static string? ResolveLivePluginsJs(RpgMakerInstallManifest manifest)
    {
        if (string.IsNullOrEmpty(manifest.PluginsJsBackup))
        {
            // Two parent hops from the plugin file reach the folder holding plugins.js, e.g.
            // game/js/plugins/X.js gives game/js and then game/js/plugins.js. A null or rootless
            // plugin path yields null.
            string? jsDir = Path.GetDirectoryName(Path.GetDirectoryName(manifest.PluginFile));
            return string.IsNullOrEmpty(jsDir) ? null : Path.Combine(jsDir, "plugins.js");
        }
        try
        {
            // For example, BackupDir "bk" and backup "bk/js/plugins.js" give "js/plugins.js",
            // which maps to GameRoot/js/plugins.js. A result starting with ".." means the backup
            // lies outside the backup folder, so no live path is derived.
            string relPath = Path.GetRelativePath(manifest.BackupDir, manifest.PluginsJsBackup);
            if (string.IsNullOrEmpty(relPath) || relPath.StartsWith("..", StringComparison.Ordinal))
            {
                return null;
            }
            return Path.Combine(manifest.GameRoot, relPath);
        }
        catch
        {
            // Any path error, such as a null BackupDir or GameRoot, yields null so the caller
            // skips the plugins.js copy.
            return null;
        }
    }

    /// <summary>
    /// Success, a short reason text, and the number of files copied back.
    /// </summary>
    public sealed record RestoreResult(bool Success, string Message, int FilesRestored);
}
