/*
 * Holds the settings for one run as plain mutable properties, with no logic of its own. Only
 * Timeout and ExtraFlags have initial values; every other property starts unset until a caller
 * fills it.
 */
namespace ThaiGameTranslator.Core.Services.XunityBake;

/// <summary>
/// ตัวเลือกการแปล/ฝัง/ซ่อม — map ไปที่ flag ของ xunity-bake.mjs
/// </summary>
public sealed class XunityBakeOptions
{
    public string? FromSafeDirectory { get; set; }
    /// <summary>path ของ node.exe</summary>
    public string? NodeExePath { get; set; }
    /// <summary>path ของ xunity-bake.mjs/repo bake</summary>
    public string? BakeDirectory { get; set; }
    public string Engine { get; set; }
    public string Culture { get; set; }
    public string SourceLanguage { get; set; }
    public string? FontFamily { get; set; }
    public string? FontFilePath { get; set; }
    public string? AesKey { get; set; }
    public string? WorkDirectory { get; set; }
    public string? OutDirectory { get; set; }
    public bool DryRun { get; set; }
    public int? Limit { get; set; }
    /// <summary>
    /// InstallToMods and NoInstall are independent flags, and this type does nothing to reconcile
    /// them if both are set.
    /// </summary>
    public bool InstallToMods { get; set; }
    public bool NoInstall { get; set; }
    public string Model { get; set; }
    public string? BackendBaseUrl { get; set; }
    public bool BackendAsyncTranslation { get; set; }
    public string? BackendJobsUrl { get; set; }
    public string? BackendApiKey { get; set; }
    public string? BackendTranslateUrl { get; set; }
    public string? BackendAccessToken { get; set; }
    public string? BackendJobToken { get; set; }
    public string? BackendRefreshUrl { get; set; }
    public string? BackendRefreshToken { get; set; }
    public string? BackendDeviceId { get; set; }
    public string? BackendStyleId { get; set; }
    public string? BackendTargetLang { get; set; }
    public string? PatchEntitlementToken { get; set; }
    public string? Provider { get; set; }
    /// <summary>
    /// The default run time limit is two hours.
    /// </summary>
    public System.TimeSpan Timeout { get; set; } = System.TimeSpan.FromMinutes(120);
    /// <summary>
    /// This property is get-only, so callers add entries to the existing dictionary rather than
    /// replacing it. Because keys are compared ignoring case, keys that differ only in case
    /// overwrite each other.
    /// </summary>
    public Dictionary<string, string> ExtraFlags { get; } = new(StringComparer.OrdinalIgnoreCase);
}
