/*
 * Runs a local HTTP server that serves, from memory, a catalogue of mod entries as JSON and each
 * entry's archive bytes for download. The constructor seeds three entries with generated archives
 * and their SHA-256 hashes, and AddMod adds more. Start opens an HttpListener on the loopback base
 * URL. A background loop then hands each request to ProcessRequestAsync without awaiting it. Stop,
 * also used by Dispose, clears the running flag and closes the listener, which ends the loop.
 */
namespace SelreRio.Core.Services
{
    using System.Buffers;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using SelreRio.Core.Models;

public class SelreRioModServer : IDisposable
{
    private HttpListener? _listener;
    private bool _isRunning;
    public const string MaintainerEmail = "maintainer@modhub.example";

    public int Port { get; private set; }
    public string BaseUrl { get; private set; }
    public List<ModCatalogItem> Catalog { get; } = [];
    /// <summary>
    /// Keyed by catalogue id, ignoring case, so a download path's id matches in any letter case;
    /// InitializeDefaultMods and AddMod keep this map and Catalog in step.
    /// </summary>
    private readonly Dictionary<string, byte[]> _modBinaries = new(StringComparer.OrdinalIgnoreCase);

    public SelreRioModServer(int port = 5055)
    {
        Port = port;
        // The trailing slash is required for an HttpListener prefix, and download URLs are built
        // by appending a relative path to it.
        BaseUrl = $"http://127.0.0.1:{Port}/";
        InitializeDefaultMods();
    }

    private void InitializeDefaultMods()
    {
        // 1. High-Res Textures & Environment (BASE)
        byte[] baseData = CreateValidBa2Package("base_textures.dds");
        // The hash is taken from the exact bytes stored next, so a client can check a download
        // against the catalogue's Sha256.
        string baseHash = ComputeSha256(baseData);
        _modBinaries["mod-base-01"] = baseData;
        Catalog.Add(new ModCatalogItem
        {
            Id = "mod-base-01",
            Title = "High-Res Wasteland Base Textures",
            Description = "High resolution texture pack for Fallout 76 base game environment.",
            Category = "Base",
            Version = "1.0.0",
            Author = MaintainerEmail,
            DownloadUrl = BaseUrl + "api/mods/download/mod-base-01",
            Sha256 = baseHash,
            Tags = new() { "BASE" }
        });

        // 2. Performance & FPS Booster (OPTIMAL)
        byte[] optData = CreateValidBa2Package("perf_tweak.ini");
        string optHash = ComputeSha256(optData);
        _modBinaries["mod-opt-01"] = optData;
        Catalog.Add(new ModCatalogItem
        {
            Id = "mod-opt-01",
            Title = "Optimal Stutter & FPS Booster",
            Description = "Curated optimization mod resolving micro-stuttering and improving frame rate.",
            Category = "Optimal",
            Version = "2.1.0",
            Author = MaintainerEmail,
            DownloadUrl = BaseUrl + "api/mods/download/mod-opt-01",
            Sha256 = optHash,
            Tags = new() { "OPTIMAL" }
        });

        // 3. Tactical HUD & UI Overhaul (F76+)
        byte[] f76plusData = CreateValidBa2Package("f76plus_hud.swf");
        string f76plusHash = ComputeSha256(f76plusData);
        _modBinaries["mod-f76plus-01"] = f76plusData;
        Catalog.Add(new ModCatalogItem
        {
            Id = "mod-f76plus-01",
            Title = "F76+ Tactical Raid HUD & UI Overhaul",
            Description = "Advanced HUD overlay with custom markers, nuke timers, and team trackers.",
            Category = "F76+",
            Version = "3.0.5",
            Author = MaintainerEmail,
            DownloadUrl = BaseUrl + "api/mods/download/mod-f76plus-01",
            Sha256 = f76plusHash,
            Tags = new() { "F76PLUS" }
        });
    }

    /// <summary>
    /// Builds a small in-memory archive: a 24-byte header (4-byte tag, uint32, 4-byte tag, uint32,
    /// uint64), then a length-prefixed UTF-8 entry name and a fixed text payload, all little-endian
    /// via BinaryWriter. For "perf_tweak.ini" that is 24 + 2 + 14 bytes before the payload.
    /// </summary>
    public static byte[] CreateValidBa2Package(string sampleEntryName)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.ASCII);

        // Write BA2 Header:
        // Magic: "BTDX"
        bw.Write(Encoding.ASCII.GetBytes("BTDX"));
        // Format Version: 1 (uint32)
        bw.Write((uint)1);
        // Game ID: "GNRL" (Fallout 4 / Creation Engine magic)
        bw.Write(Encoding.ASCII.GetBytes("GNRL"));
        // File Count: 1 (uint32)
        bw.Write((uint)1);
        // File Table Offset: 24 (uint64) - directly after header
        bw.Write((ulong)24);

        // Write a raw sample file entry
        byte[] entryNameBytes = Encoding.UTF8.GetBytes(sampleEntryName);
        // The prefix counts UTF-8 bytes, not characters, so a reader can skip the name exactly.
        bw.Write((ushort)entryNameBytes.Length);
        bw.Write(entryNameBytes);

        // Write dummy content payload
        bw.Write(Encoding.UTF8.GetBytes("\n[SelreRioModServer Data Payload]"));

        return ms.ToArray();
    }

    public static string ComputeSha256(byte[] data)
    {
        using var sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(data);
        // Gives lower-case hex, 64 characters for the 32-byte digest.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public void AddMod(ModCatalogItem mod, byte[] ba2Binary)
    {
        // Any Sha256 already on the item is overwritten with the hash of the bytes actually
        // served. Reusing an id replaces its stored bytes but adds another catalogue entry.
        mod.Sha256 = ComputeSha256(ba2Binary);
        _modBinaries[mod.Id] = ba2Binary;
        Catalog.Add(mod);
    }

    public void Start()
    {
        // A second call while running is ignored.
        if (_isRunning) return;

        _listener = new HttpListener();
        _listener.Prefixes.Add(BaseUrl);
        // If the prefix cannot be bound this throws before the flag is set, leaving the server not
        // running.
        _listener.Start();
        _isRunning = true;

        Task.Run(ListenLoopAsync);
    }

    private async Task ListenLoopAsync()
    {
        while (_isRunning && _listener != null && _listener.IsListening)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                // Not awaited, so a slow download does not hold up accepting the next request.
                _ = ProcessRequestAsync(context);
            }
            catch
            {
                // Stopping the listener makes GetContextAsync throw, and with the flag already
                // false the loop exits; other errors just go round to accept again.
                if (!_isRunning) break;
            }
        }
    }

    private async Task ProcessRequestAsync(HttpListenerContext context)
    {
        try
        {
            var request = context.Request;
            var response = context.Response;

            // Add maintainer header
            response.Headers.Add("Maintainer", MaintainerEmail);

            // Only the path is matched, so the query string and the HTTP method play no part in
            // routing.
            string path = request.Url?.AbsolutePath ?? "";

            if (string.Equals(path, "/api/mods/catalog", StringComparison.OrdinalIgnoreCase))
            {
                response.ContentType = "application/json; charset=utf-8";
                response.StatusCode = 200;

                var resp = new ModCatalogResponse
                {
                    Maintainer = MaintainerEmail,
                    Mods = Catalog
                };

                // Catalog is the live list, so entries added after Start appear in later
                // responses.
                string jsonStr = System.Text.Json.JsonSerializer.Serialize(resp, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true
                });

                byte[] buffer = Encoding.UTF8.GetBytes(jsonStr);
                response.ContentLength64 = buffer.Length;
                await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
            }
            else if (path.StartsWith("/api/mods/download/", StringComparison.OrdinalIgnoreCase))
            {
                // Everything after the prefix is the id, so "/api/mods/download/mod-opt-01" gives
                // "mod-opt-01".
                string modId = path.Substring("/api/mods/download/".Length).Trim();
                if (_modBinaries.TryGetValue(modId, out byte[]? ba2Data))
                {
                    response.ContentType = "application/octet-stream";
                    response.Headers.Add("Content-Disposition", $"attachment; filename=\"{modId}.ba2\"");
                    response.StatusCode = 200;
                    response.ContentLength64 = ba2Data.Length;
                    await response.OutputStream.WriteAsync(ba2Data, 0, ba2Data.Length);
                }
                else
                {
                    response.StatusCode = 404;
                }
            }
            else
            {
                response.StatusCode = 404;
            }

            // Closing sends the response, and the catch below also closes it, so a failed request
            // still ends its connection.
            response.Close();
        }
        catch
        {
            try { context.Response.Close(); } catch { }
        }
    }

    public void Stop()
    {
        // The flag is cleared before the listener stops, so the accept loop treats the resulting
        // exception as shutdown rather than retrying.
        _isRunning = false;
        try
        {
            _listener?.Stop();
            _listener?.Close();
        }
        catch { }
        _listener = null;
    }

    public void Dispose()
    {
        Stop();
    }
}
}
