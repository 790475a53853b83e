namespace ThaiGameTranslator.App.TextSources;

/// <summary>
/// Lifts the BepInEx WholeGamePatch displayer into the
/// unified per-source layer. When <c>context.IsWholeGamePatchMode</c> is
/// true, this source claims the cycle and tells the caller "the patch
/// already replaced your screen, do not run OCR".
/// </summary>
public sealed class WholeGamePatchSource : ITextSource
{
    /// <inheritdoc />
    public TextSourceType Type => TextSourceType.WholeGamePatch;

    /// <inheritdoc />
    public int Priority => 0;

    /// <inheritdoc />
    public bool IsAvailable => true;

    /// <inheritdoc />
    public bool CanProvide(TextSourceContext context) =>
        context is not null && context.IsWholeGamePatchMode;

    /// <inheritdoc />
    public Task<IReadOnlyList<TextSourceResult>> ProvideAsync(
        TextSourceContext context, CancellationToken ct)
    {
        // Sentinel result: "patch already drew the translation, no further
        // pipeline work needed this cycle".
        IReadOnlyList<TextSourceResult> sentinel = new[]
        {
            new TextSourceResult
            {
                // Text is empty on purpose; the coordinator must act on ReplacedDirectly, since
                // ranking this result would yield a near-zero score.
                SourceType       = TextSourceType.WholeGamePatch,
                Text             = string.Empty,
                BoundingBox      = null,
                Confidence       = 1.0,
                CanOverlay       = false,
                CanReplaceDirectly = true,
                SourceLanguage   = null,
                Metadata = new Dictionary<string, object?>
                {
                    ["mode"] = "bepinex_whole_game_patch",
                },
            },
        };
        // No async work, so a completed task is returned; Priority 0 puts this source ahead of the
        // others when patch mode is on.
        return Task.FromResult(sentinel);
    }
}
