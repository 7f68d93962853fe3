/*
 * Bridges chat channels onto a Nostr relay over one WebSocket. StartAsync connects, starts a
 * background receive loop and sends a REQ subscription for kind-1 events. The loop reassembles
 * text frames and hands each one to StoreReceivedEvent, which files EVENT payloads by their f76-
 * topic tag. PublishAsync builds a signed kind-1 event, sends it and stores it locally, and
 * GetMessages reads the same per-channel store that the receive loop fills concurrently. Sending
 * needs the socket opened by StartAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SelreRio.Core.Crypto;

namespace SelreRio.Core.Services
{
    /// <summary>
    /// The property names are lowercase to match the Nostr event field names, because they are
    /// serialized and deserialized with default System.Text.Json options and no renaming.
    /// </summary>
    public class NostrMessage
    {
        public string id { get; set; } = string.Empty;
        public string pubkey { get; set; } = string.Empty;
        public long created_at { get; set; }
        public int kind { get; set; }
        public string[][] tags { get; set; } = Array.Empty<string[]>();
        public string content { get; set; } = string.Empty;
        public string sig { get; set; } = string.Empty;
    }

    public class NostrRelayBridgeService
    {
        private readonly NostrIdentity _identity;
        private ClientWebSocket _webSocket;
        /// <summary>
        /// Maps a channel name, without the f76- prefix, to its events in arrival order. Each list
        /// is locked on its own because the receive loop and callers reach it from different
        /// threads.
        /// </summary>
        private ConcurrentDictionary<string, List<NostrMessage>> _channelMessages = new();
        private readonly string _relayUrl;
        private const string ChannelTagPrefix = "f76-";

        public NostrRelayBridgeService(NostrIdentity identity, string relayUrl)
        {
            _identity = identity;
            _relayUrl = relayUrl;
            _webSocket = new ClientWebSocket();
        }

        public async Task StartAsync(CancellationToken ct = default)
        {
            try
            {
                await _webSocket.ConnectAsync(new Uri(_relayUrl), ct);
                // The loop is not awaited, so StartAsync returns once the subscription is sent.
                // The continuation runs only if the loop faults and prints the base exception. The
                // loop starts before SubscribeAsync, so a reader is already running when the
                // relay's replies arrive.
                _ = ReceiveLoopAsync(ct).ContinueWith(t => Console.WriteLine("Nostr receive error: " + t.Exception!.GetBaseException().Message),
                    TaskContinuationOptions.OnlyOnFaulted);
                await SubscribeAsync(ct);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Nostr connection error: " + ex.Message);
                throw;
            }
        }

        private async Task SubscribeAsync(CancellationToken ct)
        {
            // Asks for the latest 50 kind-1 events under the subscription id f76-sub with no tag
            // filter. Events of all topics therefore arrive and are filtered by tag in
            // StoreReceivedEvent.
            var filters = new { kinds = new[] { 1 }, limit = 50 };
            var reqMsg = JsonSerializer.Serialize(new object[] { "REQ", "f76-sub", filters });
            await SendStringAsync(reqMsg, ct);
        }

        private async Task ReceiveLoopAsync(CancellationToken ct)
        {
            // A message larger than 4096 bytes arrives over several reads, and its bytes
            // accumulate in message until EndOfMessage.
            var buffer = new byte[4096];
            var message = new List<byte>();
            while (_webSocket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                message.AddRange(buffer.Take(result.Count));
                // Only complete text messages are parsed. A binary message is collected and then
                // dropped when the clear below runs at its end.
                if (result.MessageType == WebSocketMessageType.Text && result.EndOfMessage)
                {
                    var json = Encoding.UTF8.GetString(message.ToArray());
                    StoreReceivedEvent(json);
                }
                // Clearing at every EndOfMessage, whatever the message type, keeps the fragments
                // of one message from running into the next.
                if (result.EndOfMessage) message.Clear();
            }
        }

        /// <summary>
        /// Keeps a relay's ["EVENT", subscription, event] under the channel of its "f76-" tag.
        /// </summary>
        private void StoreReceivedEvent(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var frame = doc.RootElement;
                // Other relay frames such as EOSE or NOTICE are ignored, as is any array shorter
                // than three items. Only the event object at index 2 is read.
                if (frame.ValueKind != JsonValueKind.Array || frame.GetArrayLength() < 3 || frame[0].GetString() != "EVENT") return;

                var msg = frame[2].Deserialize<NostrMessage>();
                // Only the first matching t tag counts. The tags [["t","f76-trade"]] file the
                // event under channel trade, and events without an f76- tag are discarded.
                var channelTag = msg?.tags.FirstOrDefault(t => t.Length > 1 && t[0] == "t" && t[1].StartsWith(ChannelTagPrefix));
                if (msg != null && channelTag != null)
                {
                    AddMessage(channelTag[1].Substring(ChannelTagPrefix.Length), msg);
                }
            }
            catch (JsonException ex)
            {
                Console.WriteLine("Nostr relay sent malformed JSON: " + ex.Message);
            }
        }

        private void AddMessage(string channel, NostrMessage msg)
        {
            // GetOrAdd creates the list once per channel. The id check turns a duplicate into a
            // no-op, so an event the relay sends back after PublishAsync already stored it is not
            // kept twice.
            var msgs = _channelMessages.GetOrAdd(channel, _ => new List<NostrMessage>());
            lock (msgs)
            {
                if (!msgs.Any(m => m.id == msg.id)) msgs.Add(msg);
            }
        }

        /// <summary>
        /// The event id: lowercase hex SHA256 of [0, pubkey, created_at, kind, tags, content].
        /// </summary>
        private static string ComputeEventId(NostrMessage msg)
        {
            var serialized = JsonSerializer.Serialize(new object[] { 0, msg.pubkey, msg.created_at, msg.kind, msg.tags, msg.content },
                new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(serialized))).ToLowerInvariant();
        }

        private async Task SendStringAsync(string data, CancellationToken ct)
        {
            var bytes = Encoding.UTF8.GetBytes(data);
            await _webSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
        }

        public IEnumerable<NostrMessage> GetMessages(string channel)
        {
            if (_channelMessages.TryGetValue(channel, out var msgs))
            {
                // Returns a copy of at most the 10 newest events, taken under the list lock so
                // callers can enumerate it while the loop keeps adding. An unknown channel yields
                // an empty sequence.
                lock (msgs) return msgs.TakeLast(10).ToList();
            }
            return Array.Empty<NostrMessage>();
        }

        public async Task PublishAsync(string channel, string text)
        {
            var msg = new NostrMessage
            {
                pubkey = _identity.PublicKey,
                created_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                kind = 1,
                content = text,
                tags = new[] { new[] { "t", ChannelTagPrefix + channel } }
            };
            // The id must exist before signing because the signature is taken over it, and both
            // must be set before the event is serialized.
            msg.id = ComputeEventId(msg);
            msg.sig = _identity.Sign(msg.id);

            var eventMsg = JsonSerializer.Serialize(new object[] { "EVENT", msg });
            // Sent without a cancellation token. The event is stored locally only after the send
            // completes, so a failed send throws and leaves the store unchanged.
            await SendStringAsync(eventMsg, CancellationToken.None);

            AddMessage(channel, msg);
        }
    }
}
