/*
 * Draws translated text boxes and a speech subtitle card on one passive overlay window whose
 * controls take no pointer input. Items arrive through SetItems or SetItemsForCapture, and each
 * call stores a new list. Relayout then rebuilds every box on the canvas, scaling capture-pixel
 * coordinates to the window's size when capture dimensions are given. Changing Font, StyleOverride
 * or AutoFit, and every resize, rebuilds the boxes the same way; BuildItem picks a style, can
 * shrink the font through FitFontSize, and animates each box up from 95% scale. The subtitle card
 * uses the same Font settings, its fade is driven by _subtitleShown and a fade-out timer, and
 * LayoutSubtitle places it against the game bounds or an anchor rectangle.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Overlay.Models;

namespace ThaiGameTranslator.Mac.Views.Overlay;

/// <summary>
/// Mac overlay surface for translated text items and speech subtitles. The app controls
/// placement, font, and visual style.
/// </summary>
public sealed class TranslationOverlayWindow : OverlayWindowBase, IMacGameSubtitleSurface
{
    /// <summary>
    /// Holds one built control per overlay item; Relayout empties and refills it on every change.
    /// </summary>
    private readonly Canvas _itemsCanvas;
    /// <summary>
    /// Red frame around the whole window, visible only while SetDebugBounds is enabled.
    /// </summary>
    private readonly Border _windowBoundsBorder;
    private readonly Canvas _debugCanvas;
    /// <summary>
    /// Cyan rectangle marking the selected region in window-local coordinates; it sits inside
    /// _debugCanvas, so it hides with it.
    /// </summary>
    private readonly Border _selectedRegionRect;

    /// <summary>
    /// Replaced, never edited in place, by SetItems and SetItemsForCapture; Items exposes it
    /// read-only.
    /// </summary>
    private List<OverlayItem> _items = new();
    /// <summary>
    /// Pixel size of the capture that item coordinates refer to; zero means items are already in
    /// window units and Relayout keeps a scale of 1.
    /// </summary>
    private int _captureWidth;
    private int _captureHeight;

    private OverlayFontSettings? _font;
    private OverlayVisualStyle? _styleOverride;
    private bool _autoFit;

    public TranslationOverlayWindow(Action<string>? log = null)
        : base(MacOverlayStyle.PassiveOverlay, log, "Translation Overlay")
    {
        // Every layer below is also non-hit-testable, so no part of the overlay takes pointer
        // input.
        IsHitTestVisible = false;
        _itemsCanvas = new Canvas { IsHitTestVisible = false };
        _windowBoundsBorder = new Border
        {
            BorderBrush = OverlayTheme.Solid("#FFFF4040"),
            BorderThickness = new Thickness(2),
            IsVisible = false,
            IsHitTestVisible = false,
        };
        _selectedRegionRect = new Border
        {
            BorderBrush = OverlayTheme.Solid("#FF22D3EE"),
            BorderThickness = new Thickness(2),
            IsHitTestVisible = false,
        };
        _debugCanvas = new Canvas { IsVisible = false, IsHitTestVisible = false, Children = { _selectedRegionRect } };

        // The speech subtitle card: previous line above the current one, bottom-centred by
        // LayoutSubtitle and hidden until the first subtitle arrives.
        _previousLine = new CenteredWrapText
        {
            FontWeight = FontWeight.Normal,
            Foreground = OverlayTheme.Solid("#C8CBE3F0"),
            Opacity = 0.85,
            Effect = OverlayTheme.TextGlow("#000000", blur: 6, opacity: 0.75),
        };
        _currentLine = new CenteredWrapText
        {
            Foreground = Brushes.White,
            Margin = new Thickness(0, 6, 0, 0),
            Effect = OverlayTheme.TextGlow("#3B82F6", blur: 14, opacity: 0.92),
        };
        _subtitleOuter = new Border
        {
            MinHeight = 96,
            VerticalAlignment = VerticalAlignment.Bottom,
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1.5),
            BorderBrush = OverlayTheme.SpeechOuterBorder,
            Background = OverlayTheme.SpeechInnerBackground,
            BoxShadow = OverlayTheme.Glow("#3B82F6", 18, 0.4),
            Padding = new Thickness(32, 16),
            IsVisible = false,
            Opacity = 0,
            IsHitTestVisible = false,
            Child = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { _previousLine, _currentLine } },
        };

        // Grid children draw in order, so the subtitle card sits above the debug frames, which sit
        // above the item boxes.
        Content = new Grid
        {
            IsHitTestVisible = false,
            Children = { _itemsCanvas, _windowBoundsBorder, _debugCanvas, _subtitleOuter },
        };
        // A resize changes the capture-to-window scale and the card's room, so both the boxes and
        // the subtitle card are laid out again.
        SizeChanged += OnOverlaySizeChanged;
    }

    public OverlayFontSettings? Font
    {
        get => _font;
        set
        {
            _font = value;
            // Rebuilds all boxes at once, even when the value is unchanged.
            Relayout();
        }
    }

    public OverlayVisualStyle? StyleOverride
    {
        get => _styleOverride;
        set
        {
            _styleOverride = value;
            Relayout();
        }
    }

    public bool AutoFit
    {
        get => _autoFit;
        set
        {
            _autoFit = value;
            Relayout();
        }
    }

    /// <summary>
    /// Lower bound passed to FitFontSize; BuildItem caps it at the item's own size, so fitting
    /// never enlarges text.
    /// </summary>
    public double MinFontSize { get; set; } = 8.0;

    public IReadOnlyList<OverlayItem> Items => _items;

    /// <summary>
    /// Manga items are always MangaLight; other items get Debug when ShowBox is set and PremiumBlue
    /// otherwise.
    /// </summary>
    public static OverlayVisualStyle StyleOf(OverlayItem item)
    {
        if (!item.IsManga)
        {
            return item.ShowBox ? OverlayVisualStyle.Debug : OverlayVisualStyle.PremiumBlue;
        }

        return OverlayVisualStyle.MangaLight;
    }

    public void ShowOver(Rect globalBounds)
    {
        PlaceAt(globalBounds);
        ShowOverlay();
        Log?.Invoke($"[mac-overlay] overlay shown over {MacScreens.Format(globalBounds)} items={_items.Count}");
    }

    public void SetBounds(Rect globalBounds) => PlaceAt(globalBounds);

    public void SetItems(IEnumerable<OverlayItem>? items)
    {
        // ToList takes a snapshot of the sequence; null becomes an empty list, which clears the
        // canvas.
        _items = items?.ToList() ?? new List<OverlayItem>();
        // Zeroing the capture size makes Relayout use a scale of 1, treating item coordinates as
        // window units.
        _captureWidth = 0;
        _captureHeight = 0;
        Relayout();
    }

    public void SetItemsForCapture(
        IEnumerable<OverlayItem>? items,
        int capturePixelWidth,
        int capturePixelHeight)
    {
        _items = items?.ToList() ?? new List<OverlayItem>();
        // For example, a 2000×1000 capture on a 1000×500 window gives scales of 0.5, so an item at
        // X=400 is drawn at 200.
        _captureWidth = capturePixelWidth;
        _captureHeight = capturePixelHeight;
        Relayout();
    }

    public void ClearItems() => SetItems(null);

    /// <summary>
    /// Disabling only hides the frames; enabling without a region keeps the rectangle where it was
    /// last placed.
    /// </summary>
    public void SetDebugBounds(bool enabled, Rect? selectedLocal = null)
    {
        _windowBoundsBorder.IsVisible = enabled;
        _debugCanvas.IsVisible = enabled;

        if (enabled && selectedLocal is { } local)
        {
            Canvas.SetLeft(_selectedRegionRect, local.X);
            Canvas.SetTop(_selectedRegionRect, local.Y);
            // Sizes are held at 1 or more so an empty or inverted region still shows a visible
            // mark.
            _selectedRegionRect.Width = Math.Max(1, local.Width);
            _selectedRegionRect.Height = Math.Max(1, local.Height);
        }
    }

    private void OnOverlaySizeChanged(object? sender, SizeChangedEventArgs e)
    {
        Relayout();
        LayoutSubtitle();
    }

    private void Relayout()
    {
        // Clearing first means an empty item list leaves nothing drawn.
        _itemsCanvas.Children.Clear();

        if (_items.Count == 0)
        {
            return;
        }

        // Bounds is zero before the first layout pass, so the requested Width and Height stand in
        // until then.
        var boundsWidth = Bounds.Width > 0 ? Bounds.Width : Width;
        var boundsHeight = Bounds.Height > 0 ? Bounds.Height : Height;

        var scaleX = 1.0;
        var scaleY = 1.0;
        // If any of the four sizes is zero, the scale stays 1 and items are placed unscaled.
        if (_captureWidth > 0 && _captureHeight > 0 && boundsWidth > 0 && boundsHeight > 0)
        {
            scaleX = boundsWidth / _captureWidth;
            scaleY = boundsHeight / _captureHeight;
        }

        foreach (var item in _items)
        {
            // Blank entries are skipped unless ShowBox asks for the box itself to be drawn.
            if (string.IsNullOrWhiteSpace(item.Text) && !item.ShowBox)
            {
                continue;
            }

            _itemsCanvas.Children.Add(BuildItem(item, scaleX, scaleY));
        }
    }

    private Control BuildItem(OverlayItem item, double sx, double sy)
    {
        // Prefer an explicit manual override; otherwise derive the style from the item.
        var style = _styleOverride ?? StyleOf(item);
        // Box size is scaled like the position and held at 1 or more.
        var width = Math.Max(1, item.Width * sx);
        var height = Math.Max(1, item.Height * sy);
        var familyName = _font?.Family ?? item.FontFamily;
        var family = OverlayTheme.ResolveFont(familyName);
        // Font size comes from Font when it has a positive size, otherwise from the item,
        // otherwise 24.
        var fontSize = _font is { Size: > 0 } ? _font.Size : (item.FontSize > 0 ? item.FontSize : 24);
        var fontWeight = _font?.WeightOr(FontWeight.SemiBold) ?? FontWeight.SemiBold;

        // The same broken string is both drawn and measured by FitFontSize, so fitting matches
        // what appears.
        var text = ThaiTextBreaks.InsertBreakOpportunities(item.Text);

        // Style-dependent decoration: each style gets its own box.
        var (radius, borderWidth, borderBrush, innerBrush, textShadow) = style switch
        {
            OverlayVisualStyle.MangaLight => (8d, 2d, OverlayTheme.Solid("#1F2937"), OverlayTheme.Solid("#FAFAF7"), (BoxShadows?)null),
            OverlayVisualStyle.Debug => (6d, 2d, OverlayTheme.Solid("#FFFF4040"), OverlayTheme.Solid("#66000000"), (BoxShadows?)null),
            _ => (12d, 1.5, OverlayTheme.OcrOuterBorder, OverlayTheme.OcrInnerBackground, OverlayTheme.Glow("#3B82F6", 14, 0.45)),
        };

        // Text is dark only on MangaLight's light card and white otherwise; the glow applies only
        // to PremiumBlue.
        var itemText = new CenteredWrapText
        {
            Text = text,
            FontFamily = family,
            FontWeight = fontWeight,
            Foreground = style == OverlayVisualStyle.MangaLight ? OverlayTheme.Solid("#0F172A") : Brushes.White,
            Effect = style == OverlayVisualStyle.PremiumBlue
                ? OverlayTheme.TextGlow("#3B82F6", 7, 0.7)
                : null,
        };

        // The 10 left and right margins are the 20 subtracted from the width in innerW.
        var textColumn = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 10, 10, 8),
            IsHitTestVisible = false,
        };

        // Reserve room for extra lines (source text / confidence) so auto-fit accounts for them.
        var extraHeight = 18.0;
        // The base 18 reserves the column's 10 top and 8 bottom margins; each optional line adds
        // 17.
        if (item.ShowSourceText && !string.IsNullOrWhiteSpace(item.SourceText))
        {
            textColumn.Children.Add(new CenteredWrapText
            {
                Text = ThaiTextBreaks.InsertBreakOpportunities(item.SourceText),
                FontFamily = family,
                FontSize = 11,
                Foreground = OverlayTheme.Solid("#FFD400"),
                Margin = new Thickness(0, 0, 0, 2),
            });
            extraHeight += 17;
        }

        textColumn.Children.Add(itemText);

        if (item.ShowConfidence && !string.IsNullOrWhiteSpace(item.ConfidenceText))
        {
            textColumn.Children.Add(new TextBlock
            {
                Text = item.ConfidenceText,
                FontSize = 11,
                Foreground = OverlayTheme.Solid("#80FF80"),
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0),
            });
            extraHeight += 17;
        }

        // For example, a 200×80 PremiumBlue box with a source line gives innerW = 200 − 20 − 3 =
        // 177 and innerH = 80 − 35 − 3 = 42.
        var innerW = Math.Max(1, width - 20 - 2 * borderWidth);
        var innerH = Math.Max(1, height - extraHeight - 2 * borderWidth);

        if (AutoFit)
        {
            // If the text still overflows at the final size, the box grows downward by the
            // shortfall instead of clipping; with needed 60 and innerH 42 it grows by 18.
            fontSize = FitFontSize(text, family, fontWeight, fontSize, Math.Min(MinFontSize, fontSize), innerW, innerH, out var needed);
            if (needed > innerH)
            {
                height += needed - innerH;
            }
        }

        itemText.FontSize = fontSize;

        // Premium OCR chrome: card + a thin accent line on top.
        var chrome = new Grid();
        // Only PremiumBlue gets the top accent line; the other styles show just the column.
        if (style == OverlayVisualStyle.PremiumBlue)
        {
            chrome.Children.Add(new Border
            {
                Height = 2,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(20, 2, 20, 0),
                Background = OverlayTheme.OcrTopAccent,
                IsHitTestVisible = false,
            });
        }

        chrome.Children.Add(textColumn);

        var inner = new Border
        {
            CornerRadius = new CornerRadius(radius),
            BorderThickness = new Thickness(borderWidth),
            BorderBrush = borderBrush,
            Background = innerBrush,
            IsHitTestVisible = false,
            Child = chrome,
        };
        // Only PremiumBlue supplies a shadow; the other styles leave BoxShadow unset.
        if (textShadow is { } sh) inner.BoxShadow = sh;

        // The box starts at 95% scale around its centre and carries a 140 ms transform transition.
        var root = new Grid
        {
            Width = width,
            Height = height,
            Opacity = item.Opacity,
            IsHitTestVisible = false,
            RenderTransformOrigin = RelativePoint.Center,
            RenderTransform = TransformOperations.Parse("scale(0.95)"),
            Transitions = new Transitions
            {
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(140),
                },
            },
        };
        root.Children.Add(inner);

        if (style == OverlayVisualStyle.PremiumBlue)
        {
            // Tiny premium bracket corners.
            root.Children.Add(Corner("M 0,8 L 0,0 L 8,0", HorizontalAlignment.Left, VerticalAlignment.Top, new Thickness(4, 4, 0, 0)));
            root.Children.Add(Corner("M 0,0 L 8,0 L 8,8", HorizontalAlignment.Right, VerticalAlignment.Top, new Thickness(0, 4, 4, 0)));
            root.Children.Add(Corner("M 0,0 L 0,8 L 8,8", HorizontalAlignment.Left, VerticalAlignment.Bottom, new Thickness(4, 0, 0, 4)));
            root.Children.Add(Corner("M 8,0 L 8,8 L 0,8", HorizontalAlignment.Right, VerticalAlignment.Bottom, new Thickness(0, 0, 4, 4)));
        }

        // The full-scale value is posted after the box joins the visual tree, so the change
        // happens while the transition is active and the box grows from 95% to full size.
        root.AttachedToVisualTree += (_, _) =>
            Dispatcher.UIThread.Post(
                () => root.RenderTransform = TransformOperations.Parse("scale(1)"),
                DispatcherPriority.Render);

        // Position uses the same scale factors as the size, measured from the canvas's top-left
        // corner.
        Canvas.SetLeft(root, item.X * sx);
        Canvas.SetTop(root, item.Y * sy);
        return root;
    }

    /// <summary>
    /// Small PremiumBlue corner-accent path.
    /// </summary>
    private static Avalonia.Controls.Shapes.Path Corner(string data, HorizontalAlignment h, VerticalAlignment v, Thickness margin)
    {
        // Draws an 8×8 L-shaped stroke aligned to one corner of the box and inset by the given
        // margin.
        var p = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(data),
            Stroke = OverlayTheme.Solid("#CC7DD3FC"),
            StrokeThickness = 1.5,
            HorizontalAlignment = h,
            VerticalAlignment = v,
            Margin = margin,
            IsHitTestVisible = false,
        };
        return p;
    }

    /// <summary>
    /// Lays out the text wrapped at maxWidth with unlimited height and returns the first size whose
    /// height fits, stopping at min. Each step cuts 6% of the size but at least 0.5 and never below
    /// min, so the loop ends: 24 becomes 22.56 and then about 21.21, while at 8 the 0.48 cut is
    /// raised to 0.5.
    /// </summary>
    internal static double FitFontSize(
        string text,
        FontFamily family,
        FontWeight weight,
        double start,
        double min,
        double maxWidth,
        double maxHeight,
        out double neededHeight)
    {
        var typeface = new Typeface(family, FontStyle.Normal, weight);
        var size = start;

        while (true)
        {
            // Each trial layout is disposed at the end of its iteration.
            using var layout = new TextLayout(
                text,
                typeface,
                size,
                null,
                TextAlignment.Center,
                TextWrapping.Wrap,
                null,
                null,
                FlowDirection.LeftToRight,
                maxWidth,
                double.PositiveInfinity);

            neededHeight = layout.Height;

            // When the loop gives up at min, neededHeight still reports the overflowing height,
            // which BuildItem uses to grow the box.
            if (layout.Height <= maxHeight || size <= min)
            {
                return size;
            }

            size = Math.Max(min, size - Math.Max(0.5, size * 0.06));
        }
    }

    // ─── IMacGameSubtitleSurface ─────────────────────────────────────────
    // Speech subtitles are drawn inside this same overlay as a
    // bottom-centered card (previous line + current line).

    private static readonly TimeSpan SubtitleFadeIn = TimeSpan.FromMilliseconds(160);
    /// <summary>
    /// Fade-in and fade-out times of the subtitle card's opacity.
    /// </summary>
    private static readonly TimeSpan SubtitleFadeOut = TimeSpan.FromMilliseconds(220);

    private readonly Border _subtitleOuter;
    private readonly CenteredWrapText _previousLine;
    private readonly CenteredWrapText _currentLine;

    /// <summary>
    /// Global rectangle the card is centred under; null means the whole overlay bounds.
    /// </summary>
    private Rect? _subtitleAnchor;
    /// <summary>
    /// Tracks whether the card is meant to be shown, not whether a fade has finished; the fade-out
    /// tick checks it.
    /// </summary>
    private bool _subtitleShown;
    private DispatcherTimer? _fadeOutTimer;

    public bool SubtitleVisible => _subtitleShown;

    public void UpdateSubtitleAnchor(Rect gameBoundsGlobal)
    {
        // A rectangle 1 or less in width or height clears the anchor, so the card falls back to
        // the overlay bounds.
        _subtitleAnchor = gameBoundsGlobal.Width > 1 && gameBoundsGlobal.Height > 1
            ? gameBoundsGlobal
            : null;
        LayoutSubtitle();
    }

    public void ShowAndUpdate(SpeechSubtitleOverlayState state)
    {
        ApplySubtitleState(state);
        // Stops a pending fade-out so a hide started earlier cannot collapse the card after it is
        // shown again.
        _fadeOutTimer?.Stop();

        // The window is shown only once it has been placed with some width.
        if (!IsVisible && GlobalBounds.Width >= 1)
        {
            ShowOverlay();
        }

        _subtitleOuter.IsVisible = true;
        // The transition is set again each time because HideSubtitle swaps in the longer fade-out
        // one.
        _subtitleOuter.Transitions = new Transitions
        {
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = SubtitleFadeIn },
        };
        _subtitleOuter.Opacity = 1;
        _subtitleShown = true;
        LayoutSubtitle();
    }

    public void Update(SpeechSubtitleOverlayState state)
    {
        ApplySubtitleState(state);

        // When the card is hidden, ShowAndUpdate applies the same state again and fades the card
        // in.
        if (!_subtitleShown)
        {
            ShowAndUpdate(state);
        }
    }

    public void HideSubtitle()
    {
        // Already hidden or fading out: only the text is cleared.
        if (!_subtitleShown)
        {
            ClearSubtitle();
            return;
        }

        _subtitleShown = false;
        _subtitleOuter.Transitions = new Transitions
        {
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = SubtitleFadeOut },
        };
        _subtitleOuter.Opacity = 0;

        _fadeOutTimer?.Stop();
        // Runs 30 ms after the 220 ms fade, at 250 ms, so the opacity reaches zero before the card
        // is collapsed.
        _fadeOutTimer = new DispatcherTimer { Interval = SubtitleFadeOut + TimeSpan.FromMilliseconds(30) };
        _fadeOutTimer.Tick += (_, _) =>
        {
            _fadeOutTimer?.Stop();
            // ShowAndUpdate may have run during the fade; then the card is left visible with its
            // new text.
            if (_subtitleShown)
            {
                return;
            }

            _subtitleOuter.IsVisible = false;
            ClearSubtitle();
        };
        _fadeOutTimer.Start();
    }

    /// <summary>
    /// Removes the transition so the card disappears at once without fading.
    /// </summary>
    public void HideSubtitleImmediate()
    {
        _fadeOutTimer?.Stop();
        _subtitleShown = false;
        _subtitleOuter.Transitions = null;
        _subtitleOuter.Opacity = 0;
        _subtitleOuter.IsVisible = false;
        ClearSubtitle();
    }

    private void ApplySubtitleState(SpeechSubtitleOverlayState state)
    {
        var prev = state.PreviousLine ?? string.Empty;
        var cur = state.CurrentLine ?? string.Empty;
        // When both lines are the same, the previous one is blanked so the line is not shown
        // twice.
        if (!string.IsNullOrEmpty(prev) && string.Equals(prev, cur, StringComparison.Ordinal))
        {
            prev = string.Empty;
        }

        var family = OverlayTheme.ResolveFont(_font?.Family ?? state.FontFamily);
        // Current size defaults to 32; previous defaults to 72% of current, for example 32 × 0.72
        // = 23.04.
        var curSize = state.CurrentFontSize > 0 ? state.CurrentFontSize : 32;
        var prevSize = state.PreviousFontSize > 0 ? state.PreviousFontSize : curSize * 0.72;

        _previousLine.FontFamily = family;
        _previousLine.FontSize = prevSize;
        _previousLine.Text = ThaiTextBreaks.InsertBreakOpportunities(prev);

        _currentLine.FontFamily = family;
        _currentLine.FontSize = curSize;
        // Only the current line takes the weight; the previous line keeps the Normal weight set in
        // the constructor.
        _currentLine.FontWeight = _font?.WeightOr(FontWeight.SemiBold) ?? FontWeight.SemiBold;
        _currentLine.Text = ThaiTextBreaks.InsertBreakOpportunities(cur);
    }

    private void ClearSubtitle()
    {
        _previousLine.Text = string.Empty;
        _currentLine.Text = string.Empty;
    }

    private void LayoutSubtitle()
    {
        var gameBounds = GlobalBounds;
        // Skips layout while the overlay has no real size; the resize handler runs it again later.
        if (gameBounds.Width < 1 || gameBounds.Height < 1)
        {
            return;
        }

        var anchor = _subtitleAnchor ?? gameBounds;
        // Width is 55% of the anchor held between 520 and 1000, then capped at the overlay width;
        // a 1600-wide anchor gives 880, and an 800-wide one gives 520.
        var cardWidth = Math.Min(1000, Math.Max(520, anchor.Width * 0.55));
        cardWidth = Math.Min(cardWidth, gameBounds.Width);

        // Centres the card under the anchor in overlay-local coordinates, lifted 8% of the anchor
        // height above its bottom; an anchor equal to a 1000-high overlay gives a gap of 80.
        var left = anchor.X - gameBounds.X + (anchor.Width - cardWidth) / 2;
        var bottomGap = gameBounds.Bottom - anchor.Bottom + anchor.Height * 0.08;
        var h = gameBounds.Height;

        // Clamping keeps the card inside the overlay horizontally and leaves at least MinHeight
        // above it.
        left = Math.Clamp(left, 0, Math.Max(0, gameBounds.Width - cardWidth));
        bottomGap = Math.Clamp(bottomGap, 0, Math.Max(0, h - _subtitleOuter.MinHeight));

        // Left alignment with a left margin lets the card sit anywhere, while the constructor's
        // bottom alignment keeps it on the bottom edge.
        _subtitleOuter.HorizontalAlignment = HorizontalAlignment.Left;
        _subtitleOuter.Width = cardWidth;
        _subtitleOuter.MinWidth = Math.Min(cardWidth, 520);
        _subtitleOuter.Margin = new Thickness(left, 0, 0, bottomGap);
    }
}

public class ThaiTextBlock : TextBlock
{
    /// <summary>
    /// Reports TextBlock as the style key so this subclass picks up TextBlock's styles.
    /// </summary>
    protected override System.Type StyleKeyOverride => typeof(TextBlock);
    protected override Avalonia.Media.TextFormatting.TextLayout CreateTextLayout(string text)
    {
        // ForDisplay is applied only when layout is built, so the Text property keeps the
        // unchanged string.
        return base.CreateTextLayout(ThaiGameTranslator.Mac.Services.Overlay.ThaiTextBreaks.ForDisplay(text));
    }
}
