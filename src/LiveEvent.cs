using System.Text.Json.Serialization;

namespace DradaRio;

/// <summary>
/// Data entries are written as top-level JSON fields beside event, match_id, round and map.
/// </summary>
public sealed record LiveEvent(
    [property: JsonPropertyName("event")] string Event,
    [property: JsonPropertyName("match_id")] int MatchId,
    [property: JsonPropertyName("round")] int Round,
    [property: JsonPropertyName("map")] string Map,
    [property: JsonIgnore] Dictionary<string, object?>? Data)
{
    // System.Text.Json refuses extension data bound to a constructor parameter, so Data is
    // written and read through this property instead.
    [JsonExtensionData]
    public Dictionary<string, object?>? ExtensionData { get => Data; init => Data = value; }
}
