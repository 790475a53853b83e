/*
 * A payment outcome with two values: success or failure.
 */
using ThaiGameTranslator.App.Services;

namespace ThaiGameTranslator.App.Views;

public enum PaymentResultType
{
    Success,
    Failed
}
