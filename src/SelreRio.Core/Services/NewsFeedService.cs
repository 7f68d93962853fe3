/*
 * Fetches five typed JSON feeds over HTTPS and keeps the last good copy of each in one shared JSON
 * cache file under the user's home folder. Every public Fetch method calls
 * FetchRawWithFallbackAsync, which tries the primary URL and then the secondary mirror, and sets
 * the shared IsOffline and StatusMessage properties. On success the method deserializes the body
 * and updates its own section through a LoadCache/SaveCache read-modify-write. If both endpoints
 * fail or the body is unusable, it serves the cached section instead, and the season and events
 * methods fall back further to built-in sample data.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using SelreRio.Core.Models;
using SelreRio.Core.Exceptions;

namespace SelreRio.Core.Services;

public class NewsFeedService
{
    public string BaseFeedUrl { get; set; } =
        "https://raw.githubusercontent.com/example-owner/76Feed/main/public/";

    public string PrimaryFeedUrl { get; set; } =
        "https://raw.githubusercontent.com/example-owner/76Feed/main/public/";

    public string SecondaryFeedUrl { get; set; } = "https://cdn.feeds.example/feed/";

    private readonly HttpClient _httpClient;

    /// <summary>
    /// Written on every fetch path. It becomes false after either endpoint answers and true when
    /// both fail or when a Fetch method falls back to the cache.
    /// </summary>
    public bool IsOffline { get; private set; }
    public string StatusMessage { get; private set; } = "Ready";

    /// <summary>
    /// Uses the supplied HttpClient when one is given. Otherwise the service creates its own and
    /// keeps it for its lifetime.
    /// </summary>
    public NewsFeedService(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient();
    }

    /// <summary>
    /// Builds &lt;home&gt;/.config/selrerio/cache/feed_cache.json, for example
    /// /home/u/.config/selrerio/cache/feed_cache.json. It is static and needs no instance state.
    /// </summary>
    public static string GetCacheFilePath()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // GetFolderPath returns an empty string when the folder is not available, and
        // ApplicationData is then used as the base instead.
        if (string.IsNullOrEmpty(home))
        {
            home = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }
        string configDir = Path.Combine(home, ".config", "selrerio", "cache");
        return Path.Combine(configDir, "feed_cache.json");
    }

    private void EnforceHttps(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            throw new NewsFeedException("Security", $"HTTPS enforcement error: URL '{url}' must use https:// protocol.");
        }
    }

    /// <summary>
    /// Never throws. A missing file, an unreadable file, malformed JSON or a literal JSON null all
    /// yield a fresh empty container, and read or parse errors are logged as warnings.
    /// </summary>
    public FeedCacheContainer LoadCache()
    {
        try
        {
            string path = GetCacheFilePath();
            if (File.Exists(path))
            {
                string json = File.ReadAllText(path);
                var cache = JsonSerializer.Deserialize<FeedCacheContainer>(json);
                if (cache != null)
                {
                    return cache;
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("Error reading offline feed cache: " + ex.Message, "WARN");
        }

        return new FeedCacheContainer();
    }

    /// <summary>
    /// Failures are logged and swallowed, so a Fetch method still returns fresh data even when the
    /// cache cannot be written.
    /// </summary>
    public void SaveCache(FeedCacheContainer cache)
    {
        try
        {
            string path = GetCacheFilePath();
            string? dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // CachedAt is stamped on the whole container, so it records the last save of any
            // section. The offline status messages show this time even for a section that was
            // fetched earlier.
            cache.CachedAt = DateTime.UtcNow;
            string json = JsonSerializer.Serialize(cache, new JsonSerializerOptions { WriteIndented = true });

            // Atomic write: write to temp file first, then move/replace
            string tempPath = path + ".tmp." + Guid.NewGuid().ToString("N");
            // The GUID in the temp name keeps concurrent saves from sharing one temp file. The
            // overwrite move then replaces the cache in one step instead of leaving a half-written
            // feed_cache.json for LoadCache to reject.
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, path, overwrite: true);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("Error writing offline feed cache: " + ex.Message, "WARN");
        }
    }

    /// <summary>
    /// Returns the raw response body, or null once both endpoints have failed. It parses nothing
    /// and leaves deserialization and caching to the typed Fetch methods.
    /// </summary>
    private async Task<string?> FetchRawWithFallbackAsync(string fileName)
    {
        string primaryUrl = PrimaryFeedUrl.TrimEnd('/') + "/" + fileName.TrimStart('/');
        string secondaryUrl = SecondaryFeedUrl.TrimEnd('/') + "/" + fileName.TrimStart('/');

        // HTTPS Enforcement Check
        EnforceHttps(primaryUrl);

        // 1. Try Primary URL
        try
        {
            // Each endpoint call is wrapped in HttpRetryHelper with the arguments 2 and 200. Any
            // exception that escapes the helper moves control on to the mirror.
            string res = await HttpRetryHelper.ExecuteWithRetryAsync(async () =>
            {
                return await _httpClient.GetStringAsync(primaryUrl);
            }, 2, 200);
            IsOffline = false;
            StatusMessage = "Connected (Live 76Feed)";
            return res;
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log($"Primary feed endpoint failed for '{fileName}': {ex.Message}. Trying secondary mirror.", "WARN");
        }

        // 2. Try Secondary URL
        try
        {
            EnforceHttps(secondaryUrl);
            string res = await HttpRetryHelper.ExecuteWithRetryAsync(async () =>
            {
                return await _httpClient.GetStringAsync(secondaryUrl);
            }, 2, 200);
            IsOffline = false;
            StatusMessage = "Connected (Secondary Mirror)";
            return res;
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log($"Secondary mirror failed for '{fileName}': {ex.Message}.", "WARN");
        }

        // 3. Both failed -> Set Offline
        IsOffline = true;
        // Only the status is set here. The calling Fetch method decides which cached data, if any,
        // is served.
        StatusMessage = "Offline Mode - Serving Cached Data";
        return null;
    }

    /// <summary>
    /// A successful fetch replaces only the NukeCodes section of the cache and keeps the other
    /// sections as loaded. NewsFeedException from the primary URL's https check is rethrown. Other
    /// errors, including a JsonException from a malformed body, are logged and lead to the cache.
    /// </summary>
    public async Task<NukeCodesFeed?> FetchNukeCodesAsync()
    {
        try
        {
            string? json = await FetchRawWithFallbackAsync("nukecodes.json");
            if (json != null)
            {
                var feed = JsonSerializer.Deserialize<NukeCodesFeed>(json);
                // A body that is the JSON literal null deserializes to null and falls through to
                // the offline branch, even though the network request succeeded.
                if (feed != null)
                {
                    var cache = LoadCache();
                    cache.NukeCodes = feed;
                    SaveCache(cache);
                    return feed;
                }
            }
        }
        catch (NewsFeedException) { throw; }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("Error fetching NukeCodes: " + ex.Message, "WARN");
        }

        // Reached on every failure path. IsOffline is forced true here, overriding the false set
        // by a download whose body could not be used.
        IsOffline = true;
        var fallbackCache = LoadCache();
        // The status names the cache time when a cached section exists. Otherwise the method
        // returns null while the status says default data is served.
        StatusMessage = fallbackCache.NukeCodes != null
            ? $"Offline Mode - Displaying Cached Data (Cached {fallbackCache.CachedAt:g})"
            : "Offline Mode - Serving Default Data";
        return fallbackCache.NukeCodes;
    }

    /// <summary>
    /// Same fetch, cache and fallback sequence as FetchNukeCodesAsync, using dailyops.json and the
    /// DailyOps section. It returns null when nothing is cached.
    /// </summary>
    public async Task<DailyOpsFeed?> FetchDailyOpsAsync()
    {
        try
        {
            string? json = await FetchRawWithFallbackAsync("dailyops.json");
            if (json != null)
            {
                var feed = JsonSerializer.Deserialize<DailyOpsFeed>(json);
                if (feed != null)
                {
                    var cache = LoadCache();
                    cache.DailyOps = feed;
                    SaveCache(cache);
                    return feed;
                }
            }
        }
        catch (NewsFeedException) { throw; }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("Error fetching DailyOps: " + ex.Message, "WARN");
        }

        IsOffline = true;
        var fallbackCache = LoadCache();
        StatusMessage = fallbackCache.DailyOps != null
            ? $"Offline Mode - Displaying Cached Data (Cached {fallbackCache.CachedAt:g})"
            : "Offline Mode - Serving Default Data";
        return fallbackCache.DailyOps;
    }

    /// <summary>
    /// Same sequence for minerva.json and the Minerva section, returning null when there is no
    /// cached copy.
    /// </summary>
    public async Task<MinervaFeed?> FetchMinervaAsync()
    {
        try
        {
            string? json = await FetchRawWithFallbackAsync("minerva.json");
            if (json != null)
            {
                var feed = JsonSerializer.Deserialize<MinervaFeed>(json);
                if (feed != null)
                {
                    var cache = LoadCache();
                    cache.Minerva = feed;
                    SaveCache(cache);
                    return feed;
                }
            }
        }
        catch (NewsFeedException) { throw; }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("Error fetching Minerva: " + ex.Message, "WARN");
        }

        IsOffline = true;
        var fallbackCache = LoadCache();
        StatusMessage = fallbackCache.Minerva != null
            ? $"Offline Mode - Displaying Cached Data (Cached {fallbackCache.CachedAt:g})"
            : "Offline Mode - Serving Default Data";
        return fallbackCache.Minerva;
    }

    /// <summary>
    /// Follows the shared fetch and cache sequence for season.json but never returns null. With no
    /// cached Season it builds a sample feed.
    /// </summary>
    public async Task<ScoreSeasonFeed?> FetchSeasonProgressAsync()
    {
        try
        {
            string? json = await FetchRawWithFallbackAsync("season.json");
            if (json != null)
            {
                var feed = JsonSerializer.Deserialize<ScoreSeasonFeed>(json);
                if (feed != null)
                {
                    var cache = LoadCache();
                    cache.Season = feed;
                    SaveCache(cache);
                    return feed;
                }
            }
        }
        catch (NewsFeedException) { throw; }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("Error fetching SeasonProgress: " + ex.Message, "WARN");
        }

        IsOffline = true;
        var fallbackCache = LoadCache();
        if (fallbackCache.Season != null)
        {
            StatusMessage = $"Offline Mode - Displaying Cached Data (Cached {fallbackCache.CachedAt:g})";
            return fallbackCache.Season;
        }

        StatusMessage = "Offline Mode - Serving Default Data";
        // The sample is built fresh on every call and never written to the cache, so the next
        // successful fetch is the first value stored. Its Source value marks it as the fallback.
        return new ScoreSeasonFeed
        {
            SeasonNumber = 18,
            Title = "Country Roads: West Virginia Stories",
            Description = "Complete S.C.O.R.E. daily and weekly challenges to unlock exclusive Fallout 76 rewards!",
            CurrentRank = 64,
            MaxRank = 100,
            StartDate = "2026-06-01",
            EndDate = "2026-09-01",
            DaysRemaining = 42,
            FetchedAt = DateTime.UtcNow,
            Source = "76Feed Cache Fallback"
        };
    }

    /// <summary>
    /// Like FetchSeasonProgressAsync, this falls back from events.json to the cached ActiveEvents
    /// section and then to a built-in two-event sample, so it never returns null.
    /// </summary>
    public async Task<ActiveEventsFeed?> FetchActiveEventsAsync()
    {
        try
        {
            string? json = await FetchRawWithFallbackAsync("events.json");
            if (json != null)
            {
                var feed = JsonSerializer.Deserialize<ActiveEventsFeed>(json);
                if (feed != null)
                {
                    var cache = LoadCache();
                    cache.ActiveEvents = feed;
                    SaveCache(cache);
                    return feed;
                }
            }
        }
        catch (NewsFeedException) { throw; }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("Error fetching ActiveEvents: " + ex.Message, "WARN");
        }

        IsOffline = true;
        var fallbackCache = LoadCache();
        if (fallbackCache.ActiveEvents != null)
        {
            StatusMessage = $"Offline Mode - Displaying Cached Data (Cached {fallbackCache.CachedAt:g})";
            return fallbackCache.ActiveEvents;
        }

        StatusMessage = "Offline Mode - Serving Default Data";
        // The sample is not cached, and its IsActive flags are fixed values that are not derived
        // from the dates or the current time.
        return new ActiveEventsFeed
        {
            Events = new List<ActiveEventDetail>
            {
                new ActiveEventDetail
                {
                    Name = "Double S.C.O.R.E. Weekend",
                    Category = "Seasonal Event",
                    Description = "Earn 2x S.C.O.R.E. points for all daily challenges!",
                    StartDate = "2026-07-20",
                    EndDate = "2026-07-24",
                    IsActive = true
                },
                new ActiveEventDetail
                {
                    Name = "Mutfruit Madness & Scrip Surplus",
                    Category = "Vendor Discount",
                    Description = "Purveyor Murmrgh 25% Mystery Pick and doubled Legendary Scrip limit.",
                    StartDate = "2026-07-22",
                    EndDate = "2026-07-28",
                    IsActive = false
                }
            },
            FetchedAt = DateTime.UtcNow,
            Source = "76Feed Cache Fallback"
        };
    }
}
