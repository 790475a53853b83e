/*
 * Modal dialog that asks the user to choose a payment method. When the window opens it fetches the
 * methods from the billing service. Methods payable from the desktop become selectable cards.
 * Other enabled methods are listed in a separate web panel, with a button that opens the web
 * pricing page. The chosen id is kept in SelectedMethodId, and AskAsync returns it only when the
 * dialog closes with true.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services.Account;
using System.Collections.ObjectModel;
using System.Linq;

namespace ThaiGameTranslator.Mac.Views.Account;

public sealed partial class PaymentMethodPickerWindow : Window
{
    /// <summary>
    /// The same address is repeated in the error text of OpenWebButton_Click, so change both
    /// together.
    /// </summary>
    public const string WebPricingUrl = "https://cyvovik.com/pricing";

    /// <summary>
    /// Desktop-payable cards bound to MethodsList; only cards in this collection can be selected.
    /// </summary>
    private readonly ObservableCollection<PaymentMethodCard> _items = new();
    /// <summary>
    /// Enabled methods that cannot be paid here, bound to WebMethodsList for display only.
    /// </summary>
    private readonly ObservableCollection<PaymentMethodCard> _webItems = new();
    private readonly BillingService _billing;
    private readonly AppLogger _logger;

    public string? SelectedMethodId { get; private set; }

    /// <summary>
    /// Only loads the markup; list bindings and handlers are wired by the other constructor, which
    /// chains to this one first.
    /// </summary>
    public PaymentMethodPickerWindow()
    {
        InitializeComponent();
    }

    public PaymentMethodPickerWindow(BillingService billing, string subtitle, AppLogger logger) : this()
    {
        _billing = billing;
        _logger = logger;
        SubtitleText.Text = subtitle;
        MethodsList.ItemsSource = _items;
        WebMethodsList.ItemsSource = _webItems;
        // Loading starts on Opened, so the window is already visible with its loading text during
        // the network call.
        Opened += Window_Opened;
        KeyDown += Window_KeyDown;
    }

    public static async Task<string?> AskAsync(
        Window? owner,
        BillingService billing,
        string subtitle,
        AppLogger logger)
    {
        var dlg = new PaymentMethodPickerWindow(billing, subtitle, logger);
        var ok = await dlg.ShowDialog<bool>(owner);
        // Closing the window without Close(true), for example from its title bar, gives the
        // default false, so the result is null.
        return ok && !string.IsNullOrEmpty(dlg.SelectedMethodId) ? dlg.SelectedMethodId : null;
    }

    /// <summary>
    /// Only the id "promptpay" is treated as desktop-payable; every other id goes to the web list.
    /// </summary>
    private static bool FulfillableOnDesktop(string methodId) =>
        methodId == "promptpay";

    private async Task LoadMethodsAsync()
    {
        LoadingText.IsVisible = true;
        ErrorText.IsVisible = false;
        // _webItems is cleared only after a successful fetch, so a failed reload leaves the
        // previous web list in place.
        _items.Clear();

        PaymentMethodsResponseDto response;
        try
        {
            response = await _billing.GetPaymentMethodsAsync();
        }
        catch (Exception ex)
        {
            // Code and status are added to the log only when the failure is an ApiException.
            var apiCode = ex is ApiException api ? $" code={api.Code} status={api.StatusCode}" : string.Empty;
            _logger?.Warn($"[mac-account] payment-methods load failed{apiCode} message={ex.Message}");
            ErrorText.Text = $"โหลดวิธีชำระเงินไม่สำเร็จ: {ex.Message}";
            ErrorText.IsVisible = true;
            LoadingText.IsVisible = false;
            return;
        }

        LoadingText.IsVisible = false;
        _webItems.Clear();

        // A null Methods list is treated as empty. Desktop methods are added even when disabled,
        // and they show but cannot be picked. Disabled web-only methods are dropped.
        foreach (var method in response.Methods ?? new List<PaymentMethodDto>())
        {
            if (FulfillableOnDesktop(method.Id))
                _items.Add(new PaymentMethodCard(method));
            else if (method.Enabled)
                _webItems.Add(new PaymentMethodCard(method));
        }

        WebMethodsPanel.IsVisible = _webItems.Count > 0;

        if (_items.Count == 1)
            _items[0].IsSoleOption = true;

        // Preselects the first enabled recommended card, otherwise the first enabled card. If
        // there is none, Confirm keeps its initial state and no id is set.
        var selected = _items.FirstOrDefault(v => v.Enabled && v.Recommended)
            ?? _items.FirstOrDefault(v => v.Enabled);
        if (selected != null)
        {
            selected.IsSelected = true;
            SelectedMethodId = selected.Id;
            ConfirmButton.IsEnabled = true;
        }

        _logger?.Info(
            $"[mac-account] payment-methods loaded desktop=[{string.Join(",", _items.Select(i => i.Id))}] web={_webItems.Count} selected={SelectedMethodId ?? "-"}");
    }

    private async void Window_Opened(object? sender, EventArgs e)
    {
        await LoadMethodsAsync();
    }

    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            SelectedMethodId = null;
            Close(false);
        }
    }

    private void MethodCard_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Each card carries its method id in Tag; clicks on unknown or disabled ids are ignored.
        if (sender is not Control { Tag: string id })
            return;
        var card = _items.FirstOrDefault(c => c.Id == id);
        if (card == null || !card.Enabled)
            return;

        SelectedMethodId = id;
        ConfirmButton.IsEnabled = true;
        // Clears every other card so that exactly one card shows as selected.
        foreach (var item in _items)
            item.IsSelected = item.Id == id;
    }

    private void ConfirmButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(SelectedMethodId))
            return;
        Close(true);
    }

    private async void OpenWebButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Passes the logger's Info as the log callback only when a logger exists.
        var ok = await MacSystemInfo.OpenAsync(WebPricingUrl, _logger is null ? null : new Action<string>(_logger.Info));
        _logger?.Info($"[mac-account] opened web top-up from payment picker ok={ok}");
        if (!ok)
        {
            ErrorText.Text = "เปิดเบราว์เซอร์ไม่สำเร็จ — เข้า https://cyvovik.com/pricing ด้วยตนเอง";
            ErrorText.IsVisible = true;
        }
    }

    private void CancelButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Cleared so the property does not report a choice after cancelling.
        SelectedMethodId = null;
        Close(false);
    }
}
