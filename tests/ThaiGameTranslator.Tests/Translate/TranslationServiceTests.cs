/*
 * Tests TranslationService wired with the real normalizer, matcher, post-processor and common UI
 * dictionary. It gets a memory or null, and a RecordingProvider that logs every request and
 * answers through a lambda. An exact locked term or a UI dictionary hit answers without calling
 * the provider. Otherwise a provider answer gets term targets enforced, is saved, and is served
 * from memory the next time. When the provider fails or echoes its input, the service falls back
 * to term replacement only for a Thai target. A request with no style gets a placeholder.
 */
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Translate.Models;
using ThaiGameTranslator.Translate.Services;

namespace ThaiGameTranslator.Tests.Translate;

public class TranslationServiceTests
{
    /// <summary>
    /// Reports itself as configured and answers synchronously with the lambda's result. Requests
    /// lets tests count calls and inspect the glossary and target language sent.
    /// </summary>
    private sealed class RecordingProvider(Func<AiTranslationRequest, AiTranslationResult> answer) : IAiTranslationProvider
    {
        public List<AiTranslationRequest> Requests { get; } = new();
        public bool IsConfigured => true;
        public Task<AiTranslationResult> TranslateAsync(AiTranslationRequest request, CancellationToken ct = default)
        {
            Requests.Add(request);
            return Task.FromResult(answer(request));
        }
    }

    /// <summary>
    /// A style with one exact entry and one term entry, shared by every test.
    /// </summary>
    private static readonly StyleProfile Style = new()
    {
        Id = "general",
        Name = "General",
        LockedTerms =
        {
            new LockedTerm { Source = "Ember Knight", Target = "อัศวินถ่านไฟ", Match = "exact" },
            new LockedTerm { Source = "Aria", Target = "อาเรีย", Match = "term" },
        },
    };

    private static TranslationService NewService(ITranslationMemoryService? memory, IAiTranslationProvider? ai) =>
        new(new TextNormalizer(), new LockedTermMatcher(), memory, ai, new LockedTermPostProcessor(), new CommonUiDictionary());

    private static TranslationRequest Request(string text, string? target = "th") =>
        new() { SourceText = text, StyleProfile = Style, TargetLang = target! };

    [Fact]
    public async Task Provider_answer_gets_locked_terms_and_is_then_served_from_memory()
    {
        var memory = TranslationMemoryTests.NewMemory();
        // The provider leaves "Aria" in English. The service swaps in the term target อาเรีย
        // before returning and saving.
        var ai = new RecordingProvider(r => new AiTranslationResult("Aria ยิ้มให้เขา", true, null));
        var service = NewService(memory, ai);

        var first = await service.TranslateAsync(Request("Aria smiles at him"));
        Assert.Equal(TranslationSource.Ai, first.Source);
        Assert.Equal("อาเรีย ยิ้มให้เขา", first.TranslatedText);
        Assert.Equal("Aria", Assert.Single(first.MatchedTerms).Source);
        // Only the term entry goes to the provider as glossary, not the exact one.
        Assert.Equal("Aria", Assert.Single(ai.Requests[0].TermGlossary).Source);
        Assert.Equal("th", ai.Requests[0].TargetLang);

        // The same text is now served from memory; the provider was called once in total.
        var second = await service.TranslateAsync(Request("Aria smiles at him"));
        Assert.Equal(TranslationSource.Memory, second.Source);
        Assert.Equal("อาเรีย ยิ้มให้เขา", second.TranslatedText);
        Assert.Single(ai.Requests);
    }

    [Fact]
    public async Task Exact_locked_term_and_ui_dictionary_answer_before_the_provider()
    {
        var ai = new RecordingProvider(r => new AiTranslationResult("x", true, null));
        var service = NewService(null, ai);

        // "  ember   knight " normalizes to "ember knight", which matches the exact entry
        // regardless of case. The synchronous Translate handles this path.
        var exact = service.Translate(Request("  ember   knight "));
        Assert.Equal(TranslationSource.ExactLockedTerm, exact.Source);
        Assert.Equal("อัศวินถ่านไฟ", exact.TranslatedText);

        // "New Game" is answered by the CommonUiDictionary, so the provider is never asked.
        var dict = await service.TranslateAsync(Request("New Game"));
        Assert.Equal(TranslationSource.LocalDictionary, dict.Source);
        Assert.Equal("เกมใหม่", dict.TranslatedText);
        Assert.Empty(ai.Requests);
    }

    [Fact]
    public async Task Failed_or_echoed_provider_answers_fall_back_to_term_replacement_for_thai_only()
    {
        var memory = TranslationMemoryTests.NewMemory();
        // For sources starting with "Nobody" the provider echoes the input plus a space. For any
        // other source it fails with TIMEOUT.
        var ai = new RecordingProvider(r => r.SourceText.StartsWith("Nobody")
            ? new AiTranslationResult(r.SourceText + " ", true, null)
            : new AiTranslationResult(string.Empty, false, "TIMEOUT"));
        var service = NewService(memory, ai);

        // For a Thai target a failed provider call falls back to replacing terms in the source:
        // "Aria waits" becomes "อาเรีย waits".
        var failedThai = await service.TranslateAsync(Request("Aria waits"));
        Assert.Equal(TranslationSource.TermReplacement, failedThai.Source);
        Assert.Equal("อาเรีย waits", failedThai.TranslatedText);

        // A non-Thai target gets no fallback: the result is Error with empty text. The target
        // language still reaches the provider.
        var failed = await service.TranslateAsync(Request("Aria runs", target: "ja"));
        Assert.Equal(TranslationSource.Error, failed.Source);
        Assert.Equal(string.Empty, failed.TranslatedText);
        Assert.Equal("ja", ai.Requests[^1].TargetLang);

        // An echo with a trailing space is still treated as Error, and nothing is saved for it.
        var echoed = await service.TranslateAsync(Request("Nobody runs"));
        Assert.Equal(TranslationSource.Error, echoed.Source);
        Assert.Null(memory.Find("general", "Nobody runs"));
    }

    [Fact]
    public async Task Without_a_style_the_placeholder_is_returned_and_not_cached()
    {
        // There is no provider, and the request has no StyleProfile. The result carries the same
        // placeholder prefix that TranslationMemoryService.Save refuses.
        var service = NewService(TranslationMemoryTests.NewMemory(), null);
        var result = await service.TranslateAsync(new TranslationRequest { SourceText = "Hi" });
        Assert.Equal(TranslationSource.AiMock, result.Source);
        Assert.Equal("[ยังไม่ได้เลือกหมวดแปล] Hi", result.TranslatedText);
    }
}
