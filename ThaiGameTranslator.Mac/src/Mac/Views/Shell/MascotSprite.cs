/*
 * Loads a mascot sprite sheet and its frame metadata once per process and animates it inside a
 * control. MascotSpriteSheet.Shared locates the PNG, reads the sibling JSON for frame count, grid
 * columns, frame size and rate, checks that the bitmap is large enough, and caches the result, or
 * null, for every later caller. MascotSprite takes that shared sheet at construction and uses its
 * frame interval for a DispatcherTimer. Visibility changes on the control and on its host window
 * start or stop that timer. Render then copies the current frame's square out of the sheet.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace ThaiGameTranslator.Mac.Views.Shell
{
    // The shared mascot sprite sheet (a grid of square frames) plus its `mascot_idle.json`
    // metadata. Loaded once; a sheet that does not match its metadata falls back to the logo.
    internal sealed class MascotSpriteSheet
    {
        public const string FolderName = "mascot";
        public const string SheetFileName = "mascot_idle.png";
        public const string MetaFileName = "mascot_idle.json";

        /// <summary>
        /// Guards the one-time load so concurrent first callers cannot decode the sheet twice.
        /// </summary>
        private static readonly object Gate = new();
        private static MascotSpriteSheet? _shared;
        /// <summary>
        /// Set before loading starts, so a failed load is cached as null and never retried. Only
        /// the first caller's log receives the load messages.
        /// </summary>
        private static bool _loadTried;

        private MascotSpriteSheet(Bitmap sheet, int frames, int columns, int frameSize, double fps, string path)
        {
            Sheet = sheet;
            Frames = frames;
            Columns = columns;
            FrameSize = frameSize;
            // The rate is clamped to 1..60 fps; the default 11.94 fps gives about 83.7 ms per
            // frame.
            FrameInterval = TimeSpan.FromMilliseconds(1000.0 / Math.Clamp(fps, 1, 60));
            Path = path;
        }

        public Bitmap Sheet { get; }
        public int Frames { get; }
        public int Columns { get; }
        public int FrameSize { get; }
        public TimeSpan FrameInterval { get; }
        public string Path { get; }

        public static MascotSpriteSheet? Shared(Action<string>? log = null)
        {
            lock (Gate)
            {
                if (_loadTried) return _shared;
                _loadTried = true;
                try
                {
                    var sheetPath = FindSheetPath();
                    if (sheetPath is null)
                    {
                        log?.Invoke("[mac-shell] mascot sprite: no mascot_idle.png (bundle Resources/mascot or installer/macos/mascot) — logo fallback");
                        return null;
                    }
                    // Metadata is read from the .json that sits beside whichever sheet was found,
                    // so bundle and installer copies each pair with their own file.
                    var metaPath = System.IO.Path.ChangeExtension(sheetPath, ".json");
                    // metadata defaults match the shipped sheet (84 frames, 12 columns, 256px, ~11.94fps)
                    var frames = 84;
                    var columns = 12;
                    var frameSize = 256;
                    var fps = 11.943184564855757;
                    if (File.Exists(metaPath))
                    {
                        // Missing keys keep the defaults above. A key with the wrong JSON type
                        // throws, which the catch turns into the logo fallback.
                        using var doc = JsonDocument.Parse(File.ReadAllText(metaPath));
                        var root = doc.RootElement;
                        if (root.TryGetProperty("frames", out var f)) frames = f.GetInt32();
                        if (root.TryGetProperty("columns", out var c)) columns = c.GetInt32();
                        if (root.TryGetProperty("frameSize", out var s)) frameSize = s.GetInt32();
                        if (root.TryGetProperty("fps", out var r)) fps = r.GetDouble();
                    }
                    var sheet = new Bitmap(sheetPath);
                    // Ceiling division gives the row count. With 84 frames and 12 columns, (84 +
                    // 11) / 12 = 7 rows, so a 256px sheet must be at least 3072x1792.
                    var expectedRows = (frames + columns - 1) / Math.Max(1, columns);
                    if (frames < 1 || columns < 1 || frameSize < 8 ||
                        sheet.PixelSize.Width < columns * frameSize ||
                        sheet.PixelSize.Height < expectedRows * frameSize)
                    {
                        log?.Invoke($"[mac-shell] mascot sprite: {sheetPath} does not match its metadata ({sheet.PixelSize}, frames={frames} columns={columns} size={frameSize}) — logo fallback");
                        // The rejected bitmap is disposed here because nothing else will hold it.
                        sheet.Dispose();
                        return null;
                    }
                    _shared = new MascotSpriteSheet(sheet, frames, columns, frameSize, fps, sheetPath);
                    log?.Invoke($"[mac-shell] mascot sprite loaded {sheetPath} frames={frames} size={frameSize}px fps={fps:0.0}");
                }
                catch (Exception ex)
                {
                    log?.Invoke("[mac-shell] mascot sprite failed to load: " + ex.Message + " — logo fallback");
                    _shared = null;
                }
                return _shared;
            }
        }

        // bundle Resources first; then installer/macos in up to eight parent folders.
        internal static string? FindSheetPath()
        {
            var baseDir = AppContext.BaseDirectory;
            // The bundled location is one level above the base directory, under Resources/mascot.
            var bundled = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, "..", "Resources", FolderName, SheetFileName));
            if (File.Exists(bundled)) return bundled;
            var dir = new DirectoryInfo(baseDir);
            // The first candidate is the base directory itself, then each parent in turn, stopping
            // early at the filesystem root.
            for (var i = 0; i < 8 && dir is not null; i++, dir = dir.Parent)
            {
                var candidate = System.IO.Path.Combine(dir.FullName, "installer", "macos", FolderName, SheetFileName);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        public Rect SourceRect(int frame)
        {
            // The double modulo maps any int, including negatives, into 0..Frames-1. For example,
            // frame -1 with 84 frames gives 83, which is column 11 and row 6, at (2816, 1536) with
            // 256px frames.
            var i = ((frame % Frames) + Frames) % Frames;
            return new Rect((i % Columns) * FrameSize, (i / Columns) * FrameSize, FrameSize, FrameSize);
        }
    }

    // Draws the shared mascot sheet frame by frame at the sheet's frame rate, centered in a
    // square. The timer runs only while the control and its window are visible; it stops on
    // detach.
    public sealed class MascotSprite : Control
    {
        /// <summary>
        /// Runs at Render priority. It only ticks once UpdateTimer starts it.
        /// </summary>
        private readonly DispatcherTimer _timer;
        private readonly MascotSpriteSheet? _sheet;
        /// <summary>
        /// The host window is kept so its visibility can be observed; it is null while the control
        /// is detached or hosted outside a Window.
        /// </summary>
        private Window? _window;
        private int _frame;
        private string _mood = "idle";

        public MascotSprite()
        {
            // The static Log is passed here, so a log assigned after the first sprite is built
            // never sees the load messages.
            _sheet = MascotSpriteSheet.Shared(Log);
            _timer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = _sheet?.FrameInterval ?? TimeSpan.FromMilliseconds(84)
            };
            _timer.Tick += delegate { Advance(); };
            RenderTransformOrigin = RelativePoint.Center;
            ClipToBounds = false;
        }

        // The host wires a diagnostics log in (optional; null = silent).
        public static Action<string>? Log { get; set; }
        public bool HasFrames => _sheet is not null;

        // Read-only test accessors.
        internal int Frame => _frame;
        internal bool IsStepping => _timer.IsEnabled;

        // "happy" scales up slightly, "confused" tilts and dims a little, "sleepy" dims;
        // anything else (or empty) is "idle" with no transform.
        public string Mood
        {
            get => _mood;
            set
            {
                // Matching below is case-sensitive, so "Happy" is stored as given but gets the
                // plain idle look.
                _mood = string.IsNullOrWhiteSpace(value) ? "idle" : value;
                (ITransform? transform, double opacity) = _mood switch
                {
                    "happy" => (new ScaleTransform(1.04, 1.04) as ITransform, 1.0),
                    "confused" => (new RotateTransform(-3) as ITransform, 0.96),
                    "sleepy" => (null, 0.55),
                    _ => (null, 1.0)
                };
                RenderTransform = transform;
                Opacity = opacity;
            }
        }

        internal void ShowFrame(int frame)
        {
            // This uses the same wrap as SourceRect, so _frame stays in range for Advance. Without
            // a sheet the frame is pinned to 0.
            _frame = _sheet is null ? 0 : ((frame % _sheet.Frames) + _sheet.Frames) % _sheet.Frames;
            InvalidateVisual();
        }

        // Steps to the next frame, wrapping at the end of the sheet.
        private void Advance()
        {
            if (_sheet is null)
            {
                // A sheetless sprite has nothing to step through, so a stray tick shuts the timer
                // off.
                _timer.Stop();
                return;
            }
            _frame = (_frame + 1) % _sheet.Frames;
            InvalidateVisual();
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            if (_sheet is null || Bounds.Width <= 0 || Bounds.Height <= 0) return;
            // The frame is drawn into the largest centered square. For example, 200x120 bounds
            // give size 120 at (40, 0).
            var size = Math.Min(Bounds.Width, Bounds.Height);
            var dest = new Rect((Bounds.Width - size) / 2, (Bounds.Height - size) / 2, size, size);
            using (context.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.HighQuality }))
                context.DrawImage(_sheet.Sheet, _sheet.SourceRect(_frame), dest);
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            _window = TopLevel.GetTopLevel(this) as Window;
            // The control subscribes to the window's property changes so that hiding the whole
            // window stops the timer, even though the control's own IsVisible stays true.
            if (_window is not null) _window.PropertyChanged += OnWindowPropertyChanged;
            UpdateTimer();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            // Unsubscribing removes the window's reference to this control through the handler,
            // and the timer is stopped unconditionally.
            if (_window is not null) _window.PropertyChanged -= OnWindowPropertyChanged;
            _window = null;
            _timer.Stop();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == IsVisibleProperty) UpdateTimer();
        }

        // A hidden host window must not keep the animation running.
        private void OnWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == IsVisibleProperty) UpdateTimer();
        }

        private void UpdateTimer()
        {
            // All three conditions must hold: a sheet, a visible control and a visible host
            // Window. A missing window counts as hidden.
            var shouldRun = _sheet is not null && IsVisible && _window?.IsVisible == true;
            if (shouldRun && !_timer.IsEnabled) _timer.Start();
            else if (!shouldRun && _timer.IsEnabled) _timer.Stop();
        }
    }
}
