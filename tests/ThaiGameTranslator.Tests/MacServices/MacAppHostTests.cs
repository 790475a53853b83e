/*
 * Runs in the MacDataFolders collection, whose XDG config and data folders point at temp folders,
 * so every MacAppHost reads and writes there. One test checks that settings and the device id
 * carry over to a second host. The other checks that an unreadable settings.json falls back to
 * defaults while api_settings.json supplies the API base URL.
 */
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services;

namespace ThaiGameTranslator.Tests.MacServices;

[Collection(MacDataFolders.Name)]
public class MacAppHostTests
{
    [Fact]
    public void Settings_saved_by_one_host_are_loaded_by_the_next()
    {
        MacDataFolders.InTemp(config =>
        {
            var first = new MacAppHost();
            Assert.StartsWith(config, first.DataDirectory);
            first.Settings.FontSize = 41;
            first.Settings.StyleId = "novel";
            first.Settings.TranslationMode = TranslationMode.CloudSmart;
            first.SaveSettings();

            var second = new MacAppHost();
            Assert.Equal(first.SettingsPath, second.SettingsPath);
            Assert.Equal(41, second.Settings.FontSize);
            Assert.Equal("novel", second.Settings.StyleId);
            Assert.Equal(TranslationMode.CloudSmart, second.Settings.TranslationMode);
            // The device id is a 64-character string, created once and then reused by the next
            // host.
            Assert.Equal(64, second.DeviceId.Length);
            Assert.Equal(first.DeviceId, second.DeviceId);
            // InTemp needs a result, so the body returns 0.
            return 0;
        });
    }

    [Fact]
    public void Unreadable_settings_start_from_defaults_and_the_api_address_comes_from_api_settings()
    {
        MacDataFolders.InTemp(config =>
        {
            string data = new MacAppHost().DataDirectory;
            File.WriteAllText(Path.Combine(data, "settings.json"), "{ not json");
            File.WriteAllText(Path.Combine(data, "api_settings.json"), """{"baseUrl":"http://127.0.0.1:5999/api/v1"}""");

            var host = new MacAppHost();
            Assert.Equal(new AppSettings().FontSize, host.Settings.FontSize);
            Assert.Equal("http://127.0.0.1:5999/api/v1", host.ApiClient.Options.BaseUrl);
            return 0;
        });
    }
}
