/*
 * Describes a game executable as text and optionally reports which translation modes fit it, with
 * null from the default InspectModesAsync meaning the modes could not be determined.
 */
namespace ThaiGameTranslator.Mac.Shell;

public interface IGameTargetInspector
{
    Task<string> DescribeAsync(string path, CancellationToken ct);

    // Which translation modes fit this executable. Default: not detectable.
    Task<GameTargetModes?> InspectModesAsync(string path, CancellationToken ct)
        => Task.FromResult<GameTargetModes?>(null);
}

public sealed record GameTargetModes(
    string Description,
    string Engine,
    bool HookText,
    bool FilePatch,
    string PatchFramework,
    string PatchReason,
    string? RenPyReason = null);
