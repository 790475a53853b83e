/*
 * Builds the visual trees that replace the default look of the view's badge, chip, underline tab
 * and switch controls, and declares the private enums the rest of the view uses for audio
 * selection, layer kinds and timeline drag state. Each template is a FuncControlTemplate whose
 * factory builds a fresh tree every time it is applied, so no element is shared between controls;
 * only the immutable brushes are shared. Parts named through RegisterInNameScope are the hooks
 * that outside styles use to change colours or visibility.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VideoModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    /// <summary>
    /// Which audio source is picked, with None as the zero default so an unset field means nothing
    /// is selected.
    /// </summary>
    private enum AudioSel
    {
        None = 0,
        Original = 1,
        Voice = 2,
    }

    /// <summary>
    /// Kinds of timeline layers, with two separate audio kinds mirroring the two non-None AudioSel
    /// choices.
    /// </summary>
    private enum LayerKind
    {
        Foreground = 0,
        Subtitle = 1,
        Image = 2,
        AudioOriginal = 3,
        AudioVoice = 4,
    }

    /// <summary>
    /// State of a timeline drag: None when idle, otherwise whether the whole item moves or only its
    /// start or end edge is being dragged.
    /// </summary>
    private enum TimelineDragKind
    {
        None = 0,
        Move = 1,
        ResizeStart = 2,
        ResizeEnd = 3,
    }

    // ── Control templates (badge / chips / underline tab / switch) ────────────
    // Values are set at template priority so the view's styles can restyle the
    // named parts (Bd, Chip, Ink, Track, Knob).
    static readonly IBrush TemplateClear = new ImmutableSolidColorBrush(0x00FFFFFFu);
    /// <summary>
    /// Immutable brushes hold no per-control state, so one static instance can serve every control
    /// that uses these templates.
    /// </summary>
    static readonly IBrush TemplateMuted = new ImmutableSolidColorBrush(0xFFA9B4C6u);
    static readonly IBrush TemplateInk = new ImmutableSolidColorBrush(0xFF22D3EEu);
    static readonly IBrush TemplateChipFill = new ImmutableSolidColorBrush(0xFF181E26u);
    static readonly IBrush TemplateChipLine = new ImmutableSolidColorBrush(0x12FFFFFFu);
    static readonly IBrush TemplateTrack = new ImmutableSolidColorBrush(0xFF1B2436u);
    static readonly IBrush TemplateKnob = new ImmutableSolidColorBrush(0xFF7C8BA5u);

    // Round "i" info badge.
    static readonly FuncControlTemplate InfoBadgeTemplate = new((_, scope) =>
    {
        // Registering the border under the name Bd in the template's name scope is what lets a
        // style find this part and restyle it.
        var bd = new Border { Name = "Bd" }.RegisterInNameScope(scope);
        // Radius 9 rounds the border's corners; it gives a full circle only when the control is
        // sized 18 by 18.
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(9), BindingPriority.Template);
        bd.SetValue(Border.BackgroundProperty, TemplateClear, BindingPriority.Template);
        bd.SetValue(Border.BorderThicknessProperty, new Thickness(1), BindingPriority.Template);
        bd.SetValue(Border.BorderBrushProperty, TemplateMuted, BindingPriority.Template);

        var glyph = new TextBlock();
        // The glyph is a fixed italic serif letter, so any Content set on the control is not shown
        // by this template.
        glyph.SetValue(TextBlock.TextProperty, "i", BindingPriority.Template);
        glyph.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Georgia"), BindingPriority.Template);
        glyph.SetValue(TextBlock.FontStyleProperty, FontStyle.Italic, BindingPriority.Template);
        glyph.SetValue(TextBlock.FontSizeProperty, 12d, BindingPriority.Template);
        glyph.SetValue(TextBlock.ForegroundProperty, TemplateMuted, BindingPriority.Template);
        glyph.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
        glyph.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        // The negative top margin lifts the centred glyph by one unit inside the circle.
        glyph.SetValue(Layoutable.MarginProperty, new Thickness(0, -1, 0, 0), BindingPriority.Template);
        bd.Child = glyph;
        return bd;
    });

    // Clear chip, padded by the control, content centred.
    static readonly FuncControlTemplate PaddedChipTemplate = new((_, scope) => CenteredChip(scope));

    // Content over a thin ink underline (shown by style when selected).
    static readonly FuncControlTemplate UnderlineTabTemplate = new((_, scope) =>
    {
        // Row star sizing gives the content all height except a fixed 2-unit bottom row that holds
        // the underline.
        var root = new Grid { RowDefinitions = new RowDefinitions("*,2") };
        // A non-null background brush makes the grid's empty area hit-testable in Avalonia, so
        // clicks between the text and the underline still reach the tab.
        root.SetValue(Panel.BackgroundProperty, TemplateClear, BindingPriority.Template);

        var content = new ContentPresenter();
        content.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        // The control's Padding is applied as the presenter's margin, so padding is set per tab
        // rather than fixed here.
        content.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        content.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        root.Children.Add(content);

        var ink = new Rectangle { Name = "Ink" }.RegisterInNameScope(scope);
        ink.SetValue(Grid.RowProperty, 1, BindingPriority.Template);
        ink.SetValue(Shape.FillProperty, TemplateInk, BindingPriority.Template);
        // The underline still takes up its 2-unit row while hidden, so revealing it does not shift
        // the content.
        ink.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
        root.Children.Add(ink);
        return root;
    });

    // Dark outlined chip with fixed padding.
    static readonly FuncControlTemplate DarkChipTemplate = new((_, scope) =>
    {
        var chip = new Border { Name = "Chip" }.RegisterInNameScope(scope);
        chip.SetValue(Border.CornerRadiusProperty, new CornerRadius(6), BindingPriority.Template);
        // Padding is fixed here and the control's own Padding is not bound, unlike the centred
        // chip template.
        chip.SetValue(Decorator.PaddingProperty, new Thickness(10, 4, 10, 4), BindingPriority.Template);
        chip.SetValue(Border.BackgroundProperty, TemplateChipFill, BindingPriority.Template);
        chip.SetValue(Border.BorderThicknessProperty, new Thickness(1), BindingPriority.Template);
        chip.SetValue(Border.BorderBrushProperty, TemplateChipLine, BindingPriority.Template);

        var content = new ContentPresenter();
        content.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        // Content is centred only vertically; horizontally it keeps the presenter's default
        // alignment.
        content.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        chip.Child = content;
        return chip;
    });

    // Switch: track + knob, then the label.
    static readonly FuncControlTemplate SwitchTemplate = new((_, scope) =>
    {
        var root = new StackPanel();
        root.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        root.SetValue(Panel.BackgroundProperty, TemplateClear, BindingPriority.Template);

        var track = new Border { Name = "Track" }.RegisterInNameScope(scope);
        // A 32 by 18 track with corner radius 9, half its height, gives rounded pill ends.
        track.SetValue(Layoutable.WidthProperty, 32d, BindingPriority.Template);
        track.SetValue(Layoutable.HeightProperty, 18d, BindingPriority.Template);
        track.SetValue(Border.CornerRadiusProperty, new CornerRadius(9), BindingPriority.Template);
        track.SetValue(Border.BackgroundProperty, TemplateTrack, BindingPriority.Template);
        track.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        track.SetValue(Border.BorderThicknessProperty, new Thickness(1), BindingPriority.Template);
        // The border is one unit thick but drawn with the clear brush, so a style can colour the
        // outline without changing the track's size.
        track.SetValue(Border.BorderBrushProperty, TemplateClear, BindingPriority.Template);
        root.Children.Add(track);

        var knob = new Ellipse { Name = "Knob" }.RegisterInNameScope(scope);
        knob.SetValue(Layoutable.WidthProperty, 12d, BindingPriority.Template);
        knob.SetValue(Layoutable.HeightProperty, 12d, BindingPriority.Template);
        knob.SetValue(Shape.FillProperty, TemplateKnob, BindingPriority.Template);
        knob.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, BindingPriority.Template);
        // At 12 units, the knob fits within the 16-unit inner height (18 minus two 1-unit borders)
        // with 2 units above and below. Its 3-unit left margin keeps it at the left end of the
        // track.
        knob.SetValue(Layoutable.MarginProperty, new Thickness(3, 0, 0, 0), BindingPriority.Template);
        track.Child = knob;

        var content = new ContentPresenter();
        content.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        // The 8-unit left margin separates the label from the track.
        content.SetValue(Layoutable.MarginProperty, new Thickness(8, 0, 0, 0), BindingPriority.Template);
        content.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        root.Children.Add(content);
        return root;
    });

    // Second clear padded chip (same look as PaddedChipTemplate).
    static readonly FuncControlTemplate CompactChipTemplate = new((_, scope) => CenteredChip(scope));

    /// <summary>
    /// Builds a new border and presenter on every call and registers the border as Chip in the
    /// given scope, so each templated control gets its own parts.
    /// </summary>
    static Control CenteredChip(INameScope scope)
    {
        var chip = new Border { Name = "Chip" }.RegisterInNameScope(scope);
        chip.SetValue(Border.CornerRadiusProperty, new CornerRadius(5), BindingPriority.Template);
        chip.SetValue(Border.BackgroundProperty, TemplateClear, BindingPriority.Template);
        // Padding comes from the control through a template binding, so each chip sets its own
        // spacing.
        chip.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

        var content = new ContentPresenter();
        content.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        // Unlike the dark chip, content is centred on both axes inside the padded border.
        content.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
        content.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        chip.Child = content;
        return chip;
    }
}
