/*
 * Stores the browser bridge's pairing record as indented JSON and gives callers the plain session
 * token. LoadOrCreate unprotects the stored token and accepts it only if its SHA-256 hex matches
 * the stored hash. If the file is missing or that check fails, it makes a new 32-byte token,
 * bridge id and timestamps, and saves them. RecordExtensionSeen changes the pairing object it is
 * given and then rewrites the whole file. Both public methods take the same lock, so one instance
 * never writes the file from two calls at once.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// The browser bridge's pairing file: bridge id, the session token (kept only hashed and
/// protected, never in plain text) and the extensions seen. The file is readable by its owner only.
/// </summary>
public sealed class BrowserBridgePairingStore(string filePath, IPairingTokenProtector protector)
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    private readonly object _sync = new();

    /// <summary>
    /// PlainToken is the unprotected token. WasCreated is true when a fresh pairing replaced a
    /// missing or rejected file.
    /// </summary>
    public sealed record Loaded(BrowserBridgePairing Pairing, string PlainToken, bool WasCreated);

    public string FilePath { get; } = filePath;

    /// <summary>Reads the pairing; a missing or unreadable file is replaced by a new pairing with a new token.</summary>
    public Loaded LoadOrCreate()
    {
        lock (_sync)
        {
            if (File.Exists(FilePath))
            {
                try
                {
                    var pairing = JsonSerializer.Deserialize<BrowserBridgePairing>(File.ReadAllText(FilePath));
                    // A record with an empty protected token is treated like a corrupt file and
                    // replaced.
                    if (pairing is { SessionTokenProtected.Length: > 0 })
                    {
                        var token = Encoding.UTF8.GetString(protector.Unprotect(Convert.FromBase64String(pairing.SessionTokenProtected)));
                        // A hash mismatch also falls through to creating a new pairing, which
                        // discards the old token.
                        if (Hash(token) == pairing.SessionTokenHash) return new Loaded(pairing, token, false);
                    }
                }
                catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException or IOException) { }
            }

            // Makes the token URL-safe base64. The 32 bytes encode to 44 characters, trimming the
            // one '=' leaves 43, and '+' and '/' become '-' and '_'.
            var plain = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var now = DateTime.UtcNow.ToString("o");
            var created = new BrowserBridgePairing
            {
                BridgeId = Guid.NewGuid().ToString("N"),
                SessionTokenHash = Hash(plain),
                SessionTokenProtected = Convert.ToBase64String(protector.Protect(Encoding.UTF8.GetBytes(plain))),
                CreatedAtUtc = now,
                UpdatedAtUtc = now,
            };
            Save(created);
            return new Loaded(created, plain, true);
        }
    }

    /// <summary>Adds the extension, or refreshes its last-seen time; true when it was new.</summary>
    public bool RecordExtensionSeen(BrowserBridgePairing pairing, string extensionId, string browser)
    {
        lock (_sync)
        {
            var now = DateTime.UtcNow.ToString("o");
            // Known extensions are matched by id alone. A different browser name for a known id is
            // not stored.
            var known = pairing.PairedExtensions.FirstOrDefault(e => e.ExtensionId == extensionId);
            if (known is null)
                pairing.PairedExtensions.Add(new BrowserBridgePairedExtension
                    { ExtensionId = extensionId, Browser = browser, FirstPairedAtUtc = now, LastSeenAtUtc = now });
            else known.LastSeenAtUtc = now;
            pairing.UpdatedAtUtc = now;
            Save(pairing);
            return known is null;
        }
    }

    private void Save(BrowserBridgePairing pairing)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(FilePath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(pairing, JsonOpts));
        // On non-Windows systems, after each write, the file is limited to owner read and write.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(FilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    private static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
}
