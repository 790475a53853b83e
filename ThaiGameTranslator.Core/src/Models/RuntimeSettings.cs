/*
 * Holds three runtime flags that System.Text.Json maps to snake_case keys such as is_production.
 */
using System.Text.Json.Serialization;
namespace ThaiGameTranslator.Core.Models;

public sealed class RuntimeSettings
{
    [JsonPropertyName("is_production")]
    public bool IsProduction { get; set; }

    [JsonPropertyName("show_debug_ui")]
    public bool ShowDebugUi { get; set; }

    [JsonPropertyName("show_client_logs")]
    public bool ShowClientLogs { get; set; }
}
