using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ThaiGameTranslator.Mac;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Views.Overlay;

namespace ThaiGameTranslator.Mac.Views.ScreenReader
{
    // The small pill of controls that docks above the top edge of the watched frame,
    // right-aligned to it. It is a separate overlay window, so the watched window keeps its own
    // title bar; button clicks hand focus back to the app that was frontmost.
    public sealed partial class ScreenReaderFrameToolbar : OverlayWindowBase
    {
        private const double BarHeight = 32;
        private readonly Border _shell;
        private readonly TextBlock _translateLabel;
        private Rect _watched;
        private bool _anchored;
        private int _frontPidOnEnter;

        // Button glyphs are SVG path data (24x24 viewBox) drawn via
        // Avalonia.Controls.Shapes.Path. No PNG assets.
        private const string GlobeIcon = "M12,2 A10,10 0 1,0 12,22 A10,10 0 1,0 12,2 Z M2,12 L22,12 M12,2 C7.5,6.5 7.5,17.5 12,22 M12,2 C16.5,6.5 16.5,17.5 12,22";
        private const string RefreshIcon = "M20,11 A8,8 0 1,0 17.7,17.7 M20,4 L20,11 L13,11";
        private const string EyeIcon = "M2,12 C5,6 19,6 22,12 C19,18 5,18 2,12 Z M12,9 A3,3 0 1,0 12,15 A3,3 0 1,0 12,9 Z";
        private const string CloseIcon = "M5,5 L19,19 M19,5 L5,19";

        private readonly List<Button> _buttons = new();

        public ScreenReaderFrameToolbar(Action<string>? log = null)
            : base(MacOverlayStyle.PassiveOverlay with { ClickThrough = false }, log, "Screen Reader Toolbar")
        {
            Height = BarHeight;
            var (_, translate) = MakeButton(GlobeIcon, "แปล: เปิด", OnToggleTranslate, giveFocusBack: true);
            _translateLabel = translate;
            MakeButton(RefreshIcon, "เลือกกรอบใหม่", OnPick, giveFocusBack: false);
            MakeButton(EyeIcon, "ซ่อน", OnHide, giveFocusBack: true);
            MakeButton(CloseIcon, "ปิด", OnClose, giveFocusBack: true);
            _shell = new Border
            {
                Height = BarHeight,
                CornerRadius = new CornerRadius(BarHeight / 2),
                Background = OverlayTheme.Solid("#E60B1020"),
                BorderBrush = OverlayTheme.Solid("#6694A3B8"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4, 0),
                Child = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center },
            };
            foreach (var button in _buttons) ((StackPanel)_shell.Child).Children.Add(button);
            _shell.PointerEntered += OnPointerEnter;
            Content = _shell;
        }

        public Action? CloseClicked { get; set; }
        public Action? HideClicked { get; set; }
        public Action? ToggleTranslateClicked { get; set; }
        public Action? PickRegionClicked { get; set; }
        // Test seam: the pid the last click handler saw as frontmost.
        public int LastClickFrontPid { get; private set; }
        // Test seam: the button labels in pill order.
        public IReadOnlyList<string> Captions => _buttons.Select(b => (b.Tag as TextBlock)?.Text ?? "").ToList();

        public void ShowAt(Rect watched, bool translateEnabled)
        {
            _watched = watched;
            // Set before SetTranslateState so its label change re-measures and re-places the pill
            // immediately.
            _anchored = true;
            SetTranslateState(translateEnabled);
            Reanchor();
            ShowOverlay();
        }

        // Per-frame ON/OFF state of the translate button label.
        public void SetTranslateState(bool enabled)
        {
            _translateLabel.Text = enabled ? "แปล: เปิด" : "แปล: ปิด";
            // The label text changes the pill's width, so the window is re-placed to keep its
            // right edge on the frame.
            if (_anchored) Reanchor(); // the pill is right-aligned — its width changes, the right edge anchors
        }

        // Right-aligned to the watched frame, docked just above its top edge.
        private void Reanchor()
        {
            // Measuring with unbounded space gives the pill's natural width, which becomes the
            // window width.
            _shell.Measure(Size.Infinity);
            // Ceiling to the pixel so the window width is whole.
            var w = Math.Ceiling(_shell.DesiredSize.Width);
            PlaceAt(new Rect(
                _watched.Right - w,
                _watched.Y - (BarHeight + 8) + 5,
                w,
                BarHeight));
        }

        private (Button Button, TextBlock Label) MakeButton(string icon, string text, Action onClick, bool giveFocusBack)
        {
            var label = new TextBlock
            {
                Text = text,
                FontSize = 12,
                // White labels inside the dark rounded-rect buttons.
                Foreground = Brushes.White,
                FontFamily = OverlayTheme.ResolveFont(null),
                VerticalAlignment = VerticalAlignment.Center
            };
            // SVG glyph (not a PNG) drawn before the caption.
            var glyph = new Path
            {
                Data = Geometry.Parse(icon),
                Stroke = Brushes.White,
                StrokeThickness = 1.6,
                Width = 11,
                Height = 11,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            };
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Children = { glyph, label }
            };
            var button = new Button
            {
                Content = content,
                Height = 22,
                MinWidth = 52,
                Margin = new Thickness(3, 0),
                Padding = new Thickness(9, 0),
                FontWeight = FontWeight.Normal,
                Background = OverlayTheme.Solid("#FF1E293B"),
                BorderBrush = OverlayTheme.Solid("#6694A3B8"),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                // Clicks must never move keyboard focus off the watched window.
                Focusable = false,
                Cursor = new Cursor(StandardCursorType.Hand),
                Tag = label
            };
            button.Click += (_, _) =>
            {
                // The app that was frontmost when the pointer entered the toolbar.
                var front = _frontPidOnEnter;
                LastClickFrontPid = front;
                Log?.Invoke($"[mac-screen-reader][toolbar] click \"{label.Text}\" front_pid={front}");
                // A failing handler is logged and does not stop focus from being handed back.
                try { onClick(); }
                catch (Exception ex) { Log?.Invoke($"[mac-screen-reader][toolbar] \"{label.Text}\" FAILED: {ex.Message}"); }
                // A pid of 0 means the front app was unknown or this process, and then focus is
                // not moved.
                if (giveFocusBack && front > 0) ActivatePid(front, Log);
            };
            _buttons.Add(button);
            return (button, label);
        }

        private void OnToggleTranslate() => ToggleTranslateClicked?.Invoke();

        private void OnPick() => PickRegionClicked?.Invoke();

        private void OnHide() => HideClicked?.Invoke();

        private void OnClose() => CloseClicked?.Invoke();

        private void OnPointerEnter(object? sender, PointerEventArgs e)
        {
            // Remember which app is frontmost so a click can hand focus back to it.
            _frontPidOnEnter = FrontmostPid();
        }

        // The front application as seen through NSWorkspace; 0 when unknown or when it is this
        // process.
        internal static int FrontmostPid()
        {
            try
            {
                var workspace = MacObjc.Send(MacObjc.objc_getClass("NSWorkspace"), MacObjc.Sel("sharedWorkspace"));
                var front = workspace == IntPtr.Zero ? IntPtr.Zero : MacObjc.Send(workspace, MacObjc.Sel("frontmostApplication"));
                if (front == IntPtr.Zero) return 0;
                var pid = MacOverlayNative.SendInt(front, MacObjc.Sel("processIdentifier"));
                // Returning 0 for this process keeps a click from activating the toolbar's own
                // app.
                return pid == Environment.ProcessId ? 0 : pid;
            }
            catch { return 0; }
        }

        internal static void ActivatePid(int pid, Action<string>? log)
        {
            try
            {
                var running = MacObjc.SendPtrInt(
                    MacObjc.objc_getClass("NSRunningApplication"),
                    MacObjc.Sel("runningApplicationWithProcessIdentifier:"),
                    pid);
                if (running == IntPtr.Zero) return;
                // The option value 2 is the flag named in the trailing comment; activation happens
                // even when another app is active.
                MacObjc.SendVoidLong(running, MacObjc.Sel("activateWithOptions:"), 1 << 1); // NSApplicationActivateIgnoringOtherApps
                log?.Invoke($"[mac-screen-reader][toolbar] gave focus back to pid={pid}");
            }
            catch { }
        }

        // Test seam: raises the Click event of the button with the given caption.
        internal bool Press(string caption)
        {
            // Captions are matched against current label text, so the translate button must be
            // pressed by its current ON or OFF wording.
            var button = _buttons.FirstOrDefault(x => (x.Tag as TextBlock)?.Text == caption);
            if (button == null) return false;
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            return true;
        }

    }
}
