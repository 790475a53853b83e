namespace ThaiGameTranslator.Mac.Views.Account;

public enum CreditTone
{
    Accent,
    Low,
    Muted
}
