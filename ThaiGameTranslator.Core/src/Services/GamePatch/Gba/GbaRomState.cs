namespace ThaiGameTranslator.Core.Services.GamePatch.Gba;

/// <summary>
/// States a ROM can be in before the foundation patch is applied; only NotFound is documented here.
/// </summary>
public enum GbaRomState
{
    /// <summary>No ROM found (user still needs to pick one).</summary>
    NotFound,
    WrongSize,
    CleanRom,
    FoundationInstalled,
    UnknownRom
}
