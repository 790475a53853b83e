using System.Linq;
using ThaiGameTranslator.Mac.Services.Native;

namespace ThaiGameTranslator.Mac.Services.Capture;

/// <summary>
/// Tracks the dominant OCR language for the CURRENT capture source and decides
/// which languages the next pass is allowed to search. Votes from executed passes
/// narrow recognition to one non-Thai language once it holds a clear majority;
/// periodic full-spectrum probes and sustained empty passes drop back to auto-detect.
/// </summary>
public sealed class MacOcrLanguageState
{
    /// <summary>
    /// Narrowed passes between full-spectrum probes once a language is active, so a
    /// different language can still take over.
    /// </summary>
    public const int ProbeEvery = 8;

    /// <summary>
    /// Consecutive passes that recognized NO usable text once narrowed → drop back to
    /// auto-detect.
    /// </summary>
    public const int MaxWeakCycles = 3;

    /// <summary>Minimum total votes before any decision is trusted.</summary>
    private const int MinVotes = 3;

    /// <summary>Fraction of the current vote total a language must hold to become active.</summary>
    private const double Majority = 0.70;

    /// <summary>
    /// Thai is absent from this list, so Thai votes are never counted and Thai never becomes the
    /// active language.
    /// </summary>
    private static bool IsNarrowable(string code) => code is "en" or "ja" or "zh" or "ko";

    /// <summary>
    /// Maps a supported-language code to the recognition languages for a narrowed pass;
    /// <c>null</c> means auto-detect.
    /// </summary>
    public static string[]? LanguagesFor(string? lang) => lang switch
    {
        "en" => new[] { "en-US" },
        "ja" => new[] { "ja-JP", "en-US" },
        "zh" => new[] { "zh-Hans", "zh-Hant", "en-US" },
        "ko" => new[] { "ko-KR", "en-US" },
        _ => null,
    };

    private readonly System.Action<string>? _log;

    private string? _sourceKey;
    private string? _active;            // dominant non-Thai language; null = auto-detect
    private int _narrowedPasses;        // passes spent while narrowed (probe cadence)
    private int _weakPasses;            // consecutive passes with zero usable recognized text
    private bool _probePending;         // arm a probe explicitly (next pass always runs full-spectrum)

    private readonly object _gate = new();
    private readonly System.Collections.Generic.Dictionary<string, int> _votes = new(StringComparer.Ordinal);

    public MacOcrLanguageState(System.Action<string>? log = null) => _log = log;

    /// <summary>Dominant non-Thai language of the current source, or <c>null</c> while unverified (Auto).</summary>
    public string? Active { get { lock (_gate) return _active; } }

    /// <summary>The current capture source this state belongs to, for the comparison line.</summary>
    public string? SourceKey { get { lock (_gate) return _sourceKey; } }

    /// <summary>Label for the comparison line.</summary>
    public string Label => Active ?? "Auto";

    /// <summary>
    /// Declares which capture source the next pass belongs to; a different source
    /// resets the state back to auto-detect.
    /// </summary>
    public void BeginSource(string sourceKey)
    {
        lock (_gate)
        {
            // Repeating the same source keeps its votes; only a change of source resets them.
            if (string.Equals(sourceKey, _sourceKey, StringComparison.Ordinal)) return;
            var was = _active;
            ResetLocked();
            // _sourceKey still holds the old source here, so the log shows the change from old to
            // new.
            _log?.Invoke($"[mac-capture] ActiveSourceLanguage: source changed \"{_sourceKey ?? "-"}\" -> \"{sourceKey}\" reset {was ?? "auto"} -> auto");
            _sourceKey = sourceKey;
        }
    }

    /// <summary>
    /// Options for the next pass. Narrowed passes use the active language's set; every
    /// <see cref="ProbeEvery"/>th narrowed pass runs full-spectrum. Spends one unit of
    /// the probe budget, so call it at most once per pass that will actually execute.
    /// </summary>
    public NativeOcrOptions NextOptions(bool fast)
    {
        string[]? languages;
        lock (_gate)
        {
            // With ProbeEvery 8, the 9th, 17th, 25th… calls after narrowing run full-spectrum,
            // because the counter is checked before it is incremented.
            var probe = _active is null || _probePending || (_narrowedPasses > 0 && _narrowedPasses % ProbeEvery == 0);
            _probePending = false;
            if (_active is not null) _narrowedPasses++;
            languages = probe ? null : LanguagesFor(_active);
        }
        return new NativeOcrOptions
        {
            Languages = languages,
            Level = fast ? NativeOcrLevel.Fast : NativeOcrLevel.Accurate,
            AutoDetect = languages is null
        };
    }

    /// <summary>
    /// Options WITHOUT consuming the probe budget.
    /// </summary>
    public NativeOcrOptions PeekOptions(bool fast)
    {
        string[]? languages;
        // Peeking ignores the probe cadence and the pending flag, so it can differ from the next
        // NextOptions result.
        lock (_gate) languages = LanguagesFor(_active);
        return new NativeOcrOptions
        {
            Languages = languages,
            Level = fast ? NativeOcrLevel.Fast : NativeOcrLevel.Accurate,
            AutoDetect = languages is null
        };
    }

    /// <summary>
    /// Records one executed pass's outcome. <paramref name="voteCounts"/> is the
    /// per-language tally for the pass; <paramref name="usableLines"/> is how many
    /// lines survived normalization (zero ⇒ the pass recognized nothing usable).
    /// </summary>
    public void Record(System.Collections.Generic.IReadOnlyDictionary<string, int> voteCounts, int usableLines, bool wasAutoDetect)
    {
        lock (_gate)
        {
            if (_active is not null)
            {
                // A full-spectrum pass that found a different narrowable language drops the
                // current guess and re-decides from this pass's votes.
                if (wasAutoDetect)
                {
                    var probed = voteCounts
                        .Where(kv => IsNarrowable(kv.Key))
                        .OrderByDescending(kv => kv.Value)
                        .FirstOrDefault();
                    // A single vote for another narrowable language in a probe is enough to drop
                    // the current guess.
                    if (probed.Key is not null && probed.Key != _active && probed.Value >= 1)
                    {
                        Drop($"probe_voted_{probed.Key}");
                        AddVotes(voteCounts);
                        Decide();
                        return;
                    }
                }

                // Sustained silence on the same active guess drops it.
                _weakPasses = usableLines == 0 ? _weakPasses + 1 : 0;
                if (_weakPasses >= MaxWeakCycles)
                {
                    Drop($"no_usable_text_{_weakPasses}_passes");
                    return;
                }
            }
            // Reached while in auto mode, and while narrowed when no probe override or weak drop
            // applied.
            AddVotes(voteCounts);
            Decide();
        }
    }

    /// <summary>Drops back to auto-detect and restarts vote accounting.</summary>
    public void Reset(string reason)
    {
        lock (_gate)
        {
            if (_active is null && _votes.Count == 0) return;
            Drop(reason);
        }
    }

    private void AddVotes(System.Collections.Generic.IReadOnlyDictionary<string, int> counts)
    {
        foreach (var (code, n) in counts)
        {
            if (!IsNarrowable(code)) continue;
            _votes[code] = (_votes.TryGetValue(code, out var c) ? c : 0) + n;
        }
        // Decay so an old run that ENDED does not keep outvoting a new one forever.
        if (_votes.Values.Sum() > 40)
            foreach (var key in _votes.Keys.ToList()) _votes[key] /= 2;
    }

    private void Decide()
    {
        var total = _votes.Values.Sum();
        // Below three votes nothing changes, which also keeps Sum and First from running on an
        // empty table.
        if (total < MinVotes) return;
        var top = _votes.OrderByDescending(kv => kv.Value).First();
        // For example, en=7 out of 10 becomes active, since 7 >= 7.0; en=6 out of 9 stays auto,
        // since 6 < 6.3.
        var next = top.Value >= total * Majority ? top.Key : null;
        // An unchanged result keeps the probe and weak counters running.
        if (next == _active) return;
        _log?.Invoke($"[mac-capture] ActiveSourceLanguage: {_active ?? "auto"} -> {next ?? "auto"} votes={string.Join(",", _votes.Select(kv => $"{kv.Key}={kv.Value}"))} source=\"{_sourceKey}\"");
        _active = next;
        _narrowedPasses = 0;
        _weakPasses = 0;
    }

    private void Drop(string reason)
    {
        _log?.Invoke($"[mac-capture] ActiveSourceLanguage: {_active ?? "auto"} -> auto reason={reason} source=\"{_sourceKey}\"");
        // Votes are cleared too, so a language has to earn its majority again from zero.
        ResetLocked();
    }

    private void ResetLocked()
    {
        _votes.Clear();
        _active = null;
        _narrowedPasses = 0;
        _weakPasses = 0;
        _probePending = false;
    }
}
