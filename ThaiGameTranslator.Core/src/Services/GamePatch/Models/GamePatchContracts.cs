/*
 * Enumerations shared by the game patch models: how a segment's text is swapped in, what kind of
 * text a segment is, and the outcome of reading a Tjp archive, where zero means Ok and every other
 * value names a failure.
 */
namespace ThaiGameTranslator.Core.Services.GamePatch.Models;

public enum SegmentReplaceMode
{
    WholeLine = 0,
    TagAttribute = 1,
    SpeakerLineAfterHash = 2,
    LineTextPreserveInlineTags = 3,
    TagAttributeText = 4
}

public enum SegmentType
{
    Narration = 0,
    SpeakerName = 1,
    ChoiceText = 2,
    VisibleUiText = 3,
    Dialogue = 4
}

public enum TjpReadStatus
{
    Ok = 0,
    InvalidZip = 1,
    MissingEntry = 2,
    UnexpectedEntry = 3,
    ForbiddenEntry = 4,
    InvalidJson = 5,
    SchemaFailed = 6,
    HashMismatch = 7,
    PathTraversal = 8
}
