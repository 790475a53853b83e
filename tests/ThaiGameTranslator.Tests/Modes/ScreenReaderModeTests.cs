using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using ThaiGameTranslator.Core.Services.ScreenReader;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Stubs.Backend;
using ThaiGameTranslator.Tests.MacServices;
using ThaiGameTranslator.Tests.TgtHelper;

namespace ThaiGameTranslator.Tests.Modes;

[Collection(MacDataFolders.Name)]
public class ScreenReaderModeTests
{
    /// <summary>
    /// The sample line is translated in the preview; then a watched region with the same line is
    /// read, translated and voiced by the cloud voice, whose clip is kept for the next time the line
    /// comes (playing it needs macOS's audio, which this machine does not have).
    /// </summary>
    [AvaloniaFact]
    public async Task Previews_a_sample_line_then_reads_it_from_a_watched_region_into_the_cloud_voice()
    {
        using var x = new XScreen();
        MacHelper.Shared.Dispose(); // the shared helper restarts on this display
        try
        {
            await using var shell = await ModeShell.StartAsync();
            shell.Window.SelectMode("ScreenReader");
            var view = shell.View<ScreenReaderModeView>();
            var sample = view.GetLogicalDescendants().OfType<Button>().First(b => b.Content is "Hi, how are you?");
            sample.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var expected = "แปล:Hi, how are you?";
            Assert.True(await ModeShell.WaitAsync(() => view.PreviewResultRaw == expected), view.PreviewResultRaw + "\n" + shell.LogTail());

            var window = await x.ShowTextAsync(MacHelper.Shared, "Hi, how are you?", "game");
            shell.Host.Settings.ScreenReaderVoice = ScreenReaderVoiceChoice.ToSetting(ScreenReaderVoiceChoice.HdFemale);
            view.StartWatch(new Rect(window.Bounds.X, window.Bounds.Y, window.Bounds.Width, window.Bounds.Height));
            var audio = Path.Combine(shell.Host.DataDirectory, "cache", "screen-reader", "audio");
            Assert.True(await ModeShell.WaitAsync(() => Directory.Exists(audio) && Directory.GetFiles(audio).Length > 0, 60), shell.LogTail());
            Assert.Equal(TextRoutes.Speech(expected), File.ReadAllBytes(Directory.GetFiles(audio).Single()));
            view.StopWatch();
            Assert.False(view.ControllerForTest.IsWatching);
        }
        finally { MacHelper.Shared.Dispose(); }
    }
}
