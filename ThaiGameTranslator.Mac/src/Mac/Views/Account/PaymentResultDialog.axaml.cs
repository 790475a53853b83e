/*
 * Shows a modal payment-result window whose colors, badge mark and texts come from a view model's
 * result type and fields. The view-model constructor fills the controls and hooks the Opened,
 * Closed and KeyDown events. On open, the badge and ripple animate, a failed result shakes the
 * badge, and an optional timer closes the window. The static helper awaits the dialog on an owner
 * and passes any exception message to an optional log callback instead of rethrowing.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using ThaiGameTranslator.App.Views;

namespace ThaiGameTranslator.Mac.Views.Account;

public sealed partial class PaymentResultDialog : Window
{
    private readonly PaymentResultViewModel _vm;
    private DispatcherTimer? _autoClose;

    public PaymentResultDialog()
    {
        InitializeComponent();
    }

    public PaymentResultDialog(PaymentResultViewModel vm) : this()
    {
        _vm = vm;
        // Any result type other than Success gets the second color set and mark.
        bool success = vm.ResultType == PaymentResultType.Success;
        IBrush tone = Brush.Parse(success ? "#22C55E" : "#EF4444");
        Disc.Fill = tone;
        Disc.Stroke = Brush.Parse(success ? "#86EFAC" : "#FCA5A5");
        Ripple.Stroke = tone;
        MarkPath.Data = Geometry.Parse(success ? "M 24,52 L 43,70 L 77,32" : "M 32,32 L 68,68 M 68,32 L 32,68");
        TitleText.Text = vm.Title;
        SubtitleText.Text = vm.Subtitle;
        DetailText.Text = vm.Detail;
        DetailText.IsVisible = vm.Detail.Length > 0;
        CloseButton.IsVisible = vm.ShowCloseButton;
        Opened += OnOpened;
        Closed += OnClosed;
        KeyDown += OnKeyDown;
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        Root.Opacity = 1;
        Badge.RenderTransform = TransformOperations.Parse("scale(1)");

        // Ripple expands and fades while the mark fades in.
        Ripple.Opacity = 0.85;
        Ripple.Width = Ripple.Height = 168;
        // The 120 ms wait lets the ripple start expanding before the mark appears and the ripple
        // fades.
        await Task.Delay(120);
        Mark.Opacity = 1;
        Ripple.Opacity = 0;

        if (_vm.ResultType == PaymentResultType.Failed)
        {
            // Offsets alternate sides and shrink, 55 ms apart, so the shake takes about 275 ms and
            // ends at 0, the rest position.
            foreach (var dx in new[] { -4, 4, -3, 3, 0 })
            {
                Badge.RenderTransform = TransformOperations.Parse($"translate({dx}px, 0px)");
                await Task.Delay(55);
            }
        }

        // A null or non-positive value leaves the dialog open until the user dismisses it.
        if (_vm.AutoCloseMs is { } ms && ms > 0)
        {
            _autoClose = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            _autoClose.Tick += (_, _) =>
            {
                _autoClose.Stop();
                Close();
            };
            _autoClose.Start();
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Stops a pending auto-close when the window is closed by button or key first.
        _autoClose?.Stop();
    }

    private void CloseButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is Key.Escape or Key.Enter)
            Close();
    }

    public static async Task ShowAsync(Window owner, PaymentResultViewModel vm, Action<string>? log = null)
    {
        try
        {
            var dlg = new PaymentResultDialog(vm);
            await dlg.ShowDialog(owner);
        }
        catch (Exception ex)
        {
            // The exception is swallowed, so awaiting callers never see it.
            log?.Invoke($"[mac-account] payment-result dialog failed: {ex.Message}");
        }
    }
}
