namespace ThaiGameTranslator.Mac.Services;

/// <summary>
/// Startup housekeeping: removes the app's own temp files and folders (<c>tgt-*</c> in the temp
/// folder: capture freezes, clips, split audio) that an earlier run left behind when it ended
/// before its own cleanup. Only entries older than a day go, so another running instance keeps
/// the files it is using.
/// </summary>
public sealed class MacAppMaintenance
{
    private static readonly TimeSpan StaleAfter = TimeSpan.FromDays(1);

    /// <summary>Returns the number of entries removed.</summary>
    public int RunStartupMaintenance()
    {
        var cutoff = DateTime.UtcNow - StaleAfter;
        int removed = 0;
        foreach (var path in Directory.EnumerateFileSystemEntries(Path.GetTempPath(), "tgt-*"))
        {
            try
            {
                if (Directory.Exists(path))
                {
                    if (Directory.GetLastWriteTimeUtc(path) > cutoff) continue;
                    Directory.Delete(path, recursive: true);
                }
                else
                {
                    if (File.GetLastWriteTimeUtc(path) > cutoff) continue;
                    File.Delete(path);
                }
                removed++;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return removed;
    }
}
