using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Tokens;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Support;

namespace ThaiGameTranslator.Tests.Support;

public class SupportEntryTests
{
    /// <summary>Runs one entry on a host over a fresh data folder; the exit code and the log.</summary>
    private static async Task<(int Code, string Log)> RunAsync(ISupportEntry entry, params string[] args)
    {
        string data = Directory.CreateTempSubdirectory("tgt-support-").FullName;
        var logger = new AppLogger(Path.Combine(data, "app.log"));
        var host = new MacAppHost(data, new ApiOptions { BaseUrl = "http://127.0.0.1:9/api/v1" }, new InMemoryTokenStore(), logger);
        Assert.True(entry.Matches(args));
        int code = await entry.RunAsync(host, args, null!);
        return (code, File.ReadAllText(logger.FilePath!));
    }

    [Fact]
    public async Task Document_scan_converts_a_file_to_the_format_asked()
    {
        string dir = Directory.CreateTempSubdirectory("tgt-docscan-").FullName;
        string file = Path.Combine(dir, "story.txt");
        File.WriteAllText(file, "Chapter one\n\nThe ship left the harbour at dawn.\n\nChapter two\n\nThe storm came at night.");
        var (code, log) = await RunAsync(new DocumentScanSupportEntry(), "--document-scan", file, "--format", "docx");
        Assert.True(code == 0, log);
        string output = Path.Combine(dir, "story_converted.docx");
        using var docx = System.IO.Compression.ZipFile.OpenRead(output);
        using var body = new StreamReader(docx.GetEntry("word/document.xml")!.Open());
        Assert.Contains("The storm came at night.", body.ReadToEnd());
    }

    [Fact]
    public async Task Document_scan_without_its_file_exits_2()
    {
        var (code, _) = await RunAsync(new DocumentScanSupportEntry(), "--document-scan", "/nonexistent/missing.pdf");
        Assert.Equal(2, code);
    }
}
