using Avalonia.Controls.ApplicationLifetimes;
using System.Reflection;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Document;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.ScreenReader;
using ThaiGameTranslator.Mac.Services.Voice;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// `--screenreader-fixes-selftest`. Each check logs PASS/FAIL with its evidence; the exit
/// code is the number of failed checks:
///   commands-registered               voice, document, screen-reader and capture commands.
///   voice-session-state-registered    VoiceSessionState in the context, not running.
///   document-palette-start            first เริ่ม palette row is "เริ่มแปล" / "จัดการเอกสาร".
///   announce-skipped-before-open      activation before the window opens skips one
///                                     announcement.
///   digest-ignores-subcell-flicker    a one-pixel change keeps the frame digest.
///   digest-sees-new-word              a new caption block changes it.
///   one-shot-keeps-loop-backoff       a one-shot read racing the periodic loop must NOT
///                                     overwrite the _lastFailedDigest the loop wrote meanwhile.
///   one-shot-no-backoff-side-effects  failing one-shots leave the redetect state and status
///                                     events alone.
/// </summary>
public sealed class ScreenReaderFixesSupportEntry : ISupportEntry
{
    public string Flag => "--screenreader-fixes-selftest";
    string _prefix = "";
    int _failures;
    MacAppHost _host = default!;

    void Log(string line) => _host.Logger.Info(_prefix + line);
    bool Check(string name, bool ok, string evidence)
    {
        // Every FAIL adds one, and RunAsync returns this count as the exit code, so zero means
        // every check passed.
        if (!ok) _failures++;
        Log($"{(ok ? "PASS" : "FAIL")} {name}: {evidence}");
        return ok;
    }

    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        _host = host;
        // With no marker argument the marker comes from the local time, so runs in different
        // seconds log under different prefixes and write to different default folders.
        string marker = VoiceSelfTestLog.Arg(args, "marker") ?? "s" + DateTime.Now.ToString("HHmmss");
        _prefix = $"[mac-screen-reader] fixes-selftest {marker} ";
        string dir = VoiceSelfTestLog.Arg(args, "out")
            ?? Path.Combine(Path.GetTempPath(), "tgt-sr-fixes", marker);
        Directory.CreateDirectory(dir);
        Log("start out=" + dir);

        // Each section is contained: a throw is recorded as a failed check and the
        // next section still runs.
        try { CommandsAndAnnouncement(host); }
        catch (Exception ex) { Check("commands-crashed", false, ex.ToString()); }
        try { ChangeDigest(dir); }
        catch (Exception ex) { Check("digest-crashed", false, ex.ToString()); }
        try { await OneShotReadLeavesBackoffAloneAsync(dir); }
        catch (Exception ex) { Check("backoff-crashed", false, ex.ToString()); }

        Log($"done failures={_failures}");
        return _failures;
    }

    void CommandsAndAnnouncement(MacAppHost host)
    {
        var w = new MainWindow(host) { ProbeMode = true };
        try
        {
            // Ordinal comparison, so an id differing only in case counts as missing.
            var ids = ((IShell)w).Commands.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
            var missing = new[]
            {
                "voice.start", "voice.stop", "voice.toggle-start-stop",
                "document.start", "document.toggle-start-stop",
                "screen-reader.start", "screen-reader.stop", "screen-reader.toggle-start-stop",
                "capture.debug-capture",
            }
            .Where(id => !ids.Contains(id)).ToList();
            Check("commands-registered", missing.Count == 0,
                $"missing=[{string.Join(",", missing)}] registered={ids.Count}");

            Check("voice-session-state-registered",
                w.Context.Get<IVoiceSessionState>() is VoiceSessionState { IsRunning: false },
                $"type={w.Context.Get<IVoiceSessionState>()?.GetType().Name ?? "null"} " +
                $"isRunning={w.Context.Get<IVoiceSessionState>()?.IsRunning}");

            var doc = w.Views.OfType<DocumentModeView>().FirstOrDefault();
            var row = doc?.PaletteCommands.FirstOrDefault(c => c.Title.StartsWith("เริ่ม", StringComparison.Ordinal));
            // The first row whose title starts with "เริ่ม" must be the start row, so it matches
            // in both title and subtitle.
            Check("document-palette-start", row is not null && row.Title == "เริ่มแปล" && row.Subtitle == "จัดการเอกสาร",
                $"first เริ่ม row=\"{row?.Title}\" / \"{row?.Subtitle}\" (Windows StartButton_Click → DocManageDocumentAsync)");

            var sr = w.Views.OfType<ScreenReaderModeView>().FirstOrDefault();
            if (sr is null) { Check("announce-skipped-before-open", false, "no screen-reader view"); return; }
            int skipped = sr.AnnouncementsSkipped;
            // Passes only if this activation adds exactly one skipped announcement while the
            // window is still hidden; the counter is read just before, so earlier skips don't
            // matter.
            sr.OnActivated("ScreenReader");
            Check("announce-skipped-before-open",
                sr.AnnouncementsSkipped == skipped + 1 && !w.IsVisible,
                $"skipped {skipped}→{sr.AnnouncementsSkipped} windowVisible={w.IsVisible} " +
                "(Windows returns before _initialized)");
        }
        finally { w.ReleaseServices(); }
    }

    static string WritePng(string path, Action<CgBitmap> draw)
    {
        // Every frame is 600x120 with a white fill, so the variants differ from one another only
        // by what draw adds.
        using var b = CgBitmap.Create(600, 120, opaque: true);
        b.FillAll(1, 1, 1);
        draw(b);
        File.WriteAllBytes(path, b.EncodePng());
        return path;
    }

    /// <summary>Eight 50px caption blocks.</summary>
    static void Caption(CgBitmap b)
    {
        // Blocks start at x=20 and step 70 px, so the last spans 510..560 and stays inside the 600
        // px width.
        for (int i = 0; i < 8; i++)
            b.Fill(20 + i * 70, 40, 50, 18, 0.1, 0.1, 0.1);
    }

    void ChangeDigest(string dir)
    {
        string a = WritePng(Path.Combine(dir, "a.png"), Caption);
        // A single near-white pixel on the white background: the image bytes change, but the
        // change sits well below the size of a caption block.
        string flicker = WritePng(Path.Combine(dir, "a-flicker.png"), b => { Caption(b); b.Fill(300, 100, 1, 1, 0.99, 0.99, 0.99); });
        // A 60x18 dark block on a second row at y=75, below the caption line at y=40..58, stands
        // for a newly shown word.
        string fresh = WritePng(Path.Combine(dir, "a-newword.png"), b => { Caption(b); b.Fill(20, 75, 60, 18, 0.1, 0.1, 0.1); });
        // An 8x6 mark in the bottom-right corner; its effect on the digest is only logged, not
        // checked, so either result passes.
        string arrow = WritePng(Path.Combine(dir, "a-arrow.png"), b => { Caption(b); b.Fill(575, 100, 8, 6, 0.1, 0.1, 0.1); });

        string? dA = ScreenReaderFrameDigest.TryCompute(a);
        string? dFlicker = ScreenReaderFrameDigest.TryCompute(flicker);
        string? dFresh = ScreenReaderFrameDigest.TryCompute(fresh);
        string? dArrow = ScreenReaderFrameDigest.TryCompute(arrow);

        // Without this the flicker check could pass simply because the two encoded PNGs were
        // byte-identical, rather than because the digest ignored the change.
        bool pngDiffers = !File.ReadAllBytes(a).SequenceEqual(File.ReadAllBytes(flicker));
        Check("digest-ignores-subcell-flicker", dA is not null && dA == dFlicker && pngDiffers,
            $"exactBytesDiffer={pngDiffers} d8(a)={dA} d8(flicker)={dFlicker}");
        Check("digest-sees-new-word", dA is not null && dFresh is not null && dA != dFresh,
            $"d8(a)={dA} d8(new word)={dFresh}");
        Log($"INFO digest small arrow 8x6 px changes d8: {dA != dArrow} ({dA} → {dArrow})");
    }

    async Task OneShotReadLeavesBackoffAloneAsync(string dir)
    {
        using var speech = new MacSpeechService();
        using var c = new MacScreenReaderController(speech, Path.Combine(dir, "cache"), _host.Logger.Info);

        string png = WritePng(Path.Combine(dir, "blank.png"), _ => { });
        // Count any status event the one-shot reads emit.
        int statusEvents = 0;
        c.WatchStatusChanged += _ => Interlocked.Increment(ref statusEvents);

        var loopFrame = new ScreenReaderFrame(png, "loop-digest-Y", 600, 120, 1,
            new NativeRect(0, 0, 600, 120), 0);

        bool raced = false;
        // The one-shot's own capture returns a DIFFERENT digest (both would be "new") …
        c.Capture = (_, path, _) =>
        {
            File.Copy(png, path, overwrite: true);
            return Task.FromResult(new ScreenReaderFrame(path, "once-digest-X", 600, 120, 1,
                new NativeRect(0, 0, 600, 120), 0));
        };
        // … and its OCR pass stands in for the window the mutable loop's awaited OCR opens.
        c.Ocr = async (path, _, ct) =>
        {
            // Only the first OCR pass on a path other than the blank png races, so the loop's
            // failing read runs once, while the one-shot is suspended in its own OCR await.
            if (!raced && !string.Equals(path, png))
            {
                raced = true;
                // The loop frame's digest differs from the one-shot's, so the only way
                // _lastFailedDigest can end as "loop-digest-Y" is if the one-shot leaves the field
                // alone after this write.
                await c.OcrBestAsync(loopFrame, ct, true);   // record a failure while we have the await
            }
            return Array.Empty<NativeOcrRegion>();
        };

        // Private loop state, read through reflection.
        var type = typeof(MacScreenReaderController);
        var lastFailed = type.GetField("_lastFailedDigest", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var attempts = type.GetField("_redetectAttempts", BindingFlags.NonPublic | BindingFlags.Instance)!;

        var region = new NativeRect(0, 0, 600, 120);
        await c.ReadOnceAsync(region, Path.Combine(dir, "once.png"));
        string? afterRead = (string?)lastFailed.GetValue(c);
        // Passes only if the race really ran and the loop's value survived; a one-shot that saved
        // the field before its read and restored it afterwards would wipe "loop-digest-Y".
        Check("one-shot-keeps-loop-backoff",
            raced && afterRead == "loop-digest-Y",
            $"loop failed its frame during the one-shot read; _lastFailedDigest after the read=\"{afterRead}\" " +
            "(the old save/restore put it back to its value from before the read)");

        // And a failing one-shot must leave the periodic-loop state completely untouched.
        for (int i = 0; i < 30; i++)
            await c.ReadOnceAsync(region);
        // Zero status events means the handler never fired for the racing loop read either, since
        // the counter has run since before the first one-shot.
        Check("one-shot-no-backoff-side-effects",
            (int)attempts.GetValue(c)! == 0 && !c.RegionLooksInvalid && statusEvents == 0,
            $"_redetectAttempts={attempts.GetValue(c)} regionLooksInvalid={c.RegionLooksInvalid} statusEvents={statusEvents}");
    }
}
