/*
 * Creates one process-wide translation memory lazily on the first Get, using double-checked
 * locking on a three-state flag. If creation fails, the state becomes unavailable and is never
 * retried, so later calls get null. Find and Save check their input first and swallow exceptions
 * from the memory, so a missing or failing database acts as a cache miss or a skipped write.
 */
using System;
using System.Threading;
using ThaiGameTranslator.Translate.Models;
using ThaiGameTranslator.Translate.Services;

namespace ThaiGameTranslator.Mac.Services.Integrations
{
    /// <summary>
    /// Shared translation memory for Ren'Py hook + capture/OCR merge (same DB as <see cref="MacIntegrationTranslator"/>).
    /// </summary>
    public static class MacIntegrationMemory
    {
        /// <summary>
        /// Serializes first-time creation so that only one thread builds the service.
        /// </summary>
        private static readonly object Gate = new();
        private static ITranslationMemoryService? _memory;
        private static int _state; // 0 = idle, 1 = ready, -1 = unavailable

        public static ITranslationMemoryService? Get(Action<string>? log)
        {
            // Fast path without the lock once the state is 1 or -1. For -1, _memory was never
            // assigned, so this returns null.
            if (Volatile.Read(ref _state) != 0) return _memory;

            lock (Gate)
            {
                // Checks again inside the lock, because another thread may have finished
                // initialization while this one waited.
                if (_state != 0) return _memory;
                try
                {
                    var paths = new AppDataPathService();
                    var memory = new TranslationMemoryService(paths, new HashService());
                    memory.EnsureCreated();
                    _memory = memory;
                    // The state is published after _memory is assigned, so a lock-free reader that
                    // sees 1 also sees the instance.
                    Volatile.Write(ref _state, 1);
                    log?.Invoke(Mac.Services.Shell.MacLogPrivacy.Scrub(
                        $"[mac-bridge] translation memory DB: {paths.GetDatabasePath()}"));
                }
                catch (Exception ex)
                {
                    // Failure is permanent for the process. Every later Get returns null without
                    // trying again.
                    Volatile.Write(ref _state, -1);
                    log?.Invoke($"[mac-bridge] translation memory disabled {ex.GetType().Name}: {ex.Message}");
                }
                return _memory;
            }
        }

        public static string? Find(string styleId, string? sourceText, Action<string>? log)
        {
            if (string.IsNullOrWhiteSpace(styleId) || string.IsNullOrWhiteSpace(sourceText))
                return null;
            try
            {
                // When the memory is unavailable, the null propagates to the entry and the call
                // returns null.
                var entry = Get(log)?.Find(styleId, sourceText);
                return entry is not null && !string.IsNullOrWhiteSpace(entry.TranslatedText)
                    ? entry.TranslatedText
                    : null;
            }
            catch
            {
                // Any lookup failure is reported as a miss rather than thrown.
                return null;
            }
        }

        public static void Save(string styleId, string sourceText, string translated, Action<string>? log)
        {
            if (string.IsNullOrWhiteSpace(styleId) || string.IsNullOrWhiteSpace(sourceText)
                                                 || string.IsNullOrWhiteSpace(translated))
                return;
            // Skips translations equal to the source after trimming, e.g. "Yes " against "Yes", so
            // untranslated text is not stored.
            if (string.Equals(translated.Trim(), sourceText.Trim(), StringComparison.Ordinal))
                return;
            // Skips translations that start with either placeholder prefix, so placeholder output
            // never enters the memory.
            if (translated.StartsWith("[AI จะแปลตามหมวด:", StringComparison.Ordinal)
                || translated.StartsWith("[ยังไม่ได้เลือกหมวดแปล]", StringComparison.Ordinal))
                return;

            try
            {
                // Every write is tagged as a local dictionary entry.
                Get(log)?.Save(styleId, sourceText, translated, TranslationSource.LocalDictionary);
            }
            catch
            {
                // Non-fatal — continue session without memory write-back.
            }
        }
    }
}
