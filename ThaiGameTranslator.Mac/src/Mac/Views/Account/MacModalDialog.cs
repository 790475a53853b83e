using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ThaiGameTranslator.Mac.Views.Overlay;

namespace ThaiGameTranslator.Mac.Views.Account;

/// <summary>
/// A small native confirmation panel for the account flows.
///
/// 1. Buttons are positioned <i>below</i> the text, with labels the caller chose.
///
/// 2. The host window is transparent and borderless, sized to its content, and draws an opaque
///    card with full alpha.
/// </summary>
public static class MacModalDialog
{
    /// <summary>
    /// Fixed colours for the opaque card, so the panel looks the same whatever the host theme is.
    /// </summary>
    private static readonly IBrush Card = Brush.Parse("#0F1626");
    private static readonly IBrush Edge = Brush.Parse("#1F2A3A");
    private static readonly IBrush SubText = Brush.Parse("#93A4BC");
    private static readonly IBrush Accent = Brush.Parse("#22D3EE");
    private static readonly IBrush Danger = Brush.Parse("#FF5252");

    /// <summary>Test seam — answers <see cref="ChooseAsync"/> without opening a window.</summary>
    internal static Func<string, bool?>? AutoAnswer { get; set; }

    /// <summary>Informational — a single dismiss-only button.</summary>
    public static Task InfoAsync(Window? owner, string title, string text, string okLabel = "รับทราบ")
        => AskAsync(owner, title, text, okLabel, cancelLabel: null, altLabel: null, danger: false);

    /// <summary>Confirm-style — primary action proceeds with <c>true</c>, the secondary with <c>false</c>.</summary>
    public static async Task<bool> ConfirmAsync(Window? owner, string title, string text,
                                                string confirmText = "ตกลง", string cancelText = "ยกเลิก",
                                                bool danger = false)
        => await AskAsync(owner, title, text, confirmText, cancelLabel: cancelText, altLabel: null, danger) == true;

    /// <summary>
    /// Three-way choice — the primary proceeds with <c>true</c>, the alternative with <c>false</c>,
    /// and <c>null</c> is a neutral cancel.
    /// </summary>
    public static Task<bool?> ChooseAsync(Window? owner, string title, string text,
                                          string primary, string secondary,
                                          string cancel = "ยกเลิก", bool danger = false)
        => AskAsync(owner, title, text, primary, cancel, secondary, danger);

    /// <summary>The four ways a panel can be left — so a caller can tell <i>Esc</i> apart from the
    /// neutral cancel button. <see cref="ChooseAsync"/> keeps its three-way <c>bool?</c> contract.</summary>
    internal enum Choice { Primary, Alternative, Cancel, Dismissed }

    /// <summary>Test seam for <see cref="ChooseDetailedAsync"/> — lets a test drive a
    /// <i>dismissal</i>, which the bool? seam cannot distinguish from <see langword="null"/>.</summary>
    internal static Func<string, Choice>? AutoChoice { get; set; }

    /// <summary>
    /// Same flow as ChooseAsync, except Esc returns Dismissed instead of being merged into the
    /// cancel button's result.
    /// </summary>
    internal static async Task<Choice> ChooseDetailedAsync(Window? owner, string title, string text,
                                                           string confirmLabel, string altLabel,
                                                           string cancelLabel = "ยกเลิก", bool danger = false)
    {
        // Re-enters on the UI thread, because windows may only be built and shown there; this lets
        // callers on any thread await the answer.
        if (!Dispatcher.UIThread.CheckAccess())
            return await Dispatcher.UIThread.InvokeAsync(() =>
                ChooseDetailedAsync(owner, title, text, confirmLabel, altLabel, cancelLabel, danger));

        // Prefer the finer seam; fall back to the three-way one, where null maps to Cancel.
        if (AutoChoice is { } fine)
            return fine(title);
        // The coarse seam cannot express a dismissal, so a null answer becomes Cancel and never
        // Dismissed.
        if (AutoAnswer is { } coarse)
        {
            var a = coarse(title);
            return a is true ? Choice.Primary : a is false ? Choice.Alternative : Choice.Cancel;
        }
        return await ShowAsync(owner, title, text, confirmLabel, cancelLabel, altLabel, danger);
    }

    private static async Task<bool?> AskAsync(Window? owner, string title, string text,
                                              string confirmLabel, string? cancelLabel,
                                              string? altLabel, bool danger)
    {
        // Same UI-thread hop as ChooseDetailedAsync; the test seam is checked only after it.
        if (!Dispatcher.UIThread.CheckAccess())
            return await Dispatcher.UIThread.InvokeAsync(() =>
                AskAsync(owner, title, text, confirmLabel, cancelLabel, altLabel, danger));

        if (AutoAnswer is { } auto)
            return auto(title);

        // Cancel and Dismissed both collapse to null, so a caller of this method cannot tell Esc
        // from the cancel button.
        return await ShowAsync(owner, title, text, confirmLabel, cancelLabel, altLabel, danger) switch
        {
            Choice.Primary => true,
            Choice.Alternative => false,
            _ => null,
        };
    }

    private static async Task<Choice> ShowAsync(Window? owner, string title, string text,
                                                string confirmLabel, string? cancelLabel,
                                                string? altLabel, bool danger)
    {
        // Stays Dismissed unless a button or key sets it, so closing the window any other way
        // counts as a dismissal.
        var answer = Choice.Dismissed;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 18, 0, 0),
        };

        // Caps the content width so long text wraps and the window, sized to its content, stays
        // narrow.
        var stack = new StackPanel { MaxWidth = 440 };
        stack.Children.Add(new ThaiTextBlock
        {
            Text = title,
            Foreground = Brushes.White,
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(new ThaiTextBlock
        {
            Text = text,
            Foreground = SubText,
            FontSize = 12.5,
            LineHeight = 20,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420,
            Margin = new Thickness(0, 10, 0, 0),
        });
        stack.Children.Add(buttons);

        // A borderless, transparent window sized to the card. It is centred on the owner only
        // while the owner is visible; otherwise it is centred on the screen and kept topmost so it
        // cannot hide behind other windows.
        var win = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = false,
            SystemDecorations = SystemDecorations.None,
            Background = Brushes.Transparent,
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
            WindowStartupLocation = owner is { IsVisible: true }
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen,
            Topmost = owner is null || !owner.IsVisible,
        };

        // The card itself — opaque and fully solid. Everything outside it stays transparent, so the
        // host's opacity has nothing to do with what the user sees.
        win.Content = new Border
        {
            Background = Card,
            BorderBrush = Edge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(13),
            Padding = new Thickness(22, 18, 22, 18),
            Margin = new Thickness(18),
            MinWidth = 320,
            BoxShadow = BoxShadows.Parse("0 10 30 0 #99000000"),
            Child = stack,
        };

        Button Add(string label, Choice result, IBrush fill, IBrush fg, bool primary)
        {
            var b = new Button
            {
                Content = label,
                Height = 34,
                Padding = new Thickness(18, 0),
                Foreground = fg,
                Background = fill,
                BorderBrush = primary ? fill : Edge,
                FontSize = 12.5,
                FontWeight = primary ? FontWeight.SemiBold : FontWeight.Normal,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            // Each button records its result before closing, so the answer is already set when the
            // awaiting code resumes.
            b.Click += (_, _) => { answer = result; win.Close(); };
            buttons.Children.Add(b);
            return b;
        }

        // Build order: left-to-right as the caller passed them; the solid action reads as primary.
        //   Info:    [okLabel]                              → no cancel/alt
        //   Confirm: [cancelLabel] [confirmLabel ★ solid]
        //   Choose:  [cancelLabel] [altLabel    ] [confirmLabel ★ solid]
        if (cancelLabel is not null)
            Add(cancelLabel, Choice.Cancel, Brushes.Transparent, SubText, primary: false);
        if (altLabel is not null)
            Add(altLabel, Choice.Alternative, Brushes.Transparent, Brushes.White, primary: false);
        // Only this button is returned, because it receives the initial focus.
        var ok = Add(confirmLabel, Choice.Primary, danger ? Danger : Accent,
            danger ? Brushes.White : Brush.Parse("#05141A"), primary: true);

        // Focusing the primary button means Enter and Space act on it once the window opens.
        win.Opened += (_, _) => { win.Activate(); ok.Focus(); };
        win.KeyDown += (_, e) =>
        {
            // Esc gives Dismissed, which is different from the cancel button's Cancel; Enter
            // always picks the primary action, even when another button has focus.
            if (e.Key == Avalonia.Input.Key.Escape)  { answer = Choice.Dismissed; win.Close(); e.Handled = true; }
            else if (e.Key == Avalonia.Input.Key.Enter) { answer = Choice.Primary; win.Close(); e.Handled = true; }
        };

        // A modal dialog needs a visible owner. Without one the window is shown modeless, and a
        // completion source waits for Closed so the call still completes only after the user
        // answers.
        if (owner is { IsVisible: true })
        {
            await win.ShowDialog(owner);
        }
        else
        {
            var closed = new TaskCompletionSource();
            win.Closed += (_, _) => closed.TrySetResult();
            win.Show();
            await closed.Task;
        }
        return answer;
    }
}
