/*
 * Shows the alert currently active in an alert service and keeps it in sync through that service's
 * change event. Each change arrives on the UI thread, cancels any running countdown and either
 * hides the strip or redraws the title, body, severity styling and action buttons. A positive
 * remaining time starts a one-second timer that rewrites the body with the time left and, at zero,
 * asks the service to dismiss the alert. The timer, the alert being shown and the seconds left are
 * shared between the change handler and the timer callback.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using ThaiGameTranslator.Mac.Services.Shell;

namespace ThaiGameTranslator.Mac.Views.Shell;

/// <summary>
/// The full-width strip that shows the active notice raised through
/// <see cref="ShellAlertCenter"/>: title, message, a severity colour and icon,
/// optional action buttons and a dismiss button. A notice with a remaining time
/// counts down once a second and dismisses itself when the time runs out.
/// </summary>
public sealed partial class GlobalAlertBanner : UserControl
{
    private ShellAlertCenter? _service;
    private DispatcherTimer? _tick;
    /// <summary>
    /// The alert on screen; the timer callback reads its message to rebuild the body each second.
    /// </summary>
    private ShellAlertCenter.Alert? _alert;
    private int _remaining;

    public GlobalAlertBanner()
    {
        InitializeComponent();
    }

    /// <summary>Wires the banner to the one app-wide alert service. Call once.</summary>
    public void Attach(ShellAlertCenter service)
    {
        // A second call unsubscribes the previous service first, so its alerts stop reaching this
        // banner.
        if (_service != null)
        {
            _service.AlertChanged -= OnAlertChanged;
        }
        _service = service;
        _service.AlertChanged += OnAlertChanged;
        // Renders an alert that was already active before attaching.
        OnAlertChanged(_service.Active);
    }

    internal string BodyLine => BodyText.Text ?? string.Empty;

    internal string TitleLine => TitleText.Text ?? string.Empty;

    internal IReadOnlyList<Button> ActionButtons =>
        ActionsHost.Children.OfType<Button>().ToList();

    private void OnAlertChanged(ShellAlertCenter.Alert? alert)
    {
        // Change events may be raised off the UI thread, so the handler reposts itself there with
        // the same alert before touching controls.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnAlertChanged(alert));
            return;
        }
        _alert = alert;
        // Stopping the previous countdown first keeps an old timer from dismissing the newly shown
        // alert.
        StopTick();

        if (alert == null)
        {
            IsVisible = false;
            return;
        }

        TitleText.Text = alert.Title;
        ApplyBody(alert.Message, alert.RemainingSeconds);
        ApplySeverity(alert.Severity);
        RenderActions(alert);
        IsVisible = true;

        // A null, zero or negative remaining time shows the alert with no countdown and no
        // dismissal.
        if (alert.RemainingSeconds is { } seconds && seconds > 0)
        {
            // Visible countdown so the user sees the notice is transient.
            _remaining = seconds;
            _tick = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1) };
            _tick.Tick += (_, _) =>
            {
                // Starting from 3, ticks leave 2 and 1 with the body updated each time, and the
                // third tick reaches 0, stops the timer and dismisses.
                _remaining = System.Math.Max(0, _remaining - 1);
                if (_remaining <= 0)
                {
                    StopTick();
                    _service?.Dismiss();
                }
                else if (_alert != null)
                {
                    ApplyBody(_alert.Message, _remaining);
                }
            };
            _tick.Start();
        }
    }

    private void StopTick()
    {
        _tick?.Stop();
        _tick = null;
    }

    private void ApplyBody(string message, int? remaining)
    {
        // The remaining-time suffix is added only for a positive count, so null or 0 shows the
        // bare message.
        BodyText.Text = remaining is > 0
            ? message + " (เหลือเวลา " + ShellAlertCenter.FormatRemainingTime(remaining.Value) + ")"
            : message;
    }

    private void ApplySeverity(ShellAlertCenter.Severity severity)
    {
        // An unlisted severity falls back to grey with a bullet icon; Error and Warning share the
        // "!" icon and differ only in colour.
        var brush = Brush.Parse(severity switch
        {
            ShellAlertCenter.Severity.Error => "#F87171",
            ShellAlertCenter.Severity.Warning => "#FBBF24",
            ShellAlertCenter.Severity.Info => "#3B82F6",
            ShellAlertCenter.Severity.Success => "#10B981",
            _ => "#64748B",
        });
        Root.BorderBrush = brush;
        IconCircle.Background = brush;
        IconText.Text = severity switch
        {
            ShellAlertCenter.Severity.Error or ShellAlertCenter.Severity.Warning => "!",
            ShellAlertCenter.Severity.Info => "i",
            ShellAlertCenter.Severity.Success => "✓",
            _ => "•",
        };
    }

    private void RenderActions(ShellAlertCenter.Alert alert)
    {
        // Old buttons are cleared on every render so they never pile up across alerts.
        ActionsHost.Children.Clear();
        var actions = alert.Actions;
        if (actions == null || actions.Count == 0)
        {
            ActionsHost.IsVisible = false;
            return;
        }
        foreach (var action in actions)
        {
            var button = new Button
            {
                Content = action.Label,
                Margin = new Avalonia.Thickness(0, 0, 8, 0),
                Padding = new Avalonia.Thickness(12, 6),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                BorderThickness = new Avalonia.Thickness(1),
                BorderBrush = Brush.Parse("#475569"),
                Background = Brush.Parse(action.Primary ? "#10B981" : "#1E293B"),
                Foreground = action.Primary ? Brushes.White : Brush.Parse("#E2E8F0"),
            };
            button.Click += (_, _) =>
            {
                // Each handler captures its own action, because the foreach variable is fresh on
                // every iteration.
                try { action.OnClick?.Invoke(); } catch { }
            };
            ActionsHost.Children.Add(button);
        }
        ActionsHost.IsVisible = true;
    }

    private void DismissButton_Click(object? sender, RoutedEventArgs e)
    {
        // Dismissal goes through the service instead of hiding the banner here.
        _service?.Dismiss();
    }
}
