namespace ThaiGameTranslator.Mac.Support;

/// <summary>A browser window handed to the bridge as a crop target; the bridge reads its app name and
/// title by name.</summary>
internal sealed record BrowserWindowInfo(string AppName, string Title);
