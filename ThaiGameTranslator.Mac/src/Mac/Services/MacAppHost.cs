/*
 * Builds the services one app instance shares, in an order that matters: the data folder exists
 * before anything writes to it, and the logger comes before settings, version info and device
 * identity because each of these logs through it. Version feeds the default API options, and those
 * options plus the token store feed the API client, session, licence and translator. Settings are
 * read once and held as one object. SaveSettings writes that object back, and the translator's
 * backend mode is taken from it. The remaining members are a one-text translate call, a lazily
 * built credit reader, and logging callbacks for the capture loop.
 */
using System.Text.Json;
using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Api.Tokens;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services.Account;
using ThaiGameTranslator.Mac.Services.Capture;

namespace ThaiGameTranslator.Mac.Services;

/// <summary>
/// The program's composition root: the data folder, log, settings, API client, session, licence,
/// translator and device identity that every window and service of one app instance shares.
/// </summary>
public sealed class MacAppHost
{
    /// <summary>
    /// Used only by SaveSettings, so settings.json is written indented.
    /// </summary>
    private static readonly JsonSerializerOptions SettingsJson = new() { WriteIndented = true };
    /// <summary>
    /// Created on the first TryGetCreditBalanceAsync call and reused by every later call.
    /// </summary>
    private MacCreditBalance? _credits;

    /// <summary>The app's own folder, where the app also looks for its .env.</summary>
    public MacAppHost() : this(DefaultDataDirectory(), null, null, null) { }

    /// <param name="apiOptions">Null reads the API address from api_settings.json in the data folder.</param>
    /// <param name="tokens">Null keeps the session in the macOS Keychain.</param>
    /// <param name="logger">Null writes logs/app.log in the data folder.</param>
    public MacAppHost(string dataDirectory, ApiOptions? apiOptions, ITokenStore? tokens, AppLogger? logger)
    {
        DataDirectory = dataDirectory;
        // CreateDirectory does nothing when the folder already exists. The logger, the settings
        // file and the device identity below all rely on the folder being there.
        Directory.CreateDirectory(DataDirectory);
        Logger = logger ?? new AppLogger(Path.Combine(DataDirectory, "logs", "app.log"));
        SettingsPath = Path.Combine(DataDirectory, "settings.json");
        // LoadSettings reads SettingsPath and may warn through Logger, so it must follow the two
        // lines above.
        Settings = LoadSettings();
        Version = new AppVersionInfo(AppContext.BaseDirectory, Logger);
        // The resulting id goes to LicenseService and into every request that TranslateAsync
        // sends.
        DeviceId = MacDeviceIdentity.Resolve(DataDirectory, MachineIdProvider.GetStableDeviceIdHash(), Logger.Info);

        // Applies only when the caller passed no options. A missing address in api_settings.json
        // becomes an empty BaseUrl, and version and channel come from Version, which is why
        // Version is built first.
        apiOptions ??= new ApiOptions
        {
            BaseUrl = new ApiSettingsService(Path.Combine(DataDirectory, "api_settings.json")).BaseUrl ?? string.Empty,
            AppVersion = Version.Version,
            Channel = Version.Channel,
        };
        tokens ??= new MacKeychainTokenStore { Log = Logger.Info };
        ApiClient = new ThaiTranslatorApiClient(apiOptions, tokens, Logger);
        Session = new SessionService(ApiClient, tokens, Logger);
        License = new LicenseService(ApiClient, DeviceId, Logger);
        // The lambda reads Settings.TranslationMode each time it runs, not once here, so a mode
        // changed on the shared Settings object is picked up without rebuilding the translator.
        Translator = new CloudTranslator(ApiClient, License, Session, logger: Logger,
            backendModeProvider: () => BackendModeFor(Settings.TranslationMode));
        Logger.Info($"[mac-shell] host ready data={DataDirectory} api={apiOptions.BaseUrl} v{Version.Version} ({Version.Channel})");
    }

    public string DataDirectory { get; }
    public AppLogger Logger { get; }
    public string SettingsPath { get; }
    public AppSettings Settings { get; }
    public AppVersionInfo Version { get; }
    public string DeviceId { get; }
    public ThaiTranslatorApiClient ApiClient { get; }
    public SessionService Session { get; }
    public LicenseService License { get; }
    public CloudTranslator Translator { get; }

    private static string DefaultDataDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyvoVik");

    /// <summary>
    /// A missing file gives defaults, and so does a file holding JSON null, which deserializes to
    /// null. Unreadable or malformed files are logged and also give defaults. Any other exception
    /// type propagates out of the constructor.
    /// </summary>
    private AppSettings LoadSettings()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Logger.Warn($"[mac-shell] settings unreadable ({ex.Message}) — starting from defaults");
        }
        return new AppSettings();
    }

    public void SaveSettings()
    {
        try
        {
            // The JSON is written to settings.json.tmp first and then moved over the real file, so
            // a write that fails partway leaves the previous settings.json intact.
            string temp = SettingsPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(Settings, SettingsJson));
            File.Move(temp, SettingsPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Save failures are logged and swallowed, so callers never see an exception from
            // saving.
            Logger.Warn($"[mac-shell] settings save failed: {ex.Message}");
        }
    }

    /// <summary>The backend's quality tier for a translation mode; null bills per character.</summary>
    public static string? BackendModeFor(TranslationMode mode) => mode switch
    {
        TranslationMode.GeneralFree => "general",
        TranslationMode.Fast => "fast",
        TranslationMode.Smart or TranslationMode.CloudFast => "balanced",
        TranslationMode.CloudSmart => "accurate",
        _ => null,
    };

    /// <summary>The signed-in account's credit balance from the server; null when it cannot be read.</summary>
    public async Task<double?> TryGetCreditBalanceAsync(CancellationToken ct = default)
    {
        // The client's refresh method is handed over so the credit reader can refresh the session
        // itself.
        _credits ??= new MacCreditBalance(ApiClient.TokenStore, ApiClient.Options.BaseUrl, Logger, ApiClient.TryRefreshNowAsync);
        // A null result from RefreshAsync becomes a null balance.
        return (await _credits.RefreshAsync("host", ct).ConfigureAwait(false))?.Balance;
    }

    /// <summary>Translates one text through the cloud API with per-call options.</summary>
    public async Task<string> TranslateAsync(string text, MacTranslationOptions options, CancellationToken ct = default)
    {
        // The single text is sent as a one-item batch with id "t-0". The source language goes on
        // both the item and the request.
        var request = new TranslateBatchRequest(options.StyleId, options.TargetLang, DeviceId,
            [new TranslateBatchItemRequest("t-0", text, options.SourceLang, TextSource: options.TextSource,
                ContextHint: options.ContextHint)],
            options.SourceLang, Mode: options.Mode, SourceKind: options.SourceKind, CaptureMethod: options.CaptureMethod,
            Origin: options.Origin, ProviderHint: options.ProviderHint, ProviderMode: options.ProviderMode,
            IsPreview: options.IsPreview, SaveMemory: options.SaveMemory, AllowThaiPolish: options.AllowThaiPolish,
            AllowHeavyFallback: options.AllowHeavyFallback, RaceProviders: options.RaceProviders);
        TranslateBatchResponse response = await ApiClient.TranslateBatchAsync(request, ct, options.Timeout).ConfigureAwait(false);
        // Only the first result is read. An empty Items list throws with code empty_response.
        TranslateBatchItemResult item = response.Items.FirstOrDefault()
            ?? throw new MacTranslationException("empty_response", "the server returned no translation");
        // A per-item server error becomes an exception carrying the server's code and message.
        if (item.Error is { } error) throw new MacTranslationException(error.Code, error.Message);
        return item.TranslatedText;
    }

    /// <summary>
    /// Produces one line such as "capabilities a=Ready b=Missing".
    /// </summary>
    public void LogCapabilities(IReadOnlyList<MacCapability> capabilities) =>
        Logger.Info("[mac-shell] capabilities " + string.Join(" ", capabilities.Select(c => $"{c.Id}={c.State}")));

    // Capture-loop callbacks for runs with no window of their own (support launches): they log.

    public void HandleMacRegionOcrUxEvent(MacRegionOcrUxEvent ev) =>
        Logger.Info($"[mac-capture] ux {ev.Code}: {ev.Message}");

    public void HandleCreditGateError(CreditGateErrorDecision decision) =>
        Logger.Warn($"[mac-capture] credit gate {decision.Code} → {decision.Action}: {decision.Title} — {decision.Body}");

    /// <summary>Always true: without a window to wait on, a lost target ends the run.</summary>
    public bool HandleOcrTargetLost(string detail)
    {
        Logger.Warn("[mac-capture] target lost: " + detail);
        // The capture loop receives true and stops.
        return true;
    }

    public void HandleOcrPermissionDenied(string message) =>
        Logger.Warn("[mac-capture] permission denied: " + message);
}
