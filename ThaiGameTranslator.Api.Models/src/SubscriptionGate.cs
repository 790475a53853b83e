/*
 * Records for a redeem code and the credit balances reported for it. The property: target puts
 * each JSON name on the generated property, where System.Text.Json reads it.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record RedeemRequest([property: JsonPropertyName("code")] string Code);

public sealed record RedeemCreditStatus(
    [property: JsonPropertyName("monthlyCreditsRemaining")] double MonthlyCreditsRemaining,
    [property: JsonPropertyName("extraCreditsRemaining")] double ExtraCreditsRemaining,
    [property: JsonPropertyName("usableCredits")] double UsableCredits,
    [property: JsonPropertyName("creditBalance")] double CreditBalance);
