/*
 * Checks a JSON endpoint for a newer release, then downloads a package and checks its SHA-256
 * hash. CheckForUpdatesAsync runs PerformCheckRequestAsync against the primary endpoint through
 * HttpRetryHelper. If that fails, it logs a warning, tries the secondary endpoint the same way,
 * and wraps a second failure in UpdateFailedException. A check reports an update only when the
 * remote version parses and is greater than CurrentVersion. DownloadUpdateAsync needs an https URL
 * and an expected hash. It streams the body to disk with progress reports, then runs
 * VerifyChecksum and deletes the file if the hash does not match.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using SelreRio.Core.Exceptions;

namespace SelreRio.Core.Services
{
    /// <summary>
    /// Shape of the release JSON, with each property bound to its lower-camel key; a key missing
    /// from the JSON leaves the default shown here.
    /// </summary>
    public class UpdateReleaseInfo
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = "1.1.0";
        
        [JsonPropertyName("releaseDate")]
        public DateTime ReleaseDate { get; set; } = DateTime.UtcNow;
        
        [JsonPropertyName("downloadUrl")]
        public string DownloadUrl { get; set; } = string.Empty;
        
        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = string.Empty;
        
        [JsonPropertyName("packageSize")]
        public long PackageSize { get; set; }
        
        [JsonPropertyName("changelog")]
        public string Changelog { get; set; } = string.Empty;
        
        [JsonPropertyName("channel")]
        public string Channel { get; set; } = "stable";

        /// <summary>
        /// Kept out of the JSON; returns null when Version is not a plain dotted number, so "1.1.0"
        /// gives 1.1.0 but "1.1.0-beta" gives null.
        /// </summary>
        [JsonIgnore]
        public System.Version? ParsedVersion
        {
            get
            {
                if (System.Version.TryParse(Version, out var ver))
                {
                    return ver;
                }
                return null;
            }
        }
    }

    /// <summary>
    /// Adds no members, so it has exactly the same JSON shape as its base.
    /// </summary>
    public class UpdateInfo : UpdateReleaseInfo
    {
    }

    public class AutoUpdaterService
    {
        /// <summary>
        /// Either injected or created in the constructor, and used by both the update check and the
        /// download.
        /// </summary>
        private readonly HttpClient _httpClient;
        public string UpdateEndpoint { get; set; } = "https://updates.example/api/update";
        public string SecondaryUpdateEndpoint { get; set; } = "https://mirror.updates.example/api/update";
        public string MaintainerContact { get; } = "maintainer@updates.example";
        /// <summary>
        /// The remote version is compared with this value, so a remote "1.0.1" counts as newer and
        /// "1.0.0" does not.
        /// </summary>
        public Version CurrentVersion { get; } = new Version(1, 0, 0);

        public AutoUpdaterService(HttpClient? httpClient = null)
        {
            _httpClient = httpClient ?? new HttpClient();
        }

        private static void EnforceHttps(string url)
        {
            if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateFailedException($"HTTPS enforcement error: Endpoint URL '{url}' must use https:// protocol.");
            }
        }

        public async Task<(bool IsUpdateAvailable, UpdateReleaseInfo? UpdateInfo)> CheckForUpdatesAsync()
        {
            // Runs outside the try, so a non-https primary endpoint throws at once and the
            // secondary endpoint is never tried.
            EnforceHttps(UpdateEndpoint);
            try
            {
                return await HttpRetryHelper.ExecuteWithRetryAsync(async () =>
                {
                    return await PerformCheckRequestAsync(UpdateEndpoint);
                }, 2, 200);
            }
            catch (Exception primaryEx)
            {
                // A primary failure is only logged here; control falls through to the secondary
                // endpoint.
                DiagnosticLogger.Log($"Primary update check at '{UpdateEndpoint}' failed: {primaryEx.Message}. Trying secondary mirror.", "WARN");
            }

            try
            {
                // Runs inside the try, so a bad secondary URL is reported through the combined
                // message below.
                EnforceHttps(SecondaryUpdateEndpoint);
                return await HttpRetryHelper.ExecuteWithRetryAsync(async () =>
                {
                    return await PerformCheckRequestAsync(SecondaryUpdateEndpoint);
                }, 2, 200);
            }
            catch (Exception secondaryEx)
            {
                // The inner exception carries only the secondary failure; the primary error
                // survives only in the log.
                throw new UpdateFailedException($"Failed to check for updates at primary ('{UpdateEndpoint}') and secondary ('{SecondaryUpdateEndpoint}'): {secondaryEx.Message}", secondaryEx);
            }
        }

        /// <summary>
        /// A non-success status throws from EnsureSuccessStatusCode, which lets the retry helper
        /// and the fallback react. When no newer version is found, the parsed info is still
        /// returned with false. It is null if the body is the JSON literal null.
        /// </summary>
        private async Task<(bool IsUpdateAvailable, UpdateReleaseInfo? UpdateInfo)> PerformCheckRequestAsync(string endpointUrl)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, endpointUrl);
            request.Headers.Add("User-Agent", $"SelreRioSuite/{CurrentVersion} ({MaintainerContact})");

            var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var jsonResponse = await response.Content.ReadAsStringAsync();
            var info = JsonSerializer.Deserialize<UpdateReleaseInfo>(jsonResponse);

            if (info != null && Version.TryParse(info.Version, out var remoteVersion))
            {
                if (remoteVersion > CurrentVersion)
                {
                    return (true, info);
                }
            }

            return (false, info);
        }

        /// <summary>
        /// Streams the whole file through SHA-256 and returns 64 lowercase hex characters.
        /// </summary>
        public static string ComputeSha256(string filePath)
        {
            if (!File.Exists(filePath)) throw new FileNotFoundException("File not found for SHA256 calculation.", filePath);

            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead(filePath);
            var hashBytes = sha256.ComputeHash(stream);
            return Convert.ToHexString(hashBytes).ToLowerInvariant();
        }

        /// <summary>
        /// Returns false rather than throwing when the expected hash is blank or the file is
        /// missing. It trims both sides and compares without case, so an uppercase hash in the
        /// manifest still matches.
        /// </summary>
        public bool VerifyChecksum(string filePath, string expectedSha256)
        {
            if (string.IsNullOrWhiteSpace(expectedSha256)) return false;
            if (!File.Exists(filePath)) return false;

            var actualHash = ComputeSha256(filePath).Trim();
            return string.Equals(actualHash, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Validation order: empty URL, then non-https, then missing checksum; each throws
        /// UpdateFailedException before any network call.
        /// </summary>
        public async Task<bool> DownloadUpdateAsync(string downloadUrl, string destinationFilePath, IProgress<double>? progress = null, string? expectedSha256 = null)
        {
            if (string.IsNullOrWhiteSpace(downloadUrl)) throw new UpdateFailedException("Download URL cannot be empty.");
            EnforceHttps(downloadUrl);
            if (string.IsNullOrWhiteSpace(expectedSha256)) throw new UpdateFailedException($"No SHA256 checksum was provided for the update package at '{downloadUrl}'.");

            try
            {
                bool success = await HttpRetryHelper.ExecuteWithRetryAsync(async () =>
                {
                    // ResponseHeadersRead lets the body be read as a stream instead of buffered
                    // whole, which is what allows per-chunk progress.
                    using var response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();

                    var totalBytes = response.Content.Headers.ContentLength;
                    var destDir = Path.GetDirectoryName(destinationFilePath);
                    if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                    }

                    using var contentStream = await response.Content.ReadAsStreamAsync();
                    // FileMode.Create truncates an existing file, so each retry attempt writes
                    // from an empty file.
                    using var fileStream = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);
                    
                    var buffer = new byte[8192];
                    long totalRead = 0;
                    int bytesRead;

                    while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                        totalRead += bytesRead;

                        // Progress is reported only when Content-Length is known and positive;
                        // 4096 of 8192 bytes reports 50. The final report of 100 is sent either
                        // way.
                        if (totalBytes.HasValue && totalBytes.Value > 0)
                        {
                            var progressPercentage = (double)totalRead / totalBytes.Value * 100;
                            progress?.Report(progressPercentage);
                        }
                    }

                    progress?.Report(100);
                    return true;
                }, 3, 300);

                // The lambda only returns true, so the hash is checked once after a complete
                // download.
                if (success)
                {
                    if (!VerifyChecksum(destinationFilePath, expectedSha256))
                    {
                        // Removes the mismatched file so a bad package is not left at the
                        // destination; a failed delete is ignored.
                        if (File.Exists(destinationFilePath))
                        {
                            try { File.Delete(destinationFilePath); } catch { }
                        }
                        throw new UpdateFailedException($"SHA256 checksum verification failed for '{destinationFilePath}'. Expected: {expectedSha256}");
                    }
                }

                return success;
            }
            catch (UpdateFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new UpdateFailedException($"Failed to download update from '{downloadUrl}': {ex.Message}", ex);
            }
        }
    }
}
