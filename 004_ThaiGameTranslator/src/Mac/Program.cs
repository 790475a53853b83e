using Avalonia;
using System;

namespace ThaiGameTranslator.Mac;

internal static class Program
{
    /// <summary>
    /// Avalonia needs the UI thread marked single-threaded apartment on Windows.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
