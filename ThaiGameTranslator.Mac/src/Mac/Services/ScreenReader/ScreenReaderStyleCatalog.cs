using System.IO;
using System.Reflection;
using System.Text.Json;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.Mac.Services.ScreenReader;

/// <summary>
/// Loads the screen-reader style profiles once per process.
///
/// Source (chosen at first load and logged so a stale bundle is visible):
///   app      — &lt;bundle&gt;/data/styles/*.json
///   embedded — styles embedded in the assembly, extracted into the data cache
/// </summary>
public static class ScreenReaderStyleCatalog
{
    /// <summary>
    /// The lock makes the first Load the only one that reads disk; concurrent callers wait and then
    /// share the cache.
    /// </summary>
    private static readonly object Gate = new();
    private const string ResourcePrefix = "tgt.screenreader.styles.";

    /// <summary>app / embedded / none (set on first Load).</summary>
    public static string Source { get; private set; } = "none";

    public static IReadOnlyList<StyleProfile> Load(string dataDirectory, Action<string>? log = null)
    {
        lock (Gate)
        {
            // After the first call, later arguments, including a different dataDirectory or log,
            // are ignored.
            if (_cached is not null) return _cached;
            var loader = new StyleProfileLoader();
            var appDirectory = Path.Combine(AppContext.BaseDirectory, "data", "styles");
            var loaded = loader.LoadFromDirectory(appDirectory);
            Source = "app";
            // The embedded copy is used only when the app bundle directory yields no profiles.
            if (loaded.Count == 0)
            {
                // Fall back to the embedded styles, extracted into the data cache.
                var embedded = Path.Combine(dataDirectory, "cache", "screen-reader", "styles");
                try
                {
                    // The files are extracted on every first load, so the cache copy follows the
                    // embedded styles.
                    ExtractEmbedded(embedded);
                    loaded = loader.LoadFromDirectory(embedded);
                    Source = "embedded";
                }
                catch (Exception ex)
                {
                    // An extraction or load failure is only logged; Source stays "app" and is
                    // reset to "none" just below.
                    log?.Invoke($"[mac-screen-reader] styles: embedded bundle unreadable ({ex.GetType().Name}: {ex.Message})");
                }
            }
            if (loaded.Count == 0) Source = "none";
            log?.Invoke($"[mac-screen-reader] styles source={Source} ids={string.Join(",", loaded.Select(s => s.Id))}");
            // An empty list is cached too, so a failed load is not retried in this process.
            _cached = loaded;
            return loaded;
        }
    }

    private static IReadOnlyList<StyleProfile>? _cached;

    private static void ExtractEmbedded(string directory)
    {
        Directory.CreateDirectory(directory);
        var assembly = Assembly.GetExecutingAssembly();
        foreach (var name in assembly.GetManifestResourceNames())
        {
            if (!name.StartsWith(ResourcePrefix, StringComparison.Ordinal)) continue;
            using var stream = assembly.GetManifestResourceStream(name);
            if (stream is null) continue;
            // The file name is the resource name with the prefix removed, e.g.
            // "tgt.screenreader.styles.x.json" becomes "x.json".
            using var file = File.Create(Path.Combine(directory, name[ResourcePrefix.Length..]));
            stream.CopyTo(file);
        }
    }
}
