/*
 * Holds one selectable translation language. The constructor normalizes the code and names, then
 * derives a flag emoji, a display label and a lowercase search string from them. FromDtos builds
 * the list from tuples by dropping blank codes, keeping the first entry for each code and sorting
 * by Thai name, then English name.
 */
namespace ThaiGameTranslator.Mac.Services.Voice;

/// <summary>
/// ภาษาของ Translation API ที่เลือกได้ — เวอร์ชัน Avalonia ใช้ธง emoji แทนรูปจาก System.Drawing
/// </summary>
public sealed class LiveInterpreterLanguage
{
    public LiveInterpreterLanguage(string code, string name, string thaiName)
    {
        // Null becomes empty, and " EN " becomes "en"; the flag table below is keyed by lowercase
        // codes.
        Code = (code ?? string.Empty).Trim().ToLowerInvariant();
        Name = (name ?? string.Empty).Trim();
        // A blank Thai name falls back to Name, which makes the two equal for the label check
        // below.
        ThaiName = string.IsNullOrWhiteSpace(thaiName) ? Name : thaiName.Trim();
        FlagEmoji = FlagEmojiForLanguageCode(Code);
        // Code "en" with Name "English" and no Thai name gives "English (en)"; when a distinct
        // Thai name is present, the label becomes that name followed by "(English)".
        DisplayName = string.Equals(ThaiName, Name, StringComparison.OrdinalIgnoreCase)
            ? Name + " (" + Code + ")"
            : ThaiName + " (" + Name + ")";
        SearchText = $"{Code} {Name} {ThaiName} {DisplayName} {FlagEmoji}".ToLowerInvariant();
    }

    public string Code { get; }
    public string Name { get; }
    public string ThaiName { get; }
    public string FlagEmoji { get; }
    public string DisplayName { get; }
    public string SearchText { get; }

    public override string ToString() => DisplayName;

    public static List<LiveInterpreterLanguage> FromDtos(IEnumerable<(string Code, string Name, string ThaiName)> languages)
    {
        // Blank codes are filtered out before construction, and for a duplicated code only the
        // first one in input order survives.
        return languages
            .Where(l => !string.IsNullOrWhiteSpace(l.Code))
            .Select(l => new LiveInterpreterLanguage(l.Code, l.Name, l.ThaiName))
            .GroupBy(l => l.Code, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(l => l.ThaiName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Any code not in the table maps to null and ends up as an empty string, meaning no flag.
    /// </summary>
    private static string FlagEmojiForLanguageCode(string code)
    {
        var countryCode = code switch
        {
            "af" => "ZA", "sq" => "AL", "ar" => "SA", "az" => "AZ", "eu" => "ES", "be" => "BY", "bn" => "BD",
            "bs" => "BA", "bg" => "BG", "ca" => "ES", "zh" => "CN", "hr" => "HR", "cs" => "CZ", "da" => "DK",
            "nl" => "NL", "en" => "US", "et" => "EE", "fi" => "FI", "fr" => "FR", "gl" => "ES", "de" => "DE",
            "el" => "GR", "gu" => "IN", "he" => "IL", "hi" => "IN", "hu" => "HU", "is" => "IS", "id" => "ID",
            "it" => "IT", "ja" => "JP", "kn" => "IN", "kk" => "KZ", "ko" => "KR", "lv" => "LV", "lt" => "LT",
            "mk" => "MK", "ms" => "MY", "ml" => "IN", "mr" => "IN", "no" => "NO", "fa" => "IR", "pl" => "PL",
            "pt" => "PT", "pa" => "IN", "ro" => "RO", "ru" => "RU", "sr" => "RS", "sk" => "SK", "sl" => "SI",
            "es" => "ES", "sw" => "TZ", "su" => "ID", "sv" => "SE", "tl" => "PH", "ta" => "IN", "te" => "IN",
            "th" => "TH", "tr" => "TR", "uk" => "UA", "ur" => "PK", "uz" => "UZ", "vi" => "VN", "cy" => "GB",
            _ => null
        };
        return countryCode == null ? string.Empty : RegionalFlagEmoji(countryCode);
    }

    private static string RegionalFlagEmoji(string countryCode)
    {
        if (countryCode.Length != 2)
            return string.Empty;
        // Regional indicator letters start at U+1F1E6 for 'A', so "TH" gives U+1F1F9 and U+1F1ED,
        // a pair that renders as one flag.
        var first = 0x1F1E6 + (char.ToUpperInvariant(countryCode[0]) - 'A');
        var second = 0x1F1E6 + (char.ToUpperInvariant(countryCode[1]) - 'A');
        return char.ConvertFromUtf32(first) + char.ConvertFromUtf32(second);
    }
}
