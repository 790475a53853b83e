using System.IO.Compression;
using System.Text.Json;

namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>งานแปลวีดีโอหนึ่งงาน: ไฟล์ต้นฉบับ แทร็กซับ หน้าตาซับ การจัดเฟรม และเสียง</summary>
public sealed class VideoProject
{
    public string Name { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public VideoSourceInfo? Source { get; set; }

    /// <summary>ภาษาที่พูดในคลิป (null = ให้ตรวจเอง)</summary>
    public string? SpokenLanguage { get; set; }

    /// <summary>คำเฉพาะ (ชื่อคน สถานที่) ที่ใช้ช่วยถอดเสียงและแปล</summary>
    public List<string> ContextTerms { get; set; } = [];

    public List<SubtitleTrack> Tracks { get; set; } = [];
    public SubtitleStyle Style { get; set; } = new();
    public VideoFraming Framing { get; set; } = new();
    public VideoBackgroundMode Background { get; set; } = VideoBackgroundMode.Keep;

    /// <summary>วัตถุ (หลังลบพื้นหลัง) อยู่เหนือซับ</summary>
    public bool ForegroundAboveSubtitles { get; set; } = true;

    public List<AudioRegion> OriginalAudio { get; set; } = [];
    public List<AudioFadePoint> OriginalAudioFade { get; set; } = [];
    /// <summary>
    /// Save does not change this timestamp.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>แทร็กที่จะฝังลงวิดีโอ ตามลำดับในโปรเจกต์</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IEnumerable<SubtitleTrack> BurnTracks => Tracks.Where(t => t.Burn);
}

/// <summary>
/// ไฟล์โปรเจกต์ .tjt — zip ที่มี project.json และเสียงพากย์ของแต่ละท่อน (voice/…) ไปด้วย
/// ตอนเปิด เสียงถูกแตกไว้ในโฟลเดอร์เสียงของโปรเจกต์
/// </summary>
public static class VideoProjectStore
{
    public const string Extension = ".tjt";
    private const string ProjectEntry = "project.json";
    private const string VoiceFolder = "voice/";

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public static void Save(VideoProject project, string path, string appVersion)
    {
        // The JSON round-trip gives a deep copy, so rewriting VoiceAudioPath to in-zip paths
        // leaves the live project untouched. JsonIgnore properties are dropped from it.
        var copy = JsonSerializer.Deserialize<VideoProject>(JsonSerializer.Serialize(project, JsonOpts), JsonOpts)!;
        // The zip is written to a temp file and then moved over path. A failure part-way leaves
        // any earlier file at path as it was.
        var temp = path + ".tmp";
        using (var zip = new ZipArchive(File.Create(temp), ZipArchiveMode.Create))
        {
            // Entries are keyed by file name alone, compared case-insensitively. Cues whose clips
            // share a file name all point at the one entry, which holds the first clip's content.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var cue in copy.Tracks.SelectMany(t => t.Cues))
            {
                // A clip that no longer exists on disk is dropped from the saved cue rather than
                // failing the save.
                if (string.IsNullOrEmpty(cue.VoiceAudioPath) || !File.Exists(cue.VoiceAudioPath)) { cue.VoiceAudioPath = null; continue; }
                var name = Path.GetFileName(cue.VoiceAudioPath);
                if (names.Add(name)) zip.CreateEntryFromFile(cue.VoiceAudioPath, VoiceFolder + name);
                cue.VoiceAudioPath = VoiceFolder + name;
            }
            // appVersion goes in before the project properties. On load, System.Text.Json skips
            // it, because VideoProject has no such property.
            using var w = new Utf8JsonWriter(zip.CreateEntry(ProjectEntry).Open(), new JsonWriterOptions { Indented = true });
            var doc = JsonSerializer.SerializeToElement(copy, JsonOpts);
            w.WriteStartObject();
            w.WriteString("appVersion", appVersion);
            foreach (var p in doc.EnumerateObject()) p.WriteTo(w);
            w.WriteEndObject();
        }
        File.Move(temp, path, overwrite: true);
    }

    /// <param name="voiceDir">Folder for the project's voice clips, by project name.</param>
    public static VideoProject Load(string path, Func<string, string> voiceDir)
    {
        using var zip = ZipFile.OpenRead(path);
        var entry = zip.GetEntry(ProjectEntry) ?? throw new InvalidDataException("ไม่ใช่ไฟล์โปรเจกต์ (ไม่มี project.json)");
        VideoProject project;
        using (var s = entry.Open())
            project = JsonSerializer.Deserialize<VideoProject>(s, JsonOpts) ?? throw new InvalidDataException("project.json ว่างเปล่า");
        // voiceDir must return a folder that already exists, because ExtractToFile does not create
        // directories.
        var dir = voiceDir(project.Name);
        foreach (var cue in project.Tracks.SelectMany(t => t.Cues))
        {
            // A cue that points at an entry missing from the zip loses its voice instead of
            // failing the load.
            if (cue.VoiceAudioPath is not { } rel || zip.GetEntry(rel) is not { } voice) { cue.VoiceAudioPath = null; continue; }
            // GetFileName strips the voice/ prefix, so clips land directly in dir and overwrite
            // same-named files there.
            var target = Path.Combine(dir, Path.GetFileName(rel));
            voice.ExtractToFile(target, overwrite: true);
            cue.VoiceAudioPath = target;
        }
        return project;
    }
}
