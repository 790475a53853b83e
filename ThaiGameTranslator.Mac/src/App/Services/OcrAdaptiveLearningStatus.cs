/*
 * Builds a read-only snapshot of the adaptive OCR learning feature by combining the settings
 * state, the record counts of the phrase and token stores, and the last-write times of their JSON
 * files. It can also delete both store files. Store file paths are rebuilt from the application
 * data folder rather than asked of the services, so they always point at the default location.
 */
using System.Linq;

namespace ThaiGameTranslator.App.Services
{
    /// <summary>
    /// Read-only diagnostics about the adaptive OCR learning feature:
    /// current on/off, disclosure constants, and live store counts so the
    /// Settings modal (and "Save OCR Debug Report") can tell a normal run
    /// with many saved corrections apart from a genuinely empty cold start.
    /// </summary>
    public sealed class OcrAdaptiveLearningStatus
    {
        /// <summary>
        /// Lazy creates one shared instance on first access of Default, wired to the shared
        /// settings and store services.
        /// </summary>
        private static readonly Lazy<OcrAdaptiveLearningStatus> _default =
            new Lazy<OcrAdaptiveLearningStatus>(() => new OcrAdaptiveLearningStatus());

        public static OcrAdaptiveLearningStatus Default => _default.Value;

        private readonly OcrAdaptiveLearningSettings _settings;
        private readonly OcrCorrectionMemoryService _phraseStore;
        private readonly OcrSpacingMemoryService _tokenStore;

        /// <summary>
        /// Each null argument falls back to that service's shared Default instance, so tests can
        /// inject their own settings or stores.
        /// </summary>
        public OcrAdaptiveLearningStatus(
            OcrAdaptiveLearningSettings? settings = null,
            OcrCorrectionMemoryService? phraseStore = null,
            OcrSpacingMemoryService? tokenStore = null)
        {
            _settings = settings ?? OcrAdaptiveLearningSettings.Default;
            _phraseStore = phraseStore ?? OcrCorrectionMemoryService.Default;
            _tokenStore = tokenStore ?? OcrSpacingMemoryService.Default;
        }

        public sealed record Snapshot(
            bool Enabled,
            bool FirstRunDisclosureShown,
            int PhraseRecordCount,
            int TokenRecordCount,
            DateTime? PhraseStoreLastModifiedUtc,
            DateTime? TokenStoreLastModifiedUtc,
            string StorageDirectory,
            string ShortBadgeThai,
            string ShortBadgeEnglish,
            string WhatIsThisThai,
            string WhatIsThisEnglish);

        /// <summary>
        /// The three loads run one after another, not in parallel, and each receives the token. The
        /// record counts come from the full record lists that the services load.
        /// </summary>
        public async Task<Snapshot> GetAsync(CancellationToken ct = default)
        {
            var state = await _settings.GetAsync(ct).ConfigureAwait(false);
            var phraseRecords = await _phraseStore.LoadAllAsync(ct).ConfigureAwait(false);
            var tokenRecords = await _tokenStore.LoadAllAsync(ct).ConfigureAwait(false);

            // This is the same folder the settings class uses by default. It is recomputed here,
            // so an override path on the settings or stores does not change it.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ThaiGameTranslator");

            return new Snapshot(
                Enabled: state.Enabled,
                FirstRunDisclosureShown: state.FirstRunDisclosureShown,
                PhraseRecordCount: phraseRecords.Count,
                TokenRecordCount: tokenRecords.Count,
                PhraseStoreLastModifiedUtc: TryGetLastWriteUtc(Path.Combine(dir, "ocr_correction_memory.json")),
                TokenStoreLastModifiedUtc: TryGetLastWriteUtc(Path.Combine(dir, "ocr_spacing_memory.json")),
                StorageDirectory: dir,
                ShortBadgeThai: OcrAdaptiveLearningSettings.ShortBadgeThai,
                ShortBadgeEnglish: OcrAdaptiveLearningSettings.ShortBadgeEnglish,
                WhatIsThisThai: OcrAdaptiveLearningSettings.WhatIsThisThai,
                WhatIsThisEnglish: OcrAdaptiveLearningSettings.WhatIsThisEnglish);
        }

        /// <summary>
        /// Deletes both on-disk stores. Callers should invalidate in-memory
        /// caches afterward if they hold a reference to the service
        /// instances (the settings modal does).
        /// </summary>
        public async Task ClearAllAsync(CancellationToken ct = default)
        {
            // The deletes run on the thread pool. The token only prevents the work from starting,
            // because it is not checked between the two deletes. The settings file is untouched,
            // so the on/off flag and the disclosure flag survive a clear.
            await Task.Run(() =>
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ThaiGameTranslator");
                TryDelete(Path.Combine(dir, "ocr_correction_memory.json"));
                TryDelete(Path.Combine(dir, "ocr_spacing_memory.json"));
            }, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// A missing file is skipped, and any exception is swallowed, so a failure on the first
        /// store still lets the second one be deleted.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // best-effort
            }
        }

        private static DateTime? TryGetLastWriteUtc(string path)
        {
            try
            {
                // A missing file yields null rather than the placeholder time that
                // File.GetLastWriteTimeUtc returns for a path that does not exist.
                return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
