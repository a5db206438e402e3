/*
 * Abstraction for opening a WebSocket to an endpoint with the given request headers, stoppable by
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace JalteTia.Assistant.Mcp.Remote;

public interface IRemoteSocketConnector
{
    Task<WebSocket> ConnectAsync(Uri endpoint, IReadOnlyDictionary<string, string> headers, CancellationToken cancellationToken);
}
