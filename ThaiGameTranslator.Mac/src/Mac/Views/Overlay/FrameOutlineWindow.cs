using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ThaiGameTranslator.Mac.Services.Overlay;

namespace ThaiGameTranslator.Mac.Views.Overlay;

/// <summary>
/// The outline drawn around the region being read, with a status label above it whose colour
/// follows the phase (reading, translating, error, done). Click-through and left out of captures.
/// </summary>
public sealed class FrameOutlineWindow : OverlayWindowBase
{
    /// <summary>Space around the region: the outline sits this far out on the left, right and bottom.</summary>
    private const double Margin = 12;
    /// <summary>Room above the region for the label.</summary>
    private const double LabelBand = 40;

    private readonly Border _outline;
    private readonly Border _labelPill;
    private readonly TextBlock _label;

    public FrameOutlineWindow(Action<string>? log = null)
        : base(MacOverlayStyle.PassiveOverlay, log, "Frame outline")
    {
        _label = new TextBlock { Foreground = Brushes.White, FontSize = 13, FontFamily = OverlayTheme.ResolveFont(null) };
        _labelPill = new Border
        {
            Child = _label,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 4),
            IsVisible = false,
        };
        _outline = new Border { BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(6) };
        Canvas.SetLeft(_labelPill, Margin);
        Canvas.SetTop(_labelPill, 4);
        Canvas.SetLeft(_outline, Margin - 2);
        Canvas.SetTop(_outline, LabelBand - 2);
        Content = new Canvas { Children = { _outline, _labelPill } };
        SetPhase(FramePhase.Ocr, null);
    }

    /// <summary>The region outlined, in global coordinates.</summary>
    public Rect TargetRect { get; private set; }

    /// <summary>Outlines <paramref name="target"/> and shows the window; a null label keeps the current text.</summary>
    public void ShowAt(Rect target, string? label = null)
    {
        if (label != null) SetLabel(label);
        Move(target);
        ShowOverlay();
    }

    public void Move(Rect target)
    {
        TargetRect = target;
        _outline.Width = target.Width + 4;
        _outline.Height = target.Height + 4;
        PlaceAt(new Rect(target.X - Margin, target.Y - LabelBand, target.Width + 2 * Margin, target.Height + LabelBand + Margin));
    }

    /// <summary>Colours the frame for <paramref name="phase"/>; a null message keeps the current text.</summary>
    public void SetPhase(FramePhase phase, string? message)
    {
        string color = phase switch
        {
            FramePhase.Translate => "#A78BFA",
            FramePhase.Error => "#F87171",
            FramePhase.Done => "#34D399",
            _ => "#38BDF8",
        };
        _outline.BorderBrush = OverlayTheme.Solid(color);
        _labelPill.Background = OverlayTheme.Solid("#E60B1220");
        _labelPill.BorderBrush = OverlayTheme.Solid(color);
        _labelPill.BorderThickness = new Thickness(1);
        if (message != null) SetLabel(message);
    }

    public void HideFrame() => HideOverlay();

    private void SetLabel(string text)
    {
        _label.Text = text;
        _labelPill.IsVisible = text.Length > 0;
    }
}
