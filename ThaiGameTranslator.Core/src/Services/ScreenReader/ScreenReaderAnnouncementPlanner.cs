/*
 * Enumerations for screen-reader output: speaker gender, voice readiness and what to do per
 * watched region; zero defaults to Unknown, ReadyThai and Skip.
 */
namespace ThaiGameTranslator.Core.Services.ScreenReader;

public enum SpeakerGender
{
    Unknown = 0,
    Female = 1,
    Male = 2
}

public enum ScreenReaderReadiness
{
    ReadyThai = 0,
    ReadyNonThaiOnly = 1,
    NoVoice = 2,
    EngineUnavailable = 3
}

public enum RegionWatchAction
{
    Skip = 0,
    SpeakAsIs = 1,
    Translate = 2
}
