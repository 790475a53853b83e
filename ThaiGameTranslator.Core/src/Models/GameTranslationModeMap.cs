namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// Stable pipeline identity for Game (user-selected <see cref="TranslationMode"/>), independent of OCR backends.
/// </summary>
public static class GameTranslationModeMap
{
    /// <summary>
    /// Any mode other than GeneralFree or HookText, including values added to TranslationMode
    /// later, maps to OcrGame.
    /// </summary>
    public static GameTranslationMode From(TranslationMode mode) => mode switch
    {
        TranslationMode.GeneralFree => GameTranslationMode.FreeGeneral,
        TranslationMode.HookText => GameTranslationMode.HookText,
        _ => GameTranslationMode.OcrGame,
    };
}
