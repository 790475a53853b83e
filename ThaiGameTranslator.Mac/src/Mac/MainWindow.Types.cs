/*
 * Declares MainWindow's small nested record types for panel entries, commands and startup
 * permission results, plus its tab button template builder. The template exposes its accent bar by
 * name, so the bar can be looked up and shown once the template is applied.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using ThaiGameTranslator.Core;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Account;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac;

public sealed partial class MainWindow : Window, IShell, IShellNotifier
{
    /// <summary>
    /// Text tied to a panel tab, stamped with the time it was recorded.
    /// </summary>
    private sealed record PanelEntry(ShellPanelTab Tab, DateTime At, string Text);

    /// <summary>
    /// Id is optional and defaults to null.
    /// </summary>
    internal sealed record ShellCommand(
        string Title,
        string Hint,
        Func<Task> Run,
        string? Id = null);

    internal sealed record StartupPermissionDecision(
        bool Open,
        IReadOnlyList<string> Remember,
        string Why);

    /// <summary>Tab button template: the content in a transparent row above a
    /// 2px accent bar named "Ink", which starts hidden.</summary>
    private static IControlTemplate BuildInkTemplate()
    {
        // The lambda runs for each templated control, so every button gets its own grid and accent
        // bar.
        return new FuncControlTemplate<ContentControl>((owner, scope) =>
        {
            // Row "*" takes all the height except the bottom 2 pixels, which row 1 gives to the
            // bar.
            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("*,2"),
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            };

            var presenter = new ContentPresenter
            {
                VerticalAlignment = VerticalAlignment.Center,
            };
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            // Padding on the button becomes the presenter's margin, insetting the content within
            // the first row.
            presenter.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            grid.Children.Add(presenter);

            var ink = new Border
            {
                Name = "Ink",
                Background = new ImmutableSolidColorBrush(0xFF22D3EEu),
                IsVisible = false,
            };
            Grid.SetRow(ink, 1);
            // Registering in the template's name scope lets code find this bar as "Ink" after the
            // template is applied.
            scope.Register("Ink", ink);
            grid.Children.Add(ink);

            return grid;
        });
    }
}
