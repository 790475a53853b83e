namespace ThaiGameTranslator.Core.Services.GamePatch;

/// <summary>
/// What capabilities a game folder exposes.
/// </summary>
public sealed class GameTranslationCapabilities
{
    public bool IsGame { get; set; }

    /// <summary>
    /// True when BepInEx is available for plugin injection.
    /// </summary>
    public bool HasBepInEx { get; set; }
    /// <summary>
    /// The reason texts explain the matching flag, whether that flag is true or false.
    /// </summary>
    public string? BepInExReason { get; set; }

    public bool LooksIl2Cpp { get; set; }

    public bool CanPatchGameFiles { get; set; }
    public string? PatchFramework { get; set; }
    public string? PatchReason { get; set; }

    /// <summary>
    /// RPG Maker MZ layout, when one was detected.
    /// </summary>
    public RpgMakerMzLayout? RpgMakerMz { get; set; }

    /// <summary>
    /// True when a Ren'Py install is detected.
    /// </summary>
    public bool IsRenPy { get; set; }
    public string? RenPyReason { get; set; }

    /// <summary>
    /// Null means no mode is recommended, as in NotAGame.
    /// </summary>
    public string? RecommendedMode { get; set; }
    public string? InspectedFolder { get; set; }

    /// <summary>
    /// Canonical "definitely not a game" object.
    /// </summary>
    public static GameTranslationCapabilities NotAGame() => new()
    {
        IsGame = false,
        HasBepInEx = false,
        CanPatchGameFiles = false,
        RecommendedMode = null,
    };
}
