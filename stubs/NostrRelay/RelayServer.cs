// Stand-in for a Nostr relay, for running and testing NostrRelayBridgeService on this machine.
// It speaks the part of the relay protocol the bridge uses: ["REQ", id, filter] subscribes (kinds
// and limit are honoured) and gets the stored events then ["EOSE", id]; ["EVENT", event] is
// stored, answered with ["OK", id, true, ""] and sent to every matching subscription. Events are
// kept in memory only.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NostrRelay;

public sealed class RelayServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<JsonNode> _events = new();
    private readonly List<(WebSocket Socket, string Id, JsonNode Filter)> _subscriptions = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public string Url { get; }

    public RelayServer(int port)
    {
        Url = $"ws://127.0.0.1:{port}/";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public static async Task Main(string[] args)
    {
        using var relay = new RelayServer(args.Length > 0 ? int.Parse(args[0]) : 7447);
        relay.Start();
        Console.WriteLine($"Nostr relay stand-in listening on {relay.Url}");
        await Task.Delay(Timeout.Infinite);
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch { break; }
                if (!context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 426;
                    context.Response.Close();
                    continue;
                }
                var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                _ = Task.Run(() => ServeAsync(socket));
            }
        });
    }

    private async Task ServeAsync(WebSocket socket)
    {
        var buffer = new byte[8192];
        var message = new List<byte>();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.AddRange(buffer.Take(result.Count));
                if (!result.EndOfMessage) continue;
                await HandleAsync(socket, JsonNode.Parse(Encoding.UTF8.GetString(message.ToArray())) as JsonArray);
                message.Clear();
            }
        }
        catch (Exception ex) when (ex is WebSocketException or JsonException)
        {
        }
        lock (_subscriptions) _subscriptions.RemoveAll(s => s.Socket == socket);
    }

    private async Task HandleAsync(WebSocket socket, JsonArray? frame)
    {
        // Here a CLOSE frame falls through and leaves the subscription open, unlike a NIP-01
        // relay, which ends it.
        switch (frame?[0]?.GetValue<string>())
        {
            case "REQ":
                var id = frame[1]!.GetValue<string>();
                // Only the first filter is read, although NIP-01 allows several in one REQ.
                var filter = frame.Count > 2 ? frame[2]!.DeepClone() : new JsonObject();
                lock (_subscriptions) _subscriptions.Add((socket, id, filter));
                List<JsonNode> stored;
                lock (_events) stored = _events.Where(e => Matches(filter, e)).ToList();
                var limit = filter["limit"]?.GetValue<int>() ?? stored.Count;
                foreach (var e in stored.TakeLast(limit)) await SendAsync(socket, new JsonArray("EVENT", id, e.DeepClone()));
                await SendAsync(socket, new JsonArray("EOSE", id));
                break;
            case "EVENT":
                var evt = frame[1]!.DeepClone();
                // Any event is stored and acknowledged with true, without the id and signature
                // checks a NIP-01 relay makes.
                lock (_events) _events.Add(evt);
                await SendAsync(socket, new JsonArray("OK", evt["id"]?.GetValue<string>(), true, ""));
                List<(WebSocket Socket, string Id, JsonNode Filter)> targets;
                lock (_subscriptions) targets = _subscriptions.Where(s => Matches(s.Filter, evt)).ToList();
                foreach (var target in targets) await SendAsync(target.Socket, new JsonArray("EVENT", target.Id, evt.DeepClone()));
                break;
        }
    }

    /// <summary>
    /// Only kinds is tested. ids, authors, since, until and tag filters are ignored here, so every
    /// event passes them, unlike a NIP-01 relay.
    /// </summary>
    private static bool Matches(JsonNode filter, JsonNode evt) =>
        filter["kinds"] is not JsonArray kinds || kinds.Any(k => k!.GetValue<int>() == evt["kind"]!.GetValue<int>());

    private async Task SendAsync(WebSocket socket, JsonArray frame)
    {
        var bytes = Encoding.UTF8.GetBytes(frame.ToJsonString());
        await _sendLock.WaitAsync();
        try
        {
            if (socket.State == WebSocketState.Open) await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public void Dispose()
    {
        _listener.Close();
    }
}
