using System.Text.Json.Serialization;

namespace SelreRio.Core.Models;

/// <summary>
/// Maps the JSON "dailyOps" object; null! assumes the feed supplies it.
/// </summary>
public class DailyOpsFeed : BaseFeed
{
    [JsonPropertyName("dailyOps")]
    public DailyOpsDetail DailyOps { get; set; } = null!;
}
