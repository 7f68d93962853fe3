/*
 * Holds three code strings and a reset text read from JSON. The null! initializers only silence
 * nullable warnings, so a missing field stays null at runtime.
 */
using System.Text.Json.Serialization;

namespace SelreRio.Core.Models;

public class NukeCodesFeed : BaseFeed
{
    [JsonPropertyName("alpha")]
    public string Alpha { get; set; } = null!;

    [JsonPropertyName("bravo")]
    public string Bravo { get; set; } = null!;

    [JsonPropertyName("charlie")]
    public string Charlie { get; set; } = null!;

    [JsonPropertyName("resetsIn")]
    public string ResetsIn { get; set; } = null!;
}
