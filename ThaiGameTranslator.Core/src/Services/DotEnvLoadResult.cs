using System.Collections.Generic;

namespace ThaiGameTranslator.Core.Services
{
    /// <summary>
    /// Structured result of loading a .env file: which file was used, how many
    /// keys were loaded or skipped, and any warnings.
    /// </summary>
    public sealed record DotEnvLoadResult(
        string FilePath,
        bool FileExists,
        int LoadedCount,
        int SkippedCount,
        IReadOnlyList<string> LoadedKeys,
        IReadOnlyList<string> Warnings,
        IReadOnlyList<string> SearchedPaths);
}
