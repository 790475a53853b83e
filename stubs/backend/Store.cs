using System.Security.Cryptography;
using ThaiGameTranslator.Api.Models;

namespace ThaiGameTranslator.Stubs.Backend;

/// <summary>An account the stand-in holds: a Free plan with a credit balance.</summary>
public sealed class Account(string email, string password, double credits)
{
    public sealed record Entry(string Email, string Password);

    public string Id { get; } = StubBackend.NewId("usr");
    public string Email { get; } = email;
    public string Password { get; } = password;
    public bool Verified { get; set; } = true;
    public string? Otp { get; set; }
    public double Credits { get; private set; } = credits;
    public double Granted { get; } = credits;
    public double Spent { get; private set; }
    public long DraftCharsUsed { get; set; }
    public int CloudOcrUsed { get; set; }

    public AuthUser User => new(Id, Email, "user", Verified ? "active" : "pending_verification");

    /// <summary>Takes credits from the balance; false (and nothing taken) when it holds too few.</summary>
    public bool Spend(double amount)
    {
        if (amount > Credits) return false;
        Credits -= amount;
        Spent += amount;
        return true;
    }

    public void Refund(double amount)
    {
        Credits += amount;
        Spent -= amount;
    }

    /// <summary>The signed-in account of a request (set by the sign-in gate).</summary>
    public static ValueTask<Account?> BindAsync(HttpContext context)
        => ValueTask.FromResult(context.Items[nameof(Account)] as Account);
}

/// <summary>Accounts and their tokens: random per sign-in, rotated by refresh.</summary>
public sealed class Store(IEnumerable<Account.Entry> accounts, double credits)
{
    private readonly Dictionary<string, Account> _accounts =
        accounts.ToDictionary(a => a.Email, a => new Account(a.Email, a.Password, credits), StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> _access = [];
    private readonly Dictionary<string, (Account Account, string Access)> _refresh = [];

    public double StartCredits => credits;

    public Account? Find(string email) => _accounts.GetValueOrDefault(email.Trim());

    public Account Add(string email, string password) => _accounts[email.Trim()] = new Account(email.Trim(), password, credits);

    public AuthTokens Issue(Account account)
    {
        var tokens = new AuthTokens(Token(), Token(), "Bearer", 3600);
        _access[tokens.AccessToken] = account;
        _refresh[tokens.RefreshToken] = (account, tokens.AccessToken);
        return tokens;
    }

    /// <summary>New tokens for a refresh token; the old pair stops working. Null for an unknown one.</summary>
    public AuthTokens? Rotate(string? refresh)
    {
        if (refresh is null || !_refresh.Remove(refresh, out var old)) return null;
        _access.Remove(old.Access);
        return Issue(old.Account);
    }

    public void Revoke(string? refresh)
    {
        if (refresh is not null && _refresh.Remove(refresh, out var old)) _access.Remove(old.Access);
    }

    public Account? FromBearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? _access.GetValueOrDefault(header[7..].Trim())
            : null;
    }

    private static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
