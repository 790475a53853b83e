/*
 * Shows MainWindow and selects each of the seven rail items in turn. Each selection must make that
 * mode active and leave exactly one visible child in ModeContentSlot. That child must be an
 * IModeView that lists the tag, and its title must show in the status bar. A second window on the
 * same data folder then has to open on the last mode selected.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Tokens;
using ThaiGameTranslator.Mac;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Tests.Views;

public class MainWindowTests
{
    /// <summary>
    /// The data folder comes from the test, so the second window can reuse the first one's folder.
    /// </summary>
    private static MacAppHost Host(string data) =>
        new(data, new ApiOptions { BaseUrl = "http://127.0.0.1:9/api/v1/" }, new InMemoryTokenStore(), null);

    [AvaloniaFact]
    public void Main_window_shows_each_mode_from_the_rail_and_reopens_on_the_last_one()
    {
        string data = Directory.CreateTempSubdirectory("tgt-main-").FullName;
        var window = new MainWindow(Host(data));
        window.Show();
        var rail = window.FindControl<ListBox>("ModeList")!;
        var slot = window.FindControl<Grid>("ModeContentSlot")!;
        var items = rail.Items.OfType<ListBoxItem>().ToList();
        Assert.Equal(["WindowCapture", "ScreenReader", "DocumentTranslate", "VideoTranslate", "Audio", "MeetingRecord", "LiveInterpreter"],
            items.Select(i => (string)i.Tag!));
        Assert.Equal("WindowCapture", window.ActiveModeTag);

        foreach (var item in items)
        {
            rail.SelectedItem = item;
            string tag = (string)item.Tag!;
            Assert.Equal(tag, window.ActiveModeTag);
            // Only one mode view may be visible at a time.
            var shown = Assert.Single(slot.Children, c => c.IsVisible);
            var view = Assert.IsAssignableFrom<IModeView>(shown);
            Assert.Contains(tag, view.ModeTags);
            Assert.Equal(view.TitleFor(tag), window.FindControl<TextBlock>("StatusModeText")!.Text);
        }

        window.Close();
        var again = new MainWindow(Host(data));
        // LiveInterpreter was the last item selected in the loop. A new window reading the same
        // folder restores it, so the choice is persisted there.
        Assert.Equal("LiveInterpreter", again.ActiveModeTag);
    }
}
