
namespace ThaiGameTranslator.Core.Services.ScreenReader;

/// <summary>The outcome of matching the line against the gender evidence.</summary>
/// <param name="Gender">The verdict; <see cref="SpeakerGender.Unknown"/> when unsure.</param>
/// <param name="Reason">Which tell decided it, for the log — never spoken.</param>
/// <param name="Evidence">The words that matched, for the log — never spoken.</param>
public sealed record GenderVerdict(SpeakerGender Gender, string Reason, string Evidence);

/// <summary>
/// Guesses a voice's gender from the words it speaks.
/// </summary>
/// <remarks>
/// <para>The tells are Thai pronouns and polite particles in the translation,
/// Chinese self-reference and forms of address in the source, and English
/// honorifics. The lists hold generic words only; a name is never accepted as
/// evidence.</para>
/// <para>The translation is checked first, then the source. A line carrying
/// tells for both genders decides <see cref="SpeakerGender.Unknown"/> rather
/// than flipping between voices mid-conversation.</para>
/// </remarks>
public static class ScreenReaderGenderDetector
{
    /// <summary>
    /// Particles only a man says. ครับ/คร้าบ are never produced by a woman; ผม
    /// is a male first-person pronoun.
    /// </summary>
    private static readonly string[] ThaiMale = { "ครับ", "คร้าบ", "ผมชื่อ", "กระผม" };

    /// <summary>
    /// Particles only a woman says. ค่ะ/คะ are never produced by a man; ดิฉัน
    /// is a female first-person pronoun.
    /// </summary>
    private static readonly string[] ThaiFemale = { "ค่ะ", "คะ", "ดิฉัน", "ฉันชื่อ", "หนูชื่อ" };

    /// <summary>Chinese masculine self-reference and address.</summary>
    private static readonly string[] ZhMale = { "在下", "本座", "本公子", "公子", "少爷", "少爺", "老夫", "先生", "師兄", "师兄" };

    /// <summary>Chinese feminine self-reference and address.</summary>
    private static readonly string[] ZhFemale = { "奴家", "小女子", "姑娘", "小姐", "夫人", "娘子", "妾身", "師姐", "师姐" };

    /// <summary>English honorifics. "mr "/"sir " carry the trailing space on purpose.</summary>
    private static readonly string[] EnMale = { "mr.", "mr ", "sir ", "lord ", "master " };

    /// <summary>English honorifics for women.</summary>
    private static readonly string[] EnFemale = { "mrs.", "ms.", "miss ", "madam", "lady ", "mistress " };

    /// <summary>
    /// Decides a voice for a line.
    /// </summary>
    /// <param name="sourceText">The recognised source text.</param>
    /// <param name="translatedThai">The Thai the source was turned into, when there is one.</param>
    public static GenderVerdict Detect(string sourceText, string? translatedThai = null)
    {
        // Thai first.
        SpeakerGender fromThai = Score(translatedThai ?? string.Empty, ThaiMale, ThaiFemale, out string? thaiHit);
        // A decisive Thai verdict ends the search, so the source text is never consulted and
        // cannot override it. A conflicting Thai line (both genders) falls through to the source.
        if (fromThai != SpeakerGender.Unknown)
        {
            return new GenderVerdict(fromThai, "thai_particle", thaiHit!);
        }

        // A null source is treated as empty, so Score returns Unknown for it instead of throwing.
        string source = sourceText ?? string.Empty;
        // Chinese tells are matched ordinally on the raw source, so traditional and simplified
        // forms are each listed separately.
        SpeakerGender fromZh = Score(source, ZhMale, ZhFemale, out string? zhHit);
        if (fromZh != SpeakerGender.Unknown)
        {
            return new GenderVerdict(fromZh, "zh_address", zhHit!);
        }

        // Only the English scope is lower-cased, because the honorific lists are lower-case. The
        // trailing spaces in "mr " and "sir " keep them from matching inside longer words, such as
        // "sir" in "desire".
        SpeakerGender fromEn = Score(source.ToLowerInvariant(), EnMale, EnFemale, out string? enHit);
        if (fromEn != SpeakerGender.Unknown)
        {
            return new GenderVerdict(fromEn, "en_honorific", enHit!);
        }

        return new GenderVerdict(SpeakerGender.Unknown, "no_signal", Evidence: null!);
    }

    /// <summary>
    /// What the configured voice becomes once a line's gender is known.
    /// </summary>
    /// <remarks>
    /// Unknown falls back to female.
    /// </remarks>
    public static SpeakerGender WithDefault(SpeakerGender detected)
        => detected == SpeakerGender.Unknown ? SpeakerGender.Female : detected;

    /// <summary>
    /// Scores one matching scope.
    /// </summary>
    /// <param name="text">Text already folded to the matcher's case rule.</param>
    /// <param name="male">Tells for a man, checked first.</param>
    /// <param name="female">Tells for a woman.</param>
    /// <param name="evidence">The first tell found, or <c>null</c>.</param>
    private static SpeakerGender Score(string text, string[] male, string[] female, out string? evidence)
    {
        evidence = null;
        // Empty or null text can carry no tell, so this returns Unknown and leaves the evidence
        // null.
        if (string.IsNullOrEmpty(text))
        {
            return SpeakerGender.Unknown;
        }

        string? maleHit = FirstHit(text, male);
        string? femaleHit = FirstHit(text, female);

        // A verdict needs tells from one side only. A single male tell beside any female tell
        // gives no gender.
        if (maleHit != null && femaleHit == null)
        {
            evidence = maleHit;
            return SpeakerGender.Male;
        }

        if (femaleHit != null && maleHit == null)
        {
            evidence = femaleHit;
            return SpeakerGender.Female;
        }

        // Both (or neither) — no verdict; record both tells when both matched.
        if (maleHit != null && femaleHit != null)
        {
            // Both tells are logged joined by "+", for example "ครับ+ค่ะ", while the gender stays
            // Unknown.
            evidence = maleHit + "+" + femaleHit;
        }

        return SpeakerGender.Unknown;
    }

    /// <summary>The first needle present, or <c>null</c>.</summary>
    private static string? FirstHit(string text, IReadOnlyList<string> needles)
    {
        foreach (string needle in needles)
        {
            // The match is an ordinal substring test with no word boundary (except for the short
            // particle คะ, which must not run into a following Thai letter), so list order decides
            // which tell is reported when several match.
            if (needle == "คะ" ? ContainsParticle(text, needle) : text.Contains(needle, StringComparison.Ordinal))
            {
                return needle;
            }
        }

        return null;
    }

    /// <summary>True when the needle occurs without a Thai letter or mark directly after it.</summary>
    private static bool ContainsParticle(string text, string needle)
    {
        for (int i = text.IndexOf(needle, StringComparison.Ordinal); i >= 0; i = text.IndexOf(needle, i + 1, StringComparison.Ordinal))
        {
            int end = i + needle.Length;
            if (end >= text.Length || text[end] < '\u0E01' || text[end] > '\u0E4E')
            {
                return true;
            }
        }

        return false;
    }
}
