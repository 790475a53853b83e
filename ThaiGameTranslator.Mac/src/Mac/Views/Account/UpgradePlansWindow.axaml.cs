/*
 * Shows a signed-in user a plan catalog in monthly, yearly or add-on tabs, and starts checkout for
 * a plan, a credit pack or the video-export licence. When the window opens it loads the catalog
 * and the current plan id. RebuildCards then renders the active tab, and SetCatalogState picks
 * which panel is visible. The three purchase handlers share _checkoutInFlight, set through
 * SetInFlight, which re-renders the cards and the licence row with buy buttons disabled and blocks
 * Escape until the flow ends. Results reach the caller through UpgradedPlanId and
 * VideoLicensePurchased.
 */
using ThaiGameTranslator.Mac.Services.Account;

namespace ThaiGameTranslator.Mac.Views.Account;

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.App.Views;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Account;

/// <summary>
/// macOS plan upgrade modal. Lets the signed-in user pick a paid plan, buy
/// add-on credit packs or buy the one-time video-export licence.
/// </summary>
public sealed partial class UpgradePlansWindow : Window
{
    private readonly MacAccountService _account;
    /// <summary>
    /// Read from the account once, at construction; it only controls whether the CEO note is
    /// visible.
    /// </summary>
    private readonly bool _isCeo;
    private readonly bool _highlightVideoLicense;
    private PlanCatalogResponseDto? _catalog;
    private string? _currentPlanId;
    /// <summary>
    /// Plan id captured when the window is built, or "-" if the account has none. It is used as the
    /// fallback when the server returns no current plan, both for add-on eligibility and for
    /// plan-card building.
    /// </summary>
    private readonly string _planSnapshot = "-";
    /// <summary>
    /// Active tab, one of "monthly", "yearly" or "addons". It picks the rendered list and, for
    /// plans, the billing period passed to checkout.
    /// </summary>
    private string _cycle = "monthly";
    /// <summary>
    /// The last cards built by the presenter, before the in-flight override. Click handlers look up
    /// the clicked id here only to log its price and enabled flag.
    /// </summary>
    private List<PlanCard> _planCards = new();
    private List<AddonCard> _addonCards = new();
    /// <summary>
    /// True while any checkout flow runs. It disables every buy button and stops Escape from
    /// closing the window.
    /// </summary>
    private bool _checkoutInFlight;

    /// <summary>
    /// Each state shows exactly one of the loading text, empty text, error panel or data area.
    /// </summary>
    private enum CatalogState { Loading, Loaded, Empty, Error }

    /// <summary>Plan id the user successfully paid for (null if no payment settled).</summary>
    public string? UpgradedPlanId { get; private set; }

    /// <summary>True when the user bought the one-time video-export licence.</summary>
    public bool VideoLicensePurchased { get; private set; }

    /// <summary>
    /// Builds the XAML controls only. Every field keeps its default, so _account stays null on this
    /// path.
    /// </summary>
    public UpgradePlansWindow()
    {
        InitializeComponent();
    }

    /// <param name="tab">"monthly", "yearly" or "addons"; anything else opens on monthly.</param>
    /// <param name="highlightVideoLicense">Marks the video-licence row (video export blocked).</param>
    public UpgradePlansWindow(MacAccountService account, string tab, bool highlightVideoLicense) : this()
    {
        _account = account;
        _isCeo = account.IsCeo;
        _highlightVideoLicense = highlightVideoLicense;
        _planSnapshot = account.Plan.PlanId ?? "-";
        // Matching is exact, so "Yearly" with a capital letter opens on monthly.
        _cycle = tab is "yearly" or "addons" ? tab : "monthly";
        CeoNoteText.IsVisible = _isCeo;
        // Toggle visuals and the licence row do not depend on the catalog, so they are painted
        // before it loads.
        UpdateCycleToggleVisuals();
        RefreshVideoLicenseRow();
        // Catalog loading waits for Opened, so a slow or failing request never blocks
        // construction.
        Opened += OnOpened;
        KeyDown += OnKeyDown;
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        await LoadAllAsync();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape is ignored during checkout, so the window cannot close while a payment flow is
        // still awaiting dialogs owned by it.
        if (e.Key == Key.Escape && !_checkoutInFlight)
            Close();
    }

    // ---- Logging ------------------------------------------------------------

    private void Log(string line) => _account.Host.Logger.Info(line);

    // ---- Catalog & current plan --------------------------------------------

    private void SetCatalogState(CatalogState state, string? errorDetail = null)
    {
        LoadingText.IsVisible = state == CatalogState.Loading;
        EmptyText.IsVisible = state == CatalogState.Empty;
        ErrorPanel.IsVisible = state == CatalogState.Error;
        var hasData = state == CatalogState.Loaded;
        // In the Loaded state the tab chooses the panel. For example, Loaded with "addons" shows
        // only AddonsScroll.
        PlansPanel.IsVisible = hasData && _cycle != "addons";
        AddonsScroll.IsVisible = hasData && _cycle == "addons";

        // The detail text is written only for the error state. A stale message stays hidden
        // because ErrorPanel is hidden in every other state.
        if (state == CatalogState.Error) ErrorDetailText.Text = errorDetail ?? "";
    }

    private async System.Threading.Tasks.Task LoadAllAsync()
    {
        SetCatalogState(CatalogState.Loading);
        // Cleared on each load, so a retry does not keep an earlier warning.
        AuthWarning.IsVisible = false;

        try
        {
            // Any failure here ends the load on the error panel. The Retry button reruns this
            // whole method.
            _catalog = await _account.Billing.GetCatalogAsync();
        }
        catch (ApiException ex)
        {
            Log($"[mac-account] upgrade catalog failed code={ex.Code} status={ex.StatusCode}");
            SetCatalogState(CatalogState.Error, $"{ex.Code} — {ex.Message}");
            return;
        }
        catch (Exception ex)
        {
            Log($"[mac-account] upgrade catalog failed {ex.GetType().Name}: {ex.Message}");
            SetCatalogState(CatalogState.Error, ex.Message);
            return;
        }

        // Fetched only after the catalog succeeds. A null result is treated as not signed in: the
        // warning is shown, CurrentPlanText keeps its earlier text, and the plan and add-on buy
        // handlers refuse checkout.
        _currentPlanId = await _account.Billing.GetCurrentPlanIdOrNullAsync();
        if (_currentPlanId is null)
            AuthWarning.IsVisible = true;
        else
            CurrentPlanText.Text = $"แพ็กเกจปัจจุบัน: {PlanBadgeMetadata.Resolve(_currentPlanId).DisplayName}";

        RebuildCards();
    }

    // ---- Render -------------------------------------------------------------

    private void RebuildCards()
    {
        if (_cycle == "addons")
        {
            // Falls back to the plan captured at open when the server gave none. Rank 0 shows the
            // free-plan warning, and a rank at or above "business" shows the highest-plan note.
            var sub = _currentPlanId ?? _planSnapshot;
            var rank = BillingPlanRules.PlanRank(sub);
            AddonFreeWarning.IsVisible = rank == 0;
            AddonHighestPlanNote.IsVisible =
                rank >= BillingPlanRules.PlanRank("business");
            _addonCards = PlanCatalogPresenter.BuildAddonCards(
                    PlanCatalogPresenter.AddonPacks(_catalog), sub)
                .ToList();
            // _addonCards keeps the presenter's own flags. Only the bound copies made with the
            // record `with` expression fold in the in-flight state, so clearing the flag restores
            // each card's real availability.
            AddonsList.ItemsSource = _addonCards
                .Select(c => c with { IsBuyEnabled = c.IsBuyEnabled && !_checkoutInFlight })
                .ToList();
            Log($"[mac-account] upgrade render tab=addons count={_addonCards.Count} currentPlan={sub} " +
                $"enabled=[{string.Join(",", _addonCards.Where(c => c.IsBuyEnabled).Select(c => c.Id))}]");
            SetCatalogState(CatalogState.Loaded);
            return;
        }

        // A missing catalog counts as no plans and shows the empty state. The add-on tab returns
        // before this check, so it reports Loaded even with zero packs.
        var plans = _catalog?.Plans ?? new List<PlanDefinitionDto>();
        if (plans.Count == 0)
        {
            SetCatalogState(CatalogState.Empty);
            return;
        }

        // The presenter receives both the server's current plan and the snapshot, so cards can
        // still be built when the server returned no plan.
        _planCards = PlanCatalogPresenter.BuildPlanCards(
                plans, _cycle, _currentPlanId, _planSnapshot)
            .ToList();
        PlansList.ItemsSource = _planCards.Select(c => c with { BuyButtonEnabled = c.BuyButtonEnabled && !_checkoutInFlight }).ToList();
        // Each card is logged as id:button text, with "(off)" appended when its button is
        // disabled.
        Log($"[mac-account] upgrade render tab={_cycle} count={_planCards.Count} current={_planCards.FirstOrDefault(c => c.IsCurrentPlan)?.Id ?? "-"} " +
            $"buttons=[{string.Join(" | ", _planCards.Select(c => $"{c.Id}:{c.BuyButtonText}{(c.BuyButtonEnabled ? "" : "(off)")}"))}]");
        SetCatalogState(CatalogState.Loaded);
    }

    private void CycleToggle_Click(object? sender, RoutedEventArgs e)
    {
        // The clicked control's Tag names the tab. Unknown tags are dropped before logging.
        if (sender is not Control { Tag: string cycle } || cycle is not ("monthly" or "yearly" or "addons"))
            return;
        Log($"[mac-account] upgrade tab_click tab={cycle}");
        // Clicking the active tab is logged but causes no re-render.
        if (_cycle == cycle) return;
        _cycle = cycle;
        UpdateCycleToggleVisuals();
        // Before the catalog arrives only the toggles change; LoadAllAsync renders the chosen tab
        // when it finishes.
        if (_catalog is not null) RebuildCards();
    }

    private void UpdateCycleToggleVisuals()
    {
        MonthlyToggle.Classes.Set("selected", _cycle == "monthly");
        YearlyToggle.Classes.Set("selected", _cycle == "yearly");
        AddonsToggle.Classes.Set("selected", _cycle == "addons");
    }

    // ---- Checkout UI state -------------------------------------------------

    private void SetInFlight(bool inFlight)
    {
        // A rebuild is required because the disabled state is applied only to the bound copies
        // that RebuildCards creates.
        _checkoutInFlight = inFlight;
        if (_catalog is not null) RebuildCards();
        // The video-licence row has its own CTA outside the plan/add-on card
        // rebuild — disable / re-enable it here too so it can't fire twice.
        RefreshVideoLicenseRow();
    }

    /// <summary>
    /// Paints the video-editing licence row's state (sold / not-owned /
    /// highlighted) and its CTA button. <see cref="_account"/> is null in the
    /// parameterless ctor, hence the guard.
    /// </summary>
    private void RefreshVideoLicenseRow()
    {
        if (_account is null) return;

        // Ownership drives the dot, the text, the button, the highlight and the tooltip.
        var owns = _account.OwnsVideoEditor;

        // Fixed display price of the licence.
        const int FALLBACK_PRICE = 299;
        var price = FALLBACK_PRICE;

        VideoLicenseDot.Fill = Brush.Parse(owns ? "#34D399" : "#FACC15");
        VideoLicenseLine.Text = owns
            ? "ซื้อแล้ว — ส่งออกวีดีโอได้เต็มความยาว ความละเอียดเต็ม และไม่ติดลายน้ำ"
            : "จ่ายครั้งเดียว ใช้ถาวร — ตอนนี้ส่งออกได้ 40 วินาทีแรก · สูงสุด 720p · ติดลายน้ำ";
        VideoLicensePrice.Text = $"{price} บาท";
        VideoLicenseButton.Content = owns ? "ซื้อแล้ว" : $"ซื้อ {price} บาท";
        // Disabled once the licence is owned, and also during any checkout, including plan and
        // add-on flows.
        VideoLicenseButton.IsEnabled = !owns && !_checkoutInFlight;

        // Highlight the row when requested, until the licence is owned.
        var highlight = _highlightVideoLicense && !owns;
        VideoLicenseRow.Background = Brush.Parse(highlight ? "#1E3A5F" : "#27272A");
        VideoLicenseRow.BorderBrush = Brush.Parse(highlight ? "#3B82F6" : "#3F3F46");
        ToolTip.SetTip(VideoLicenseRow, owns
            ? "ซื้อไลเซนส์จัดการวีดีโอแล้ว — ส่งออกได้เต็มความยาว ความละเอียดเต็ม ไม่ติดลายน้ำ"
            : $"ยังไม่ได้ซื้อไลเซนส์จัดการวีดีโอ ({price}฿ จ่ายครั้งเดียว ใช้ถาวร)");
    }

    private async void BuyVideoLicense_Click(object? sender, RoutedEventArgs e)
    {
        // Logged before any check, so every click is recorded, even when it is ignored.
        Log($"[mac-account] upgrade buy_click planId={"video_editor"} billing=feature price=\"{299} บาท\" owned={_account.OwnsVideoEditor}");

        // Sign-in is checked through IsAuthenticated here, while the plan and add-on handlers use
        // a null current plan id.
        if (!_account.IsAuthenticated)
        {
            ShowStatus("ยังไม่ได้เข้าสู่ระบบ — กรุณาเข้าสู่ระบบก่อนซื้อไลเซนส์");
            return;
        }

        // A second click while owned or during a checkout returns silently.
        if (_account.OwnsVideoEditor || _checkoutInFlight) return;

        SetInFlight(true);
        try
        {
            // ShowStatus is passed so the flow can report progress in the status bar.
            var purchase = await BillingCheckoutFlow.RunVideoLicenseAsync(
                this, _account, ShowStatus);
            // The purchase only counts when it is both settled and owned. VideoLicensePurchased is
            // then set before Close, so the caller can read it afterwards.
            if (purchase is not null && purchase.Settled && purchase.Owned)
            {
                VideoLicensePurchased = true;
                ShowStatus("ปลดล็อกแล้ว — ส่งออกวีดีโอได้เต็มความยาว ความละเอียดเต็ม และไม่มีลายน้ำ");
                await MacModalDialog.InfoAsync(this, "ซื้อไลเซนส์สำเร็จ",
                    "ปลดล็อกแล้ว — ส่งออกวีดีโอได้เต็มความยาว ความละเอียดเต็ม และไม่มีลายน้ำ", "รับทราบ");
                Close();
            }
            else
            {
                // If payment settled but ownership is not yet visible, the user is told to recheck
                // later. Otherwise the flow's own status text is shown.
                ShowStatus(purchase!.Settled
                    ? "ชำระเงินแล้วแต่ยังไม่เห็นสิทธิ์ — รอสักครู่แล้วกดชิป \"ไลเซนส์วีดีโอ\" เพื่อตรวจอีกครั้ง"
                    : purchase.Status);
            }
        }
        catch (Exception ex)
        {
            Log($"[mac-account] upgrade checkout_error feature={"video_editor"} kind={ex.GetType().Name} message={ex.Message}");
            ShowStatus("เริ่มการชำระเงินไม่สำเร็จ กรุณาลองใหม่อีกครั้ง");
        }
        finally
        {
            // After Close the window is no longer visible, so nothing is re-rendered on it. A
            // still-open window gets its buttons back.
            if (IsVisible)
                SetInFlight(false);
        }
    }

    private async void ChoosePlanButton_Click(object? sender, RoutedEventArgs e)
    {
        // The button's Tag carries the plan id.
        if (sender is not Control { Tag: string planId }) return;

        // Every tab other than yearly maps to monthly billing.
        var billing = _cycle == "yearly" ? "yearly" : "monthly";
        var card = _planCards.FirstOrDefault(c => string.Equals(c.Id, planId, StringComparison.OrdinalIgnoreCase));
        Log($"[mac-account] upgrade buy_click planId={planId} billing={billing} price=\"{card?.PriceDisplay ?? "?"}\" enabled={card?.BuyButtonEnabled}");

        // A current plan id from the server serves as proof of sign-in. Without it the handler
        // stops before entering the in-flight state.
        if (string.IsNullOrEmpty(_currentPlanId))
        {
            ShowStatus("กรุณาเข้าสู่ระบบก่อนซื้อแพ็กเกจ");
            return;
        }

        SetInFlight(true);
        try
        {
            var label = $"{PlanCatalogPresenter.ThaiPlanLabel(planId)} ({(billing == "yearly" ? "รายปี" : "รายเดือน")})";
            var outcome = await BillingCheckoutFlow.RunAsync(
                this, _account, "package", planId, billing, label, ShowStatus);

            // The flow's status is shown for every outcome, before the success or failure dialog.
            ShowStatus(outcome.Status);
            if (outcome.Paid)
            {
                // Prefers the plan id the flow reports as paid and falls back to the clicked id.
                UpgradedPlanId = outcome.PaidPlanId ?? planId;
                // Credits are refreshed before the success dialog. The window then closes, so the
                // caller reads UpgradedPlanId.
                await _account.RefreshCreditsAsync("payment_success_package");
                await PaymentResultDialog.ShowAsync(this,
                    PaymentResultViewModel.PackageSuccess(PlanCatalogPresenter.ThaiPlanLabel(planId)), Log);
                Close();
            }
            else if (outcome.QrShown)
            {
                // The failure dialog appears only when the outcome reports QrShown. Otherwise the
                // status text alone explains the result.
                await PaymentResultDialog.ShowAsync(this,
                    PaymentResultViewModel.Failed(outcome.FailureReason, includeAutoRenewHint: false), Log);
            }
        }
        catch (Exception ex)
        {
            Log($"[mac-account] upgrade checkout_error plan={planId} kind={ex.GetType().Name} message={ex.Message}");
            ShowStatus("ไม่สามารถเริ่มการชำระเงินได้\nกรุณาลองใหม่อีกครั้ง");
        }
        finally
        {
            if (IsVisible)
                SetInFlight(false);
        }
    }

    private async void BuyAddon_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { Tag: string addonId }) return;

        var card = _addonCards.FirstOrDefault(c => string.Equals(c.Id, addonId, StringComparison.OrdinalIgnoreCase));
        Log($"[mac-account] upgrade buy_click planId={addonId} billing=topup price=\"{card?.PriceDisplay ?? "?"}\" enabled={card?.IsBuyEnabled}");

        if (string.IsNullOrEmpty(_currentPlanId))
        {
            ShowStatus("กรุณาเข้าสู่ระบบก่อนเติมเครดิต");
            return;
        }
        // Gate before checkout so the add-on access rules are enforced
        // before any network call.
        if (AddonAccessRules.IsKnownAddon(addonId) &&
            !AddonAccessRules.CanBuy(_currentPlanId, addonId))
        {
            return;
        }
        // The pack must exist in the catalog. This match is exact-case, unlike the
        // case-insensitive card lookup, and a missing pack returns silently.
        var pack = PlanCatalogPresenter.AddonPacks(_catalog).FirstOrDefault(p => p.Id == addonId);
        if (pack is null) return;

        SetInFlight(true);
        try
        {
            var label = $"เครดิตเสริม {pack.Name} ({pack.Credits:N0} เครดิต)";
            var outcome = await BillingCheckoutFlow.RunAsync(
                this, _account, "addon", addonId, null, label, ShowStatus);

            if (outcome.Paid)
            {
                // Example: if the flow reports 0 credits granted and the pack holds 5000, the
                // status shows "+5,000" (the separator follows the current culture).
                var granted = outcome.CreditsGrantedFromSimulate > 0 ? outcome.CreditsGrantedFromSimulate : pack.Credits;
                ShowStatus($"เติมเครดิตสำเร็จ  •  +{granted:N0} เครดิต");
                // Unlike a plan purchase, a successful add-on leaves the window open so more packs
                // can be bought.
                await _account.RefreshCreditsAsync("payment_success_addon");
                await PaymentResultDialog.ShowAsync(this,
                    PaymentResultViewModel.AddonSuccess(granted), Log);
            }
            else if (outcome.Error is { } apiEx)
            {
                // Three known server codes get specific messages. Any other code gets the generic
                // retry message.
                var message = apiEx.Code switch
                {
                    "SUBSCRIPTION_REQUIRED_FOR_ADDON" => "กรุณาอัปเกรดแพ็กเกจก่อนเติมเครดิต",
                    "ADDON_PLAN_REQUIRED" => "แพ็กเกจปัจจุบันไม่สามารถซื้อเครดิตเสริมชุดนี้ได้",
                    "INVALID_ADDON" => "ไม่พบเครดิตเสริมตามที่เลือก กรุณาลองใหม่",
                    _ => "ไม่สามารถเริ่มการชำระเงินได้\nกรุณาลองใหม่อีกครั้ง",
                };
                ShowStatus(message);
            }
            else if (outcome.QrShown)
            {
                // An empty failure reason is shown as a cancellation. Otherwise the reason is
                // appended in parentheses.
                ShowStatus(string.IsNullOrEmpty(outcome.FailureReason)
                    ? "ยกเลิกการเติมเครดิต"
                    : $"การเติมเครดิตไม่สำเร็จ ({outcome.FailureReason})");
                await PaymentResultDialog.ShowAsync(this,
                    PaymentResultViewModel.Failed(outcome.FailureReason, includeAutoRenewHint: true), Log);
            }
            else
            {
                // Outcomes that are not paid, carry no API error and report no QR only show the
                // flow's status.
                ShowStatus(outcome.Status);
            }
        }
        catch (Exception ex)
        {
            Log($"[mac-account] upgrade checkout_error addon={addonId} kind={ex.GetType().Name} message={ex.Message}");
            ShowStatus("ไม่สามารถเริ่มการชำระเงินได้\nกรุณาลองใหม่อีกครั้ง");
        }
        finally
        {
            if (IsVisible)
                SetInFlight(false);
        }
    }

    // ---- Navigation ---------------------------------------------------------

    private async void RetryButton_Click(object? sender, RoutedEventArgs e)
    {
        // Retry reruns the full load, including the current-plan lookup.
        await LoadAllAsync();
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e) => Close();

    private void ShowStatus(string text)
    {
        StatusText.Text = text;
        // Once shown, the status border stays visible, and later calls only replace its text.
        StatusBorder.IsVisible = true;
    }
}
