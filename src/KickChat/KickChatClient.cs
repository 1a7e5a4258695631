/*
 * Keeps a background websocket reading one Kick chatroom over the Pusher protocol and turns its
 * chat events into KickMessage callbacks. Start launches RunAsync once. RunAsync connects, and
 * ReceiveLoopAsync joins websocket frames into text. HandleFrameAsync answers the handshake and
 * pings and hands chat events to RaiseMessage, which raises OnMessage. After a drop or failed
 * connect RunAsync waits and tries again. Stop and RunAsync share _cts and _socket under _gate, so
 * Stop can cancel the token and abort whichever socket is live.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace KickChat
{
    /// <summary>
    /// Reads one Kick chatroom over Kick's Pusher websocket on a background task and reconnects
    /// after drops until Stop. OnMessage is raised on that background task.
    /// </summary>
    public sealed class KickChatClient
    {
        /// <summary>
        /// {0} is the Pusher cluster, {1} the app key. Tests and the example point it at a local stand-in.
        /// </summary>
        public static string EndpointFormat = "wss://ws-{0}.pusher.com/app/{1}?protocol=7&client=js&version=8.4.0&flash=false";

        /// <summary>
        /// Shown in the log by integer division, so 3000 ms prints as 3 s.
        /// </summary>
        private const int ReconnectDelayMs = 3000;
        private const int CloseReplyTimeoutMs = 1000;
        private const string ChatMessageEvent = "App\\Events\\ChatMessageEvent";

        /// <summary>
        /// Used only in the channel name: chatroom 42 subscribes to "chatrooms.42.v2".
        /// </summary>
        private readonly long _chatroomId;
        private readonly string _appKey;
        private readonly string _cluster;
        private readonly Action<string> _log;
        /// <summary>
        /// Guards _cts and _socket, which Start, Stop and the background task all read and write.
        /// </summary>
        private readonly object _gate = new object();
        private CancellationTokenSource _cts;
        private ClientWebSocket _socket;

        public event Action<KickMessage> OnMessage;

        public KickChatClient(long chatroomId, string appKey, string cluster, Action<string> log)
        {
            _chatroomId = chatroomId;
            _appKey = appKey;
            _cluster = cluster;
            _log = log;
        }

        private string Channel => "chatrooms." + _chatroomId + ".v2";

        public void Start()
        {
            lock (_gate)
            {
                // A second Start while running does nothing; after Stop, _cts is null again, so
                // Start begins a fresh loop with a new token.
                if (_cts != null) return;
                _cts = new CancellationTokenSource();
                CancellationToken token = _cts.Token;
                Task.Run(() => RunAsync(token));
            }
        }

        public void Stop()
        {
            // The fields are taken and cleared under the lock, then cancelled and aborted outside
            // it; a second Stop finds null and returns.
            CancellationTokenSource cts;
            ClientWebSocket socket;
            lock (_gate)
            {
                cts = _cts;
                socket = _socket;
                _cts = null;
                _socket = null;
            }
            if (cts == null) return;
            cts.Cancel();
            // Abort instead of a close handshake so Stop never waits on the network.
            try { socket?.Abort(); }
            catch (Exception) { }
        }

        private async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // A new socket each pass, since a ClientWebSocket can only connect once.
                var socket = new ClientWebSocket();
                lock (_gate)
                {
                    // Stop may have run between the check above and here; it would not see this socket.
                    if (token.IsCancellationRequested)
                    {
                        socket.Dispose();
                        return;
                    }
                    _socket = socket;
                }
                // Tells a drop after connecting apart from a failed connect in the log line below.
                bool connected = false;
                string reason;
                try
                {
                    await socket.ConnectAsync(new Uri(string.Format(EndpointFormat, _cluster, _appKey)), token).ConfigureAwait(false);
                    connected = true;
                    Log("Kick chat connected.");
                    reason = await ReceiveLoopAsync(socket, token).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    reason = e.Message;
                }
                finally
                {
                    lock (_gate)
                    {
                        // Clears the field only if it still holds this socket.
                        if (_socket == socket) _socket = null;
                    }
                    socket.Dispose();
                }
                // A cancelled run ends quietly, without the retry message.
                if (token.IsCancellationRequested) return;
                Log((connected ? "Kick chat dropped: " : "Kick chat connect failed: ") + reason
                    + "; retrying in " + ReconnectDelayMs / 1000 + " s.");
                // The wait takes the token, so Stop cuts it short and the loop ends.
                try { await Task.Delay(ReconnectDelayMs, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }

        /// <summary>
        /// Returns the reason the connection ended; throws on socket errors.
        /// </summary>
        private async Task<string> ReceiveLoopAsync(ClientWebSocket socket, CancellationToken token)
        {
            // The stream gathers parts of one message across receives and is emptied with
            // SetLength(0) after each message, so its storage is reused.
            var buffer = new byte[8192];
            var message = new MemoryStream();
            while (true)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // Reads like "closed by server (NormalClosure: bye)", or without the colon
                    // part when the server gives no description.
                    string reason = "closed by server (" + socket.CloseStatus + (string.IsNullOrEmpty(socket.CloseStatusDescription) ? "" : ": " + socket.CloseStatusDescription) + ")";
                    // Answer the close so the server is not left waiting; a silent server only costs a second.
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        timeout.CancelAfter(CloseReplyTimeoutMs);
                        // Errors while answering are swallowed; the reason is returned either way.
                        try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token).ConfigureAwait(false); }
                        catch (Exception) { }
                    }
                    return reason;
                }
                message.Write(buffer, 0, result.Count);
                // Pusher frames can be split over several websocket frames.
                if (!result.EndOfMessage) continue;
                // GetBuffer avoids a copy; the stream's Length marks where this message ends in
                // it.
                string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                // Frames are handled one at a time and in order, and any reply is sent before the
                // next receive.
                await HandleFrameAsync(socket, text, token).ConfigureAwait(false);
            }
        }

        private async Task HandleFrameAsync(ClientWebSocket socket, string text, CancellationToken token)
        {
            string eventName;
            JToken data;
            try
            {
                JObject frame = JObject.Parse(text);
                eventName = (string)frame["event"];
                data = frame["data"];
                // Most events carry data as a JSON string rather than an object.
                if (data != null && data.Type == JTokenType.String) data = JToken.Parse((string)data);
            }
            catch (Exception e)
            {
                // A bad frame is logged and dropped; the connection stays open.
                Log("Kick chat skipped a bad frame: " + e.Message);
                return;
            }

            // Events not named here, or a missing event name, are ignored.
            switch (eventName)
            {
                case "pusher:connection_established":
                    // Subscribes to the chatroom's public channel with an empty auth, only after
                    // the server confirms the connection.
                    await SendAsync(socket, new JObject
                    {
                        ["event"] = "pusher:subscribe",
                        ["data"] = new JObject { ["auth"] = "", ["channel"] = Channel },
                    }, token).ConfigureAwait(false);
                    break;
                case "pusher:ping":
                    await SendAsync(socket, new JObject { ["event"] = "pusher:pong", ["data"] = new JObject() }, token).ConfigureAwait(false);
                    break;
                case "pusher_internal:subscription_succeeded":
                    Log("Kick chat subscribed to " + Channel + ".");
                    break;
                case "pusher:error":
                    Log("Kick chat server error: " + data?.ToString(Newtonsoft.Json.Formatting.None));
                    break;
                case ChatMessageEvent:
                    RaiseMessage(data, token);
                    break;
            }
        }

        private void RaiseMessage(JToken data, CancellationToken token)
        {
            KickMessage message;
            try
            {
                // Missing badges give an empty array, and each missing field gives an empty
                // string, so only a badly shaped message reaches the catch below.
                var badges = data.SelectToken("sender.identity.badges") as JArray;
                var badgeTypes = new string[badges?.Count ?? 0];
                for (int i = 0; i < badgeTypes.Length; i++) badgeTypes[i] = (string)badges[i]["type"] ?? "";
                message = new KickMessage(
                    (string)data.SelectToken("sender.username") ?? "",
                    (string)data["content"] ?? "",
                    (string)data["type"] ?? "",
                    badgeTypes);
            }
            catch (Exception e)
            {
                Log("Kick chat skipped a bad chat message: " + e.Message);
                return;
            }
            // Nothing reaches the plugin once Stop has run.
            if (token.IsCancellationRequested) return;
            // Handler exceptions are logged rather than thrown, so a failing handler never drops
            // the connection.
            try { OnMessage?.Invoke(message); }
            catch (Exception e) { Log("Kick chat message handler failed: " + e); }
        }

        private static Task SendAsync(ClientWebSocket socket, JObject frame, CancellationToken token)
        {
            // Sent as one compact text frame marked as the end of the message.
            byte[] bytes = Encoding.UTF8.GetBytes(frame.ToString(Newtonsoft.Json.Formatting.None));
            return socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token);
        }

        private void Log(string line)
        {
            // A failing log callback is ignored so logging never ends the background task.
            try { _log?.Invoke(line); }
            catch (Exception) { }
        }
    }
}
