/*
 * Keeps one WebSocket connection to the chat server, sends chat messages as JSON text frames, and
 * raises MessageReceived for each JSON object that arrives. ConnectAsync first tears down any
 * previous connection, then starts a background receive loop tied to a fresh
 * CancellationTokenSource. DisconnectAsync cancels that token, closes the socket and clears both
 * fields, so a later ConnectAsync starts clean. Both events fire on a thread-pool thread, not the
 * caller's, so UI handlers must marshal back themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PriveRel.ChatClient.Services
{
    internal sealed class ChatWebSocketClient : IDisposable
    {
        private readonly JavaScriptSerializer _serializer;
        private ClientWebSocket _socket;
        private CancellationTokenSource _cancellationTokenSource;

        public ChatWebSocketClient()
        {
            _serializer = new JavaScriptSerializer();
        }

        /// <summary>
        /// Each payload is the top-level JSON object as JavaScriptSerializer builds it; nested
        /// objects are further dictionaries.
        /// </summary>
        public event Action<Dictionary<string, object>> MessageReceived;
        /// <summary>
        /// The string is a fixed text when the server sends a Close frame, or the exception message
        /// when receiving fails. Cancellation itself is swallowed without raising it.
        /// </summary>
        public event Action<string> ConnectionClosed;

        public async Task ConnectAsync(string webSocketUrl)
        {
            await DisconnectAsync().ConfigureAwait(false);

            _socket = new ClientWebSocket();
            _socket.Options.SetRequestHeader("X-PriveRel-Client-Key", "YOUR_CLIENT_KEY");
            _cancellationTokenSource = new CancellationTokenSource();
            await _socket.ConnectAsync(new Uri(webSocketUrl), _cancellationTokenSource.Token).ConfigureAwait(false);
            // The token is copied into a local so the loop keeps observing this connection's token
            // after DisconnectAsync clears the field. The loop is not awaited; its failures are
            // reported only through ConnectionClosed.
            var token = _cancellationTokenSource.Token;
            _ = Task.Run(() => ReceiveLoopAsync(token));
        }

        public async Task SendChatAsync(string message)
        {
            // Sends are dropped without error when the socket is missing or not open, for example
            // before ConnectAsync or after the server closed it.
            if (_socket == null || _socket.State != WebSocketState.Open)
            {
                return;
            }

            // Wire shape: {"type":"chat","message":"..."}, sent as one complete text frame.
            string json = _serializer.Serialize(new { type = "chat", message });
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            ArraySegment<byte> buffer = new ArraySegment<byte>(bytes);
            await _socket.SendAsync(buffer, WebSocketMessageType.Text, true, _cancellationTokenSource.Token).ConfigureAwait(false);
        }

        public async Task DisconnectAsync()
        {
            if (_socket == null)
            {
                return;
            }

            // Cancelling first stops a pending receive. Close errors are ignored because the
            // finally block disposes and clears the socket and the token source either way.
            try
            {
                _cancellationTokenSource?.Cancel();
                if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived)
                {
                    await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch
            {
            }
            finally
            {
                _socket.Dispose();
                _socket = null;
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        public void Dispose()
        {
            DisconnectAsync().GetAwaiter().GetResult();
        }

        private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[4096];
            try
            {
                // Reads one message per iteration, appending fragments to a fresh MemoryStream
                // until EndOfMessage. A 10,000-byte message can thus arrive as reads of 4096, 4096
                // and 1808 bytes, which are joined before decoding.
                while (_socket != null && _socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
                            if (result.MessageType == WebSocketMessageType.Close)
                            {
                                Action<string> closedHandler = ConnectionClosed;
                                if (closedHandler != null)
                                {
                                    closedHandler("Conexion cerrada por el servidor.");
                                }
                                return;
                            }

                            stream.Write(buffer, 0, result.Count);
                        }
                        while (!result.EndOfMessage);

                        // Binary messages are read to their end but not decoded.
                        if (result.MessageType != WebSocketMessageType.Text)
                        {
                            continue;
                        }

                        string json = Encoding.UTF8.GetString(stream.ToArray());
                        // JSON that is not an object, such as an array or a bare string, fails the
                        // cast and is skipped.
                        Dictionary<string, object> payload = _serializer.DeserializeObject(json) as Dictionary<string, object>;
                        if (payload != null)
                        {
                            Action<Dictionary<string, object>> messageHandler = MessageReceived;
                            if (messageHandler != null)
                            {
                                messageHandler(payload);
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Action<string> closedHandler = ConnectionClosed;
                if (closedHandler != null)
                {
                    closedHandler(ex.Message);
                }
            }
        }
    }
}
