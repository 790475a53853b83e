using ThaiGameTranslator.Core.Services.Video;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>Loads the system ICU that the Thai word breaker uses, once, before the editor lays out any text.</summary>
internal static class MacIcuResolver
{
    /// <summary>"unregistered" until the first call, then "loaded" or "unavailable".</summary>
    public static string State { get; private set; } = "unregistered";

    public static void EnsureRegistered()
    {
        if (State != "unregistered") return;
        State = WordBreaker.IsAvailable ? "loaded" : "unavailable";
    }
}
