/*
 * Tests the translation text rules on their own, with no service around them. TextNormalizer is
 * checked for trimming and whitespace collapse. LockedTermMatcher keeps "exact" entries, which
 * match only the whole text, apart from "term" entries, which are replaced inside text.
 * LockedTermPostProcessor is checked on term enforcement. PostProcessResponseParser is checked on
 * which model answers it accepts and the failure reason it gives for each bad answer.
 */
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Translate.Services;

namespace ThaiGameTranslator.Tests.Translate;

public class TranslateRulesTests
{
    [Fact]
    public void Normalizer_trims_and_collapses_whitespace_runs()
    {
        var n = new TextNormalizer();
        // Tabs and newlines count as whitespace. Each run becomes one space and both ends are
        // trimmed.
        Assert.Equal("a b c", n.Normalize("  a \t\n b   c  "));
        Assert.Equal(string.Empty, n.Normalize(" \n "));
        // Null input gives an empty string, not null.
        Assert.Equal(string.Empty, n.Normalize(null));
    }

    [Fact]
    public void Matcher_separates_exact_from_term_entries_and_replaces_case_insensitively()
    {
        var style = new StyleProfile
        {
            LockedTerms =
            {
                new LockedTerm { Source = "Potion", Target = "ยาฟื้นพลัง", Match = "exact" },
                new LockedTerm { Source = "aa", Target = "b", Match = "term" },
                new LockedTerm { Source = "Gold", Target = "ทอง", Match = "term" },
            },
        };
        var matcher = new LockedTermMatcher();

        // An exact match ignores case but needs the whole text. "Potion x2" fails, and "Gold"
        // fails because it is a term entry.
        Assert.True(matcher.TryMatchExact("POTION", style, out var exact));
        Assert.Equal("ยาฟื้นพลัง", exact!.Target);
        Assert.False(matcher.TryMatchExact("Potion x2", style, out _));
        Assert.False(matcher.TryMatchExact("Gold", style, out _));

        // "aaa 10 GOLD": the first "aa" becomes "b", leaving "ba", and "GOLD" matches Gold
        // regardless of case, giving ทอง. matched holds the term entries that hit.
        Assert.Equal("ba 10 ทอง", matcher.ApplyTermReplacements("aaa 10 GOLD", style, out var matched));
        Assert.Equal(new[] { "aa", "Gold" }, matched.Select(t => t.Source));
        // Exact entries are never reported as matching terms.
        Assert.Empty(matcher.FindMatchingTerms("Potion", style));

        // The passed term list decides the result. Gold becomes เหรียญ, overriding the style's
        // ทอง, while the "x" entry with an empty target leaves x as it was.
        var enforced = new LockedTermPostProcessor().Enforce("Gold x", "src", style,
            new[] { new LockedTerm { Source = "Gold", Target = "เหรียญ" }, new LockedTerm { Source = "x", Target = "" } });
        Assert.Equal("เหรียญ x", enforced);
    }

    [Fact]
    public void Parser_accepts_a_fenced_answer_with_every_block()
    {
        // The JSON sits inside prose and a json code fence, so the parser has to pull the object
        // out. The {name} placeholder must survive untouched.
        var body = "Here:\n```json\n{\"blocks\":[{\"block_id\":\"b1\",\"polished_thai_text\":\"สวัสดี {name}\"}," +
                   "{\"block_id\":\"b2\",\"polished_thai_text\":\"ลาก่อน\"}]}\n```";
        var result = PostProcessResponseParser.Parse(body, new[] { "b1", "b2" });
        Assert.True(result.Ok);
        Assert.Equal("สวัสดี {name}", result.Response!.Blocks[0].PolishedThaiText);
    }

    /// <summary>
    /// Each case pairs a body with the start of its reason. A cut-off object counts as no object
    /// found, "blocks": 5 is a parse error, and whitespace-only text is empty.
    /// </summary>
    [Theory]
    [InlineData("", "empty_body")]
    [InlineData("no json here", "no_json_object_found")]
    [InlineData("{\"blocks\":[{\"block_id\":\"b1\"", "no_json_object_found")]
    [InlineData("{\"blocks\": 5}", "json_parse_error")]
    [InlineData("{\"other\":1}", "empty_blocks_array")]
    [InlineData("{\"blocks\":[{\"block_id\":\"b1\",\"polished_thai_text\":\"ก\"},{\"block_id\":\"b1\",\"polished_thai_text\":\"ข\"}]}", "duplicate_block_id: b1")]
    [InlineData("{\"blocks\":[{\"block_id\":\"b2\",\"polished_thai_text\":\"ก\"}]}", "missing_block_id: b1")]
    [InlineData("{\"blocks\":[{\"block_id\":\"b1\",\"polished_thai_text\":\"ก\"},{\"block_id\":\"b9\",\"polished_thai_text\":\"ข\"}]}", "unexpected_block_id: b9")]
    [InlineData("{\"blocks\":[{\"block_id\":\"b1\",\"polished_thai_text\":\" \"}]}", "empty_polished_text: b1")]
    public void Parser_rejects_malformed_answers_with_a_reason(string body, string reason)
    {
        // Only b1 is expected, so a lone b2 reports b1 missing and a b9 is unexpected.
        var result = PostProcessResponseParser.Parse(body, new[] { "b1" });
        Assert.False(result.Ok);
        Assert.Null(result.Response);
        // StartsWith is used because some reasons carry the block id after the code.
        Assert.StartsWith(reason, result.FailureReason);
    }
}
