/*
 * JSON shape of one mod hub catalog entry, which ModService uses to name, download and check an
 * archive, plus the plain news item that PatchNotesService builds from the RSS feed.
 */
using System.Text.Json.Serialization;

namespace SelreRio.Core.Models;

public class ModCatalogItem
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("category")]
    public string Category { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("author")]
    public string Author { get; set; } = string.Empty;

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = string.Empty;

    /// <summary>
    /// ModService passes null here on to the checksum check as an empty string.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    [JsonPropertyName("tags")]
    public List<string> Tags { get; set; } = new();

    [JsonPropertyName("isMustHave")]
    public bool IsMustHave { get; set; }

    /// <summary>
    /// The archive name in the Data folder; empty means "{Id}.ba2".
    /// </summary>
    [JsonPropertyName("fileName")]
    public string? FileName { get; set; }
}

public class F76NewsItem
{
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// Either "yyyy-MM-dd HH:mm" when the feed's pubDate parses, or that raw pubDate text.
    /// </summary>
    public string PostTime { get; set; } = string.Empty;
    /// <summary>
    /// Feed description with tags replaced, entities decoded and whitespace runs collapsed to
    /// single spaces.
    /// </summary>
    public string CleanBody { get; set; } = string.Empty;
}
