using System.Security.Cryptography;
using System.Text;

namespace ThaiGameTranslator.Core.Services.ScreenReader;

/// <summary>
/// One voice the screen reader can speak with: the free local voice, a cloud voice (ApiName is
/// the cloud voice, billed), or "auto", which picks a cloud voice by the speaker's gender.
/// </summary>
public sealed record ScreenReaderVoiceOption(string Id, string? ApiName, string Gender, bool IsPaid, string LabelThai)
{
    public string DisplayThai => IsPaid ? LabelThai + " — เสียงคลาวด์ (ใช้เครดิต)" : LabelThai;
}

/// <summary>The voices offered, how they are stored in settings, and how auto resolves.</summary>
public static class ScreenReaderVoiceChoice
{
    /// <summary>The free local macOS voice; the default.</summary>
    public static readonly ScreenReaderVoiceOption Pattara = new("pattara", null, "female", false, "เสียงในเครื่อง");
    public static readonly ScreenReaderVoiceOption HdFemale = new("hd_f1", ScreenReaderAutoVoicePool.Female[0].ApiName, "female", true, "เสียงหญิง HD");
    public static readonly ScreenReaderVoiceOption HdMale = new("hd_m1", ScreenReaderAutoVoicePool.Male[0].ApiName, "male", true, "เสียงชาย HD");
    public static readonly ScreenReaderVoiceOption Auto = new("auto", HdFemale.ApiName, "female", true, "ออโต้ (ตามเพศตัวละคร)");

    public static IReadOnlyList<ScreenReaderVoiceOption> All { get; } = [Pattara, HdFemale, HdMale, Auto];

    /// <summary>The stored id, in any case; anything unknown is the local voice.</summary>
    public static ScreenReaderVoiceOption Parse(string? setting) =>
        All.FirstOrDefault(v => string.Equals(v.Id, setting?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Pattara;

    /// <summary>The id stored in settings ("auto:&lt;voice&gt;" resolutions store "auto").</summary>
    public static string ToSetting(ScreenReaderVoiceOption voice) => voice.Id.Split(':')[0];

    /// <summary>Auto speaks a male speaker with the male pool voice, anyone else with the female one.</summary>
    public static ScreenReaderVoiceOption ResolveForGender(ScreenReaderVoiceOption voice, SpeakerGender gender)
    {
        if (ToSetting(voice) != Auto.Id) return voice;
        var pooled = gender == SpeakerGender.Male ? ScreenReaderAutoVoicePool.Male[0] : ScreenReaderAutoVoicePool.Female[0];
        return voice with { Id = "auto:" + pooled.ApiName, ApiName = pooled.ApiName, Gender = pooled.Gender };
    }

    /// <summary>A file-name-safe key for one voice saying one text.</summary>
    public static string CacheKey(ScreenReaderVoiceOption voice, string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((voice.ApiName ?? voice.Id) + "|" + text)))[..32].ToLowerInvariant();
}

/// <summary>The cloud voices auto hands out to characters, by gender.</summary>
public static class ScreenReaderAutoVoicePool
{
    public sealed record PoolVoice(string ApiName, string Gender);

    public static IReadOnlyList<PoolVoice> Female { get; } =
        new[] { "Achernar", "Aoede", "Kore", "Leda" }.Select(n => new PoolVoice("th-TH-Chirp3-HD-" + n, "female")).ToList();

    public static IReadOnlyList<PoolVoice> Male { get; } =
        new[] { "Charon", "Fenrir", "Orus", "Puck" }.Select(n => new PoolVoice("th-TH-Chirp3-HD-" + n, "male")).ToList();

    public static PoolVoice? Find(string? apiName) =>
        Female.Concat(Male).FirstOrDefault(v => string.Equals(v.ApiName, apiName, StringComparison.Ordinal));
}

/// <summary>The voice a named character was given, and how its gender was learned.</summary>
public sealed record CharacterVoice(string Name, string? GameKey, string ApiName, string Gender, string Source)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public SpeakerGender GenderEnum => Gender switch { "male" => SpeakerGender.Male, "female" => SpeakerGender.Female, _ => SpeakerGender.Unknown };
}

/// <summary>
/// Which pool voice each character speaks with, so one character keeps one voice and characters
/// of a gender take the pool's voices in turn. Newest first, at most <see cref="Capacity"/>.
/// </summary>
public sealed class ScreenReaderVoiceBook
{
    public const int Capacity = 200;

    private readonly object _lock = new();
    private readonly List<CharacterVoice> _voices = new();

    public int Count { get { lock (_lock) return _voices.Count; } }

    public bool TryLookup(string name, string? gameKey, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out CharacterVoice? voice)
    {
        lock (_lock) voice = _voices.FirstOrDefault(v => Matches(v, name, gameKey));
        return voice != null;
    }

    public CharacterVoice Assign(string name, string? gameKey, SpeakerGender gender, string source)
    {
        var pool = gender == SpeakerGender.Male ? ScreenReaderAutoVoicePool.Male : ScreenReaderAutoVoicePool.Female;
        lock (_lock)
        {
            _voices.RemoveAll(v => Matches(v, name, gameKey));
            var pooled = pool[_voices.Count(v => v.GenderEnum == gender) % pool.Count];
            var voice = new CharacterVoice(ScreenReaderSpeakerName.Normalize(name), gameKey, pooled.ApiName, pooled.Gender, source);
            _voices.Insert(0, voice);
            if (_voices.Count > Capacity) _voices.RemoveRange(Capacity, _voices.Count - Capacity);
            return voice;
        }
    }

    public IReadOnlyList<CharacterVoice> Snapshot()
    {
        lock (_lock) return _voices.ToList();
    }

    public void Load(IEnumerable<CharacterVoice> voices)
    {
        lock (_lock)
        {
            _voices.Clear();
            _voices.AddRange(voices.Where(v => !string.IsNullOrWhiteSpace(v.Name)).Take(Capacity));
        }
    }

    private static bool Matches(CharacterVoice v, string name, string? gameKey) =>
        v.GameKey == gameKey && ScreenReaderNameVote.SameName(v.Name, name);
}
