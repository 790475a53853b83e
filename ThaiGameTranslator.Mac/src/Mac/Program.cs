/*
 * Starts the Avalonia desktop app with platform detection, the Inter font, Thai fallback fonts and
 * trace logging, then runs the classic desktop lifetime.
 */
using Avalonia;
using Avalonia.Media;
using System;
using ThaiGameTranslator.Mac.Services.Document;

namespace ThaiGameTranslator.Mac;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(new FontManagerOptions { FontFallbacks = [new() { FontFamily = MacDocFonts.SystemThaiDefault }, new() { FontFamily = MacDocFonts.NotoThaiName }] })
            .LogToTrace();
}
