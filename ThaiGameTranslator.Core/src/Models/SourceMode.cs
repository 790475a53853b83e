/*
 * Classifies translation source modes and describes the window, process, frame and audio source
 * that a translation session targets. The extension methods split modes into voice modes (Audio,
 * MeetingRecord, LiveInterpreter) and everything else, which counts as OCR.
 * TranslationTargetProfile pairs a chosen mode with its capture target.
 */
using System;

namespace ThaiGameTranslator.Core.Models
{
    public static class TranslationSourceModeExtensions
    {
        public static bool IsVoiceMode(this TranslationSourceMode mode)
        {
            return mode == TranslationSourceMode.Audio ||
                   mode == TranslationSourceMode.MeetingRecord ||
                   mode == TranslationSourceMode.LiveInterpreter;
        }

        public static bool IsMeetingRecordMode(this TranslationSourceMode mode)
        {
            return mode == TranslationSourceMode.MeetingRecord;
        }

        public static bool IsLiveInterpreterMode(this TranslationSourceMode mode)
        {
            return mode == TranslationSourceMode.LiveInterpreter;
        }

        public static bool IsScreenReaderMode(this TranslationSourceMode mode)
        {
            return mode == TranslationSourceMode.ScreenReader;
        }

        public static bool IsVideoTranslateMode(this TranslationSourceMode mode)
        {
            return mode == TranslationSourceMode.VideoTranslate;
        }

        public static bool IsDocumentTranslateMode(this TranslationSourceMode mode)
        {
            return mode == TranslationSourceMode.DocumentTranslate;
        }

        /// <summary>
        /// Defined as the complement of IsVoiceMode, so every mode outside the three voice modes
        /// reports true here, including ScreenReader, VideoTranslate and DocumentTranslate.
        /// </summary>
        public static bool IsOcrMode(this TranslationSourceMode mode)
        {
            return !mode.IsVoiceMode();
        }
    }

    public sealed class TranslationTargetProfile
    {
        public IntPtr TargetWindowHandle { get; set; } = IntPtr.Zero;
        public int ProcessId { get; set; } = 0;
        public string? ProcessName { get; set; } = null;
        public string? WindowTitle { get; set; } = null;
        public SelectedFrameRect SelectedFrameRect { get; set; } = new();
        public AudioSourceProfile AudioSource { get; set; } = new();
        public TranslationSourceMode SourceMode { get; set; }

        /// <summary>
        /// True only when all three conditions hold: the mode is FixedWindowFrame, and the frame is
        /// both enabled and valid. An enabled but invalid frame gives false.
        /// </summary>
        public bool HasFixedFrame =>
            SourceMode == TranslationSourceMode.FixedWindowFrame &&
            SelectedFrameRect.IsEnabled &&
            SelectedFrameRect.IsValid;
    }
}
