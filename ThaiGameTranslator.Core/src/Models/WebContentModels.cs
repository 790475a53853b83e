/*
 * Defines how a web page is classified, how sure that classification is and which route follows
 * from it, with each enum serialized by member name. Also holds the string codes recorded as
 * reasons for a routing decision. Renaming an enum member or editing a reason string changes the
 * serialized text.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>What kind of web page was detected.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum WebContentClassification
{
    Unknown = 0,
    Article,
    Novel,
    Documentation,
    TextHeavyPage,
    AppLikePage,
    MediaPage,
}

/// <summary>Confidence of a web page classification.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum WebContentConfidence
{
    /// <summary>
    /// Members are ordered from low to high, so comparing the numeric values follows confidence:
    /// Low is 0, Medium 1, High 2.
    /// </summary>
    Low = 0,
    Medium,
    High,
}

/// <summary>Routing decision for a web page.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum WebContentRoutingAction
{
    /// <summary>
    /// AutoUseDom is 0, so a default-initialized action routes to DOM text rather than asking the
    /// user or falling back to OCR.
    /// </summary>
    AutoUseDom = 0,
    AskUser,
    UseOcrFallback,
}

/// <summary>Machine-readable reasons behind a web page routing decision.</summary>
public static class WebContentRoutingReason
{
    /// <summary>
    /// The codes group by prefix: unprefixed outcome reasons up to EmptyInput, then struc_, pen_,
    /// meta_ and pen_meta_ codes, and a single gate_ code at the end. The string, not the constant
    /// name, is the value.
    /// </summary>
    public const string NovelLongParagraphsHighCjk = "novel_long_paragraphs_high_cjk";
    public const string ArticleWithMainBlock = "article_with_main_block";
    public const string DocumentationHeadingStructure = "documentation_heading_structure";
    public const string TextHeavyMainContent = "text_heavy_main_content";
    public const string UncertainBorderlineScore = "uncertain_borderline_score";
    public const string LowVisibleText = "low_visible_text";
    /// <summary>
    /// The string ends in _density even though the constant name does not, whereas
    /// PenMetaAppLikeTitleHighInteractive matches its string exactly.
    /// </summary>
    public const string AppLikeHighInteractive = "app_like_high_interactive_density";
    public const string MediaHeavyCanvasOrVideo = "media_heavy_canvas_or_video";
    public const string MainBlockIsNavigation = "main_block_is_navigation";
    public const string LinkDensityHigh = "link_density_high";
    /// <summary>
    /// empty_input is also used by several OCR reason classes, so this string alone does not show
    /// which component produced it.
    /// </summary>
    public const string EmptyInput = "empty_input";
    public const string StrucVisibleTextHigh = "struc_visible_text_high";
    public const string StrucLongParagraphsHigh = "struc_long_paragraphs_high";
    public const string StrucParagraphCountHigh = "struc_paragraph_count_high";
    public const string StrucLargestBlockHigh = "struc_largest_block_high";
    public const string StrucLowLinkDensity = "struc_low_link_density";
    public const string StrucLowInteractiveDensity = "struc_low_interactive_density";
    public const string StrucHasMainCandidate = "struc_has_main_candidate";
    public const string StrucTextLanguageRatioHigh = "struc_text_language_ratio_high";
    public const string PenHighLinkDensity = "pen_high_link_density";
    public const string PenHighInteractiveDensity = "pen_high_interactive_density";
    public const string PenMediaHeavyLowText = "pen_media_heavy_low_text";
    public const string PenMainBlockNavLike = "pen_main_block_nav_like";
    public const string PenRepeatedShortLabels = "pen_repeated_short_labels";
    public const string MetaOgTypeArticle = "meta_og_type_article";
    public const string MetaSchemaArticleFamily = "meta_schema_article_family";
    public const string MetaSchemaBookChapter = "meta_schema_book_chapter";
    public const string MetaTitleSpecific = "meta_title_specific";
    public const string MetaDescriptionSubstantial = "meta_description_substantial";
    public const string MetaLangMatchesText = "meta_lang_matches_text";
    public const string MetaCanonicalExists = "meta_canonical_exists";
    public const string MetaSchemaHeadlineExists = "meta_schema_headline_exists";
    public const string MetaNovelTerms = "meta_novel_terms";
    public const string PenMetaVideoLowText = "pen_meta_video_low_text";
    public const string PenMetaAppSearchLoginTerms = "pen_meta_app_search_login_terms";
    public const string PenMetaProductCollectionHighLinks = "pen_meta_product_collection_high_links";
    public const string PenMetaCanonicalSearchPattern = "pen_meta_canonical_search_pattern";
    public const string PenMetaAppLikeTitleHighInteractive = "pen_meta_app_like_title_high_interactive";
    public const string GateMetadataPromotedButStructureThin = "gate_metadata_promoted_but_structure_thin";
}
