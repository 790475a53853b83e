/*
 * Tests the app's MacHelper client against the helper binary placed beside the app. The first test
 * checks the hello reply: the helper's path, the test process as its parent, its own different pid
 * and a non-empty OS string. The other two run only where Xvfb is on PATH. They use XScreen to
 * open a real X window, then check window listing and the frontmost window. Last, they capture a
 * screen region, read its text by OCR and capture again with the first digest to get an unchanged
 * reply.
 */
using ThaiGameTranslator.Mac.Services.Native;

using ThaiGameTranslator.Tests.MacServices;

namespace ThaiGameTranslator.Tests.TgtHelper;

/// <summary>The app's own MacHelper against the tgt-helper stand-in that the build puts beside it.</summary>
[Collection(MacDataFolders.Name)]
public class TgtHelperTests
{
    [Fact]
    public async Task Hello_comes_from_the_helper_beside_the_app()
    {
        using var helper = new MacHelper();
        NativeHello hello = await helper.HelloAsync();
        // The path the helper reports must be the one FindHelperBinary resolves, so the client
        // started the binary beside the app.
        Assert.Equal(MacHelper.FindHelperBinary(), hello.HelperPath);
        Assert.Equal(Environment.ProcessId, hello.ParentPid);
        // The helper runs as a child process, so it reports the test process as its parent and has
        // its own pid.
        Assert.NotEqual(Environment.ProcessId, hello.Pid);
        Assert.NotEmpty(hello.Os);
    }

    [XvfbFact]
    public async Task Windows_lists_the_X_window_and_frontmost_is_it()
    {
        using var screen = new XScreen();
        using var helper = new MacHelper();
        NativeWindow window = await screen.ShowTextAsync(helper, "Hello", "tgt windows");
        // (40, 60) is the geometry that ShowTextAsync passes to the display program.
        Assert.Equal((40d, 60d), (window.Bounds.X, window.Bounds.Y));
        Assert.True(window.IsOnScreen);
        Assert.Equal(window.Id, (await helper.GetFrontmostAsync()).WindowId);
    }

    [XvfbFact]
    public async Task Capture_of_a_screen_region_reads_its_text_back()
    {
        using var screen = new XScreen();
        using var helper = new MacHelper();
        NativeWindow window = await screen.ShowTextAsync(helper, "Quick brown fox 42", "tgt text");
        // The rect starts 20 px left of and above the window at (40, 60) and is 40 px larger each
        // way, so it has a 20 px margin on every side. For a 300x50 window that is 20,40,340,90,
        // covering x 20..360 and y 40..130.
        var request = new NativeCaptureRequest { Rect = new NativeRect(20, 40, window.Bounds.Width + 40, window.Bounds.Height + 40) };

        NativeCaptureOcrResult first = await helper.CaptureOcrAsync(request, NativeOcrOptions.ThaiEnglishAccurate);
        Assert.Equal(request.Rect, first.Capture!.Source);
        Assert.Equal("Quick brown fox 42", first.Ocr!.Text);
        // OCR boxes are relative to the captured image; ToGlobal maps them back to screen
        // coordinates so they can be compared with the window bounds.
        NativeRect line = first.Capture.ToGlobal(first.Ocr.Regions[0].Box);
        Assert.InRange(line.X, window.Bounds.X, window.Bounds.X + window.Bounds.Width);
        Assert.InRange(line.Y, window.Bounds.Y, window.Bounds.Y + window.Bounds.Height);
        Assert.Equal(["th-TH", "en-US"], first.Ocr.Languages);

        // Passing the previous digest with nothing changed on screen makes the helper report
        // Unchanged.
        NativeCaptureOcrResult again = await helper.CaptureOcrAsync(request, NativeOcrOptions.ThaiEnglishAccurate, first.Digest);
        Assert.True(again.Unchanged);
    }
}
