namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// The program's log. Each line is timestamped and written to the console and, when the host
/// gives a path, appended to the log file. Info lines pass through the
/// <see cref="DebugLogConfig.Default"/> category filter; warnings and errors are always written.
/// </summary>
public sealed class AppLogger
{
    private readonly object _sync = new();

    /// <param name="filePath">Log file to append to, or null to log to the console only.</param>
    public AppLogger(string? filePath = null)
    {
        FilePath = filePath;
        var dir = filePath is null ? null : Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
    }

    /// <summary>The log file, or null when there is none.</summary>
    public string? FilePath { get; }

    public void Info(string message)
    {
        if (DebugLogConfig.Default.ShouldWriteInfoMessage(message)) Write("INFO", message);
    }

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message, Exception? ex = null)
        => Write("ERROR", ex is null ? message : $"{message}: {ex}");

    private void Write(string level, string message)
    {
        var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + $" [{level}] {message}";
        lock (_sync)
        {
            Console.WriteLine(line);
            if (FilePath is null) return;
            // A log that cannot be written must not take the program down with it.
            try { File.AppendAllText(FilePath, line + Environment.NewLine); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
