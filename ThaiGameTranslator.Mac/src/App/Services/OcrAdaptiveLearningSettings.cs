using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.App.Services
{
    /// <summary>
    /// User-visible toggle for local adaptive OCR learning.
    ///
    /// What this feature actually does:
    /// - When Local OCR misreads, Cloud Vision reads it correctly on the
    ///   follow-up reconcile pass, and the app already has a correction
    ///   memory entry from that pass, subsequent Local OCR reads of the
    ///   SAME image region get that correction applied directly — no
    ///   extra Cloud Vision call, still blocking-accurate.
    /// - Everything stays on this device: live stores under
    ///   %APPDATA%\ThaiGameTranslator\ocr_*.json. No network call, no
    ///   cloud sync, no model training endpoint.
    ///
    /// This class owns the minimal state needed to wire a settings UI
    /// (disclosure toggle + first-run disclosure flag) without the rest
    /// of the app having to know about storage paths or JSON details.
    /// </summary>
    public sealed class OcrAdaptiveLearningSettings
    {
        // ---------------------------------------------------------------
        // Disclosure text — stored HERE, not just in the UI layer, so any
        // future UI surface (settings panel, diagnostics export, crash
        // report footer) can reuse the exact same text without drifting.
        // ---------------------------------------------------------------
        /// <summary>Thai disclosure paragraph; shown as the default on first launch.</summary>
        public const string WhatIsThisThai =
            "การเรียนรู้ OCR แบบปรับตัว (Adaptive OCR Learning)\n\n" +
            "เมื่อ Local OCR อ่านผิดและ Cloud Vision อ่านได้ถูกต้อง แอปจะจดจำการแก้ไขนั้น" +
            "ไว้บนเครื่องของคุณเท่านั้น เพื่อให้ Local OCR ครั้งถัดไปอ่านได้ดีขึ้นโดยไม่ต้อง" +
            "เรียก Cloud Vision อีก\n\n" +
            "ข้อมูลทั้งหมดเก็บไว้ในเครื่องของคุณเท่านั้น:\n" +
            "• ไม่ส่งข้อความที่ OCR ขึ้นเซิร์ฟเวอร์เพื่อฝึกโมเดล\n" +
            "• ไม่แชร์ระหว่างผู้ใช้\n" +
            "• ไม่ซิงค์ขึ้นคลาวด์โดยอัตโนมัติ\n" +
            "• ลบหรือปิดได้ทุกเมื่อจากเมนูตั้งค่า\n\n" +
            "ไฟล์ที่เก็บอยู่บนเครื่อง:\n" +
            "• ocr_correction_memory.json (ระดับประโยค)\n" +
            "• ocr_spacing_memory.json (ระดับคำ)";

        /// <summary>English disclosure paragraph. Mirrors <see cref="WhatIsThisThai"/> exactly.</summary>
        public const string WhatIsThisEnglish =
            "Adaptive OCR Learning\n\n" +
            "When Local OCR misreads text and Cloud Vision reads it correctly, the app " +
            "remembers that correction on YOUR device — so future Local OCR reads improve " +
            "without another Cloud Vision call.\n\n" +
            "Everything stays on your device:\n" +
            "• OCR text is NOT uploaded for model training\n" +
            "• Not shared with other users\n" +
            "• Not synced to the cloud by default\n" +
            "• Can be turned off or deleted any time from Settings\n\n" +
            "Files stored locally:\n" +
            "• ocr_correction_memory.json (sentence-level)\n" +
            "• ocr_spacing_memory.json (word-level)";

        /// <summary>
        /// Short reassurance string shown on the settings page where space is
        /// tight (badge under the toggle, floating panel foot).
        /// </summary>
        public const string ShortBadgeThai =
            "เรียนรู้บนเครื่องของคุณเท่านั้น • ไม่อัปโหลด • ปิดได้";

        public const string ShortBadgeEnglish =
            "Learns on YOUR device only • No uploads • Can be turned off";

        // ---------------------------------------------------------------
        // Persisted shape
        // ---------------------------------------------------------------
        public sealed class State
        {
            /// <summary>
            /// Defaults to on; a missing file, a corrupt file or a JSON object without "enabled"
            /// all come back as enabled.
            /// </summary>
            public bool Enabled { get; init; } = true;

            /// <summary>
            /// Set to true once the first-run disclosure has been shown to
            /// the user. Persisted so we only show it once, not every launch.
            /// </summary>
            public bool FirstRunDisclosureShown { get; init; }

            /// <summary>
            /// Written only as UTC by the setters; stays null in a never-saved state and is then
            /// left out of the file by WhenWritingNull.
            /// </summary>
            public DateTime? LastUpdatedAt { get; init; }
        }

        // ---------------------------------------------------------------
        // Storage
        // ---------------------------------------------------------------
        private const string FileName = "ocr_adaptive_learning.json";

        /// <summary>File path actually used by this instance.</summary>
        private readonly string _filePath;

        // Single-process, single-user local state. Use the same
        // semaphore pattern as OcrCorrectionMemoryService /
        // OcrSpacingMemoryService so concurrent callers are serialized.
        private readonly SemaphoreSlim _fileLock = new SemaphoreSlim(1, 1);

        // Lazy cache: the first resolution pays the file I/O cost once;
        // saving updates the cache in the same call so the very next
        // IsEnabled() reflects the change without another round trip.
        private State? _cache;

        /// <summary>
        /// SnakeCaseLower fixes the on-disk keys as "enabled", "first_run_disclosure_shown" and
        /// "last_updated_at"; renaming a property or changing the policy makes existing files load
        /// as defaults.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        };

        private static readonly Lazy<OcrAdaptiveLearningSettings> _default =
            new Lazy<OcrAdaptiveLearningSettings>(() => new OcrAdaptiveLearningSettings());

        /// <summary>
        /// Test hook: when non-null, the instance reads/writes to this
        /// exact path instead of the default
        /// <c>%APPDATA%\ThaiGameTranslator\ocr_adaptive_learning.json</c>.
        /// Null uses the default path.
        /// </summary>
        public OcrAdaptiveLearningSettings(string? overridePath = null)
        {
            // An override path is used as given; its directory is not created, so a save to a
            // missing folder throws from File.Create.
            _filePath = overridePath ?? DefaultFilePath();
        }

        /// <summary>
        /// Shared instance using the default storage path.
        /// </summary>
        public static OcrAdaptiveLearningSettings Default => _default.Value;

        private static string DefaultFilePath()
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ThaiGameTranslator");
            // Creating the folder here means the first save can write the temp file without a
            // separate existence check.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, FileName);
        }

        public async Task<State> GetAsync(CancellationToken ct = default)
        {
            // Every async path holds the semaphore across load and save, so a toggle and a
            // disclosure update cannot interleave and lose each other's field.
            await _fileLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                return await LoadUnlockedAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                _fileLock.Release();
            }
        }

        /// <summary>
        /// Convenience accessor that swallows the async plumbing for callers
        /// that only need the boolean (e.g. the settings UI binding).
        ///   1. If the in-memory cache is populated, return it immediately.
        ///   2. Otherwise, take the semaphore and load the file synchronously.
        ///      If any I/O throws, fall back to the built-in default
        ///      (<see cref="State.Enabled"/> is documented as defaulting to enabled).
        /// </summary>
        public bool IsEnabled()
        {
            // Lock-free fast path: once any load or save has filled the cache, the boolean is read
            // without touching the file or the semaphore.
            if (_cache is not null)
            {
                return _cache.Enabled;
            }

            try
            {
                // Blocking wait on the same semaphore the async methods use; calling this from a
                // thread that is inside one of them would wait on itself.
                _fileLock.Wait();

                try
                {
                    // Checked again under the lock because another caller may have filled the
                    // cache while this one waited.
                    if (_cache is null)
                    {
                        _cache = LoadUnlockedSyncFallback();
                    }

                    // The sync loader can return an uncached default, so this reads its result
                    // through the field; when nothing was cached the fallback of true matches
                    // State's default.
                    return _cache?.Enabled ?? true;
                }
                finally
                {
                    _fileLock.Release();
                }
            }
            catch
            {
                // I/O error (file locked by another process, antivirus
                // quarantine, etc.). Matching the documented default keeps
                // adaptive learning enabled instead of disabling it silently.
                return true;
            }
        }

        public async Task SetEnabledAsync(bool enabled, CancellationToken ct = default)
        {
            await _fileLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Loading first carries the disclosure flag forward, since State is init-only and
                // each save writes a whole new object.
                var current = await LoadUnlockedAsync(ct).ConfigureAwait(false);
                var next = new State
                {
                    Enabled = enabled,
                    FirstRunDisclosureShown = current.FirstRunDisclosureShown,
                    LastUpdatedAt = DateTime.UtcNow
                };
                await SaveUnlockedAsync(next, ct).ConfigureAwait(false);
            }
            finally
            {
                _fileLock.Release();
            }
        }

        /// <summary>
        /// Marks the first-run disclosure as seen. Idempotent: calling twice
        /// with the same state does not re-serialize the file.
        /// </summary>
        public async Task MarkDisclosureShownAsync(CancellationToken ct = default)
        {
            await _fileLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var current = await LoadUnlockedAsync(ct).ConfigureAwait(false);
                // Returns before saving, so the file and LastUpdatedAt stay unchanged when the
                // flag is already set.
                if (current.FirstRunDisclosureShown)
                {
                    return;
                }

                var next = new State
                {
                    Enabled = current.Enabled,
                    FirstRunDisclosureShown = true,
                    LastUpdatedAt = DateTime.UtcNow
                };
                await SaveUnlockedAsync(next, ct).ConfigureAwait(false);
            }
            finally
            {
                _fileLock.Release();
            }
        }

        private async Task<State> LoadUnlockedAsync(CancellationToken ct)
        {
            // The cache wins over the file, so edits made to the file by another process after the
            // first load are not seen by this instance.
            if (_cache is not null)
            {
                return _cache;
            }

            if (!File.Exists(_filePath))
            {
                // A missing file is cached as the default here, unlike the sync loader, so later
                // calls keep the default until a save writes the file.
                _cache = new State();
                return _cache;
            }

            try
            {
                await using var stream = File.OpenRead(_filePath);
                var loaded = await JsonSerializer.DeserializeAsync<State>(stream, JsonOptions, ct).ConfigureAwait(false);
                _cache = loaded ?? new State();
                return _cache;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new State();
            }
        }

        private State LoadUnlockedSyncFallback()
        {
            if (_cache is not null)
            {
                return _cache;
            }

            // A missing file returns a fresh default each time, so IsEnabled keeps checking the
            // disk until a file appears or an async load fills the cache.
            if (!File.Exists(_filePath))
            {
                // Do NOT cache here: a missing settings file on disk is a
                // valid steady state (first launch, or the user deleted the
                // file).
                return new State();
            }

            try
            {
                using var stream = File.OpenRead(_filePath);
                var loaded = JsonSerializer.Deserialize<State>(stream, JsonOptions);
                _cache = loaded ?? new State();
                return _cache;
            }
            catch
            {
                // Corrupt file is treated as "no settings yet" for this read
                // rather than a hard failure.
                return new State();
            }
        }

        private async Task SaveUnlockedAsync(State state, CancellationToken ct)
        {
            // Serializing to a side file first means a failed or cancelled write leaves the
            // previous settings file whole.
            var tempPath = _filePath + ".tmp";
            await using (var stream = File.Create(tempPath))
            {
                await JsonSerializer.SerializeAsync(stream, state, JsonOptions, ct).ConfigureAwait(false);
            }

            // Delete then move is not one atomic step; a crash in between leaves only the .tmp
            // file, which the loaders do not read, so settings fall back to defaults.
            if (File.Exists(_filePath))
            {
                File.Delete(_filePath);
            }

            File.Move(tempPath, _filePath);
            // The cache is set only after the move succeeds, so a failed save leaves the previous
            // in-memory state in place.
            _cache = state;
        }
    }
}
