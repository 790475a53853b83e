using System.Runtime.CompilerServices;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// v2.4.0-beta.6 — heuristic English lemmatizer for the analyzer
/// stage of TGT's translation pipeline.
///
/// Public result kept identical to v2.4.0-beta.5 (Item1 = lemma).
/// v2.4.0-beta.6 added <see cref="LemmaWithConfidence"/> which:
///   * irregular verbs/nouns → confidence 1.0
///     (because these are exact-match table entries; we are certain
///     "went" is the past form of "go" without looking at the game)
///   * heuristic suffix rules (ies/ied/ing/ed) → confidence 0.7
///     (a suffix match can be wrong)
///   * sibilant "-es" and bare "-s" stripping, or no change at all
///     → confidence 1.0
///
/// The analyzer records this confidence as a per-token signal so
/// future selection / decisioning code (and dashboards) can
/// distinguish "we are certain" from "we are guessing" without re-
/// running the lemmatizer.
///
/// No dictionary files, no SQLite, no spaCy: suited to mobile +
/// console targets. A larger pretrained dictionary (WordNet) is a
/// future win but would require a build-time data pack.
/// </summary>
public static class EnglishLemmatizer
{
    /// <summary>
    /// Confidence of an irregular/table-driven match. Callers should
    /// treat values ≥ 0.95 as "deterministic".
    /// </summary>
    public const double HighConfidence = 1.0;

    /// <summary>
    /// Confidence of a heuristic suffix-stripping rule. Callers should
    /// NOT rely on this for the primary cache key path; the existing
    /// v2.4.0-beta.5 lemma remains the canonical cache key.
    /// </summary>
    public const double RuleConfidence = 0.7;

    /// <summary>
    /// Lookup a word against the irregular-verb / irregular-noun
    /// tables; falls back to suffix stripping if no entry exists.
    /// Returns only the lemma of <see cref="LemmaWithConfidence"/>
    /// (the v2.4.0-beta.5 behaviour).
    /// </summary>
    public static string LemmaOf(string word)
    {
        return LemmaWithConfidence(word).Lemma;
    }

    /// <summary>
    /// v2.4.0-beta.6 — same lemma derivation as <see cref="LemmaOf"/>
    /// but also reports a confidence score in [0.0, 1.0]:
    ///   * 1.0 = irregular table hit, sibilant "-es" / bare "-s"
    ///     strip, or word left unchanged
    ///   * 0.7 = "-ies" / "-ied" / "-ing" / "-ed" rule applied (might be wrong)
    /// </summary>
    public static (string Lemma, double Confidence) LemmaWithConfidence(string word)
    {
        if (string.IsNullOrEmpty(word))
        {
            // Null input returns an empty lemma with full confidence instead of throwing.
            return (word ?? string.Empty, HighConfidence);
        }
        // strip trailing apostrophe residue the tokenizer can still leak
        var stripped = word.TrimEnd('\'', '’', 'ʼ');
        if (stripped.Length == 0)
        {
            return (string.Empty, HighConfidence);
        }

        // Lemmas are always lower case, so "Went" and "went" both give "go".
        var lower = stripped.ToLowerInvariant();
        // The table is checked before any suffix rule, so entries such as "flies" or "goes" are
        // not split by the heuristics below.
        if (Irregulars.TryGetValue(lower, out var irregular))
        {
            return (irregular, HighConfidence);
        }

        // suffix heuristics (order matters: .ies before .es, .ed
        // before bare .s so 'carries' maps to 'carry' and 'walked'
        // does not stop at 'walke')
        string? stem;
        // The length guard leaves short words alone: "ties" has length 4 and skips this rule,
        // while "carries" becomes "carry".
        if (lower.Length > 4 && lower.EndsWith("ies"))
        {
            stem = lower;
            return (stem.Substring(0, stem.Length - 3) + "y", RuleConfidence);
        }
        if (lower.Length > 4 && lower.EndsWith("ied"))
        {
            stem = lower;
            return (stem.Substring(0, stem.Length - 3) + "y", RuleConfidence);
        }
        // The -ing rule does not restore a dropped e or undouble a consonant, so "making" needs
        // its table entry, and an unlisted "hoping" becomes "hop".
        if (lower.Length > 4 && lower.EndsWith("ing") && HasVowel(lower.Substring(0, lower.Length - 3)))
        {
            stem = lower;
            return (stem.Substring(0, stem.Length - 3), RuleConfidence);
        }
        // Only sibilant stems drop "-es" here ("boxes" to "box", "wishes" to "wish"); other -es
        // words fall through to the later rules, so "makes" is caught by the -s rule.
        if (lower.Length > 3 && lower.EndsWith("es"))
        {
            stem = lower;
            var adj = stem.Substring(0, stem.Length - 2);
            if (adj.EndsWith("ss") || adj.EndsWith("sh") || adj.EndsWith("ch") ||
                adj.EndsWith("x") || adj.EndsWith("z"))
            {
                return (adj, HighConfidence);
            }
        }
        if (lower.Length > 3 && lower.EndsWith("ed") && !lower.EndsWith("eed") &&
            HasVowel(lower.Substring(0, lower.Length - 2)))
        {
            stem = lower;
            // Stripping -ed cuts to the bare stem, so "walked" gives "walk" but an unlisted
            // "hoped" gives "hop", hence the lower confidence.
            return (stem.Substring(0, stem.Length - 2), RuleConfidence);
        }
        // Words ending in "ss" are left alone so "class" stays "class"; "is", "has" and non-plural
        // words such as "this" or "always" never reach here because they are in the table.
        if (lower.Length > 2 && lower.EndsWith("s") && !lower.EndsWith("ss"))
        {
            stem = lower;
            return (stem.Substring(0, stem.Length - 1), HighConfidence);
        }
        return (lower, HighConfidence);
    }

    /// <summary>
    /// True if the lemmatizer would map the surface form to something
    /// different than the input (verb conjugation, irregular, etc.).
    /// </summary>
    public static bool HasLemma(string word)
    {
        if (string.IsNullOrEmpty(word))
        {
            return false;
        }
        var lower = LemmaOf(word);
        // The comparison is ordinal on the lower-cased input, so a word that only loses trailing
        // apostrophes, such as "dogs'", also counts as changed.
        return !string.Equals(lower, word.ToLowerInvariant(), StringComparison.Ordinal);
    }

    private static bool HasVowel(string s) => s.AsSpan().IndexOfAny("aeiouy") >= 0;

    /// <summary>
    /// Keys must be lower case because lookups use the lower-cased word with ordinal comparison; a
    /// mixed-case key would never match.
    /// </summary>
    private static readonly Dictionary<string, string> Irregulars =
        new(StringComparer.Ordinal)
        {
            ["am"] = "be",
            ["is"] = "be",
            ["are"] = "be",
            ["was"] = "be",
            ["were"] = "be",
            ["been"] = "be",
            ["being"] = "be",

            ["has"] = "have",
            ["had"] = "have",
            ["having"] = "have",

            ["does"] = "do",
            ["did"] = "do",
            ["done"] = "do",
            ["doing"] = "do",

            ["went"] = "go",
            ["gone"] = "go",
            ["going"] = "go",
            ["goes"] = "go",

            ["came"] = "come",
            ["coming"] = "come",
            ["comes"] = "come",

            ["saw"] = "see",
            ["seen"] = "see",
            ["seeing"] = "see",
            ["sees"] = "see",

            ["took"] = "take",
            ["taken"] = "take",
            ["taking"] = "take",
            ["takes"] = "take",

            ["got"] = "get",
            ["gotten"] = "get",
            ["getting"] = "get",
            ["gets"] = "get",

            ["made"] = "make",
            ["making"] = "make",
            ["makes"] = "make",

            ["said"] = "say",
            ["saying"] = "say",
            ["says"] = "say",

            ["knew"] = "know",
            ["known"] = "know",
            ["knowing"] = "know",
            ["knows"] = "know",

            ["thought"] = "think",
            ["thinking"] = "think",
            ["thinks"] = "think",

            ["found"] = "find",
            ["finding"] = "find",
            ["finds"] = "find",

            ["gave"] = "give",
            ["given"] = "give",
            ["giving"] = "give",
            ["gives"] = "give",

            ["told"] = "tell",
            ["telling"] = "tell",
            ["tells"] = "tell",

            ["felt"] = "feel",
            ["feeling"] = "feel",
            ["feels"] = "feel",

            ["left"] = "leave",
            ["leaving"] = "leave",
            ["leaves"] = "leave",

            ["brought"] = "bring",
            ["bringing"] = "bring",
            ["brings"] = "bring",

            ["bought"] = "buy",
            ["buying"] = "buy",
            ["buys"] = "buy",

            ["caught"] = "catch",
            ["catching"] = "catch",
            ["catches"] = "catch",

            ["taught"] = "teach",
            ["teaching"] = "teach",
            ["teaches"] = "teach",

            ["fought"] = "fight",
            ["fighting"] = "fight",
            ["fights"] = "fight",

            ["ran"] = "run",
            ["running"] = "run",
            ["runs"] = "run",

            ["wrote"] = "write",
            ["written"] = "write",
            ["writing"] = "write",
            ["writes"] = "write",

            ["spoke"] = "speak",
            ["spoken"] = "speak",
            ["speaking"] = "speak",
            ["speaks"] = "speak",

            ["heard"] = "hear",
            ["hearing"] = "hear",
            ["hears"] = "hear",

            ["sent"] = "send",
            ["sending"] = "send",
            ["sends"] = "send",

            ["meant"] = "mean",
            ["meaning"] = "mean",
            ["means"] = "mean",

            ["kept"] = "keep",
            ["keeping"] = "keep",
            ["keeps"] = "keep",

            ["lost"] = "lose",
            ["losing"] = "lose",
            ["loses"] = "lose",

            ["won"] = "win",
            ["winning"] = "win",
            ["wins"] = "win",

            ["sold"] = "sell",
            ["selling"] = "sell",
            ["sells"] = "sell",

            ["paid"] = "pay",
            ["paying"] = "pay",
            ["pays"] = "pay",

            ["chose"] = "choose",
            ["chosen"] = "choose",
            ["choosing"] = "choose",
            ["chooses"] = "choose",

            ["drew"] = "draw",
            ["drawn"] = "draw",
            ["drawing"] = "draw",
            ["draws"] = "draw",

            ["broke"] = "break",
            ["broken"] = "break",
            ["breaking"] = "break",
            ["breaks"] = "break",

            ["drove"] = "drive",
            ["driven"] = "drive",
            ["driving"] = "drive",
            ["drives"] = "drive",

            ["ate"] = "eat",
            ["eaten"] = "eat",
            ["eating"] = "eat",
            ["eats"] = "eat",

            ["fell"] = "fall",
            ["fallen"] = "fall",
            ["falling"] = "fall",
            ["falls"] = "fall",

            ["flew"] = "fly",
            ["flown"] = "fly",
            ["flying"] = "fly",
            ["flies"] = "fly",

            ["forgot"] = "forget",
            ["forgotten"] = "forget",
            ["forgetting"] = "forget",
            ["forgets"] = "forget",

            ["held"] = "hold",
            ["holding"] = "hold",
            ["holds"] = "hold",

            ["led"] = "lead",
            ["leading"] = "lead",
            ["leads"] = "lead",

            ["met"] = "meet",
            ["meeting"] = "meet",
            ["meets"] = "meet",

            ["putting"] = "put",
            ["puts"] = "put",

            ["rose"] = "rise",
            ["risen"] = "rise",
            ["rising"] = "rise",
            ["rises"] = "rise",

            ["sang"] = "sing",
            ["sung"] = "sing",
            ["singing"] = "sing",
            ["sings"] = "sing",

            ["sat"] = "sit",
            ["sitting"] = "sit",
            ["sits"] = "sit",

            ["stood"] = "stand",
            ["standing"] = "stand",
            ["stands"] = "stand",

            ["swam"] = "swim",
            ["swum"] = "swim",
            ["swimming"] = "swim",
            ["swims"] = "swim",

            ["threw"] = "throw",
            ["thrown"] = "throw",
            ["throwing"] = "throw",
            ["throws"] = "throw",

            ["woke"] = "wake",
            ["woken"] = "wake",
            ["waking"] = "wake",
            ["wakes"] = "wake",

            ["wore"] = "wear",
            ["worn"] = "wear",
            ["wearing"] = "wear",
            ["wears"] = "wear",

            ["beat"] = "beat",
            ["beaten"] = "beat",
            ["beating"] = "beat",
            ["beats"] = "beat",

            ["began"] = "begin",
            ["begun"] = "begin",
            ["beginning"] = "begin",
            ["begins"] = "begin",

            ["called"] = "call",
            ["calling"] = "call",
            ["calls"] = "call",

            ["shopping"] = "shop",
            ["shopped"] = "shop",
            ["shops"] = "shop",

            // irregular comparatives and plural nouns
            ["better"] = "good",
            ["best"] = "good",
            ["worse"] = "bad",
            ["worst"] = "bad",
            ["more"] = "many",
            ["most"] = "many",
            ["less"] = "little",
            ["least"] = "little",

            ["men"] = "man",
            ["women"] = "woman",
            ["children"] = "child",
            ["feet"] = "foot",
            ["teeth"] = "tooth",
            ["geese"] = "goose",
            ["mice"] = "mouse",
            ["lice"] = "louse",
            ["people"] = "person",
            ["oxen"] = "ox",
            ["data"] = "datum",
            ["criteria"] = "criterion",

            // closed-class words ending in a single s, kept whole instead of losing the -s
            ["this"] = "this",
            ["his"] = "his",
            ["its"] = "its",
            ["yes"] = "yes",
            ["thus"] = "thus",
            ["always"] = "always",
            ["perhaps"] = "perhaps",
        };
}
