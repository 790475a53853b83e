using System;

namespace ThaiGameTranslator.Core.Services
{
    /// <summary>
    /// Category-aware debug logging helpers.
    ///
    /// Existing call sites use plain Info/Warn/Error and remain unchanged.
    /// New call sites emit categorized lines via these extensions; the
    /// decision whether to write is based on
    /// <see cref="DebugLogConfig.Default"/>.
    /// </summary>
    public static class AppLoggerCategoryExtensions
    {
        public static void InfoCat(this AppLogger logger, LogCategory category, string message)
        {
            // As an extension method this can run on a null receiver, so the check prevents a null
            // dereference.
            if (logger is null) return;
            if (!DebugLogConfig.Default.IsEnabled(category)) return;
            logger.Info(message);
        }

        /// <summary>
        /// The category is ignored; only the global SilenceWarnings switch drops warnings.
        /// </summary>
        public static void WarnCat(this AppLogger logger, LogCategory _category, string message)
        {
            if (logger is null) return;
            if (DebugLogConfig.Default.SilenceWarnings) return;
            logger.Warn(message);
        }

        public static void ErrorCat(this AppLogger logger, LogCategory _category, string message, Exception? ex = null)
        {
            if (logger is null) return;
            // Errors are always kept and never suppressed, regardless of category enables.
            logger.Error(message, ex);
        }

        /// <summary>Info that always prints, regardless of category enables.</summary>
        public static void InfoSummary(this AppLogger logger, string message)
        {
            // Null-conditional, so a null logger makes this a no-op.
            logger?.Info(message);
        }
    }
}
