using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// The browser bridge's pairing file: bridge id, the session token kept only as a SHA-256 hash and
/// in protected form, and the extensions that paired. The file is written owner-only (mode 600).
/// A file that is missing, unreadable or whose token no longer matches its hash is replaced by a
/// new pairing.
/// </summary>
public sealed class BrowserBridgePairingStore
{
    public sealed record LoadResult(BrowserBridgePairing Pairing, string PlainToken, bool WasCreated);

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    private readonly IPairingTokenProtector _protector;
    private readonly object _gate = new();

    public BrowserBridgePairingStore(string filePath, IPairingTokenProtector protector)
    {
        FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
    }

    public string FilePath { get; }

    public LoadResult LoadOrCreate()
    {
        lock (_gate)
        {
            var existing = TryLoad();
            if (existing is not null) return existing;

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            var now = Now();
            var pairing = new BrowserBridgePairing
            {
                BridgeId = Guid.NewGuid().ToString("N"),
                SessionTokenHash = Hash(token),
                SessionTokenProtected = Convert.ToBase64String(_protector.Protect(Encoding.UTF8.GetBytes(token))),
                CreatedAtUtc = now,
                UpdatedAtUtc = now,
            };
            Save(pairing);
            return new LoadResult(pairing, token, WasCreated: true);
        }
    }

    /// <summary>
    /// Records that the extension paired or was seen again; returns true when it is new. The
    /// pairing is saved either way.
    /// </summary>
    public bool RecordExtensionSeen(BrowserBridgePairing pairing, string extensionId, string browser)
    {
        lock (_gate)
        {
            var now = Now();
            var entry = pairing.PairedExtensions.FirstOrDefault(e =>
                string.Equals(e.ExtensionId, extensionId, StringComparison.OrdinalIgnoreCase));
            bool added = entry is null;
            if (entry is null)
            {
                entry = new BrowserBridgePairedExtension { ExtensionId = extensionId, FirstPairedAtUtc = now };
                pairing.PairedExtensions.Add(entry);
            }
            entry.Browser = browser;
            entry.LastSeenAtUtc = now;
            pairing.UpdatedAtUtc = now;
            Save(pairing);
            return added;
        }
    }

    private LoadResult? TryLoad()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var pairing = JsonSerializer.Deserialize<BrowserBridgePairing>(File.ReadAllText(FilePath));
            if (pairing is null || string.IsNullOrEmpty(pairing.SessionTokenProtected)) return null;
            var token = Encoding.UTF8.GetString(_protector.Unprotect(Convert.FromBase64String(pairing.SessionTokenProtected)));
            return Hash(token) == pairing.SessionTokenHash ? new LoadResult(pairing, token, WasCreated: false) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or FormatException or CryptographicException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void Save(BrowserBridgePairing pairing)
    {
        var dir = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(pairing, JsonOpts));
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(tmp, FilePath, overwrite: true);
    }

    private static string Hash(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();

    private static string Now() => DateTime.UtcNow.ToString("O");
}
