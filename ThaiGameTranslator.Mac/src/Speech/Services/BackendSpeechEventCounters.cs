namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// Per-category tally of backend speech events for diagnostics.
/// Not synchronized; meant to be updated from a single thread.
///
/// Counters are cleared by <see cref="Reset"/>. They are NOT persisted —
/// they are session-local.
/// </summary>
public sealed class BackendSpeechEventCounters
{
    public int Hello { get; private set; }
    public int BridgeReady { get; private set; }
    public int TranslationTokens { get; private set; }
    public int TranslationSegment { get; private set; }
    public int Error { get; private set; }
    public int Status { get; private set; }
    public int SonioxRaw { get; private set; }
    public int Unknown { get; private set; }
    public int ParseError { get; private set; }

    /// <summary>Total events seen since last reset.</summary>
    public int Total { get; private set; }

    public void Reset()
    {
        // Every counter, including Total, returns to zero; adding a counter means adding it here
        // and in FormatSummary.
        Hello = BridgeReady = TranslationTokens = TranslationSegment = 0;
        Error = Status = SonioxRaw = Unknown = ParseError = 0;
        Total = 0;
    }

    public void Increment(BackendSpeechEventParser.ParsedEvent ev)
    {
        // Total counts every event, including parse failures, so it equals the sum of all category
        // counters.
        Total++;
        // A parse failure is counted only as ParseError; its Kind is ignored.
        if (ev.ParseError != null)
        {
            ParseError++;
            return;
        }
        // A kind outside the listed cases raises only Total, so Total can then exceed the category
        // sum.
        switch (ev.Kind)
        {
            case BackendSpeechEventParser.EventKind.Hello: Hello++; break;
            case BackendSpeechEventParser.EventKind.BridgeReady: BridgeReady++; break;
            case BackendSpeechEventParser.EventKind.TranslationTokens: TranslationTokens++; break;
            case BackendSpeechEventParser.EventKind.TranslationSegment: TranslationSegment++; break;
            case BackendSpeechEventParser.EventKind.Error: Error++; break;
            case BackendSpeechEventParser.EventKind.Status: Status++; break;
            case BackendSpeechEventParser.EventKind.SonioxRaw: SonioxRaw++; break;
            case BackendSpeechEventParser.EventKind.Unknown: Unknown++; break;
        }
    }

    /// <summary>One-line summary suitable for the diagnostics dump.</summary>
    public string FormatSummary() =>
        $"total={Total} hello={Hello} bridge_ready={BridgeReady} " +
        $"translation_tokens={TranslationTokens} translation_segment={TranslationSegment} " +
        $"error={Error} status={Status} soniox_raw={SonioxRaw} " +
        $"unknown={Unknown} parse_error={ParseError}";
}
