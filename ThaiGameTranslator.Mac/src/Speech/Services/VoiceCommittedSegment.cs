using System;

namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// One committed source utterance and its completed translation captured when
/// the Realtime API reported the translated output item as done.
/// </summary>
public sealed record VoiceCommittedSegment(
    DateTime CommittedAt,
    TimeSpan? AudioStart,
    TimeSpan? AudioEnd,
    string SourceLanguage,
    string TargetLanguage,
    string OriginalText,
    string TranslatedText,
    bool IsFinal,
    string Provider
) {
    /// <summary>
    /// A segment is empty only when both texts are blank; a segment with just one side filled is
    /// not empty.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(OriginalText)
        && string.IsNullOrWhiteSpace(TranslatedText);

    /// <summary>
    /// Whitespace-only translated text counts as no translation.
    /// </summary>
    public bool HasTranslation => !string.IsNullOrWhiteSpace(TranslatedText);

    public bool HasOriginal => !string.IsNullOrWhiteSpace(OriginalText);
}
