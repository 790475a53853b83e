using ThaiGameTranslator.Core.Services.GamePatch;

namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// What <see cref="MacGameInspector"/> found at a selected path: the engine, its folders and which
/// translation modes run on this build. A game with a folder patcher (RPG Maker MZ, asar) offers
/// the file patch.
/// </summary>
public sealed record MacGameInfo(
    string Path,
    string Name,
    string? Engine,
    string? ContentFolder,
    string? BundlePath,
    string? RenPyGameFolder,
    bool HookText,
    bool WindowsBuild,
    string? PatchFramework,
    string? PatchReason,
    string DescriptionThai,
    IReadOnlyList<string> WindowsOnlyModes)
{
    public RpgMakerMzLayout? RpgMakerMz { get; init; }
    public string? AsarGameFolder { get; init; }
    public string? RenPyReason { get; init; }

    public bool FilePatch => RpgMakerMz is not null || AsarGameFolder is not null;
}
