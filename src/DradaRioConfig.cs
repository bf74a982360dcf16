/*
 * Holds the plugin's settings, read from JSON under the given property names. The plugin's
 * OnConfigParsed checks them before use: ApiUrl must be an absolute HTTP(S) URL, and an Enabled
 * config needs a ServerId of at least 1 and a PluginKey of 20 or more characters.
 */
using System.Text.Json.Serialization;
using CounterStrikeSharp.API.Core;

namespace DradaRio;

public sealed class DradaRioConfig : BasePluginConfig
{
    [JsonPropertyName("Enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("ServerId")]
    public int ServerId { get; set; }

    [JsonPropertyName("MatchId")]
    public int MatchId { get; set; }

    [JsonPropertyName("ApiUrl")]
    public string ApiUrl { get; set; } = "http://127.0.0.1:3100/api/live/events";

    [JsonPropertyName("AssignmentUrl")]
    public string AssignmentUrl { get; set; } = "";

    [JsonPropertyName("PluginKey")]
    public string PluginKey { get; set; } = "";

    [JsonPropertyName("AutoAssignment")]
    public bool AutoAssignment { get; set; } = true;

    /// <summary>
    /// OnConfigParsed clamps this to 5–300, so 2 becomes 5 and 600 becomes 300.
    /// </summary>
    [JsonPropertyName("AssignmentPollSeconds")]
    public int AssignmentPollSeconds { get; set; } = 10;

    [JsonPropertyName("RequestTimeoutSeconds")]
    public int RequestTimeoutSeconds { get; set; } = 5;

    [JsonPropertyName("QueueDirectory")]
    public string QueueDirectory { get; set; } = "";
}
