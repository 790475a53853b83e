namespace ThaiGameTranslator.App.TextSources;

/// <summary>
/// Placeholder for a future speech-to-text source. Idle
/// priority and zero capability so the coordinator never picks it.
/// Reserved a slot in the priority space so the rank table is stable
/// when the real implementation lands.
/// </summary>
public sealed class SpeechTextSource : ITextSource
{
    /// <inheritdoc />
    public TextSourceType Type => TextSourceType.Speech;

    /// <inheritdoc />
    public int Priority => 40;

    /// <inheritdoc />
    public bool IsAvailable => false;

    /// <inheritdoc />
    public bool CanProvide(TextSourceContext context) => false;

    /// <inheritdoc />
    public Task<IReadOnlyList<TextSourceResult>> ProvideAsync(
        TextSourceContext context, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<TextSourceResult>>(Array.Empty<TextSourceResult>());
}
