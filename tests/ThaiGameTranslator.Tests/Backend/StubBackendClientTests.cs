/*
 * Runs ThaiTranslatorApiClient against the server from StubBackend.Build on a loopback port,
 * covering sign-in, token refresh, logout, batch translation, licence status, device activation
 * and checkout. xUnit creates a new class instance for each test and calls InitializeAsync and
 * DisposeAsync around it, so every test gets a fresh server. The server is seeded through
 * command-line style arguments with one account and 40 credits, and each client keeps its tokens
 * in an InMemoryTokenStore.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Api.Tokens;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Stubs.Backend;

namespace ThaiGameTranslator.Tests.Backend;

/// <summary>The program's own API client against the backend stand-in on a free loopback port.</summary>
public sealed class StubBackendClientTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync before any test runs.
    /// </summary>
    private WebApplication _server = null!;
    private string _baseUrl = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system choose a free port; the bound address is read back
        // after StartAsync.
        _server = StubBackend.Build(["--port", "0", "--account", "demo@example.com:secret", "--credits", "40"]);
        await _server.StartAsync();
        // Single expects exactly one bound address, and the trailing slash makes the base URL end
        // in "/".
        _baseUrl = _server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single() + "/";
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>
    /// The cast on null picks the constructor overload that takes an AppLogger.
    /// </summary>
    private ThaiTranslatorApiClient Client(ITokenStore tokens) => new(new ApiOptions { BaseUrl = _baseUrl }, tokens, (AppLogger?)null);

    private async Task<ThaiTranslatorApiClient> SignedIn()
    {
        // Each signed-in client gets its own token store, so tests never share a session.
        var api = Client(new InMemoryTokenStore());
        await api.LoginAsync("demo@example.com", "secret");
        return api;
    }

    [Fact]
    public async Task Sign_in_me_refresh_and_logout()
    {
        var tokens = new InMemoryTokenStore();
        var api = Client(tokens);
        // A wrong password fails with code AUTH_INVALID and status 401.
        var wrong = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("demo@example.com", "nope"));
        Assert.Equal(("AUTH_INVALID", 401), (wrong.Code, wrong.StatusCode));

        await api.LoginAsync("demo@example.com", "secret");
        var refresh = await tokens.GetRefreshTokenAsync();
        // The access token is replaced with an invalid value while the valid refresh token is
        // kept, so GetMeAsync has to refresh before it succeeds; the refresh token changing
        // afterwards shows a refresh took place.
        await tokens.SetTokensAsync("unknown", refresh!);
        Assert.Equal("demo@example.com", (await api.GetMeAsync()).Email);
        Assert.NotEqual(refresh, await tokens.GetRefreshTokenAsync());

        await api.LogoutAsync();
        // After logout the stored refresh no longer works.
        Assert.False(await api.TryRefreshNowAsync());
    }

    [Fact]
    public async Task Translate_batch_answers_from_the_text_sent()
    {
        var api = await SignedIn();
        var result = await api.TranslateBatchAsync(new TranslateBatchRequest("general", "th", "dev-1",
            [new TranslateBatchItemRequest("a", "The inn is north."), new TranslateBatchItemRequest("b", "Welcome home.")]));
        Assert.Equal(["a", "b"], result.Items.Select(i => i.ClientId));
        // Each translation contains its own source text and the two differ, so the answers depend
        // on the text sent rather than being a fixed reply.
        Assert.All(result.Items, i => Assert.Contains(i.SourceText, i.TranslatedText));
        Assert.NotEqual(result.Items[0].TranslatedText, result.Items[1].TranslatedText);
    }

    [Fact]
    public async Task Licence_is_inactive_so_the_account_runs_as_free()
    {
        var api = await SignedIn();
        var status = await api.GetLicenseStatusAsync();
        Assert.False(status.Active);
        // An inactive licence maps to plan "free", and device activation is refused with 403.
        Assert.Equal("free", AccountPlanMapper.FromLicenseStatus(status).PlanId);
        Assert.Equal(403, (await Assert.ThrowsAsync<ApiException>(() => api.ActivateDeviceAsync("dev-1", "Mac"))).StatusCode);
    }

    [Fact]
    public async Task Checkout_stays_unpaid()
    {
        var api = await SignedIn();
        var checkout = await api.CreateCheckoutAsync("package", "pro", "monthly", "promptpay", null);
        var order = await api.GetBillingOrderAsync(checkout.OrderId);
        var (png, type) = await api.GetBillingOrderQrAsync(checkout.OrderId);
        Assert.False(order.Paid);
        // The QR endpoint returns a PNG: the content type and the first byte of the PNG signature
        // are checked.
        Assert.Equal(("image/png", (byte)0x89), (type, png[0]));
        // Simulating payment throws, and a refresh afterwards still reports the order unpaid.
        await Assert.ThrowsAsync<ApiException>(() => api.DevSimulatePaidAsync(checkout.OrderId));
        Assert.False((await api.RefreshBillingOrderAsync(checkout.OrderId)).Paid);
    }
}
