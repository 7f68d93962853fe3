/*
 * Holds one release binary's JSON record, with JsonPropertyName attributes mapping the camelCase
 * keys onto the properties. Absent strings stay empty and an absent packageSize stays 0.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace SelreRio.Core.Services;

public class ReleaseBinaryInfo
{
    [JsonPropertyName("platform")]
    public string Platform { get; set; } = string.Empty;

    [JsonPropertyName("fileName")]
    public string FileName { get; set; } = string.Empty;

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("packageSize")]
    public long PackageSize { get; set; }
}
