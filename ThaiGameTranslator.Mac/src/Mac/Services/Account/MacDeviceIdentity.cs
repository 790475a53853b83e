using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using ThaiGameTranslator.Api;

namespace ThaiGameTranslator.Mac.Services.Account;

/// <summary>
/// Pins the device id the app reports.
///
/// The computed id can change when the machine is renamed, so the first id this install
/// computes gets pinned to a <c>device_id</c> file in the data directory and every later launch
/// reads that file back, whatever the computer is called now. Deleting the file restores the
/// computed id.
///
/// Every pin also records a SHA-256 of the Mac's hardware UUID in a sibling
/// <c>device_id.hw</c> file. When a recorded hash no longer matches this machine's hardware,
/// the pinned id is treated as belonging to a different Mac and is replaced. Seams for tests:
/// the internal <see cref="Resolve(string,string,string,System.Action{string})"/> overload takes
/// the hardware UUID explicitly, and <see cref="HardwareHash"/>/<see cref="Sha256Hex"/> are pure
/// transforms.
/// </summary>
public static class MacDeviceIdentity
{
    public const string FileName = "device_id";

    /// <summary>
    /// Sibling file holding the SHA-256 hex of the hardware UUID the pinned id was created on.
    /// </summary>
    public const string HardwareFileName = "device_id.hw";

    /// <summary>gethostuuid(2) — reads the machine's hardware UUID.</summary>
    [DllImport("libc", EntryPoint = "gethostuuid")]
    private static extern int gethostuuid(byte[] id, ref TimeSpec wait);

    /// <summary>Returns the pinned id when one exists (and matches this hardware), otherwise
    /// pins <paramref name="computedId"/> and returns it. Never throws: a read/write failure logs
    /// and falls back to the computed id.</summary>
    public static string Resolve(string dataDirectory, string computedId, Action<string>? log = null)
        => Resolve(dataDirectory, computedId, HardwareUuid(), log);

    /// <summary>Test seam: the hardware UUID comes in as a parameter (null ≡ unreadable, no
    /// hardware check).</summary>
    internal static string Resolve(string dataDirectory, string computedId, string? hardwareUuid,
        Action<string>? log)
    {
        var path = Path.Combine(dataDirectory, FileName);
        var hwPath = Path.Combine(dataDirectory, HardwareFileName);
        // A null hash disables every hardware comparison below, so an unreadable UUID never
        // replaces a pin.
        var hardwareHash = string.IsNullOrWhiteSpace(hardwareUuid) ? null : HardwareHash(hardwareUuid);
        try
        {
            if (File.Exists(path))
            {
                // An unreadable or malformed file fails IsValid and falls through to re-pin the
                // computed id.
                var pinned = File.ReadAllText(path).Trim();
                if (IsValid(pinned))
                {
                    var recordedHardware = File.Exists(hwPath) ? File.ReadAllText(hwPath).Trim() : null;
                    // A replacement needs both a readable hash for this machine and a recorded
                    // one; a missing record is adopted below instead.
                    if (hardwareHash is not null && !string.IsNullOrEmpty(recordedHardware)
                        && !string.Equals(recordedHardware, hardwareHash, StringComparison.Ordinal))
                    {
                        // The recorded hardware differs from this machine: the pinned id belongs
                        // to another Mac. Use the computed id when it is valid and different,
                        // otherwise derive a new one from the computed id and the hardware UUID.
                        var repinned = IsValid(computedId) && !string.Equals(pinned, computedId, StringComparison.Ordinal)
                            ? computedId
                            : Sha256Hex(computedId + ":" + hardwareUuid);
                        // The id is written before the hardware file; if the second write fails
                        // the catch returns the computed id for this launch.
                        File.WriteAllText(path, repinned);
                        File.WriteAllText(hwPath, hardwareHash);
                        // Slicing [..12] is safe here because both ids passed IsValid or are
                        // 64-character hashes.
                        log?.Invoke($"[mac-account] device id: the pinned id {pinned[..12]}… belongs to another Mac (hardware changed) — " +
                                    $"new id {repinned[..12]}… pinned for this Mac");
                        return repinned;
                    }
                    if (hardwareHash is not null && string.IsNullOrEmpty(recordedHardware))
                    {
                        // No hardware recorded yet: tie the existing pin to this Mac.
                        File.WriteAllText(hwPath, hardwareHash);
                        log?.Invoke($"[mac-account] device id {pinned[..12]}… tied to this Mac's hardware (first run with the hardware check)");
                    }
                    if (!string.Equals(pinned, computedId, StringComparison.Ordinal))
                        log?.Invoke($"[mac-account] device id pinned {pinned[..12]}… (host-name hash now {computedId[..Math.Min(12, computedId.Length)]}…)");
                    return pinned;
                }
            }
            // Reached when there is no pin or the pin is invalid; an invalid pin is overwritten.
            Directory.CreateDirectory(dataDirectory);
            File.WriteAllText(path, computedId);
            // With no readable hardware the pin is left untied and will be tied on the first
            // launch where the UUID reads.
            if (hardwareHash is not null)
                File.WriteAllText(hwPath, hardwareHash);
            log?.Invoke($"[mac-account] device id pinned to {computedId[..Math.Min(12, computedId.Length)]}… in {path}");
        }
        catch (Exception ex)
        {
            log?.Invoke($"[mac-account] device id pin failed ({ex.Message}) — using the computed id");
        }
        return computedId;
    }

    /// <summary>Hardware UUID via gethostuuid(2), formatted as uppercase hyphenated
    /// 8-4-4-4-12. An all-zero UUID and any failure yield null → no hardware check.</summary>
    public static string? HardwareUuid()
    {
        try
        {
            var buffer = new byte[16];
            // gethostuuid blocks up to this timeout; the struct layout must match the native
            // timespec (two 64-bit fields on macOS).
            var wait = new TimeSpec { Seconds = 1, Nanoseconds = 0 };
            if (gethostuuid(buffer, ref wait) != 0) return null;
            // An all-zero UUID would hash the same on every such machine, so it is treated as
            // unreadable.
            if (buffer.All(b => b == 0)) return null;
            var hex = Convert.ToHexString(buffer); // 32 uppercase hex chars
            return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>SHA-256 hex of the canonical hardware-uuid string:
    /// <c>Sha256Hex("cyvovik-mac-hw:" + uuid.Trim().ToUpperInvariant())</c> — the uuid is
    /// whitespace-trimmed and uppercased before hashing, so the recorded hash does not depend on
    /// formatting. Namespaced so the same uuid hashed for another purpose can never collide
    /// with this one. Lowercase hex.</summary>
    internal static string HardwareHash(string hardwareUuid)
        => Sha256Hex("cyvovik-mac-hw:" + hardwareUuid.Trim().ToUpperInvariant());

    /// <summary>SHA-256 of the UTF-8 bytes of <paramref name="text"/> as lowercase hex (64 chars).</summary>
    private static string Sha256Hex(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// Only 64 lowercase hex characters count, matching Sha256Hex output; uppercase hex is rejected
    /// and re-pinned.
    /// </summary>
    private static bool IsValid(string id)
        => id.Length == 64 && id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    private struct TimeSpec { public long Seconds; public long Nanoseconds; }
}
