using System.Runtime.CompilerServices;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// v2.3.12 — lightweight .env loader for the desktop runtime. Reads
/// <c>KEY=VALUE</c> lines (case-sensitive keys) from the path resolved
/// by <see cref="LoadForDesktopApp"/> and injects them into the
/// process environment via
/// <see cref="Environment.SetEnvironmentVariable(string, string?)"/>.
///
/// Why this exists:
///   The desktop runtime was built around env-var driven test switches
///   (e.g. <c>ENABLE_DEBUG_SELFTEST=1</c>) but PowerShell / cmd on
///   Windows have no built-in dotenv support. Operators using the
///   shipped <c>.env.example</c> had to keep the process alive, type
///   <c>$env:KEY = "value"</c> on its console, and only then launch
///   the app — otherwise the env var was unset and selftest stayed
///   dormant. v2.3.12 closes that gap by reading <c>.env</c> at
///   startup, with deterministic lookup order so the file location
///   matches what the documentation promises.
///
/// Search order (first hit wins):
///   1. <c>TGT_ENV_FILE</c> env var when set (operator override).
///   2. <c>&lt;cwd&gt;/.env</c> — covers the recommended layout where
///      the operator <c>cd</c>s at the repo root before launching.
///   3. <c>&lt;exe-dir&gt;/.env</c> — covers double-clicked launches
///      where the working directory is not the app directory.
///   4. Walk up from the exe directory and the working directory to
///      ancestors with a sentinel that proves we are at the repo root
///      (<c>ThaiGameTranslator.App.csproj</c>, <c>version.json</c> or
///      <c>src/ThaiGameTranslator.App</c>). Catches dev launches via
///      <c>dotnet run</c> from a nested directory.
///
/// Process env always wins: any key that is already set is NOT
/// overwritten. Operators can so stay close to "PowerShell-only"
/// workflows when they want to and the .env file becomes a
/// fall-back. Pass <c>overrideExisting: true</c> to
/// <see cref="LoadFile"/> to flip that behaviour.
///
/// Errors:
///   * Missing file → returns a result with <c>loaded: false</c>
///     so callers can dim their UI/log without needing exceptions.
///   * Malformed lines (no <c>=</c>, empty key, invalid chars in key)
///     are SKIPPED with a warning entry on the result. Never
///     throws — the desktop start-up path must never die on a
///     stray env file.
/// </summary>
public static class DotEnvLoader
{
    /// <summary>
    /// Resolve and (re-)load the desktop app's <c>.env</c> file.
    /// Call once at start-up before any AppEnvironment.Get* reads.
    /// </summary>
    public static DotEnvLoadResult LoadForDesktopApp(AppLogger? logger = null)
    {
        // searched and warnings are shared with LoadFileCore and end up in the result, so every
        // path probed and every skipped line is reported in one place.
        var searched = new List<string>();
        var warnings = new List<string>();

        // 1. operator override
        var explicitPath = ReadEnvSafe("TGT_ENV_FILE");
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            // A relative TGT_ENV_FILE resolves against the working directory, so "cfg/.env"
            // launched from C:\app becomes C:\app\cfg\.env; if resolution throws, the raw value is
            // kept.
            var resolved = ResolveCustomPath(explicitPath);
            searched.Add(resolved);
            var exists = File.Exists(resolved);
            logger?.Info($"[dotenv] custom_file path={resolved} exists={exists.ToString().ToLowerInvariant()}");
            if (exists)
            {
                // The override file also never overwrites keys that are already set; only LoadFile
                // can pass overrideExisting true.
                return LoadFileCore(resolved, overrideExisting: false, logger, searched, warnings);
            }
            warnings.Add($"TGT_ENV_FILE points at {resolved} which does not exist");
            logger?.Warn($"[dotenv] custom_file missing path={resolved}");
            // No fall-through unless TGT_ENV_FALLBACK_DEFAULT is set —
            // operator explicitly asked for THIS file. Treating it as a
            // soft signal would mask typos and cause the runtime to
            // silently run on defaults.
            if (!ParseBoolEnv("TGT_ENV_FALLBACK_DEFAULT", defaultValue: false))
            {
                // Returning here stops the default search, so a missing override file yields
                // loaded false with path set to the missing file instead of null.
                logger?.Info($"[dotenv] not_found searched={JoinSearched(searched)}");
                return new DotEnvLoadResult(
                    FilePath: resolved,
                    FileExists: false,
                    LoadedCount: 0,
                    SkippedCount: 0,
                    LoadedKeys: Array.Empty<string>(),
                    Warnings: warnings,
                    SearchedPaths: searched);
            }
        }

        // 2/3/4. Default search order. cwd first so the "cd then
        // launch" workflow reads as expected; exe-dir second so
        // double-clicks from Explorer also work; ancestor walk last
        // so 'dotnet run' from src/ThaiGameTranslator.App still
        // finds the root .env.
        foreach (var candidate in EnumerateDefaultPaths(logger))
        {
            // Candidates are recorded before the existence check, so searched lists every path
            // probed up to and including the first hit.
            searched.Add(candidate);
            logger?.Info($"[dotenv] search path={candidate}");
            if (File.Exists(candidate))
            {
                return LoadFileCore(candidate, overrideExisting: false, logger, searched, warnings);
            }
        }

        logger?.Info($"[dotenv] not_found searched={JoinSearched(searched)}");
        return new DotEnvLoadResult(
            FilePath: null,
            FileExists: false,
            LoadedCount: 0,
            SkippedCount: 0,
            LoadedKeys: Array.Empty<string>(),
            Warnings: warnings,
            SearchedPaths: searched);
    }

    /// <summary>
    /// Load a specific .env file path. Useful if a future operator
    /// wants to ship a non-default file name (eg. .env.local for a
    /// personal workstation override) without re-wiring the
    /// search-order helper.
    /// </summary>
    public static DotEnvLoadResult LoadFile(string path, bool overrideExisting = false, AppLogger? logger = null)
    {
        var searched = new List<string> { path };
        var warnings = new List<string>();
        if (!File.Exists(path))
        {
            logger?.Warn($"[dotenv] file_missing path={path}");
            return new DotEnvLoadResult(path, FileExists: false, 0, 0, Array.Empty<string>(), warnings, searched);
        }
        return LoadFileCore(path, overrideExisting, logger, searched, warnings);
    }

    // ---- internals ----

    private static DotEnvLoadResult LoadFileCore(
        string path,
        bool overrideExisting,
        AppLogger? logger,
        List<string> searched,
        List<string> warnings)
    {
        var loadedKeys = new List<string>();
        var skippedCount = 0;
        try
        {
            // Any read failure is caught below, and the result still reports loaded true with the
            // error kept as a read_failed warning.
            var lines = File.ReadAllLines(path);
            for (var idx = 0; idx < lines.Length; idx++)
            {
                var raw = lines[idx] ?? string.Empty;
                // Only whole-line comments are dropped here; a # after a value is handled in
                // StripInlineCommentAndQuotes.
                if (string.IsNullOrWhiteSpace(raw) || raw.TrimStart().StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                var pair = ParseLine(raw);
                if (pair is null)
                {
                    // Warnings carry 1-based line numbers, so the first line of the file is
                    // reported as line 1.
                    warnings.Add($"malformed line {idx + 1}");
                    logger?.Warn($"[dotenv] skipped malformed line={idx + 1} path={path}");
                    skippedCount++;
                    continue;
                }
                var (key, value) = pair.Value;
                // ParseLine already rejects empty keys through IsValidKey, so this branch is only
                // a guard.
                if (string.IsNullOrEmpty(key))
                {
                    warnings.Add($"empty key line {idx + 1}");
                    skippedCount++;
                    continue;
                }
                // A variable set to an empty string counts as unset and is filled from the file;
                // only a non-empty value blocks the file entry.
                if (!overrideExisting && !string.IsNullOrEmpty(ReadEnvSafe(key)))
                {
                    // Process env wins. Operators can still flip
                    // overrideExisting=true on the public LoadFile
                    // call if they need the opposite.
                    logger?.Info($"[dotenv] skipped existing key={key} reason=env_already_set");
                    // Keys skipped because they are already set count toward skippedCount without
                    // adding a warning, so skippedCount can exceed the number of warnings.
                    skippedCount++;
                    continue;
                }
                try
                {
                    // Later lines with the same key overwrite earlier ones when the key was unset
                    // at start, because after the first set the check above only runs when
                    // overrideExisting is false and then sees the new value; so with the default,
                    // the first occurrence wins.
                    Environment.SetEnvironmentVariable(key, value);
                    loadedKeys.Add(key);
                }
                catch (Exception ex)
                {
                    warnings.Add($"set_failed key={key}: {ex.Message}");
                    logger?.Warn($"[dotenv] set_failed key={key} err={ex.Message}");
                    skippedCount++;
                }
            }
        }
        catch (Exception ex)
        {
            warnings.Add($"read_failed: {ex.Message}");
            logger?.Warn($"[dotenv] read_failed path={path} err={ex.Message}");
        }

        logger?.Info(
            $"[dotenv] loaded path={path} loadedCount={loadedKeys.Count} " +
            $"skippedCount={skippedCount} keys={string.Join(",", loadedKeys)}");
        // loaded true means the file was found, not that any key was applied; check loadedCount
        // for that.
        return new DotEnvLoadResult(path, FileExists: true, loadedKeys.Count, skippedCount, loadedKeys, warnings, searched);
    }

    /// <summary>
    /// Parse one <c>KEY=VALUE</c> line. Returns null when the line is
    /// not parsable so the caller can decide how loudly to surface
    /// it. Shell-style export prefixes (<c>export KEY=VALUE</c>)
    /// are tolerated. Inline <c>#</c> comments are honoured ONLY
    /// when the value is unquoted, so values like
    /// <c>PASSWORD="hash#inside"</c> retain the <c>#</c>.
    /// </summary>
    internal static (string Key, string Value)? ParseLine(string line)
    {
        if (string.IsNullOrEmpty(line))
        {
            return null;
        }
        // Only leading whitespace is trimmed; trailing whitespace after an unquoted value is
        // removed later by TrimEnd.
        var trimmed = line.TrimStart();
        if (trimmed.StartsWith("export ", StringComparison.Ordinal))
        {
            trimmed = trimmed.Substring("export ".Length).TrimStart();
        }
        var eq = trimmed.IndexOf('=');
        // eq of 0 means the line starts with "=", so there is no key; -1 means there is no "=" at
        // all.
        if (eq <= 0)
        {
            return null;
        }
        var key = trimmed.Substring(0, eq).Trim();
        if (!IsValidKey(key))
        {
            return null;
        }
        // Everything after the first "=" is the value, so "A=b=c" sets A to "b=c".
        var rawValue = trimmed.Substring(eq + 1);
        var value = StripInlineCommentAndQuotes(rawValue);
        return (key, value);
    }

    private static bool IsValidKey(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }
        // char.IsLetter accepts any Unicode letter, so keys are not limited to ASCII, but they
        // must not start with a digit.
        if (!char.IsLetter(key[0]) && key[0] != '_')
        {
            return false;
        }
        for (var i = 1; i < key.Length; i++)
        {
            var ch = key[i];
            if (!char.IsLetterOrDigit(ch) && ch != '_')
            {
                return false;
            }
        }
        return true;
    }

    private static string StripInlineCommentAndQuotes(string raw)
    {
        var value = (raw ?? string.Empty).TrimStart();
        if (value.Length == 0)
        {
            return string.Empty;
        }
        var first = value[0];
        if (first == '"' || first == '\'')
        {
            // Quoted string. Honour everything until the next
            // matching quote; ignore # inside the quotes and any
            // trailing comment after the closing quote.
            var end = value.IndexOf(first, startIndex: 1);
            // Without a closing quote the rest of the line is taken verbatim, including any # and
            // trailing spaces.
            if (end > 0)
            {
                return value.Substring(1, end - 1);
            }
            return value.Substring(1);
        }
        // Unquoted: strip trailing comments ONLY when the # is
        // preceded by whitespace (so a url containing '#' does not
        // get clipped). The dotenv implementations differ in this
        // detail; matching common 'comment requires leading
        // whitespace' rule.
        var commentIdx = -1;
        for (var i = 0; i < value.Length; i++)
        {
            // A # at the very start of the value never begins a comment, so "A=#x" keeps "#x",
            // while "A=x #y" gives "x".
            if (value[i] == '#' && i > 0 && char.IsWhiteSpace(value[i - 1]))
            {
                commentIdx = i;
                break;
            }
        }
        var trimmed = commentIdx >= 0 ? value.Substring(0, commentIdx) : value;
        return trimmed.TrimEnd();
    }

    private static IEnumerable<string> EnumerateDefaultPaths(AppLogger? logger)
    {
        // Two distinct walks so the same logic works under both
        // WinExe startup (cwd may be System32) and dotnet run.

        string? cwd = null;
        try
        {
            // GetCurrentDirectory can throw when the working directory was deleted; the search
            // then goes on from the exe directory only.
            cwd = Directory.GetCurrentDirectory();
        }
        catch
        {
            cwd = null;
        }
        if (!string.IsNullOrEmpty(cwd))
        {
            yield return Path.Combine(cwd!, ".env");
        }

        // BaseDirectory usually ends with a separator, which Path.Combine handles without doubling
        // it.
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        if (!string.IsNullOrEmpty(baseDir))
        {
            yield return Path.Combine(baseDir, ".env");
        }

        // Repo-root .env. Two sentinels so we accept both the
        // checked-out tree and a stripped-down release layout
        // without leaking .env further than 12 levels up.
        foreach (var root in WalkUpForMarker(baseDir, new[] { "ThaiGameTranslator.App.csproj", "version.json" }))
        {
            yield return Path.Combine(root, ".env");
        }
        foreach (var root in WalkUpForMarker(cwd, new[] { "ThaiGameTranslator.App.csproj", "version.json" }))
        {
            yield return Path.Combine(root, ".env");
        }

        // Ancestors that hold src/ThaiGameTranslator.App (the repo
        // root seen from a nested dev launch). Cheap; only checks
        // ancestors of baseDir/cwd so unrelated repos are not
        // surprised.
        foreach (var root in WalkUpForDirMarker(baseDir, dirMarker: Path.Combine("src", "ThaiGameTranslator.App")))
        {
            yield return Path.Combine(root, ".env");
        }
        foreach (var root in WalkUpForDirMarker(cwd, dirMarker: Path.Combine("src", "ThaiGameTranslator.App")))
        {
            yield return Path.Combine(root, ".env");
        }
    }

    private static IEnumerable<string> WalkUpForMarker(string? start, IEnumerable<string> markerFiles)
    {
        if (string.IsNullOrEmpty(start))
        {
            yield break;
        }
        var cur = TryOpenDir(start!);
        var hops = 0;
        // The walk stops after 12 directories, counting the start, or at the filesystem root,
        // whichever comes first; each matching level is yielded nearest-first.
        while (cur is not null && hops < 12)
        {
            string? hit = null;
            foreach (var marker in markerFiles)
            {
                if (FileExistsSafe(Path.Combine(cur.FullName, marker)))
                {
                    hit = cur.FullName;
                    break;
                }
            }
            if (hit is not null)
            {
                yield return hit;
            }
            cur = cur.Parent;
            hops++;
        }
    }

    private static IEnumerable<string> WalkUpForDirMarker(string? start, string dirMarker)
    {
        if (string.IsNullOrEmpty(start))
        {
            yield break;
        }
        var cur = TryOpenDir(start!);
        var hops = 0;
        while (cur is not null && hops < 12)
        {
            if (DirExistsSafe(Path.Combine(cur.FullName, dirMarker)))
            {
                yield return cur.FullName;
            }
            cur = cur.Parent;
            hops++;
        }
    }

    private static DirectoryInfo? TryOpenDir(string path)
    {
        try
        {
            // DirectoryInfo does not check that the folder exists, so walking up from a missing
            // start still climbs its parents.
            return new DirectoryInfo(path);
        }
        catch
        {
            return null;
        }
    }

    private static bool FileExistsSafe(string path)
    {
        try
        {
            return File.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    private static bool DirExistsSafe(string path)
    {
        try
        {
            return Directory.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    private static string ResolveCustomPath(string raw)
    {
        try
        {
            if (Path.IsPathRooted(raw))
            {
                return raw;
            }
            return Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), raw));
        }
        catch
        {
            return raw;
        }
    }

    // Tiny stand-ins for AppEnvironment.Has/GetTrim/ParseBool so this
    // helper can run during the pre-AppEnvironment bootstrap window
    // when AppEnvironment.RootDirectory is not yet known.
    private static string? ReadEnvSafe(string name)
    {
        try
        {
            return Environment.GetEnvironmentVariable(name);
        }
        catch
        {
            return null;
        }
    }

    private static bool ParseBoolEnv(string name, bool defaultValue)
    {
        var raw = ReadEnvSafe(name);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return defaultValue;
        }
        // Unrecognised values such as "maybe" fall back to defaultValue instead of throwing.
        return raw.Trim().ToLowerInvariant() switch
        {
            "true" or "on" or "yes" or "1" => true,
            "false" or "off" or "no" or "0" => false,
            _ => defaultValue
        };
    }

    private static string JoinSearched(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0)
        {
            return "(none)";
        }
        return "[" + string.Join("; ", paths) + "]";
    }
}
