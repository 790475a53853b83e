namespace ThaiGameTranslator.App.Services;

/// <summary>The API settings file (api_settings.json in the app's data folder).</summary>
public sealed class ApiSettingsService
{
    public ApiSettingsService(string settingsPath) => SettingsPath = settingsPath;

    public string SettingsPath { get; }
}
