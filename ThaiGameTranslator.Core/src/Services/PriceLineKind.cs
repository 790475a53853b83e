/*
 * Two price-line kinds; Free is zero, hence the default value.
 */
namespace ThaiGameTranslator.Core.Services;

public enum PriceLineKind
{
    Free = 0,
    Paid,
}
