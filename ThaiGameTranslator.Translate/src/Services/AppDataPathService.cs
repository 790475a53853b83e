namespace ThaiGameTranslator.Translate.Services;

/// <summary>
/// Where the translator keeps its per-user data; the folder is created on first use.
/// </summary>
public sealed class AppDataPathService
{
    private readonly string _root;

    public AppDataPathService(string? rootOverride = null)
    {
        _root = rootOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ThaiGameTranslator");
    }

    /// <summary>Path of the translation memory SQLite file.</summary>
    public string GetDatabasePath()
    {
        Directory.CreateDirectory(_root);
        return Path.Combine(_root, "translation_memory.db");
    }
}
