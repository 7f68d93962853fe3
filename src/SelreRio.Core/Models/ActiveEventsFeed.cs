/*
 * Maps the JSON "events" array; a missing array leaves an empty list.
 */
using System.Text.Json.Serialization;

namespace SelreRio.Core.Models;

public class ActiveEventsFeed : BaseFeed
{
    [JsonPropertyName("events")]
    public List<ActiveEventDetail> Events { get; set; } = new();
}
