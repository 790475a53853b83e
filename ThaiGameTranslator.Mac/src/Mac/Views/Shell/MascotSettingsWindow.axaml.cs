using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;

namespace ThaiGameTranslator.Mac.Views.Shell;

public sealed partial class MascotSettingsWindow : Window
{
    /// <summary>
    /// Order matters: the constructor uses index 2 as the 100% default, so keep 1.00 at that
    /// position.
    /// </summary>
    public static readonly ScaleOption[] ScaleOptions = new[]
    {
        new ScaleOption("เล็ก (50%)",       0.50),
        new ScaleOption("ค่อนข้างเล็ก (75%)", 0.75),
        new ScaleOption("ปกติ (100%)",       1.00),
        new ScaleOption("ใหญ่ (125%)",       1.25),
        new ScaleOption("ใหญ่มาก (150%)",    1.50),
    };

    public bool ResultEnabled { get; private set; }

    public double ResultScale { get; private set; } = 1.0;

    public bool ResultResetPosition { get; private set; }

    public MascotSettingsWindow() : this(true, 1.0) { }

    public MascotSettingsWindow(bool enabled, double scale)
    {
        InitializeComponent();

        EnabledCheckBox.IsChecked = enabled;
        ScaleComboBox.ItemsSource = ScaleOptions;
        // Pick the option closest to the stored scale (handles off-list
        // legacy values), preferring 100% when nothing is similar.
        var best = ScaleOptions[2];
        // The strict < keeps the current best on ties. For example, 0.875 is 0.125 from both 75%
        // and 100%, so it stays at 100%. A NaN scale fails every comparison and also stays at
        // 100%.
        foreach (var opt in ScaleOptions)
            if (Math.Abs(opt.Value - scale) < Math.Abs(best.Value - scale)) best = opt;
        ScaleComboBox.SelectedItem = best;

        // Escape = cancel and close. Routed at tunnel phase so it intercepts
        // the key before it reaches internal handlers.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // If the scale dropdown is open, Escape should just close it (default behavior);
            // otherwise Escape cancels the dialog.
            if (e.Key == Key.Escape && !ScaleComboBox.IsDropDownOpen)
            {
                // false is the cancel result, and Save closes with true. The Result properties are
                // only filled by Save.
                Close(false);
                e.Handled = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: false);

        Opened += (_, _) =>
        {
            // Bring keyboard focus into the window (otherwise typing keeps
            // reaching the overlay underneath).
            Activate();
            EnabledCheckBox.Focus();
        };
    }

    internal void Set(bool enabled, double scale, bool resetPosition)
    {
        EnabledCheckBox.IsChecked = enabled;
        // Like the constructor, this picks the option closest to the given scale, preferring
        // 100% on ties or a NaN scale.
        var best = ScaleOptions[2];
        foreach (var opt in ScaleOptions)
            if (Math.Abs(opt.Value - scale) < Math.Abs(best.Value - scale)) best = opt;
        ScaleComboBox.SelectedItem = best;
        ResetPositionCheckBox.IsChecked = resetPosition;
    }

    internal void Save()
    {
        ResultEnabled = EnabledCheckBox.IsChecked == true;
        // If nothing is selected, the scale falls back to 100%.
        ResultScale = (ScaleComboBox.SelectedItem as ScaleOption)?.Value ?? 1.0;
        ResultResetPosition = ResetPositionCheckBox.IsChecked == true;
        Close(true);
    }

    private void Save_Click(object? sender, RoutedEventArgs e) => Save();

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);

    public sealed record ScaleOption(string Label, double Value)
    {
        public override string ToString() => Label;
    }
}
