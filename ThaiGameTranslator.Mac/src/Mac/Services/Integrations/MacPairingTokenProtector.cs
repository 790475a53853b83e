using System.Security.Cryptography;
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// Pairing-token protection for macOS in place of DPAPI: AES-GCM under a random 256-bit key kept in
/// an owner-only (0600) file beside the pairing store. Protected bytes are nonce | tag | cipher.
/// </summary>
public sealed class MacPairingTokenProtector : IPairingTokenProtector
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly byte[] _key;

    public MacPairingTokenProtector(string directory, Action<string>? log = null)
    {
        Directory.CreateDirectory(directory);
        var keyPath = Path.Combine(directory, "browser_bridge_pairing.key");
        if (File.Exists(keyPath) && File.ReadAllBytes(keyPath) is { Length: 32 } existing)
        {
            _key = existing;
            KeySource = "key-file";
        }
        else
        {
            _key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(keyPath, _key);
            KeySource = "key-file-new";
        }
        RestrictToOwner(keyPath);
        log?.Invoke($"BrowserBridgePairing: key source={KeySource} path={keyPath}");
    }

    /// <summary>Where the key came from, for diagnostics.</summary>
    public string KeySource { get; }

    public byte[] Protect(byte[] plain)
    {
        ArgumentNullException.ThrowIfNull(plain);
        var output = new byte[NonceSize + TagSize + plain.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_key, TagSize);
        aes.Encrypt(nonce, plain, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return output;
    }

    public byte[] Unprotect(byte[] ciphertext)
    {
        ArgumentNullException.ThrowIfNull(ciphertext);
        if (ciphertext.Length < NonceSize + TagSize) throw new CryptographicException("protected token too short");
        var plain = new byte[ciphertext.Length - NonceSize - TagSize];
        using var aes = new AesGcm(_key, TagSize);
        aes.Decrypt(ciphertext.AsSpan(0, NonceSize), ciphertext.AsSpan(NonceSize + TagSize),
            ciphertext.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }

    /// <summary>Limits a file to owner read/write (0600). A missing file or a Windows host is left alone.</summary>
    public static void RestrictToOwner(string path)
    {
        if (OperatingSystem.IsWindows() || string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}
