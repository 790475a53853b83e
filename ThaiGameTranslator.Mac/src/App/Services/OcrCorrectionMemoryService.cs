using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// OCR Correction Memory.
///
/// Store-only service. Persists high-confidence pairs of
/// (raw local OCR text, cloud Vision text) so that a lookup
/// can fix the same OCR mistake on a re-read of the same UI
/// element without re-paying the cloud Vision fee.
///
/// Storage layout:
///   %APPDATA%/ThaiGameTranslator/ocr_correction_memory.json
///
/// JSON shape:
///   [
///     { id, user_id, source_lang, target_lang, content_type,
///       site_origin, raw_local_ocr_text, cloud_vision_text,
///       normalized_raw_local_ocr, normalized_cloud_vision_text,
///       confidence_local, confidence_cloud, source_provider,
///       correction_quality_score, created_at, updated_at,
///       hit_count, status }
///   ]
///
/// Eligibility (validated by EvaluateEligibility):
///   - cloud.ok == true
///   - cloud.vision_text non-empty (after trim)
///   - content_type != GameUi
///   - is_sensitive == false
///   - cloud.confidence known && > local.confidence
///   - cloud.vision_text looks like the expected source language
///     (Latin script ≥ 70% for en/Latin source)
///   - similarity(raw_local_ocr, cloud.vision_text) >= 0.5
///     (above 0.5 means "the two clearly describe the same UI"
///      — below that they could be totally unrelated screens or
///      the cloud dropped most of the text)
///
/// Concurrency: a SemaphoreSlim(1,1) wraps every read-modify-write
/// so concurrent <see cref="TryRecordAsync"/> calls cannot lose
/// records. Reads are also serialized for the same reason (a
/// concurrent writer could be replacing the file under us).
/// </summary>
public sealed class OcrCorrectionMemoryService
{
    /// <summary>
    /// Snake-case naming plus the string enum converter fix the on-disk field names and enum
    /// spellings; changing either makes files already written unreadable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private const string FileName = "ocr_correction_memory.json";
    private const double SimilarityThreshold = 0.5;

    /// <summary>
    /// Passing null selects the default path under the roaming application data folder.
    /// </summary>
    private static readonly Lazy<OcrCorrectionMemoryService> _default =
        new(() => new OcrCorrectionMemoryService(null));

    /// <summary>Lazily created singleton accessor.</summary>
    public static OcrCorrectionMemoryService Default => _default.Value;

    private readonly string _filePath;
    private readonly SemaphoreSlim _fileLock = new(1, 1);

    /// <summary>In-memory mirror of the on-disk array. Loaded
    /// lazily on first read, refreshed by every write. Always
    /// accessed under <see cref="_fileLock"/>.</summary>
    private List<OcrCorrectionRecord>? _cache;

    public OcrCorrectionMemoryService(string? overridePath = null)
    {
        // An override path is used as given; its directory is not created here, only the default
        // one is.
        _filePath = overridePath ?? DefaultFilePath();
    }

    private static string DefaultFilePath()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ThaiGameTranslator");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, FileName);
    }

    // -------------------------------------------- Eligibility

    public readonly record struct Eligibility(
        bool IsEligible,
        string Reason,
        double Similarity,
        double CorrectionQualityScore);

    /// <summary>
    /// Eligibility gate — pure static, no I/O.
    /// Returns why an item was rejected, useful for telemetry
    /// and tests.
    /// </summary>
    public static Eligibility EvaluateEligibility(Input input)
    {
        if (input is null) return new(false, "null_input", 0, 0);

        if (!input.CloudOk)
            return new(false, "cloud_not_ok", 0, 0);

        if (string.IsNullOrWhiteSpace(input.CloudVisionText))
            return new(false, "cloud_text_empty", 0, 0);

        if (input.ContentType == OcrCorrectionContentType.GameUi)
            return new(false, "content_type_game_ui", 0, 0);

        if (input.IsSensitive)
            return new(false, "sensitive_content", 0, 0);

        if (input.ConfidenceCloud is null)
            return new(false, "cloud_confidence_unknown", 0, 0);

        // An unknown local confidence does not block the record: any known cloud confidence counts
        // as higher. Equal values are rejected.
        if (input.ConfidenceLocal is { } local && input.ConfidenceCloud.Value <= local)
            return new(false, "cloud_confidence_not_higher", 0, 0);

        // Language-script gate: only check when source_lang
        // strongly implies one script. Anything we can't tell
        // still passes.
        if (!CloudLanguageMatches(input.CloudVisionText, input.SourceLang))
            return new(false, "cloud_lang_mismatch", 0, 0);

        // Similarity check — must be at least
        // SimilarityThreshold after normalization. Below that
        // the two readings are too different to be a
        // half-decent OCR-correction record (could easily be
        // two different UI elements that happen to share a few
        // characters).
        var normLocal = NormalizeForSimilarity(input.RawLocalOcrText);
        var normCloud = NormalizeForSimilarity(input.CloudVisionText);
        // Text with no ASCII letters, such as pure Thai or digits, normalizes to empty and is
        // always rejected here, whatever its script.
        if (normLocal.Length == 0 || normCloud.Length == 0)
            return new(false, "normalized_empty", 0, 0);

        // Example: "confirm" against "confirn" gives bigram sets of 6 each with 5 shared, so 5 / 7
        // ≈ 0.71 and the pair passes.
        var sim = BigramJaccardSimilarity(normLocal, normCloud);
        // A similarity of exactly 0.5 passes; only values below it are rejected.
        if (sim < SimilarityThreshold)
            return new(false, "texts_not_related", sim, 0);

        var quality = ComputeQualityScore(input, sim);
        return new(true, "ok", sim, quality);
    }

    /// <summary>
    /// If the input passes <see cref="EvaluateEligibility"/> and
    /// the quality gates, persist a new record and return it.
    /// Otherwise return null without any disk write.
    /// </summary>
    public async Task<OcrCorrectionRecord?> TryRecordAsync(
        Input input,
        CancellationToken ct = default)
    {
        // The settings switch is checked before any work, so a disabled feature never touches the
        // file.
        if (!OcrAdaptiveLearningSettings.Default.IsEnabled())
            return null;

        var elig = EvaluateEligibility(input);
        if (!elig.IsEligible) return null;

        // Eligibility alone is not enough; the second set of gates can still drop the record, and
        // nothing is written in that case.
        var verdict = OcrCorrectionQualityGates.Evaluate(
            input.RawLocalOcrText,
            input.CloudVisionText,
            input.ConfidenceCloud,
            input.SourceLang);
        if (!verdict.Passed) return null;

        var now = DateTime.UtcNow;
        var record = new OcrCorrectionRecord
        {
            Id = Guid.NewGuid().ToString("N"),
            UserId = input.UserId,
            SourceLang = input.SourceLang,
            TargetLang = input.TargetLang,
            ContentType = input.ContentType,
            SiteOrigin = input.SiteOrigin,
            RawLocalOcrText = input.RawLocalOcrText,
            CloudVisionText = input.CloudVisionText,
            NormalizedRawLocalOcr = NormalizeForSimilarity(input.RawLocalOcrText),
            NormalizedCloudVisionText = NormalizeForSimilarity(input.CloudVisionText),
            ConfidenceLocal = input.ConfidenceLocal,
            ConfidenceCloud = input.ConfidenceCloud,
            CorrectionQualityScore = elig.CorrectionQualityScore,
            SourceProvider = "cloud_vision",
            CreatedAt = now,
            UpdatedAt = now,
            HitCount = 0,
            Status = OcrCorrectionStatus.Active,
        };

        // The record is built outside the lock so the critical section only covers load, append
        // and save.
        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var list = await LoadUnlockedAsync(ct).ConfigureAwait(false);
            // The record is appended to the cached list before saving, so if the save throws the
            // cache still holds a record that is not on disk.
            list.Add(record);
            await SaveUnlockedAsync(list, ct).ConfigureAwait(false);
        }
        finally
        {
            _fileLock.Release();
        }

        return record;
    }

    /// <summary>
    /// Look up the first Active record whose NormalizedRawLocalOcr
    /// matches <paramref name="normalizedRaw"/> and whose
    /// <c>source_lang</c> matches <paramref name="lang"/>. O(n)
    /// scan.
    /// </summary>
    public async Task<OcrCorrectionRecord?> FindByNormalizedRawAsync(
        string normalizedRaw,
        string lang,
        CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(normalizedRaw)) return null;
        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var list = await LoadUnlockedAsync(ct).ConfigureAwait(false);
            foreach (var r in list)
            {
                // Only Active records count; the first match in file order wins, so older records
                // shadow newer ones with the same key.
                if (r.Status != OcrCorrectionStatus.Active) continue;
                if (!string.Equals(r.SourceLang, lang, StringComparison.OrdinalIgnoreCase))
                    continue;
                // The caller must pass text already run through NormalizeForSimilarity, because
                // the comparison is ordinal and exact.
                if (!string.Equals(r.NormalizedRawLocalOcr, normalizedRaw, StringComparison.Ordinal))
                    continue;
                return r;
            }
            return null;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public async Task<IReadOnlyList<OcrCorrectionRecord>> LoadAllAsync(
        CancellationToken ct = default)
    {
        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var list = await LoadUnlockedAsync(ct).ConfigureAwait(false);
            // Returns a copy of the list, but the record objects themselves are still shared with
            // the cache.
            return list.ToArray(); // defensive copy — caller must not mutate cache
        }
        finally
        {
            _fileLock.Release();
        }
    }

    private async Task<List<OcrCorrectionRecord>> LoadUnlockedAsync(CancellationToken ct)
    {
        // After the first load, the file is never re-read, so edits made to it by other processes
        // are not seen.
        if (_cache is not null) return _cache;
        if (!File.Exists(_filePath))
        {
            _cache = new List<OcrCorrectionRecord>();
            return _cache;
        }
        try
        {
            await using var stream = File.OpenRead(_filePath);
            var loaded = await JsonSerializer.DeserializeAsync<List<OcrCorrectionRecord>>(
                stream, JsonOptions, ct).ConfigureAwait(false);
            // A file containing JSON null deserializes to null and is treated as an empty store.
            _cache = loaded ?? new List<OcrCorrectionRecord>();
            return _cache;
        }
        catch (JsonException)
        {
            // Corrupt → preserve broken file under a new name
            // and start fresh; a corrupted file would otherwise
            // prevent all later writes.
            var brokenPath = _filePath + ".corrupt-" + DateTime.UtcNow.Ticks;
            // Only a parse failure moves the file aside. The
            // tick suffix keeps each corrupt copy under a distinct name.
            try { File.Move(_filePath, brokenPath); } catch { /* best effort */ }
            _cache = new List<OcrCorrectionRecord>();
            return _cache;
        }
    }

    private async Task SaveUnlockedAsync(List<OcrCorrectionRecord> list, CancellationToken ct)
    {
        // The temp file is written and closed fully before the real file is replaced, so a failed
        // serialization leaves the previous file intact.
        var tempPath = _filePath + ".tmp";
        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, list, JsonOptions, ct)
                .ConfigureAwait(false);
        }
        // Between the delete and the move, the store exists only as the temp file; a crash at that
        // point leaves no main file, and the next load starts empty.
        if (File.Exists(_filePath)) File.Delete(_filePath);
        File.Move(tempPath, _filePath);
    }

    // -------------------------------------------- normalization

    /// <summary>
    /// Stable similarity normalization. Keeps only ASCII
    /// letters, lowercased; every other character (punctuation,
    /// whitespace, digits, non-Latin script) is dropped, so a UI
    /// element read as "Confirm!" matches a re-read of "confirm ".
    /// </summary>
    public static string NormalizeForSimilarity(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;

        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            // Lower-case ASCII letters; drop everything else.
            if (ch is >= 'A' and <= 'Z')
            {
                // Adding 32 maps an upper-case ASCII letter to its lower-case form. Other letters,
                // such as accented Latin, are dropped.
                sb.Append((char)(ch + ('a' - 'A')));
            }
            else if (ch is >= 'a' and <= 'z')
            {
                sb.Append(ch);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Character-bigram Jaccard similarity. For the small UI
    /// strings we deal with (<100 chars typical), bigrams are
    /// plenty discriminative and far cheaper than full
    /// edit distance. Returns 0 when either side has fewer than
    /// 2 characters.
    /// </summary>
    private static double BigramJaccardSimilarity(string a, string b)
    {
        // Strings shorter than two characters have no bigrams, so they score 0 and can never pass
        // the 0.5 threshold.
        if (a.Length < 2 || b.Length < 2) return 0;

        var setA = new HashSet<string>();
        // The bigrams are held in sets, so repeated bigrams count once. For example, "aaaa" and
        // "aa" both give {"aa"} and score 1.
        for (int i = 0; i < a.Length - 1; i++) setA.Add(a.Substring(i, 2));

        var setB = new HashSet<string>();
        for (int i = 0; i < b.Length - 1; i++) setB.Add(b.Substring(i, 2));

        int intersect = 0;
        foreach (var s in setA)
        {
            if (setB.Contains(s)) intersect++;
        }
        var union = setA.Count + setB.Count - intersect;
        return union == 0 ? 0 : (double)intersect / union;
    }

    /// <summary>
    /// Heuristic quality score in [0..1]. Combines:
    ///   * the bigram similarity,
    ///   * the cloud-vs-local confidence gap,
    ///   * the length ratio between the cloud text and the
    ///     local OCR text.
    /// Does not change <c>IsEligible</c>.
    /// </summary>
    private static double ComputeQualityScore(Input input, double similarity)
    {
        double confidenceGap = 0;
        if (input.ConfidenceCloud.HasValue)
        {
            if (input.ConfidenceLocal.HasValue)
            {
                confidenceGap = Math.Clamp(
                    input.ConfidenceCloud.Value - input.ConfidenceLocal.Value,
                    0.0, 1.0);
            }
            else
            {
                // With no local confidence, the whole cloud confidence counts as the gap.
                confidenceGap = Math.Clamp(input.ConfidenceCloud.Value, 0.0, 1.0);
            }
        }

        var localLen = input.RawLocalOcrText?.Length ?? 0;
        var cloudLen = input.CloudVisionText?.Length ?? 0;
        // The length ratio uses the raw texts, not the normalized ones. For example, lengths 8 and
        // 10 give 0.8.
        var lengthSanity = localLen == 0 || cloudLen == 0
            ? 0
            : Math.Min(localLen, cloudLen) / (double)Math.Max(localLen, cloudLen);

        // The weights sum to 1, so with inputs in [0,1] the score stays in [0,1]. For example,
        // 0.71·0.5 + 0.2·0.3 + 0.8·0.2 ≈ 0.575.
        return (similarity * 0.5) + (confidenceGap * 0.3) + (lengthSanity * 0.2);
    }

    private static bool CloudLanguageMatches(string cloudText, string expectedLang)
    {
        if (string.IsNullOrWhiteSpace(expectedLang)) return true;
        var lang = expectedLang.Trim().ToLowerInvariant();

        // Only enforce Latin-script ratio for English / generic
        // Latin source. Thai / Japanese / Chinese locales may
        // legitimately have a low Latin ratio if the UI also
        // has English labels — we don't want false rejections
        // there.
        if (lang != "en" && lang != "latin") return true;

        int latin = 0;
        int nonLatinLetter = 0;
        foreach (var ch in cloudText)
        {
            // Digits, punctuation and spaces count toward neither total, only letters do.
            if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z'))
            {
                latin++;
            }
            else if (char.IsLetter(ch))
            {
                nonLatinLetter++;
            }
        }
        var total = latin + nonLatinLetter;
        // Cloud text with no letters at all fails for an English source.
        if (total == 0) return false;
        // For example, 7 Latin letters and 3 other letters give exactly 0.70, which passes.
        return (latin / (double)total) >= 0.70;
    }

    public sealed record Input(
        string RawLocalOcrText,
        double? ConfidenceLocal,
        string CloudVisionText,
        double? ConfidenceCloud,
        bool CloudOk,
        string SourceLang,
        string TargetLang,
        OcrCorrectionContentType ContentType,
        bool IsSensitive,
        string? SiteOrigin = null,
        string? UserId = null);
}
