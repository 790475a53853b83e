/*
 * Wraps a payment method DTO as a bindable card model. The constructor copies the DTO's fields
 * once; every other value is computed from them or from two mutable flags. Only IsSelected and
 * IsSoleOption change after construction. Their setters raise PropertyChanged for themselves and
 * for each computed property that reads them, so bound views refresh.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;
using System.ComponentModel;

namespace ThaiGameTranslator.Mac.Views.Account;

public sealed class PaymentMethodCard : INotifyPropertyChanged
{
    // Brushes for the selectable method cards.
    private static readonly IBrush CardBrush = Brush.Parse("#27272A");
    private static readonly IBrush CardActive = Brush.Parse("#1E3A5F");
    private static readonly IBrush CardBorderBrush = Brush.Parse("#3F3F46");
    private static readonly IBrush CardBorderActive = Brush.Parse("#3B82F6");
    private static readonly IBrush Accent = Brush.Parse("#3B82F6");
    private static readonly IBrush AccentBorder = Brush.Parse("#60A5FA");
    private static readonly IBrush DisabledFg = Brush.Parse("#6B7280");

    private bool _isSelected;
    private bool _isSoleOption;

    public PaymentMethodCard(ThaiGameTranslator.Api.Models.PaymentMethodDto dto)
    {
        Id = dto.Id;
        Label = dto.Label;
        Description = dto.Description;
        Enabled = dto.Enabled;
        Recommended = dto.Recommended;
        // A null reason becomes empty, so ShowDisabledReason and bindings never see null.
        DisabledReason = dto.DisabledReason ?? string.Empty;
    }

    public string Id                 { get; }
    public string Label              { get; }
    public string Description        { get; }
    public bool   Enabled            { get; }
    public bool   Recommended        { get; }
    public string DisabledReason     { get; }
    public bool   ShowDisabledReason => !Enabled && !string.IsNullOrEmpty(DisabledReason);
    public string ShortLabel
    {
        get
        {
            // For "Card (Visa)", paren is 4 and the result is "Card". A label with no " (" (-1),
            // or one starting with it (0), is returned whole.
            int paren = Label.IndexOf(" (", StringComparison.Ordinal);
            return paren > 0 ? Label[..paren] : Label;
        }
    }
    /// <summary>
    /// Only the method whose Id is "card" gets logo text; all others get empty, which makes
    /// HasTextLogo false.
    /// </summary>
    public string TextLogo           => Id == "card" ? "VISA  ·  MASTERCARD  ·  JCB" : string.Empty;
    public bool   HasTextLogo        => TextLogo.Length > 0;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Setting the same value returns early, so no redundant notifications are raised.
            if (_isSelected == value) return;
            _isSelected = value;
            Raise(nameof(IsSelected));
            // These brush properties are computed from IsSelected and raise no events of their
            // own, so they must be announced here or the card's look would go stale.
            Raise(nameof(CardBackground));
            Raise(nameof(CardBorder));
            Raise(nameof(DotFill));
            Raise(nameof(DotStroke));
        }
    }

    public bool IsSoleOption
    {
        get => _isSoleOption;
        set
        {
            if (_isSoleOption == value) return;
            _isSoleOption = value;
            Raise(nameof(IsSoleOption));
            Raise(nameof(ShowDot));
        }
    }

    /// <summary>
    /// The selection dot is hidden when this card is the sole option.
    /// </summary>
    public bool ShowDot => !IsSoleOption;

    public IBrush CardBackground  => IsSelected ? CardActive          : CardBrush;
    public IBrush CardBorder      => IsSelected ? CardBorderActive    : CardBorderBrush;
    public IBrush LabelForeground => Enabled ? Brushes.White : DisabledFg;
    public IBrush DotFill         => IsSelected ? Accent               : Brushes.Transparent;
    public IBrush DotStroke       => IsSelected ? AccentBorder         : CardBorderBrush;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
