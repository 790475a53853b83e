using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Views.Account;

namespace ThaiGameTranslator.Mac.Services.Account
{
    /// <summary>UI model for one plan row on the Mac subscription page.</summary>
    public sealed record PlanCard(string Id, string Name, string LimitsLine,
        string PriceDisplay, string PriceSuffix,
        bool IsCurrentPlan, bool BuyButtonEnabled, string BuyButtonText);

    /// <summary>UI model for one add-on row.</summary>
    public sealed record AddonCard(string Id, string Name, string CreditsLine, string DisplayLine,
        string PriceDisplay, string ButtonText, bool IsBuyEnabled);
}
