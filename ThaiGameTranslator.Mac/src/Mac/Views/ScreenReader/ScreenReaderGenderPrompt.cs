using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using ThaiGameTranslator.Core.Services.ScreenReader;

namespace ThaiGameTranslator.Mac.Views.ScreenReader;

/// <summary>
/// Asks which voice a speaker gets when the name alone does not tell: a small window beside the
/// watched region with the name, the portrait when there is one, and male / female / unknown.
/// </summary>
public sealed class ScreenReaderGenderPrompt : Window
{
    /// <summary>
    /// Continuations run asynchronously, so the code awaiting in AskAsync does not run inline
    /// inside the button's Click or the Closed handler.
    /// </summary>
    private readonly TaskCompletionSource<SpeakerGender> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private ScreenReaderGenderPrompt(string name, string? portraitPng)
    {
        Title = "เสียงของตัวละคร";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        ShowInTaskbar = false;
        Topmost = true;
        var body = new StackPanel { Margin = new Thickness(16), Spacing = 10 };
        // A missing portrait file just leaves the image out.
        if (portraitPng != null && File.Exists(portraitPng))
            body.Children.Add(new Image { Source = new Bitmap(portraitPng), MaxWidth = 160, MaxHeight = 160 });
        body.Children.Add(new TextBlock { Text = $"“{name}” เป็นผู้ชายหรือผู้หญิง?", TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 260 });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var (label, gender) in new[] { ("ชาย", SpeakerGender.Male), ("หญิง", SpeakerGender.Female), ("ไม่ทราบ", SpeakerGender.Unknown) })
        {
            var button = new Button { Content = label };
            // Close then raises Closed, whose TrySetResult(Unknown) is ignored because the answer
            // is already set.
            button.Click += (_, _) => { _answer.TrySetResult(gender); Close(); };
            buttons.Children.Add(button);
        }
        body.Children.Add(buttons);
        Content = body;
        // Any close without a button press answers Unknown, and that includes a close caused by
        // cancellation.
        Closed += (_, _) => _answer.TrySetResult(SpeakerGender.Unknown);
    }

    /// <summary>The answer; closing the window or <paramref name="ct"/> running out gives Unknown.</summary>
    public static async Task<SpeakerGender> AskAsync(string name, string? portraitPng, Rect? near, Action<string>? log,
        CancellationToken ct)
    {
        var prompt = new ScreenReaderGenderPrompt(name, portraitPng);
        if (near is { } r)
        {
            prompt.WindowStartupLocation = WindowStartupLocation.Manual;
            // The prompt sits 12 px right of the region, top-aligned; the casts truncate, so Right
            // = 640.7 puts it at X 652.
            prompt.Position = new PixelPoint((int)(r.Right + 12), (int)r.Y);
        }
        // The token may fire on another thread, so Close is posted to the UI thread. Disposing the
        // registration after the await keeps a late cancel from touching the prompt.
        using var reg = ct.Register(() => Avalonia.Threading.Dispatcher.UIThread.Post(prompt.Close));
        prompt.Show();
        var gender = await prompt._answer.Task;
        log?.Invoke($"[mac-screen-reader][avatar] gender prompt \"{name}\" → {gender}");
        return gender;
    }
}
