using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Styling;

namespace ThaiGameTranslator.Mac;

/// <summary>The shell's mode-switch entrance.</summary>
internal static class ShellTransitions
{
    private static readonly Animation Entrance = new()
    {
        Duration = TimeSpan.FromMilliseconds(180),
        Easing = new CubicEaseOut(),
        Children =
        {
            new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(Visual.OpacityProperty, 0d) } },
            new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(Visual.OpacityProperty, 1d) } },
        },
    };

    /// <summary>The body now shown in <paramref name="slot"/> fades in to full opacity; the
    /// hidden ones are left as they are.</summary>
    public static void StartEntrance(Panel slot)
    {
        foreach (var body in slot.Children.Where(c => c.IsVisible))
        {
            body.Opacity = 1;
            _ = Entrance.RunAsync(body);
        }
    }
}
