using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using ThaiGameTranslator.Mac.Services.Integrations;

namespace ThaiGameTranslator.Mac.Views.Shell;

/// <summary>
/// The browser-extension status chip: a coloured dot, the state title (its detail as tooltip),
/// the state's action button and the install button, all from <see cref="ExtensionChipPresenter"/>.
/// </summary>
public sealed class ExtensionChip : Border
{
    private readonly Ellipse _dot = new() { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _title = new() { FontSize = 12, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _action = new() { FontSize = 11, Padding = new Thickness(8, 3) };
    private readonly Button _install = new() { FontSize = 11, Padding = new Thickness(8, 3), Content = "ติดตั้ง" };
    private ExtensionChipAction _actionKind;

    /// <summary>Raised with the action a button names: the state's action, or Install.</summary>
    public event Action<ExtensionChipAction>? ActionRequested;

    public ExtensionChip()
    {
        Background = Brush.Parse("#0D1525");
        BorderBrush = Brush.Parse("#21345D");
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(9);
        Padding = new Thickness(10, 4);
        HorizontalAlignment = HorizontalAlignment.Left;
        Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { _dot, _title, _action, _install },
        };
        _action.Click += (_, _) => ActionRequested?.Invoke(_actionKind);
        _install.Click += (_, _) => ActionRequested?.Invoke(ExtensionChipAction.Install);
        RenderForTest(ExtensionUiState.Checking);
    }

    /// <summary>Shows <paramref name="state"/> as the presenter maps it.</summary>
    public void RenderForTest(ExtensionUiState state)
    {
        var copy = ExtensionChipPresenter.Map(state);
        _dot.Fill = Brush.Parse(copy.DotHex);
        _title.Text = copy.Title;
        ToolTip.SetTip(this, copy.Detail);
        _action.Content = copy.ActionLabel;
        _actionKind = copy.Action;
        _action.IsVisible = copy.ActionLabel is not null;
        _install.IsVisible = copy.ShowInstallButton;
    }
}
