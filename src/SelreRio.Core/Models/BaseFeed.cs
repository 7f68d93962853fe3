/*
 * JSON shapes for the game feeds and their offline cache, each property bound to a camelCase name.
 * FeedCacheContainer keeps one nullable slot per feed, so a feed absent from the cache JSON comes
 * back as null.
 */
using System.Text.Json.Serialization;

namespace SelreRio.Core.Models;

public class BaseFeed
{
    /// <summary>
    /// Defaults to the moment of construction, so a feed read from JSON without "fetchedAt" keeps
    /// the time it was deserialized.
    /// </summary>
    [JsonPropertyName("fetchedAt")]
    public DateTime FetchedAt { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("source")]
    public string Source { get; set; } = string.Empty;
}

public class ActiveEventDetail
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("category")]
    public string Category { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("startDate")]
    public string StartDate { get; set; } = string.Empty;

    [JsonPropertyName("endDate")]
    public string EndDate { get; set; } = string.Empty;

    [JsonPropertyName("isActive")]
    public bool IsActive { get; set; }
}

/// <summary>
/// No caller reads a field of the daily ops entry or the Minerva feed yet.
/// </summary>
public class DailyOpsDetail
{
}

public class MinervaFeed : BaseFeed
{
}

/// <summary>
/// The offline cache of every feed, written by NewsFeedService.SaveCache.
/// </summary>
public class FeedCacheContainer
{
    /// <summary>
    /// Has no default, so it stays DateTime.MinValue unless set.
    /// </summary>
    [JsonPropertyName("cachedAt")]
    public DateTime CachedAt { get; set; }

    [JsonPropertyName("nukeCodes")]
    public NukeCodesFeed? NukeCodes { get; set; }

    [JsonPropertyName("dailyOps")]
    public DailyOpsFeed? DailyOps { get; set; }

    [JsonPropertyName("minerva")]
    public MinervaFeed? Minerva { get; set; }

    [JsonPropertyName("season")]
    public ScoreSeasonFeed? Season { get; set; }

    [JsonPropertyName("activeEvents")]
    public ActiveEventsFeed? ActiveEvents { get; set; }
}
