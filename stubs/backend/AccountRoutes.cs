/*
 * Map registers the account, licence, billing and catalog routes on one WebApplication against a
 * shared Store. Registration and unverified logins set a fresh six-digit code, written to the
 * console, and verify-email must see that exact code before tokens are issued. Checkout accepts no
 * method or PromptPay only, prices a yearly plan at ten months and records the amount in
 * hundredths (Starter's 99 becomes 9900), keeping orders in a dictionary that only the ordering
 * account can read. Catalog limits and features are computed from a plan's index in the table,
 * which is also its rank for add-on access.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using QRCoder;
using ThaiGameTranslator.Api.Models;
using static ThaiGameTranslator.Stubs.Backend.StubBackend;

namespace ThaiGameTranslator.Stubs.Backend;

/// <summary>
/// Stand-in for the account side of the cloud API: sign-in, licence (always inactive: the app runs
/// as the Free plan), devices (none), version check (current), plans, usage and credits, billing
/// (orders stay unpaid) and redeem (refused).
/// </summary>
public static class AccountRoutes
{
    private sealed record Credentials(string? Email, string? Password);

    private sealed record RefreshBody([property: JsonPropertyName("refresh_token")] string? RefreshToken);

    private static readonly (string Id, string Name, decimal Monthly, long Credits)[] Plans =
    [
        ("free", "Free", 0, 0), ("starter", "Starter", 99, 1_000), ("standard", "Standard", 199, 2_500),
        ("pro", "Pro", 399, 6_000), ("creator", "Creator", 799, 15_000), ("business", "Business", 1_590, 40_000),
    ];

    private static readonly (string Id, string Name, decimal Price, long Credits, int MinRank)[] Addons =
    [
        ("mini", "Mini", 59, 300, 0), ("small", "Small", 179, 1_000, 1), ("medium", "Medium", 499, 3_000, 2),
        ("large", "Large", 1_190, 8_000, 3), ("creator_boost", "Creator Boost", 2_790, 20_000, 4),
        ("business_boost", "Business Boost", 6_490, 50_000, 5),
    ];

    private const decimal VideoEditorPrice = 390;

    /// <summary>The Free plan's monthly allowance, which the translation routes count against.</summary>
    public const long FreeDraftChars = 20_000;

    public const int FreeCloudOcr = 20;

    public static void Map(WebApplication app, Store store)
    {
        IResult SignedIn(Account a)
        {
            var t = store.Issue(a);
            return Results.Ok(new AuthResponse(t.AccessToken, t.RefreshToken, t.TokenType, t.ExpiresIn, a.User));
        }

        void SendOtp(Account a)
        {
            a.Otp = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            Console.WriteLine($"[stub-backend] verification code for {a.Email}: {a.Otp}");
        }

        IResult NotVerified(Account a)
        {
            SendOtp(a);
            return Error(403, "EMAIL_NOT_VERIFIED", "verify the e-mail first (the code is in the stand-in's output)",
                new { requiresEmailVerification = true, email = a.Email, maskedEmail = Mask(a.Email),
                      verificationExpiresInSeconds = 600, resendCooldownSeconds = 30 });
        }

        app.MapPost("/auth/login", (Credentials body) =>
            store.Find(body.Email ?? "") is not { } a || a.Password != body.Password
                ? Error(401, "AUTH_INVALID", "wrong e-mail or password")
                : a.Verified ? SignedIn(a) : NotVerified(a));
        app.MapPost("/auth/register", (Credentials body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrEmpty(body.Password))
                return Error(400, "BAD_REQUEST", "e-mail and password are required");
            if (store.Find(body.Email) is not null) return Error(409, "CONFLICT", "this e-mail is taken");
            var a = store.Add(body.Email, body.Password);
            a.Verified = false;
            SendOtp(a);
            return Results.Ok(new RegisterResponse(true, true, a.Email, Mask(a.Email), 600, 30, "verification code sent"));
        });
        app.MapPost("/auth/verify-email", (VerifyEmailRequest body) =>
        {
            if (store.Find(body.Email ?? "") is not { } a) return Error(404, "NOT_FOUND", "no such account");
            if (a.Verified) return Error(409, "ALREADY_VERIFIED", "this account is verified");
            if (a.Otp is null || a.Otp != body.Code?.Trim()) return Error(400, "INVALID_OTP", "wrong verification code");
            (a.Verified, a.Otp) = (true, null);
            return SignedIn(a);
        });
        app.MapPost("/auth/resend-otp", (ResendOtpRequest body) =>
        {
            if (store.Find(body.Email ?? "") is { Verified: false } a) SendOtp(a);
            return Results.Ok(new ResendOtpResponse(true, "if the account waits for verification, a new code was sent"));
        });
        app.MapPost("/auth/refresh", (RefreshBody body) =>
            store.Rotate(body.RefreshToken) is { } t ? Results.Ok(t) : Error(401, "INVALID_REFRESH_TOKEN", "unknown refresh token"));
        app.MapPost("/auth/logout", (RefreshBody body) =>
        {
            store.Revoke(body.RefreshToken);
            return Results.Ok(new { ok = true });
        });
        app.MapGet("/auth/me", (Account me) => Results.Ok(me.User));

        app.MapGet("/license/status", (Account me) => Results.Ok(new LicenseStatus(false, null, new DeviceUsage(0, 1), DateTime.UtcNow,
            Ok: true, HasActivePaidPlan: false, CreditBalance: me.Credits, UsableCredits: me.Credits, HasUsableCredits: me.Credits > 0)));
        app.MapPost("/device/activate", () => Error(403, "LICENSE_INACTIVE", "no active licence: devices are not activated"));
        app.MapPost("/device/heartbeat", () => Error(404, "DEVICE_NOT_FOUND", "this device is not activated"));
        app.MapPost("/device/deactivate", () => Results.Ok(new { ok = true }));

        app.MapGet("/version/check", (string? platform, string? channel, string? version) =>
            Results.Ok(new VersionCheckResponse(true, platform ?? "", channel ?? "", version ?? "", version ?? "", "latest",
                false, false, true, null, null, null, null, null, "this version is current")));

        app.MapGet("/plans", () => Results.Ok(Catalog()));
        app.MapGet("/usage/me", (Account me) => Results.Ok(new UsageMeResponseDto("free",
            new UsageMeMonthlyDto(FreeDraftChars, me.DraftCharsUsed, 0, 0, FreeCloudOcr, me.CloudOcrUsed,
                Iso(new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1))),
            new UsageMePurchasedDto((long)me.Credits, 0, 0),
            new UsageMeLimitsDto(500, FreeDraftChars, 1, 0, 30, 1))));
        app.MapGet("/credits/balance", (Account me) =>
            Results.Ok(new { balance = me.Credits, lifetime_granted = me.Granted, lifetime_spent = me.Spent }));

        MapBilling(app);
        app.MapPost("/redeem", (RedeemRequest body) => Error(404, "REDEEM_CODE_NOT_FOUND", "no such code"));
    }

    private static void MapBilling(WebApplication app)
    {
        var orders = new Dictionary<string, (Account Owner, BillingOrderStatus Status)>();
        IResult Order(Account me, string id) => orders.TryGetValue(id, out var o) && o.Owner == me
            ? Results.Ok(o.Status)
            : Error(404, "ORDER_NOT_FOUND", "no such order");

        app.MapPost("/billing/checkout", (CheckoutRequest body, Account me, HttpRequest req) =>
        {
            if (body.PaymentMethod is not (null or "promptpay"))
                return Error(400, "PAYMENT_METHOD_UNAVAILABLE", "only PromptPay is offered");
            decimal? price = body.Type switch
            {
                "package" => Plans.FirstOrDefault(p => p.Id == body.Id) is { Monthly: > 0 } p
                    ? body.BillingCycle == "yearly" ? p.Monthly * 10 : p.Monthly
                    : null,
                "addon" => Addons.FirstOrDefault(a => a.Id == body.Id) is { Id: not null } a ? a.Price : null,
                "feature" when body.Id == "video_editor" => VideoEditorPrice,
                _ => null,
            };
            if (price is null) return Error(404, "ITEM_NOT_FOUND", $"nothing to buy for {body.Type}/{body.Id}");
            var (orderId, paymentId) = (NewId("ord"), NewId("chrg"));
            var amount = (long)(price.Value * 100);
            orders[orderId] = (me, new BillingOrderStatus(orderId, paymentId, "promptpay", body.Type!, body.Id!, amount, "THB",
                "pending", false, "waiting for payment")
            { PaymentMethod = "promptpay", QrAvailable = true, Livemode = false, TestMode = true });
            return Results.Ok(new CheckoutResponse(NewId("chk"), orderId, paymentId, "promptpay", amount, "THB", "pending", null,
                BaseUrl(req) + $"billing/orders/{orderId}/qr", Iso(DateTime.UtcNow.AddMinutes(15)))
            { Livemode = false, TestMode = true });
        });
        app.MapGet("/billing/orders/{id}", (string id, Account me) => Order(me, id));
        app.MapPost("/billing/orders/{id}/refresh", (string id, Account me) => Order(me, id));
        app.MapGet("/billing/orders/{id}/qr", (string id, Account me) =>
            orders.TryGetValue(id, out var o) && o.Owner == me
                ? Results.File(PngByteQRCodeHelper.GetQRCode($"order:{id};amount:{o.Status.Amount};currency:THB",
                    QRCodeGenerator.ECCLevel.M, 8), "image/png")
                : Error(404, "ORDER_NOT_FOUND", "no such order"));
        app.MapPost("/billing/orders/{id}/simulate-paid", (string id) =>
            Error(403, "SIMULATE_PAID_DISABLED", "orders stay unpaid on this server"));
        app.MapGet("/billing/payment-methods", () => Results.Ok(new PaymentMethodsResponseDto(
        [
            new("promptpay", "PromptPay", true, true, "scan the QR with a banking app"),
            new("card", "Card", false, false, "credit or debit card") { DisabledReason = "not offered" },
        ])));
        app.MapGet("/billing/health", () => Results.Ok(new BillingHealthDto(true, false, false, true, false, false, false)));
    }

    private static PlanCatalogResponseDto Catalog()
    {
        int Rank(string id) => Array.FindIndex(Plans, p => p.Id == id);
        return new PlanCatalogResponseDto(true, "THB", ["monthly", "yearly"],
            Plans.Select((p, rank) => new PlanDefinitionDto(p.Id, new PlanPricingDto(p.Monthly, p.Monthly * 10),
                new PlanLimitsDto(rank == 0 ? FreeDraftChars : 100_000L * rank, 20_000L * rank, rank == 0 ? FreeCloudOcr : 200 * rank,
                    rank / 2 + 1, rank / 2 + 1, 30 * (rank + 1), 500 * (rank + 1), FreeDraftChars * (rank + 1)),
                new PlanFeaturesDto(true, true, rank > 0, rank > 0, rank > 0, rank > 1, rank > 2, rank > 4, rank > 3),
                p.Name, p.Credits, p.Monthly, $"฿{p.Monthly:N0}", $"{p.Credits:N0} credits")).ToList(),
            Addons.Select(a => new CreditPackDto(a.Id, "credits", a.Credits, a.Price)).ToList())
        {
            AddonPacks = Addons.Select(a => new AddonPackDto(a.Id, a.Name, a.Price, a.Credits, a.MinRank, Plans[a.MinRank].Name,
                Plans.Skip(a.MinRank).Select(p => p.Id).ToList(), $"{a.Name}: {a.Credits:N0} credits ฿{a.Price:N0}")).ToList(),
            PlanRanks = Plans.ToDictionary(p => p.Id, p => Rank(p.Id)),
            AddonAccess = Addons.ToDictionary(a => a.Id, a => Plans.Skip(a.MinRank).Select(p => p.Id).ToList()),
        };
    }

    private static string Mask(string email)
    {
        var at = email.IndexOf('@');
        return at <= 1 ? email : email[0] + new string('*', at - 1) + email[at..];
    }
}
