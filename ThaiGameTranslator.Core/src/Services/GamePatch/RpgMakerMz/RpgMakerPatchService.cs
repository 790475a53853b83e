/*
 * Installs a translation patch into an RPG Maker game folder and backs it out when checks fail.
 * Apply first copies each targeted data JSON file into a backup folder under
 * .thaigamepatch/backups. It then rewrites the translated values through ApplyToFile and the JSON
 * path helpers, restoring a file from its backup if its own rewrite fails. Next it backs up and
 * edits plugins.js, writes the font plugin beside it, writes install.json, and runs
 * ValidatePostInstall over all of these outputs. If the plugins.js edit is refused or validation
 * fails, RollbackAndFailDuringApply restores the backups and deletes the new plugin and manifest,
 * keeping the backup folder itself.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ThaiGameTranslator.Core.Services.GamePatch.RpgMakerMz;

/// <summary>
/// RPG Maker MZ patch installer.
///
///   1. Data files (data/*.json, www/data/*.json): translated values are
///      written in place via JsonNode.ToJsonString() and written back.
///   2. Font swap: a plugin .js file is written into js/plugins and
///      registered in js/plugins.js.
///
///   js/main.js is never opened on apply.
/// </summary>
public sealed class RpgMakerPatchService
{
    /// <summary>
    /// Optional sink for one-line key=value diagnostics; every call goes through ?. so a null
    /// logger just means nothing is emitted.
    /// </summary>
    private readonly Action<string>? _logger;

    public RpgMakerPatchService(Action<string>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// GameRoot must be an existing directory. Only patch-map entries whose SegmentId appears in
    /// TranslatedById are used. PluginJsContent is written verbatim. FontFamily and FontSize are
    /// only checked against that content during validation, never inserted by this class, and
    /// FontSize 0 skips the size check.
    /// </summary>
    public sealed record ApplyOptions(
        string GameRoot,
        RpgMakerPayloadWriter.PatchMapDocument PatchMap,
        IReadOnlyDictionary<string, string> TranslatedById,
        string PluginJsContent,
        string FontFamily,
        int FontSize = 0);

    /// <summary>
    /// One outcome per data file that had at least one translated entry. Success can be true with
    /// Reason "no_replacements_applied" when no path resolved. Failure reasons look like
    /// "file_not_found", "read_failed:IOException" or "json_parse_failed".
    /// </summary>
    public sealed record ApplyFileOutcome(
        string RelativePath,
        bool Success,
        int ReplacementsApplied,
        string? Reason);

    /// <summary>
    /// The Failed* fields and RollbackOk are filled only by the rollback path, which also leaves
    /// ManifestPath empty.
    /// </summary>
    public sealed record ApplyResult(
        bool Success,
        string BackupDir,
        string ManifestPath,
        IReadOnlyList<ApplyFileOutcome> FileOutcomes,
        int TotalReplacements,
        string? FailedStage = null,
        string? FailedFile = null,
        string? FailedMessage = null,
        bool RollbackOk = false);

    /// <summary>
    /// Throws only for null options or a missing root. Other problems are reported in the result,
    /// except IO errors from the backup copies, the plugins.js read and write, the plugin write and
    /// the manifest write, which are not caught here and reach the caller.
    /// </summary>
    public ApplyResult Apply(ApplyOptions opts)
    {
        if (opts == null) throw new ArgumentNullException(nameof(opts));
        if (string.IsNullOrWhiteSpace(opts.GameRoot) || !Directory.Exists(opts.GameRoot))
            throw new ArgumentException("GameRoot must be an existing directory", nameof(opts));

        // The stamp has one-second resolution. A later apply in the same second gets a numbered
        // backup folder of its own.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        var backupDir = Path.Combine(opts.GameRoot, ".thaigamepatch", "backups", stamp);
        // Suffixes start at _1 and increase until a folder name is free, so earlier backups are
        // never overwritten.
        for (var n = 1; Directory.Exists(backupDir); n++)
            backupDir = Path.Combine(opts.GameRoot, ".thaigamepatch", "backups", stamp + "_" + n);
        Directory.CreateDirectory(backupDir);
        _logger?.Invoke($"[rpgmaker-patch] apply_start root={opts.GameRoot}");

        // Group patch entries by relative file path ("data/Actors.json").
        var byFile = opts.PatchMap.Entries
            .Where(e => opts.TranslatedById.ContainsKey(e.SegmentId))
            .GroupBy(e => e.File, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        // byFile holds only translated entries, so a file whose segments are all untranslated gets
        // no outcome at all. Keys compare case-insensitively, so paths differing only in case
        // share one group and one backup.
        var outcomes = new List<ApplyFileOutcome>(byFile.Count);
        // Lists only files whose ApplyToFile succeeded. It feeds the manifest, the JSON re-parse
        // during validation and the rollback.
        var dataBackups = new List<RpgMakerInstallManifest.DataFileBackup>();
        // Sums replacements from successful files only; this is also what the manifest stores as
        // SegmentCount.
        var totalRepls = 0;

        foreach (var kvp in byFile)
        {
            var relPath = kvp.Key;
            var entriesForFile = kvp.Value;
            // Patch-map paths use forward slashes and are converted to the platform separator
            // before joining with the game root.
            var absPath = Path.Combine(opts.GameRoot, relPath.Replace('/', Path.DirectorySeparatorChar));

            // A missing file counts as a failure, which makes the overall Success false. Nothing
            // was backed up or changed, so there is nothing to restore.
            if (!File.Exists(absPath))
            {
                outcomes.Add(new ApplyFileOutcome(relPath, false, 0, "file_not_found"));
                _logger?.Invoke($"[rpgmaker-patch] skip file={relPath} reason=file_not_found");
                continue;
            }

            // The backup mirrors the relative layout, e.g. data/Map001.json goes to
            // <backupDir>/data/Map001.json, so rollback can copy it straight back.
            var backupPath = Path.Combine(backupDir, relPath.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
            File.Copy(absPath, backupPath, overwrite: true);
            _logger?.Invoke($"[rpgmaker-patch] backup file={relPath}");

            // ApplyToFile can fail after a partial write, which is why the backup must already
            // exist before this call.
            var outcome = ApplyToFile(absPath, relPath, entriesForFile, opts.TranslatedById);
            outcomes.Add(outcome);
            // Only successful files enter dataBackups, so later validation and rollback skip files
            // that were restored here.
            if (outcome.Success)
            {
                totalRepls += outcome.ReplacementsApplied;
                dataBackups.Add(new RpgMakerInstallManifest.DataFileBackup
                {
                    RelativePath = relPath,
                    BackupPath = backupPath
                });
            }
            else
            {
                // Best-effort individual file rollback: copy from backup back to source.
                try { File.Copy(backupPath, absPath, overwrite: true); _logger?.Invoke($"[rpgmaker-patch] rollback_ok file={relPath}"); }
                catch (Exception rbEx) { _logger?.Invoke($"[rpgmaker-patch] rollback_failed file={relPath} err={rbEx.GetType().Name}: {rbEx.Message}"); }
            }
        }

        // ---- Font swap (plugins.js + plugin .js + manifest) -----------------
        // Resolve plugins.js path: prefer js/plugins.js (RPG Maker MZ
        // standard layout); fall back to www/js/plugins.js (MV-style /
        // older builds inside MZ).
        var pluginsFile = Path.Combine(opts.GameRoot, "js", "plugins.js");
        // If neither location exists, pluginsFile keeps the www path and the existence check below
        // routes to the not-found branch.
        if (!File.Exists(pluginsFile))
            pluginsFile = Path.Combine(opts.GameRoot, "www", "js", "plugins.js");

        // Both stay empty when no plugins.js exists. Empty values make validation and rollback
        // skip plugins.js and the plugin file, and they are stored as-is in the manifest.
        var pluginsBackup = string.Empty;
        var pluginFile = string.Empty;
        if (File.Exists(pluginsFile))
        {
            // Preserve plugins.js BEFORE mutation.
            pluginsBackup = Path.Combine(backupDir,
                Path.GetRelativePath(opts.GameRoot, pluginsFile)
                    .Replace('/', Path.DirectorySeparatorChar));
            // The backup keeps the path relative to the game root, e.g. www/js/plugins.js goes to
            // <backupDir>/www/js/plugins.js.
            Directory.CreateDirectory(Path.GetDirectoryName(pluginsBackup)!);
            File.Copy(pluginsFile, pluginsBackup, overwrite: true);
            _logger?.Invoke($"[rpgmaker-font-patch] plugins_js_backup path={pluginsBackup}");

            // Edit via PluginsJsEditor (idempotent).
            var pluginsOriginal = File.ReadAllText(pluginsFile,
                new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            // The editor returns Added, Reason and PatchedText. Added means the text must be
            // written back; "already_present" means the file is left alone; any other reason
            // aborts the whole apply.
            var result = PluginsJsEditor.InsertPluginEntry(pluginsOriginal);
            if (result.Added)
            {
                // Written as UTF-8 without a byte-order mark, matching how it was read.
                File.WriteAllText(pluginsFile, result.PatchedText,
                    new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                _logger?.Invoke(
                    $"[rpgmaker-font-patch] plugins_js_updated added=" +
                    $"TGTThaiFontPatch " +
                    $"insideArray=True reason={result.Reason}");
            }
            else if (result.Reason == "already_present")
            {
                // An entry already in the array is left as is, but the plugin file below is still
                // rewritten, so reapplying refreshes its content.
                _logger?.Invoke($"[rpgmaker-font-patch] plugins_js_unchanged " +
                                $"reason={result.Reason}");
            }
            else
            {
                _logger?.Invoke(
                    $"[rpgmaker-patch] validation_failed " +
                    $"file=js/plugins.js " +
                    $"error=plugins_js_edit_refused " +
                    $"reason={result.Reason}");
                // No plugin file or manifest exists yet, so empty strings make the rollback skip
                // those deletions. Data files already patched are restored from dataBackups.
                return RollbackAndFailDuringApply(
                    opts, backupDir, dataBackups, pluginsFile, pluginsBackup,
                    pluginFile: "", manifestPath: "",
                    outcomes, totalRepls,
                    "plugins_js_edit", "js/plugins.js",
                    "PluginsJsEditor refused: " + result.Reason);
            }

            // Write the plugin .js file.
            var pluginDir = Path.Combine(
                Path.GetDirectoryName(pluginsFile)!, "plugins");
            // The plugin goes into a plugins folder beside whichever plugins.js was found, e.g.
            // www/js/plugins/TGTThaiFontPatch.js for the fallback layout.
            Directory.CreateDirectory(pluginDir);
            pluginFile = Path.Combine(pluginDir,
                "TGTThaiFontPatch.js");
            // Overwrites any earlier copy. The content is not inspected until ValidatePostInstall.
            File.WriteAllText(pluginFile, opts.PluginJsContent,
                new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            _logger?.Invoke($"[rpgmaker-font-patch] plugin_write path={pluginFile}");
            _logger?.Invoke(
                $"[rpgmaker-font-patch] selectedFont=\"{opts.FontFamily}\"");
        }
        else
        {
            // Without plugins.js there is no font swap. The data patches stay in place and
            // validation skips both plugin checks.
            _logger?.Invoke(
                $"[rpgmaker-font-patch] plugins_js_not_found " +
                $"reason=path_missing");
        }

        // Manifest write — include font swap info.
        var manifestPath = Path.Combine(opts.GameRoot, ".thaigamepatch", "install.json");
        // The .thaigamepatch folder already exists because creating the backup folder created it.
        // The manifest is written before validation so that a failed validation can delete it.
        var manifest = new RpgMakerInstallManifest
        {
            InstalledAtUtc = DateTime.UtcNow.ToString("o"),
            GameRoot = opts.GameRoot,
            BackupDir = backupDir,
            PluginFile = pluginFile,
            PluginsJsBackup = pluginsBackup,
            FontFamily = opts.FontFamily,
            SegmentCount = totalRepls,
            DataFileBackups = dataBackups
        };
        var manifestJson = JsonSerializer.Serialize(manifest,
            new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
        File.WriteAllText(manifestPath, manifestJson,
            new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        // ---- Post-install validation ----------------------------------------
        var validationError = ValidatePostInstall(opts.GameRoot, pluginsFile, pluginFile, dataBackups,
            opts.FontFamily, opts.FontSize);
        // A non-null failure means at least one check failed. Only the first failing check is
        // reported.
        if (validationError != null)
        {
            _logger?.Invoke(
                $"[rpgmaker-patch] validation_failed file={validationError.FailedFile} " +
                $"stage={validationError.FailedStage} error={validationError.FailedMessage}");
            // Here the real plugin file and manifest paths are passed, so the rollback deletes
            // both as well as restoring the data files and plugins.js.
            return RollbackAndFailDuringApply(
                opts, backupDir, dataBackups, pluginsFile, pluginsBackup,
                pluginFile, manifestPath, outcomes, totalRepls,
                validationError.FailedStage,
                validationError.FailedFile,
                validationError.FailedMessage);
        }

        // A missing or failed data file makes Success false even though validation passed. Nothing
        // else is rolled back for that case, and the other patches stay installed.
        var allOk = outcomes.All(o => o.Success);
        _logger?.Invoke(
            $"[rpgmaker-patch] success={allOk} files={outcomes.Count} " +
            $"replacements={totalRepls}");

        return new ApplyResult(
            Success: allOk,
            BackupDir: backupDir,
            ManifestPath: manifestPath,
            FileOutcomes: outcomes,
            TotalReplacements: totalRepls);
    }

    // ------------------------------------------------------------------
    // Post-install validation
    // ------------------------------------------------------------------

    private ValidationFailure? ValidatePostInstall(
        string gameRoot,
        string pluginsFile,
        string pluginFilePath,
        IReadOnlyList<RpgMakerInstallManifest.DataFileBackup> dataBackups,
        string? expectedFontFamily = null,
        int expectedFontSize = 0)
    {
        // 1) plugins.js: must parse as JS and contain the entry inside $plugins array
        if (!string.IsNullOrEmpty(pluginsFile) && File.Exists(pluginsFile))
        {
            // Checks run in a fixed order (plugins.js, then the plugin file, then the data files)
            // and the first failure is returned. A null return means every check passed, and an
            // empty or missing path skips its check rather than failing it.
            var pluginsText = File.ReadAllText(pluginsFile,
                new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            // This is a bracket-balance check that skips strings and comments, not a full
            // JavaScript parse.
            var jsCheck = CheckJsSyntax(pluginsText);
            if (!jsCheck.Ok)
            {
                _logger?.Invoke($"[rpgmaker-validate] js_syntax file=js/plugins.js ok=False " +
                                $"reason={jsCheck.Reason} message=\"{jsCheck.Message}\"");
                return new ValidationFailure(
                    "post_install_validation",
                    "js/plugins.js",
                    jsCheck.Message);
            }
            _logger?.Invoke($"[rpgmaker-validate] js_syntax file=js/plugins.js ok=True");

            // Structural check that the font plugin entry sits inside the $plugins array literal
            // and that nothing stray follows the array.
            var arrayCheck = CheckPluginsArray(pluginsText);
            if (!arrayCheck.Ok)
            {
                _logger?.Invoke($"[rpgmaker-validate] plugins_array ok=False " +
                                $"reason={arrayCheck.Reason} message=\"{arrayCheck.Message}\"");
                return new ValidationFailure(
                    "post_install_validation",
                    "js/plugins.js",
                    arrayCheck.Message);
            }
            _logger?.Invoke($"[rpgmaker-validate] plugins_array ok=True " +
                            $"entries={arrayCheck.EntryCount} insideArray=True");
        }

        // 2) Plugin file: JS parses, and contains the RAW (unescaped) fontFamily literal.
        if (!string.IsNullOrEmpty(pluginFilePath) && File.Exists(pluginFilePath))
        {
            var pluginText = File.ReadAllText(pluginFilePath,
                new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            // The same bracket-balance check, applied to the rendered plugin content.
            var jsCheck = CheckJsSyntax(pluginText);
            if (!jsCheck.Ok)
            {
                _logger?.Invoke($"[rpgmaker-validate] js_syntax file=js/plugins/TGTThaiFontPatch.js ok=False " +
                                $"reason={jsCheck.Reason} message=\"{jsCheck.Message}\"");
                return new ValidationFailure(
                    "post_install_validation",
                    "js/plugins/TGTThaiFontPatch.js",
                    jsCheck.Message);
            }
            _logger?.Invoke($"[rpgmaker-validate] js_syntax file=js/plugins/TGTThaiFontPatch.js ok=True");

            if (!string.IsNullOrEmpty(expectedFontFamily))
            {
                // Builds the font name as a double-quoted JS string literal. Backslashes are
                // doubled first so the backslashes added for quotes are not doubled again. E.g. My
                // "Thai" Font becomes "My \"Thai\" Font" with the quotes included.
                var escaped = expectedFontFamily.Replace("\\", "\\\\").Replace("\"", "\\\"")
                    .Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
                var expectedLiteral = "\"" + escaped + "\"";
                var found = pluginText.Contains(expectedLiteral, StringComparison.Ordinal);
                _logger?.Invoke($"[rpgmaker-font-patch] verify fontFamily=\"{expectedFontFamily}\" " +
                                $"found={found}");
                // Also fails when the {{FONT_FAMILY}} placeholder survives anywhere in the text,
                // even if the literal is present.
                if (!found || pluginText.Contains("{{FONT_FAMILY}}", StringComparison.Ordinal))
                {
                    return new ValidationFailure(
                        "post_install_validation",
                        "js/plugins/TGTThaiFontPatch.js",
                        "rendered plugin missing decoded fontFamily literal: expected " + expectedLiteral);
                }
            }

            // A size of zero or less skips this check.
            if (expectedFontSize > 0)
            {
                // The size must appear as a quoted string, e.g. 28 must match "28" including
                // quotes; a bare numeric 28 in the plugin would not count.
                var expectedSizeLiteral = "\"" + expectedFontSize.ToString() + "\"";
                var sizeFound = pluginText.Contains(expectedSizeLiteral, StringComparison.Ordinal);
                _logger?.Invoke($"[rpgmaker-font-patch] verify fontSize={expectedFontSize} " +
                                $"found={sizeFound}");
                if (!sizeFound || pluginText.Contains("{{FONT_SIZE}}", StringComparison.Ordinal))
                {
                    return new ValidationFailure(
                        "post_install_validation",
                        "js/plugins/TGTThaiFontPatch.js",
                        "rendered plugin missing fontSize literal: expected " + expectedSizeLiteral);
                }
            }
        }

        // 3) Every data file we wrote today must JSON.parse cleanly.
        foreach (var entry in dataBackups)
        {
            // Only files that were patched successfully are re-parsed.
            var absPath = Path.Combine(gameRoot, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            // A file that has vanished is skipped rather than reported.
            if (!File.Exists(absPath)) continue;
            try
            {
                using var fs = File.OpenRead(absPath);
                // Parses the bytes on disk, so this covers the actual write and not just the
                // in-memory string that ApplyToFile already verified.
                using var doc = JsonDocument.Parse(fs);
                _logger?.Invoke($"[rpgmaker-validate] json_parse file={entry.RelativePath} ok=True");
            }
            catch (Exception jex)
            {
                _logger?.Invoke(
                    $"[rpgmaker-validate] json_parse file={entry.RelativePath} ok=False " +
                    $"reason=json_parse_failed message=\"{jex.Message}\"");
                return new ValidationFailure(
                    "post_install_validation",
                    entry.RelativePath,
                    $"JSON parse error: {jex.Message}");
            }
        }

        return null;
    }

    // ------------------------------------------------------------------
    // JS syntax / structure checks (string/comment-aware paren counts)
    // ------------------------------------------------------------------

    private readonly record struct JsCheckResult(bool Ok, string Reason, string Message);

    /// <summary>
    /// Counts {}, [] and () outside string literals and comments. A closer that runs ahead of its
    /// opener fails at once with its index, and leftover openers fail at the end with their
    /// surplus. Each kind is counted on its own.
    /// </summary>
    private static JsCheckResult CheckJsSyntax(string text)
    {
        if (string.IsNullOrEmpty(text))
            return new JsCheckResult(false, "empty_file", "file is empty");

        // depth tracks curly braces, bracket tracks square brackets and paren tracks parentheses.
        int depth = 0, bracket = 0, paren = 0;
        bool inStr = false;
        char strDelim = '"';
        bool inLineComment = false;
        bool inBlockComment = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // The previous character is used to spot the end of a block comment and a backslash
            // before a closing quote.
            char prev = i > 0 ? text[i - 1] : '\0';

            // Comment and string states are checked before anything else, so brackets inside them
            // are never counted.
            if (inLineComment) { if (c == '\n') inLineComment = false; continue; }
            if (inBlockComment) { if (c == '/' && prev == '*') inBlockComment = false; continue; }
            // A delimiter preceded by a backslash does not end the string.
            if (inStr) { if (c == strDelim && prev != '\\') inStr = false; continue; }

            if (c == '/' && i + 1 < text.Length)
            {
                // Both comment starts advance i past the second character so it is not read again
                // as a bracket or quote.
                if (text[i + 1] == '/') { inLineComment = true; i++; continue; }
                if (text[i + 1] == '*') { inBlockComment = true; i++; continue; }
            }
            // Double quotes, single quotes and backticks all open a string that ends only at the
            // same delimiter.
            if (c == '"' || c == '\'' || c == '`') { inStr = true; strDelim = c; continue; }

            // A count going negative fails immediately. E.g. "}{" fails at index 0 even though the
            // totals balance.
            if (c == '{') depth++;
            else if (c == '}') { depth--; if (depth < 0) return new JsCheckResult(false, "syntax_error", $"unmatched '}}' at index {i}"); }
            else if (c == '[') bracket++;
            else if (c == ']') { bracket--; if (bracket < 0) return new JsCheckResult(false, "syntax_error", $"unmatched ']' at index {i}"); }
            else if (c == '(') paren++;
            else if (c == ')') { paren--; if (paren < 0) return new JsCheckResult(false, "syntax_error", $"unmatched ')' at index {i}"); }
        }

        // The delta is the surplus of openers, e.g. "{{}" reports delta=1.
        if (depth != 0) return new JsCheckResult(false, "syntax_error", $"unbalanced curly braces (delta={depth})");
        if (bracket != 0) return new JsCheckResult(false, "syntax_error", $"unbalanced square brackets (delta={bracket})");
        if (paren != 0) return new JsCheckResult(false, "syntax_error", $"unbalanced parentheses (delta={paren})");

        return new JsCheckResult(true, "ok", string.Empty);
    }

    private readonly record struct PluginsArrayCheckResult(
        bool Ok, string Reason, string Message, int EntryCount);

    /// <summary>
    /// Finds `$plugins = [`, locates its matching `]` and requires the font plugin entry inside. It
    /// then rejects a second `]` or an object literal after the close, and otherwise returns the
    /// number of entries found.
    /// </summary>
    private static PluginsArrayCheckResult CheckPluginsArray(string text)
    {
        var arrayMatch = System.Text.RegularExpressions.Regex.Match(text,
            @"\$plugins\s*=\s*\[");
        if (!arrayMatch.Success)
            return new PluginsArrayCheckResult(false, "no_plugins_array",
                "missing `$plugins = [`", 0);

        // Index plus length minus one lands on the `[`. E.g. a match of "$plugins = [" at index 0
        // has length 12, giving 11.
        var innerStart = arrayMatch.Index + arrayMatch.Length - 1; // points at '['
        var innerEnd = FindBracketMatch(text, innerStart);
        if (innerEnd < 0)
            return new PluginsArrayCheckResult(false, "no_array_closer",
                "no `]` closer matching `$plugins = [`", 0);

        // The slice includes the opening `[` but stops before the matching `]`.
        var inner = text.Substring(innerStart, innerEnd - innerStart);

        // The entry must open with "name" as its first key, e.g. `{"name":"TGTThaiFontPatch"`. An
        // object listing another key first does not match.
        var ourEntry = System.Text.RegularExpressions.Regex.Match(inner,
            @"\{\s*""name""\s*:\s*""TGTThaiFontPatch""");
        if (!ourEntry.Success)
            return new PluginsArrayCheckResult(false, "entry_outside_array",
                "TGTThaiFontPatch entry is not inside $plugins array", 0);

        // An optional `;` after the close is dropped before the checks. E.g. `...];\n]` leaves "]"
        // and fails as double_array_closer.
        var afterClose = text.Substring(innerEnd + 1).TrimStart();
        if (afterClose.StartsWith(";")) afterClose = afterClose.Substring(1).TrimStart();
        if (afterClose.StartsWith("]"))
            return new PluginsArrayCheckResult(false, "double_array_closer",
                "found a second `]` after the $plugins array close", 0);

        // IndexOf is only a cheap pre-filter. The walk below decides, so a `{` that appears only
        // inside a comment after the array does not fail the check.
        if (afterClose.IndexOf('{') is var objStart && objStart >= 0)
        {
            // Look for a '{' after the array close, skipping comments.
            int k = 0;
            bool found = false;
            while (k < afterClose.Length)
            {
                if (k + 1 < afterClose.Length && afterClose[k] == '/' && afterClose[k + 1] == '*')
                {
                    int end = afterClose.IndexOf("*/", k + 2);
                    // An unterminated block comment consumes the rest of the text.
                    k = end < 0 ? afterClose.Length : end + 2;
                    continue;
                }
                if (k + 1 < afterClose.Length && afterClose[k] == '/' && afterClose[k + 1] == '/')
                {
                    int end = afterClose.IndexOf('\n', k + 2);
                    k = end < 0 ? afterClose.Length : end + 1;
                    continue;
                }
                if (afterClose[k] == '{') { found = true; break; }
                k++;
            }
            if (found)
            {
                return new PluginsArrayCheckResult(false, "object_after_array",
                    "object literal `{` appears after $plugins array close (legacy bug shape)", 0);
            }
        }

        // Counts every object whose first key is "name", nested ones included. The count is only
        // used for logging.
        var entryCount = System.Text.RegularExpressions.Regex.Matches(inner,
            @"\{\s*""name""\s*:").Count;
        return new PluginsArrayCheckResult(true, "ok", string.Empty, entryCount);
    }

    /// <summary>
    /// Scans from the `[`, skipping comments and single- or double-quoted strings. It returns the
    /// first `]` that brings the depth back to zero, or -1 if none does. E.g. for [1,[2],"]"] it
    /// returns index 10, since the `]` inside quotes is ignored.
    /// </summary>
    private static int FindBracketMatch(string text, int openIdx)
    {
        // Assumes text[openIdx] == '['. Returns the index of the matching ']'.
        if (openIdx < 0 || openIdx >= text.Length || text[openIdx] != '[') return -1;
        int depth = 0;
        bool inStr = false;
        char strDelim = '"';
        bool inLineComment = false;
        bool inBlockComment = false;
        for (int i = openIdx; i < text.Length; i++)
        {
            char c = text[i];
            char prev = i > 0 ? text[i - 1] : '\0';

            if (inLineComment) { if (c == '\n') inLineComment = false; continue; }
            if (inBlockComment) { if (c == '/' && prev == '*') inBlockComment = false; continue; }
            if (inStr) { if (c == strDelim && prev != '\\') inStr = false; continue; }

            if (c == '/' && i + 1 < text.Length)
            {
                if (text[i + 1] == '/') { inLineComment = true; i++; continue; }
                if (text[i + 1] == '*') { inBlockComment = true; i++; continue; }
            }
            if (c == '"' || c == '\'') { inStr = true; strDelim = c; continue; }

            if (c == '[') depth++;
            else if (c == ']') { depth--; if (depth == 0) return i; }
        }
        return -1;
    }

    // ------------------------------------------------------------------
    // Backout on post-install validation failure
    // ------------------------------------------------------------------

    private ApplyResult RollbackAndFailDuringApply(
        ApplyOptions opts,
        string backupDir,
        IReadOnlyList<RpgMakerInstallManifest.DataFileBackup> dataBackups,
        string pluginsFile,
        string pluginsBackup,
        string pluginFile,
        string manifestPath,
        IReadOnlyList<ApplyFileOutcome> outcomes,
        int totalRepls,
        string failedStage,
        string failedFile,
        string failedMsg)
    {
        // Restores the data files and plugins.js from backup, then deletes the new plugin file and
        // the manifest; the backup folder is kept. RollbackOk turns false only if a restore copy
        // throws, while deletion errors are ignored.
        _logger?.Invoke($"[rpgmaker-patch] rollback reason=post_install_validation_failed " +
                        $"stage={failedStage} file={failedFile}");

        // rolled counts restored copies only and is used just for the log line.
        int rolled = 0;
        bool rollbackOk = true;

        // 1) Roll data files back from backup.
        foreach (var b in dataBackups)
        {
            var absPath = Path.Combine(opts.GameRoot, b.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                // A missing backup file is skipped without affecting rollbackOk.
                if (File.Exists(b.BackupPath))
                {
                    File.Copy(b.BackupPath, absPath, overwrite: true);
                    rolled++;
                }
            }
            catch (Exception rbEx)
            {
                rollbackOk = false;
                _logger?.Invoke($"[rpgmaker-patch] rollback_file_failed file={b.RelativePath} " +
                                $"err={rbEx.GetType().Name}: {rbEx.Message}");
            }
        }

        // 2) Roll plugins.js back from backup.
        if (!string.IsNullOrEmpty(pluginsBackup) && File.Exists(pluginsBackup) &&
            !string.IsNullOrEmpty(pluginsFile))
        {
            try
            {
                File.Copy(pluginsBackup, pluginsFile, overwrite: true);
                rolled++;
                _logger?.Invoke($"[rpgmaker-patch] rollback_file_ok file=js/plugins.js");
            }
            catch (Exception rbEx)
            {
                rollbackOk = false;
                _logger?.Invoke($"[rpgmaker-patch] rollback_file_failed file=js/plugins.js " +
                                $"err={rbEx.GetType().Name}: {rbEx.Message}");
            }
        }

        // 3) Delete the plugin file we just wrote (the engine must not load it).
        if (!string.IsNullOrEmpty(pluginFile) && File.Exists(pluginFile))
        {
            // The plugin was newly written and has no backup, so deleting it is the only way back.
            try { File.Delete(pluginFile); }
            catch { /* best effort */ }
        }

        // 4) Delete the manifest so the next attempt starts fresh.
        if (!string.IsNullOrEmpty(manifestPath) && File.Exists(manifestPath))
        {
            try { File.Delete(manifestPath); }
            catch { /* best effort */ }
        }
        _logger?.Invoke($"[rpgmaker-patch] rollback_ok files={rolled}");

        // The result is always a failure, and ManifestPath is empty because the manifest was
        // deleted or its deletion attempted.
        return new ApplyResult(
            Success: false,
            BackupDir: backupDir,
            ManifestPath: string.Empty,
            FileOutcomes: outcomes,
            TotalReplacements: totalRepls,
            FailedStage: failedStage,
            FailedFile: failedFile,
            FailedMessage: failedMsg,
            RollbackOk: rollbackOk);
    }

    /// <summary>
    /// FailedStage is "post_install_validation" from the validator; Apply passes "plugins_js_edit"
    /// directly when the editor refuses.
    /// </summary>
    private sealed record ValidationFailure(
        string FailedStage,
        string FailedFile,
        string FailedMessage);

    // ------------------------------------------------------------------
    // helpers
    // ------------------------------------------------------------------

    private ApplyFileOutcome ApplyToFile(
        string absPath,
        string relPath,
        IReadOnlyList<RpgMakerPayloadWriter.PatchMapEntry> entries,
        IReadOnlyDictionary<string, string> translatedById)
    {
        // Parses the whole file into a mutable tree, sets each translated path, serialises,
        // re-parses the output and only then overwrites the file. Any failure before the write
        // leaves the file untouched.
        JsonNode? root;
        try
        {
            using var fs = File.OpenRead(absPath);
            // Property names match case-sensitively, so a path step "name" will not find a "Name"
            // property.
            root = JsonNode.Parse(fs, new JsonNodeOptions { PropertyNameCaseInsensitive = false });
            // A file whose whole content is the JSON literal null parses to a null root.
            if (root is null)
                return new ApplyFileOutcome(relPath, false, 0, "json_root_null");
        }
        catch (Exception ex)
        {
            return new ApplyFileOutcome(relPath, false, 0, $"read_failed:{ex.GetType().Name}");
        }

        var replacements = 0;
        foreach (var entry in entries)
        {
            // Entries were already filtered in Apply; this lookup mainly fetches the translated
            // text.
            if (!translatedById.TryGetValue(entry.SegmentId, out var translated)) continue;
            try
            {
                // A false result means the path did not resolve. It is neither counted nor logged.
                if (TrySetByPath(root, entry.JsonPath, translated))
                {
                    replacements++;
                    _logger?.Invoke($"[rpgmaker-patch] replace " +
                                    $"file={relPath} jsonPath={entry.JsonPath}");
                }
            }
            catch (Exception ex)
            {
                _logger?.Invoke($"[rpgmaker-patch] replace_failed " +
                                $"file={relPath} jsonPath={entry.JsonPath} " +
                                $"err={ex.GetType().Name}: {ex.Message}");
            }
        }

        // The file is not rewritten here, but Apply still records it in dataBackups because the
        // outcome is a success. It is therefore re-parsed in validation and copied back on
        // rollback.
        if (replacements == 0)
            return new ApplyFileOutcome(relPath, Success: true, replacements, "no_replacements_applied");

        // Serialise + re-validate as JSON. Use relaxed escaping so we don't turn
        // legitimate characters into \uXXXX sequences (the source JSON files use
        // ordinary UTF-8, and we want byte-stable round-trip for unchanged values).
        string json;
        try
        {
            // WriteIndented false emits the whole document compactly, whatever the original layout
            // was.
            json = root.ToJsonString(new JsonSerializerOptions
            {
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                WriteIndented = false
            });
        }
        catch (Exception ex)
        {
            return new ApplyFileOutcome(relPath, false, replacements, $"serialise_failed:{ex.GetType().Name}");
        }

        // Re-validate: parse our own output back. If this fails we MUST NOT write
        // the file.
        try
        {
            using var verify = JsonDocument.Parse(json);
            _logger?.Invoke($"[rpgmaker-patch] validate_json ok=True file={relPath}");
        }
        catch (Exception ex)
        {
            _logger?.Invoke($"[rpgmaker-patch] rollback reason=json_parse_failed " +
                            $"file={relPath} err={ex.GetType().Name}: {ex.Message}");
            return new ApplyFileOutcome(relPath, false, replacements, "json_parse_failed");
        }

        try
        {
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(absPath, json, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            _logger?.Invoke($"[rpgmaker-patch] write_ok file={relPath}");
        }
        catch (Exception ex)
        {
            return new ApplyFileOutcome(relPath, false, replacements, $"write_failed:{ex.GetType().Name}");
        }

        return new ApplyFileOutcome(relPath, true, replacements, "ok");
    }

    /// <summary>
    /// When IsIndex is true only Index is meaningful; otherwise only Name is.
    /// </summary>
    private readonly record struct PathStep(bool IsIndex, int Index, string? Name)
    {
        public static PathStep ForIndex(int i) => new(true, i, null);
        public static PathStep ForProp(string n) => new(false, 0, n);
    }

    // Path tokenizer regex. Each step is either .name or [n].
    private static readonly System.Text.RegularExpressions.Regex PathToken =
        new(@"(?<dot>\.)|(?<idx>\[\s*(?<n>\d+)\s*\])|(?<prop>[A-Za-z_][A-Za-z0-9_]*)",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Walks every step but the last with NavigateOne, then hands the last step to ApplyLeaf. It
    /// returns false for an empty path, a path with no usable tokens, or any intermediate step that
    /// does not resolve. A single step such as "name" skips the loop and sets the value on the
    /// root.
    /// </summary>
    private static bool TrySetByPath(JsonNode root, string path, string newValue)
    {
        if (string.IsNullOrEmpty(path)) return false;

        var steps = TokenizePath(path);
        if (steps.Count == 0) return false;

        JsonNode? cursor = root;
        for (int i = 0; i < steps.Count - 1; i++)
        {
            cursor = NavigateOne(cursor, steps[i]);
            if (cursor is null) return false;
        }

        return ApplyLeaf(cursor, steps[^1], newValue);
    }

    /// <summary>
    /// Dot matches are dropped, and characters matching no alternative are skipped without error.
    /// E.g. "[12].pages[0].list[5].parameters[0]" yields index 12, pages, index 0, list, index 5,
    /// parameters, index 0. Spaces inside brackets such as "[ 3 ]" are allowed.
    /// </summary>
    private static List<PathStep> TokenizePath(string path)
    {
        var steps = new List<PathStep>();
        foreach (System.Text.RegularExpressions.Match m in PathToken.Matches(path))
        {
            if (m.Groups["idx"].Success)
            {
                // An index too large for int makes int.Parse throw; ApplyToFile catches and logs
                // it.
                steps.Add(PathStep.ForIndex(int.Parse(m.Groups["n"].Value)));
            }
            else if (m.Groups["prop"].Success)
            {
                steps.Add(PathStep.ForProp(m.Groups["prop"].Value));
            }
        }
        return steps;
    }

    /// <summary>
    /// The step kind must match the node kind. A property step on an array, or an index step on an
    /// object, yields null.
    /// </summary>
    private static JsonNode? NavigateOne(JsonNode? cursor, PathStep step)
    {
        if (cursor is null) return null;
        if (step.IsIndex)
        {
            // Indices come from \d+ and are never negative, so only the upper bound is checked. An
            // element that is JSON null also comes back null and stops the walk.
            if (cursor is JsonArray arr && step.Index < arr.Count)
                return arr[step.Index];
            return null;
        }
        else
        {
            if (cursor is JsonObject obj && step.Name is not null && obj.ContainsKey(step.Name))
                return obj[step.Name];
            return null;
        }
    }

    /// <summary>
    /// Replaces the target with a string whatever it held before, e.g. a number 5 becomes the
    /// translated text. A missing property is added, but an index past the end returns false
    /// because arrays are never grown.
    /// </summary>
    private static bool ApplyLeaf(JsonNode? cursor, PathStep step, string newValue)
    {
        if (cursor is null) return false;
        if (step.IsIndex)
        {
            if (cursor is not JsonArray arr || step.Index >= arr.Count) return false;
            arr[step.Index] = JsonValue.Create(newValue);
            return true;
        }
        else
        {
            if (cursor is not JsonObject obj || step.Name is null) return false;
            obj[step.Name] = JsonValue.Create(newValue);
            return true;
        }
    }
}
