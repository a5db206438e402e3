using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace JalteTia.Assistant.Mcp.Remote;

/// <summary>
/// Off means no connection; Refused means the remote side rejected it.
/// </summary>
public enum RemoteBridgeState
{
    Off,
    Connecting,
    Connected,
    Waiting,
    Refused,
}

public interface IRemoteSocketConnector
{
    /// <summary>
    /// Headers are passed to the socket opening handshake; the returned WebSocket belongs to the
    /// caller.
    /// </summary>
    Task<WebSocket> ConnectAsync(Uri endpoint, IReadOnlyDictionary<string, string> headers, CancellationToken cancellationToken);
}
