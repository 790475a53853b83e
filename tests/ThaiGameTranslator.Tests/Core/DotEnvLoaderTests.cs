/*
 * Checks DotEnvLoader.LoadFile against a temp .env file and reads the results back from real
 * process environment variables. Key names carry a random per-run part, so they do not collide
 * with existing variables or with other runs.
 */
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.Tests.Core;

public class DotEnvLoaderTests
{
    [Fact]
    public void Load_file_parses_quotes_exports_and_comments_and_keeps_existing_env()
    {
        // Eight upper-cased hex characters from a new GUID.
        var id = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        string K(string name) => $"TGT_TEST_{id}_{name}";
        var path = Path.Combine(Directory.CreateTempSubdirectory("tgt-env-").FullName, ".env");
        // The lines cover a comment, an unquoted value with a trailing comment to cut, an export
        // prefix with a quoted value whose "#" is kept, a key already set in the environment, and
        // a line with no "=".
        File.WriteAllLines(path,
        [
            "# comment",
            $"{K("PLAIN")}=value # trailing",
            $"export {K("QUOTED")}=\"a # kept\"",
            $"{K("KEPT")}=from-file",
            "not a pair",
        ]);
        Environment.SetEnvironmentVariable(K("KEPT"), "from-env");

        var result = DotEnvLoader.LoadFile(path);

        Assert.True(result.FileExists);
        Assert.Equal(new[] { K("PLAIN"), K("QUOTED") }, result.LoadedKeys);
        // Two of the three lines that are not loaded count as skipped.
        Assert.Equal(2, result.SkippedCount);
        Assert.Equal("value", Environment.GetEnvironmentVariable(K("PLAIN")));
        Assert.Equal("a # kept", Environment.GetEnvironmentVariable(K("QUOTED")));
        Assert.Equal("from-env", Environment.GetEnvironmentVariable(K("KEPT")));

        Assert.False(DotEnvLoader.LoadFile(path + ".missing").FileExists);
        // With overrideExisting all three pairs load, and KEPT is replaced by the file's value.
        Assert.Equal(3, DotEnvLoader.LoadFile(path, overrideExisting: true).LoadedCount);
        Assert.Equal("from-file", Environment.GetEnvironmentVariable(K("KEPT")));
    }
}
