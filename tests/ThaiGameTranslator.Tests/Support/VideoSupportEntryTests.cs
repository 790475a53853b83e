/*
 * Uses ffmpeg to make a three-second H.264 clip, then finds the one support entry that matches
 * "--video-p5-selftest" and runs it on that clip. The host's API address is loopback port 9. The
 * test checks that the entry exits with 0 and logs the busy-after-picker check as passed.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Tokens;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Tests.MacServices;
using MacApp = ThaiGameTranslator.Mac.App;

namespace ThaiGameTranslator.Tests.Support;

[Collection(MacDataFolders.Name)]
public class VideoSupportEntryTests
{
    [AvaloniaFact]
    public Task Video_p5_selftest_passes_on_a_clip() => MacDataFolders.InTempAsync(async config =>
    {
        string clip = Path.Combine(config, "clip.mp4");
        using (var ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25",
                   "-f", "lavfi", "-i", "sine=frequency=440", "-t", "3", "-shortest", "-c:v", "libx264", "-c:a", "aac", clip]))
            await ffmpeg!.WaitForExitAsync();
        string[] args = ["--video-p5-selftest", "clip=" + clip];
        // Single throws unless exactly one discovered entry matches these arguments.
        var entry = MacApp.DiscoverSupportEntries().Single(e => e.Matches(args));
        var logger = new AppLogger(Path.Combine(config, "app.log"));
        var host = new MacAppHost(Path.Combine(config, "data"), new ApiOptions { BaseUrl = "http://127.0.0.1:9/api/v1" },
            new InMemoryTokenStore(), logger);

        // The log file's full text is the failure message when the exit code is not 0.
        int code = await entry.RunAsync(host, args, null!);

        string log = File.ReadAllText(logger.FilePath!);
        Assert.True(code == 0, log);
        Assert.Contains("p5 check busy-after-picker: PASS", log);
    });
}
