/*
 * Holds season progress read from JSON. Integer fields the feed omits read as 0, except MaxRank.
 */
using System.Text.Json.Serialization;

namespace SelreRio.Core.Models;

public class ScoreSeasonFeed : BaseFeed
{
    [JsonPropertyName("seasonNumber")]
    public int SeasonNumber { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = null!;

    [JsonPropertyName("description")]
    public string Description { get; set; } = null!;

    [JsonPropertyName("currentRank")]
    public int CurrentRank { get; set; }

    /// <summary>
    /// Keeps 100 when "maxRank" is absent, so a rank ratio never divides by zero unless the feed
    /// sends 0.
    /// </summary>
    [JsonPropertyName("maxRank")]
    public int MaxRank { get; set; } = 100;

    /// <summary>
    /// Start and end dates stay unparsed strings, and nothing here checks that they agree with
    /// DaysRemaining.
    /// </summary>
    [JsonPropertyName("startDate")]
    public string StartDate { get; set; } = null!;

    [JsonPropertyName("endDate")]
    public string EndDate { get; set; } = null!;

    [JsonPropertyName("daysRemaining")]
    public int DaysRemaining { get; set; }
}
