namespace ThaiGameTranslator.App.Services;

using System.Text.Json;

/// <summary>
/// Reads <c>version.json</c> once at startup and caches the marketing version + build number.
///
/// Resolution order:
///   1. <c>version.json</c> next to the executable (clean installed bundle).
///   2. The currently-executing assembly's version (fallback for dev loops where the file
///      hasn't been regenerated yet).
///   3. <c>"0.0.0"</c> — only if both of the above are missing.
///
/// Channel and platform/arch come from the file too so the overlay never has to recompute
/// them per request.
/// </summary>
public sealed class AppVersionInfo
{
    public string Version     { get; }
    public int    BuildNumber { get; }
    public string Channel     { get; }
    public string Platform    { get; }
    public string Arch        { get; }

    public AppVersionInfo(string baseDir, ThaiGameTranslator.Core.Services.AppLogger? logger = null)
    {
        string version  = "0.0.0";
        int buildNumber = 0;
        string channel  = "stable";
        string platform = "windows";
        string arch     = "x64";

        // 1. version.json next to the executable
        try
        {
            var path = Path.Combine(baseDir, "version.json");
            if (File.Exists(path))
            {
                var raw = File.ReadAllText(path);
                var doc = JsonSerializer.Deserialize<VersionFileShape>(raw, JsonOpts);
                if (doc is not null)
                {
                    if (!string.IsNullOrWhiteSpace(doc.Version))     version     = doc.Version!;
                    if (doc.BuildNumber is int b)                    buildNumber = b;
                    if (!string.IsNullOrWhiteSpace(doc.Channel))     channel     = doc.Channel!;
                    if (!string.IsNullOrWhiteSpace(doc.Platform))    platform    = doc.Platform!;
                    if (!string.IsNullOrWhiteSpace(doc.Arch))        arch        = doc.Arch!;
                }
            }
            else
            {
                logger?.Warn("[version-info] version.json missing at " + path);
            }
        }
        catch (Exception ex)
        {
            logger?.Warn("[version-info] read_failed err=" + ex.Message);
        }

        // 2. Assembly fallback. The VERSION file at repo root is also a valid source — but right
        //    now there's no MSBuild task copying it into <Version>, so the safest fallback is the
        //    compiled assembly version itself.
        if (version == "0.0.0")
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (asm is not null)
                    version = $"{asm.Major}.{asm.Minor}.{asm.Build}";
            }
            catch { /* defensive — keep the 0.0.0 placeholder */ }
        }

        Version     = version;
        BuildNumber = buildNumber;
        // Lowercased so file values compare the same whatever their case.
        Channel     = channel.ToLowerInvariant();
        Platform    = platform.ToLowerInvariant();
        Arch        = arch.ToLowerInvariant();
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private sealed class VersionFileShape
    {
        [System.Text.Json.Serialization.JsonPropertyName("version")]     public string? Version     { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("buildNumber")] public int?    BuildNumber { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("channel")]     public string? Channel     { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("platform")]    public string? Platform    { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("arch")]        public string? Arch        { get; set; }
    }
}
