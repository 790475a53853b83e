using System;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Identifies which precedence-ladder bucket of
/// <see cref="LoggingConfig.Resolve(string?, string?)"/> supplied the
/// effective <see cref="LoggingConfig.IsProduction"/> value. Used by
/// the host startup console line so operators see WHICH input set the
/// setting, not just the boolean.
/// </summary>
public enum LoggingConfigSource
{
    /// <summary>No propagating env var, no settings file value, default <see cref="LoggingConfig.Default"/>.</summary>
    Default,

    /// <summary>Propagating <see cref="LoggingConfig.EnvVarName"/> env var won the ladder.</summary>
    EnvironmentVariable,

    /// <summary>JSON <see cref="LoggingConfig.SettingsKey"/> bridge value won the ladder.</summary>
    SettingsFile,
}

/// <summary>
/// Diagnostic view of a resolved
/// <see cref="LoggingConfig"/>. Carries the effective config PLUS the
/// path/source/raw-value provenance the host startup console should
/// surface so operators see BOTH which fallback rung hit AND which
/// files / env literals the resolver actually consulted. Keeps the
/// resolver itself pure (no console, no clock) while host entrypoints
/// can format real diagnostics.
/// </summary>
/// <param name="Config">The effective resolved config (same shape
/// as <see cref="LoggingConfig"/>).</param>
/// <param name="Source">Which bucket of the precedence ladder
/// supplied <c>Config.IsProduction</c>.</param>
/// <param name="EnvVarRawValue">Exact raw value of
/// <see cref="LoggingConfig.EnvVarName"/> at resolve time. <c>null</c>
/// when the env var is unset; the original case-sensitive string
/// otherwise.</param>
/// <param name="SettingsFilePath">Resolved settings file path the
/// host bootstrap consulted. <c>null</c> when the caller has no
/// path context (for instance pure Core tests).</param>
/// <param name="SettingsFileExists">Whether the settings file
/// existed on disk at resolve time. <c>false</c> covers both
/// "first launch, file never created" and "host fell through".</param>
/// <param name="LogFilePath">Resolved log file path when
/// <c>Config.ShouldWriteLogFile</c> is <c>true</c>; <c>null</c>
/// when the orchestrator's disk logging is OFF (no point advertising
/// a path it will never use).</param>
public sealed record LoggingConfigDiagnostic(
    LoggingConfig Config,
    LoggingConfigSource Source,
    string? EnvVarRawValue,
    string? SettingsFilePath,
    bool SettingsFileExists,
    string? LogFilePath)
{
    /// <summary>Convenience passthrough — mirrors
    /// <c>Config.IsProduction</c> for one-liner host logging.</summary>
    public bool IsProduction => Config.IsProduction;

    /// <summary>Convenience passthrough — mirrors
    /// <c>Config.ShouldWriteLogFile</c>.</summary>
    public bool ShouldWriteLogFile => Config.ShouldWriteLogFile;

    /// <summary>Human-readable label for the resolved source. Used by
    /// the host single-line console summary; the multi-line
    /// diagnostic uses this verbatim so the source tags stay
    /// consistent across the two views.</summary>
    public string SourceLabel => Source switch
    {
        LoggingConfigSource.EnvironmentVariable => $"env ({LoggingConfig.EnvVarName})",
        LoggingConfigSource.SettingsFile => $"settings ({LoggingConfig.SettingsFileName})",
        _ => "default",
    };

    /// <summary>
    /// Single-line summary for the host startup banner alongside the
    /// existing config-source line. Example outputs:
    /// <list type="bullet">
    ///   <item><description><c>"Logs: env (APP_IS_PRODUCTION) → OFF"</c></description></item>
    ///   <item><description><c>"Logs: settings (app_settings.json) → ON"</c></description></item>
    ///   <item><description><c>"Logs: default → OFF"</c></description></item>
    /// </list>
    /// </summary>
    public string ToShortString()
    {
        // ON/OFF reflects file writing, which is the inverse of IsProduction. Example:
        // isProduction=true prints "OFF".
        var tag = ShouldWriteLogFile ? "ON" : "OFF";
        return $"Logs: {SourceLabel} → {tag}";
    }

    /// <summary>
    /// Multi-line formatted block for platform host stderr / console.
    /// Example block (dev, file logging ON):
    /// <code>
    ///   LoggingConfig source : env (APP_IS_PRODUCTION)
    ///   APP_IS_PRODUCTION : False
    ///   settings file path   : %LOCALAPPDATA%\ThaiGameTranslator\app_settings.json
    ///   settings file exists : True
    ///   resolved isProduction: False
    ///   shouldWriteLogFile   : True
    ///   log file path        : %LOCALAPPDATA%\ThaiGameTranslator\logs\thaigametranslator-20260509_073212.log
    /// </code>
    /// Example block (production include-path, file logging OFF):
    /// <code>
    ///   LoggingConfig source : default
    ///   APP_IS_PRODUCTION : (not set)
    ///   settings file path   : %LOCALAPPDATA%\ThaiGameTranslator\app_settings.json
    ///   settings file exists : False
    ///   resolved isProduction: True
    ///   shouldWriteLogFile   : False
    ///   log file path        : (file logging disabled)
    /// </code>
    /// </summary>
    public string ToMultiLineString()
    {
        // The labels are padded to align the colons. The env-var line uses the constant's name
        // unpadded, so it does not line up with the others.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"LoggingConfig source : {SourceLabel}");
        sb.AppendLine($"{LoggingConfig.EnvVarName} : {FormatNullable(EnvVarRawValue)}");
        sb.AppendLine($"settings file path   : {FormatNullable(SettingsFilePath)}");
        sb.AppendLine($"settings file exists : {SettingsFileExists}");
        sb.AppendLine($"resolved isProduction: {IsProduction}");
        sb.AppendLine($"shouldWriteLogFile   : {ShouldWriteLogFile}");
        // ShouldWriteLogFile=false explicitly suppresses the
        // log file path and prints a note instead, so the diagnostic never
        // names a file the orchestrator is not writing.
        sb.Append($"log file path        : {(ShouldWriteLogFile ? FormatNullable(LogFilePath) : "(file logging disabled)")}");
        // The last line is appended without a newline, so callers that write this with a line
        // terminator do not get a trailing blank line.
        return sb.ToString();
    }

    /// <summary>
    /// Empty strings are shown as "(not set)" too, so an env var set to an empty string reads the
    /// same as an unset one, even though the raw value differs.
    /// </summary>
    private static string FormatNullable(string? value) =>
        string.IsNullOrEmpty(value) ? "(not set)" : value;
}
