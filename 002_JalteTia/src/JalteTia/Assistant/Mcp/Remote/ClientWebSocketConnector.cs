namespace JalteTia.Assistant.Mcp.Remote;

using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;

/// <summary>
/// Conector por defecto: <see cref="ClientWebSocket"/> con un encabezado de
/// identificación más los pedidos. Si el servidor rechaza el apretón con un
/// código HTTP, el motivo que trae la cabecera de respuesta sale en
/// <see cref="RemoteRefusedException"/>.
/// </summary>
public sealed class ClientWebSocketConnector : IRemoteSocketConnector
{
    /// <summary>
    /// Cabecera con la que el servidor explica el motivo del rechazo.
    /// </summary>
    public const string HeaderReason = "X-Umbrella-Motivo";

    /// <inheritdoc />
    public async Task<WebSocket> ConnectAsync(
        Uri endpoint,
        IReadOnlyDictionary<string, string> headers,
        CancellationToken cancellationToken)
    {
        ClientWebSocket socket = new();

        // Without this flag HttpStatusCode and HttpResponseHeaders stay empty after a failed
        // handshake, so the refusal filter below would never match.
        socket.Options.CollectHttpResponseDetails = true;
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
        socket.Options.SetRequestHeader(
            Localization.StringTable.StringAt17403(),
            Localization.StringTable.StringAt17404()
            + (typeof(RemoteBridge).Assembly.GetName().Version?.ToString(3)
               ?? Localization.StringTable.StringAt17405())
            + Localization.StringTable.StringAt17406());
        foreach ((string name, string value) in headers)
            socket.Options.SetRequestHeader(name, value);
        /* Cota del apretón: sin ella un servidor que no contesta dejaría al
         * cliente colgado. */
        using CancellationTokenSource linked =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The 15-second limit and the caller's token share one source, so whichever fires first
        // aborts the handshake.
        linked.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            await socket.ConnectAsync(endpoint, linked.Token).ConfigureAwait(false);
            return socket;
        }
        catch (WebSocketException)
            when (socket.HttpStatusCode is not 0
                  and not HttpStatusCode.SwitchingProtocols)
        {
            // A status other than 0 or 101 means the server answered with an HTTP refusal rather
            // than the connection failing outright.
            int code = (int)socket.HttpStatusCode;
            string? body =
                socket.HttpResponseHeaders?.TryGetValue(Localization.StringTable.StringAt17407(), out IEnumerable<string>? values) == true
                    ? values.FirstOrDefault()
                    : null;
            string? reason;
            // The header value is taken as percent-encoded and unescaped. Without it, the reason
            // is built from the numeric status instead.
            if (body is not null)
                reason = Uri.UnescapeDataString(body);
            else
            {
                reason = Localization.StringTable.StringAt17408() + code + Localization.StringTable.GetString1126();
            }
            // The socket is disposed before the throw, because the caller never receives it on
            // failure.
            socket.Dispose();
            throw new RemoteRefusedException(code, reason);
        }
        catch
        {
            // Any other failure, including cancellation or the timeout, also disposes the socket
            // and rethrows unchanged.
            socket.Dispose();
            throw;
        }
    }
}
