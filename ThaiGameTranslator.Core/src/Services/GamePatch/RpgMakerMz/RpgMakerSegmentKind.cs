/*
 * Kinds of segment, from database fields and event text to system terms, each with a fixed number.
 */
namespace ThaiGameTranslator.Core.Services.GamePatch.RpgMakerMz;

public enum RpgMakerSegmentKind
{
    DatabaseField = 0,
    EventShowText = 1,
    EventChoice = 2,
    EventScrollText = 3,
    SystemTerm = 4
}
