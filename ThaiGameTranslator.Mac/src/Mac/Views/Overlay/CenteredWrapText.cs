using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;

namespace ThaiGameTranslator.Mac.Views.Overlay;

/// <summary>
/// A centred, wrapping subtitle line. <see cref="PendingText"/> follows the settled text in its
/// own colour (the part still being recognised). Font and foreground are inherited by the line.
/// </summary>
public sealed class CenteredWrapText : ContentControl
{
    private readonly Run _text = new(string.Empty);
    private readonly Run _pending = new(string.Empty);

    public CenteredWrapText()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Content = new TextBlock
        {
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Inlines = new InlineCollection { _text, _pending },
        };
    }

    public string Text
    {
        get => _text.Text ?? string.Empty;
        set => _text.Text = value ?? string.Empty;
    }

    public string PendingText
    {
        get => _pending.Text ?? string.Empty;
        set => _pending.Text = value ?? string.Empty;
    }

    public IBrush? PendingForeground
    {
        get => _pending.Foreground;
        set => _pending.Foreground = value;
    }
}
