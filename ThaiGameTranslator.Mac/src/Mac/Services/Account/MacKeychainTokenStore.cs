using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using ThaiGameTranslator.Api.Tokens;

namespace ThaiGameTranslator.Mac.Services.Account;

/// <summary>
/// The signed-in session's tokens, kept in the macOS login Keychain (one generic password holding
/// both tokens as JSON) and in memory. Where the Keychain cannot be reached the tokens live in
/// memory for this run only. While a <see cref="ClearGuard"/> is open, clear requests are counted
/// instead of applied; a <see cref="ReadOnlySession"/> never writes or deletes the Keychain item.
/// </summary>
public sealed class MacKeychainTokenStore : ITokenStore
{
    private const string Security = "/System/Library/Frameworks/Security.framework/Security";
    private const int ErrSecItemNotFound = -25300;
    private const string Account = "session";

    private readonly object _lock = new();
    private readonly List<ClearGuard> _guards = new();
    private byte[]? _service;
    private string? _access;
    private string? _refresh;
    private bool _loaded;
    private bool _keychainReachable = true;

    public Action<string>? Log { get; set; }

    /// <summary>Tokens still change in memory, but the Keychain item is left as it is.</summary>
    public bool ReadOnlySession { get; set; }

    /// <summary>One scope in which clears are deferred; read its counts after <see cref="EndClearGuard"/>.</summary>
    public sealed class ClearGuard
    {
        internal ClearGuard(string reason) => Reason = reason;
        public string Reason { get; }
        public int ClearRequests { get; internal set; }
        public bool TokensWritten { get; internal set; }
    }

    public ClearGuard BeginClearGuard(string reason)
    {
        var guard = new ClearGuard(reason);
        lock (_lock) _guards.Add(guard);
        return guard;
    }

    public void EndClearGuard(ClearGuard guard)
    {
        lock (_lock) _guards.Remove(guard);
    }

    public Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        lock (_lock) { EnsureLoaded(); return Task.FromResult(_access); }
    }

    public Task<string?> GetRefreshTokenAsync(CancellationToken ct = default)
    {
        lock (_lock) { EnsureLoaded(); return Task.FromResult(_refresh); }
    }

    public Task SetTokensAsync(string accessToken, string refreshToken, CancellationToken ct = default)
    {
        lock (_lock)
        {
            (_access, _refresh, _loaded) = (accessToken, refreshToken, true);
            foreach (var guard in _guards) guard.TokensWritten = true;
            if (ReadOnlySession) Say("[mac-account] keychain: read-only session — new tokens kept in memory only");
            else WriteItem(JsonSerializer.Serialize(new StoredTokens(accessToken, refreshToken)));
        }
        return Task.CompletedTask;
    }

    /// <summary>Clears the session, unless a guard is open: then the request is only counted.</summary>
    public Task ClearAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            if (_guards.Count > 0)
            {
                foreach (var guard in _guards) guard.ClearRequests++;
                Say($"[mac-account] keychain: clear deferred ({string.Join(",", _guards.Select(g => g.Reason))})");
                return Task.CompletedTask;
            }
        }
        return ClearNowAsync(ct);
    }

    /// <summary>Clears the session whatever guards are open.</summary>
    public Task ClearNowAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            (_access, _refresh, _loaded) = (null, null, true);
            if (ReadOnlySession) Say("[mac-account] keychain: read-only session — stored tokens left in place");
            else DeleteItem();
        }
        return Task.CompletedTask;
    }

    /// <summary>True when the Keychain now holds a refresh token other than <paramref name="usedRefreshToken"/>
    /// (another process of the app rotated it).</summary>
    public Task<bool> WasRotatedSinceAsync(string usedRefreshToken)
    {
        lock (_lock)
        {
            string? stored = ReadItem() is { } json ? Parse(json)?.Refresh : _refresh;
            return Task.FromResult(!string.IsNullOrEmpty(stored) && stored != usedRefreshToken);
        }
    }

    private void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        if (ReadItem() is { } json && Parse(json) is { } tokens) (_access, _refresh) = (tokens.Access, tokens.Refresh);
    }

    private static StoredTokens? Parse(string json)
    {
        try { return JsonSerializer.Deserialize<StoredTokens>(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>The item's service name: the app's bundle identifier (read on the first Keychain call).</summary>
    private byte[] Service => _service ??= Encoding.UTF8.GetBytes(MacPermissions.BundleIdentifier);

    private string? ReadItem() => Keychain(() =>
    {
        int status = SecKeychainFindGenericPassword(0, (uint)Service.Length, Service, (uint)Account.Length,
            Encoding.UTF8.GetBytes(Account), out uint length, out nint data, out nint item);
        if (status == ErrSecItemNotFound) return null;
        if (status != 0) throw new IOException($"keychain read failed (OSStatus {status})");
        try { return Marshal.PtrToStringUTF8(data, (int)length); }
        finally { SecKeychainItemFreeContent(0, data); MacObjc.CFRelease(item); }
    }, (string?)null);

    private void WriteItem(string json) => Keychain(() =>
    {
        byte[] bytes = Encoding.UTF8.GetBytes(json), account = Encoding.UTF8.GetBytes(Account);
        int status = SecKeychainFindGenericPassword(0, (uint)Service.Length, Service, (uint)account.Length, account,
            out _, out nint data, out nint item);
        if (status == 0)
        {
            SecKeychainItemFreeContent(0, data);
            status = SecKeychainItemModifyAttributesAndData(item, 0, (uint)bytes.Length, bytes);
            MacObjc.CFRelease(item);
        }
        else if (status == ErrSecItemNotFound)
            status = SecKeychainAddGenericPassword(0, (uint)Service.Length, Service, (uint)account.Length, account,
                (uint)bytes.Length, bytes, 0);
        if (status != 0) throw new IOException($"keychain write failed (OSStatus {status})");
        return true;
    }, false);

    private void DeleteItem() => Keychain(() =>
    {
        byte[] account = Encoding.UTF8.GetBytes(Account);
        int status = SecKeychainFindGenericPassword(0, (uint)Service.Length, Service, (uint)account.Length, account,
            out _, out nint data, out nint item);
        if (status == ErrSecItemNotFound) return true;
        if (status != 0) throw new IOException($"keychain delete failed (OSStatus {status})");
        SecKeychainItemFreeContent(0, data);
        status = SecKeychainItemDelete(item);
        MacObjc.CFRelease(item);
        if (status != 0) throw new IOException($"keychain delete failed (OSStatus {status})");
        return true;
    }, false);

    /// <summary>Runs one Keychain call; without a Keychain on this host it says so once and falls back.</summary>
    private T Keychain<T>(Func<T> call, T fallback)
    {
        if (!_keychainReachable) return fallback;
        try { return call(); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            _keychainReachable = false;
            Say("[mac-account] keychain: macOS Keychain not reachable here — tokens are kept in memory for this run only");
            return fallback;
        }
    }

    private void Say(string line)
    {
        try { Log?.Invoke(line); } catch { /* a logger must not break the session */ }
    }

    private sealed record StoredTokens(string? Access, string? Refresh);

    [DllImport(Security)]
    private static extern int SecKeychainFindGenericPassword(nint keychainOrArray, uint serviceNameLength, byte[] serviceName,
        uint accountNameLength, byte[] accountName, out uint passwordLength, out nint passwordData, out nint itemRef);

    [DllImport(Security)]
    private static extern int SecKeychainAddGenericPassword(nint keychain, uint serviceNameLength, byte[] serviceName,
        uint accountNameLength, byte[] accountName, uint passwordLength, byte[] passwordData, nint itemRef);

    [DllImport(Security)]
    private static extern int SecKeychainItemModifyAttributesAndData(nint itemRef, nint attrList, uint length, byte[] data);

    [DllImport(Security)]
    private static extern int SecKeychainItemDelete(nint itemRef);

    [DllImport(Security)]
    private static extern int SecKeychainItemFreeContent(nint attrList, nint data);
}
