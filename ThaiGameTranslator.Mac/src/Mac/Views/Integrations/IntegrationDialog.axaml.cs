/*
 * Shows a confirm or message dialog and reports which way it was closed. ConfirmAsync and
 * ShowMessageAsync both go through ShowAsync, which moves onto the UI thread if needed, fills a
 * new dialog through Configure, waits for it to close and returns the flag set by the buttons. OK
 * sets the flag true; Cancel, Escape or any other way of closing leaves it false.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ThaiGameTranslator.Mac.Views.Overlay;

namespace ThaiGameTranslator.Mac.Views.Integrations;

public sealed partial class IntegrationDialog : Window
{
    private bool _result;

    public IntegrationDialog() => InitializeComponent();

    private void Configure(string title, string body, string ok, string? cancel, bool danger)
    {
        Title = title;
        TitleText.Text = title;
        BodyPanel.Children.Clear();
        // The body is split into lines after CRLF is normalised. An empty line becomes a single
        // space so it still takes up a line of height.
        foreach (var line in (body ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            BodyPanel.Children.Add(new ThaiTextBlock
            {
                Text = line.Length == 0 ? " " : line,
                FontSize = 13.5,
                Foreground = Avalonia.Media.Brush.Parse("#C8D8EC"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });
        }
        OkButton.Content = ok;
        // The danger flag swaps the OK button's style class from primary to danger.
        OkButton.Classes.Set("primary", !danger);
        OkButton.Classes.Set("danger", danger);
        // A null cancel label, as ShowMessageAsync passes, hides the Cancel button.
        CancelButton.IsVisible = cancel is not null;
        CancelButton.Content = cancel ?? string.Empty;
    }

    public static Task<bool> ConfirmAsync(Window owner, string title, string body,
        string ok = "ตกลง", string cancel = "ยกเลิก", bool danger = false)
        => ShowAsync(owner, title, body, ok, cancel, danger);

    public static Task ShowMessageAsync(Window owner, string title, string body)
        => ShowAsync(owner, title, body, "รับทราบ", null, false);

    private static async Task<bool> ShowAsync(Window owner, string title, string body, string ok,
        string? cancel, bool danger)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return await Dispatcher.UIThread.InvokeAsync(() => ShowAsync(owner, title, body, ok, cancel, danger));
        }
        var dialog = new IntegrationDialog();
        dialog.Configure(title, body, ok, cancel, danger);
        // ShowDialog needs a visible owner. Otherwise the dialog is shown as a plain window, and a
        // TaskCompletionSource completed on Closed does the waiting.
        if (owner.IsVisible)
        {
            await dialog.ShowDialog(owner);
        }
        else
        {
            var done = new TaskCompletionSource();
            dialog.Closed += (_, _) => done.TrySetResult();
            dialog.Show();
            await done.Task;
        }
        return dialog._result;
    }

    private void Ok_Click(object? sender, RoutedEventArgs e)
    {
        _result = true;
        Close();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        _result = false;
        Close();
    }

    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            _result = false;
            Close();
            e.Handled = true;
        }
    }
}
