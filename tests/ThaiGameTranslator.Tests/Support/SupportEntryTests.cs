using System.Reflection;
using Avalonia.Headless.XUnit;
using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Tokens;
using ThaiGameTranslator.Core.Services;
using MacApp = ThaiGameTranslator.Mac.App;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Support;
using ThaiGameTranslator.Tests.TgtHelper;

using ThaiGameTranslator.Tests.MacServices;

namespace ThaiGameTranslator.Tests.Support;

[Collection(MacDataFolders.Name)]
public class SupportEntryTests
{
    /// <summary>Finds the entry the launch selects through the app's own discovery and runs it on a
    /// host over a fresh data folder; the exit code and the log.</summary>
    private static async Task<(int Code, string Log)> RunAsync(params string[] args)
    {
        var entry = MacApp.DiscoverSupportEntries().Single(e => e.Matches(args));
        string data = Directory.CreateTempSubdirectory("tgt-support-").FullName;
        var logger = new AppLogger(Path.Combine(data, "app.log"));
        var host = new MacAppHost(data, new ApiOptions { BaseUrl = "http://127.0.0.1:9/api/v1" }, new InMemoryTokenStore(), logger);
        int code = await entry.RunAsync(host, args, null!);
        return (code, File.ReadAllText(logger.FilePath!));
    }

    [Fact]
    public void Every_flag_is_claimed_by_one_entry()
    {
        var entries = MacApp.DiscoverSupportEntries();
        Assert.NotEmpty(entries);
        Assert.Equal(entries.Count, entries.Select(e => e.Flag).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        foreach (var entry in entries)
        {
            // A value follows the flag, as the entries that take a path need.
            string[] args = [entry.Flag.ToUpperInvariant(), "/tmp/input"];
            Assert.Same(entry.GetType(), entries.Single(e => e.Matches(args)).GetType());
        }
        Assert.DoesNotContain(entries, e => e.Matches(["--document-scan"]) || e.Matches(["--no-such-flag"]));
    }

    [Fact]
    public async Task Document_scan_converts_a_file_to_the_format_asked()
    {
        string dir = Directory.CreateTempSubdirectory("tgt-docscan-").FullName;
        string file = Path.Combine(dir, "story.txt");
        File.WriteAllText(file, "Chapter one\n\nThe ship left the harbour at dawn.\n\nChapter two\n\nThe storm came at night.");
        var (code, log) = await RunAsync("--document-scan", file, "--format", "docx");
        Assert.True(code == 0, log);
        using var docx = System.IO.Compression.ZipFile.OpenRead(Path.Combine(dir, "story_converted.docx"));
        using var body = new StreamReader(docx.GetEntry("word/document.xml")!.Open());
        Assert.Contains("The storm came at night.", body.ReadToEnd());
    }

    [XvfbFact]
    public async Task Capture_selftest_with_a_window_title_runs_the_title_capture()
    {
        using var x = new XScreen();
        MacHelper.Shared.Dispose(); // the shared helper restarts on this display
        try
        {
            // The title run stops at its sign-in check (3); the verify run would have taken the title as its folder.
            var (code, _) = await RunAsync("--capture-selftest", "No Such Window Title").WaitAsync(TimeSpan.FromMinutes(1));
            Assert.Equal(3, code);
        }
        finally { MacHelper.Shared.Dispose(); }
    }

    [Fact]
    public async Task Document_scan_without_its_file_exits_2()
    {
        var (code, _) = await RunAsync("--document-scan", "/nonexistent/missing.pdf");
        Assert.Equal(2, code);
    }

    [AvaloniaFact]
    public Task Shell_checks_put_the_real_commands_back() => MacDataFolders.InTempAsync(async config =>
    {
        var host = new MacAppHost(Path.Combine(config, "data"), new ApiOptions { BaseUrl = "http://127.0.0.1:9/api/v1" },
            new InMemoryTokenStore(), null);
        var window = new MainWindow(host);
        var commands = (List<(string Id, string Title, Func<Task> Run)>)typeof(MainWindow)
            .GetField("_commands", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window)!;
        var before = commands.ToList();

        await ShellChromeChecks.RunAsync(host, window, "test");
        await ShellRoutingAndNoticeChecks.RunAsync(host, window, "test");
        window.ReleaseServices();

        Assert.All(before, c => Assert.Same(c.Run, commands.Single(n => n.Id == c.Id).Run));
        return 0;
    });
}
