using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using ThaiGameTranslator.Tests;

[assembly: AvaloniaTestApplication(typeof(AvaloniaTestApp))]

namespace ThaiGameTranslator.Tests;

/// <summary>Headless Avalonia for the UI tests ([AvaloniaFact]).</summary>
public sealed class AvaloniaTestApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<AvaloniaTestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
