using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Views.Overlay;

namespace ThaiGameTranslator.Mac.Views.Shell
{
    // Passive notice card shown at the top-right of the visible work area of the screen under
    // the cursor; it hides itself after a short dwell and stays open for the next notice.
    public sealed class ShellToastWindow : OverlayWindowBase
    {
        public const int DefaultDurationMs = 2000;

        internal const double CardWidth = 300;
        internal const double CardHeight = 68;

        private const double EdgeMargin = 14;
        private readonly TextBlock _title;
        private readonly TextBlock _body;
        private readonly Control _card;
        private int _generation;

        public ShellToastWindow(Action<string> log)
            : base(MacOverlayStyle.PassiveOverlay, log, "CyvoVik notice")
        {
            // The window is hidden rather than closed after each notice so the next one can reuse
            // it.
            KeepAlive = true;
            Width = CardWidth;
            Height = CardHeight;
            _card = BuildCard(out _title, out _body);
            Content = _card;
        }

        // Notice card: a round logo mark on the left, bold title and single-line body on the
        // right, inside a dark rounded border with a soft shadow.
        internal static Border BuildCard(out TextBlock title, out TextBlock body)
        {
            title = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                Foreground = Brush.Parse("#F8FAFC")
            };
            body = new TextBlock
            {
                FontSize = 12.5,
                Foreground = Brush.Parse("#CBD5E1"),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var text = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { title, body }
            };
            // Logo mark: round container with the app-logo asset inside.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            var mark = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(17),
                Background = Brush.Parse("#0D1A2E"),
                BorderBrush = Brush.Parse("#18CBE8"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 11, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ClipToBounds = true
            };
            try
            {
                // A missing or unreadable asset is caught below and only leaves the mark empty.
                using var stream = AssetLoader.Open(new Uri("avares://ThaiGameTranslator.Mac/Assets/logo.png"));
                mark.Child = new Image
                {
                    Source = new Bitmap(stream),
                    Margin = new Thickness(4),
                    Stretch = Stretch.UniformToFill
                };
            }
            catch
            {
                // logo missing; the dark round container stays
            }
            row.Children.Add(mark);
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            return new Border
            {
                Background = Brush.Parse("#F2101B2D"),
                BorderBrush = Brush.Parse("#2C4468"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 10),
                BoxShadow = BoxShadows.Parse("0 6 18 0 #66000000"),
                Child = row
            };
        }

        // Rendered visual text (title + body) for the live notice, for verification.
        internal string Line => _title.Text + ": " + _body.Text;

        // Apply notice content; returns the card height used to place the window.
        internal double SetNotice(string title, string message)
        {
            _title.Text = title;
            _body.Text = message;
            ToolTip.SetTip(_card, message);
            // Always the fixed card height; the body is one trimmed line, so longer text does not
            // grow the card.
            return CardHeight;
        }

        public void ShowNotice(string title, string message, int milliseconds = DefaultDurationMs)
        {
            var height = SetNotice(title, message);
            var screen = MacScreens.ScreenUnderCursor() ?? MacScreens.Primary();
            // If no screen can be found, a fixed fallback work area is used so placement still has
            // numbers.
            var work = screen?.VisibleFrame ?? new Rect(0, 25, 1440, 875);
            // Top-right of the chosen display's visible work area.
            PlaceAt(new Rect(
                work.Right - CardWidth - EdgeMargin,
                work.Y + EdgeMargin,
                CardWidth,
                height));
            Opacity = 1;
            ShowOverlay();
            Log?.Invoke($"[mac-shell] notice shown \"{message}\" at {work.Right - CardWidth - EdgeMargin:0},{work.Y + EdgeMargin:0}");

            // Hide after the dwell (at least 500ms). A newer notice advances the generation,
            // so an older timer does not hide it.
            var generation = ++_generation;
            DispatcherTimer.RunOnce(() =>
            {
                if (generation == _generation) HideOverlay();
            }, TimeSpan.FromMilliseconds(Math.Max(500, milliseconds)));
        }
    }
}
