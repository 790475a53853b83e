using System;

namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// Single source of truth for what one billing credit represents.
/// 1 credit = 1000 source characters, rounded up, for every non-free mode.
/// </summary>
public static class BillingRates
{
    /// <summary>
    /// ComputeCredits divides by a literal 1000 rather than this constant, so changing it alone
    /// does not change billing.
    /// </summary>
    public const int HookTextCharsPerCredit = 1_000;

    /// <summary>
    /// Any mode not listed falls back to OcrGame billing, so adding a TranslationMode without a
    /// case bills it as OcrGame.
    /// </summary>
    public static BillingUsageType ClassifyTranslationMode(TranslationMode mode) => mode switch
    {
        TranslationMode.GeneralFree => BillingUsageType.Free,
        TranslationMode.HookText => BillingUsageType.HookText,
        TranslationMode.Fast or TranslationMode.Smart or TranslationMode.CloudFast or TranslationMode.CloudSmart => BillingUsageType.OcrGame,
        TranslationMode.GameFilePatch => BillingUsageType.PatchGame,
        _ => BillingUsageType.OcrGame,
    };

    /// <summary>
    /// Credits charged for <paramref name="sourceChars"/> source characters
    /// in <paramref name="usageType"/>. Rounds up so any usage at all is at
    /// least 1 credit while the mode is non-free.
    ///
    /// Cloud-down skipped chunks should NOT pass chars here — they don't
    /// reach the cloud so they don't bill.
    /// </summary>
    public static int ComputeCredits(BillingUsageType usageType, int sourceChars)
    {
        // Zero or negative counts bill nothing, even in a paid mode.
        if (sourceChars <= 0) return 0;
        if (usageType == BillingUsageType.Free) return 0;
        // Rounds up per call: 1 char and 1000 chars both cost 1 credit, 1001 costs 2. Splitting
        // text into many small calls therefore costs more than one large call.
        return Math.Max(1, (int)Math.Ceiling(sourceChars / 1_000.0));
    }
}
