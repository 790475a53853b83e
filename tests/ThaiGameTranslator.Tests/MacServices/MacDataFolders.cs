namespace ThaiGameTranslator.Tests.MacServices;

/// <summary>
/// Tests that move the user's config and local data folders or DISPLAY (process-wide environment) run in this
/// collection, one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class MacDataFolders
{
    public const string Name = "Mac data folders";

    /// <summary>Points the config folder (app data) and the local data folder at fresh temp folders; hands the config folder.</summary>
    public static T InTemp<T>(Func<string, T> body) => InTempAsync(config => Task.FromResult(body(config))).GetAwaiter().GetResult();

    /// <summary>As <see cref="InTemp{T}"/>, keeping the folders moved until the body's task ends.</summary>
    public static async Task<T> InTempAsync<T>(Func<string, Task<T>> body)
    {
        string root = Directory.CreateTempSubdirectory("tgt-host-").FullName;
        string config = Directory.CreateDirectory(Path.Combine(root, "config")).FullName;
        string local = Directory.CreateDirectory(Path.Combine(root, "local")).FullName;
        string? configBefore = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        string? localBefore = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
        try { return await body(config); }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configBefore);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", localBefore);
            try { Directory.Delete(root, recursive: true); } catch (IOException) { }
        }
    }

    public static Task InTempAsync(Func<string, Task> body) => InTempAsync(async config => { await body(config); return 0; });
}
