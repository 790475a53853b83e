using System;
using System.IO;
using System.Text.Json;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Logging-config resolver. Mirrors the
/// Python host's <c>logging_setup.should_write_log_file()</c> ladder
/// <c>APP_IS_PRODUCTION</c> env var → <c>app_settings.json isProduction</c>
/// key → default. Dev parity (<c>isProduction=false</c>) keeps disk logging
/// exactly as it was before this resolver.
///
/// <para>Hosts call <see cref="LoadFromEnvAndDisk"/> once at startup to
/// resolve the effective value, then gate their <c>File.AppendAllText</c>
/// log path on <see cref="LoggingConfig.ShouldWriteLogFile"/>. The
/// orchestrator's <c>LogWithTimestamp</c> is the canonical consumer for
/// packaged runs (the heartbeat dump path that rotates 3.6 MB / 34 k lines
/// every ~85 s under <c>debug_snapshots</c>).</para>
///
/// <para>The parsing helpers stay PURE (no clock, no console, no
/// console-state mutation) so the test project can pin each parsing contract
/// in isolation. The host-specific side effects (deleting the existing file
/// when log writing transitions OFF; logging the resolved state to console on
/// startup) live in the Host project.</para>
/// </summary>
public sealed record LoggingConfig(bool IsProduction)
{
    /// <summary>
    /// Environment variable name that overrides the persisted config.
    /// Parsing contract:
    /// <list type="bullet">
    ///   <item><description><c>"true"</c> / <c>"1"</c> (case-insensitive) →
    ///   <see cref="IsProduction"/> = <c>true</c></description></item>
    ///   <item><description><c>"false"</c> / <c>"0"</c> (case-insensitive) →
    ///   <see cref="IsProduction"/> = <c>false</c></description></item>
    ///   <item><description>Anything else (including unset / empty / null)
    ///   → falls through to <see cref="SettingsKey"/> in
    ///   <see cref="SettingsFileName"/>, which itself falls through to
    ///   <see cref="Default"/>.</description></item>
    /// </list>
    /// </summary>
    public const string EnvVarName = "APP_IS_PRODUCTION";

    /// <summary>
    /// Persisted-config filename. Dev: <c>%LOCALAPPDATA%\ThaiGameTranslator\
    /// app_settings.json</c>, Production: <c>%APPDATA%\ThaiGameTranslator\
    /// app_settings.json</c>, Portable: <c>%LOCALAPPDATA%\ThaiGameTranslator\
    /// app_settings.json</c>. The host owns the path resolution
    /// (<see cref="Paths.AppPaths"/>); the helper only owns the parsing.
    /// </summary>
    public const string SettingsFileName = "app_settings.json";

    /// <summary>
    /// JSON key inside the persisted settings file. Boolean value;
    /// tolerant of the literal string <c>"true"</c> / <c>"false"</c>
    /// (case-insensitive) for hand-edit compatibility.
    /// </summary>
    public const string SettingsKey = "isProduction";

    /// <summary>
    /// Fallback config used when neither the env var nor the settings file
    /// supplies a value: <c>IsProduction = true</c> (file logging OFF).
    /// </summary>
    public static LoggingConfig Default { get; } = new LoggingConfig(true);

    /// <summary>
    /// Convenience accessor: <c>true</c> iff <see cref="IsProduction"/> is
    /// <c>false</c>. Names the inversion at the call site so the orchestrator's
    /// log gate reads as "should this run write a log file right now?".
    /// </summary>
    public bool ShouldWriteLogFile => !IsProduction;

    /// <summary>
    /// Resolve the effective config from an explicit env-var raw value and
    /// an explicit JSON-content string. Pure function; no I/O. Use this from
    /// tests with strings, use <see cref="LoadFromEnvAndDisk(string?)"/> from
    /// host bootstrap with real sources.
    ///
    /// <para>Precedence: <paramref name="envValue"/> (when it parses as bool)
    /// → <paramref name="jsonContent"/> (when it parses as bool) →
    /// <see cref="Default"/> (<c>IsProduction = true</c>).</para>
    /// </summary>
    public static LoggingConfig Resolve(string? envValue, string? jsonContent)
    {
        // The "file exists" flag is inferred from non-blank content because no path is known here.
        // Only Config is returned, so the flag affects nothing but the discarded diagnostic.
        return ResolveWithDiagnostic(envValue, jsonContent, null, !string.IsNullOrWhiteSpace(jsonContent), null).Config;
    }

    /// <summary>
    /// Diagnostic-aware sibling of
    /// <see cref="Resolve(string?, string?)"/>. Returns the effective
    /// <see cref="LoggingConfigDiagnostic"/> with full provenance info
    /// (source bucket + raw env value + settings path + existence flag +
    /// optional log file path) so the host's startup console line can
    /// surface every input the resolver consulted. Pure function; no I/O.
    /// </summary>
    public static LoggingConfigDiagnostic ResolveWithDiagnostic(
        string? envValue,
        string? jsonContent,
        string? settingsFilePath,
        bool settingsFileExists,
        string? logFilePath)
    {
        // The env var wins only when it parses. A value like "yes" or "on" is ignored and the
        // settings file is consulted instead, not treated as an error.
        if (TryParseBool(envValue, out bool envResult))
        {
            // IsProduction true means file logging is off. Example: APP_IS_PRODUCTION=1 yields
            // ShouldWriteLogFile=false, and the log path is dropped.
            var config = new LoggingConfig(envResult);
            // logFilePath is null when file logging is OFF
            // (shouldWriteLogFile=false). Surfacing a resolved path
            // would repeat an earlier bug where the console
            // advertised a log file the orchestrator was no longer
            // writing. The orphan-cleanup message in the host already
            // tells the user the file was moved to .converted; the
            // diagnostic body should not name a path that no longer
            // exists at the resolved location. Dev mode (config
            // .ShouldWriteLogFile = true) keeps the resolved path
            // for discoverability.
            return new LoggingConfigDiagnostic(
                config,
                LoggingConfigSource.EnvironmentVariable,
                envValue,
                settingsFilePath,
                settingsFileExists,
                config.ShouldWriteLogFile ? logFilePath : null);
        }
        // This rung is reached only when the env var is unset or unparseable. Its source is
        // reported as SettingsFile even though the raw env value is still carried through for
        // display.
        if (TryParseJsonIsProduction(jsonContent, out bool jsonResult))
        {
            var config = new LoggingConfig(jsonResult);
            return new LoggingConfigDiagnostic(
                config,
                LoggingConfigSource.SettingsFile,
                envValue,
                settingsFilePath,
                settingsFileExists,
                config.ShouldWriteLogFile ? logFilePath : null);
        }
        // Default is production (true), so the conditional always yields null here. A
        // caller-supplied log path is never shown when both sources are silent.
        return new LoggingConfigDiagnostic(
            Config: Default,
            Source: LoggingConfigSource.Default,
            EnvVarRawValue: envValue,
            SettingsFilePath: settingsFilePath,
            SettingsFileExists: settingsFileExists,
            LogFilePath: Default.ShouldWriteLogFile ? logFilePath : null);
    }

    /// <summary>
    /// Resolve the effective config from the live process environment and the
    /// persisted settings file at <paramref name="settingsFilePath"/>. Reads
    /// the env var directly via <see cref="Environment.GetEnvironmentVariable(string)"/>
    /// and the file content via <c>File.ReadAllText</c>; both reads are
    /// non-fatal — a missing file or unset env var falls through to the
    /// next bucket in the precedence ladder, ending at
    /// <see cref="Default"/>.
    ///
    /// <para>NOT safe to call from a hot path: each invocation hits the
    /// filesystem. Host bootstrap calls this once at startup and caches the
    /// returned value (or watches the host settings panel's
    /// <c>PropertyChanged</c> for live-toggle, mirroring the existing
    /// <c>_debugLogging</c> watcher pattern in
    /// <c>VideoCaptureService.cs</c>).</para>
    ///
    /// <para>Behavior off the happy path:
    /// <list type="bullet">
    ///   <item><description>Empty / whitespace
    ///   <paramref name="settingsFilePath"/> → env-only resolution;
    ///   falls through to <see cref="Default"/> on no env match.</description></item>
    ///   <item><description>File missing on disk → env-only resolution
    ///   (no exception thrown).</description></item>
    ///   <item><description>File present but unparseable / missing the
    ///   <see cref="SettingsKey"/> key / value not bool-shaped → falls
    ///   through to <see cref="Default"/>.</description></item>
    /// </list>
    /// </para>
    /// </summary>
    public static LoggingConfig LoadFromEnvAndDisk(string? settingsFilePath)
    {
        return LoadDiagnosticFromEnvAndDisk(settingsFilePath, null).Config;
    }

    /// <summary>
    /// Diagnostic-aware sibling of
    /// <see cref="LoadFromEnvAndDisk(string?)"/>. Same I/O contract
    /// (filesystem hit per call) but returns the full
    /// <see cref="LoggingConfigDiagnostic"/> with provenance info
    /// (source bucket + raw env value + settings path + existence
    /// flag + optional log file path). Host entrypoints call this
    /// once at startup and surface the diagnostic in the console line
    /// alongside the legacy config-source line.
    /// </summary>
    /// <param name="settingsFilePath">Same semantic as
    /// <see cref="LoadFromEnvAndDisk(string?)"/>.</param>
    /// <param name="logFilePathIfEnabled">The log file path to surface
    /// in the diagnostic when <see cref="LoggingConfig.ShouldWriteLogFile"/>
    /// resolves <c>true</c>. Pass <c>null</c> from production hosts —
    /// the orchestrator does not yet write a log file in the include-
    /// path scenario, and claiming a path it never creates would be
    /// misleading. Production mode (<c>ShouldWriteLogFile = false</c>) ignores
    /// the value and leaves <see cref="LoggingConfigDiagnostic.LogFilePath"/>
    /// <c>null</c> to avoid advertising a file the code does not create.</param>
    public static LoggingConfigDiagnostic LoadDiagnosticFromEnvAndDisk(
        string? settingsFilePath,
        string? logFilePathIfEnabled)
    {
        // The variable starts as null so a throwing environment read leaves it unset and
        // resolution falls to the file and then the default.
        string? env = null;
        try
        {
            env = Environment.GetEnvironmentVariable(EnvVarName);
        }
        catch
        {
            // Some sandboxed environments throw on env reads. Treat as
            // unset; the settings file (if any) wins.
        }

        string? json = null;
        bool fileExists = false;
        // A blank path skips disk access entirely, so fileExists stays false and only the env var
        // and default can decide.
        if (!string.IsNullOrWhiteSpace(settingsFilePath))
        {
            try
            {
                if (File.Exists(settingsFilePath))
                {
                    // The existence flag is set before the read. If the read then throws, the
                    // diagnostic reports the file as present while json stays null and the default
                    // applies.
                    fileExists = true;
                    json = File.ReadAllText(settingsFilePath);
                }
            }
            catch
            {
                // File-system errors degrade to "no settings file" — the
                // resolver still has env + default to fall back on.
            }
        }

        // The host entrypoint (which knows whether it actually calls the
        // orchestrator with file logging on) decides which path to pass,
        // and passes null when the orchestrator can't honour it; the
        // resolver still drops the path when file logging resolves OFF.
        return ResolveWithDiagnostic(
            envValue: env,
            jsonContent: json,
            settingsFilePath: settingsFilePath,
            settingsFileExists: fileExists,
            logFilePath: logFilePathIfEnabled);
    }

    /// <summary>
    /// Parse a string-shaped bool leniently. Recognized literals
    /// (case-insensitive, after trimming whitespace): <c>"true"</c>,
    /// <c>"false"</c>, <c>"1"</c>, <c>"0"</c>. Anything else returns
    /// <c>false</c> with <paramref name="result"/> = <c>false</c>.
    /// </summary>
    internal static bool TryParseBool(string? value, out bool result)
    {
        // The result is set to false up front so every non-matching path leaves a defined out
        // value without each branch assigning it.
        result = false;
        if (value is null)
        {
            return false;
        }
        // Trimming happens before matching, so " TRUE " parses as true. The numeric forms are
        // ordinal, so "01" or "1.0" are not recognised.
        var trimmed = value.Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }
        if (trimmed.Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            result = true;
            return true;
        }
        if (trimmed.Equals("false", StringComparison.OrdinalIgnoreCase))
        {
            result = false;
            return true;
        }
        if (trimmed == "1")
        {
            result = true;
            return true;
        }
        if (trimmed == "0")
        {
            result = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Parse the JSON content for the literal <see cref="SettingsKey"/>
    /// boolean. Returns <c>false</c> on any parse failure / missing key /
    /// wrong-shape value rather than throwing; the ladder falls through to
    /// <see cref="Default"/> on failure.
    /// </summary>
    internal static bool TryParseJsonIsProduction(string? jsonContent, out bool result)
    {
        result = false;
        if (string.IsNullOrWhiteSpace(jsonContent))
        {
            return false;
        }
        try
        {
            // JsonDocument owns pooled buffers, so the using block disposes them. Any syntax error
            // throws and is turned into a fall-through below.
            using var doc = JsonDocument.Parse(jsonContent);
            // A root that is not an object, such as an array or a bare true, is rejected, so the
            // key is only read from a top-level object.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            // Property lookup is case-sensitive, so "IsProduction" or "isproduction" count as a
            // missing key and fall through to Default.
            if (!doc.RootElement.TryGetProperty(SettingsKey, out var node))
            {
                return false;
            }
            switch (node.ValueKind)
            {
                case JsonValueKind.True:
                    result = true;
                    return true;
                case JsonValueKind.False:
                    result = false;
                    return true;
                // Quoted values go through the same lenient parser as the env var, so "1", "0" and
                // " False " work here too. A numeric 1 does not, and lands in default.
                case JsonValueKind.String:
                    // Tolerate "true" / "false" strings for hand-edit compat.
                    return TryParseBool(node.GetString(), out result);
                default:
                    return false;
            }
        }
        catch
        {
            // Every failure, including malformed JSON, reports "not found" rather than throwing,
            // which keeps startup running on a corrupt settings file.
            return false;
        }
    }
}
