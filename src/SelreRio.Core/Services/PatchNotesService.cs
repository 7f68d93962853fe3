/*
 * Fetches the RSS XML through IHttpClientService and flattens every "item" element into an
 * F76NewsItem. An optional time window filters on pubDate. HTML in descriptions is reduced to
 * plain text.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SelreRio.Core.Models;

namespace SelreRio.Core.Services;

public interface IHttpClientService
{
    Task<string> GetRssFeedXmlAsync();
}

public interface IPatchNotesService
{
    Task<List<F76NewsItem>> FetchPatchNotesAsync(TimeSpan? window);
}

/// <summary>
/// Fetches the RSS 2.0 news feed named by AppConfig.NewsFeedUrl.
/// </summary>
public class HttpClientService : IHttpClientService
{
    private readonly HttpClient _httpClient;
    private readonly ConfigManager _configManager;

    public HttpClientService(HttpClient httpClient, ConfigManager configManager)
    {
        _httpClient = httpClient;
        _configManager = configManager;
    }

    /// <summary>
    /// The address is read on each call, so a changed NewsFeedUrl applies to the next fetch.
    /// </summary>
    public Task<string> GetRssFeedXmlAsync() => _httpClient.GetStringAsync(_configManager.CurrentConfig.NewsFeedUrl);
}

/// <summary>
/// Turns the feed's items into F76NewsItems; with a window, only items published within it of now.
/// </summary>
public class PatchNotesService : IPatchNotesService
{
    private readonly IHttpClientService _httpClientService;

    public PatchNotesService(IHttpClientService httpClientService)
    {
        _httpClientService = httpClientService;
    }

    public async Task<List<F76NewsItem>> FetchPatchNotesAsync(TimeSpan? window)
    {
        // Malformed XML throws out of this method; there is no partial result.
        var feed = XDocument.Parse(await _httpClientService.GetRssFeedXmlAsync());
        var items = new List<F76NewsItem>();
        foreach (var item in feed.Descendants("item"))
        {
            var pubDate = (string?)item.Element("pubDate") ?? string.Empty;
            var hasDate = DateTimeOffset.TryParse(pubDate, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var published);
            // Items whose date does not parse are kept even with a window. With a 7-day window, a
            // parsed item from 8 days ago is dropped.
            if (window.HasValue && hasDate && published < DateTimeOffset.UtcNow - window.Value) continue;

            var html = (string?)item.Element("description") ?? string.Empty;
            items.Add(new F76NewsItem
            {
                Title = ((string?)item.Element("title") ?? string.Empty).Trim(),
                PostTime = hasDate ? published.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : pubDate,
                CleanBody = Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " ")), @"\s+", " ").Trim()
            });
        }
        return items;
    }
}
