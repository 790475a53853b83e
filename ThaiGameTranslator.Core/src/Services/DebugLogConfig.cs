/*
 * Holds which log categories are switched on, built from environment variables by FromEnvironment
 * and then changed at runtime through Set, SetVerbose and ApplyPreset, each of which raises
 * ConfigChanged. A preset first turns every category off and then opts some back in, and
 * per-category variables are applied on top of it. IsEnabled answers from that map, and the
 * verbose switch also gates the three verbose categories. ShouldWriteInfoMessage routes an info
 * line through LogMessageCategoryClassifier and IsEnabled, counting each line it drops so that
 * BuildLogFilterSummary can report them. Category-aware callers consult the static Default
 * instance.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace ThaiGameTranslator.Core.Services
{
    /// <summary>
    /// Per-category log filter config.
    ///
    /// Read at process start from env vars and exposes a runtime-mutable
    /// `IsEnabled(category)`.
    ///
    /// Env var convention:
    ///   TGT_DEBUG_PRESET=ocr_region|translation|voice|extension|game_patch|dom|startup|all|none
    ///   TGT_LOG_VERBOSE=true|false                 (Verbose master switch — default off)
    ///   TGT_LOG_VERSION_CHECK=true|false           (per-category override)
    ///   TGT_LOG_OCR=...
    ///   ... one per LogCategory enum value (UPPER_CASE name with underscores)
    /// </summary>
    public sealed class DebugLogConfig
    {
        private readonly ConcurrentDictionary<LogCategory, bool> _enabled = new();
        private readonly ConcurrentDictionary<LogCategory, long> _suppressedByCategory = new();
        private bool _verbose;
        private bool _silenceWarnings;
        private bool _logUncategorized;
        private bool _logFilterSummary;
        private string? _preset;
        private long _suppressedUncategorized;

        /// <summary>
        /// Private, so instances come only from FromEnvironment.
        /// </summary>
        private DebugLogConfig() { }

        public static DebugLogConfig FromEnvironment()
        {
            var cfg = new DebugLogConfig();
            try
            {
                cfg._preset          = Read("TGT_DEBUG_PRESET");
                cfg._verbose         = ParseBool(Read("TGT_LOG_VERBOSE"), false);
                cfg._silenceWarnings = ParseBool(Read("TGT_LOG_SILENCE_WARNINGS"), false);
                cfg._logUncategorized = ParseBool(Read("TGT_LOG_UNCATEGORIZED"), false);
                cfg._logFilterSummary = ParseBool(Read("TGT_LOG_LOG_FILTER_SUMMARY"), false);
                // The preset is applied before the per-category variables because ApplyPreset
                // first resets every category to off; reversing the order would wipe out the
                // individual overrides.
                ApplyPreset(cfg, cfg._preset);
                foreach (LogCategory c in Enum.GetValues(typeof(LogCategory)))
                {
                    var env = Read(EnvVarForCategory(c));
                    // An unset or empty variable keeps the preset's value. A value that is set but
                    // not recognised, such as "maybe", parses to the false fallback and so turns
                    // the category off.
                    if (!string.IsNullOrEmpty(env))
                        cfg._enabled[c] = ParseBool(env, false);
                }
            }
            catch { /* env reads never throw on this platform; defensive only */ }
            return cfg;
        }

        public bool IsEnabled(LogCategory category)
        {
            // The verbose master switch gates OcrSidecarVerbose / MascotVerbose /
            // PerfVerbose categories — they stay off even when individually enabled
            // unless verbose is on.
            if (category == LogCategory.OcrSidecarVerbose ||
                category == LogCategory.MascotVerbose ||
                category == LogCategory.PerfVerbose)
            {
                if (!_verbose) return false;
            }
            // A category missing from the map counts as off.
            return _enabled.TryGetValue(category, out var on) && on;
        }

        public void Set(LogCategory category, bool enabled)
        {
            _enabled[category] = enabled;
            // The event fires after the map is updated, so handlers see the new value.
            ConfigChanged?.Invoke();
        }

        public void SetVerbose(bool enabled)
        {
            _verbose = enabled;
            ConfigChanged?.Invoke();
        }

        public void ApplyPreset(string presetName)
        {
            // Replaces every category setting, including ones made earlier with Set or taken from
            // per-category environment variables, which are not read again; the verbose and
            // warning switches are left as they are.
            _preset = presetName;
            ApplyPreset(this, presetName);
            ConfigChanged?.Invoke();
        }

        public event Action? ConfigChanged;

        public string? Preset => _preset;
        public bool   Verbose => _verbose;
        public bool   SilenceWarnings => _silenceWarnings;
        public bool   LogUncategorized => _logUncategorized;
        public bool   LogFilterSummary => _logFilterSummary;

        /// <summary>
        /// Created from the environment when the type is first used. SetDefault swaps the instance,
        /// and AppLoggerCategoryExtensions reads Default on every call, so a swap takes effect on
        /// the next log line.
        /// </summary>
        public static DebugLogConfig Default { get; private set; } = FromEnvironment();

        public static void SetDefault(DebugLogConfig cfg) => Default = cfg;

        /// <summary>
        /// Returns true if this log line should be emitted to the human-readable
        /// .log file. Uses Message-based category detection; messages that none
        /// of the rules match are treated as "uncategorized" and suppressed
        /// unless TGT_LOG_UNCATEGORIZED is on.
        /// Always-allowed messages bypass the filter.
        /// </summary>
        public bool ShouldWriteInfoMessage(string message)
        {
            // Null messages are dropped without being counted.
            if (message is null) return false;

            if (LogMessageCategoryClassifier.IsAlwaysAllowed(message))
                return true;

            var category = LogMessageCategoryClassifier.Classify(message);
            if (category.HasValue)
            {
                var c = category.Value;
                if (IsEnabled(c))
                {
                    return true;
                }
                // Only a categorized line whose category is switched off is counted here; lines
                // that are written are not counted.
                RecordSuppressed(c);
                return false;
            }

            // Uncategorized message: kept only when TGT_LOG_UNCATEGORIZED=true.
            if (_logUncategorized) return true;
            // Interlocked keeps the count correct when several threads drop lines at once.
            System.Threading.Interlocked.Increment(ref _suppressedUncategorized);
            return false;
        }

        private void RecordSuppressed(LogCategory category)
        {
            // AddOrUpdate starts a category at 1 and then adds one per dropped line.
            _suppressedByCategory.AddOrUpdate(category, 1, (_, old) => old + 1);
        }

        /// <summary>
        /// Build a one-line summary of how many messages were suppressed
        /// per category since process start. Used by the summary timer to
        /// emit a periodic [log-filter-summary] line.
        /// </summary>
        public string BuildLogFilterSummary()
        {
            // The total starts at the uncategorized count and adds each category's count inside
            // the loop, so it is known only after the loop. That is why it is inserted right after
            // the prefix at the end. For Ocr=3, Perf=1 and 2 uncategorized lines the result is
            // "[log-filter-summary] suppressed=6 Ocr=3 Perf=1 uncategorized=2".
            long suppressed = _suppressedUncategorized;
            var sb = new System.Text.StringBuilder("[log-filter-summary] ");
            // Categories are listed from most to fewest suppressed lines.
            foreach (var kv in _suppressedByCategory.OrderByDescending(kv => kv.Value).ToArray())
            {
                suppressed += kv.Value;
                sb.Append($"{kv.Key}={kv.Value} ");
            }
            sb.Append($"uncategorized={_suppressedUncategorized} ");
            sb.Insert("[log-filter-summary] ".Length, $"suppressed={suppressed} ");
            return sb.ToString().TrimEnd();
        }

        public static string EnvVarForCategory(LogCategory category)
        {
            // VersionCheck → TGT_LOG_VERSION_CHECK; OcrSidecarVerbose → TGT_LOG_OCR_SIDECAR_VERBOSE.
            var name = category.ToString();
            var sb = new System.Text.StringBuilder("TGT_LOG_");
            for (int i = 0; i < name.Length; i++)
            {
                char ch = name[i];
                // An underscore goes before every uppercase letter after the first, so ThaiPolish
                // becomes TGT_LOG_THAI_POLISH and GamePatch becomes TGT_LOG_GAME_PATCH; lowercase
                // letters and digits are only uppercased.
                if (i > 0 && char.IsUpper(ch)) sb.Append('_');
                sb.Append(char.ToUpperInvariant(ch));
            }
            return sb.ToString();
        }

        public string ExportAsEnvBlock()
        {
            var sb = new System.Text.StringBuilder();
            // Lines use the same variable names that FromEnvironment reads, so the block can be
            // fed back in as environment. Because every category gets its own line, those lines
            // decide the categories whatever the preset line says. The uncategorized and
            // filter-summary switches are not written.
            sb.AppendLine($"TGT_DEBUG_PRESET={_preset ?? ""}");
            sb.AppendLine($"TGT_LOG_VERBOSE={(_verbose ? "true" : "false")}");
            sb.AppendLine($"TGT_LOG_SILENCE_WARNINGS={(_silenceWarnings ? "true" : "false")}");
            foreach (LogCategory c in Enum.GetValues(typeof(LogCategory)))
            {
                // The value written is the effective IsEnabled result, so a verbose-only category
                // shows false while verbose is off, even if it is on in the map.
                sb.AppendLine($"{EnvVarForCategory(c)}={(IsEnabled(c) ? "true" : "false")}");
            }
            return sb.ToString();
        }

        private static void ApplyPreset(DebugLogConfig cfg, string? presetName)
        {
            // Trimmed and lowercased, so " OCR_Region " selects ocr_region; null becomes empty and
            // falls through to the default baseline.
            var p = (presetName ?? "").Trim().ToLowerInvariant();

            // Reset everything off first; presets opt-in explicitly.
            foreach (LogCategory c in Enum.GetValues(typeof(LogCategory)))
            {
                // Every enum value gets an explicit entry here, so after any preset the map covers
                // all categories.
                cfg._enabled[c] = false;
            }

            switch (p)
            {
                case "all":
                    foreach (LogCategory c in Enum.GetValues(typeof(LogCategory)))
                        cfg._enabled[c] = true;
                    break;

                case "ocr_region":
                    Enable(cfg,
                        LogCategory.AppStart, LogCategory.VersionCheck,
                        LogCategory.Ocr, LogCategory.OcrRegion, LogCategory.OcrPreprocess,
                        LogCategory.Translate, LogCategory.TranslateRequest,
                        LogCategory.ProviderRouter,
                        LogCategory.Overlay, LogCategory.Mascot, LogCategory.Perf);
                    break;

                case "dom":
                    Enable(cfg,
                        LogCategory.AppStart, LogCategory.Extension,
                        LogCategory.BrowserBridge,
                        LogCategory.Translate, LogCategory.TranslateRequest,
                        LogCategory.ProviderRouter,
                        LogCategory.Overlay, LogCategory.Perf);
                    break;

                case "extension":
                    Enable(cfg,
                        LogCategory.AppStart, LogCategory.Extension,
                        LogCategory.BrowserBridge, LogCategory.Perf);
                    break;

                case "game_patch":
                    Enable(cfg,
                        LogCategory.AppStart,
                        LogCategory.GamePatch, LogCategory.GameMatch,
                        LogCategory.WindowClassifier, LogCategory.Credits,
                        LogCategory.Perf);
                    break;

                case "translation":
                    Enable(cfg,
                        LogCategory.AppStart,
                        LogCategory.Translate, LogCategory.TranslateRequest, LogCategory.TranslateResponse,
                        LogCategory.ProviderRouter, LogCategory.ThaiPolish,
                        LogCategory.Memory, LogCategory.Perf);
                    break;

                case "voice":
                    Enable(cfg,
                        LogCategory.AppStart,
                        LogCategory.Speech, LogCategory.Credits,
                        LogCategory.ProviderRouter, LogCategory.Overlay, LogCategory.Perf);
                    break;

                case "startup":
                    Enable(cfg,
                        LogCategory.AppStart, LogCategory.VersionCheck,
                        LogCategory.Extension, LogCategory.ModeInit, LogCategory.Style,
                        LogCategory.Hotkeys, LogCategory.Perf,
                        LogCategory.Account, LogCategory.Api);
                    break;

                case "none":
                    // leave all off
                    break;

                // Any name not listed, including an empty one, gets this baseline set; only "none"
                // leaves everything off.
                default:
                    // Unknown or empty preset name → small baseline set.
                    Enable(cfg,
                        LogCategory.AppStart, LogCategory.VersionCheck,
                        LogCategory.Translate, LogCategory.Overlay, LogCategory.Perf);
                    break;
            }
        }

        private static void Enable(DebugLogConfig cfg, params LogCategory[] cats)
        {
            foreach (var c in cats) cfg._enabled[c] = true;
        }

        private static string? Read(string envVar)
        {
            // Returns null for an unset variable; any exception also becomes null, so reading the
            // environment cannot break construction.
            try { return Environment.GetEnvironmentVariable(envVar); }
            catch { return null; }
        }

        private static bool ParseBool(string? value, bool fallback)
        {
            // Blank values return the fallback. Other values are trimmed and compared
            // case-insensitively, so " Yes " is true and "N" is false, while anything else, such
            // as "2", also returns the fallback.
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            switch (value.Trim().ToLowerInvariant())
            {
                case "true": case "on": case "yes": case "1": case "y":
                    return true;
                case "false": case "off": case "no": case "0": case "n":
                    return false;
                default:
                    return fallback;
            }
        }
    }
}
