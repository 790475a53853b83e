using ThaiGameTranslator.Api.Models;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Raised when the server reports the credits ran out during a voice session; the session has
/// already been stopped. Pack is the top-up the server recommends, when it named one.
/// </summary>
public sealed record VoiceBillingInsufficientArgs(
    string? SessionId,
    int CreditsCharged,
    double UsableCredits,
    VoiceBillingRecommendedPack? Pack,
    string MessageTitle,
    string MessageBody);
