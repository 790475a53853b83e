using Avalonia;
using Avalonia.Headless;
using ThaiGameTranslator.Tests;

[assembly: AvaloniaTestApplication(typeof(AvaloniaTestApp))]

namespace ThaiGameTranslator.Tests;

/// <summary>Headless Avalonia for the UI tests ([AvaloniaFact]): the program's own App, so its
/// theme, styles and resources are loaded.</summary>
public static class AvaloniaTestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<ThaiGameTranslator.Mac.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
