/*
 * Scores a summarized web page to decide whether its DOM text can be used directly or whether
 * region OCR is needed. The structural signals are text length, paragraph and line counts, link
 * and interactive density, and the script mix of the largest block. The metadata signals are Open
 * Graph and schema types, title, description, lang, canonical URL, and novel or app terms. Each
 * signal adds a fixed bonus or subtracts a penalty. Classify sums both parts, clamps the result,
 * caps pages with thin structure just below the DOM threshold, and then derives the route,
 * classification, confidence and source mode. FormatClassificationLog writes a summary and its
 * decision as one key=value line. The only shared state is constants and read-only term arrays, so
 * calls are independent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// ตัดสินใจว่าหน้าเว็บเนื้อหาเป็นประเภทอะไร และควรใช้ DOM source หรือ OCR อย่างไร.
///
/// คืน Classification + score breakdown (structure + metadata ทั้ง bonus และ penalty),
/// RoutingAction ตาม threshold, Confidence, ReasonCodes ทั้ง positive + negative
/// และ RecommendedSource ตาม route.
///
/// Thresholds:
///   AutoUseDom = 65, AskUser = 45
/// </summary>
public static class WebContentClassifier
{
    // ----- Thresholds -----
    public const int ThresholdAutoUseDom = 65;
    /// <summary>
    /// Scores from 45 to 64 route to AskUser and scores of 65 or more route to AutoUseDom. Raising
    /// AskUser above 64 would leave the border gate's capped value of 64 outside the AskUser band.
    /// </summary>
    public const int ThresholdAskUser = 45;

    // ----- Structural positive bonuses (8 items, total = 115) -----
    public const int WeightVisibleTextLength = 25;     // visibleTextLength >= 1000
    /// <summary>
    /// The paragraph conditions in this block are tested against the larger of the DOM paragraph
    /// count and the text-line count, not the raw paragraph count alone.
    /// </summary>
    public const int WeightLongParagraphs = 20;        // longParagraphs >= 3
    public const int WeightParagraphCount = 15;        // paragraphCount >= 5
    public const int WeightLargestBlockSize = 15;      // largestBlock.visibleTextLength >= 800
    public const int WeightLowLinkDensity = 10;        // docLinkDensity <= 0.25
    public const int WeightLowInteractiveDensity = 10; // interactiveDensity <= 0.05
    public const int WeightHasMainCandidate = 10;      // mainCandidateCount >= 1
    public const int WeightTextLanguageRatioHigh = 10; // cjkRatio > 0.5 หรือ latinRatio > 0.5

    // ----- Structural negative penalties -----
    public const int PenaltyHighLinkDensity = 20;        // > 0.45
    public const int PenaltyHighInteractiveDensity = 20; // > 0.20
    public const int PenaltyMediaHeavyLowText = 25;      // canvas + video > 2 AND visibleTextLength < 500
    public const int PenaltyMainBlockIsNavLike = 15;     // largestBlock link density > 0.5
    public const int PenaltyRepeatedShortLabels = 15;    // paragraphCount >= 8 AND avg short labels

    // ----- Metadata bonuses -----
    public const int WeightMetaOgTypeArticle = 8;
    /// <summary>
    /// The nine metadata bonuses sum to 51, so metadata alone cannot reach 65 without structural
    /// points.
    /// </summary>
    public const int WeightMetaSchemaArticleFamily = 6;
    public const int WeightMetaSchemaBookChapter = 8;
    public const int WeightMetaTitleSpecific = 6;
    public const int WeightMetaDescriptionSubstantial = 5;
    public const int WeightMetaLangMatchesText = 5;
    public const int WeightMetaCanonicalExists = 4;
    public const int WeightMetaSchemaHeadlineExists = 4;
    public const int WeightMetaNovelTerms = 5;

    // ----- Metadata negative -----
    public const int PenaltyMetaVideoLowText = 12;
    /// <summary>
    /// This penalty and PenaltyMetaAppLikeTitleHighInteractive are both gated by the same app-term
    /// check. A page with under 800 chars of text and more than 15 controls loses 18 points.
    /// </summary>
    public const int PenaltyMetaAppSearchLoginTerms = 10;
    public const int PenaltyMetaProductCollectionHighLinks = 8;
    public const int PenaltyMetaCanonicalSearchPattern = 8;
    public const int PenaltyMetaAppLikeTitleHighInteractive = 8;

    /// <summary>
    /// ตัดสินจาก structure signals + metadata signals ของ summary.
    /// Empty input (null หรือไม่มี text / paragraph / image / video / canvas) →
    /// route UseOcrFallback + Unknown + AiOcrRegion + 0 score + reason "empty_input".
    /// </summary>
    /// <param name="summary">WebPageSummary หรือ null</param>
    /// <returns>structured decision</returns>
    public static WebContentRoutingDecision Classify(WebPageSummary? summary)
    {
        // Any image, video or canvas keeps the page out of this early return. For example, three
        // images with no text still get scored: zero link and interactive density earn 20 points,
        // the page routes to OCR as a MediaPage, and confidence is High.
        if (summary == null
            || (summary.VisibleTextLength <= 0
                && summary.ParagraphCount <= 0
                && summary.ImageCount == 0
                && summary.VideoCount == 0
                && summary.CanvasCount == 0))
        {
            return new WebContentRoutingDecision(
                Classification: WebContentClassification.Unknown,
                Score: 0,
                RoutingAction: WebContentRoutingAction.UseOcrFallback,
                ShouldUseDom: false,
                ShouldSkipOcr: false,
                RecommendedSourceMode: RecAiOcr,
                Reason: "empty_input",
                Confidence: WebContentConfidence.High,
                StructureScore: 0,
                MetadataScore: 0,
                NegativeReasonCodes: Array.Empty<string>(),
                ReasonCodes: new[] { "empty_input" });
        }

        // The first list collects bonus codes. The second collects penalty codes and also the
        // border-gate code, and it is returned as NegativeReasonCodes.
        var positives = new List<string>();
        var penalties = new List<string>();

        // Link density is the share of visible characters that sit inside links. With no visible
        // text it is 0, which still earns the low-link-density bonus.
        double linkDensity = summary.VisibleTextLength > 0
            ? (double)summary.LinkTextLength / summary.VisibleTextLength
            : 0;
        // Buttons and inputs count equally as interactive elements.
        int interactiveCount = summary.ButtonCount + summary.InputCount;
        // Density is controls per thousand characters, divided by 100, with the divisor floored at
        // 1. For example, 6 controls over 3000 chars gives 6 / 3 / 100 = 0.02, which earns the
        // bonus. With no text, any control sets the density to 1.0, which always triggers the
        // high-density penalty.
        double interactiveDensity = summary.VisibleTextLength > 0
            ? (double)interactiveCount / Math.Max(1, (double)summary.VisibleTextLength / 1000.0) / 100.0
            : (interactiveCount > 0 ? 1.0 : 0);
        // This is the average number of characters per paragraph, used only by the
        // repeated-short-labels penalty.
        double paraToText = summary.ParagraphCount > 0
            ? (double)summary.VisibleTextLength / summary.ParagraphCount
            : 0;
        // The flag feeds both the bonus and the Novel, Documentation and Article checks below.
        bool hasMainCandidate = summary.MainCandidateCount >= 1;
        double cjkRatio = 0;
        double latinRatio = 0;
        var largest = summary.LargestTextBlock;
        if (largest != null && largest.VisibleTextLength > 0)
        {
            // Japanese, Chinese and Hangul counts together make up the CJK share. The share is
            // taken from the largest block only, so both ratios stay 0 when that block is missing
            // or empty.
            cjkRatio = (double)(largest.JapaneseCharCount + largest.ChineseCharCount + largest.HangulCharCount)
                       / largest.VisibleTextLength;
            latinRatio = (double)largest.LatinCharCount / largest.VisibleTextLength;
        }
        // This is a lifted nullable comparison, so a missing largest block gives false.
        bool largestIsNavLike = largest?.LinkDensity > 0.5;

        // ----- Structural positive bonuses (8 items, max 115) -----
        int robustParagraph = Math.Max(summary.ParagraphCount, summary.TextLineCount);
        // Taking the larger of paragraph and text-line counts lets text laid out as lines rather
        // than paragraphs still earn the paragraph bonuses, the border gate and the Article or
        // Novel checks.
        int robustLongPara = Math.Max(summary.LongParagraphCount, summary.LongTextLineCount);

        int structureScore = 0;
        if (summary.VisibleTextLength >= 1000)
        {
            structureScore += WeightVisibleTextLength;
            positives.Add("struc_visible_text_high");
        }
        if (robustLongPara >= 3)
        {
            structureScore += WeightLongParagraphs;
            positives.Add("struc_long_paragraphs_high");
        }
        if (robustParagraph >= 5)
        {
            structureScore += WeightParagraphCount;
            positives.Add("struc_paragraph_count_high");
        }
        if ((summary.LargestTextBlock?.VisibleTextLength ?? 0) >= 800)
        {
            structureScore += WeightLargestBlockSize;
            positives.Add("struc_largest_block_high");
        }
        // The low and high link-density bands are separate, so a value between 0.25 and 0.45 gets
        // neither a bonus nor a penalty.
        if (linkDensity <= 0.25)
        {
            structureScore += WeightLowLinkDensity;
            positives.Add("struc_low_link_density");
        }
        if (interactiveDensity <= 0.05)
        {
            structureScore += WeightLowInteractiveDensity;
            positives.Add("struc_low_interactive_density");
        }
        if (hasMainCandidate)
        {
            structureScore += WeightHasMainCandidate;
            positives.Add("struc_has_main_candidate");
        }
        // The ratio is computed only from the largest block, and Thai characters count toward
        // neither ratio.
        if (cjkRatio > 0.5 || latinRatio > 0.5)
        {
            structureScore += WeightTextLanguageRatioHigh;
            positives.Add("struc_text_language_ratio_high");
        }

        // ----- Structural negative penalties -----
        if (linkDensity > 0.45)
        {
            structureScore -= PenaltyHighLinkDensity;
            penalties.Add("pen_high_link_density");
        }
        if (interactiveDensity > 0.20)
        {
            structureScore -= PenaltyHighInteractiveDensity;
            penalties.Add("pen_high_interactive_density");
        }
        // For example, two canvases and one video with 400 chars of text lose 25 points.
        if (summary.CanvasCount + summary.VideoCount > 2 && summary.VisibleTextLength < 500)
        {
            structureScore -= PenaltyMediaHeavyLowText;
            penalties.Add("pen_media_heavy_low_text");
        }
        if (largestIsNavLike)
        {
            structureScore -= PenaltyMainBlockIsNavLike;
            penalties.Add("pen_main_block_nav_like");
        }
        // For example, 10 paragraphs over 150 chars average 15 chars each, which is below 20, so
        // 15 points are taken off. The paraToText > 0 test excludes pages with no visible text.
        if (summary.ParagraphCount >= 8 && paraToText > 0 && paraToText < 20)
        {
            structureScore -= PenaltyRepeatedShortLabels;
            penalties.Add("pen_repeated_short_labels");
        }

        // ----- Metadata bonuses (9 items, max 51) -----
        int metadataScore = 0;
        // The comparison is exact and ignores case, so an og:type such as "article:news" does not
        // match.
        if (string.Equals(summary.OgType, "article", StringComparison.OrdinalIgnoreCase))
        {
            metadataScore += WeightMetaOgTypeArticle;
            positives.Add("meta_og_type_article");
        }
        // A page may carry both article-family and book-family schema types and earn both bonuses.
        if (HasAnySchemaType(summary.SchemaTypes, ArticleSchemaTypes))
        {
            metadataScore += WeightMetaSchemaArticleFamily;
            positives.Add("meta_schema_article_family");
        }
        if (HasAnySchemaType(summary.SchemaTypes, BookSchemaTypes))
        {
            metadataScore += WeightMetaSchemaBookChapter;
            positives.Add("meta_schema_book_chapter");
        }
        // The title must have at least 8 characters and must not be a bare host name or one of the
        // boilerplate words.
        if (!string.IsNullOrEmpty(summary.Title)
            && summary.Title!.Length >= 8
            && !IsGenericTitle(summary.Title, summary.Host))
        {
            metadataScore += WeightMetaTitleSpecific;
            positives.Add("meta_title_specific");
        }
        if (!string.IsNullOrEmpty(summary.MetaDescription) && summary.MetaDescription!.Length >= 40)
        {
            metadataScore += WeightMetaDescriptionSubstantial;
            positives.Add("meta_description_substantial");
        }
        if (LangMatchesText(summary))
        {
            metadataScore += WeightMetaLangMatchesText;
            positives.Add("meta_lang_matches_text");
        }
        // A canonical URL that looks like a search URL earns no bonus here, and it also triggers
        // the search penalty below.
        if (!string.IsNullOrEmpty(summary.CanonicalUrl) && !LooksLikeSearchUrl(summary.CanonicalUrl))
        {
            metadataScore += WeightMetaCanonicalExists;
            positives.Add("meta_canonical_exists");
        }
        if (!string.IsNullOrEmpty(summary.SchemaHeadline))
        {
            metadataScore += WeightMetaSchemaHeadlineExists;
            positives.Add("meta_schema_headline_exists");
        }
        if (ContainsNovelTerms(summary))
        {
            metadataScore += WeightMetaNovelTerms;
            positives.Add("meta_novel_terms");
        }

        // ----- Metadata negative -----
        if ((!string.IsNullOrEmpty(summary.OgType)
             && summary.OgType!.StartsWith("video", StringComparison.OrdinalIgnoreCase))
            || HasAnySchemaType(summary.SchemaTypes, VideoSchemaTypes))
        {
            // Video metadata is penalized only when there are fewer than 600 visible characters.
            if (summary.VisibleTextLength < 600)
            {
                metadataScore -= PenaltyMetaVideoLowText;
                penalties.Add("pen_meta_video_low_text");
            }
        }
        if (HasAppLikeTerms(summary))
        {
            if (summary.VisibleTextLength < 800)
            {
                metadataScore -= PenaltyMetaAppSearchLoginTerms;
                penalties.Add("pen_meta_app_search_login_terms");
            }
        }
        // The commerce penalty needs both a Product or CollectionPage schema type and a link
        // density above 0.4.
        if (HasAnySchemaType(summary.SchemaTypes, CommerceSchemaTypes) && linkDensity > 0.4)
        {
            metadataScore -= PenaltyMetaProductCollectionHighLinks;
            penalties.Add("pen_meta_product_collection_high_links");
        }
        // Either the canonical URL or the page URL alone is enough to trigger the penalty, and it
        // is applied only once.
        if (LooksLikeSearchUrl(summary.CanonicalUrl) || LooksLikeSearchUrl(summary.Url))
        {
            metadataScore -= PenaltyMetaCanonicalSearchPattern;
            penalties.Add("pen_meta_canonical_search_pattern");
        }
        if (HasAppLikeTerms(summary))
        {
            // This fires on either a raw count above 15 or a density above 0.15, whatever the
            // page's text length.
            if (interactiveCount > 15 || interactiveDensity > 0.15)
            {
                metadataScore -= PenaltyMetaAppLikeTitleHighInteractive;
                penalties.Add("pen_meta_app_like_title_high_interactive");
            }
        }

        // The structure score alone can reach 115 or go below zero, so the sum is clamped to 0 to
        // 100. StructureScore and MetadataScore are still returned unclamped.
        int score = Math.Clamp(structureScore + metadataScore, 0, 100);

        // ----- Border-redirect tightening -----
        // ถ้า structure ยัง thin (visibleText < 800 และ paragraph/long paragraph ไม่พอ)
        // แต่ score ถึง AutoUseDom → ลดลงมาอยู่ AskUser เพื่อกัน borderline pages
        // false-positive AutoUseDom
        bool structureSolid =
            summary.VisibleTextLength >= 800 ||
            (robustParagraph >= 5 && robustLongPara >= 2);
        // For example, 700 chars with 4 paragraphs and a score of 70 becomes 64, which routes to
        // AskUser. The gate runs before routing, so the change affects the action and the
        // confidence.
        if (!structureSolid && score >= ThresholdAutoUseDom)
        {
            score = ThresholdAutoUseDom - 1; // = 64 → AskUser band
            penalties.Add("gate_metadata_promoted_but_structure_thin");
        }

        // ----- Routing decision -----
        WebContentRoutingAction action;
        // After the gate, only pages with solid structure can reach AutoUseDom.
        if (score >= ThresholdAutoUseDom)
            action = WebContentRoutingAction.AutoUseDom;
        else if (score >= ThresholdAskUser)
            action = WebContentRoutingAction.AskUser;
        else
            action = WebContentRoutingAction.UseOcrFallback;

        // ----- Classification -----
        // AutoUseDom:
        //   Novel:          main exists && long paragraphs >= 10 && link density < 0.1 && cjk ratio > 0.5
        //   Documentation:  main exists && headings >= 5 && link density < 0.15
        //   Article:        main exists && long paragraphs >= 3
        //   TextHeavyPage:  อื่น ๆ
        // AskUser → Unknown
        WebContentClassification contentClassification;
        // This becomes the decision's Reason, separate from the reason-code lists.
        string classifyReason;

        // The branches are tested in order and the first match wins, so a page that meets both the
        // Novel and Documentation tests is reported as Novel.
        if (action == WebContentRoutingAction.AutoUseDom)
        {
            bool hasMain = hasMainCandidate;
            bool longParaOk = robustLongPara >= 10;
            bool cjkHangulOk = cjkRatio > 0.5;
            bool linkDensityNovelOk = linkDensity < 0.1;
            bool linkDensityDocOk = linkDensity < 0.15;
            bool headingsOk = summary.HeadingCount >= 5;

            // Novel needs at least 10 long paragraphs or lines, link density under 0.1 and a
            // CJK-or-Hangul share above 0.5, so a Thai or Latin novel falls through to a later
            // branch.
            if (hasMain && longParaOk && linkDensityNovelOk && cjkHangulOk)
            {
                contentClassification = WebContentClassification.Novel;
                classifyReason = "novel_long_paragraphs_high_cjk";
            }
            else if (hasMain && headingsOk && linkDensityDocOk)
            {
                // Documentation needs at least 5 headings and link density under 0.15.
                contentClassification = WebContentClassification.Documentation;
                classifyReason = "documentation_heading_structure";
            }
            else if (hasMain && robustLongPara >= 3)
            {
                contentClassification = WebContentClassification.Article;
                classifyReason = "article_with_main_block";
            }
            else
            {
                // This covers pages with no main candidate, or with fewer than 3 long paragraphs.
                contentClassification = WebContentClassification.TextHeavyPage;
                classifyReason = "text_heavy_main_content";
            }
        }
        else if (action == WebContentRoutingAction.AskUser)
        {
            // Every AskUser page is reported as Unknown, whatever its signals.
            contentClassification = WebContentClassification.Unknown;
            classifyReason = "uncertain_borderline_score";
        }
        else
        {
            // UseOcrFallback path: media / app-like signals ก่อน,
            // text น้อย → MediaPage, อื่น ๆ → Unknown
            if (summary.CanvasCount + summary.VideoCount > 2)
            {
                // This uses the same media count as the media penalty but ignores text length, so
                // a media-heavy page with long text that still scored low is reported here.
                contentClassification = WebContentClassification.MediaPage;
                classifyReason = "media_heavy_canvas_or_video";
            }
            else if (interactiveDensity > 0.20
                     || summary.ButtonCount + summary.InputCount > 20)
            {
                // The raw-count test at 20 is looser than the metadata penalty's 15, and it is
                // independent of text length.
                contentClassification = WebContentClassification.AppLikePage;
                classifyReason = "app_like_high_interactive_density";
            }
            else if (largestIsNavLike)
            {
                contentClassification = WebContentClassification.AppLikePage;
                classifyReason = "main_block_is_navigation";
            }
            else if (linkDensity > 0.45)
            {
                contentClassification = WebContentClassification.AppLikePage;
                classifyReason = "link_density_high";
            }
            else if (summary.VisibleTextLength < 500)
            {
                // visibleText low → MediaPage (probably image-heavy)
                contentClassification = WebContentClassification.MediaPage;
                classifyReason = "low_visible_text";
            }
            else
            {
                // general OCR-region → Unknown
                contentClassification = WebContentClassification.Unknown;
                // The same reason string is used as the MediaPage branch above, so callers must
                // read the classification to tell the two apart.
                classifyReason = "low_visible_text";
            }
        }

        // Confidence mapping
        WebContentConfidence level;
        // Confidence measures how far the score sits from the band edges. AskUser is always Low,
        // and OCR pages are more confident the lower they score.
        if (action == WebContentRoutingAction.AskUser)
        {
            level = WebContentConfidence.Low;
        }
        else if (action == WebContentRoutingAction.AutoUseDom)
        {
            // High เมื่อ structure >= 50 และมี metadata support >= 10;
            // Medium เมื่อ structure >= 50 อย่างเดียว
            if (structureScore >= 50 && metadataScore >= 10)
                level = WebContentConfidence.High;
            else if (structureScore >= 50)
                level = WebContentConfidence.Medium;
            else
                level = WebContentConfidence.Low;
        }
        else
        {
            // For example, a score of 20 is High, 30 is Medium, and 40 is Low. A score of 0,
            // including the clamped negative case, is High.
            if (score <= 25)
                level = WebContentConfidence.High;     // very low structural + low meta
            else if (score <= 35)
                level = WebContentConfidence.Medium;
            else
                level = WebContentConfidence.Low;      // borderline-ish but still rejecting
        }

        // Concatenate all reason codes for diagnostic log (positive first, negative after)
        var allReasonCodes = new List<string>(positives.Count + penalties.Count);
        // Positive codes come first and penalty codes follow, each group in the order the checks
        // ran.
        allReasonCodes.AddRange(positives);
        allReasonCodes.AddRange(penalties);

        // DOM use, OCR skipping and the BrowserDom mode all follow AutoUseDom together. Every
        // other route recommends AiOcrRegion.
        return new WebContentRoutingDecision(
            Classification: contentClassification,
            Score: score,
            RoutingAction: action,
            ShouldUseDom: action == WebContentRoutingAction.AutoUseDom,
            ShouldSkipOcr: action == WebContentRoutingAction.AutoUseDom,
            RecommendedSourceMode: action == WebContentRoutingAction.AutoUseDom
                ? RecBrowserDom
                : RecAiOcr,
            Reason: classifyReason,
            Confidence: level,
            StructureScore: structureScore,
            MetadataScore: metadataScore,
            NegativeReasonCodes: penalties,
            ReasonCodes: allReasonCodes);
    }

    /// <summary>
    /// ฟอร์แมต classification log ให้ทุก caller ใช้ log keys เหมือนกัน.
    ///
    /// Inputs:
    /// - summary: WebPageSummary จาก DOM probe (ห้าม null)
    /// - decision: WebContentRoutingDecision จาก Classify
    ///
    /// Output: log line `[web-content] classify url=... host=... lang=... score=N` +
    /// `type=... structureScore=N metadataScore=N confidence=...` + boolean flags.
    /// Caller แค่พิมพ์.
    /// </summary>
    public static string FormatClassificationLog(
        WebPageSummary? summary,
        WebContentRoutingDecision decision)
    {
        // The summary is declared nullable to match Classify, but here a null summary is rejected.
        if (summary == null) throw new ArgumentNullException(nameof(summary));
        if (decision == null) throw new ArgumentNullException(nameof(decision));

        // These repeat the density formulas from Classify, so a change to either copy must be made
        // in both or the logged densities will not match the scored ones.
        double linkDensity = summary.VisibleTextLength > 0
            ? (double)summary.LinkTextLength / summary.VisibleTextLength
            : 0;
        int interactiveCount = summary.ButtonCount + summary.InputCount;
        double interactiveDensity = summary.VisibleTextLength > 0
            ? (double)interactiveCount / Math.Max(1, (double)summary.VisibleTextLength / 1000.0) / 100.0
            : (interactiveCount > 0 ? 1.0 : 0);
        // The logged block size is 0 when there is no largest block.
        int robustText = summary.LargestTextBlock?.VisibleTextLength ?? 0;
        // The Hangul count falls back to the page-level count when there is no largest block.
        int robustHangul = summary.LargestTextBlock?.HangulCharCount ?? summary.HangulCharCount;

        // The output is one space-separated key=value line. Null fields become empty values, and
        // densities are printed with three decimals.
        return
            $"[web-content] classify url={summary.Url} host={summary.Host} " +
            $"lang={summary.Lang} " +
            $"score={decision.Score} type={decision.Classification} " +
            $"structureScore={decision.StructureScore} metadataScore={decision.MetadataScore} " +
            $"confidence={decision.Confidence} " +
            $"shouldUseDom={(decision.ShouldUseDom ? "true" : "false")} " +
            $"skipOcr={(decision.ShouldSkipOcr ? "true" : "false")} " +
            $"visibleText={summary.VisibleTextLength} paragraphs={summary.ParagraphCount} " +
            $"longParagraphs={summary.LongParagraphCount} " +
            $"textLines={summary.TextLineCount} longTextLines={summary.LongTextLineCount} " +
            $"hangulChars={robustHangul} " +
            $"linkDensity={linkDensity:F3} interactiveDensity={interactiveDensity:F3} " +
            $"largestBlockChars={robustText} " +
            $"recommended={decision.RecommendedSourceMode} reason={decision.Reason}";
    }

    /// <summary>เช็คว่ารายการ schema types ใด ๆ ตรง haystack</summary>
    private static bool HasAnySchemaType(IReadOnlyList<string>? haystack, string[] needles)
    {
        // A null or empty list gives false. Matching ignores case but requires the whole type
        // name, so "ScholarlyArticle" does not match "Article".
        if (haystack == null || haystack.Count == 0) return false;
        foreach (var n in needles)
            foreach (var h in haystack)
                if (string.Equals(h, n, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>เช็คว่าชื่อ title เป็น site-name boilerplate หรือชื่อ host</summary>
    private static bool IsGenericTitle(string title, string host)
    {
        // The title is trimmed and lowercased, then must equal the host or one listed word
        // exactly. A title such as "Home - Example" is therefore not generic.
        var t = title.Trim();
        if (string.Equals(t, host, StringComparison.OrdinalIgnoreCase)) return true;
        var lower = t.ToLowerInvariant();
        if (lower == "home" || lower == "index" || lower == "untitled"
            || lower == "loading" || lower == "page" || lower == "login"
            || lower == "sign in" || lower == "sign up" || lower == "register")
            return true;
        return false;
    }

    /// <summary>เช็คว่า lang attribute ตรงกับ text ที่เห็น (สัดส่วนตัวอักษรใน largestBlock)</summary>
    private static bool LangMatchesText(WebPageSummary s)
    {
        // A missing or empty lang attribute never matches, and the prefixes below are tested in
        // order.
        var lang = (s.Lang ?? string.Empty).ToLowerInvariant();
        if (string.IsNullOrEmpty(lang)) return false;
        var largest = s.LargestTextBlock;
        if (largest == null || largest.VisibleTextLength <= 0) return false;
        int total = largest.VisibleTextLength;
        if (lang.StartsWith("ja"))
        {
            // For "ja", Chinese characters also count because Japanese text mixes kana with kanji,
            // and the share must exceed 30%.
            double r = (double)(largest.JapaneseCharCount + largest.ChineseCharCount) / total;
            return r > 0.30;
        }
        if (lang.StartsWith("zh"))
        {
            double r = (double)largest.ChineseCharCount / total;
            return r > 0.30;
        }
        if (lang.StartsWith("ko"))
        {
            double r = (double)largest.HangulCharCount / total;
            return r > 0.30;
        }
        if (lang.StartsWith("en"))
        {
            // English needs a Latin share above 50%, which is stricter than the 30% used for the
            // CJK languages.
            double r = (double)largest.LatinCharCount / total;
            return r > 0.5;
        }
        // For Thai no character share is checked. Any largest block of 200 chars or more counts as
        // a match.
        if (lang.StartsWith("th"))
        {
            // Use a rough confidence: at least 200 chars suggests reliable
            return total >= 200;
        }
        // Languages not listed above never earn the bonus.
        return false;
    }

    /// <summary>เช็ค URL pattern search/results หรือ query parameter</summary>
    private static bool LooksLikeSearchUrl(string? url)
    {
        // Matching is by substring on the lowercased URL. For example, a path such as "/searches"
        // or a query "&s=1" both count.
        if (string.IsNullOrEmpty(url)) return false;
        var u = url.ToLowerInvariant();
        return u.Contains("/search") || u.Contains("/results")
            || u.Contains("?q=") || u.Contains("&q=")
            || u.Contains("?query=") || u.Contains("&query=")
            || u.Contains("?s=") || u.Contains("&s=");
    }

    /// <summary>เช็คว่า terms ของ novel/chapter ปรากฏใน metadata (title + MetaDescription + OG)</summary>
    private static bool ContainsNovelTerms(WebPageSummary s)
    {
        // All six metadata fields are joined with spaces, with null fields treated as empty.
        var blob = string.Join(' ',
            s.Title ?? string.Empty,
            s.MetaDescription ?? string.Empty,
            s.OgTitle ?? string.Empty,
            s.OgDescription ?? string.Empty,
            s.TwitterTitle ?? string.Empty,
            s.SchemaHeadline ?? string.Empty);
        // ASCII terms are matched against the lowercased text and CJK or Thai terms against the
        // original text. Single-character terms such as "第" or "화" match wherever they appear in
        // the text.
        var lower = blob.ToLowerInvariant();
        foreach (var t in NovelTermsAscii)
            if (lower.Contains(t, StringComparison.Ordinal)) return true;
        foreach (var t in NovelTermsCjkOrThai)
            if (blob.Contains(t, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>เช็ค app/commerce/login terms ใน metadata</summary>
    private static bool HasAppLikeTerms(WebPageSummary s)
    {
        // Unlike the novel check, this leaves out the schema headline. The text is lowercased once
        // before matching.
        var blob = string.Join(' ',
            s.Title ?? string.Empty,
            s.MetaDescription ?? string.Empty,
            s.OgTitle ?? string.Empty,
            s.OgDescription ?? string.Empty,
            s.TwitterTitle ?? string.Empty).ToLowerInvariant();
        foreach (var t in AppLikeTermsAscii)
            if (blob.Contains(t, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// The terms are lowercase because they are matched against lowercased metadata text.
    /// </summary>
    private static readonly string[] NovelTermsAscii =
    {
        "novel", "chapter", "episode", "prologue", "epilogue",
    };
    /// <summary>
    /// These are matched ordinally against the unlowercased text, and several are single
    /// characters.
    /// </summary>
    private static readonly string[] NovelTermsCjkOrThai =
    {
        "第", "章", "話", "小説", "プロローグ", "エピローグ",
        "웹소설", "소설", "회차", "프롤로그", "에필로그",
        "장", "화", "ตอนที่", "บทที่", "นิยาย",
    };
    /// <summary>
    /// "login" and "log in" are listed separately because matching is by exact substring.
    /// </summary>
    private static readonly string[] AppLikeTermsAscii =
    {
        "search results", "search result", "dashboard", "log in", "login",
        "sign in", "shopping cart", "checkout", "your cart", "my account",
        "settings",
    };

    /// <summary>
    /// Schema type lists are matched exactly, ignoring case, by HasAnySchemaType.
    /// </summary>
    private static readonly string[] ArticleSchemaTypes =
    {
        "Article", "NewsArticle", "BlogPosting", "TechArticle",
    };
    /// <summary>
    /// CreativeWork is in this list, so any page tagged with that generic type earns the
    /// book/chapter bonus.
    /// </summary>
    private static readonly string[] BookSchemaTypes =
    {
        "Book", "Chapter", "CreativeWork",
    };
    /// <summary>
    /// These types cost points only when link density is also above 0.4.
    /// </summary>
    private static readonly string[] CommerceSchemaTypes =
    {
        "Product", "CollectionPage",
    };
    /// <summary>
    /// This list feeds the video penalty alongside an og:type that begins with "video".
    /// </summary>
    private static readonly string[] VideoSchemaTypes =
    {
        "VideoObject",
    };

    /// <summary>
    /// This mode is returned only with AutoUseDom.
    /// </summary>
    private const string RecBrowserDom = "BrowserDomFullPage";
    /// <summary>
    /// This mode is returned for every other route, including empty input.
    /// </summary>
    private const string RecAiOcr = "AiOcrRegion";
}
