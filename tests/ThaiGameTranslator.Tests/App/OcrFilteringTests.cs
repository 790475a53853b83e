/*
 * Exercises the OCR text pipeline piece by piece: the candidate classifier that decides whether a
 * recognized region gets translated, the script and gibberish detectors, the lexicon and
 * natural-English correctors, the region merger, the spacing repair and split merger, and the
 * adaptive learning that pairs a local reading of a box with a cloud reading of it. Most tests
 * build regions through R, whose defaults pass the classifier's size and confidence checks, so
 * each case overrides only the field it probes. Each learning test works in its own temp folder
 * and deletes it afterwards. The second learning test records, learns and then repairs, in that
 * order, because the repair draws on what the cloud pass taught.
 */
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Ocr.Models;
using ThaiGameTranslator.Ocr.Services;

namespace ThaiGameTranslator.Tests.App;

public class OcrFilteringTests
{
    /// <summary>
    /// Builds a 200 by 20 region at confidence 0.9, a shape the first test shows is accepted as
    /// translatable text; callers change one value, such as conf 0.3 or a 100 by 6 box, to hit a
    /// single rejection.
    /// </summary>
    private static OcrTextRegion R(string text, int x = 10, int y = 10, int w = 200, int h = 20, double conf = 0.9) =>
        new() { Text = text, X = x, Y = y, Width = w, Height = h, Confidence = conf };

    [Fact]
    public void Classifier_accepts_dialogue_and_rejects_noise_thai_code_and_paths()
    {
        var c = new OcrCandidateClassifier();
        // Leading, trailing and repeated inner spaces are collapsed into NormalizedText, so the
        // padded input comes back as the plain sentence.
        var ok = c.Decide(R("  Where are   you going?  "));
        Assert.True(ok.ShouldTranslate);
        Assert.Equal("Where are you going?", ok.NormalizedText);
        Assert.Equal(OcrCandidateKind.TranslatableText, ok.Kind);

        // Each rejection below alters one trait of an otherwise valid line: a clock-like string,
        // Thai script, a drive path, code punctuation, confidence 0.3, or a box only 6 pixels
        // tall.
        Assert.Equal(OcrCandidateKind.TimeCode, c.Decide(R("12:30")).Kind);
        Assert.Equal(OcrCandidateKind.AlreadyThai, c.Decide(R("สวัสดีครับ")).Kind);
        Assert.Equal(OcrCandidateKind.FilePath, c.Decide(R(@"C:\Games\save.dat")).Kind);
        Assert.Equal(OcrCandidateKind.CodeSnippet, c.Decide(R("var x = Foo.Bar(y);")).Kind);
        Assert.Equal(OcrCandidateKind.LowConfidence, c.Decide(R("Hello there", conf: 0.3)).Kind);
        Assert.Equal(OcrCandidateKind.TooSmall, c.Decide(R("Hello there", w: 100, h: 6)).Kind);
    }

    [Fact]
    public void Classifier_in_a_dev_window_rejects_what_it_would_otherwise_translate()
    {
        // The dev-context probe and the opt-in flag are delegates consulted at decision time; with
        // the probe true and translation not allowed, plain dialogue is classed as dev tool text.
        var dev = new OcrCandidateClassifier(isDevContext: () => true, allowDevContextTranslation: () => false);
        Assert.Equal(OcrCandidateKind.DevToolText, dev.Decide(R("Open the door")).Kind);
        // A probe that throws does not block translation: the same sentence is still accepted.
        var thrower = new OcrCandidateClassifier(isDevContext: () => throw new InvalidOperationException());
        Assert.True(thrower.Decide(R("Open the door")).ShouldTranslate);
    }

    [Fact]
    public void Classifier_translates_plural_words_ending_like_file_extensions()
    {
        var c = new OcrCandidateClassifier();
        // Words whose endings could pass for file extensions are still translated as ordinary
        // text, while a lower-case pair that reads like a folder trail is classed as a breadcrumb.
        Assert.True(c.Decide(R("Graphics Effects")).ShouldTranslate);
        Assert.Equal(OcrCandidateKind.DevBreadcrumb, c.Decide(R("src components")).Kind);
    }

    [Fact]
    public void Gibberish_does_not_count_y_in_a_vowel_run()
    {
        // In 'players' and 'eyes' a y sits beside other vowels; if y counted, these runs would
        // grow longer and ordinary English could be flagged as gibberish.
        Assert.False(new OcrGibberishDetector().Detect("The players close their eyes").IsGibberish);
    }

    [Fact]
    public void Script_detection_and_gibberish()
    {
        // The first string has five kana to three Han characters and comes out as kana; pure Han
        // gives CjkUnified, and digits with punctuation alone give Unknown.
        Assert.Equal(ScriptKind.JapaneseKana, TextScriptDetector.Analyze("日本語のテキスト").DominantScript);
        Assert.Equal(ScriptKind.CjkUnified, TextScriptDetector.Analyze("中文文本").DominantScript);
        Assert.Equal(ScriptKind.Latin, TextScriptDetector.DetectDominantScript("Hello"));
        Assert.Equal(ScriptKind.Unknown, TextScriptDetector.DetectDominantScript("123 !!"));
        // The space is not counted: six Latin letters plus three Thai letters make TotalChars 9,
        // and the Thai share comes out as 3/9 of non-Latin foreign script.
        var ratios = OcrScriptLanguageGuard.ComputeRatios("abcdef ไทย");
        Assert.Equal(9, ratios.TotalChars);
        Assert.Equal(3.0 / 9, ratios.NonLatinForeignScripts, 6);

        var g = new OcrGibberishDetector();
        // Accented letters crowding a short line are flagged, while plain English is not.
        Assert.True(g.Detect("àéîõüç words").IsGibberish);
        Assert.False(g.Detect("The quick brown fox").IsGibberish);
    }

    [Fact]
    public void Lexicon_corrector_fixes_near_terms_only_in_technical_context()
    {
        // The corrector works from a fixed term list: 'Effecsiveness' is one letter off
        // 'Effectiveness' and is replaced, ' AoE ' matches after trimming, and the same near miss
        // is left alone once the caller says the context is not technical.
        var lex = new OcrLexiconCorrector(new[] { "Effectiveness", "AoE" });
        var fixedWord = lex.TryCorrect("Effecsiveness");
        Assert.True(fixedWord.Corrected);
        Assert.Equal("Effectiveness", fixedWord.OutputText);
        Assert.Equal("exact_match", lex.TryCorrect(" AoE ").Reason);
        Assert.Equal("not_technical_context", lex.TryCorrect("Effecsiveness", isTechnicalContext: false).Reason);
        // Text far from every listed term is not corrected.
        Assert.False(lex.TryCorrect("Completely different").Corrected);
    }

    [Fact]
    public void Natural_english_corrector_rewrites_garbled_words_and_grades_the_line()
    {
        var c = new NaturalEnglishOcrCorrector();
        var fixedLine = c.CorrectWithDecision("HEARI ATTACK");
        Assert.Equal("HEART ATTACK", fixedLine.OutputText);
        Assert.True(fixedLine.Changed);
        Assert.True(fixedLine.CanShow);

        // A line that needs no fix keeps its text and Corrected is false, yet it still counts as
        // showable.
        var clean = c.CorrectWithDecision("Why are you here");
        Assert.False(clean.Corrected);
        Assert.Equal("Why are you here", clean.OutputText);
        Assert.True(clean.CanShow);

        // With an Unknown context the corrector does no work and reports context_skipped.
        Assert.Equal("context_skipped", c.CorrectWithDecision("HEARI", OcrCorrectionContext.Unknown).Reason);
    }

    [Fact]
    public void Merger_joins_fragments_of_one_line_and_keeps_lines_apart()
    {
        // Fragments arrive out of reading order; the two whose tops differ by one pixel join into
        // one line ordered left to right, and the row 50 pixels lower stays separate.
        var merged = new OcrRegionMerger().MergeIntoLines(new[]
        {
            R("world", x: 70, y: 10, w: 50, h: 20, conf: 0.8),
            R("Hello", x: 10, y: 11, w: 50, h: 20, conf: 0.9),
            R("Next line", x: 10, y: 60, w: 90, h: 20),
        });
        Assert.Equal(2, merged.Count);
        var first = merged.Single(r => r.Y < 30);
        Assert.Equal("Hello world", first.Text);
        // The joined box spans x 10 to 120, giving width 110, and carries 0.8, the lower of the
        // two confidences.
        Assert.Equal(110, first.Width);
        Assert.Equal(0.8, first.Confidence);
    }

    [Fact]
    public void Spacing_repair_splits_glued_words_from_the_dictionary()
    {
        // Dictionary is a static member, so these words stay added for any later test run in the
        // same process.
        foreach (var w in new[] { "i", "remember", "our", "work" }) PostOcrEnglishSpacingRepair.Dictionary.Add(w);
        var r = PostOcrEnglishSpacingRepair.Repair("Iremember ourwork.");
        Assert.Equal("I remember our work.", r.RepairedText);
        Assert.Equal(2, r.TokensRewritten);
        // A token with no split into dictionary words is left as it is.
        Assert.False(PostOcrEnglishSpacingRepair.Repair("xyzzyq").RepairApplied);
    }

    [Fact]
    public void Split_merger_joins_a_split_word_on_a_line_that_starts_with_a_quote()
    {
        var dict = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "hello", "world" };
        // The opening quote must not stop the merger from seeing 'hel lo' as one dictionary word
        // broken by a stray space.
        Assert.Equal("\"hello world", PostOcrEnglishSplitMerger.Merge("\"hel lo world", "\"hello world", dict).Output);
    }

    [Fact]
    public void Split_merger_keeps_two_words_the_raw_text_held_apart()
    {
        var dict = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "see", "you", "every", "day", "everyday" };
        // Both spellings are dictionary words, so the output follows the second argument: kept
        // apart when it has the space, joined when it reads everyday.
        Assert.Equal("See you every day", PostOcrEnglishSplitMerger.Merge("See you every day", "See you every day", dict).Output);
        Assert.Equal("See you everyday", PostOcrEnglishSplitMerger.Merge("See you every day", "See you everyday", dict).Output);
    }

    /// <summary>A browser box read locally with its spaces lost, then by the cloud: the English word
    /// list shipped beside the app lets the pair through the quality gates.</summary>
    [Fact]
    public async Task Cloud_reading_of_a_box_teaches_the_local_ocr()
    {
        var dir = Directory.CreateTempSubdirectory("tgt-learn-");
        try
        {
            // The second argument is a logging callback, discarded here.
            var learning = new MacAdaptiveOcrLearning(dir.FullName, _ => { });
            // The local attempt is stored under a box key and page with confidence 0.61; the cloud
            // reading for the same key and page at 0.98 is what it learns against.
            learning.RecordLocalAttempt("box-1", "Ofcourse I willhelp you findthe key.", "en", "https://example-manga.test/chapter-12", 0.61);
            var learned = await learning.LearnFromCloudAsync("box-1", "https://example-manga.test/chapter-12",
                "Of course I will help you find the key.", 0.98, CancellationToken.None);
            // Reason is passed as the failure message, so a pair rejected by a quality gate shows
            // why.
            Assert.True(learned.Applied, learned.Reason);
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public async Task Token_memory_repair_keeps_the_punctuation_of_the_raw_token()
    {
        var dir = Directory.CreateTempSubdirectory("tgt-learn-");
        try
        {
            var learning = new MacAdaptiveOcrLearning(dir.FullName, _ => { });
            learning.RecordLocalAttempt("box-1", "Ofcourse I willhelp you findthe key.", "en", "https://example-manga.test/chapter-12", 0.61);
            await learning.LearnFromCloudAsync("box-1", "https://example-manga.test/chapter-12",
                "Of course I will help you find the key.", 0.98, CancellationToken.None);
            // New text reuses the glued tokens learned above but adds a comma after 'Ofcourse';
            // the comma and the closing period of the raw tokens must survive the split.
            var repair = await learning.RepairLocalAsync("Ofcourse, I willhelp.", "en", true, CancellationToken.None);
            Assert.Equal("Of course, I will help.", repair.ForResponse);
        }
        finally { dir.Delete(true); }
    }
}
