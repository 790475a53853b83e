using System.Security.Cryptography;
using System.Text;

namespace ThaiGameTranslator.Api.Services;

/// <summary>The device id the client computes for this machine, before any id pinned on disk.</summary>
public static class MachineIdProvider
{
    /// <summary>SHA-256 of the host name, as 64 lowercase hex digits.</summary>
    public static string GetStableDeviceIdHash() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName))).ToLowerInvariant();
}
