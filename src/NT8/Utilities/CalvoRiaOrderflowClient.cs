/*
 * Connects to an order-flow feed and raises an event for each decoded message. StartAsync
 * negotiates over HTTP for a WebSocket URL and a group prefix, connects, sends a joinGroup request
 * for the instrument, raises Connected and starts a background receive loop. The loop joins
 * fragments into whole text messages. HandleFrame then turns each group message, via base64 and a
 * length-delimited field, into an Orderflow that it passes to OrderflowReceived. Failures are
 * reported through Error, and an unrequested end of the loop through Disconnected. StopAsync or
 * Dispose cancel the loop, close the socket and reset state, so the instance can start again.
 */
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using orderflow_proto;
using Newtonsoft.Json.Linq;

namespace NinjaTrader.NinjaScript.Indicators
{
    public sealed class CalvoRiaOrderflowClient : IDisposable
    {
        /// <summary>
        /// Used only when the CALVORIA_NEGOTIATE_URL environment variable is not set.
        /// </summary>
        private const string NegotiateUrl = "https://api.greeks-feed.example/v2/negotiate";
        private const string OrderflowHub = "orderflow";

        private ClientWebSocket websocket;
        private CancellationTokenSource cancellation;
        private Task receiveTask;
        /// <summary>
        /// Incremented atomically for each join request, so the first joinGroup carries ackId 1.
        /// </summary>
        private long ackId;
        /// <summary>
        /// Serialises sends, because a ClientWebSocket allows only one send in flight at a time.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler<string> Log;
        public event EventHandler<Exception> Error;
        public event EventHandler<OrderflowReceivedEventArgs> OrderflowReceived;

        /// <summary>
        /// Calling this while the client is running throws, since receiveTask is set at the end of
        /// a successful start and cleared only by Cleanup. Exceptions from negotiating, connecting
        /// or joining reach the caller, and no event is raised for them.
        /// </summary>
        public async Task StartAsync(string apiKey, string userAgent, string instrument, CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("The API key is required.", "apiKey");

            if (string.IsNullOrWhiteSpace(instrument))
                throw new ArgumentException("The instrument is required.", "instrument");

            if (this.receiveTask != null)
                throw new InvalidOperationException("The client is already running.");

            NegotiateResult negotiation = await NegotiateOrderflowAsync(apiKey, userAgent, token)
                .ConfigureAwait(false);

            // Linked to the caller's token, so either that token or StopAsync can end the
            // connection and the receive loop.
            this.cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            this.websocket = new ClientWebSocket();
            // This subprotocol selects the JSON envelope with type, from and data fields that
            // HandleFrame reads.
            this.websocket.Options.AddSubProtocol("json.webpubsub.azure.v1");

            await this.websocket.ConnectAsync(negotiation.OrderflowUrl, this.cancellation.Token)
                .ConfigureAwait(false);

            await JoinOrderflowGroupAsync(negotiation.Prefix, instrument, this.cancellation.Token)
                .ConfigureAwait(false);

            // Connected fires once the join request has been sent, not once the server
            // acknowledges it.
            OnConnected();

            this.receiveTask = Task.Run(() => this.ReceiveLoopAsync(this.cancellation.Token));
        }

        public async Task StopAsync(CancellationToken token)
        {
            if (this.receiveTask == null)
                return;

            try
            {
                // Cancelling before closing makes the receive loop end with cancellation set, so
                // it raises neither Error nor Disconnected.
                if (this.cancellation != null)
                    this.cancellation.Cancel();

                // A close frame is sent only in the two states where sending one is allowed.
                if (this.websocket != null &&
                    (this.websocket.State == WebSocketState.Open ||
                     this.websocket.State == WebSocketState.CloseReceived))
                {
                    await this.websocket.CloseOutputAsync(
                        WebSocketCloseStatus.NormalClosure,
                        "stop",
                        token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Happens when the caller's token expires during the close, such as Dispose's
                // two-second limit; it is reported through Log, not thrown.
                Trace("Error: WebSocket stop timed out.");
            }
            catch (Exception exception)
            {
                Trace("Error: WebSocket stop failed: " + exception.Message);
            }
            finally
            {
                Cleanup();
            }
        }

        public void Dispose()
        {
            try
            {
                // Blocks the calling thread for at most about two seconds while the close
                // completes.
                using (var stopCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                {
                    StopAsync(stopCancellation.Token).GetAwaiter().GetResult();
                }
            }
            catch (Exception exception)
            {
                Trace("Error: WebSocket disposal failed: " + exception.Message);
            }

            // Also covers a start that failed after creating the socket, where StopAsync returns
            // early because receiveTask is null.
            Cleanup();
        }

        private static async Task<NegotiateResult> NegotiateOrderflowAsync(
            string apiKey,
            string userAgent,
            CancellationToken token)
        {
            var request = (HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("CALVORIA_NEGOTIATE_URL") ?? NegotiateUrl);
            request.Method = "GET";
            request.Accept = "application/json";
            request.UserAgent = string.IsNullOrWhiteSpace(userAgent) ? "NinjaTrader/8" : userAgent;
            // The key is sent trimmed after "Basic ", with no further encoding.
            request.Headers["Authorization"] = "Basic " + apiKey.Trim();
            // 30000 ms; cancelling the token also aborts the request through the registration
            // below.
            request.Timeout = 30000;

            using (token.Register(request.Abort))
            {
                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                    using (Stream stream = response.GetResponseStream())
                    using (var reader = new StreamReader(stream))
                    {
                        string json = reader.ReadToEnd();
                        JObject root = JObject.Parse(json);
                        // The reply must hold the socket URL at websocket_urls.orderflow and a
                        // top-level prefix; a missing or blank value throws InvalidDataException.
                        JObject websocketUrls = root["websocket_urls"] as JObject;
                        JToken orderflowUrl = websocketUrls == null ? null : websocketUrls[OrderflowHub];
                        JToken prefix = root["prefix"];

                        if (orderflowUrl == null || string.IsNullOrWhiteSpace(orderflowUrl.ToString()))
                            throw new InvalidDataException("The negotiation response has no order-flow URL.");

                        if (prefix == null || string.IsNullOrWhiteSpace(prefix.ToString()))
                            throw new InvalidDataException("The negotiation response has no group prefix.");

                        return new NegotiateResult
                        {
                            Prefix = prefix.ToString(),
                            OrderflowUrl = new Uri(orderflowUrl.ToString())
                        };
                    }
                }
                catch (WebException exception)
                {
                    // An HTTP error status becomes an InvalidOperationException that names the
                    // code, so a 401 reply gives "HTTP 401.". Failures with no response, including
                    // an abort on cancellation, are rethrown unchanged.
                    HttpWebResponse response = exception.Response as HttpWebResponse;
                    if (response != null)
                    {
                        throw new InvalidOperationException(
                            "The negotiation API returned HTTP " + ((int)response.StatusCode).ToString() + ".",
                            exception);
                    }

                    throw;
                }
            }
        }

        private async Task JoinOrderflowGroupAsync(string prefix, string instrument, CancellationToken token)
        {
            string ticker = instrument.Trim().ToUpperInvariant();
            // The prefix "p" with the instrument " es_spx " gives the group
            // "p_ES_SPX_orderflow_orderflow".
            string group = prefix.Trim() + "_" + ticker + "_orderflow_orderflow";
            long nextAck = Interlocked.Increment(ref this.ackId);

            string payload = "{\"type\":\"joinGroup\",\"group\":\"" + EscapeJson(group) +
                             "\",\"ackId\":" + nextAck.ToString() + "}";

            byte[] bytes = Encoding.UTF8.GetBytes(payload);
            await this.sendLock.WaitAsync(token).ConfigureAwait(false);
            try
            {
                if (this.websocket == null || this.websocket.State != WebSocketState.Open)
                    throw new InvalidOperationException("The order-flow WebSocket is not connected.");

                await this.websocket.SendAsync(
                    new ArraySegment<byte>(bytes),
                    WebSocketMessageType.Text,
                    true,
                    token).ConfigureAwait(false);
            }
            finally
            {
                this.sendLock.Release();
            }
        }

        private async Task ReceiveLoopAsync(CancellationToken token)
        {
            // Each receive call reads up to 256 KiB; a larger message arrives over several calls,
            // which are appended together until EndOfMessage.
            const int bufferSize = 256 * 1024;
            byte[] buffer = new byte[bufferSize];

            try
            {
                while (!token.IsCancellationRequested && this.websocket != null &&
                       this.websocket.State == WebSocketState.Open)
                {
                    var message = new StringBuilder();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await this.websocket.ReceiveAsync(
                            new ArraySegment<byte>(buffer),
                            token).ConfigureAwait(false);

                        // A close frame ends the loop without an error, and the finally block
                        // still raises Disconnected unless cancellation was requested.
                        if (result.MessageType == WebSocketMessageType.Close)
                            return;

                        // Binary fragments are skipped, so a binary message yields an empty string
                        // whose parse fails in HandleFrame and is reported through Error.
                        if (result.MessageType == WebSocketMessageType.Text)
                            message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    }
                    while (!result.EndOfMessage);

                    // Frames are handled on this loop's thread, so OrderflowReceived handlers run
                    // here and a slow handler delays the next receive.
                    this.HandleFrame(message.ToString());
                }
            }
            catch (Exception exception)
            {
                // After StopAsync or Dispose cancels the token, the resulting exception is
                // expected and is not reported.
                if (!token.IsCancellationRequested)
                    OnError(exception);
            }
            finally
            {
                // An unexpected error raises Error and then Disconnected, and
                // SharedConnectionManager treats each of them as a reason to reconnect.
                if (!token.IsCancellationRequested)
                    OnDisconnected();
            }
        }

        private void HandleFrame(string json)
        {
            try
            {
                JObject root = JObject.Parse(json);
                string type = (string)root["type"];
                string from = (string)root["from"];

                // Only group messages that carry data are decoded; other frame types, such as
                // acknowledgements, are ignored.
                if (!string.Equals(type, "message", StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(from, "group", StringComparison.OrdinalIgnoreCase) ||
                    root["data"] == null)
                {
                    return;
                }

                // The data field holds base64 bytes, and the Orderflow payload is taken from field
                // 2 of that buffer.
                byte[] payloadBytes = Convert.FromBase64String(root["data"].ToString());
                byte[] orderflowBytes = ReadAnyValue(payloadBytes);
                if (orderflowBytes == null)
                    return;

                Orderflow message = Orderflow.ParseFrom(orderflowBytes);
                EventHandler<OrderflowReceivedEventArgs> received = OrderflowReceived;
                if (received != null)
                    received(this, new OrderflowReceivedEventArgs(message));
            }
            catch (Exception exception)
            {
                // A decoding failure is reported through Error without stopping the receive loop;
                // SharedConnectionManager responds by scheduling a reconnect.
                OnError(exception);
            }
        }

        private static byte[] ReadAnyValue(byte[] anyBytes)
        {
            // Reads length-delimited field 2 of the buffer as the Orderflow bytes; a null result
            // makes HandleFrame drop the frame.
            return Orderflow.ReadLengthDelimitedField(anyBytes, 2);
        }

        private static string EscapeJson(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslashes added in front
            // of quotes are not doubled again.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private void Trace(string message)
        {
            // The handler is copied to a local, so one removed between the null check and the call
            // cannot cause a NullReferenceException; the On* methods below do the same.
            EventHandler<string> handler = this.Log;
            if (handler != null)
                handler(this, message);
        }

        private void OnConnected()
        {
            EventHandler handler = this.Connected;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void OnDisconnected()
        {
            EventHandler handler = this.Disconnected;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void OnError(Exception exception)
        {
            EventHandler<Exception> handler = this.Error;
            if (handler != null)
                handler(this, exception);
        }

        private void Cleanup()
        {
            if (this.websocket != null)
            {
                this.websocket.Dispose();
                this.websocket = null;
            }

            if (this.cancellation != null)
            {
                this.cancellation.Dispose();
                this.cancellation = null;
            }

            // Clearing receiveTask lets StartAsync run again on this instance.
            this.receiveTask = null;
        }

        /// <summary>
        /// Carries the two values that StartAsync needs from the negotiation reply.
        /// </summary>
        private sealed class NegotiateResult
        {
            public string Prefix;
            public Uri OrderflowUrl;
        }
    }

    /// <summary>
    /// Wraps one parsed Orderflow message for OrderflowReceived; only the constructor sets Message.
    /// </summary>
    public sealed class OrderflowReceivedEventArgs : EventArgs
    {
        public OrderflowReceivedEventArgs(Orderflow message)
        {
            this.Message = message;
        }

        public Orderflow Message { get; private set; }
    }
}
