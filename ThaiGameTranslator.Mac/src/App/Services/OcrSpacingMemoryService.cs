/*
 * Learns OCR spacing corrections by aligning raw OCR text with cloud-corrected text and keeps them
 * as records in a JSON file. TryRecordPairsAsync checks the adaptive-learning setting and the
 * quality gates, extracts token pairs with ExtractPairs, filters each with EvaluateEligibility,
 * then either bumps a matching record or appends a new one, saving once if anything changed.
 * FindByNormalizedRawTokenAsync and LoadAllAsync read the same data. The records are loaded from
 * disk once into an in-memory cache and reused after that. Every load, save and change to the
 * cache happens while the instance's semaphore is held.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Persists cloud-confirmed spacing corrections locally. Records are only created when:
/// <list type="bullet">
///   <item>Quality gates passed.</item>
///   <item>Normalised letters match on both sides.</item>
///   <item>Short tokens require a high OCR confidence.</item>
/// </list>
/// </summary>
public sealed class OcrSpacingMemoryService
{
    private const string FileName = "ocr_spacing_memory.json";
    /// <summary>
    /// Counted on the letters-only form: a token with fewer than 5 ASCII letters is kept only when
    /// the OCR confidence is at least 0.95.
    /// </summary>
    private const int MinTokenLetters = 5;
    private const double HighConfidenceForShortTokens = 0.95;

    private readonly string _filePath;
    /// <summary>
    /// Null until the first load. After that the same list is returned and changed in place by
    /// TryRecordPairsAsync, so it is touched only while _fileLock is held.
    /// </summary>
    private List<OcrSpacingMemoryRecord>? _cache;
    /// <summary>
    /// A single slot, so only one async caller at a time can load, change or save the records of
    /// this instance.
    /// </summary>
    private readonly SemaphoreSlim _fileLock = new(1, 1);

    private static readonly Lazy<OcrSpacingMemoryService> _default = new(() => new OcrSpacingMemoryService(null));

    public static OcrSpacingMemoryService Default => _default.Value;

    public OcrSpacingMemoryService(string? overridePath = null)
    {
        _filePath = overridePath ?? DefaultFilePath();
    }

    /// <summary>
    /// Creates the application folder if it is absent, so the later save can write into it.
    /// </summary>
    private static string DefaultFilePath()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ThaiGameTranslator");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, FileName);
    }

    // ─── Pair extraction (alignment) ────────────────────────────────────────

    public readonly record struct ExtractedPair(string RawToken, string FixedText);

    /// <summary>
    /// Greedily walks the raw OCR text token-by-token and, for each token, finds the
    /// corresponding **only-letters subsequence** in the cloud text. Returns a list of
    /// (raw_token, fixed_text) pairs that look like clean spacing repairs.
    /// </summary>
    public static IReadOnlyList<ExtractedPair> ExtractPairs(string rawText, string cloudText)
    {
        if (string.IsNullOrWhiteSpace(rawText) || string.IsNullOrWhiteSpace(cloudText))
            return Array.Empty<ExtractedPair>();

        var rawTokens = SplitOnWhitespace(rawText);
        if (rawTokens.Count == 0) return Array.Empty<ExtractedPair>();

        var pairs = new List<ExtractedPair>(rawTokens.Count);
        // Index in the cloud text just past the last accepted match. It only moves forward, so
        // each cloud character belongs to at most one pair and pairs keep the raw token order.
        var cursor = 0;
        var cloud = cloudText;

        foreach (var tokenRaw in rawTokens)
        {
            var letters = LettersOnly(tokenRaw);
            if (letters.Length == 0) continue;

            // Find a case-insensitive match for `letters` starting at the cursor.
            var matchStart = -1;
            var matchEnd = -1;
            var goodIdx = 0;
            // Example: for raw token "helloworld!" and cloud text "Hello world!", the space is
            // skipped and letters H through d match, giving matchStart 0 and matchEnd 10. Cloud
            // letters seen before the first match are passed over, so an extra cloud word ahead of
            // the token is simply consumed.
            for (var i = cursor; i < cloud.Length && goodIdx < letters.Length; i++)
            {
                var c = cloud[i];
                if (!IsAsciiLetter(c))
                {
                    continue; // skip non-letters in cloud (it's allowed to differ from raw on whitespace)
                }
                // The target letters are already lowercase from LettersOnly, so only the cloud
                // character needs lowering.
                if (ToAsciiLower(c) == letters[goodIdx])
                {
                    if (matchStart < 0) matchStart = i;
                    matchEnd = i;
                    goodIdx++;
                    continue;
                }
                // Mismatch — restart only if we had not started matching at `matchStart`.
                if (matchStart < 0)
                {
                    // The current cloud letter is not part of our target — just advance.
                    continue;
                }
                // Partial match failed — abandon this token.
                matchStart = -1;
                // A mismatch after matching has started drops this token. The cursor is not
                // advanced, so the next raw token searches from the same place.
                matchEnd = -1;
                goodIdx = 0;
                break;
            }
            // A token whose letters run past the end of the cloud text, or that hit a mismatch,
            // yields no pair.
            if (goodIdx != letters.Length || matchStart < 0 || matchEnd < 0) continue;

            // Carry the raw token's trailing non-letter characters (after its last ASCII letter)
            // over into the cloud slice while both sides agree character by character. The
            // extension stops at a cloud ASCII letter, a whitespace or the first differing char.
            var lastLetter = tokenRaw.Length - 1;
            while (lastLetter >= 0 && !IsAsciiLetter(tokenRaw[lastLetter]))
                lastLetter--;
            // The first character after the raw token's last letter. Continuing the example, this
            // is '!', which equals cloud[11], so matchEnd becomes 11.
            var rawPos = lastLetter + 1;
            var p = matchEnd + 1;
            while (rawPos < tokenRaw.Length && p < cloud.Length)
            {
                var rawCh = tokenRaw[rawPos];
                var cloudCh = cloud[p];
                if (IsAsciiLetter(cloudCh)) break;          // next token in cloud
                if (char.IsWhiteSpace(cloudCh)) break;      // explicit separator
                if (rawCh != cloudCh) break;                // cloud rewrote a non-letter char
                matchEnd = p;
                rawPos++;
                p++;
            }

            // The slice keeps whatever the cloud placed between the matched letters. In the
            // example this gives "Hello world!", which carries the inserted space.
            var fixedSlice = cloud[matchStart..(matchEnd + 1)];
            pairs.Add(new ExtractedPair(RawToken: tokenRaw, FixedText: fixedSlice));
            cursor = matchEnd + 1;
        }

        return pairs;
    }

    /// <summary>
    /// The checks run in order, and the first one that fails supplies the reason. Example: "isit"
    /// to "is it" has 4 letters, so with confidence 0.9 it returns token_too_short. Because the
    /// letters are lowercased, a pair that differs only in case is still eligible.
    /// </summary>
    public static PairEligibility EvaluateEligibility(string rawToken, string fixedText, double? confidence)
    {
        if (string.IsNullOrWhiteSpace(rawToken))
            return new PairEligibility(false, "raw_token_empty");
        if (string.IsNullOrWhiteSpace(fixedText))
            return new PairEligibility(false, "fixed_text_empty");

        var rawTrim = rawToken.Trim();
        var fixedTrim = fixedText.Trim();
        if (string.Equals(rawTrim, fixedTrim, StringComparison.Ordinal))
            return new PairEligibility(false, "fixed_equals_raw");

        var nr = LettersOnly(rawToken);
        var nf = LettersOnly(fixedText);
        if (nr.Length == 0 || nf.Length == 0)
            return new PairEligibility(false, "normalized_empty");
        if (!string.Equals(nr, nf, StringComparison.Ordinal))
            return new PairEligibility(false, "letters_mismatch");

        if (nr.Length < MinTokenLetters)
        {
            // A missing confidence counts as too low for short tokens.
            if (!confidence.HasValue || confidence.Value < HighConfidenceForShortTokens)
                return new PairEligibility(false, "token_too_short");
        }

        return new PairEligibility(true, "ok");
    }

    public readonly record struct PairEligibility(bool IsEligible, string Reason);

    // ─── Recording from a cloud confirmation ──────────────────────────────

    public async Task<IReadOnlyList<OcrSpacingMemoryRecord>> TryRecordPairsAsync(
        string rawText,
        string cloudText,
        string lang,
        OcrCorrectionContentType contentType,
        double? confidence,
        string? siteOrigin = null,
        CancellationToken ct = default)
    {
        // The setting is checked first, so nothing is parsed or locked when learning is off.
        if (!OcrAdaptiveLearningSettings.Default.IsEnabled())
            return Array.Empty<OcrSpacingMemoryRecord>();

        var verdict = OcrCorrectionQualityGates.Evaluate(rawText, cloudText, confidence, lang);
        if (!verdict.Passed)
            return Array.Empty<OcrSpacingMemoryRecord>();

        var pairs = ExtractPairs(rawText, cloudText);
        if (pairs.Count == 0)
            return Array.Empty<OcrSpacingMemoryRecord>();

        var recorded = new List<OcrSpacingMemoryRecord>(pairs.Count);
        // The lock is taken only after the pairs are extracted, because that extraction is static
        // and does not use the file or the cache.
        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
        var all = await LoadUnlockedAsync(ct).ConfigureAwait(false);
        var changed = false;
        foreach (var pair in pairs)
        {
            var elig = EvaluateEligibility(pair.RawToken, pair.FixedText, confidence);
            if (!elig.IsEligible) continue;

            var nr = LettersOnly(pair.RawToken);
            var nf = LettersOnly(pair.FixedText);

            // This is a linear scan. Since eligibility requires both normalized forms to be equal,
            // the match comes down to the language (ignoring case) and the letter sequence. Pairs
            // that differ only in spacing or punctuation therefore land on the same record.
            var existing = all.FirstOrDefault(r =>
                string.Equals(r.Lang, lang, StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.NormalizedRawToken, nr, StringComparison.Ordinal)
                && string.Equals(r.NormalizedFixedText, nf, StringComparison.Ordinal));

            var now = DateTime.UtcNow;
            if (existing is not null)
            {
                // Every field is copied, so the first spelling, the source, the content type and
                // the status stay as they were. Only the confidence (when one is supplied), the
                // hit count, a missing site origin and UpdatedAt change.
                OcrSpacingMemoryRecord bumped = new()
                {
                    Id = existing.Id,
                    Lang = existing.Lang,
                    RawToken = existing.RawToken,
                    FixedText = existing.FixedText,
                    NormalizedRawToken = existing.NormalizedRawToken,
                    NormalizedFixedText = existing.NormalizedFixedText,
                    SourceProvider = existing.SourceProvider,
                    Confidence = confidence ?? existing.Confidence,
                    HitCount = existing.HitCount + 1,
                    SiteOrigin = existing.SiteOrigin ?? siteOrigin,
                    ContentType = existing.ContentType,
                    Status = existing.Status,
                    CreatedAt = existing.CreatedAt,
                    UpdatedAt = now,
                };
                var idx = all.IndexOf(existing);
                all[idx] = bumped;
                recorded.Add(bumped);
                changed = true;
            }
            else
            {
                var rec = new OcrSpacingMemoryRecord
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Lang = lang ?? string.Empty,
                    RawToken = pair.RawToken,
                    FixedText = pair.FixedText,
                    NormalizedRawToken = nr,
                    NormalizedFixedText = nf,
                    SourceProvider = "cloud_vision_alignment",
                    Confidence = confidence,
                    HitCount = 1,
                    SiteOrigin = siteOrigin,
                    ContentType = contentType,
                    Status = OcrCorrectionStatus.Active,
                    CreatedAt = now,
                    UpdatedAt = now,
                };
                all.Add(rec);
                recorded.Add(rec);
                changed = true;
            }
        }
        // The file is written at most once per call, however many pairs were recorded.
        if (changed) await SaveUnlockedAsync(all, ct).ConfigureAwait(false);
        } finally
        {
            _fileLock.Release();
        }

        return recorded;
    }

    public async Task<OcrSpacingMemoryRecord?> FindByNormalizedRawTokenAsync(string normalizedRawToken, string lang, CancellationToken ct = default)
    {
        // Empty input returns null without taking the lock.
        if (string.IsNullOrEmpty(normalizedRawToken)) return null;
        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
        var all = await LoadUnlockedAsync(ct).ConfigureAwait(false);
        // Pick the most-hit active record. Tie-break by highest stored confidence (missing counts as zero).
        OcrSpacingMemoryRecord? best = null;
        // Starting at -1 lets the first qualifying record win. Example: two records with 3 hits,
        // one at 0.9 and one without a confidence, resolve to the 0.9 one. On an exact tie the
        // earlier record stays, because the comparison is strict.
        var bestHits = -1;
        var bestConfidence = -1.0;
        foreach (var r in all)
        {
            if (r.Status != OcrCorrectionStatus.Active) continue;
            if (!string.Equals(r.Lang, lang, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.Equals(r.NormalizedRawToken, normalizedRawToken, StringComparison.Ordinal)) continue;
            var conf = r.Confidence.GetValueOrDefault();
            if (r.HitCount > bestHits || (r.HitCount == bestHits && conf > bestConfidence))
            {
                best = r;
                bestHits = r.HitCount;
                bestConfidence = conf;
            }
        }
        return best;
        } finally
        {
            _fileLock.Release();
        }
    }

    public async Task<IReadOnlyList<OcrSpacingMemoryRecord>> LoadAllAsync(CancellationToken ct = default)
    {
        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        // Returns a separate array, so records added to the cache later do not show up in what the
        // caller holds.
        try { return (await LoadUnlockedAsync(ct).ConfigureAwait(false)).ToArray(); }
        finally { _fileLock.Release(); }
    }

    /// <summary>
    /// The caller must already hold _fileLock. The cached list itself is returned, not a copy.
    /// </summary>
    private async Task<List<OcrSpacingMemoryRecord>> LoadUnlockedAsync(CancellationToken ct)
    {
        if (_cache is not null) return _cache;
        if (!File.Exists(_filePath))
        {
            // A missing file gives an empty cache, and no file is written until the first change
            // is saved.
            _cache = [];
            return _cache;
        }
        try
        {
            await using var stream = File.OpenRead(_filePath);
            var data = await JsonSerializer.DeserializeAsync<List<OcrSpacingMemoryRecord>>(stream, JsonOptions, ct)
                       .ConfigureAwait(false);
            // A JSON null deserializes to null and is replaced by an empty list.
            _cache = data ?? [];
        }
        catch (JsonException)
        {
            // Corrupt file — start fresh and leave the broken one as a backup.
            var backup = _filePath + ".corrupt-" + DateTime.UtcNow.Ticks;
            // If the rename fails, the unreadable file stays in place, and the next save deletes
            // and replaces it.
            try { File.Move(_filePath, backup); } catch { /* ignore */ }
            _cache = [];
        }
        return _cache;
    }

    private async Task SaveUnlockedAsync(List<OcrSpacingMemoryRecord> list, CancellationToken ct)
    {
        // Serializing to a temporary file first means a failure during writing leaves the existing
        // file untouched.
        var tempPath = _filePath + ".tmp";
        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, list, JsonOptions, ct).ConfigureAwait(false);
        }
        // File.Move with two arguments throws when the destination exists, so the old file is
        // deleted first.
        if (File.Exists(_filePath)) File.Delete(_filePath);
        File.Move(tempPath, _filePath);
    }

    // ─── Helpers ──────────────────────────────────────────────────────────

    private static List<string> SplitOnWhitespace(string s)
    {
        // Runs of whitespace collapse and empty tokens are never produced, so "a  b " gives ["a",
        // "b"].
        var result = new List<string>();
        var cur = new StringBuilder();
        foreach (var ch in s)
        {
            if (char.IsWhiteSpace(ch))
            {
                if (cur.Length > 0) { result.Add(cur.ToString()); cur.Clear(); }
            }
            else
            {
                cur.Append(ch);
            }
        }
        if (cur.Length > 0) result.Add(cur.ToString());
        return result;
    }

    /// <summary>
    /// Keeps only ASCII letters, lowercased. Digits, punctuation and all non-ASCII characters are
    /// dropped, so "Hello, World!" becomes "helloworld".
    /// </summary>
    private static string LettersOnly(string s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            // Adding 32 maps an ASCII uppercase letter to its lowercase form.
            if (ch is >= 'A' and <= 'Z') sb.Append((char)(ch + 32));
            else if (ch is >= 'a' and <= 'z') sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Only A to Z and a to z count as letters. Accented and other non-ASCII letters do not.
    /// </summary>
    private static bool IsAsciiLetter(char c) => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z';
    private static char ToAsciiLower(char c) => c is >= 'A' and <= 'Z' ? (char)(c + 32) : c;

    /// <summary>
    /// The file uses snake_case keys (for example NormalizedRawToken becomes normalized_raw_token),
    /// enums are written as names, and null properties are left out.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };
}
