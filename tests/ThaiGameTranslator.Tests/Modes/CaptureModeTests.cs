/*
 * Drives the capture mode view in a headless Avalonia session. The first test uses a real X screen
 * and the shared native helper: it shows a text window through XScreen and builds a MacScreenInfo
 * from the helper's only display. It then starts a capture run over the window's bounds and waits
 * for the translation overlay to show the translated line. The second test pairs with the running
 * browser bridge server over HTTP, as an extension would. It then waits for the extension chip's
 * tooltip to show the connected detail.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Tests.MacServices;
using ThaiGameTranslator.Tests.TgtHelper;

namespace ThaiGameTranslator.Tests.Modes;

[Collection(MacDataFolders.Name)]
public class CaptureModeTests
{
    /// <summary>
    /// Off macOS the view's own display list is empty, so the test hands the capture run the X
    /// display the helper reports, as the region selector would.
    /// </summary>
    [AvaloniaFact]
    public async Task A_region_run_reads_the_screen_and_shows_the_translation_over_it()
    {
        // x is declared first, so it is disposed last, after the finally has disposed the helper
        // that ran on its display.
        using var x = new XScreen();
        MacHelper.Shared.Dispose(); // the shared helper restarts on this display
        try
        {
            await using var shell = await ModeShell.StartAsync();
            shell.Window.SelectMode("WindowCapture");
            var view = shell.View<CaptureModeView>();
            var window = await x.ShowTextAsync(MacHelper.Shared, "Good morning", "game");
            // Single throws unless the helper reports exactly one display.
            var d = (await MacHelper.Shared.GetDisplaysAsync()).Single();
            var frame = new Rect(d.Bounds.X, d.Bounds.Y, d.Bounds.Width, d.Bounds.Height);
            var screen = new MacScreenInfo(0, d.Id, d.Name ?? "X", true, frame, frame, d.Scale);
            // The region is the shown window's bounds, so the run reads only the window holding
            // "Good morning".
            var region = new Rect(window.Bounds.X, window.Bounds.Y, window.Bounds.Width, window.Bounds.Height);
            // First throws if no target is a screen.
            var target = view.TargetsForTest.First(t => t.IsScreen);

            // The settings are lambdas, so the run reads the style, font and capture mode from the
            // view's controls when it calls them. The language is "th", the size is 16, and the
            // font falls back to Thonburi when none is selected.
            view.RunForTest.Start(new CaptureRunSpec(target, 0, null, region, screen, false, window.Pid, "game"),
                new CaptureRunSettings(() => (StyleProfile)view.StyleCombo.SelectedItem!, () => "th",
                    () => view.FontCombo.SelectedItem as string ?? "Thonburi", () => 16, () => view.CaptureMode));

            var overlay = MacOverlayWindows.Translation;
            // The wait is up to 60 seconds. A failure message joins every overlay item's text and
            // the app log tail.
            Assert.True(await ModeShell.WaitAsync(() => overlay.IsVisible && overlay.Items.Any(i => i.Text.Contains("แปล:Good morning")), 60),
                string.Join(" | ", overlay.Items.Select(i => i.Text)) + "\n" + shell.LogTail());
            // Stop stays enabled while the run is active. StopAllAsync must end the run before the
            // last assertion.
            Assert.True(view.StopEnabledForTest);
            await view.StopAllAsync("test");
            Assert.False(view.RunForTest.IsRunning);
        }
        finally { MacHelper.Shared.Dispose(); }
    }

    /// <summary>The extension pairs as a browser extension does: hello, auto-pair, then status with its token.</summary>
    [AvaloniaFact]
    public async Task The_extension_chip_shows_the_bridge_connected_once_the_extension_pairs()
    {
        await using var shell = await ModeShell.StartAsync();
        shell.Window.SelectMode("WindowCapture");
        var chip = shell.View<CaptureModeView>().ExtensionChipView;
        var bridge = MacIntegrations.Bridge!;
        // The server starts in the background, so requests are only sent once IsRunning holds.
        Assert.True(await ModeShell.WaitAsync(() => bridge.Server.IsRunning));
        using var http = new HttpClient { BaseAddress = new Uri(bridge.Server.BridgeUrl) };
        // The Origin header goes on every request. The same extension id appears in the pair body
        // and later in X-TGT-Extension-Id.
        http.DefaultRequestHeaders.Add("Origin", "chrome-extension://abcdefghijklmnopabcdefghijklmnop");
        (await http.GetAsync("/browser-bridge/hello")).EnsureSuccessStatusCode();
        var pair = await http.PostAsync("/browser-bridge/auto-pair", new StringContent(
            """{"extension_id":"abcdefghijklmnopabcdefghijklmnop","browser":"Brave","source":"auto_bridge"}""", System.Text.Encoding.UTF8, "application/json"));
        // The session token is read from the pair answer's "token" field; the null-forgiving
        // accesses throw if it is missing.
        var token = System.Text.Json.Nodes.JsonNode.Parse(await pair.Content.ReadAsStringAsync())!["token"]!.GetValue<string>();
        http.DefaultRequestHeaders.Add("X-TGT-Session", token);
        http.DefaultRequestHeaders.Add("X-TGT-Extension-Id", "abcdefghijklmnopabcdefghijklmnop");
        (await http.GetAsync("/browser-bridge/status")).EnsureSuccessStatusCode();

        // The expected tooltip comes from ExtensionChipPresenter.Map, so the test follows the
        // presenter's wording rather than a literal.
        var connected = ExtensionChipPresenter.Map(ExtensionUiState.Connected).Detail;
        Assert.True(await ModeShell.WaitAsync(() => ToolTip.GetTip(chip) as string == connected, 10), ToolTip.GetTip(chip) + "\n" + shell.LogTail());
    }
}
