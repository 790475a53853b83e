namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// Pure decision logic for translating a backend token into a new subtitle
/// overlay status. Kept separate so it can be unit tested without booting
/// Avalonia.
/// </summary>
public static class RealtimeSubtitleStatusMachine
{
    /// <summary>
    /// Status and TranslationStarted travel together, so callers hand back the previous Decision
    /// rather than only the status.
    /// </summary>
    public readonly record struct Decision(
        RealtimeSubtitleStatus Status,
        bool TranslationStarted)
    {
        public static Decision Initial => new(RealtimeSubtitleStatus.Idle, false);
    }

    /// <summary>
    /// Apply a parsed backend line to the current status. Returns the new
    /// decision. Callers must persist <see cref="Decision.TranslationStarted"/>
    /// across calls.
    /// </summary>
    public static Decision Apply(Decision current, BackendSpeechEventParser.ParsedEvent ev)
    {
        switch (ev.Kind)
        {
            case BackendSpeechEventParser.EventKind.BridgeReady:
                return current with { Status = RealtimeSubtitleStatus.ListeningForAudio };

            case BackendSpeechEventParser.EventKind.TranslationTokens:
                // Only the first non-empty token batch of a session switches to Translating; later
                // batches, and empty ones, leave the decision unchanged.
                if (ev.Tokens.Count > 0 && !current.TranslationStarted)
                    return new Decision(RealtimeSubtitleStatus.Translating, TranslationStarted: true);
                return current;

            case BackendSpeechEventParser.EventKind.Status:
                // The "no translation yet" status is ignored once translation has started, so a
                // late status line cannot replace Translating with NoSpeechDetected.
                if (string.Equals(ev.StatusCode, "LISTENING_NO_TRANSLATION_YET", StringComparison.Ordinal)
                    && !current.TranslationStarted)
                {
                    return current with { Status = RealtimeSubtitleStatus.NoSpeechDetected };
                }
                return current;

            case BackendSpeechEventParser.EventKind.Error:
                // Only this error code changes the status; every other error keeps the current
                // decision.
                if (string.Equals(ev.ErrorCode, "AUDIO_RATE_TOO_HIGH", StringComparison.Ordinal))
                    return current with { Status = RealtimeSubtitleStatus.AudioFormatInvalid };
                return current;

            // Unknown event kinds never change the decision.
            default:
                return current;
        }
    }
}
