using Avalonia;
using Avalonia.Headless;
using ThaiGameTranslator.Tests;

[assembly: AvaloniaTestApplication(typeof(AvaloniaTestApp))]
// Plain tests touch Dispatcher.UIThread too; run in parallel with the UI tests, one could create
// the UI dispatcher before the headless session does.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ThaiGameTranslator.Tests;

/// <summary>Headless Avalonia for the UI tests ([AvaloniaFact]): the program's own App, so its
/// theme, styles and resources are loaded.</summary>
public static class AvaloniaTestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<ThaiGameTranslator.Mac.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
