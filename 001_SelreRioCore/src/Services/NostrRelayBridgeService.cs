using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SelreRio.Core.Crypto;

namespace SelreRio.Core.Services
{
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
        private readonly SelreRio.Core.Crypto.NostrIdentity _identity;
        private ClientWebSocket _webSocket;
        private ConcurrentDictionary<string, List<NostrMessage>> _channelMessages = new();

        public NostrRelayBridgeService(SelreRio.Core.Crypto.NostrIdentity identity)
        {
            _identity = identity;
            _webSocket = new ClientWebSocket();
        }

        public async Task StartAsync(CancellationToken ct = default)
        {
            try
            {
                await _webSocket.ConnectAsync(new Uri("ws://203.0.113.41"), ct);
                _ = ReceiveLoopAsync(ct);
                await SubscribeAsync(ct);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Nostr connection error: " + ex.Message);
            }
        }

        private async Task SubscribeAsync(CancellationToken ct)
        {
            var filters = new { kinds = new[] { 1 }, limit = 50 };
            var reqMsg = JsonSerializer.Serialize(new object[] { "REQ", "f76-sub", filters });
            await SendStringAsync(reqMsg, ct);
        }

        private async Task ReceiveLoopAsync(CancellationToken ct)
        {
            var buffer = new byte[4096];
            while (_webSocket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    var json = Encoding.UTF8.GetString(buffer, 0, result.Count);
                }
            }
        }

        private async Task SendStringAsync(string data, CancellationToken ct)
        {
            var bytes = Encoding.UTF8.GetBytes(data);
            await _webSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
        }

        public IEnumerable<NostrMessage> GetMessages(string channel)
        {
            if (_channelMessages.TryGetValue(channel, out var msgs)) return msgs.TakeLast(10);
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
                tags = new[] { new[] { "t", "f76-" + channel } }
            };
            msg.sig = "dummy_sig";

            var eventMsg = JsonSerializer.Serialize(new object[] { "EVENT", msg });
            await SendStringAsync(eventMsg, CancellationToken.None);

            if (!_channelMessages.ContainsKey(channel))
                _channelMessages[channel] = new List<NostrMessage>();

            _channelMessages[channel].Add(msg);
        }
    }
}
