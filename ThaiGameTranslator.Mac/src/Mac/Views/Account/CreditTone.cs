namespace ThaiGameTranslator.Mac.Views.Account;

/// <summary>Credit-pill presentation signal. The VIEW maps each value to its
/// own colour tokens; the VM ships NO theme colours.</summary>
public enum CreditTone
{
    /// <summary>Healthy balance — the view's accent token.</summary>
    Accent,

    /// <summary>Less than 10 credits left (the "low" warning colour).</summary>
    Low,

    /// <summary>Signed out, offline or still loading.</summary>
    Muted
}
