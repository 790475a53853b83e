using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;

namespace ThaiGameTranslator.Stubs.Backend;

/// <summary>
/// Stand-in for the cloud API server: reads its options, binds 127.0.0.1, lets only signed-in
/// requests past the anonymous routes, and maps the route groups.
/// </summary>
public static class StubBackend
{
    // The routes the client calls without a token.
    private static readonly HashSet<string> Anonymous =
        ["/auth/login", "/auth/register", "/auth/verify-email", "/auth/resend-otp", "/auth/refresh", "/version/check", "/plans"];

    /// <summary>Options: --port N (0 picks a free one), --account email:password (repeatable),
    /// --accounts file.json ([{"email","password"}]), --credits N (each account's balance, default 0).</summary>
    public static WebApplication Build(string[] args)
    {
        var port = 5080;
        double credits = 0;
        var accounts = new List<Account.Entry>();
        for (var i = 0; i < args.Length; i += 2)
        {
            var value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException(args[i] + " needs a value");
            switch (args[i])
            {
                case "--port": port = int.Parse(value, CultureInfo.InvariantCulture); break;
                case "--credits": credits = double.Parse(value, CultureInfo.InvariantCulture); break;
                case "--account":
                    var parts = value.Split(':', 2);
                    accounts.Add(new Account.Entry(parts[0], parts.Length > 1 ? parts[1] : ""));
                    break;
                case "--accounts":
                    accounts.AddRange(JsonSerializer.Deserialize<List<Account.Entry>>(File.ReadAllText(value), JsonSerializerOptions.Web) ?? []);
                    break;
                default: throw new ArgumentException("unknown option " + args[i]);
            }
        }

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        // Meeting and video audio arrive whole, so uploads are not capped.
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
        builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var store = new Store(accounts, credits);
        // One request at a time, so the in-memory state needs no locks.
        var gate = new SemaphoreSlim(1, 1);
        app.Use(async (ctx, next) =>
        {
            await gate.WaitAsync();
            try { await next(); }
            finally { gate.Release(); }
        });
        app.Use(async (ctx, next) =>
        {
            if (!Anonymous.Contains(ctx.Request.Path.Value ?? ""))
            {
                if (store.FromBearer(ctx.Request) is not { } me)
                {
                    await Error(401, "UNAUTHORIZED", "missing or unknown access token").ExecuteAsync(ctx);
                    return;
                }
                ctx.Items[nameof(Account)] = me;
            }
            await next();
        });
        AccountRoutes.Map(app, store);
        TextRoutes.Map(app);
        VoiceRoutes.Map(app);
        PatchRoutes.Map(app);
        return app;
    }

    /// <summary>The error answer the client's ApiException parsing reads.</summary>
    public static IResult Error(int status, string code, string message, object? details = null)
        => Results.Json(new { success = false, error = new { code, message, details }, request_id = Guid.NewGuid().ToString("N") },
            statusCode: status);

    /// <summary>This server's own address, for download links in answers.</summary>
    public static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}/";

    public static string NewId(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N")[..16];

    public static string Iso(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
}
