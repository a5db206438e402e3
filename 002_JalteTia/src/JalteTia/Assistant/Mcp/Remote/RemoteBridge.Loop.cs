using System.IO.Pipes;
using System.Net.WebSockets;
using System.Text;

namespace JalteTia.Assistant.Mcp.Remote;

public sealed partial class RemoteBridge
{
    /// <summary>Ciclo de vida da ponte: pede o token, conecta, atende uma sessao MCP por conexao e
    /// religa com espera crescente depois de uma recusa ou queda, ate o cancelamento.</summary>
    private async Task LoopAsync(CancellationToken token)
    {
        // Counts consecutive failures for the growing backoff. It resets to 0 once a connection is
        // made.
        var attempt = 0;
        var refresh = false;
        while (!token.IsCancellationRequested)
        {
            attempt++;
            this.SetStatus(RemoteBridgeState.Connecting, Texts.Connecting);

            string accessToken;
            try
            {
                // refresh asks for a new token rather than a cached one. Any failure except
                // cancellation counts as having no token.
                accessToken = await _accessToken(refresh, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                accessToken = string.Empty;
            }
            // refresh applies to one request only.
            refresh = false;
            if (string.IsNullOrEmpty(accessToken))
            {
                await this.WaitBackoffAsync(Texts.NoAccount, attempt, token).ConfigureAwait(false);
                continue;
            }

            WebSocket socket;
            try
            {
                socket = await _connector.ConnectAsync(_options.Endpoint, this.Headers(accessToken), token).ConfigureAwait(false);
            }
            catch (RemoteRefusedException refused)
            {
                // 401: the login expired, so the next attempt asks for a fresh token; 403: the
                // licence refuses; anything else is the service failing.
                refresh = refused.Status == 401;
                var text = refused.Status switch { 401 => Texts.NoAccount, 403 => Texts.License, _ => Texts.NoService };
                await this.WaitBackoffAsync(text, attempt, token).ConfigureAwait(false);
                continue;
            }
            catch (Exception ex) when (ex is WebSocketException or HttpRequestException or IOException)
            {
                await this.WaitBackoffAsync(Texts.NoSite, attempt, token).ConfigureAwait(false);
                continue;
            }

            // The live socket is published under _lifeGate and cleared in the finally, whatever
            // way the session ends.
            lock (_lifeGate) _socket = socket;
            try
            {
                this.SetStatus(RemoteBridgeState.Connected, Texts.Connected);
                attempt = 0;
                await this.ServeAsync(socket, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException or IOException && !token.IsCancellationRequested)
            {
                // A dropped connection ends the session; the close code below decides what follows.
            }
            finally
            {
                lock (_lifeGate) _socket = null;
            }
            // Cancellation leaves the loop by throwing instead of reconnecting.
            token.ThrowIfCancellationRequested();

            // Read before Dispose. A null status (no close frame) falls through to the
            // dropped-connection wait.
            var close = (int?)socket.CloseStatus;
            socket.Dispose();
            if (close == CloseReplaced)
            {
                // Another instance of this computer took the place: this loop stops for good.
                this.SetStatus(RemoteBridgeState.Refused, Texts.Dropped);
                return;
            }
            if (close == CloseLicense)
            {
                // attempt was reset on connect, so ++attempt makes the first wait after a session
                // the first backoff step (attempt 1).
                await this.WaitBackoffAsync(Texts.License, ++attempt, token).ConfigureAwait(false);
                continue;
            }
            refresh = close == CloseSession;
            // Jitter is added here, after a session ends, so many bridges dropped together do not
            // return at the same moment.
            await this.WaitBackoffAsync(refresh ? Texts.NoAccount : Texts.Dropped, ++attempt, token,
                _options.ReconnectJitter()).ConfigureAwait(false);
        }
    }

    /// <summary>Runs one MCP session over the socket: each text message is one JSON-RPC line in,
    /// each line the server writes goes out as one text message.</summary>
    private async Task ServeAsync(WebSocket socket, CancellationToken token)
    {
        // A session token lets the finally stop the server while the outer token is still live.
        using var session = CancellationTokenSource.CreateLinkedTokenSource(token);
        using var writer = new AnonymousPipeServerStream(PipeDirection.Out);
        // Bytes written to writer come out of reader as the server's input.
        using var reader = new AnonymousPipeClientStream(PipeDirection.In, writer.ClientSafePipeHandle);
        await using var output = new MessageStream(socket, session.Token);
        var server = AssistantServer.RunSessionAsync(_engine, reader, output, session.Token, _gate);
        // Frames larger than 64 KiB are assembled across several receives in message.
        var buffer = new byte[64 * 1024];
        try
        {
            using var message = new MemoryStream();
            while (socket.State == WebSocketState.Open && !server.IsCompleted)
            {
                var read = await socket.ReceiveAsync(buffer, token).ConfigureAwait(false);
                if (read.MessageType == WebSocketMessageType.Close)
                {
                    // Answers a close started by the peer, completing the handshake. If this side
                    // already closed, it only stops.
                    if (socket.State == WebSocketState.CloseReceived)
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).ConfigureAwait(false);
                    break;
                }
                message.Write(buffer, 0, read.Count);
                // The limit is checked on every fragment, so an oversized message is refused
                // before it is complete.
                if (message.Length > _options.MaxMessageBytes)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.MessageTooBig, "too big", CancellationToken.None).ConfigureAwait(false);
                    break;
                }
                if (!read.EndOfMessage) continue;
                // The newline makes each whole message one line for the line-based server.
                message.WriteByte((byte)'\n');
                // GetBuffer avoids a copy; only the first Length bytes are valid.
                await writer.WriteAsync(message.GetBuffer().AsMemory(0, (int)message.Length), token).ConfigureAwait(false);
                await writer.FlushAsync(token).ConfigureAwait(false);
                message.SetLength(0);
            }
        }
        finally
        {
            // Cancel first, or awaiting the server could wait forever for input. Errors caused by
            // the shutdown itself are swallowed.
            await session.CancelAsync().ConfigureAwait(false);
            try { await server.ConfigureAwait(false); }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException) { }
        }
    }

    /// <summary>Write side of the session: every line the MCP server writes is sent as one text
    /// message.</summary>
    private sealed class MessageStream(WebSocket socket, CancellationToken token) : Stream
    {
        private readonly MemoryStream _line = new();
        private readonly SemaphoreSlim _send = new(1, 1);

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        /// <summary>
        /// Nothing is buffered for Flush: a line leaves only when its newline is written.
        /// </summary>
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) =>
            WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // Serializes writers so bytes from two writes never mix in _line. It waits on the
            // session token, not the per-call one.
            await _send.WaitAsync(token).ConfigureAwait(false);
            try
            {
                foreach (var b in buffer.Span.ToArray())
                {
                    // A partial line stays in _line across calls until its newline arrives.
                    if (b != (byte)'\n') { _line.WriteByte(b); continue; }
                    // Empty lines are skipped and the newline itself is never sent. For example,
                    // "a\n\nb" sends "a" and keeps "b".
                    if (_line.Length > 0)
                        await socket.SendAsync(_line.GetBuffer().AsMemory(0, (int)_line.Length),
                            WebSocketMessageType.Text, true, token).ConfigureAwait(false);
                    _line.SetLength(0);
                }
            }
            finally { _send.Release(); }
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    }
}
