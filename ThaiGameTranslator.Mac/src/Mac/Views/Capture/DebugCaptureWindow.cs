/*
 * Shows one captured image with each OCR row drawn as a box at its pixel coordinates. Translated
 * rows also get a text card just below their box, and a scrollable list under the image describes
 * every row. BuildStage builds the image-plus-overlay grid. Both the window and SaveRendered use
 * it; SaveRendered lays the same grid out off screen and writes it to a file. The window keeps its
 * bitmap open until it closes.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ThaiGameTranslator.App.Models;

namespace ThaiGameTranslator.Mac.Views.Capture;

/// <summary>Debug inspection window for one captured image and its filtered OCR rows.</summary>
public sealed class DebugCaptureWindow : Window
{
    private readonly Grid _stage;
    private readonly Bitmap _bitmap;

    public DebugCaptureWindow(
        string imagePath,
        IReadOnlyList<TranslatedOcrRegion> rows,
        string summary)
    {
        Title = "Debug Capture";
        Width = 1100;
        Height = 760;
        Background = new SolidColorBrush(Color.Parse("#070B14"));
        // The bitmap stays in a field because the stage's Image keeps drawing from it; it is
        // disposed only in the Closed handler below.
        _bitmap = new Bitmap(imagePath);

        _stage = BuildStage(_bitmap, rows);

        var summaryPanel = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(12),
            Children =
            {
                new TextBlock
                {
                    Text = summary,
                    FontWeight = FontWeight.Bold,
                    Foreground = new SolidColorBrush(Color.Parse("#E8EEF9"))
                }
            }
        };

        // Skipped rows show their skip reason and original text. Other rows show position, size,
        // confidence to two decimals, source text, translation and provider.
        foreach (var row in rows)
        {
            summaryPanel.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.Parse(row.IsSkipped ? "#8FA4C1" : "#E5ECF8")),
                Text = row.IsSkipped
                    ? $"[Skipped: {row.SkipReason}] {row.OriginalText}"
                    : $"[{row.X},{row.Y} {row.Width}×{row.Height} conf:{row.Confidence:F2}] {row.SourceText}  →  {row.TranslatedText}  ({row.ProviderLabel})"
            });
        }

        // The image area takes the remaining height, and the row list gets a fixed 200 pixels.
        var grid = new Grid { RowDefinitions = new RowDefinitions("*,200") };
        // DownOnly shrinks a large capture to fit but never enlarges a small one, and the overlay
        // scales together with the image because both sit in the same stage.
        grid.Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = new Viewbox
            {
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly,
                Child = _stage
            }
        });
        grid.Children.Add(new Border
        {
            [Grid.RowProperty] = 1,
            Background = new SolidColorBrush(Color.Parse("#11182B")),
            Child = new ScrollViewer { Content = summaryPanel }
        });

        Content = grid;
        Closed += (_, _) => _bitmap.Dispose();
    }

    private static Grid BuildStage(Bitmap bitmap, IReadOnlyList<TranslatedOcrRegion> rows)
    {
        var canvas = new Canvas
        {
            Width = bitmap.PixelSize.Width,
            Height = bitmap.PixelSize.Height,
            IsHitTestVisible = false
        };
        foreach (var row in rows)
        {
            // A row counts as translated only if it is not skipped and its translation is neither
            // empty nor a lone dash. Only those rows get green boxes and a card.
            var translated = !row.IsSkipped && !string.IsNullOrEmpty(row.TranslatedText) && row.TranslatedText != "-";
            // Sizes are floored at 2 pixels so zero-sized OCR boxes still show as a visible mark.
            var box = new Border
            {
                Width = Math.Max(2, row.Width),
                Height = Math.Max(2, row.Height),
                BorderThickness = new Thickness(2),
                BorderBrush = new SolidColorBrush(Color.Parse(translated ? "#22C55E" : "#94A3B8")),
                Background = new SolidColorBrush(Color.Parse(translated ? "#2222C55E" : "#1194A3B8"))
            };
            Canvas.SetLeft(box, row.X);
            Canvas.SetTop(box, row.Y);
            canvas.Children.Add(box);

            if (translated)
            {
                // Full-size bordered card under the source rectangle.
                var label = new Border
                {
                    Background = new SolidColorBrush(Color.Parse("#E60A1B36")),
                    BorderBrush = new SolidColorBrush(Color.Parse("#7DD3FC")),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 2),
                    MaxWidth = Math.Max(160, row.Width * 1.6),
                    Child = new TextBlock
                    {
                        Text = row.TranslatedText,
                        Foreground = Brushes.White,
                        FontSize = Math.Clamp(row.Height * 0.8, 12, 40),
                        FontFamily = new FontFamily("Thonburi"),
                        TextWrapping = TextWrapping.Wrap
                    }
                };
                // The card width cap grows with the box: a 50-pixel-wide box still allows 160, and
                // a 200-pixel box allows 320. Font size is 80% of box height clamped to 12–40, so
                // a 30-pixel row gets 24.
                Canvas.SetLeft(label, row.X);
                // The card sits 2 pixels below the box's bottom edge so the source text stays
                // visible.
                Canvas.SetTop(label, row.Y + row.Height + 2);
                canvas.Children.Add(label);
            }
        }

        // 1:1 artwork mapping so overlay coordinates line up pixel-for-pixel.
        var grid = new Grid { Width = bitmap.PixelSize.Width, Height = bitmap.PixelSize.Height };
        grid.Children.Add(new Image { Source = bitmap, Stretch = Stretch.None });
        // The canvas is added after the image so it paints on top of it.
        grid.Children.Add(canvas);
        return grid;
    }

    /// <summary>
    /// Returns true on success; any failure opening the image, laying it out, rendering or writing
    /// the file is caught and reported as false.
    /// </summary>
    public static bool SaveRendered(string imagePath, IReadOnlyList<TranslatedOcrRegion> rows, string path)
    {
        try
        {
            using var bitmap = new Bitmap(imagePath);
            var stage = BuildStage(bitmap, rows);
            // Measure and Arrange must run before Render because this stage is never attached to a
            // window. The fixed grid size makes the output exactly the image's pixel size.
            var size = new Size(stage.Width, stage.Height);
            stage.Measure(size);
            stage.Arrange(new Rect(size));
            using var target = new RenderTargetBitmap(new PixelSize((int)size.Width, (int)size.Height));
            target.Render(stage);
            target.Save(path);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
