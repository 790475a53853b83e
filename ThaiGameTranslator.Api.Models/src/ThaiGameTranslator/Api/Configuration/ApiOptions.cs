namespace ThaiGameTranslator.Api.Configuration;

/// <summary>
/// Where the cloud API lives and how the client identifies itself to it.
/// </summary>
public sealed class ApiOptions
{
    /// <summary>Base address every route is resolved under, e.g. "http://127.0.0.1:8787/api/v1".</summary>
    public string BaseUrl { get; set; } = string.Empty;

    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>How many times a 429 answer is retried after its Retry-After wait; 0 never retries.</summary>
    public int MaxRetriesOn429 { get; set; } = 2;

    public string? AppVersion { get; set; }

    public string Platform { get; set; } = "mac";

    public string Channel { get; set; } = "stable";

    public string? UserAgent { get; set; }
}
