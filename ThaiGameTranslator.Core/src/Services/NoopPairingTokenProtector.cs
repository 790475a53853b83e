namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Test / development stub: returns the plaintext unchanged. NEVER ship
/// this in a release build. Kept in Core so the protect/unprotect
/// round-trip invariant is locked by unit tests, and so development
/// pairing works on hosts without DPAPI.
/// </summary>
public sealed class NoopPairingTokenProtector : IPairingTokenProtector
{
    /// <summary>
    /// Return a defensive copy so tests can assert <c>ReferenceEquals</c>
    /// is false — even for the plaintext-passthrough stub. Callers
    /// expecting reference identity should not be using this class.
    /// </summary>
    public byte[] Protect(byte[] plain)
    {
        if (plain is null)
        {
            throw new ArgumentNullException(nameof(plain));
        }

        // A fresh array is returned even for an empty input, so the caller always owns its result.
        var copy = new byte[plain.Length];
        Buffer.BlockCopy(plain, 0, copy, 0, plain.Length);
        return copy;
    }

    /// <summary>Symmetric defensive copy of <see cref="Protect"/>.</summary>
    public byte[] Unprotect(byte[] ciphertext)
    {
        if (ciphertext is null)
        {
            throw new ArgumentNullException(nameof(ciphertext));
        }

        // Unprotect makes the same copy, so a round trip gives equal bytes in an array that is
        // never the same object as the input.
        var copy = new byte[ciphertext.Length];
        Buffer.BlockCopy(ciphertext, 0, copy, 0, ciphertext.Length);
        return copy;
    }
}
