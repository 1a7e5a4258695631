// Stand-in for Kick's chat websocket server (a Pusher protocol subset), used by the example and the tests. Not Kick's server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace KickServer
{
    /// <summary>
    /// Accepts websocket clients on http://127.0.0.1:port/ (any path), lets them subscribe to
    /// channels and pushes chat messages to the subscribers of a chatroom.
    /// </summary>
    public class KickChatServer
    {
        private sealed class Client
        {
            public WebSocket Socket;
            public string Channel;
            // WebSocket allows one send at a time; Send, pongs and DropAll come from different threads.
            public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
        }

        // Keep non-ASCII text as UTF-8, as a real server would, instead of \u escapes.
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private readonly int _port;
        private readonly List<Client> _clients = new List<Client>();
        private HttpListener _listener;
        private int _socketCount;
        private int _messageCount;

        /// <summary>
        /// Stand-in only: when true, Send writes each message in several websocket frames.
        /// </summary>
        public bool SplitFrames { get; set; }

        public KickChatServer(int port)
        {
            _port = port;
        }

        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + _port + "/");
            _listener.Start();
            HttpListener listener = _listener;
            Task.Run(() => AcceptLoopAsync(listener));
        }

        public void Stop()
        {
            // Sockets first: closing the listener while they are open writes an HTTP reply onto
            // their connections, which clients read as a garbled frame.
            foreach (Client client in Snapshot())
            {
                try
                {
                    if (client.SendLock.Wait(500))
                        client.Socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "stand-in stopped", CancellationToken.None).Wait(500);
                }
                catch (Exception) { }
                client.Socket.Abort();
            }
            try { _listener?.Close(); }
            catch (Exception) { }
            _listener = null;
        }

        /// <summary>
        /// Sends a chat message to every socket subscribed to chatrooms.&lt;chatroomId&gt;.v2 and
        /// returns how many got it. badges are badge types such as "moderator" (stand-in only).
        /// </summary>
        public int Send(long chatroomId, string user, string text, string type = "message", string[] badges = null)
        {
            string channel = "chatrooms." + chatroomId + ".v2";
            var badgeArray = new JsonArray();
            foreach (string badge in badges ?? Array.Empty<string>()) badgeArray.Add(new JsonObject { ["type"] = badge, ["text"] = badge });
            var payload = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["chatroom_id"] = chatroomId,
                ["content"] = text,
                ["type"] = type,
                ["created_at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssK"),
                ["sender"] = new JsonObject
                {
                    ["id"] = Interlocked.Increment(ref _messageCount),
                    ["username"] = user,
                    ["slug"] = user.ToLowerInvariant(),
                    ["identity"] = new JsonObject { ["color"] = "#75FD46", ["badges"] = badgeArray },
                },
            };
            string frame = Frame("App\\Events\\ChatMessageEvent", payload.ToJsonString(JsonOptions), channel);
            int sent = 0;
            foreach (Client client in Snapshot())
            {
                if (client.Channel != channel) continue;
                try
                {
                    SendTextAsync(client, frame, SplitFrames).GetAwaiter().GetResult();
                    sent++;
                }
                catch (Exception)
                {
                    // The client went away; its receive loop removes it.
                }
            }
            return sent;
        }

        /// <summary>
        /// Stand-in only: how many sockets are subscribed to the chatroom, so a test can wait for a (re)subscribe.
        /// </summary>
        public int SubscriberCount(long chatroomId)
        {
            string channel = "chatrooms." + chatroomId + ".v2";
            int count = 0;
            foreach (Client client in Snapshot()) if (client.Channel == channel) count++;
            return count;
        }

        /// <summary>
        /// Closes every client socket, as a server restart would, so a test can check reconnects.
        /// </summary>
        public void DropAll()
        {
            foreach (Client client in Snapshot())
            {
                client.Channel = null;
                try
                {
                    client.SendLock.Wait();
                    try { client.Socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "dropped by stand-in", CancellationToken.None).GetAwaiter().GetResult(); }
                    finally { client.SendLock.Release(); }
                }
                catch (Exception)
                {
                    client.Socket.Abort();
                }
                // A client that never answers the close is cut off after a second.
                WebSocket socket = client.Socket;
                Task.Delay(1000).ContinueWith(_ => { if (socket.State != WebSocketState.Closed) socket.Abort(); });
            }
        }

        private List<Client> Snapshot()
        {
            lock (_clients) return new List<Client>(_clients);
        }

        private async Task AcceptLoopAsync(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; } // Stop closed the listener.
                if (!context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    continue;
                }
                _ = Task.Run(() => ServeAsync(context));
            }
        }

        private async Task ServeAsync(HttpListenerContext context)
        {
            WebSocket socket;
            try { socket = (await context.AcceptWebSocketAsync(null)).WebSocket; }
            catch (Exception) { return; }
            var client = new Client { Socket = socket };
            lock (_clients) _clients.Add(client);
            try
            {
                int n = Interlocked.Increment(ref _socketCount);
                string established = JsonSerializer.Serialize(new { socket_id = n + "." + (100000 + n * 7919 % 900000), activity_timeout = 120 });
                await SendTextAsync(client, Frame("pusher:connection_established", established, null), false);
                var buffer = new byte[4096];
                var message = new MemoryStream();
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // Answer a client's close; after DropAll this is the client's answer and needs none.
                        if (socket.State == WebSocketState.CloseReceived)
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    message.SetLength(0);
                    await HandleAsync(client, text);
                }
            }
            catch (Exception)
            {
                // The client went away or Stop aborted the socket.
            }
            finally
            {
                lock (_clients) _clients.Remove(client);
                socket.Dispose();
            }
        }

        private async Task HandleAsync(Client client, string text)
        {
            string eventName;
            JsonNode data;
            try
            {
                JsonNode frame = JsonNode.Parse(text);
                eventName = (string)frame["event"];
                data = frame["data"];
                if (data is JsonValue value && value.TryGetValue(out string inner)) data = JsonNode.Parse(inner);
            }
            catch (Exception)
            {
                Console.Out.WriteLine("ignored a bad frame: " + text);
                Console.Out.Flush();
                return;
            }
            if (eventName == "pusher:subscribe")
            {
                string channel = (string)data?["channel"];
                if (string.IsNullOrEmpty(channel)) return;
                client.Channel = channel;
                await SendTextAsync(client, Frame("pusher_internal:subscription_succeeded", "{}", channel), false);
                Console.Out.WriteLine("subscribed " + channel);
                Console.Out.Flush();
            }
            else if (eventName == "pusher:ping")
            {
                await SendTextAsync(client, "{\"event\":\"pusher:pong\",\"data\":\"{}\"}", false);
            }
        }

        private static string Frame(string eventName, string data, string channel)
        {
            var frame = new JsonObject { ["event"] = eventName };
            if (channel != null) frame["channel"] = channel;
            frame["data"] = data;
            return frame.ToJsonString(JsonOptions);
        }

        private static async Task SendTextAsync(Client client, string text, bool split)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            await client.SendLock.WaitAsync();
            try
            {
                if (!split)
                {
                    await client.Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
                    return;
                }
                // Three frames; the cuts may fall inside a UTF-8 character, which the receiver must handle.
                int first = bytes.Length / 3, second = 2 * bytes.Length / 3;
                await client.Socket.SendAsync(new ArraySegment<byte>(bytes, 0, first), WebSocketMessageType.Text, false, CancellationToken.None);
                await client.Socket.SendAsync(new ArraySegment<byte>(bytes, first, second - first), WebSocketMessageType.Text, false, CancellationToken.None);
                await client.Socket.SendAsync(new ArraySegment<byte>(bytes, second, bytes.Length - second), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                client.SendLock.Release();
            }
        }
    }
}
