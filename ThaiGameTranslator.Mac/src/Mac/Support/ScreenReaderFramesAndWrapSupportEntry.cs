using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.ScreenReader;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Screen reader self-test that never grabs the screen: Capture serves a saved frame and OCR is a fixture.
/// <list type="number">
/// <item><b>frames-purged</b>: at launch, leftover <c>s{id}-poll*.png</c> frames and <c>once-*.png</c> files
/// older than 5 min go while fresh ballots and other files stay; poll frames are gone once the controller is
/// disposed and after the next launch. Only file names and counts reach the log.</item>
/// <item><b>preview-thai-word-wrap</b>: the preview shows the Thai result with U+200B breaks so no line starts
/// mid-word, while the raw result text stays unchanged.</item>
/// </list>
/// </summary>
public sealed class ScreenReaderFramesAndWrapSupportEntry : ISupportEntry
{
    private int _failures;
    private MacAppHost? _host;
    private string _prefix = "";

    public string Flag => "--screen-reader-p6-selftest";

    private void Log(string line) => _host!.Logger.Info(_prefix + line);

    private void Check(string name, bool ok, string evidence)
    {
        if (!ok) _failures++;
        Log($"{(ok ? "PASS" : "FAIL")} {name}: {evidence}");
    }

    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        _host = host;
        var marker = VoiceSelfTestLog.Arg(args, "marker") ?? "s6" + DateTime.Now.ToString("HHmmss");
        _prefix = $"[mac-screen-reader] p6-selftest {marker} ";
        var dir = Path.Combine(Path.GetTempPath(), "tgt-sr-p6", marker);
        Directory.CreateDirectory(dir);
        Log($"start out={dir}");

        // Each step is isolated, so a crash in the purge step still lets the wrap step run.
        foreach (var step in new Func<Task>[] { () => FramesPurgeAsync(dir), () => { PreviewThaiWrap(); return Task.CompletedTask; } })
        {
            try { await step(); }
            catch (Exception ex) { Check("step-crashed", false, ex.ToString()); }
        }

        Log($"done failures={_failures}");
        try { Directory.Delete(dir, true); } catch { }
        return _failures;
    }

    private async Task FramesPurgeAsync(string dir)
    {
        var cache = Path.Combine(dir, "cache");
        var frames = Path.Combine(cache, "frames");
        Directory.CreateDirectory(frames);
        // Writes only a 4-byte PNG signature and backdates the write time, so the purge decides on
        // name and age alone.
        string WriteAgedFile(string name, TimeSpan age)
        {
            var p = Path.Combine(frames, name);
            File.WriteAllBytes(p, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            File.SetLastWriteTimeUtc(p, DateTime.UtcNow - age);
            return p;
        }
        // Leftover poll frames must go at launch regardless of age, including the fresh s1 frame.
        var leftovers = new[] { WriteAgedFile("s3-poll0.png", TimeSpan.FromHours(5)), WriteAgedFile("s3-poll1.png", TimeSpan.FromHours(5)), WriteAgedFile("s1-poll0.png", TimeSpan.Zero) };
        // 30 minutes is past the 5-minute limit for once-*.png files.
        var oldOnce = WriteAgedFile("once-0123.png", TimeSpan.FromMinutes(30));
        var freshBallot = WriteAgedFile("ballot-4567.png", TimeSpan.Zero);         // a fresh ballot must survive the launch purge
        // Old but matching no purge pattern, so it must survive.
        var unrelated = WriteAgedFile("keep-me.txt", TimeSpan.FromHours(5));

        var controller = new MacScreenReaderController(new MacSpeechService(), cache, _host!.Logger.Info);
        // Triggers the launch purge that launchOk inspects.
        controller.EnsureCachesLoaded();
        var launchOk = leftovers.All(p => !File.Exists(p)) && !File.Exists(oldOnce)
            && File.Exists(freshBallot) && File.Exists(unrelated);
        var still = ScreenReaderWatchSupportEntry.Png(Path.Combine(dir, "watch.png"), 600, 120, false);
        Task<ScreenReaderFrame> CopyStillFrame(NativeRect rect, string outPath, CancellationToken _)
        {
            File.Copy(still, outPath, true);
            return Task.FromResult(new ScreenReaderFrame(outPath, "static-digest", 600, 120, 1.0, rect, 0));
        }
        controller.Capture = CopyStillFrame;
        controller.Ocr = (_, _, _) => Task.FromResult<IReadOnlyList<NativeOcrRegion>>(Array.Empty<NativeOcrRegion>());

        controller.StartRegionWatch(new NativeRect(100, 100, 600, 120), null);
        // Long enough for the watch to write at least one poll frame. The check requires polls to
        // be non-empty.
        await Task.Delay(900);
        var polls = Directory.GetFiles(frames, "s*-poll*.png").Select(Path.GetFileName).ToArray();
        controller.Dispose();
        // Sampled right after Dispose. Poll frames must already be gone, not left for a delayed
        // delete.
        var afterDispose = Directory.GetFiles(frames, "s*-poll*.png").Length;
        // The listing taken after this wait is only logged, not checked.
        await Task.Delay(600);
        var delayed = Directory.GetFiles(frames, "s*-poll*.png").Select(Path.GetFileName).ToArray();
        // The launch pass runs once per controller; a NEW controller proves the next launch
        var relaunch = new MacScreenReaderController(new MacSpeechService(), cache, _host.Logger.Info);
        // Any poll frames left by the first controller must be gone after this second launch pass.
        relaunch.EnsureCachesLoaded();
        var afterNextLaunch = Directory.GetFiles(frames, "s*-poll*.png").Length;
        relaunch.Dispose();

        Check("frames-purged", launchOk && polls.Length > 0 && afterDispose == 0 && afterNextLaunch == 0,
            $"launch: leftover poll frames removed={leftovers.All(p => !File.Exists(p))} once>5min removed={!File.Exists(oldOnce)} " +
            $"fresh ballot kept={File.Exists(freshBallot)} other files kept={File.Exists(unrelated)}; " +
            $"watch wrote [{string.Join(",", polls)}] → quit (Dispose) left {afterDispose} " +
            $"(before: all kept, the 3 s delayed delete never ran); 600 ms later [{string.Join(",", delayed)}]; next launch left {afterNextLaunch}");
    }

    /// <summary>
    /// The preview's real wrapping at 320 pt: the displayed text carries the U+200B breaks and wraps over at
    /// least two lines with no line starting mid-word, while the raw text stays as given and would break
    /// mid-word or overflow.
    /// </summary>
    private void PreviewThaiWrap()
    {
        MainWindow? window = null;
        try
        {
            window = new MainWindow(_host!) { ProbeMode = true };
            var view = window.Views.OfType<ScreenReaderModeView>().Single();
            ((IShell)window).SelectMode("ScreenReader");
            // The same Thai literal is used below as the expected raw text, and as the displayed
            // text once U+200B is removed.
            view.SetPreviewResult("ระบบจะอ่านข้อความในกรอบที่เลือกแล้วแปลเป็นภาษาไทยให้โดยอัตโนมัติทุกครั้งที่ข้อความเปลี่ยน");
            var text = view.FindControl<Avalonia.Controls.TextBlock>("ResultText")!;
            var displayed = text.Text ?? string.Empty;
            var raw = view.PreviewResultRaw;
            // Measures both the displayed and the raw text at 320 pt in the TextBlock's own font
            // and size.
            var measured = ThaiWrapProbe.Measure(displayed,
                "ระบบจะอ่านข้อความในกรอบที่เลือกแล้วแปลเป็นภาษาไทยให้โดยอัตโนมัติทุกครั้งที่ข้อความเปลี่ยน",
                text.FontFamily, text.FontSize, 320);
            Check("preview-thai-word-wrap",
                raw == "ระบบจะอ่านข้อความในกรอบที่เลือกแล้วแปลเป็นภาษาไทยให้โดยอัตโนมัติทุกครั้งที่ข้อความเปลี่ยน" &&
                displayed.Replace("\u200B", "") == "ระบบจะอ่านข้อความในกรอบที่เลือกแล้วแปลเป็นภาษาไทยให้โดยอัตโนมัติทุกครั้งที่ข้อความเปลี่ยน" &&
                measured.DisplayLines >= 2 && measured.DisplayMidWord == 0 && measured.RawMidWordOrOverflow,
                $"raw kept={raw == "ระบบจะอ่านข้อความในกรอบที่เลือกแล้วแปลเป็นภาษาไทยให้โดยอัตโนมัติทุกครั้งที่ข้อความเปลี่ยน"}; " +
                $"display breaks={displayed.Count(ch => ch == '\u200B')}; at 320 pt, {text.FontSize:0} pt: " +
                $"with breaks {measured.DisplayLines} lines, mid-word line starts={measured.DisplayMidWord} [{measured.DisplayStarts}]; " +
                $"raw text {measured.RawLines} line(s), widest={measured.RawWidest:0} pt, mid-word starts={measured.RawMidWord} [{measured.RawStarts}] (before: that)");
        }
        finally
        {
            // Runs even if building the window or finding the view fails.
            window?.ReleaseServices();
        }
    }
}
